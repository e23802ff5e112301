using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelnoVia.Stubs;
using Xunit;

namespace PelnoVia.Inspector.Tests
{
    /// <summary>
    /// An ActiveSender with the real Discovery, querying a workstation stand-in on a free loopback
    /// port, and its status lines with the time each came.
    /// </summary>
    sealed class DeliveryLan : IDisposable
    {
        /// <summary>
        /// Read from config/client.json beside the test binary, so that file must be copied into
        /// the output.
        /// </summary>
        public static readonly string PublicKey = (string)JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config/client.json")))["publicKey"];
        public static JObject Report() => new JObject { ["platform"] = "windows", ["serial"] = "C02XK1ABJG5H", ["model"] = "TestBook1,1" };
        public readonly Workstation Workstation;
        public readonly ActiveSender Sender;
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Each entry holds the milliseconds since construction, the text and the bad flag.
        /// </summary>
        private readonly BlockingCollection<(long At, string Text, bool Bad)> lines = new BlockingCollection<(long, string, bool)>();

        public DeliveryLan(int stations, bool start = true)
        {
            Workstation = new Workstation(stations, 0);
            // Discovery starts on its own only when the sender does not, so Stations fill in for
            // the Select tests without any delivery running.
            Sender = new ActiveSender(PublicKey, Report, new Discovery(Workstation.Port, "127.0.0.1", start: !start));
            // Subscribed before Start, so the first lines are not lost.
            Sender.Status += (text, bad) => lines.Add((clock.ElapsedMilliseconds, text, bad));
            if (start) Sender.Start();
        }

        /// <summary>The next status line that starts with text, or null if none comes in time.</summary>
        public (long At, string Text, bool Bad)? Next(string text, int milliseconds)
        {
            // Lines that do not match are taken and dropped, so each test must ask for lines in
            // the order they arrive. The wait is recomputed each pass and clamped at 0, so past
            // the deadline only lines already queued are taken.
            var end = clock.ElapsedMilliseconds + milliseconds;
            while (lines.TryTake(out var line, (int)Math.Max(0, end - clock.ElapsedMilliseconds))) if (line.Text.StartsWith(text)) return line;
            return null;
        }

        public void Dispose() { Sender.Dispose(); Workstation.Dispose(); }
    }

    public class LanDeliveryTests
    {
        [Fact]
        public void LoneStationIsUsedAfterSettlingStopsAtTheLicenceCheckAndIsRetried()
        {
            using (var lan = new DeliveryLan(1)) {
                var seen = lan.Next("已发现工作端，正在确认连接…", 5000).Value;
                var connecting = lan.Next("连接工作端：测试工作端 1", 8000).Value;
                // A lone station is connected only after a settle delay of about 4 s; the range
                // allows for scheduling slack.
                Assert.InRange(connecting.At - seen.At, 3900, 7000);
                Assert.NotNull(lan.Next("验证工作端授权：测试工作端 1", 3000));
                var failed = lan.Next("主动发送未完成", 5000).Value;
                Assert.Equal("主动发送未完成，正在重试：验证工作端授权失败（127.0.0.1）：授权证明无效", failed.Text);
                Assert.True(failed.Bad);
                Assert.Equal("authorization", (string)lan.Sender.Diagnostics()["lastFailure"]["stage"]);
                var again = lan.Next("连接工作端：", 8000).Value;
                // The retry follows about 5 s after the failure.
                Assert.InRange(again.At - failed.At, 4900, 7500);
            }
        }

        [Theory]
        [InlineData(null)]
        [InlineData("0000000000000000000000000000000000000000000000000000000000000000")]
        public void SelectRefusesAStationThatIsNotListed(string id)
        {
            using (var lan = new DeliveryLan(1, start: false)) {
                // Polls for up to 30 × 100 ms until discovery lists the station.
                for (var i = 0; i < 30 && lan.Sender.Stations.Length == 0; i++) Thread.Sleep(100);
                Assert.Single(lan.Sender.Stations);
                // Neither null nor an id that is not listed is accepted, and nothing is selected.
                Assert.Equal("工作端已离线", Assert.Throws<InvalidOperationException>(() => lan.Sender.Select(id)).Message);
                Assert.Null(lan.Sender.Selected);
            }
        }
    }

    public class StationChoiceTests
    {
        [Fact]
        public void SeveralStationsWaitForAChoiceAndTheChosenOneIsTriedAtOnce()
        {
            using (var lan = new DeliveryLan(2)) {
                Assert.NotNull(lan.Next("发现多台工作端，请选择接收报告的工作端", 5000));
                // Longer than the 4 s settle delay that a lone station gets.
                Assert.Null(lan.Next("正在主动发送", 5500));
                var chosen = lan.Sender.Stations[1];
                lan.Sender.Select(chosen.Id);
                // Once chosen, the station is tried within 2.5 s, with no settle delay.
                Assert.Equal("正在主动发送配置到 " + chosen.Name, lan.Next("正在主动发送", 2500).Value.Text);
            }
        }
    }

    public class RelayDeliveryTests
    {
        [Fact]
        public async Task RelayEndsInTheLicenceServersRefusal()
        {
            // Port 0 lets the server pick a free port. Its 403 body becomes the exception message,
            // and progress never reaches a workstation.
            using (var server = new LicenseServer(0))
            using (var relay = new CloudRelay("http://127.0.0.1:" + server.Port + "/", DeliveryLan.PublicKey)) {
                var progress = new List<string>();
                var error = await Assert.ThrowsAsync<InvalidDataException>(() => relay.SendAsync("12345", DeliveryLan.Report(), CancellationToken.None, progress.Add));
                Assert.Equal("接收码 12345 无法中转：工作端未持有有效授权", error.Message);
                Assert.DoesNotContain(progress, x => x.StartsWith("连接工作端"));
            }
        }

        [Theory]
        [InlineData("123")]
        [InlineData("123456")]
        [InlineData("12a45")]
        [InlineData("１２３４５")]
        [InlineData("12345\n")]
        [InlineData("")]
        [InlineData(null)]
        public async Task CodeThatIsNotFiveDigitsIsRefusedBeforeAnyRequest(string code)
        {
            // The listener never accepts, so Pending staying false shows that no connection was
            // attempted for a code that is too short or too long, has a letter, full-width digits
            // or a trailing newline, or is empty or null.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try {
                using (var relay = new CloudRelay("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/", DeliveryLan.PublicKey)) {
                    Assert.Equal("接收码应为 5 位数字", (await Assert.ThrowsAsync<ArgumentException>(() => relay.SendAsync(code, DeliveryLan.Report(), CancellationToken.None, null))).Message);
                }
                Assert.False(listener.Pending());
            } finally {
                listener.Stop();
            }
        }
    }
}
