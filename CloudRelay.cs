/*
 * Sends the report to a workstation by the 5-digit receive code it shows. The relay at the licence
 * server names the rendezvous where that workstation waits, and the same v2 exchange as on the LAN
 * runs through it, so the workstation's licence proof is verified and the report is encrypted end
 * to end.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector {
    public sealed class CloudRelay : IDisposable {
        private readonly Uri server;
        private readonly ReportTransport transport;
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        public CloudRelay(string licenseServer, string publicKey) {
            server = new Uri(licenseServer);
            transport = new ReportTransport(publicKey);
        }

        public async Task SendAsync(string code, JObject report, CancellationToken cancellation, Action<string> progress) {
            // [0-9] and \z, since \d also takes other scripts' digits and $ lets a trailing newline
            // through.
            if (code == null || !Regex.IsMatch(code, "\\A[0-9]{5}\\z")) {
                throw new ArgumentException("接收码应为 5 位数字");
            }
            progress?.Invoke("正在查询接收码 " + code + "…");
            JObject target;
            try {
                // The relay answers {"host","port","deviceId"}, or an error status with {"error"}.
                using (var response = await http.GetAsync(new Uri(server, "relay/" + code), cancellation).ConfigureAwait(false)) {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    try { target = JObject.Parse(text); } catch (JsonReaderException) { target = new JObject(); }
                    if (!response.IsSuccessStatusCode) {
                        throw new InvalidDataException((string)target["error"] ?? "中转服务不可用（HTTP " + (int)response.StatusCode + "）");
                    }
                }
            } catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) {
                // HttpClient's own timeout cancels too, but nothing was delivered then, so it is
                // not the unconfirmed delivery that a cancellation means to the caller.
                throw new TimeoutException("查询接收码超时");
            }
            // Each code may name another workstation, so an earlier send must not bind this one.
            transport.SelectAnother();
            var stage = "";
            try {
                await transport.SendAsync((string)target["host"], (int)target["port"], (string)target["deviceId"], report, cancellation, value => { stage = value; progress?.Invoke(ActiveSender.StageName(value)); }).ConfigureAwait(false);
            } catch (TimeoutException ex) when (stage == "receipt") {
                // The report went out but no receipt came, so whether it was saved is unknown.
                throw new OperationCanceledException(ex.Message, ex);
            }
        }

        public void Dispose() {
            http.Dispose();
        }
    }
}
