// Runs the stand-ins of the outside servers (receipts and payments, messaging, SMS gateway, login
// register, SMTP, e-invoice hub and its FTP store) for a FacileWebApiService started by hand:
//   mono StandIns.exe [cfg folder]   (default: FacileWebApiService/cfg)
// It writes on the console what the outside servers take, and stops on Enter or when the process
// is ended.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace StandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string cfg = args.Length > 0 ? args[0] : Path.Combine("FacileWebApiService", "cfg");
            if (!Directory.Exists(cfg))
            {
                Console.Error.WriteLine("cfg folder not found: " + cfg);
                return 1;
            }
            var seen = new int[5];
            using (var set = StandInSet.Start(cfg, control: true))
            using (new Timer(_ => Report(set, seen), null, 1000, 1000))
            {
                Console.WriteLine("Stand-ins listening on 127.0.0.1 (settings from " + Path.GetFullPath(cfg) + "); control on port " + StandInSet.ControlPort + ", FTP store on port " + StandInSet.StorePort);
                if (Console.IsInputRedirected)
                    Thread.Sleep(Timeout.Infinite);
                else
                    Console.ReadLine();
            }
            return 0;
        }

        private static void Report(StandInSet set, int[] seen)
        {
            Show(ref seen[0], set.Sms.Messages, m => "SMS gateway: " + m["Destinatario"] + " " + m["Testo"]);
            Show(ref seen[1], set.Mail.Messages, m => "SMTP: to " + string.Join(", ", m.To) + ", " + m.Data.Split('\n').FirstOrDefault(l => l.StartsWith("Subject:"))?.Trim());
            if (set.Messaggi != null)
                Show(ref seen[2], set.Messaggi.Messages, m => "messaging: " + m["msg_numtel"] + " " + m["link"]);
            Show(ref seen[3], set.Hub.Ricevute, r => "e-invoice hub: " + r.fileName);
            Show(ref seen[4], set.Store.Files.ToList(), f => "FTP store: " + f.Key + " (" + f.Value.Length + " bytes)");
        }

        private static void Show<T>(ref int seen, IList<T> items, Func<T, string> line)
        {
            for (; seen < items.Count; seen++)
                Console.WriteLine(line(items[seen]));
        }
    }
}
