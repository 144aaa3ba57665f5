/*
 * Integration tests that drive the journal-entry endpoints of the running API through the shared
 * ApiFixture. They check the JSON answers and, for VAT totals, read the database directly over
 * ODBC. Each test takes its ledger codes from ContabTests.GetLedger and builds entry rows with
 * Row, so every row names master, account, sub-account, side and amount. Entries made here stay in
 * the shared database unless a test deletes them, which is why the account-card test opens a
 * sub-account of its own. The "api" collection makes xUnit run these tests serially with the other
 * classes of that collection and share one fixture instance among them.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// Journal entries (prima nota): register, account card, protocol, recalculation and balance
    /// check.
    /// </summary>
    [Collection("api")]
    public class ContabPNotaTests
    {
        private readonly ApiFixture _api;
        /// <summary>
        /// The same HttpMethod instance ContabTests uses for PATCH calls, shared so both classes
        /// send the same verb.
        /// </summary>
        private static readonly HttpMethod Patch = ContabTests.Patch;
        public ContabPNotaTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Builds one entry row as an anonymous object whose property names become the JSON field
        /// names the API reads; idx is the row's position inside row_list.
        /// </summary>
        internal static object Row(int idx, int mas, int con, int sot, string tipo, double importo) => new
        {
            row_idx = idx, row_mas = mas, row_con = con, row_sot = sot, row_tipo = tipo, row_importo = importo,
        };

        /// <summary>
        /// Posts a balanced two-row entry on the cash master, account 1: sub-account 2 in Dare and
        /// sub-account 1 in Avere, both for the same amount. It returns what ContabTests.Post gives
        /// back, which the callers read as the saved entry with pno_codice and row_list.
        /// </summary>
        private async Task<JToken> Versamento(double importo)
        {
            var l = await ContabTests.GetLedger(_api);
            return await ContabTests.Post(_api, "api/pnota/post", new
            {
                pno_cau = l.CauGen, pno_sez = l.Sez, pno_des_cau = "versamento", pno_data = DateTime.Today,
                row_list = new[] { Row(0, l.MasCassa, 1, 2, "D", importo), Row(1, l.MasCassa, 1, 1, "A", importo) },
            });
        }

        [Fact]
        public async Task PNota_crud_round()
        {
            var l = await ContabTests.GetLedger(_api);
            // The blank record carries the code the next post will get, so the post below must
            // receive exactly that code; a concurrent insert between the two calls would break the
            // equality.
            var (status, body) = await _api.Get("api/pnota/blank");
            Assert.True(status == 200, body?.ToString());
            int next = (int)body["Data"][0]["pno_codice"];
            JToken pno = await Versamento(100);
            int code = (int)pno["pno_codice"];
            Assert.Equal(next, code);
            Assert.Equal(2, ((JArray)pno["row_list"]).Count);

            (status, body) = await _api.Get($"api/pnota/get/{code}/true");
            // The description was sent in lower case and is expected back in upper case, so the
            // API stores it upper-cased.
            Assert.True(status == 200, body?.ToString());
            pno = body["Data"][0];
            Assert.Equal("VERSAMENTO", (string)pno["pno_des_cau"]);
            Assert.Equal(2, ((JArray)pno["row_list"]).Count);
            Assert.Equal("BANCA", (string)pno["row_list"][0]["row_des"]);
            (status, body) = await _api.Get("api/pnota/getjoinedbyid/" + code);
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Get($"api/pnota/get?filter=pno_codice = {code}&inlinecount=true");
            // The filter and inlinecount query parameters make the answer carry RecordsTotal,
            // which must count only the one entry just posted.
            Assert.True(status == 200 && 1 == (int)body["RecordsTotal"], body?.ToString());
            (status, body) = await _api.Get($"api/pnota/getjoined?filter=pno_codice = {code}");
            Assert.True(status == 200 && 1 == (int)body["RecordsTotal"], body?.ToString());

            // The whole entry read back, with its two rows, is sent to put, so the rows must
            // survive the update.
            pno["pno_des_cau"] = "versamento banca";
            (status, body) = await _api.Send(HttpMethod.Put, "api/pnota/put/" + code, ApiFixture.Rows(pno));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(2, ((JArray)body["Data"][0]["row_list"]).Count);
            (status, body) = await _api.Send(Patch, "api/pnota/patch/" + code, ApiFixture.Rows(new { pno_mese_iva = "P" }));
            // The patch body holds only pno_mese_iva, and the test expects the description set by
            // the put and both rows to remain.
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(2, ((JArray)body["Data"][0]["row_list"]).Count);
            Assert.Equal("VERSAMENTO BANCA", (string)body["Data"][0]["pno_des_cau"]);
            (status, body) = await _api.Get("api/pnota/get?search=VERSAMENTO BANCA&inlinecount=true");
            Assert.True(status == 200 && 1 == (int)body["RecordsTotal"], body?.ToString());

            (status, _) = await _api.Send(HttpMethod.Delete, "api/pnota/delete/" + code);
            // Delete answers 204 once; afterwards both get and a second delete answer 404 for the
            // same code.
            Assert.Equal(204, status);
            (status, _) = await _api.Get("api/pnota/get/" + code);
            Assert.Equal(404, status);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/pnota/delete/" + code);
            Assert.Equal(404, status);

            // An entry with a VAT code adds its amounts to the VAT totals; an update puts them back.
            int cauIva = (int)(await ContabTests.Post(_api, "api/caucont/post", new { cac_desc = "corrispettivi", cac_reg = 1, cac_cli_for = 2, cac_iva = 1 }))["cac_codice"];
            // Code 9322 goes in pno_iva_0 with 100 of taxable and 22 of VAT; the rows balance at
            // 122 each.
            pno = await ContabTests.Post(_api, "api/pnota/post", new
            {
                pno_cau = cauIva, pno_sez = l.Sez, pno_des_cau = "corrispettivi", pno_data = DateTime.Today,
                pno_iva_0 = 9322, pno_impo_corrispettivi_0 = 100.0, pno_iva_corrispettivi_0 = 22.0,
                row_list = new[] { Row(0, l.MasCassa, 1, 2, "D", 122), Row(1, l.MasCassa, 1, 1, "A", 122) },
            });
            // Reads the VAT total straight from the table, keyed by the VAT code and the ledger
            // section, because no endpoint in this test returns it.
            string tiv = $"SELECT tiv_iva_corrispettivi_12 FROM admin.totiva2 WHERE tiv_codice = 9322 AND tiv_sez = {l.Sez}";
            Assert.Equal(22, Scalar(tiv));
            (status, body) = await _api.Send(HttpMethod.Put, "api/pnota/put/" + (int)pno["pno_codice"], ApiFixture.Rows(pno));
            Assert.True(status == 200, body?.ToString());
            // Putting the same entry back must leave 22, not 44, so the update removes the entry's
            // earlier amounts before adding the new ones.
            Assert.Equal(22, Scalar(tiv));
        }

        /// <summary>
        /// Runs one SQL query on a fresh ODBC connection, which the using block closes, and returns
        /// the first column of the first row as a double.
        /// </summary>
        private static double Scalar(string sql)
        {
            using (var conn = new System.Data.Odbc.OdbcConnection(Helpers.DbUtils.GetConnectionString()))
            {
                conn.Open();
                return Convert.ToDouble(new System.Data.Odbc.OdbcCommand(sql, conn).ExecuteScalar());
            }
        }

        [Fact]
        public async Task Scheda_conto_lists_the_rows_with_running_balance_and_prints()
        {
            var l = await ContabTests.GetLedger(_api);
            // The card of a fresh sub-account, so that other tests' entries stay out of it.
            int sot = (int)(await ContabTests.Post(_api, "api/sottoconti/post", new { sot_mas = l.MasCassa, sot_con = 1, sot_desc1 = "banca scheda" }))["sot_codice"];
            // The card endpoints take dates as yyyy-MM-dd path segments; both ends of the range
            // are today.
            string day = DateTime.Today.ToString("yyyy-MM-dd");
            var codes = new System.Collections.Generic.List<int>();
            // Two entries on the fresh sub-account: 100 in Dare, then 30 in Avere, each balanced
            // against sub-account 1 on the opposite side.
            foreach (var (imp, tipo) in new[] { (100.0, "D"), (30.0, "A") })
                codes.Add((int)(await ContabTests.Post(_api, "api/pnota/post", new
                {
                    pno_cau = l.CauGen, pno_sez = l.Sez, pno_des_cau = "movimento", pno_data = DateTime.Today,
                    row_list = new[] { Row(0, l.MasCassa, 1, sot, tipo, imp), Row(1, l.MasCassa, 1, 1, tipo == "D" ? "A" : "D", imp) },
                }))["pno_codice"]);
            var (status, body) = await _api.Get($"api/pnota/schedaconto/{l.MasCassa}/1/{sot}/{day}/{day}/false");
            Assert.True(status == 200, body?.ToString());
            JToken card = body["Data"][0];
            Assert.Equal(2, ((JArray)card["rows"]).Count);
            // Totals over the range: Dare 100, Avere 30, balance 100 - 30 = 70.
            Assert.Equal(100, (double)card["tot_dare"]);
            Assert.Equal(30, (double)card["tot_avere"]);
            Assert.Equal(70, (double)card["tot_saldo"]);
            // With the opening balance, the rows before the start come in as one balance.
            string tomorrow = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
            (status, body) = await _api.Get($"api/pnota/schedaconto/get/{l.MasCassa}/1/{sot}/{tomorrow}/{tomorrow}/true/{l.Sez}");
            Assert.True(status == 200, body?.ToString());
            // Tomorrow holds no rows, yet with the opening balance requested the 70 from today's
            // entries is carried in as the balance.
            Assert.Empty(body["Data"][0]["rows"]);
            Assert.Equal(70, (double)body["Data"][0]["tot_saldo"]);

            (status, body) = await _api.Send(HttpMethod.Put, $"api/pnota/schedaexporttopdf/{l.MasCassa}/1/{sot}/{day}/{day}/false");
            Assert.True(status == 200, body?.ToString());
            // rep_data holds the PDF as base64; the decoded bytes must start with the PDF header.
            string pdf = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)body["Data"][0]["rep_data"]));
            Assert.StartsWith("%PDF", pdf);

            // The year's balance of the bank sub-account (the dashboard reads it) follows the
            // entries as they are made, changed and deleted.
            Assert.Equal(70, await BankBalance(l, sot));
            // Reads the first entry with its rows and sets both rows to 120, so it stays balanced.
            JToken first = (await _api.Get($"api/pnota/get/{codes[0]}/true")).Body["Data"][0];
            foreach (JToken row in first["row_list"])
                row["row_importo"] = 120;
            (status, body) = await _api.Send(HttpMethod.Put, "api/pnota/put/" + codes[0], ApiFixture.Rows(first));
            Assert.True(status == 200, body?.ToString());
            // After the update the balance is 120 - 30 = 90; after deleting the 30 entry it is
            // 120.
            Assert.Equal(90, await BankBalance(l, sot));
            (status, _) = await _api.Send(HttpMethod.Delete, "api/pnota/delete/" + codes[1]);
            Assert.Equal(204, status);
            Assert.Equal(120, await BankBalance(l, sot));
        }

        /// <summary>
        /// Reads the dashboard and returns cru_saldo of the row whose cru_codice equals the
        /// sub-account code. The test fails if the sub-account is absent.
        /// </summary>
        private async Task<double> BankBalance(ContabTests.Ledger l, int sot)
        {
            var (status, body) = await _api.Get("api/scadenze/cruscotto/0");
            Assert.True(status == 200, body?.ToString());
            foreach (JToken row in body["Data"][0]["rows"])
                if ((int)row["cru_codice"] == sot)
                    return (double)row["cru_saldo"];
            throw new Xunit.Sdk.XunitException("sub-account not in the dashboard: " + body);
        }

        [Fact]
        public async Task Getprot_gives_the_next_protocol_of_the_register()
        {
            var l = await ContabTests.GetLedger(_api);
            int anno = DateTime.Today.Year;
            // Clearing the section's progressive counters makes the first protocol 1.
            _api.Sql($"DELETE FROM admin.totsez WHERE tse_codice = {l.Sez}");
            var (status, body) = await _api.Get($"api/pnota/getprot/{l.Sez}/{anno}/2");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["Data"][0]);
            // tse_prog_iva_0 = 7 and tse_prog_iva_3 = 40: register 2 is expected to give 7 + 1 = 8
            // and register 5 to give 40 + 1 = 41, one past the stored counter.
            _api.Sql($"INSERT INTO admin.totsez (tse_codice, tse_anno, tse_prog_iva_0, tse_prog_iva_3) VALUES ({l.Sez}, {anno}, 7, 40)");
            (_, body) = await _api.Get($"api/pnota/getprot/{l.Sez}/{anno}/2");
            Assert.Equal(8, (int)body["Data"][0]);
            (_, body) = await _api.Get($"api/pnota/getprot/{l.Sez}/{anno}/5");
            Assert.Equal(41, (int)body["Data"][0]);
            (_, body) = await _api.Get($"api/pnota/getprot/0/{anno}/2");
            // Section 0 gives 0 rather than a protocol.
            Assert.Equal(0, (int)body["Data"][0]);
        }

        [Fact]
        public async Task Recalc_sets_row_amounts_and_squadratura_checks_the_balance()
        {
            // Three rows with zero amounts; recalc fills each amount from the values in the route.
            var rows = new[]
            {
                new { row_idx = 0, row_tipo = "D", row_imputaz = 8, row_importo = 0.0 },
                new { row_idx = 1, row_tipo = "A", row_imputaz = 9, row_importo = 0.0 },
                new { row_idx = 2, row_tipo = "D", row_imputaz = 10, row_importo = 0.0 },
            };
            // The route values 50 and 80 land in rows 0 and 1; row 2 receives 30 on the Avere
            // side.
            var (status, body) = await _api.Send(HttpMethod.Put, "api/pnota/recalc/true/50/80/0/0", ApiFixture.Rows(new { row_list = rows }));
            Assert.True(status == 200, body?.ToString());
            JToken pno = body["Data"][0];
            Assert.Equal(50, (double)pno["row_list"][0]["row_importo"]);
            Assert.Equal(80, (double)pno["row_list"][1]["row_importo"]);
            // cons - resa is negative: the row goes to the other side.
            Assert.Equal("A", (string)pno["row_list"][2]["row_tipo"]);
            Assert.Equal(30, (double)pno["row_list"][2]["row_importo"]);
            // Dare 50 against Avere 80 + 30 = 110 gives an imbalance of 50 - 110 = -60.
            Assert.Equal(-60, (double)pno["pno_tot_squ"]);

            // Dare 100 against Avere 99.99 leaves an imbalance of 0.01, reported as a positive
            // value.
            var entry = new { row_list = new[] { new { row_tipo = "D", row_importo = 100.0 }, new { row_tipo = "A", row_importo = 99.99 } } };
            (status, body) = await _api.Send(HttpMethod.Put, "api/pnota/squadratura", ApiFixture.Rows(entry));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(0.01, (double)body["Data"][0]["pno_tot_squ"]);
        }

        [Fact]
        public async Task Attachments_crud_round()
        {
            // Attachments hang on an entry, so a fresh entry of 10 is posted first.
            int pno = (int)(await Versamento(10))["pno_codice"];
            var (status, body) = await _api.Get("api/pnotaallegati/blank");
            int next = (int)body["Data"][0]["pat_codice"];
            // Multipart form with one part named "file" whose file name becomes pat_fname; the
            // eight ASCII bytes of "ricevuta" give pat_bytes_size 8.
            var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(System.Text.Encoding.ASCII.GetBytes("ricevuta")), "file", "ricevuta.txt");
            using (var response = await _api.Client.PostAsync("api/pnotaallegati/post/" + pno, form))
            {
                body = JToken.Parse(await response.Content.ReadAsStringAsync());
                Assert.True(response.IsSuccessStatusCode, body.ToString());
            }
            JToken pat = body["Data"][0];
            int code = (int)pat["pat_codice"];
            Assert.Equal(next, code);
            Assert.Equal("ricevuta.txt", (string)pat["pat_fname"]);
            Assert.Equal(8, (int)pat["pat_bytes_size"]);
            // An attachment of an entry that does not exist is refused.
            (status, _) = await _api.Send(HttpMethod.Post, "api/pnotaallegati/post/0");
            Assert.Equal(400, status);

            (status, body) = await _api.Get($"api/pnotaallegati/getbyid/{code}/false");
            // A single-record read returns the bytes as base64, while the list read below returns
            // an empty pat_data.
            Assert.Equal("ricevuta", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)body["Data"][0]["pat_data"])));
            (status, body) = await _api.Get("api/pnotaallegati/get/" + pno);
            Assert.Equal(1, (int)body["RecordsTotal"]);
            Assert.Equal("", (string)body["Data"][0]["pat_data"]);

            // Without new bytes the update keeps the file; new bytes come as base64 text.
            pat["pat_desc"] = "scontrino";
            (status, body) = await _api.Send(HttpMethod.Put, $"api/pnotaallegati/put/{code}/true", ApiFixture.Rows(pat));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(8, (int)body["Data"][0]["pat_bytes_size"]);
            // Five bytes of "nuova", sent as base64 text in a patch that carries no description,
            // so the description set by the put remains.
            string once = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("nuova"));
            (status, body) = await _api.Send(Patch, $"api/pnotaallegati/patch/{code}/false", ApiFixture.Rows(new { pat_data = once }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("scontrino", (string)body["Data"][0]["pat_desc"]);
            Assert.Equal(5, (int)body["Data"][0]["pat_bytes_size"]);
            // A record sent back as the get endpoint gives it keeps its bytes.
            (status, body) = await _api.Get($"api/pnotaallegati/getbyid/{code}/false");
            (status, body) = await _api.Send(HttpMethod.Put, $"api/pnotaallegati/put/{code}/false", ApiFixture.Rows(body["Data"][0]));
            Assert.True(status == 200, body?.ToString());
            // The record read back and put unchanged keeps the same base64 content.
            Assert.Equal(once, (string)body["Data"][0]["pat_data"]);

            (status, _) = await _api.Send(HttpMethod.Delete, "api/pnotaallegati/delete/" + code);
            Assert.Equal(204, status);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/pnotaallegati/delete/" + code);
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Post_with_recalc_proposes_the_instalments_of_the_payment_terms()
        {
            var l = await ContabTests.GetLedger(_api);
            // Inserts a supplier and payment terms under code 9301 directly in SQL: two
            // instalments, the first 30 days after the invoice date, then every 30 days.
            _api.Sql("INSERT INTO admin.fornito1 (for_codice, for_desc) VALUES (9301, 'FORNITORE RATE')");
            _api.Sql(@"INSERT INTO admin.pagament (pag_codice, pag_desc, pag_tipo_pag, pag_rate, pag_inizio, pag_periodicita, pag_tipo_scadenza)
                VALUES (9301, '30-60 DF', 2, 2, 30, 30, 'DATA FATTURA')");
            // A fixed 10 March of this year makes the expected due dates easy to compute: doc + 30
            // and doc + 60.
            var doc = new DateTime(DateTime.Today.Year, 3, 10);
            // The post/true route answers with the computed totals and the proposed instalments in
            // sca_data.
            JToken pno = await ContabTests.Post(_api, "api/pnota/post/true", new
            {
                pno_cau = l.CauPag, pno_sez = l.Sez, pno_des_cau = "fattura acquisto", pno_data = doc, pno_data_doc = doc,
                pno_cli_for = 9301, pno_pag = 9301, pno_impo_0 = 100.0,
                row_list = new[] { Row(0, l.MasFor, 1, 9301, "D", 100), Row(1, l.MasCassa, 1, 1, "A", 100) },
            });
            Assert.Equal(100, (double)pno["pno_dare"]);
            Assert.Equal(0, (double)pno["pno_tot_squ"]);
            JToken sca = pno["sca_data"];
            Assert.Equal("PAGAMENTO FATTURA ACQUISTO MERCI", (string)sca["sca_desc"]);
            Assert.Equal(100, (double)sca["sca_totale"]);
            // Two instalments of 50, the first pag_inizio days after the document date.
            Assert.Equal(2, ((JArray)sca["sca_list"]).Count);
            Assert.Equal(doc.AddDays(30), (DateTime)sca["sca_list"][0]["sca_data"]);
            Assert.Equal(doc.AddDays(60), (DateTime)sca["sca_list"][1]["sca_data"]);
            // The total of 100 split over two instalments gives 50 each.
            Assert.Equal(50, (double)sca["sca_list"][0]["sca_importo"]);
            Assert.Equal(50, (double)sca["sca_list"][1]["sca_importo"]);
            // A supplier entry without its payment terms is refused.
            var (status, _) = await _api.Send(HttpMethod.Post, "api/pnota/post", ApiFixture.Rows(new
            {
                pno_cau = l.CauPag, pno_sez = l.Sez, pno_des_cau = "fattura acquisto", pno_data = doc, pno_cli_for = 9301,
                row_list = new[] { Row(0, l.MasFor, 1, 9301, "D", 100), Row(1, l.MasCassa, 1, 1, "A", 100) },
            }));
            // The same entry without pno_pag makes the service fail with 500.
            Assert.Equal(500, status);
        }
    }
}
