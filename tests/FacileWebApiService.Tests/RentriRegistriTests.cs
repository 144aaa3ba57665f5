/*
 * Covers RENTRI registers, movements, forms and chronological register files through the shared
 * ApiFixture, with the Rentri helper switched on in the constructor and its Server read back to
 * see what was sent. Registro makes a register through the API and seeds the lookup codes;
 * Movimento posts one movement on it naming those codes; Key turns a movement into the
 * register/year/code route key. Facts that need a register make their own. Movements are numbered
 * with progressivi before any send, and rows are read again before a write so their last update is
 * current, since stale copies are refused.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    [Collection("api")]
    public class RentriRegistriTests
    {
        private readonly ApiFixture _api;
        /// <summary>
        /// Rentri.Use() runs for each test instance, before any request is made.
        /// </summary>
        public RentriRegistriTests(ApiFixture api) { _api = api; Rentri.Use(); }

        /// <summary>
        /// A register made on the service (and so locally), with the codes a movement names.
        /// </summary>
        private async Task<string> Registro()
        {
            // Local units are downloaded first and the answer ignored; the register post follows.
            await _api.Get("api/rentri/anagrafiche/unita-locali-download");
            // The post answers the register with the identificativo that names it in every later
            // route and SQL filter.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/anagrafiche/registri/post",
                ApiFixture.Rows(new { rre_descrizione = "registro movimenti", rre_produzione = true }));
            Assert.True(status == 200, "registro " + body);
            // Lookup rows that Movimento names: EER 150101, operation 1, physical state 1 and
            // provenance 1.
            _api.Sql("INSERT INTO admin.codici_eer (eer_id, eer_code, eer_name) VALUES (150101, '150101', 'IMBALLAGGI IN CARTA') ON CONFLICT DO NOTHING");
            // Operation 1 is upserted rather than just inserted, so it holds NP even if the row
            // already existed with other values.
            _api.Sql("INSERT INTO admin.cauoperaz (cop_id, cop_code, cop_name) VALUES (1, 'NP', 'NUOVO PRODOTTO') ON CONFLICT (cop_id) DO UPDATE SET cop_code = EXCLUDED.cop_code, cop_name = EXCLUDED.cop_name");
            _api.Sql("INSERT INTO admin.stfisico (stf_id, stf_code, stf_name) VALUES (1, 'SP', 'SOLIDO POLVERULENTO') ON CONFLICT DO NOTHING");
            _api.Sql("INSERT INTO admin.provenienze (prv_id, prv_code, prv_name) VALUES (1, 'Speciale', 'SPECIALE') ON CONFLICT DO NOTHING");
            // Trimmed, like the register in Key, so it can go straight into routes and SQL.
            return ((string)body["Data"][0]["rre_identificativo"]).Trim();
        }

        /// <summary>
        /// Asks for the blank of the register, fills it with the seeded codes and a quantity in kg,
        /// and posts it. It answers the stored movement, whose year and code Key needs.
        /// </summary>
        private async Task<JToken> Movimento(string registro, double quantita = 10)
        {
            var (status, body) = await _api.Get("api/rentri/registri/movimenti/blank/" + registro);
            Assert.True(status == 200, "blank " + body);
            JToken mov = body["Data"][0];
            mov["rcs_registro"] = registro;
            mov["rcs_cop"] = 1;
            mov["rcs_eer"] = 150101;
            mov["rcs_prv"] = 1;
            mov["rcs_stf"] = 1;
            mov["rcs_quantita"] = quantita;
            mov["rcs_um"] = "kg";
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registri/movimenti/post", ApiFixture.Rows(mov));
            Assert.True(status == 200, "post " + body);
            return body["Data"][0];
        }

        /// <summary>
        /// Register, year and code joined with slashes. The register is trimmed so the key matches
        /// the form Registro returns.
        /// </summary>
        private static string Key(JToken m) => m["rcs_registro"].ToString().Trim() + "/" + m["rcs_anno"] + "/" + m["rcs_codice"];

        /// <summary>
        /// One movement goes through get, joined get, list, put, patch, duplicate and delete, and
        /// is then restored from a sync page.
        /// </summary>
        [Fact]
        public async Task Movement_crud_round()
        {
            string registro = await Registro();
            JToken mov = await Movimento(registro);
            string key = Key(mov);
            var (status, body) = await _api.Get("api/rentri/registri/movimenti/get/" + key);
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "get " + body);
            (status, body) = await _api.Get("api/rentri/registri/movimenti/getjoined/" + key);
            Assert.True(status == 200, "getjoined " + body);
            (status, body) = await _api.Get("api/rentri/registri/movimenti/get?inlinecount=true&filter=rcs_registro = '" + registro + "'");
            // The filter on this test's own register finds exactly the one movement.
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "list " + body);
            // Read again so the put carries the stored last update.
            mov = (await _api.Get("api/rentri/registri/movimenti/get/" + key)).Body["Data"][0];
            mov["rcs_quantita"] = 12.5;
            (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/registri/movimenti/put/" + key, ApiFixture.Rows(mov));
            Assert.True(status == 200, "put " + body);
            (status, body) = await _api.Send(new HttpMethod("PATCH"), "api/rentri/registri/movimenti/patch/" + key, ApiFixture.Rows(new { rcs_annotazioni = "nota" }));
            Assert.True(status == 200, "patch " + body);
            Assert.Equal(12.5, (double)body["Data"][0]["rcs_quantita"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registri/movimenti/duplica/" + key);
            Assert.True(status == 200, "duplica " + body);
            // The duplicate takes the next code in the register.
            Assert.Equal((int)mov["rcs_codice"] + 1, (int)body["Data"][0]["rcs_codice"]);

            // The sync page is taken while the movement still exists. postfromsync writes it back
            // after the delete, so the final get finds it again.
            var (_, page) = await _api.Get("api/rentri/registri/movimenti/getforsync/100/0");
            (status, body) = await _api.Send(HttpMethod.Delete, "api/rentri/registri/movimenti/delete/" + key);
            Assert.True(status == 204, "delete " + body);
            (status, body) = await _api.Send(HttpMethod.Delete, "api/rentri/registri/movimenti/delete/" + key);
            Assert.Equal(404, status);
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registri/movimenti/postfromsync", page);
            Assert.True(status == 200, "postfromsync " + body);
            (status, body) = await _api.Get("api/rentri/registri/movimenti/get/" + key);
            Assert.Equal(1, (int)body["RecordsTotal"]);
        }

        /// <summary>
        /// Two movements are numbered, sent and given results, then the first is rectified and its
        /// receipt and the service's list read back; a decimal quantity is then sent under Italian
        /// culture.
        /// </summary>
        [Fact]
        public async Task Movements_are_sent_and_numbered_by_the_service()
        {
            string registro = await Registro();
            JToken a = await Movimento(registro, 5);
            JToken b = await Movimento(registro, 7);
            // progressivi numbers both movements of the register: a gets rcs_codice_rentri 1 and b
            // gets 2.
            var (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/registri/movimenti/progressivi/" + registro);
            Assert.True(status == 200, "progressivi " + body);
            a = (await _api.Get("api/rentri/registri/movimenti/get/" + Key(a))).Body["Data"][0];
            b = (await _api.Get("api/rentri/registri/movimenti/get/" + Key(b))).Body["Data"][0];
            Assert.Equal(new[] { 1, 2 }, new[] { (int)a["rcs_codice_rentri"], (int)b["rcs_codice_rentri"] });
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registri/movimenti/send", ApiFixture.Rows(a, b));
            Assert.True(status == 200, "send " + body);
            Assert.Equal(2, Rentri.Server.Movimenti(registro).Count);
            (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/registri/movimenti/result/" + Key(a));
            Assert.True(status == 200, "result " + body);
            (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/registri/movimenti/result/" + registro);
            Assert.True(status == 200, "results " + body);
            (status, body) = await _api.Get("api/rentri/registri/movimenti/get/" + Key(b));
            // After the results, b carries an identificativo.
            Assert.False(string.IsNullOrWhiteSpace((string)body["Data"][0]["rcs_identificativo"]), body.ToString());
            // Row 9000 links movement a to reference 2025/7, so the rectification can be checked
            // for carrying it.
            _api.Sql($"INSERT INTO admin.movriferimenti (mri_id, mri_registro, mri_anno, mri_codice, mri_riferimento_anno, mri_riferimento_codice) VALUES (9000, '{registro}', {a["rcs_anno"]}, {a["rcs_codice"]}, 2025, 7)");
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registri/movimenti/rettifica/" + Key(a));
            Assert.True(status == 200, "rettifica " + body);
            Assert.Contains(body["Data"][0]["mri_list"], r => (int)r["mri_riferimento_codice"] == 7);
            Assert.True((bool)body["Data"][0]["rcs_rettificato"] && (int)body["Data"][0]["rcs_codice"] == (int)a["rcs_codice"], "rettifica " + body);
            Assert.Equal((int)a["rcs_codice"], (int)body["Data"][1]["rcs_rettifica_codice"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registri/movimenti/rettifica/" + Key(body["Data"][1]));
            // Rectifying that new rectifying movement answers 400.
            Assert.Equal(400, status);
            (status, body) = await _api.Get("api/rentri/registri/movimenti/ricevuta/" + Key(a));
            Assert.True(status == 200, "ricevuta " + body);
            // A window from yesterday to tomorrow, around today's sends.
            string da = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), a2 = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
            (status, body) = await _api.Get("api/rentri/registri/movimenti/getfromrentri/" + registro + "/" + da + "/" + a2);
            Assert.True(status == 200, "getfromrentri " + body);

            // A quantity with decimals goes as a JSON number on an Italian machine too.
            JToken c = await Movimento(registro, 12.5);
            await _api.Send(HttpMethod.Put, "api/rentri/registri/movimenti/progressivi/" + registro);
            c = (await _api.Get("api/rentri/registri/movimenti/get/" + Key(c))).Body["Data"][0];
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // Under it-IT the decimal separator is a comma. The check below shows the service
            // still received 12.5 as a number. The culture is put back in finally.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("it-IT");
            try { (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registri/movimenti/send", ApiFixture.Rows(c)); }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
            Assert.True(status == 200, "send " + body);
            // Last() is c, the latest movement the service holds for the register.
            Assert.Equal(12.5m, (decimal)Rentri.Server.Movimenti(registro).Last()["rifiuto"]["quantita"]["valore"]);
        }
    
        /// <summary>
        /// An issued form and a received form are each posted and turned into a movement of the
        /// register; an unknown form id is refused.
        /// </summary>
        [Fact]
        public async Task Movements_are_made_from_issued_and_received_forms()
        {
            string registro = await Registro();
            // Customer 501 carries the operator's tax code. Operations 3 and 9 are upserted with
            // their codes.
            _api.Sql("INSERT INTO admin.clienti1 (cli_codice, cli_desc, cli_codfis) VALUES (501, 'DITTA DI PROVA SRL', '" + Rentri.Operatore + "') ON CONFLICT DO NOTHING");
            _api.Sql("INSERT INTO admin.cauoperaz (cop_id, cop_code, cop_name) VALUES (3, 'T*', 'PRELIEVO'), (9, 'TR', 'TRASPORTO') ON CONFLICT (cop_id) DO UPDATE SET cop_code = EXCLUDED.cop_code, cop_name = EXCLUDED.cop_name");
            // Form blocks are downloaded first; the answer is not checked.
            var (status, body) = await _api.Get("api/fir/fir-blocchi/download");
            // The issued form (fir) and the received one (rfi) go through the same steps, with
            // their field names built from the prefix.
            foreach (var (route, p) in new[] { ("api/fir/fir-cartaceo", "fir"), ("api/fir/fir-ricevuti", "rfi") })
            {
                JToken fir = (await _api.Get(route + "/blank")).Body["Data"][0];
                fir[p + "_blocco"] = Rentri.Blocco;
                fir[p + "_data_emissione"] = DateTime.Today;
                // Only the received form names customer 501 as destination.
                fir[p + "_dst_cli"] = p == "rfi" ? 501 : 0;
                fir[p + "_eer"] = 150101;
                fir[p + "_quantita"] = 33;
                fir[p + "_numero"] = "FORM " + p;
                (status, body) = await _api.Send(HttpMethod.Post, route + "/post", ApiFixture.Rows(fir));
                Assert.True(status == 200, "form " + body);
                // Both forms come back with carrier 501, the seeded customer.
                Assert.Equal(501, (int)body["Data"][0][p + "_vet"]);
                int id = (int)body["Data"][0][p + "_id"];
                (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registri/movimento-da-" + p + "/" + id + "/" + registro);
                Assert.True(status == 200, p + " " + body);
            }
            (status, body) = await _api.Get("api/rentri/registri/movimenti/get?inlinecount=true&filter=rcs_registro = '" + registro + "'");
            // The register then holds exactly the two movements, one per form, with operations 3
            // and 9 between them.
            Assert.Equal(new[] { "FORM fir", "FORM rfi" }, body["Data"].Select(m => ((string)m["rcs_numero_fir"]).Trim()).OrderBy(x => x));
            Assert.Equal(new[] { 3, 9 }, body["Data"].Select(m => (int)m["rcs_cop"]).OrderBy(x => x));
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registri/movimento-da-fir/999/" + registro);
            Assert.Equal(404, status);
        }
    
        /// <summary>
        /// A form integration attached to a movement goes through the full create, read, update and
        /// delete round, with a refusal for a movement code that does not exist.
        /// </summary>
        [Fact]
        public async Task Form_integration_of_a_movement_crud_round()
        {
            string registro = await Registro();
            JToken mov = await Movimento(registro);
            var (status, body) = await _api.Get("api/movimenti-integrazioni/blank");
            Assert.True(status == 200, "blank " + body);
            JToken mif = body["Data"][0];
            mif["mif_registro"] = registro;
            // The integration points at the movement by register, year and code.
            mif["mif_anno"] = mov["rcs_anno"];
            mif["mif_codice"] = mov["rcs_codice"];
            mif["mif_numero_fir"] = "BLKAA 000001 XX";
            (status, body) = await _api.Send(HttpMethod.Post, "api/movimenti-integrazioni/post", ApiFixture.Rows(mif));
            Assert.True(status == 200, "post " + body);
            int id = (int)body["Data"][0]["mif_id"];
            (status, body) = await _api.Get("api/movimenti-integrazioni/get/" + id + "/true");
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "get " + body);
            (status, body) = await _api.Get("api/movimenti-integrazioni/getjoined?filter=mif_id = " + id);
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "getjoined " + body);
            mif = body["Data"][0];
            (status, body) = await _api.Get("api/movimenti-integrazioni/get?inlinecount=true&search=BLKAA 000001 XX");
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "search " + body);
            mif["mif_numero_fir"] = "BLKAA 000002 XX";
            (status, body) = await _api.Send(HttpMethod.Put, "api/movimenti-integrazioni/put/" + id, ApiFixture.Rows(mif));
            Assert.True(status == 200, "put " + body);
            (status, body) = await _api.Send(new HttpMethod("PATCH"), "api/movimenti-integrazioni/patch/" + id, ApiFixture.Rows(new { mif_trasporto_transfrontaliero = false }));
            Assert.True(status == 200, "patch " + body);
            Assert.Equal("BLKAA 000002 XX", ((string)body["Data"][0]["mif_numero_fir"]).Trim());
            // Code 999 names no movement of the register, so the post is refused.
            mif["mif_codice"] = 999;
            (status, body) = await _api.Send(HttpMethod.Post, "api/movimenti-integrazioni/post", ApiFixture.Rows(mif));
            Assert.Equal(500, status);
            (status, body) = await _api.Send(HttpMethod.Delete, "api/movimenti-integrazioni/delete/" + id);
            Assert.True(status == 204, "delete " + body);
            (status, body) = await _api.Send(HttpMethod.Delete, "api/movimenti-integrazioni/delete/" + id);
            Assert.Equal(404, status);
        }
    
        /// <summary>
        /// A chronological register row goes through the full create, read, update and delete
        /// round.
        /// </summary>
        [Fact]
        public async Task Chronological_register_crud_round()
        {
            string registro = await Registro();
            var (status, body) = await _api.Get("api/rentri/registro-cronologico/blank/" + registro);
            Assert.True(status == 200, "blank " + body);
            JToken rcr = body["Data"][0];
            // Filename, digest and transaction id are filled, the last two as empty strings.
            rcr["rcr_filename"] = "registro.xml";
            rcr["rcr_digest"] = "";
            rcr["rcr_transaction_id"] = "";
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registro-cronologico/post", ApiFixture.Rows(rcr));
            Assert.True(status == 200, "post " + body);
            int id = (int)body["Data"][0]["rcr_codice"];
            (status, body) = await _api.Get("api/rentri/registro-cronologico/get/" + id);
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "get " + body);
            (status, body) = await _api.Get("api/rentri/registro-cronologico/getjoined/" + id);
            Assert.True(status == 200, "getjoined " + body);
            (status, body) = await _api.Get("api/rentri/registro-cronologico/get?inlinecount=true&filter=rcr_registro = '" + registro + "'");
            // The filter on this test's register finds exactly the new row.
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "list " + body);
            rcr = body["Data"][0];
            rcr["rcr_n_totali"] = 4;
            (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/registro-cronologico/put/" + id, ApiFixture.Rows(rcr));
            Assert.True(status == 200, "put " + body);
            (status, body) = await _api.Send(new HttpMethod("PATCH"), "api/rentri/registro-cronologico/patch/" + id, ApiFixture.Rows(new { rcr_stato = 1 }));
            Assert.True(status == 200, "patch " + body);
            Assert.Equal(4, (int)body["Data"][0]["rcr_n_totali"]);
            (status, body) = await _api.Send(HttpMethod.Delete, "api/rentri/registro-cronologico/delete/" + id);
            Assert.True(status == 204, "delete " + body);
            (status, body) = await _api.Send(HttpMethod.Delete, "api/rentri/registro-cronologico/delete/" + id);
            Assert.Equal(404, status);
        }

        /// <summary>
        /// The register file is built, validated by the service, checked for its result, receipt
        /// and download, and refused for keeping when no store is set.
        /// </summary>
        [Fact]
        public async Task Chronological_register_file_is_validated_by_the_service()
        {
            string registro = await Registro();
            JToken a = await Movimento(registro, 5);
            // The movement is numbered and read again before the send, as in the send test.
            await _api.Send(HttpMethod.Put, "api/rentri/registri/movimenti/progressivi/" + registro);
            a = (await _api.Get("api/rentri/registri/movimenti/get/" + Key(a))).Body["Data"][0];
            var (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registri/movimenti/send", ApiFixture.Rows(a));
            Assert.True(status == 200, "send " + body);
            string day = DateTime.Today.ToString("yyyy-MM-dd");
            // The file is built from the service's stamping and movements, then signed with the
            // certificate's key (RSA here).
            (status, body) = await _api.Get("api/rentri/registro-cronologico/xml/" + registro + "/" + day + "/" + day + "T23:59:59");
            Assert.True(status == 200, "xml " + body);

            // The file as the xml job leaves it, and its row.
            string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(WebApiService).Assembly.Location), "Rentri", "RegistriCronologiciXml", registro);
            System.IO.Directory.CreateDirectory(dir);
            string file = "registro_" + registro + "_" + DateTime.Today.ToString("yyyyMMdd") + "_" + DateTime.Today.ToString("yyyyMMdd") + ".xml";
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, file), "<reg:Registro xmlns:reg=\"urn:it:rentri:registri:1.0\"><reg:Registrazioni Anno=\"2026\"/></reg:Registro>");
            // A row naming that file for today's window.
            JToken rcr = (await _api.Get("api/rentri/registro-cronologico/blank/" + registro)).Body["Data"][0];
            rcr["rcr_d_start"] = DateTime.Today;
            rcr["rcr_d_stop"] = DateTime.Today;
            rcr["rcr_filename"] = file;
            rcr["rcr_digest"] = "";
            rcr["rcr_transaction_id"] = "";
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registro-cronologico/post", ApiFixture.Rows(rcr));
            int id = (int)body["Data"][0]["rcr_codice"];

            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registro-cronologico/valida-xml/" + registro + "/" + id);
            Assert.True(status == 200, "valida " + body);
            Assert.Equal(1, (int)body["Data"][0]["rcr_stato"]);
            string transazione = (string)body["Data"][0]["rcr_transaction_id"];
            (status, body) = await _api.Get("api/rentri/registro-cronologico/esito/" + id + "/" + transazione);
            Assert.True(status == 200, "esito " + body);
            Assert.Equal(2, (int)body["Data"][0]["rcr_stato"]);
            (status, body) = await _api.Get("api/rentri/registro-cronologico/ricevuta/" + id);
            Assert.True(status == 200, "ricevuta " + body);
            // The receipt text names ValidazioneXml.
            Assert.Contains("ValidazioneXml", (string)body["Data"][0]);
            (status, body) = await _api.Get("api/rentri/registro-cronologico/download/" + registro + "/" + day + "/" + day);
            Assert.True(status == 200, "download " + body);
            // The download lists the file written above by name.
            Assert.Equal(file, (string)body["Data"][0]["rep_name"]);
            // Keeping zips the file for the hub's FTP store, which the company row does not name.
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registro-cronologico/conservazione-xml/" + registro + "/" + id);
            Assert.True(status == 500, body?.ToString());
        }
    
        /// <summary>
        /// The zipped register file is sent to an FTP store: first refused, then kept, then refused
        /// again as already kept.
        /// </summary>
        [Fact]
        public async Task Chronological_register_zip_is_kept_on_the_ftp_store()
        {
            // The hub is started so its password is available for the two servers.
            DocumentiScambiTests.StartHub();
            string registro = await Registro();
            string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(WebApiService).Assembly.Location), "Rentri", "RegistriCronologiciXml", registro);
            System.IO.Directory.CreateDirectory(dir);
            // Same file naming as the validation test, with an even smaller body.
            string file = "registro_" + registro + "_" + DateTime.Today.ToString("yyyyMMdd") + "_" + DateTime.Today.ToString("yyyyMMdd") + ".xml";
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, file), "<reg:Registro xmlns:reg=\"urn:it:rentri:registri:1.0\"/>");
            JToken rcr = (await _api.Get("api/rentri/registro-cronologico/blank/" + registro)).Body["Data"][0];
            rcr["rcr_d_start"] = DateTime.Today;
            rcr["rcr_d_stop"] = DateTime.Today;
            rcr["rcr_filename"] = file;
            rcr["rcr_digest"] = "";
            rcr["rcr_transaction_id"] = "";
            var (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registro-cronologico/post", ApiFixture.Rows(rcr));
            int id = (int)body["Data"][0]["rcr_codice"];

            // The store of the company row (test account: VAT number @conservazione-test), with
            // the hub's password; the folders INPUT/SENDER are the store's own.
            var impo = FacileWebApiService.Helpers.DbUtils.GetImpoOptions();
            var old = (impo.dit_digithub_server, impo.dit_digithub_port, impo.dit_digithub_passive, impo.dit_piva, impo.dit_naz);
            string user = "01234567890@conservazione-test.example";
            // Port 0 lets each FTP server take a free port. The first one expects a different
            // password, so the hub's password is refused there; the second accepts it.
            using (var refuses = new StandIns.Ftp.FtpServer(0, user, DocumentiScambiTests._hub.Password + "x", "/INPUT/SENDER"))
            using (var store = new StandIns.Ftp.FtpServer(0, user, DocumentiScambiTests._hub.Password, "/INPUT/SENDER"))
            {
                refuses.Start();
                store.Start();
                try
                {
                    // The company options are pointed at the local server and restored in finally.
                    impo.dit_digithub_server = "127.0.0.1";
                    impo.dit_digithub_port = refuses.Port;
                    impo.dit_digithub_passive = true;
                    impo.dit_piva = "01234567890";
                    impo.dit_naz = "IT";
                    string url = "api/rentri/registro-cronologico/conservazione-xml/" + registro + "/" + id;
                    (status, body) = await _api.Send(HttpMethod.Post, url);
                    // Against the refusing server the call answers 500 with a connection message,
                    // and nothing is stored.
                    Assert.True(status == 500, "refused " + body);
                    Assert.Contains("connettersi", body.ToString());
                    Assert.Empty(refuses.Files);

                    impo.dit_digithub_port = store.Port;
                    (status, body) = await _api.Send(HttpMethod.Post, url);
                    Assert.True(status == 200, "kept " + body);
                    // State 4, and one file under the store's folder whose name carries OT_IT plus
                    // the VAT number.
                    Assert.Equal(4, (int)body["Data"][0]["rcr_stato"]);
                    var zip = store.Files.Single();
                    Assert.StartsWith("/INPUT/SENDER/Input Conservazione RENTRI/OT_IT01234567890_RENTRIREG_", zip.Key);
                    // A zip whose directory names the index and the register file.
                    string names = System.Text.Encoding.ASCII.GetString(zip.Value);
                    Assert.StartsWith("PK", names);
                    Assert.Contains("RENTRIREG.csv", names);
                    Assert.Contains(file, names);
                    // Kept once; again only when forced.
                    (status, body) = await _api.Send(HttpMethod.Post, url);
                    // A second keep without forcing answers 400.
                    Assert.Equal(400, status);
                }
                finally
                {
                    (impo.dit_digithub_server, impo.dit_digithub_port, impo.dit_digithub_passive, impo.dit_piva, impo.dit_naz) = old;
                }
            }
        }

        /// <summary>
        /// Three movements on a register are printed to PDF; an unknown register is refused.
        /// </summary>
        [Fact]
        public async Task Register_is_printed_on_its_form()
        {
            string registro = await Registro();
            await Movimento(registro, 5);
            await Movimento(registro, 6);
            await Movimento(registro, 7);
            // The print answers a base64 PDF in rep_data, checked by its %PDF start.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/registrocarscadb/print?registro=" + registro);
            Assert.True(status == 200, "print " + body);
            byte[] pdf = Convert.FromBase64String((string)body["Data"][0]["rep_data"]);
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
            (status, body) = await _api.Send(HttpMethod.Post, "api/registrocarscadb/print?registro=NESSUNO");
            Assert.Equal(500, status);
        }
    
        /// <summary>
        /// Destination clearing, stale-copy refusal, numbering by date, one register per send, and
        /// refusals for closed, local-use and unknown registers.
        /// </summary>
        [Fact]
        public async Task Movement_rules_numbering_by_date_closed_registers_and_stale_copies()
        {
            string registro = await Registro();
            JToken oggi = await Movimento(registro, 5);
            JToken ieri = await Movimento(registro, 6);
            // ieri gets yesterday's date and a destination. The customer is seeded before the put.
            ieri["rcs_data"] = DateTime.Today.AddDays(-1);
            ieri["rcs_dst"] = 501;
            _api.Sql("INSERT INTO admin.clienti1 (cli_codice, cli_desc, cli_codfis) VALUES (501, 'DITTA DI PROVA SRL', '" + Rentri.Operatore + "') ON CONFLICT DO NOTHING");
            // The put uses the token Movimento returned, so its last update is current and it is
            // accepted.
            var (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/registri/movimenti/put/" + Key(ieri), ApiFixture.Rows(ieri));
            Assert.True(status == 200, "put " + body);
            // Only unloading to/from another plant (8, 9) keeps a destination.
            Assert.Equal(0, (int)body["Data"][0]["rcs_dst"]);
            // The stale copy (old last update) is refused.
            (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/registri/movimenti/put/" + Key(ieri), ApiFixture.Rows(ieri));
            // ieri still carries the last update from before the first put.
            Assert.Equal(500, status);
            // Progressive numbers follow the dates, then the codes.
            await _api.Send(HttpMethod.Put, "api/rentri/registri/movimenti/progressivi/" + registro);
            Assert.Equal(2, (int)(await _api.Get("api/rentri/registri/movimenti/get/" + Key(oggi))).Body["Data"][0]["rcs_codice_rentri"]);
            Assert.Equal(1, (int)(await _api.Get("api/rentri/registri/movimenti/get/" + Key(ieri))).Body["Data"][0]["rcs_codice_rentri"]);
            (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/registri/movimenti/progressivi/NESSUNO");
            // An unknown register answers 404.
            Assert.Equal(404, status);
            // A send names one register only.
            JToken altro = oggi.DeepClone();
            altro["rcs_registro"] = "ALTRO";
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registri/movimenti/send", ApiFixture.Rows(oggi, altro));
            Assert.Equal(400, status);

            // A closed register or one kept for local use takes no movements.
            _api.Sql("UPDATE admin.registri_rentri SET rre_data_chiusura = now() WHERE rre_identificativo = '" + registro + "'");
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registri/movimenti/post", ApiFixture.Rows(new { rcs_registro = registro, rcs_cop = 1 }));
            Assert.Equal(500, status);
            Assert.Contains("chius", ((string)body["message"]).ToLower());
            // The closing date is cleared at the same time, so the next refusal comes from local
            // use alone.
            _api.Sql("UPDATE admin.registri_rentri SET rre_data_chiusura = NULL, rre_uso_locale = true WHERE rre_identificativo = '" + registro + "'");
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registri/movimenti/post", ApiFixture.Rows(new { rcs_registro = registro, rcs_cop = 1 }));
            Assert.Equal(500, status);
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registri/movimenti/post", ApiFixture.Rows(new { rcs_registro = "NESSUNO", rcs_cop = 1 }));
            // An unknown register is refused as well.
            Assert.Equal(500, status);
        }

        [Fact]
        public async Task Portal_register_request_without_a_signed_in_portal_user_answers_empty()
        {
            // With utente "portale" and nobody signed in, the answer is 200 with no records.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/registro_car_sca_db", new { utente = "portale" });
            Assert.Equal(200, status);
            Assert.Equal(0, (int)body["RecordsTotal"]);
        }
    }
}
