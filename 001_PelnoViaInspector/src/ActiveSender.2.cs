using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector {
    /// <summary>
    /// Sends the report produced by the callback to one discovered workstation, polling once a
    /// second and trying each endpoint of the chosen station in turn.
    /// </summary>
    public sealed class ActiveSender : IDisposable {
        private readonly Discovery discovery;
        private readonly ReportTransport transport;
        private readonly Func<JObject> report;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// sentAt starts 30000 ms in the past so the 30-second throttle in TickCore never blocks
        /// the first send; Refresh puts it back there.
        /// </summary>
        private long firstSeen = -1, retryAt, sentAt = -30000;
        private string lastHost, lastPreferredHost;
        private readonly object sendGate = new object();
        private readonly object diagnosticGate = new object();
        private readonly JArray attempts = new JArray();
        private volatile string selected;
        private volatile bool suspended;
        private bool busy;
        private Newtonsoft.Json.Linq.JObject lastFailure;
        public event Action<string,bool> Status;
        public event Action Received;
        public Station[] Stations => discovery.List();
        public string Selected => selected;
        /// <summary>
        /// Cancelling the in-flight send while holding sendGate means Tick cannot install a new
        /// activeSend between the flag change and the cancel.
        /// </summary>
        public void Suspend(bool value) {
            lock (sendGate) {
                suspended = value;
                if (value) activeSend?.Cancel();
            }
        }
        public ActiveSender(string publicKey, Func<JObject> report, Discovery discovery = null) {
            this.discovery = discovery ?? new Discovery(49380, null, false);
            transport = new ReportTransport(publicKey, 3000, 20000);
            this.report = report;
            this.discovery.Error += e => Status?.Invoke("发现工作端未完成：" + e, true);
        }
        public void Start() { discovery.Start(); Loop(); }
        public void Refresh() { Interlocked.Exchange(ref sentAt, -30000); discovery.Query(); }
        private static string StageName(string stage) {
            switch (stage) {
                case "connecting": return "连接工作端";
                case "authorization": return "验证工作端授权";
                case "sending": return "发送配置报告";
                case "receipt": return "等待工作端保存回执";
                case "received": return "工作端已接收配置";
                default: return stage;
            }
        }
        private void Record(StationEndpoint endpoint, string stage, long began, Exception error = null) {
            // Walks the InnerException chain so a socket error wrapped by the transport still
            // shows up in socketError.
            var cause = error; while (cause != null && !(cause is System.Net.Sockets.SocketException)) cause = cause.InnerException;
            var item = new JObject { ["at"] = DateTime.UtcNow.ToString("o"), ["host"] = endpoint.Host, ["port"] = endpoint.Port,
                ["family"] = endpoint.Host.Contains(":") ? "IPv6" : "IPv4", ["stage"] = stage, ["elapsedMilliseconds"] = clock.ElapsedMilliseconds - began,
                ["error"] = error?.Message, ["errorType"] = error?.GetType().Name,
                ["socketError"] = (cause as System.Net.Sockets.SocketException)?.SocketErrorCode.ToString() };
            lock (diagnosticGate) {
                // Keeps only the newest 48 events, dropping the oldest first.
                attempts.Add(item); while (attempts.Count > 48) attempts.RemoveAt(0);
                // A success at the "received" stage clears the remembered failure; other stages
                // without an error leave it in place.
                if (error != null) lastFailure = (JObject)item.DeepClone(); else if (stage == "received") lastFailure = null;
            }
        }
        public JObject Diagnostics() {
            var discovered = new JArray(Stations.Select(s => new JObject { ["name"] = s.Name, ["selected"] = s.Id == selected,
                ["endpoints"] = new JArray(s.Endpoints.Select(e => new JObject { ["host"] = e.Host, ["port"] = e.Port, ["cable"] = e.Cable,
                    ["lastSeenMillisecondsAgo"] = clock.ElapsedMilliseconds - e.Seen })) }));
            var local = new JArray();
            try {
                foreach (var face in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                    try {
                        local.Add(new JObject { ["name"] = face.Name, ["description"] = face.Description, ["status"] = face.OperationalStatus.ToString(), ["type"] = face.NetworkInterfaceType.ToString(),
                            ["addresses"] = new JArray(face.GetIPProperties().UnicastAddresses.Where(a => Discovery.Local(a.Address)).Select(a => a.Address.ToString())) });
                    } catch { }
                }
            } catch { }
            // Deep clones are returned so callers cannot change the stored diagnostics outside the
            // lock.
            lock (diagnosticGate) return new JObject { ["stations"] = discovered, ["localInterfaces"] = local, ["lastFailure"] = lastFailure?.DeepClone(), ["events"] = attempts.DeepClone() };
        }
        public void Select(string id) {
            lock (sendGate) {
                // Switching station during a send is refused; busy is only read under sendGate, so
                // this check cannot race Tick.
                if (busy) throw new InvalidOperationException("正在发送，请稍后切换工作端");
                if (!Stations.Any(x => x.Id == id)) throw new InvalidOperationException("工作端已离线");
                // SelectAnother is called only when the station really changes, so selecting the
                // current station again keeps the transport state.
                if (selected != id) transport.SelectAnother(); selected = id;
            }
            // Refresh runs after the lock is released and clears the throttle so the new station
            // is tried on the next tick.
            Refresh();
        }
        private async Task Loop() {
            // A cancelled delay ends the loop quietly; Start does not await this task.
            try { while (!stop.IsCancellationRequested) { await Tick().ConfigureAwait(false); await Task.Delay(1000, stop.Token).ConfigureAwait(false); } }
            catch (OperationCanceledException) { }
        }
        private CancellationTokenSource activeSend;
        private async Task Tick() {
            lock (sendGate) {
                // Only one send runs at a time, and none starts while suspended.
                if (busy || suspended) return;
                busy = true; activeSend = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            }
            try { await TickCore(activeSend.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!stop.IsCancellationRequested) { }
            finally { lock (sendGate) { busy = false; activeSend.Dispose(); activeSend = null; } }
        }
        private async Task TickCore(CancellationToken transfer) {
            var current = report();
            if (current == null) return;
            var stations = Stations;
            // firstSeen is reset so that stations appearing again get a fresh 4-second settle
            // period.
            if (stations.Length == 0) { firstSeen = -1; Status?.Invoke("等待同一局域网的已授权工作端；联网后会自动重试", false); return; }
            if (selected == null) {
                if (firstSeen < 0) firstSeen = clock.ElapsedMilliseconds;
                // With no selection and several stations, the user must choose; one station is
                // only auto-picked after it has been visible for 4000 ms.
                if (stations.Length > 1) { Status?.Invoke("发现多台工作端，请选择接收报告的工作端", false); return; }
                if (clock.ElapsedMilliseconds - firstSeen < 4000) { Status?.Invoke("已发现工作端，正在确认连接…", false); return; }
            }
            var station = stations.FirstOrDefault(x => x.Id == selected) ?? (selected == null ? stations[0] : null);
            if (station == null) { Status?.Invoke("所选工作端暂未在线，正在等待恢复连接", false); return; }
            long throttleMs = Interlocked.Read(ref sentAt) + 30000;
            // The 30 s throttle holds only while the station's first endpoint host still matches
            // the last success, so a changed address resends at once; the 5 s failure backoff
            // applies regardless.
            if (clock.ElapsedMilliseconds < retryAt || clock.ElapsedMilliseconds < throttleMs && lastPreferredHost == station.Endpoints[0].Host) return;
            Status?.Invoke("正在主动发送配置到 " + station.Name, false);
            Exception last = null;
            // Cabled endpoints go first, then the host that last succeeded; at most 8 endpoints
            // are tried per tick.
            foreach (var endpoint in station.Endpoints.OrderByDescending(e => e.Cable).ThenByDescending(e => e.Host == lastHost).Take(8)) {
                transfer.ThrowIfCancellationRequested();
                string stage = "connecting"; long began = clock.ElapsedMilliseconds;
                try {
                    await transport.SendAsync(endpoint.Host, endpoint.Port, station.Id, current, transfer, value => { stage = value; Record(endpoint, value, began); Status?.Invoke(StageName(value) + "：" + station.Name, false); }).ConfigureAwait(false);
                    selected = station.Id; lastHost = endpoint.Host; lastPreferredHost = station.Endpoints[0].Host; Interlocked.Exchange(ref sentAt, clock.ElapsedMilliseconds);
                    Received?.Invoke();
                    Status?.Invoke("工作端已接收配置；出签结果请查看工作端或打印机", false);
                    return;
                } catch (Exception e) {
                    // On cancellation the catch rethrows, so no failure is recorded and no backoff
                    // is set.
                    transfer.ThrowIfCancellationRequested();
                    Record(endpoint, stage, began, e);
                    last = new InvalidOperationException(StageName(stage) + "失败（" + endpoint.Host + "）：" + e.Message, e);
                    // If the transport learned the device id the endpoint claims, later ticks
                    // target that id.
                    if (transport.ClaimedDeviceId != null) selected = transport.ClaimedDeviceId;
                }
            }
            // Example: a failure at 12000 ms sets retryAt to 17000, so ticks before then return
            // without sending.
            if (last != null && !stop.IsCancellationRequested) { retryAt = clock.ElapsedMilliseconds + 5000; Status?.Invoke("主动发送未完成，正在重试：" + last.Message, true); }
        }
        public void Dispose() { stop.Cancel(); discovery.Dispose(); }
    }
}
