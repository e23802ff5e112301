/*
 * Finds workstations on the local network. Start opens one UDP socket, listens for answers and
 * sends a discover query every 3 seconds, to the given host or else to the broadcast address. Each
 * answer refreshes one endpoint of its station; endpoints unheard for 15 seconds are dropped, and
 * so is a station left without any.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector
{
    public sealed class StationEndpoint
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public bool Cable { get; set; }
        /// <summary>
        /// Milliseconds on the clock of the Discovery that heard it, a Stopwatch started when that
        /// Discovery was made. ActiveSender's clock starts when the sender is made, so a Discovery
        /// made for it (or by it) reads the same to within a millisecond or so.
        /// </summary>
        public long Seen { get; set; }
    }

    public sealed class Station
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public StationEndpoint[] Endpoints { get; set; }
    }

    public sealed class Discovery : IDisposable
    {
        private static readonly byte[] Question = Encoding.UTF8.GetBytes(new JObject { ["type"] = "discover", ["version"] = 2 }.ToString(Formatting.None));
        private readonly IPEndPoint target;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly object gate = new object();
        /// <summary>
        /// In the order first heard; each station's endpoints likewise.
        /// </summary>
        private readonly List<Station> stations = new List<Station>();
        private UdpClient socket;

        public event Action<string> Error;

        public Discovery(int port = 49380, string host = null, bool start = false)
        {
            target = new IPEndPoint(host == null ? IPAddress.Broadcast : IPAddress.Parse(host), port);
            if (start) Start();
        }

        /// <summary>
        /// A second call does nothing, so a Discovery made with start may still be given to
        /// ActiveSender, whose Start calls this again.
        /// </summary>
        public void Start()
        {
            lock (gate) {
                if (socket != null) return;
                socket = new UdpClient(0, target.AddressFamily) { EnableBroadcast = target.Address.Equals(IPAddress.Broadcast) };
            }
            // SIO_UDP_CONNRESET off: otherwise Windows fails the next receive with WSAECONNRESET
            // after a query reaches a host where nothing listens.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) socket.Client.IOControl(-1744830452, new byte[4], null);
            _ = Receive();
            _ = Ask();
        }

        public void Query()
        {
            var udp = socket;
            if (udp == null) return;
            try { udp.Send(Question, Question.Length, target); }
            catch (Exception ex) { if (!stop.IsCancellationRequested) Error?.Invoke(ex.Message); }
        }

        public Station[] List()
        {
            lock (gate) {
                var now = clock.ElapsedMilliseconds;
                foreach (var station in stations) station.Endpoints = station.Endpoints.Where(x => now - x.Seen < 15000).ToArray();
                stations.RemoveAll(x => x.Endpoints.Length == 0);
                // Copies, since answers keep updating the stored endpoints after this returns.
                return stations.Select(x => new Station { Id = x.Id, Name = x.Name, Endpoints = x.Endpoints.Select(e => new StationEndpoint { Host = e.Host, Port = e.Port, Cable = e.Cable, Seen = e.Seen }).ToArray() }).ToArray();
            }
        }

        /// <summary>
        /// Whether an address is a LAN unicast address: IPv4 10/8, 172.16/12, 192.168/16 and
        /// 169.254/16, IPv6 link-local and fc00::/7; loopback is not.
        /// </summary>
        public static bool Local(IPAddress address)
        {
            var b = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetworkV6) return address.IsIPv6LinkLocal || (b[0] & 0xfe) == 0xfc;
            return address.AddressFamily == AddressFamily.InterNetwork && (b[0] == 10 || b[0] == 172 && (b[1] & 0xf0) == 16 || b[0] == 192 && b[1] == 168 || b[0] == 169 && b[1] == 254);
        }

        private async Task Ask() { try { while (true) { Query(); await Task.Delay(3000, stop.Token).ConfigureAwait(false); } } catch (OperationCanceledException) { } }

        private async Task Receive()
        {
            while (!stop.IsCancellationRequested) {
                UdpReceiveResult result;
                try { result = await socket.ReceiveAsync().ConfigureAwait(false); }
                catch (Exception ex) { if (!stop.IsCancellationRequested) Error?.Invoke(ex.Message); continue; }
                Heard(result.Buffer, result.RemoteEndPoint);
            }
        }

        /// <summary>
        /// Takes {"type":"station","version":2,"id","name","port","cable"}; any other datagram is
        /// ignored. The endpoint's host is the address the answer came from.
        /// </summary>
        private void Heard(byte[] datagram, IPEndPoint from)
        {
            JObject answer;
            try { answer = JObject.Parse(Encoding.UTF8.GetString(datagram)); } catch (JsonException) { return; }
            string Text(string key) => answer[key]?.Type == JTokenType.String ? (string)answer[key] : null;
            var id = Text("id"); var name = Text("name");
            if (Text("type") != "station" || answer["version"]?.Type != JTokenType.Integer || (long)answer["version"] != 2 || id == null || !Regex.IsMatch(id, "\\A[a-f0-9]{64}\\z") || name == null || answer["cable"]?.Type != JTokenType.Boolean) return;
            if (answer["port"]?.Type != JTokenType.Integer || (long)answer["port"] < 1 || (long)answer["port"] > 65535) return;
            var host = from.Address.ToString(); var port = (int)answer["port"];
            lock (gate) {
                var station = stations.FirstOrDefault(x => x.Id == id);
                if (station == null) stations.Add(station = new Station { Id = id, Endpoints = new StationEndpoint[0] });
                station.Name = name;
                var endpoint = station.Endpoints.FirstOrDefault(x => x.Host == host && x.Port == port);
                if (endpoint == null) station.Endpoints = station.Endpoints.Concat(new[] { endpoint = new StationEndpoint { Host = host, Port = port } }).ToArray();
                endpoint.Cable = (bool)answer["cable"];
                endpoint.Seen = clock.ElapsedMilliseconds;
            }
        }

        public void Dispose() { stop.Cancel(); socket?.Close(); }
    }
}
