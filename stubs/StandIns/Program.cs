// Runs the stand-ins of the receipts and payments part for a FacileWebApiService started by hand:
//   mono StandIns.exe [cfg folder]   (default: 002_FacileWebApiService/cfg)
// and stops on Enter or when the process is ended.
using System;
using System.IO;
using System.Threading;

namespace StandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string cfg = args.Length > 0 ? args[0] : Path.Combine("002_FacileWebApiService", "cfg");
            if (!Directory.Exists(cfg))
            {
                Console.Error.WriteLine("cfg folder not found: " + cfg);
                return 1;
            }
            using (var set = StandInSet.Start(cfg, control: true))
            {
                Console.WriteLine("Stand-ins listening on 127.0.0.1 (settings from " + Path.GetFullPath(cfg) + "); control on port " + StandInSet.ControlPort);
                if (Console.IsInputRedirected)
                    Thread.Sleep(Timeout.Infinite);
                else
                    Console.ReadLine();
            }
            return 0;
        }
    }
}
