// Runs the RENTRI service stand-in (Stubs.Rentri.RentriServer) for a FacileWebApiService started
// by hand:   mono RentriRun.exe <folder of FacileWebApiService.exe>
// It listens at the RentriUrl of that folder's cfg/startup.json, takes tokens for its RentriAud,
// writes the test certificate to RentriCertPath (relative paths from that folder) when it is not
// there, and holds the operator of RentriCertIssuer / RentriNumIscizione with its site
// RentriNumIscizioneSito and a block of paper forms named by the second argument (default BLK01).
// rentri-data.json beside it gives the code tables and towns (lookups), the operator's albo
// authorisations and the site's data and authorisations; the operator's signing credential is the
// certificate at RentriCertFirmaPath (written like the other when it is not there).
// It stops on Enter or when the process is ended.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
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
            string firma = Path.Combine(dir, (string)opt["RentriCertFirmaPath"]);
            X509Certificate2 credenziale = File.Exists(firma) ? new X509Certificate2(firma, (string)opt["RentriCertPassword"] ?? "")
                : RentriServer.MakeCertificate(firma, (string)opt["RentriCertPassword"] ?? "", issuer);
            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rentri-data.json")));
            using (var server = new RentriServer(url.Port) { Audience = (string)opt["RentriAud"] })
            {
                string sito = (string)opt["RentriNumIscizioneSito"];
                foreach (JProperty lookup in ((JObject)data["lookup"]).Properties())
                    server.AddLookup(lookup.Name, lookup.Value.Children<JObject>().ToArray<object>());
                JObject operatore = JObject.FromObject(new
                {
                    num_iscr = (string)opt["RentriNumIscizione"],
                    codice_fiscale = issuer,
                    denominazione = issuer,
                    certificato = Convert.ToBase64String(credenziale.RawData),
                    siti = new[] { new { num_iscr_sito = sito, num_iscr_operatore = (string)opt["RentriNumIscizione"], identificativo_operatore = issuer, nome = sito } }
                });
                operatore.Merge(data["operatore"]);
                ((JObject)operatore["siti"][0]).Merge(data["sito"]);
                server.AddOperatore(operatore);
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
