using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelnoVia.Inspector.Tests
{
    public class DeviceTests
    {
        // BluetoothTest awaits without ConfigureAwait(false), so each scan is started on the thread
        // pool, away from xunit's synchronization context.
        [Fact]
        public async Task BluetoothScanWithoutDevicesEndsPendingWithBothErrors()
        {
            var reports = new List<(string State, string[] Names)>();
            var clock = Stopwatch.StartNew();
            await Task.Run(async () => { using (var scan = new BluetoothTest()) await scan.Run((state, names) => reports.Add((state, names))); });
            var report = Assert.Single(reports);
            Assert.Equal("pending", report.State);
            var text = Assert.Single(report.Names);
            Assert.StartsWith("未发现在线设备", text);
            // The classic side fails in some way here (the test host is not our program); the
            // low-power side reports the stand-in radio's error.
            Assert.Contains("RadioNotAvailable", text);
            Assert.InRange(clock.Elapsed.TotalSeconds, 24, 60);
        }

        [Fact]
        public async Task StoppedBluetoothScanReportsNothing()
        {
            var reports = 0;
            var clock = Stopwatch.StartNew();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Task.Run(async () =>
            {
                using (var scan = new BluetoothTest())
                {
                    var running = scan.Run((state, names) => reports++);
                    await Task.Delay(1000);
                    scan.Dispose();
                    await running;
                }
            }));
            Assert.Equal(0, reports);
            Assert.True(clock.Elapsed.TotalSeconds < 10, "a stopped scan must end at once, not after the 25 s wait");
        }
    
        // The test host is not our program, so ProbeProcess cannot start it from here: the built
        // program is started in each mode and its output read as ProbeProcess reads it.
        static (int Code, string Output, string Error) Child(string arguments)
        {
            var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelnoViaInspector.exe"), arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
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
            Assert.Equal("PF3K7Q2M", (string)JObject.Parse(collect.Output)["report"]["serial"]);
            var cameras = Child("--cameras");
            Assert.Equal("Integrated Webcam", (string)Assert.Single((JArray)JObject.Parse(cameras.Output)["devices"])["name"]);
            var bluetooth = Child("--bluetooth-probe");
            Assert.Equal(1, bluetooth.Code);
            Assert.EndsWith("[System.DllNotFoundException / 0x80131524]", HelperConsole.ErrorText(bluetooth.Error));
            Assert.Equal("检测模式无效 [System.ArgumentException / 0x80070057]", HelperConsole.ErrorText(Child("--stress").Error));
        }
    }
}
