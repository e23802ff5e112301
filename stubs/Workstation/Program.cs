// Runs the stand-ins for two other programs, the workstation and the licence server, on loopback
// until Enter or Ctrl+C: mono Workstation.exe [stations]. The licence server's port, 49381, is the
// one config/client.json's "licenseServer" names; discovery answers on 49380, where the inspector
// queries by default.
using System;
using System.Threading;

namespace PelnoVia.Stubs
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (new Workstation(args.Length > 0 ? int.Parse(args[0]) : 1, 49380, Console.WriteLine))
            using (new LicenseServer(49381, Console.WriteLine)) {
                Console.WriteLine("discovery on udp 127.0.0.1:49380; Enter or Ctrl+C stops");
                var done = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
                // With no console input (ReadLine gives null), only Ctrl+C stops it.
                new Thread(() => { if (Console.ReadLine() != null) done.Set(); }) { IsBackground = true }.Start();
                done.WaitOne();
            }
        }
    }
}
