/*
 * Integration tests for document exchange: export and re-import through the sync endpoints, a push
 * of unsynced documents to a second copy of the API, documents added from outside, e-invoice
 * export and PDF prints. Documents are created with the helpers of a DocumentiTests instance bound
 * to the same fixture, and several tests set up state directly in SQL to reach a case. Two servers
 * are kept in static fields and started lazily at most once for the test run: a self-hosted copy
 * of the Web API on port 18090 and a DigitHubServer on the port from the hub config. Report and
 * company options are changed in place on the objects DbUtils returns, and the later calls in the
 * same test expect to see those changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http.SelfHost;
using FacileWebApiService.Helpers;
using Newtonsoft.Json.Linq;
using StandIns.DigitHub;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// Documents leaving or entering the company: sync with another instance (the sync service's
    /// bodies), documents added from outside (adddoc), e-invoices to the hub stand-in, prints.
    /// </summary>
    [Collection("api")]
    public class DocumentiScambiTests
    {
        private readonly ApiFixture _api;
        /// <summary>
        /// Reuses the document helpers: create, add rows, save and read back.
        /// </summary>
        private readonly DocumentiTests _d;
        /// <summary>
        /// Started by StartHub and shared by every test that needs it.
        /// </summary>
        internal static DigitHubServer _hub;
        /// <summary>
        /// Second in-process host of the same API, which sincronizza writes into.
        /// </summary>
        private static HttpSelfHostServer _self;
        private const int SelfPort = 18090;

        public DocumentiScambiTests(ApiFixture api)
        {
            _api = api;
            _d = new DocumentiTests(api);
        }

        [Fact]
        public async Task Getforsync_documents_round_trip_through_postfromsync()
        {
            JToken fat = await _d.NewDoc();
            await _d.AddRow(fat, 2, 10);
            await _d.AddRow(fat, 1, 4, "");
            await _d.Save(fat);
            // The sync service asks for the rows changed since its last run, date with offset.
            string since = DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffzzz");
            var (status, page) = await _api.Get($"api/documenti/getforsync/100/0/{since}");
            Assert.True(status == 200, page?.ToString());
            // Picks this document from the page by number and type 0; Single fails if it is
            // missing or duplicated.
            JToken doc = page["Data"].Single(d => (int)d["header"]["fat_n_doc"] == (int)fat["fat_n_doc"] && (int)d["header"]["fat_tipo"] == 0);
            Assert.Equal(2, doc["rows"].Count());

            // Rows are deleted before the header, so postfromsync has to recreate both from the
            // exported body.
            _api.Sql($"DELETE FROM admin.fatrow2 WHERE rig_anno = {fat["fat_anno"]} AND rig_tipo = 0 AND rig_n_doc = {fat["fat_n_doc"]}");
            _api.Sql($"DELETE FROM admin.fatture2 WHERE fat_anno = {fat["fat_anno"]} AND fat_tipo = 0 AND fat_n_doc = {fat["fat_n_doc"]}");
            (status, JToken body) = await _api.Send(HttpMethod.Post, "api/documenti/postfromsync", ApiFixture.Rows(doc));
            Assert.True(status == 200, body?.ToString());
            // A null ex means the import raised no error.
            Assert.Equal(JTokenType.Null, body["Data"][0]["ex"].Type);
            JToken back = await _d.Read(fat);
            Assert.Equal(2, back["rows"].Count());
            Assert.Equal(24.4 + 4.88, (double)back["header"]["fat_tot_fattura"], 2);

            // A document already further on stays as it is (status set in SQL).
            _api.Sql($"UPDATE admin.fatture2 SET fat_status = 1 WHERE fat_anno = {fat["fat_anno"]} AND fat_tipo = 0 AND fat_n_doc = {fat["fat_n_doc"]}");
            (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/postfromsync", ApiFixture.Rows(doc));
            Assert.Equal(JTokenType.Null, body["Data"][0]["ex"].Type);
            Assert.Equal(1, (int)(await _d.Read(fat))["header"]["fat_status"]);
            (status, _) = await _api.Send(HttpMethod.Post, "api/documenti/postfromsync", new { RecordsTotal = 2, Data = new[] { doc } });
            Assert.Equal(400, status);
            (status, page) = await _api.Get("api/documenti/getforsync/1/0");
            Assert.Equal(1, (int)page["RecordsTotal"]);
        }

        [Fact]
        public async Task Sincronizza_pushes_unsynced_documents_to_the_write_api()
        {
            JToken fat = await _d.NewDoc();
            await _d.AddRow(fat, 1, 7, "");
            // Only this document is still to be synchronised.
            _api.Sql($"UPDATE admin.fatture2 SET fat_sync_time = now() WHERE NOT (fat_anno = {fat["fat_anno"]} AND fat_tipo = 0 AND fat_n_doc = {fat["fat_n_doc"]})");
            // The self-hosted server is opened once and left running for later tests;
            // WebApiService.Configure gives it the same routes as the main host.
            if (_self == null)
            {
                var config = new HttpSelfHostConfiguration("http://127.0.0.1:" + SelfPort);
                WebApiService.Configure(config);
                _self = new HttpSelfHostServer(config);
                await _self.OpenAsync();
            }
            // The body DataSync sends for DOCUMENTISYNC (write_path of the setup).
            var prm = new { api_path = $"http://127.0.0.1:{SelfPort}/api/", user = "", password = "", num_records = 500 };
            var (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/sincronizza", ApiFixture.Rows(prm));
            Assert.True(status == 200, body?.ToString());
            JToken sync = body["Data"].Single();
            Assert.Equal((int)fat["fat_n_doc"], (int)sync["codice"]);
            Assert.Equal(JTokenType.Null, sync["ex"].Type);
            // A successful push stamps fat_sync_time on the source document.
            Assert.NotEqual(JTokenType.Null, (await _d.Read(fat))["header"]["fat_sync_time"].Type);

            // Nothing left to push: an empty answer, which ends the sync service's run.
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/sincronizza", ApiFixture.Rows(prm));
            Assert.Equal(0, (int)body["RecordsTotal"]);
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/sincronizza", ApiFixture.Rows(prm, prm));
            Assert.Equal(400, status);
        }

        [Fact]
        public async Task Adddoc_stores_the_customer_and_a_numbered_document_with_its_rows()
        {
            // Rows make adddoc open the archive of the previous year.
            string archive = ApiFixture.Database + "_" + (DocumentiTests.Anno - 1);
            // The archive database must exist before adddoc, which opens it when the body has
            // rows.
            ApiFixture.CreateDatabase(archive);
            var customer = new
            {
                cli_rag_soc1 = "nuovo cliente srl", cli_pers = "G", cli_piva = "09876543210", cli_indirizzo = "via milano 2",
                cli_citta = "milano", cli_cap = "20100", cli_prov = "mi", cli_naz = "it", cli_cod_destinatario = "XYZ9876"
            };
            var doc = new
            {
                header = new { fat_tipo = 0, fat_registro = "C", fat_d_doc = DateTime.Today, fat_mag = DocumentiTests.Cau, fat_con = DocumentiTests.Cac },
                customer,
                rows = new[] { new { rig_dep = DocumentiTests.Dep, rig_art = DocumentiTests.Art, rig_qta = 3.0, rig_prezzo = 10.0 } }
            };
            // The token in the route marks the request; the same token sent again is refused
            // below.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/adddoc/tok-doc-1", ApiFixture.Rows(doc));
            Assert.True(status == 200, body?.ToString());
            JToken added = body["Data"][0];
            Assert.Equal("NUOVO CLIENTE SRL", (string)added["customer"]["cli_rag_soc1"]);
            // The new document takes the number after the first one of register C, as
            // DbUtils.GetFirstRegNumber reports it.
            Assert.Equal(DbUtils.GetFirstRegNumber("C") + 1, (int)added["header"]["fat_n_doc"]);
            Assert.Equal(36.6, (double)added["header"]["fat_tot_fattura"], 2);
            JToken read = await _d.Read(added["header"]);
            Assert.Equal("ARTICOLO DOC", (string)read["rows"].Single()["rig_newdes"]);

            // The same token again is refused; a customer without address is refused.
            (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/adddoc/tok-doc-1", ApiFixture.Rows(doc));
            Assert.Equal(400, status);
            // The customer keeps name, type, VAT number and country but has no address, city or
            // postcode.
            var bad = new { header = doc.header, customer = new { customer.cli_rag_soc1, customer.cli_pers, customer.cli_piva, cli_naz = "IT" } };
            (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/adddoc", ApiFixture.Rows(bad));
            Assert.Equal(400, status);
        }

        /// <summary>
        /// Starts the DigitHubServer once, on the port of the Url in cfg/digithub.json, so the
        /// service's configured hub URL reaches it. The lock stops two tests from starting it
        /// twice.
        /// </summary>
        internal static void StartHub()
        {
            lock (typeof(DocumentiScambiTests))
            {
                if (_hub != null)
                    return;
                string url = (string)JObject.Parse(File.ReadAllText(DbUtils.GetProgramPath() + "/cfg/digithub.json"))["Url"];
                _hub = new DigitHubServer(new Uri(url).Port);
                _hub.Start();
            }
        }

        [Fact]
        public async Task E_invoice_is_built_then_sent_when_the_hub_has_credit()
        {
            StartHub();
            JToken fat = await _d.NewDoc();
            await _d.AddRow(fat, 2, 10, "");
            await _d.Save(fat);
            var xdt = ApiFixture.Rows(new { send = true });

            // Not confirmed, company without VAT number: the XML lists what is missing.
            DbUtils.GetImpoOptions().dit_piva = "";
            DbUtils.GetImpoOptions().dit_codfis = "";
            var (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/exporttoxml/" + DocumentiTests.Key(fat), xdt);
            Assert.True(status == 200, body?.ToString());
            Assert.Contains("Documento non confermato", body["Data"][0]["xml_export_err_msg"].Select(m => (string)m));
            Assert.Contains("Partita IVA / codice fiscale della ditta mancante", body["Data"][0]["xml_export_err_msg"].Select(m => (string)m));

            // With a VAT number and company name set, the company error goes away; the print call
            // must answer 200.
            DbUtils.GetImpoOptions().dit_piva = "11122233344";
            DbUtils.GetImpoOptions().dit_desc = "DITTA DI PROVA";
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/stampa/false", ApiFixture.Rows((await _d.Read(fat))["header"]));
            Assert.True(status == 200, body?.ToString());

            // No credit at the hub: built, not sent.
            (status, body) = await _api.Get("api/documenti/credito");
            Assert.True(status == 200, body?.ToString());
            int left = (int)body["Data"][0]["credito_residuo"];
            // Credit is set to exactly what has been used, so the remaining credit is 0 and the
            // XML is built but not sent.
            if (left > 0)
                _hub.SetCredito(_hub.Utilizzati);
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/exporttoxml/" + DocumentiTests.Key(fat), xdt);
            JToken res = body["Data"][0];
            Assert.Equal(0, (int)res["xml_export_err"]);
            Assert.Contains("<CodiceDestinatario>ABC1234</CodiceDestinatario>", (string)res["xml_data"]);
            Assert.Equal(1, (int)res["xml_send_err"]);

            // Five more than used gives a remaining credit of 5, and the next export is sent.
            _hub.SetCredito(_hub.Utilizzati + 5);
            (status, body) = await _api.Get("api/documenti/credito");
            Assert.Equal(5, (int)body["Data"][0]["credito_residuo"]);
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/exporttoxml/" + DocumentiTests.Key(fat), xdt);
            res = body["Data"][0];
            Assert.Equal(0, (int)res["xml_send_err"]);
            // The e-invoice number comes from the hub's last receipt, whose XML carries the
            // document number with register A.
            Assert.Equal(_hub.Ricevute.Last().numero, (int)res["xml_num_fe"]);
            Assert.Contains("<Numero>" + fat["fat_n_doc"] + "/A</Numero>", _hub.Ricevute.Last().xml);

            // Sent once: a second send is refused unless forced; getfordigithub no longer lists it.
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/exporttoxml/" + DocumentiTests.Key(fat), xdt);
            Assert.Equal(1, (int)body["Data"][0]["xml_send_err"]);
            (status, body) = await _api.Get("api/documenti/getfordigithub");
            // Data may be null when nothing is pending, so an empty array stands in for the check.
            Assert.DoesNotContain(body["Data"] ?? new JArray(), d => (int)d["fat_n_doc"] == (int)fat["fat_n_doc"]);
            (status, body) = await _api.Send(HttpMethod.Put, $"api/documenti/exporttoxml/{DocumentiTests.Anno}/0/999999", xdt);
            Assert.Equal(500, status);

            // A document of another type is found under its own type.
            JToken ndc = await _d.NewDoc(3, "B");
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/exporttoxml/" + DocumentiTests.Key(ndc), ApiFixture.Rows(new { send = false }));
            Assert.True(status == 200, body?.ToString());
            Assert.Contains("<Numero>" + DbUtils.GetShowedNumDoc((int)ndc["fat_n_doc"]) + "/B</Numero>", (string)body["Data"][0]["xml_data"]);
        }

        /// <summary>
        /// Keeps the configured report path if riepilog.rpt is there. Otherwise it walks up from
        /// the program path to the first folder holding FacileWebApiService and points ReportPath
        /// at its reports folder.
        /// </summary>
        private static void UseReports()
        {
            var opt = DbUtils.GetStartupOptions();
            if (File.Exists(Path.Combine(DbUtils.GetProgramPath(), opt.ReportPath ?? "", "riepilog.rpt")))
                return;
            string dir = DbUtils.GetProgramPath();
            while (!Directory.Exists(Path.Combine(dir, "FacileWebApiService")))
                dir = Path.GetDirectoryName(dir);
            opt.ReportPath = Path.Combine(dir, "FacileWebApiService", "reports");
        }

        [Fact]
        public async Task Invoice_and_summary_print_to_pdf()
        {
            UseReports();
            JToken fat = await _d.NewDoc();
            await _d.AddRow(fat, 1, 10);
            var (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/exporttopdf/" + DocumentiTests.Key(fat), null);
            Assert.True(status == 200, body?.ToString());
            string pdf = Encoding.ASCII.GetString(Convert.FromBase64String((string)body["Data"][0]["rep_data"]));
            Assert.StartsWith("%PDF", pdf);
            // The PDF name starts with fat00000_; a missing document number gives 500.
            Assert.StartsWith("fat00000_", (string)body["Data"][0]["rep_name"]);
            (status, body) = await _api.Send(HttpMethod.Put, $"api/documenti/exporttopdf/{DocumentiTests.Anno}/0/999999", null);
            Assert.Equal(500, status);

            // Filters for the whole year and one customer; a body with only rel is refused with
            // 400.
            var filtri = new { data_start = new DateTime(DocumentiTests.Anno, 1, 1), data_stop = new DateTime(DocumentiTests.Anno, 12, 31), rel = 0, cod_cli = DocumentiTests.Cli };
            (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/riepilogo/0", ApiFixture.Rows(filtri));
            Assert.True(status == 200, body?.ToString());
            Assert.StartsWith("riepilog_", (string)body["Data"][0]["rep_name"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/riepilogo/0", ApiFixture.Rows(new { rel = 0 }));
            Assert.Equal(400, status);
        }
    }
}
