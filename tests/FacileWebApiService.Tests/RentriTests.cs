/*
 * Tests that the web service's RENTRI endpoints call a local RentriServer and store what it
 * answers in local tables. The static Rentri class builds that server once, seeded with one
 * operator, one site and one block, and writes a certificate file to the temp folder. Rentri.Use
 * rewrites the shared startup options to point at the server. Each RentriTests instance calls Use
 * in its constructor, so settings changed by one test are reset for the next. Tests call the API
 * through ApiFixture's Get and Send, which return a status and a JSON body, and check both that
 * body and the requests or registers the server has recorded.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using FacileWebApiService.Helpers;
using Newtonsoft.Json.Linq;
using Stubs.Rentri;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// The RENTRI stand-in, started once, with a test certificate made here, and the settings
    /// that point the service at it.
    /// </summary>
    public static class Rentri
    {
        /// <summary>
        /// The same tax code becomes the operator's codice_fiscale, the block's owner and user, the
        /// settings' RentriCertIssuer, and the third argument of MakeCertificate.
        /// </summary>
        public const string Operatore = "01234567890";
        public const string Sito = "OP0001-S01";
        public const string Blocco = "BLKAA";
        /// <summary>
        /// Lazy&lt;T&gt; with a factory is thread-safe by default, so Start runs at most once per
        /// test process. If Start throws, the same exception is rethrown on every later access to
        /// Server.
        /// </summary>
        private static readonly Lazy<RentriServer> _server = new Lazy<RentriServer>(Start);

        public static RentriServer Server => _server.Value;

        /// <summary>
        /// Points the settings at the stand-in again (another test may have changed them).
        /// </summary>
        public static RentriServer Use()
        {
            RentriServer server = Server;
            // The options object is changed in place. The settings test depends on such edits
            // reaching the running service.
            var opt = DbUtils.GetStartupOptions();
            opt.RentriUrl = server.BaseUrl;
            opt.RentriAud = server.Audience;
            opt.RentriCertIssuer = Operatore;
            opt.RentriCertPath = CertPath;
            // One certificate file serves as both the authentication certificate and the signing
            // certificate.
            opt.RentriCertFirmaPath = CertPath;
            // Must equal the password Start passes to MakeCertificate.
            opt.RentriCertPassword = "test";
            opt.RentriNumIscizione = "OP0001";
            opt.RentriNumIscizioneSito = Sito;
            // CreateDirectory does nothing when the folder already exists, so repeating Use before
            // every test is harmless.
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log"));
            return server;
        }

        /// <summary>
        /// The fixture's database name is part of the file name, so runs against different
        /// databases write different certificate files.
        /// </summary>
        private static string CertPath => Path.Combine(Path.GetTempPath(), "rentri-test-" + ApiFixture.Database + ".p12");

        private static RentriServer Start()
        {
            // Printed forms are kept beside the program by block and number: a new service
            // numbers from 1 again.
            string program = Path.GetDirectoryName(typeof(WebApiService).Assembly.Location);
            // Removed recursively at startup so that form numbering starts from an empty folder.
            string printed = Path.Combine(program, "Rentri");
            if (Directory.Exists(printed))
                Directory.Delete(printed, true);
            // The register's print form sits beside the program, which the test runner may have
            // copied elsewhere without it.
            string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template", "Format_Registro.pdf");
            // File.Copy without overwrite throws if the target exists, hence the check first. It
            // also throws if the template is missing from the test output folder.
            Directory.CreateDirectory(Path.Combine(program, "Template"));
            if (!File.Exists(Path.Combine(program, "Template", "Format_Registro.pdf")))
                File.Copy(template, Path.Combine(program, "Template", "Format_Registro.pdf"));
            // Writes the certificate to CertPath with password "test". Its raw bytes,
            // base64-encoded, become the operator's certificato below.
            var cert = RentriServer.MakeCertificate(CertPath, "test", Operatore);
            // Requests made with any other RentriAud are refused; the settings test uses this to
            // get its 401.
            var server = new RentriServer { Audience = "rentrigov.test.api" };
            server.AddOperatore(new
            {
                num_iscr = "OP0001",
                codice_fiscale = Operatore,
                denominazione = "DITTA DI PROVA SRL",
                certificato = Convert.ToBase64String(cert.RawData),
                autorizzazioni_albo = new[] { new { categoria = "4", classe = "F" } },
                siti = new[]
                {
                    new
                    {
                        // Other tests check these values after download: comune_id 058091 reaches
                        // rul_comune_id and the consultazione-unita-locali route, and attivita
                        // "Produzione" reaches rul_produzione.
                        num_iscr_sito = Sito, num_iscr_operatore = "OP0001", denominazione_operatore = "DITTA DI PROVA SRL",
                        identificativo_operatore = Operatore, nome = "SEDE", is_sede_legale = true, comune_id = "058091",
                        provincia_id = "RM", indirizzo = "VIA ROMA", civico = "1", progressivo_ri = 1,
                        attivita = new[] { "Produzione" }, data_iscrizione = "2024-01-15T00:00:00Z",
                        autorizzazioni = new { attivita_recupero_smaltimento = new[] { "r13", "D15", "x" } }
                    }
                }
            });
            // Ties the block to the seeded site and operator.
            server.AddBlocco(new { codice_blocco = Blocco, identificativo_soggetto = Operatore, denominazione_soggetto = "DITTA DI PROVA SRL", descrizione = "BLOCCO DI PROVA", num_iscr_sito = Sito, codice_fiscale_utente = Operatore, cciaa_nome = "ROMA", comune_id = "058091" });
            return server;
        }
    }

    /// <summary>
    /// xUnit runs classes in the same collection one after another, sharing one ApiFixture. This
    /// matters because the startup options are shared state that these tests modify.
    /// </summary>
    [Collection("api")]
    public class RentriTests
    {
        private readonly ApiFixture _api;
        /// <summary>
        /// xUnit creates a new instance for each test, so Use runs before every test.
        /// </summary>
        public RentriTests(ApiFixture api) { _api = api; Rentri.Use(); }

        // Each code table downloaded from the service's lookup into its table.
        [Theory]
        [InlineData("classi-adr", "adr-classi", "api/codifiche/classi-adr", "adr")]
        [InlineData("attivita", "attivita", "api/codifiche/attivita", "rat")]
        [InlineData("tipi-respingimento", "tipi-respingimento", "api/rentri/codifiche/tipi-respingimento", "trs")]
        [InlineData("tipi-trasporto-transfrontaliero", "tipi-trasporto-transfrontaliero", "api/rentri/trasporti-transfrontalieri", "ttt")]
        [InlineData("provenienze", "provenienza", "api/rentri/provenienze", "prv")]
        [InlineData("codici-eer", "codici-eer", "api/rentri/codici-eer", "eer")]
        [InlineData("attivita-rs", "attivita-rs", "api/rentri/operazioni-recupero", "opr")]
        [InlineData("tipi-autorizzazione", "tipi-autorizzazione", "api/rentri/tipologie_autorizzazioni", "tau")]
        [InlineData("categorie-raee", "categorie-raee", "api/rentri/raee", "rae")]
        [InlineData("causali-respingimento", "causali-respingimento", "api/rentri/causali-respingimenti", "crs")]
        [InlineData("causali-operazioni", "causali-operazione", "api/rentri/causali_operazioni", "cop")]
        [InlineData("caratteristiche-pericolo", "caratteristiche-pericolo", "api/rentri/caratteristiche", "cap")]
        [InlineData("materiali", "materiali", "api/rentri/materiali", "mat")]
        [InlineData("stati-fisici", "stati-fisici", "api/rentri/stato_fisico", "stf")]
        public async Task Code_table_download_writes_the_service_rows(string route, string lookup, string table, string p)
        {
            // Adds two rows to the lookup: 901, flagged dangerous, and 902, not. The attivita
            // table ("rat") keys by string, so it gets A901 and A902 instead.
            Rentri.Server.AddLookup(lookup, new { id = p == "rat" ? (object)"A901" : 901, code = "X901", name = "dal servizio", pericoloso = true },
                new { id = p == "rat" ? (object)"A902" : 902, code = "X902", name = "secondo", pericoloso = false });
            // For example, route "stati-fisici" calls api/rentri/codifiche/stati-fisici-download.
            var (status, body) = await _api.Get("api/rentri/codifiche/" + route + "-download");
            Assert.True(status == 200, body?.ToString());
            // At least the two rows just added must arrive. On failure, the message lists the
            // server's recorded requests.
            Assert.True((int)body["RecordsTotal"] >= 2, body + string.Join("\n", Rentri.Server.Requests));
            string id = p == "rat" ? "A901" : "901";
            (status, body) = await _api.Get(table + "/get/" + id);
            // The code column is the prefix plus "_code", for example stf_code. Trimming lets a
            // padded value still compare equal.
            Assert.Equal("X901", ((string)body["Data"][0][p + "_code"]).Trim());
            if (p == "eer")
            {
                // Only the EER table is checked for the dangerous flag: 901 must be true and 902
                // false.
                Assert.True((bool)body["Data"][0]["eer_pericoloso"]);
                Assert.False((bool)(await _api.Get(table + "/get/902")).Body["Data"][0]["eer_pericoloso"]);
            }
        }

        [Fact]
        public async Task Status_of_each_service_is_answered()
        {
            // Each of the three services must answer 200 with "attivo" in the body.
            foreach (string url in new[] { "api/rentri/codifiche/status", "api/rentri/anagrafiche/status", "api/rentri/vidimazione-formulari/status" })
            {
                var (status, body) = await _api.Get(url);
                Assert.True(status == 200, url + " " + body);
                Assert.Contains("attivo", body.ToString());
            }
        }

        [Fact]
        public async Task Calls_are_refused_without_settings_or_with_a_foreign_audience()
        {
            var opt = DbUtils.GetStartupOptions();
            // An empty certificate path must give a 500 whose message names the missing setting.
            // The ?? falls back to the whole body when there is no message field.
            opt.RentriCertPath = "";
            var (status, body) = await _api.Get("api/rentri/codifiche/status");
            Assert.Equal(500, status);
            Assert.Contains("RentriCertPath", (string)body["message"] ?? body.ToString());
            // Settings are restored first, so the 401 below can only come from the changed
            // audience.
            Rentri.Use();
            opt.RentriAud = "altro.audience";
            (status, body) = await _api.Get("api/rentri/codifiche/stati-fisici-download");
            Assert.Equal(401, status);
        }
    
        [Fact]
        public async Task Operator_lookups_answer_what_the_service_holds()
        {
            foreach (string url in new[] { "api/rentri/anagrafiche/elenco-unita-locali/OP0001/siti", "api/rentri/anagrafiche/operatore",
                "api/rentri/anagrafiche/consultazione-albo", "api/rentri/anagrafiche/consultazione-iscrizione",
                "api/rentri/anagrafiche/consultazione-unita-locali/058091", "api/rentri/anagrafiche/autorizzazione-albo/OP0001" })
            {
                var (status, body) = await _api.Get(url);
                Assert.True(status == 200, url + " " + body);
                // The first Data element, read as a string, must not be empty.
                Assert.True((string)body["Data"][0] != "", url);
            }
            // An unknown registration number must give 404.
            var (st, b) = await _api.Get("api/rentri/anagrafiche/elenco-unita-locali/OP9999/siti");
            Assert.Equal(404, st);
        }

        [Fact]
        public async Task Sites_download_into_the_local_units()
        {
            // Downloads every site; the only seeded one is OP0001-S01.
            var (status, body) = await _api.Get("api/rentri/anagrafiche/unita-locali-download");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(Rentri.Sito, ((string)body["Data"][0]["rul_num_iscr_sito"]).Trim());
            (status, body) = await _api.Get("api/rentri/anagrafiche/unita-locali-download/" + Rentri.Sito);
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Get("api/rentri/anagrafiche/unita-locali/get/" + Rentri.Sito);
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("058091", ((string)body["Data"][0]["rul_comune_id"]).Trim());
            // Set from the site's attivita "Produzione" in the seed data.
            Assert.True((bool)body["Data"][0]["rul_produzione"]);
        }

        [Fact]
        public async Task Register_is_created_read_changed_listed_and_deleted_on_the_service()
        {
            // Brings the seeded site into the local units before the register is posted.
            await _api.Get("api/rentri/anagrafiche/unita-locali-download");
            var (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/anagrafiche/registri/post",
                ApiFixture.Rows(new { rre_descrizione = "registro carico scarico", rre_produzione = true, rre_attivita_rec_smalt = "R13,D15" }));
            Assert.True(status == 200, body?.ToString());
            // The service assigns the identifier and returns it in the row. The server must then
            // hold a register under that identifier.
            string id = ((string)body["Data"][0]["rre_identificativo"]).Trim();
            Assert.NotNull(Rentri.Server.Registro(id));

            (status, body) = await _api.Get("api/rentri/anagrafiche/registri/get/" + id);
            Assert.True(status == 200, body?.ToString());
            JToken reg = body["Data"][0];
            // The whole row that was read back is sent again, with only the description changed.
            reg["rre_descrizione"] = "registro cambiato";
            (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/anagrafiche/registri/put/" + id, ApiFixture.Rows(reg));
            Assert.True(status == 200, body?.ToString());
            // Checks the change on the server's own copy, not the local row.
            Assert.Equal("registro cambiato", (string)Rentri.Server.Registro(id)["descrizione"]);

            (status, body) = await _api.Get("api/rentri/anagrafiche/registri-download");
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Get("api/anagrafiche/registri/get/" + id);
            Assert.True(status == 200, body?.ToString());

            (status, body) = await _api.Send(HttpMethod.Delete, "api/rentri/anagrafiche/registri/delete/" + id);
            // Either 200 or 204 counts as a successful delete.
            Assert.True(status == 200 || status == 204, status + " " + body);
            Assert.Null(Rentri.Server.Registro(id));
            (status, body) = await _api.Get("api/rentri/anagrafiche/registri/get/" + id);
            // After deletion the register must be gone both from the server and from the RENTRI
            // get route.
            Assert.Equal(404, status);
        }
    
        [Fact]
        public async Task Placeholder_calls_fail_cleanly()
        {
            // The movements of the literal register OPERATORE_ID: the service answers 404.
            var (status, body) = await _api.Get("api/rentri/registri/movimenti");
            Assert.Equal(404, status);
            // The status call goes with the certificate of the settings to the service they name.
            (status, body) = await _api.Get("api/rentri/registristatus");
            Assert.Equal(200, status);
            // The server logs each request as method and path, so the status call must appear
            // exactly in this form.
            Assert.Contains(Rentri.Server.Requests, r => r == "GET /dati-registri/v1.0/status");
        }
    }
}
