/*
 * Runs a CPU or GPU stress test in a separate helper executable and watches it until it ends.
 * RunAsync allows one run at a time. RunCore launches the helper with a named stop event, parses
 * each stdout line as JSON and posts it to the caller's synchronization context. It polls every
 * 250 ms for a stalled heartbeat, an overall deadline or an unanswered stop request. RequestStop
 * and StopAsync signal the helper through the shared event, while Kill and Dispose end it by
 * force; after a failed cleanup or disposal no further run is accepted.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector
{
    internal sealed class StressSession : IDisposable
    {
        private Task active = Task.CompletedTask;
        private EventWaitHandle stop;
        private Process child;
        private ChildJob job;
        private bool disposed;
        /// <summary>
        /// Set when the helper did not exit within 5 seconds after the monitoring loop ended; from
        /// then on every RunAsync call throws.
        /// </summary>
        private bool cleanupFailed;
        private Stopwatch clock;
        /// <summary>
        /// Clock time in milliseconds of the first stop request, or -1 while none is pending;
        /// accessed through Interlocked because RequestStop can run on the output reader thread.
        /// </summary>
        private long stopAt = -1;
        public static string Executable =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelnoViaStress.exe");
        public bool StopRequested { get; private set; }

        public Task RunAsync(string mode, int seconds, string adapter,
            IntPtr preview, string profile, Action<JObject> update)
        {
            // Rejects overlapping runs: active completes only after the previous RunCore has
            // released the child, the job and the event.
            if (disposed || cleanupFailed || !active.IsCompleted)
                throw new InvalidOperationException(L10n.T("stress.cleanup"));
            active = RunCore(mode, seconds, adapter, preview, profile, update);
            return active;
        }

        private async Task RunCore(string mode, int seconds, string adapter,
            IntPtr preview, string profile, Action<JObject> update)
        {
            var options = new StressRun(mode, seconds, adapter, profile);
            // Captured on the calling thread; update callbacks are posted to it, so the caller's
            // handler runs there and not on the reader thread.
            var context = SynchronizationContext.Current;
            // A new name for each run lets the helper open the same manual-reset event by name;
            // the Local\ prefix scopes it to the current session.
            string name = @"Local\PelnoViaStress-" + Guid.NewGuid().ToString("N");
            clock = Stopwatch.StartNew();
            Interlocked.Exchange(ref stopAt, -1);
            StopRequested = false;
            stop = new EventWaitHandle(false, EventResetMode.ManualReset, name);
            child = new Process();
            // Arguments are positional: mode, seconds, adapter ("none" for cpu), preview window
            // handle, event name, this process id and profile, with numbers formatted in the
            // invariant culture.
            child.StartInfo = new ProcessStartInfo(Executable,
                "--run " + mode + " " + Int(seconds) + " " + (mode == "cpu" ? "none" : adapter) +
                " " + Int(preview.ToInt64()) + " " + name + " " +
                Int(Process.GetCurrentProcess().Id) + " " + profile)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // Clock time of the last valid message; it starts at 0, so the helper must print its
            // first line within 15 seconds of the start.
            long heartbeat = 0;
            string protocolError = null;
            child.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                try
                {
                    // Lines over 16000 characters are treated like unparsable JSON: a protocol
                    // error is recorded and a stop is requested.
                    if (e.Data.Length > 16000) throw new InvalidDataException();
                    JObject message = JObject.Parse(e.Data);
                    Interlocked.Exchange(ref heartbeat, clock.ElapsedMilliseconds);
                    // Checks disposed on the posting context so no update reaches the handler
                    // after Dispose.
                    context.Post(_ => { if (!disposed) update(message); }, null);
                }
                catch
                {
                    Interlocked.Exchange(ref protocolError, "invalid_helper_output");
                    RequestStop();
                }
            };
            child.ErrorDataReceived += (s, e) =>
            {
                // Any non-blank stderr line marks the run as failed but does not stop it.
                if (!string.IsNullOrWhiteSpace(e.Data))
                    Interlocked.Exchange(ref protocolError, "helper_error");
            };
            try
            {
                child.Start();
                // The job object is created right after Start and before output reading begins; it
                // is disposed in finally and in Dispose.
                job = new ChildJob(child);
                child.BeginOutputReadLine();
                child.BeginErrorReadLine();
                var exited = Task.Run(() => child.WaitForExit());
                string failure = null;
                while (!exited.IsCompleted)
                {
                    // Wakes at least every 250 ms. With seconds = 60 the hard deadline is (60 +
                    // 30) * 1000 = 90000 ms, and more than 15000 ms without a message also ends
                    // the run as a timeout.
                    await Task.WhenAny(exited, Task.Delay(250)).ConfigureAwait(true);
                    long now = clock.ElapsedMilliseconds;
                    if (now - Interlocked.Read(ref heartbeat) > 15000 ||
                        now > (seconds + 30) * 1000L)
                    {
                        failure = "helper_timeout";
                        Kill();
                        break;
                    }
                    long requested = Interlocked.Read(ref stopAt);
                    // A requested stop gets 5 seconds of grace before the helper is killed;
                    // failure stays null, so such a run is not reported as a timeout.
                    if (requested >= 0 && now - requested > 5000)
                    {
                        Kill();
                        break;
                    }
                }
                // After the loop breaks or the helper exits, it still has 5 seconds to finish
                // exiting; otherwise the session is marked as unusable.
                if (await Task.WhenAny(exited, Task.Delay(5000)).ConfigureAwait(true) != exited)
                {
                    cleanupFailed = true;
                    throw new InvalidOperationException(L10n.T("stress.cleanup"));
                }
                await exited.ConfigureAwait(true);
                // Outcomes are checked in order: timeout, then protocol or stderr errors, then a
                // nonzero exit code, which is ignored once a stop was requested.
                if (failure != null) throw new TimeoutException(L10n.T("stress.helperTimeout"));
                if (protocolError != null)
                    throw new InvalidDataException(L10n.T("stress.helperError"));
                if (child.ExitCode != 0 && Interlocked.Read(ref stopAt) < 0)
                    throw new InvalidOperationException(L10n.T("stress.helperError"));
            }
            finally
            {
                // Runs on every path, so the process, job and event are released even when
                // starting or monitoring throws; the nulled stop field makes later RequestStop
                // calls return early.
                Kill();
                job?.Dispose();
                job = null;
                child?.Dispose();
                child = null;
                stop?.Dispose();
                stop = null;
            }
        }

        /// <summary>
        /// Can be called from any thread. CompareExchange keeps only the first request's time, and
        /// an event already disposed by RunCore's finally is ignored.
        /// </summary>
        public void RequestStop()
        {
            StopRequested = true;
            var waitHandle = stop;
            if (waitHandle == null) return;
            Interlocked.CompareExchange(ref stopAt, clock.ElapsedMilliseconds, -1);
            try { waitHandle.Set(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Exceptions from the run are swallowed, so the caller only waits for it to finish.
        /// </summary>
        public async Task StopAsync()
        {
            RequestStop();
            try { await active.ConfigureAwait(true); }
            catch { }
        }

        private void Kill()
        {
            try
            {
                if (child != null && !child.HasExited) child.Kill();
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
        }

        /// <summary>
        /// Sets disposed first so updates already posted are dropped, then signals and kills the
        /// helper without awaiting active.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            RequestStop();
            Kill();
            job?.Dispose();
        }

        /// <summary>
        /// Invariant formatting keeps locale-specific digits or signs out of the helper's command
        /// line.
        /// </summary>
        internal static string Int(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
