/*
 * Pushes the current inspection report to one discovered workstation. Start begins a background
 * loop that ticks about once a second. Each tick reads the report and picks a station, or waits
 * for one. It then applies the resend and retry timers and tries that station's endpoints through
 * the transport until one succeeds. Select, Suspend and the tick share sendGate, so the station
 * cannot change mid-send. Every stage and failure goes into a bounded event list that Diagnostics
 * returns with a station and interface snapshot.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector
{
    public sealed class ActiveSender : IDisposable
    {
        private readonly Discovery discovery;
        private readonly ReportTransport transport;
        private readonly Func<JObject> report;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Times are clock milliseconds. sentAt starts at -30000 so the 30-second resend window is
        /// already over at startup, retryAt 0 means no retry delay, and firstSeen -1 means no
        /// station has been seen yet.
        /// </summary>
        private long firstSeen = -1, retryAt = 0, sentAt = -30000;
        private string lastHost, lastPreferredHost;
        private volatile string selected;
        private readonly object sendGate = new object();
        private bool busy;
        private volatile bool suspended;
        /// <summary>
        /// Linked to stop and alive only while a tick runs, so Suspend can cancel one send without
        /// ending the loop.
        /// </summary>
        private CancellationTokenSource activeSend;
        private readonly object diagnosticGate = new object();
        private readonly JArray attempts = new JArray();
        private JObject lastFailure;

        public Station[] Stations => discovery.List();
        public string Selected => selected;
        public void Suspend(bool value) { lock (sendGate) { suspended = value; if (value) activeSend?.Cancel(); } }
        public event Action<string, bool> Status;
        public event Action Received;

        /// <summary>
        /// Unknown stage names pass through unchanged.
        /// </summary>
        internal static string StageName(string stage) => stage == "connecting" ? "连接工作端" : stage == "authorization" ? "验证工作端授权" : stage == "sending" ? "发送配置报告" : stage == "receipt" ? "等待工作端保存回执" : stage == "received" ? "工作端已接收配置" : stage;
        private void Record(StationEndpoint endpoint, string stage, long began, Exception error = null)
        {
            // Walks inner exceptions to reach a socket error code that may sit beneath wrapping
            // exceptions.
            var root = error;
            while (root != null && !(root is SocketException)) root = root.InnerException;
            var item = new JObject {
                ["at"] = DateTime.UtcNow.ToString("o"), ["host"] = endpoint.Host, ["port"] = endpoint.Port,
                ["family"] = endpoint.Host.Contains(":") ? "IPv6" : "IPv4", ["stage"] = stage, ["elapsedMilliseconds"] = clock.ElapsedMilliseconds - began,
                ["error"] = error?.Message, ["errorType"] = error?.GetType().Name,
                ["socketError"] = root is SocketException socket ? socket.SocketErrorCode.ToString() : null
            };
            // Only the newest 48 events are kept; a failure is cloned into lastFailure and a later
            // received stage clears it.
            lock (diagnosticGate) {
                attempts.Add(item);
                while (attempts.Count > 48) attempts.RemoveAt(0);
                if (error != null) lastFailure = (JObject)item.DeepClone();
                else if (stage == "received") lastFailure = null;
            }
        }

        public JObject Diagnostics()
        {
            var stations = new JArray(Stations.Select(station => new JObject {
                ["name"] = station.Name, ["selected"] = station.Id == selected,
                ["endpoints"] = new JArray(station.Endpoints.Select(endpoint => new JObject {
                    ["host"] = endpoint.Host, ["port"] = endpoint.Port, ["cable"] = endpoint.Cable,
                    ["lastSeenMillisecondsAgo"] = clock.ElapsedMilliseconds - endpoint.Seen
                }))
            }));
            var interfaces = new JArray();
            try {
                // An interface that throws is skipped alone; if listing interfaces fails, the
                // array stays empty.
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) try {
                    interfaces.Add(new JObject {
                        ["name"] = nic.Name, ["description"] = nic.Description,
                        ["status"] = nic.OperationalStatus.ToString(), ["type"] = nic.NetworkInterfaceType.ToString(),
                        ["addresses"] = new JArray(nic.GetIPProperties().UnicastAddresses.Where(a => Discovery.Local(a.Address)).Select(a => a.Address.ToString()))
                    });
                } catch { }
            } catch { }
            // Deep clones are returned so callers cannot alter the shared diagnostic objects
            // outside the lock.
            lock (diagnosticGate) return new JObject { ["stations"] = stations, ["localInterfaces"] = interfaces, ["lastFailure"] = lastFailure?.DeepClone(), ["events"] = attempts.DeepClone() };
        }

        public ActiveSender(string publicKey, Func<JObject> report, Discovery discovery = null)
        {
            this.discovery = discovery ?? new Discovery();
            transport = new ReportTransport(publicKey);
            this.report = report;
            this.discovery.Error += error => Status?.Invoke("发现工作端未完成：" + error, true);
        }
        public void Start() { discovery.Start(); _ = Loop(); }
        /// <summary>
        /// Resetting sentAt ends the resend window, so the next tick may send at once.
        /// </summary>
        public void Refresh() { Interlocked.Exchange(ref sentAt, -30000); discovery.Query(); }
        /// <summary>
        /// Refused while a send runs or for a station not currently listed; the transport is told
        /// only when the id actually changes, and Refresh lets the new station get the report on
        /// the next tick.
        /// </summary>
        public void Select(string id)
        {
            lock (sendGate) {
                if (busy) throw new InvalidOperationException("正在发送，请稍后切换工作端");
                if (!Stations.Any(x => x.Id == id)) throw new InvalidOperationException("工作端已离线");
                if (selected != id) transport.SelectAnother();
                selected = id;
            }
            Refresh();
        }

        /// <summary>
        /// Waits one second after each tick finishes, so ticks never overlap here; cancelling stop
        /// ends the loop quietly.
        /// </summary>
        private async Task Loop() { try { while (!stop.IsCancellationRequested) { await Tick().ConfigureAwait(false); await Task.Delay(1000, stop.Token).ConfigureAwait(false); } } catch (OperationCanceledException) { } }
        private async Task Tick()
        {
            lock (sendGate) {
                if (busy || suspended) return;
                busy = true;
                activeSend = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            }
            // A cancel from Suspend is swallowed here, while a cancel from stop propagates to
            // Loop, which then ends.
            try { await TickCore(activeSend.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!stop.IsCancellationRequested) { }
            finally { lock (sendGate) { busy = false; activeSend.Dispose(); activeSend = null; } }
        }

        private async Task TickCore(CancellationToken transfer)
        {
            var current = report();
            if (current == null) return;
            var stations = Stations;
            // Losing every station resets firstSeen, so the settle delay starts over when one
            // reappears.
            if (stations.Length == 0) { firstSeen = -1; Status?.Invoke("等待同一局域网的已授权工作端；联网后会自动重试", false); return; }
            // With no choice made, several stations need the operator to select one, and a lone
            // station is used only after 4000 ms: first seen at 10000 ms, sending starts on a tick
            // at 14000 ms or later.
            if (selected == null) {
                if (firstSeen < 0) firstSeen = clock.ElapsedMilliseconds;
                if (stations.Length > 1) { Status?.Invoke("发现多台工作端，请选择接收报告的工作端", false); return; }
                if (clock.ElapsedMilliseconds - firstSeen < 4000) { Status?.Invoke("已发现工作端，正在确认连接…", false); return; }
            }
            var station = stations.FirstOrDefault(x => x.Id == selected) ?? (selected == null ? stations[0] : null);
            if (station == null) { Status?.Invoke("所选工作端暂未在线，正在等待恢复连接", false); return; }
            // && binds before ||: skip while retryAt lies ahead, or within 30 s of the last send
            // unless the station's first endpoint host changed; sent at 50000 ms with the same
            // host, the next send waits until 80000 ms.
            if (clock.ElapsedMilliseconds < retryAt || clock.ElapsedMilliseconds - Interlocked.Read(ref sentAt) < 30000 && lastPreferredHost == station.Endpoints[0].Host) return;

            Status?.Invoke("正在主动发送配置到 " + station.Name, false);
            Exception last = null;
            // Cabled endpoints come first, then the host that last worked, with at most eight
            // tried per tick.
            foreach (var endpoint in station.Endpoints.OrderByDescending(e => e.Cable).ThenByDescending(e => e.Host == lastHost).Take(8)) {
                transfer.ThrowIfCancellationRequested();
                var stage = "connecting"; var began = clock.ElapsedMilliseconds;
                try {
                    // The callback updates stage, so a failure is recorded with the last stage
                    // reached; each stage is logged against the attempt's start time.
                    await transport.SendAsync(endpoint.Host, endpoint.Port, station.Id, current, transfer, value => { stage = value; Record(endpoint, value, began); Status?.Invoke(StageName(value) + "：" + station.Name, false); }).ConfigureAwait(false);
                    selected = station.Id; lastHost = endpoint.Host; lastPreferredHost = station.Endpoints[0].Host;
                    Interlocked.Exchange(ref sentAt, clock.ElapsedMilliseconds);
                    Received?.Invoke();
                    Status?.Invoke("工作端已接收配置；出签结果请查看工作端或打印机", false);
                    last = null; break;
                } catch (Exception ex) {
                    // A cancelled send rethrows here instead of being logged as a failure.
                    transfer.ThrowIfCancellationRequested();
                    Record(endpoint, stage, began, ex);
                    last = new InvalidOperationException(StageName(stage) + "失败（" + endpoint.Host + "）：" + ex.Message, ex);
                    // When the transport reports a ClaimedDeviceId, the selection moves to that
                    // id.
                    if (transport.ClaimedDeviceId != null) selected = transport.ClaimedDeviceId;
                }
            }
            // Reached only when every tried endpoint failed; the next attempt comes no sooner than
            // 5000 ms later.
            if (last != null && !stop.IsCancellationRequested) { retryAt = clock.ElapsedMilliseconds + 5000; Status?.Invoke("主动发送未完成，正在重试：" + last.Message, true); }
        }

        public void Dispose() { stop.Cancel(); discovery.Dispose(); }
    }
}
