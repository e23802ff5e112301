using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PelnoVia.Inspector.Tests
{
    [Collection("ui")]
    public class CameraTests
    {
        // The test host is not our program, so CameraSession cannot start the preview child from
        // here: the built program is started in --camera mode on a panel this test shows, with a
        // device file of one camera, and must end by itself once the panel's window is gone.
        [Fact]
        public void PreviewChildIsReadyOnAPanelAndEndsWhenItsWindowIsGone()
        {
            var devices = Path.GetTempFileName();
            var form = new Form();
            var panel = new Panel { Dock = DockStyle.Fill };
            form.Controls.Add(panel);
            try
            {
                File.WriteAllText(devices, "camera 640x480,1280x720 Test Camera\n");
                form.Show();
                MainFormTests.Pump();
                var start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelnoViaInspector.exe"), "--camera 0 " + panel.Handle.ToInt64()) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                start.EnvironmentVariables["PELNOVIA_DEVICES_FILE"] = devices;
                using (var child = Process.Start(start))
                {
                    try
                    {
                        child.StandardError.ReadToEndAsync();
                        var ready = child.StandardOutput.ReadLineAsync();
                        Assert.True(ready.Wait(15000), "the child did not answer within 15 s");
                        Assert.Equal("READY", ready.Result);
                        form.Dispose();
                        MainFormTests.Pump();
                        Assert.True(child.WaitForExit(10000), "the child must end once its window is gone");
                    }
                    finally { if (!child.HasExited) child.Kill(); }
                }
            }
            finally { form.Dispose(); File.Delete(devices); }
        }
    }
}
