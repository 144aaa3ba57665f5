// Runs the RENTRI service stand-in (Stubs.Rentri.RentriServer) for a FacileWebApiService started
// by hand:   mono RentriRun.exe <folder of FacileWebApiService.exe>
// It listens at the RentriUrl of that folder's cfg/startup.json, takes tokens for its RentriAud,
// writes the test certificate to RentriCertPath (relative paths from that folder) when it is not
// there, and holds the operator of RentriCertIssuer / RentriNumIscizione with its site
// RentriNumIscizioneSito and a block of paper forms named by the second argument (default BLK01).
// It stops on Enter or when the process is ended.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Stubs.Rentri;

namespace RentriRun
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dir = args.Length > 0 ? args[0] : ".";
            string startup = Path.Combine(dir, "cfg", "startup.json");
            if (!File.Exists(startup))
            {
                Console.Error.WriteLine("settings not found: " + startup);
                return 1;
            }
            JObject opt = JObject.Parse(File.ReadAllText(startup));
            var url = new Uri((string)opt["RentriUrl"]);
            string issuer = (string)opt["RentriCertIssuer"];
            string cert = Path.Combine(dir, (string)opt["RentriCertPath"]);
            if (!File.Exists(cert))
                RentriServer.MakeCertificate(cert, (string)opt["RentriCertPassword"] ?? "", issuer);
            using (var server = new RentriServer(url.Port) { Audience = (string)opt["RentriAud"] })
            {
                string sito = (string)opt["RentriNumIscizioneSito"];
                server.AddOperatore(new
                {
                    num_iscr = (string)opt["RentriNumIscizione"],
                    codice_fiscale = issuer,
                    denominazione = issuer,
                    siti = new[] { new { num_iscr_sito = sito, num_iscr_operatore = (string)opt["RentriNumIscizione"], identificativo_operatore = issuer, nome = sito } }
                });
                server.AddBlocco(new { codice_blocco = args.Length > 1 ? args[1] : "BLK01", identificativo_soggetto = issuer, denominazione_soggetto = issuer, num_iscr_sito = sito });
                Console.WriteLine("RENTRI stand-in listening on " + server.BaseUrl + " (certificate " + Path.GetFullPath(cert) + ")");
                if (Console.IsInputRedirected)
                    Thread.Sleep(Timeout.Infinite);
                else
                    Console.ReadLine();
            }
            return 0;
        }
    }
}
