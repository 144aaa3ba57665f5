/*
 * Drives the form routes against Rentri.Server, whose logged requests and held forms the tests
 * read back. It covers paper forms (insert, stamping, printing, checking, cancelling, uploading a
 * scan) and digital forms (issuing, signing, technical stops, transhipment, changes). Each helper
 * or test that names Rentri.Blocco downloads the blocks first, so that block row exists locally.
 * Emetti takes the number of an issued digital form from the service's request log. The tests that
 * sign or change a form then insert a local admin.firdigitale row for that number by SQL before
 * calling routes keyed by it.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    [Collection("api")]
    public class RentriFirTests
    {
        private readonly ApiFixture _api;
        /// <summary>
        /// xUnit builds a new instance for each test, so Rentri.Use() runs before every test body
        /// in this class.
        /// </summary>
        public RentriFirTests(ApiFixture api) { _api = api; Rentri.Use(); }

        private async Task Blocchi()
        {
            // The block download must answer 200; callers run it before any form names
            // Rentri.Blocco.
            var (status, body) = await _api.Get("api/fir/fir-blocchi/download");
            Assert.True(status == 200, "download " + body);
        }

        /// <summary>
        /// Builds a paper form from the blank row, sets it to Rentri.Blocco with today's emission
        /// date, posts it and returns the stored row, including its fir_id, for the caller to stamp
        /// or upload.
        /// </summary>
        private async Task<JToken> NuovoCartaceo()
        {
            await Blocchi();
            var (status, body) = await _api.Get("api/fir/fir-cartaceo/blank");
            Assert.True(status == 200, "blank " + body);
            JToken fir = body["Data"][0];
            fir["fir_blocco"] = Rentri.Blocco;
            fir["fir_data_emissione"] = DateTime.Today;
            (status, body) = await _api.Send(HttpMethod.Post, "api/fir/fir-cartaceo/post", ApiFixture.Rows(fir));
            Assert.True(status == 200, "post " + body);
            return body["Data"][0];
        }

        [Fact]
        public async Task Blocks_download_from_the_service()
        {
            await Blocchi();
            // After the download the block is readable by its code as one row, and its subject
            // identifier must equal Rentri.Operatore.
            var (status, body) = await _api.Get("api/fir/fir-blocchi/get/" + Rentri.Blocco);
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, body?.ToString());
            Assert.Equal(Rentri.Operatore, ((string)body["Data"][0]["blo_identificativo_soggetto"]).Trim());
            (status, body) = await _api.Get("api/fir/fir-blocchi/get?inlinecount=true&search=" + Rentri.Blocco);
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "search " + body);
        }

        // Paper forms issued and received: blank, insert, read, list, change, delete, sync.
        [Theory]
        [InlineData("api/fir/fir-cartaceo", "fir")]
        [InlineData("api/fir/fir-ricevuti", "rfi")]
        public async Task Paper_form_crud_round(string route, string p)
        {
            // Without the download the form could not name Rentri.Blocco; an unknown block makes
            // the insert fail, as the rules test below shows.
            await Blocchi();
            var (status, body) = await _api.Get(route + "/blank");
            Assert.True(status == 200, "blank " + body);
            JToken fir = body["Data"][0];
            fir[p + "_blocco"] = Rentri.Blocco;
            // For prefix fir the number is "CRUD FIR"; the search below sends "crud fir" in lower
            // case and still expects one match.
            fir[p + "_numero"] = "CRUD " + p.ToUpper();
            (status, body) = await _api.Send(HttpMethod.Post, route + "/post", ApiFixture.Rows(fir));
            Assert.True(status == 200, "post " + body);
            // The id is generated by the server and read from the insert response.
            int id = (int)body["Data"][0][p + "_id"];
            (status, body) = await _api.Get(route + "/get/" + id);
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "get " + body);
            (status, body) = await _api.Get(route + "/getjoined/" + id);
            Assert.True(status == 200, "getjoined " + body);
            (status, body) = await _api.Get(route + "/get?inlinecount=true&filter=" + p + "_id = " + id);
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "list " + body);
            (status, body) = await _api.Get(route + "/getjoined?inlinecount=true&search=crud " + p);
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "search " + body);
            // The form is read again before the PUT. The PUT sets the ONU number to "1203" and
            // clears the form number.
            fir = (await _api.Get(route + "/get/" + id)).Body["Data"][0];
            fir[p + "_num_onu"] = "1203";
            fir[p + "_numero"] = "";
            (status, body) = await _api.Send(HttpMethod.Put, route + "/put/" + id, ApiFixture.Rows(fir));
            Assert.True(status == 200, "put " + body);
            (status, body) = await _api.Send(new HttpMethod("PATCH"), route + "/patch/" + id, ApiFixture.Rows(new JObject { [p + "_alla_rinfusa"] = true }));
            Assert.True(status == 200, "patch " + body);
            Assert.Equal("1203", ((string)body["Data"][0][p + "_num_onu"]).Trim());
            // Sync page taken before the delete; postfromsync later has to bring the form back as
            // one record.
            var (_, page) = await _api.Get(route + "/getforsync/100/0");
            (status, body) = await _api.Send(HttpMethod.Delete, route + "/delete/" + id);
            Assert.True(status == 204, "delete " + body);
            (status, body) = await _api.Send(HttpMethod.Delete, route + "/delete/" + id);
            Assert.Equal(404, status);
            (status, body) = await _api.Send(HttpMethod.Post, route + "/postfromsync", page);
            Assert.True(status == 200, "postfromsync " + body);
            (status, body) = await _api.Get(route + "/get/" + id);
            Assert.Equal(1, (int)body["RecordsTotal"]);
        }

        [Fact]
        public async Task Paper_form_is_stamped_printed_checked_and_cancelled()
        {
            JToken fir = await NuovoCartaceo();
            int id = (int)fir["fir_id"];
            // The stamping PUT has no body and answers with the stamped row, whose number begins
            // with the block code and a space; the test expects progressive 1.
            var (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/fir-cartaceo/vidimazione/" + id);
            Assert.True(status == 200, "vidimazione " + body);
            fir = body["Data"][0];
            string numero = ((string)fir["fir_numero"]).Trim();
            Assert.StartsWith(Rentri.Blocco + " ", numero);
            Assert.Equal(1, (int)fir["fir_progressivo"]);

            (status, body) = await _api.Get("api/rentri/fir-cartaceo/pdf/" + Rentri.Blocco + "/" + fir["fir_progressivo"]);
            Assert.True(status == 200, "pdf " + body);
            (status, body) = await _api.Get("api/rentri/fir-cartaceo/print/" + id);
            Assert.True(status == 200, "print " + body);
            (status, body) = await _api.Get("api/rentri/fir-cartaceo/verifica/" + Uri.EscapeDataString(numero));
            Assert.True(status == 200, "verifica " + body);
            (status, body) = await _api.Get("api/rentri/fir-cartaceo-emessi/disponibili/" + id);
            Assert.True(status == 200, "disponibili " + body);
            (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/fir-cartaceo/annulla/" + id);
            Assert.True(status == 200, "annulla " + body);
            Assert.True((bool)body["Data"][0]["fir_annullato"]);
            (status, body) = await _api.Send(HttpMethod.Delete, "api/fir/fir-cartaceo/delete/" + id);
            Assert.Equal(400, status);
        }
    
        [Fact]
        public async Task Paper_form_rules_date_floor_block_and_single_stamping()
        {
            await Blocchi();
            JToken fir = (await _api.Get("api/fir/fir-cartaceo/blank")).Body["Data"][0];
            // NOBLK names no downloaded block, so the insert must fail with 500.
            fir["fir_blocco"] = "NOBLK";
            var (status, body) = await _api.Send(HttpMethod.Post, "api/fir/fir-cartaceo/post", ApiFixture.Rows(fir));
            Assert.Equal(500, status);
            // Outside the demo service an emission date before 13/02/2025 is raised to it.
            fir["fir_blocco"] = Rentri.Blocco;
            // The same blank row is reused, now with the real block and an emission date older
            // than the floor.
            fir["fir_data_emissione"] = new DateTime(2024, 5, 1);
            (status, body) = await _api.Send(HttpMethod.Post, "api/fir/fir-cartaceo/post", ApiFixture.Rows(fir));
            // The stored emission date must come back as the floor date, not the date sent.
            Assert.Equal(new DateTime(2025, 2, 13), (DateTime)body["Data"][0]["fir_data_emissione"]);
            int id = (int)body["Data"][0]["fir_id"];
            (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/fir-cartaceo/vidimazione/" + id);
            Assert.True(status == 200, "vidimazione " + body);
            (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/fir-cartaceo/vidimazione/" + id);
            Assert.Equal(400, status);
            (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/fir-cartaceo/vidimazione/99999");
            Assert.Equal(404, status);
            (status, body) = await _api.Get("api/rentri/fir-cartaceo/verifica/XXXXX%20999999%20XX");
            Assert.Equal(400, status);
        }

        [Fact]
        public async Task Scanned_paper_form_is_uploaded()
        {
            int id = (int)(await NuovoCartaceo())["fir_id"];
            // A scan upload without a file, on a form not yet stamped, is refused with 400.
            var (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/fir-cartaceo/carica/" + id);
            Assert.Equal(400, status);
            // The form is stamped before the real upload; this call's status is not checked.
            await _api.Send(HttpMethod.Put, "api/rentri/fir-cartaceo/vidimazione/" + id);
            var form = new MultipartFormDataContent();
            // A multipart body with a single part named "file", file name scansione.pdf, holding
            // four bytes.
            form.Add(new ByteArrayContent(new byte[] { 37, 80, 68, 70 }), "file", "scansione.pdf");
            // The upload goes through _api.Client directly because it needs a multipart body. The
            // response is disposed by the using block, and its text becomes the failure message.
            using (var response = await _api.Client.PutAsync("api/rentri/fir-cartaceo/carica/" + id, form))
                Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            // The upload must reach the service as a PUT on the caricamenti path for Rentri.Sito.
            Assert.Contains(Rentri.Server.Requests, r => r == "PUT /formulari/v1.0/caricamenti/" + Rentri.Sito);
            (status, body) = await _api.Get("api/fir/fir-cartaceo/get/" + id);
            // The upload leaves the form not cancelled.
            Assert.False((bool)body["Data"][0]["fir_annullato"]);
        }

        /// <summary>
        /// Builds the body of a digital form from anonymous objects. The eer argument lets a test
        /// replace codice_eer, as the refusal test does with " ". One address object is shared by
        /// producer and destination, the only transporter carries Rentri.Operatore as tax code, and
        /// the transport start is DateTime.Now at the moment of the call.
        /// </summary>
        private static object Formulario(string eer = "150101")
        {
            var indirizzo = new { indirizzo = "VIA ROMA 1", cap = "00100", citta = new { comune_id = "058091" } };
            return new
            {
                dati_partenza = new
                {
                    produttore = new { denominazione = "PRODUTTORE SRL", codice_fiscale = "11111111111", indirizzo, autorizzazione = new { tipo = "RecSmalt", numero = "A1" } },
                    destinatario = new { denominazione = "IMPIANTO SPA", codice_fiscale = "22222222222", indirizzo, attivita = "R13", autorizzazione = new { tipo = "RecSmalt", numero = "B2" } },
                    trasportatori = new[] { new { denominazione = "DITTA DI PROVA SRL", codice_fiscale = Rentri.Operatore, numero_iscrizione_albo = "RM0001", tipo_trasporto = "Terrestre" } },
                    rifiuto = new { codice_eer = eer, provenienza = "Speciale", stato_fisico = "SP", quantita = new { valore = 120.5, unita_misura = "kg" } }
                },
                dati_trasporto = new[] { new { conducente = new { nome = "MARIO", cognome = "ROSSI" }, targa_automezzo = "AB123CD", data_ora_inizio_trasporto = DateTime.Now } }
            };
        }

        private async Task<string> Emetti()
        {
            await Blocchi();
            // The form is issued on the route for Rentri.Blocco, but its number is not read from
            // this response.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/fir/fir-digitale/post/" + Rentri.Blocco, ApiFixture.Rows(Formulario()));
            Assert.True(status == 200, "post " + body);
            // The number is taken from the service's log instead: the last request starting "GET
            // /formulari/v1.0/" plus the block code, with that prefix cut off, so the returned
            // string begins with the block code. If no such request was logged, FindLast gives
            // null and Substring throws.
            string sent = Rentri.Server.Requests.FindLast(r => r.StartsWith("GET /formulari/v1.0/" + Rentri.Blocco));
            return sent.Substring("GET /formulari/v1.0/".Length);
        }

        [Fact]
        public async Task Digital_form_is_issued_read_and_listed()
        {
            string numero = await Emetti();
            // The service must hold the issued form under that number, with the producer's name as
            // sent.
            Assert.Equal("PRODUTTORE SRL", (string)Rentri.Server.Formulario(numero)["dati_partenza"]["produttore"]["denominazione"]);
            var (status, body) = await _api.Get("api/fir/fir-digitale/getbyid/" + Uri.EscapeDataString(numero));
            Assert.True(status == 200, "getbyid " + body);
            // Read back through the API, the codice_eer is the default that Formulario sent.
            Assert.Equal("150101", (string)body["Data"][0]["dati_partenza"]["rifiuto"]["codice_eer"]);
            (status, body) = await _api.Get("api/fir/fir-digitale/get");
            Assert.True(status == 200, "get " + body);
            // The list must contain an item whose numero_fir equals the issued number.
            Assert.Contains(body["Data"], f => (string)f["numero_fir"] == numero);
            (status, body) = await _api.Get("api/fir/fir-digitale/blank");
            Assert.True(status == 200, "blank " + body);
        }

        [Fact]
        public async Task Digital_form_refused_by_the_service_or_incomplete_is_an_error()
        {
            await Blocchi();
            // A blank codice_eer is refused with 400; an unknown block answers 404, and an unknown
            // form number answers 404.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/fir/fir-digitale/post/" + Rentri.Blocco, ApiFixture.Rows(Formulario(eer: " ")));
            Assert.Equal(400, status);
            (status, body) = await _api.Send(HttpMethod.Post, "api/fir/fir-digitale/post/NOBLK", ApiFixture.Rows(Formulario()));
            Assert.Equal(404, status);
            (status, body) = await _api.Get("api/fir/fir-digitale/getbyid/XXXXX%20000000%20XX");
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Digital_form_is_signed_stopped_and_transhipped()
        {
            string numero = await Emetti();
            // A local row with frd_id 9001 ties the issued number to the id sent in the signing
            // body; the getbyid answer that follows is not checked.
            _api.Sql("INSERT INTO admin.firdigitale (frd_id, frd_numero_fir) VALUES (9001, '" + numero + "')");
            var (status, body) = await _api.Get("api/fir/fir-digitale/getbyid/" + Uri.EscapeDataString(numero));
            // The signer certificate, not the one the calls are made with, signs the digest.
            string firma = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rentri-firma-" + ApiFixture.Database + ".p12");
            // The certificate file is created at that path with "test" and Rentri.Operatore, and
            // the startup option RentriCertFirmaPath is then pointed at it before the firma call.
            Stubs.Rentri.RentriServer.MakeCertificate(firma, "test", Rentri.Operatore);
            FacileWebApiService.Helpers.DbUtils.GetStartupOptions().RentriCertFirmaPath = firma;
            (status, body) = await _api.Send(HttpMethod.Post, "api/fir/fir-digitale/firma/" + Uri.EscapeDataString(numero), ApiFixture.Rows(new { frd_id = 9001, frd_numero_fir = numero }));
            Assert.True(status == 200, "firma " + body);
            // After signing, the service's copy must name Rentri.Operatore as the producer's
            // signer.
            Assert.Equal(Rentri.Operatore, (string)Rentri.Server.Formulario(numero)["dati_partenza"]["dati_firma_produttore"]["identificativo_firmatario"]);

            (status, body) = await _api.Send(HttpMethod.Post, "api/fir/fir-digitale/sosta-tecnica/" + Uri.EscapeDataString(numero),
                ApiFixture.Rows(new { luogo_stazionamento = "AREA DI SOSTA", data_ora_sospensione = DateTime.Now, data_ora_ripresa = DateTime.Now.AddHours(2) }));
            Assert.True(status == 200, "sosta " + body);
            // Exactly one technical stop must be held on the form after the sosta call.
            Assert.Single(Rentri.Server.Formulario(numero)["dati_soste_tecniche"]);
            var trasportatore = new { denominazione = "ALTRO VETTORE SRL", codice_fiscale = "33333333333" };
            // The total transhipment body is built once and sent twice below.
            object totale = ApiFixture.Rows(new { trasportatore, presa_in_carico = new { conducente = new { nome = "LUCA", cognome = "BIANCHI" }, targa_automezzo = "CD456EF", data_ora_inizio_trasporto = DateTime.Now } });
            (status, body) = await _api.Send(HttpMethod.Post, "api/fir/fir-digitale/trasbordo-parziale/" + Uri.EscapeDataString(numero),
                ApiFixture.Rows(new { trasportatore = trasportatore, data_ora_trasbordo = DateTime.Now, quantita_residua = new { valore = 20.5, unita_misura = "kg" }, causale = "Guasto" }));
            // The partial transhipment names the new carrier, a residual quantity and a cause, and
            // must answer 200.
            Assert.True(status == 200, "trasbordo parziale " + body);
            (status, body) = await _api.Send(HttpMethod.Post, "api/fir/fir-digitale/trasbordo-totale/" + Uri.EscapeDataString(numero), totale);
            Assert.True(status == 200, "trasbordo totale " + body);
            (status, body) = await _api.Send(HttpMethod.Post, "api/fir/fir-digitale/trasbordo-totale/" + Uri.EscapeDataString(numero), totale);
            // Repeating the same total transhipment fails with 500.
            Assert.Equal(500, status);
        }

        [Fact]
        public async Task Digital_form_is_changed_on_the_service_and_locally()
        {
            string numero = await Emetti();
            _api.Sql("INSERT INTO admin.firdigitale (frd_id, frd_numero_fir) VALUES (9002, '" + numero + "')");
            // A local-style row for frd_id 9002, carrying the producer, destination, carrier list
            // and codes by column name, with the quantity changed to 80 kg.
            var frd = new
            {
                frd_id = 9002, frd_numero_fir = numero, frd_quantita = 80.0, frd_um = "kg", frd_annotazioni = "cambiato",
                cli_desc = "PRODUTTORE SRL", cli_codfis = "11111111111", ulo_indirizzo = "VIA ROMA 1", ulo_cod_istat = "058091", ulo_cap = "00100", cli_tau = 1, cli_tau_code = "RecSmalt",
                dst_desc = "IMPIANTO SPA", dst_codfis = "22222222222", dlo_indirizzo = "VIA MILANO 2", dlo_cod_istat = "058091", dlo_cap = "00100", dst_tau = 1, dst_tau_code = "RecSmalt", opr_code = "R13",
                fdt_list = new[] { new { fdt_cli = 0, cli_desc = "DITTA DI PROVA SRL", cli_codfis = Rentri.Operatore } },
                fdi_list = new object[0], fcp_list = new object[0],
                eer_code = "150101", prv_code = "Speciale", stf_code = "SP"
            };
            var (status, body) = await _api.Send(HttpMethod.Put, "api/fir/fir-digitale/put/9002", ApiFixture.Rows(frd));
            Assert.True(status == 200, "put " + body);
            // The PUT must reach the service: its copy is now version 2, holding quantity 80.
            JObject held = Rentri.Server.Formulario(numero);
            Assert.Equal(2, (int)held["versione"]);
            Assert.Equal(80.0, (double)held["dati_partenza"]["rifiuto"]["quantita"]["valore"]);
            (status, body) = await _api.Send(HttpMethod.Put, "api/fir/fir-digitale/put/9003", ApiFixture.Rows(frd));
            Assert.Equal(400, status);
        }

        [Fact]
        public async Task Credentials_and_paper_copies_are_read_from_the_service()
        {
            var (status, body) = await _api.Get("api/fir/fir-digitale/getcredentials/" + Rentri.Operatore);
            Assert.True(status == 200, "credentials " + body);
            (status, body) = await _api.Get("api/rentri/fir-cartaceo/disponibili/" + Rentri.Operatore);
            Assert.True(status == 200, "disponibili " + body);
            (status, body) = await _api.Get("api/rentri/fir-ricevuti/disponibili/" + Rentri.Operatore);
            // Received forms available for the operator must count exactly one record.
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "ricevuti disponibili " + body);
            (status, body) = await _api.Send(HttpMethod.Post, "api/rentri/vidimazione-formulari/nuovo/" + Rentri.Blocco);
            Assert.True(status == 200, "nuovo " + body);
            // The answer for a new stamping request is a string in Data[0] that must contain
            // transazione_id.
            Assert.Contains("transazione_id", (string)body["Data"][0]);
        }
    }
}
