/*
 * Runs the inspector against a device list that is written to a temporary file, whose path is
 * published in a process-wide environment variable. Devices owns that file and that variable for
 * the span of one using block. The Wi-Fi theory drives MainForm through MainFormTests' helpers,
 * and the Bluetooth tests run BluetoothTest directly. The other tests start the built executable
 * in a child mode and parse its standard output and standard error. Child processes inherit the
 * variable, so each Devices block also fixes what a child sees.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelnoVia.Inspector.Tests
{
    // The device file is named by a process-wide variable: these tests run alone, in the ui collection.
    [Collection("ui")]
    public class DeviceTests
    {
        /// <summary>
        /// The constructor writes the lines first and then points the variable at the file. Dispose
        /// clears the variable before deleting the file, so the variable never names a deleted
        /// file. Blocks must not nest, because the inner Dispose clears the variable for the outer
        /// one.
        /// </summary>
        sealed class Devices : IDisposable
        {
            /// <summary>
            /// GetTempFileName creates an empty file under a unique name at once, and the
            /// constructor then overwrites it.
            /// </summary>
            readonly string path = Path.GetTempFileName();
            public Devices(string lines) { File.WriteAllText(path, lines); Environment.SetEnvironmentVariable("PELNOVIA_DEVICES_FILE", path); }
            public void Dispose() { Environment.SetEnvironmentVariable("PELNOVIA_DEVICES_FILE", null); File.Delete(path); }
        }

        /// <summary>
        /// Each row gives the device file, the expected Wi-Fi card text and one status label. In
        /// the first row both adapter names appear in the status in file order, joined with 、. In
        /// the row with no wifi line, the status ends with an empty second line.
        /// </summary>
        [Theory]
        [InlineData("wifi 4 USB WLAN\nwifi 1 Intel(R) Wi-Fi 6 AX201 160MHz", "Wi-Fi：通过", "Wi-Fi 已成功连接，自动通过\nUSB WLAN、Intel(R) Wi-Fi 6 AX201 160MHz")]
        [InlineData("wifi 4 Intel(R) Wi-Fi 6 AX201 160MHz", "Wi-Fi：待检测", "无线网卡已识别，尚未连接 Wi-Fi\nIntel(R) Wi-Fi 6 AX201 160MHz")]
        [InlineData("ble Mi Smart Band 6", "Wi-Fi：待检测", "未读取到无线网卡，请在系统中核对\n")]
        public void WifiPassesOnAConnectedAdapterAndOtherwiseStaysPending(string devices, string card, string status)
        {
            // The Devices block wraps the whole form run, so the device file is in place when the
            // test button is pressed.
            using (new Devices(devices))
                MainFormTests.WithForm((form, tabs) =>
                {
                    var page = MainFormTests.Page(tabs, "wireless");
                    // The button is found by its caption, and Single fails the test if that
                    // caption is missing or appears twice.
                    MainFormTests.All(page).OfType<Button>().Single(b => b.Text == "开始 Wi-Fi 检测").PerformClick();
                    Assert.Equal(card, MainFormTests.Card(form, 0));
                    Assert.Contains(MainFormTests.All(page).OfType<Label>(), l => l.Text == status);
                });
        }

        [Fact]
        public async Task BluetoothScanPassesOnAnAdvertisingDevice()
        {
            var reports = new List<(string State, string[] Names)>();
            using (new Devices("ble Mi Smart Band 6"))
                await Task.Run(async () => { using (var scan = new BluetoothTest()) await scan.Run((state, names) => reports.Add((state, names))); });
            // Single also proves that a finished scan calls its callback exactly once.
            var report = Assert.Single(reports);
            Assert.Equal("passed", report.State);
            Assert.Equal(new[] { "Mi Smart Band 6" }, report.Names);
        }

        // BluetoothTest awaits without ConfigureAwait(false), so each scan is started on the thread
        // pool, away from xunit's synchronization context.
        [Fact]
        public async Task BluetoothScanWithoutDevicesEndsPendingWithBothErrors()
        {
            var reports = new List<(string State, string[] Names)>();
            var clock = Stopwatch.StartNew();
            using (new Devices("wifi 1 Intel(R) Wi-Fi 6 AX201 160MHz"))
                await Task.Run(async () => { using (var scan = new BluetoothTest()) await scan.Run((state, names) => reports.Add((state, names))); });
            var report = Assert.Single(reports);
            Assert.Equal("pending", report.State);
            var text = Assert.Single(report.Names);
            Assert.StartsWith("未发现在线设备", text);
            // The classic side fails in some way here (the test host is not our program); the
            // low-power side, with no ble line, reports the stand-in radio's error.
            Assert.Contains("RadioNotAvailable", text);
            // A pending result comes only after the scan's full wait, so the run must take at
            // least 24 s, and 60 s bounds a scan that hangs.
            Assert.InRange(clock.Elapsed.TotalSeconds, 24, 60);
        }

        [Fact]
        public async Task StoppedBluetoothScanReportsNothing()
        {
            var reports = 0;
            var clock = Stopwatch.StartNew();
            using (new Devices(""))
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Task.Run(async () =>
            {
                // The using block disposes the scan again after the explicit Dispose below, so a
                // second Dispose must be tolerated.
                using (var scan = new BluetoothTest())
                {
                    // Run is started but not awaited, so the Dispose one second later lands in the
                    // middle of the scan.
                    var running = scan.Run((state, names) => reports++);
                    await Task.Delay(1000);
                    scan.Dispose();
                    // Awaiting the cancelled run throws. ThrowsAnyAsync also accepts derived types
                    // such as TaskCanceledException.
                    await running;
                }
            }));
            // No report may reach the callback once the scan is stopped.
            Assert.Equal(0, reports);
            Assert.True(clock.Elapsed.TotalSeconds < 10, "a stopped scan must end at once, not after the 25 s wait");
        }
    
        // The test host is not our program, so ProbeProcess cannot start it from here: the built
        // program is started in each mode and its output read as ProbeProcess reads it.
        static Process Start(string arguments) =>
            Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelnoViaInspector.exe"), arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });

        /// <summary>
        /// Standard output is read asynchronously while standard error is read to the end on this
        /// thread. Reading both synchronously in turn can deadlock once the child fills the pipe
        /// that is not being read. WaitForExit follows the reads so that ExitCode is available, and
        /// the error text is trimmed for comparison.
        /// </summary>
        static (int Code, string Output, string Error) Child(string arguments)
        {
            using (var process = Start(arguments))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output.Result, error.Trim());
            }
        }

        [Fact]
        public void ChildModesAnswerInJsonOrWithAnErrorLine()
        {
            var collect = Child("--collect-probe");
            Assert.Equal(0, collect.Code);
            // The collect mode must exit with 0 and print one JSON object that carries
            // report.serial.
            Assert.Equal("PF3K7Q2M", (string)JObject.Parse(collect.Output)["report"]["serial"]);
            var cameras = Child("--cameras");
            Assert.Equal("Integrated Webcam", (string)Assert.Single((JArray)JObject.Parse(cameras.Output)["devices"])["name"]);
            // The second Bluetooth line has nothing after its address, so the child names that
            // device by the address. The object ends with errorCode 0.
            using (new Devices("bluetooth 0 00:1A:7D:DA:71:13 小米蓝牙耳机\nbluetooth 1 A4:C1:38:5E:22:F0 "))
                Assert.Equal(@"{""devices"":[{""name"":""小米蓝牙耳机""},{""name"":""A4:C1:38:5E:22:F0""}],""errorCode"":0}", Child("--bluetooth-probe").Output.Trim());
            // --stress is not accepted as a mode, so the child writes an error line. ErrorText
            // renders that line as message, exception type and HRESULT, where 0x80070057 is
            // E_INVALIDARG, the standard code of ArgumentException.
            Assert.Equal("检测模式无效 [System.ArgumentException / 0x80070057]", HelperConsole.ErrorText(Child("--stress").Error));
        }

        // The stand-in sound card takes the tones at about real time (2 x 2.05 s).
        [Fact]
        public void AudioChildPlaysRecordsAndReplaysOnTheFilesDevices()
        {
            var clock = Stopwatch.StartNew();
            using (new Devices("speaker 扬声器 (Realtek(R) Audio)\nmicrophone 麦克风阵列 (Realtek(R) Audio)"))
            {
                // audio.Error serves as the assertion message, so a failing child shows its error
                // line.
                var audio = Child("--audio 0 1 -1");
                Assert.True(audio.Code == 0, audio.Error);
                // The child writes one JSON object per line. After splitting on newlines and
                // dropping empty entries, the stage of each line must follow exactly this order.
                Assert.Equal(new[] { "microphoneOpening", "recording", "left", "leftDone", "right", "rightDone", "speak", "replay", "complete" }, audio.Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => (string)JObject.Parse(line)["stage"]));
            }
            Assert.InRange(clock.Elapsed.TotalSeconds, 4.5, 30);
        }

        // CameraSession cannot start the preview child from here either: the built program is
        // started in --camera mode on a panel this test shows, and must end by itself once the
        // panel's window is gone.
        [Fact]
        public void PreviewChildIsReadyOnAPanelAndEndsWhenItsWindowIsGone()
        {
            // The outer finally disposes the form even if Show or the child fails. Disposing it a
            // second time after the explicit Dispose does nothing.
            var form = new Form();
            var panel = new Panel { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            try
            {
                // Showing the form and pumping messages create the panel's window before its
                // handle goes on the command line as a decimal 64-bit number.
                form.Show();
                MainFormTests.Pump();
                using (new Devices("camera 640x480,1280x720 Test Camera"))
                using (var child = Start("--camera 0 " + panel.Handle.ToInt64()))
                {
                    // The inner finally kills a child that is still running, so a failed assertion
                    // does not leave it alive.
                    try
                    {
                        // Standard error is drained in the background so the child never blocks on
                        // writing to it. Its content is not checked.
                        child.StandardError.ReadToEndAsync();
                        // Wait with a 15 s timeout keeps a silent child from hanging the test.
                        var ready = child.StandardOutput.ReadLineAsync();
                        Assert.True(ready.Wait(15000), "the child did not answer within 15 s");
                        Assert.Equal("READY", ready.Result);
                        // Disposing the form destroys the panel's window, and pumping delivers the
                        // destroy messages before the exit wait starts.
                        form.Dispose();
                        MainFormTests.Pump();
                        Assert.True(child.WaitForExit(10000), "the child must end once its window is gone");
                    }
                    finally { if (!child.HasExited) child.Kill(); }
                }
            }
            finally { form.Dispose(); }
        }
    }
}
