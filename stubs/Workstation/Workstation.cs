// A stand-in for the workstation, which is another program (the shop's receiving station). It
// answers the inspector's discovery on UDP as one station or more, and speaks the server side of
// ReportTransport's v2 exchange on each station's TCP port as far as a workstation without a
// lease can: the licence server that issues leases refuses it, so its answer carries none and the
// inspector's licence check stops the delivery there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace PelnoVia.Stubs
{
    public sealed class Workstation : IDisposable
    {
        private sealed class Station { public string Id, Name; public TcpListener Listener; public X25519PrivateKeyParameters Key; }
        private readonly UdpClient udp;
        private readonly Station[] stations;
        private readonly Action<string> log;
        private readonly HashSet<string> askers = new HashSet<string>();
        private volatile bool stopped;

        /// <summary>The UDP port it answers discovery on (the one given, or the one picked for 0).</summary>
        public int Port { get; }

        public Workstation(int count = 1, int port = 49380, Action<string> log = null)
        {
            this.log = log ?? (_ => { });
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            stations = Enumerable.Range(1, count).Select(n => {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                // The id is the same on every run: 64 hex digits hashed from the station's number.
                using (var sha = SHA256.Create()) return new Station {
                    Id = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("PelnoVia workstation stand-in " + n))).Replace("-", "").ToLowerInvariant(),
                    Name = "测试工作端 " + n, Listener = listener, Key = new X25519PrivateKeyParameters(new SecureRandom())
                };
            }).ToArray();
            foreach (var station in stations) {
                this.log(station.Name + " · " + station.Id + " on tcp 127.0.0.1:" + ((IPEndPoint)station.Listener.LocalEndpoint).Port);
                _ = Accept(station);
            }
            _ = Answer();
        }

        private async Task Answer()
        {
            while (!stopped) {
                UdpReceiveResult query;
                try { query = await udp.ReceiveAsync().ConfigureAwait(false); } catch (Exception) { continue; }
                JObject question;
                try { question = JObject.Parse(Encoding.UTF8.GetString(query.Buffer)); } catch (JsonException) { continue; }
                if (question["type"]?.ToString() != "discover" || question["version"]?.ToString() != "2") continue;
                // Answers say whether they leave from a wired interface; loopback is not one.
                foreach (var station in stations) {
                    var answer = Encoding.UTF8.GetBytes(new JObject { ["type"] = "station", ["version"] = 2, ["id"] = station.Id, ["name"] = station.Name, ["port"] = ((IPEndPoint)station.Listener.LocalEndpoint).Port, ["cable"] = false }.ToString(Formatting.None));
                    try { await udp.SendAsync(answer, answer.Length, query.RemoteEndPoint).ConfigureAwait(false); } catch (Exception) { }
                }
                if (askers.Add(query.RemoteEndPoint.ToString())) log("discovery from " + query.RemoteEndPoint + ": answered as " + stations.Length + " station(s)");
            }
        }

        private async Task Accept(Station station)
        {
            while (!stopped) {
                TcpClient client;
                try { client = await station.Listener.AcceptTcpClientAsync().ConfigureAwait(false); } catch (Exception) { continue; }
                _ = Serve(station, client);
            }
        }

        private async Task Serve(Station station, TcpClient client)
        {
            var from = client.Client.RemoteEndPoint;
            using (client) try {
                var stream = client.GetStream();
                var header = await Exact(stream, 4).ConfigureAwait(false);
                var size = header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3];
                if (size < 1 || size > 12000) throw new InvalidDataException("hello length " + size);
                var hello = JObject.Parse(Encoding.UTF8.GetString(await Exact(stream, size).ConfigureAwait(false)));
                if (hello["version"]?.ToString() != "2" || Convert.FromBase64String(hello["publicKey"]?.ToString() ?? "").Length != 32 || Convert.FromBase64String(hello["challenge"]?.ToString() ?? "").Length != 24) throw new InvalidDataException("not a v2 hello");
                // A workstation with a licence adds "lease": the proof the licence server signs for
                // this session. This one is refused, so it has none to add.
                var reply = Encoding.UTF8.GetBytes(new JObject { ["version"] = 2, ["publicKey"] = Convert.ToBase64String(station.Key.GeneratePublicKey().GetEncoded()) }.ToString(Formatting.None));
                await stream.WriteAsync(new[] { (byte)(reply.Length >> 24), (byte)(reply.Length >> 16), (byte)(reply.Length >> 8), (byte)reply.Length }, 0, 4).ConfigureAwait(false);
                await stream.WriteAsync(reply, 0, reply.Length).ConfigureAwait(false);
                log(station.Name + ": hello from " + from + ", answered without a lease (no licence held)");
                // The inspector closes the connection once the missing proof fails its check.
                await stream.ReadAsync(new byte[1], 0, 1).ConfigureAwait(false);
            } catch (Exception ex) {
                if (!stopped) log(station.Name + ": connection from " + from + " ended: " + ex.Message);
            }
        }

        private static async Task<byte[]> Exact(Stream stream, int size)
        {
            var bytes = new byte[size];
            for (int offset = 0, read; offset < size; offset += read) {
                read = await stream.ReadAsync(bytes, offset, size - offset).ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException("closed before a whole frame");
            }
            return bytes;
        }

        public void Dispose()
        {
            stopped = true;
            udp.Close();
            foreach (var station in stations) station.Listener.Stop();
        }
    }
}
