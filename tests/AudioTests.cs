using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelnoVia.Inspector.Tests
{
    public class AudioTests
    {
        // The test host is not our program, so AudioSession cannot start the child from here: the
        // built program is started as it would start it, on a device file with a speaker and a
        // microphone. The stand-in sound card takes the tones at about real time (2 x 2.05 s).
        [Fact]
        public async Task AudioChildPlaysRecordsAndReplaysOnTheFilesDevices()
        {
            var devices = Path.GetTempFileName();
            try
            {
                File.WriteAllText(devices, "speaker 扬声器 (Realtek(R) Audio)\nmicrophone 麦克风阵列 (Realtek(R) Audio)\n");
                var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelnoViaInspector.exe"), "--audio 0 1 -1") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                start.EnvironmentVariables["PELNOVIA_DEVICES_FILE"] = devices;
                var clock = Stopwatch.StartNew();
                using (var process = Process.Start(start))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    var stages = (await process.StandardOutput.ReadToEndAsync()).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => (string)JObject.Parse(line)["stage"]).ToArray();
                    process.WaitForExit();
                    Assert.True(process.ExitCode == 0, await error);
                    Assert.Equal(new[] { "microphoneOpening", "recording", "left", "leftDone", "right", "rightDone", "speak", "replay", "complete" }, stages);
                    Assert.InRange(clock.Elapsed.TotalSeconds, 4.5, 30);
                }
            }
            finally
            {
                File.Delete(devices);
            }
        }
    }
}
