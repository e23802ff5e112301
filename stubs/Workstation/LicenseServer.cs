// A stand-in for the licence server, which is another program: it issues workstations their
// signed leases and relays a receive code to the workstation that shows it. This stand-in holds no
// signing key and refuses every relay request with 403 and {"error"}, so nothing here passes the
// inspector's licence check. It speaks just enough HTTP/1.1 for one request per connection.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Stubs
{
    public sealed class LicenseServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly Action<string> log;
        private volatile bool stopped;

        /// <summary>The TCP port it serves HTTP on (the one given, or the one picked for 0).</summary>
        public int Port { get; }

        public LicenseServer(int port = 49381, Action<string> log = null)
        {
            this.log = log ?? (_ => { });
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            this.log("licence server on http://127.0.0.1:" + Port + "/");
            _ = Accept();
        }

        private async Task Accept()
        {
            while (!stopped) {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); } catch (Exception) { continue; }
                _ = Serve(client);
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client) try {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var request = (await reader.ReadLineAsync().ConfigureAwait(false) ?? "").Split(' ');
                // Headers are read up to the blank line and not used; a GET has no body.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync().ConfigureAwait(false))) { }
                var relay = request.Length == 3 && request[0] == "GET" ? Regex.Match(request[1], "\\A/relay/([^/?]+)\\z") : Match.Empty;
                var status = relay.Success ? "403 Forbidden" : "404 Not Found";
                var error = relay.Success ? "接收码 " + Uri.UnescapeDataString(relay.Groups[1].Value) + " 无法中转：工作端未持有有效授权" : "未找到";
                var body = Encoding.UTF8.GetBytes(new JObject { ["error"] = error }.ToString(Formatting.None));
                var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(head, 0, head.Length).ConfigureAwait(false);
                await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                log(string.Join(" ", request) + " -> " + status + ": " + error);
            } catch (Exception ex) {
                if (!stopped) log("request ended: " + ex.Message);
            }
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
        }
    }
}
