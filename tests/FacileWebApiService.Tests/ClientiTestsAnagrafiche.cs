/*
 * Drives the supplier, delivery-destination and search endpoints over HTTP through ApiFixture,
 * with one test class per area. Each test creates its rows through the API, and uses direct SQL
 * only to seed or clean helper tables the API does not expose, such as the rows that block a
 * delete. Shared numbering options are changed only inside try/finally and put back to zero
 * afterwards. The sync tests read a page from getforsync, delete the row with SQL, and post the
 * page back to check that it is recreated.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using FacileWebApiService.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// Shares the "api" collection with the other test classes, so xUnit runs them one after
    /// another.
    /// </summary>
    [Collection("api")]
    public class ClientiFornitoriTests
    {
        private readonly ApiFixture _api;
        public ClientiFornitoriTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Posts one supplier and returns the saved row. It asserts 200 first, so callers can read
        /// for_codice directly, and a failure shows the error body.
        /// </summary>
        private async Task<JToken> Insert(object row)
        {
            var (status, body) = await _api.Send(HttpMethod.Post, "api/fornitori/post", ApiFixture.Rows(row));
            Assert.True(status == 200, body?.ToString());
            return body["Data"][0];
        }

        [Fact]
        public async Task Crud_round()
        {
            var (status, body) = await _api.Get("api/fornitori/blank");
            Assert.Equal(200, status);
            int blank = (int)body["Data"][0]["for_codice"];
            JToken row = await Insert(new { for_rag_soc1 = "verdi spa", for_rag_soc2 = "sede", for_citta = "Napoli" });
            int code = (int)row["for_codice"];
            // With no inserts in between, the new supplier takes the code that blank previewed.
            Assert.Equal(blank, code);
            // Names are stored upper-cased.
            Assert.Equal("VERDI SPA", (string)row["for_rag_soc1"]);

            (status, body) = await _api.Get("api/fornitori/get/" + code);
            Assert.Equal("VERDI SPA", (string)body["Data"][0]["for_rag_soc1"]);
            (status, body) = await _api.Get("api/fornitori/getjoinedbyid/" + code);
            Assert.Equal(code, (int)body["Data"][0]["for_codice"]);
            (status, body) = await _api.Get("api/fornitori/get?search=verdi&inlinecount=true&top=1&orderby=for_desc DESC");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get("api/fornitori/getjoined?filter=for_codice = " + code);
            Assert.Equal(code, (int)body["Data"][0]["for_codice"]);

            // row is the one the insert returned; one PUT succeeds, and the same row sent again
            // fails with ModifiedErr because the stored row changed after it was read.
            row["for_cap"] = "80100";
            (status, body) = await _api.Send(HttpMethod.Put, "api/fornitori/put/" + code, ApiFixture.Rows(row));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("80100", (string)body["Data"][0]["for_cap"]);
            (status, body) = await _api.Send(HttpMethod.Put, "api/fornitori/put/" + code, ApiFixture.Rows(row));
            Assert.Equal(500, status);
            Assert.Equal(RsaException.ModifiedErr, (int)body["error"]);
            (status, body) = await _api.Send(new HttpMethod("PATCH"), "api/fornitori/patch/" + code, ApiFixture.Rows(new { for_prov = "NA" }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("NA", (string)body["Data"][0]["for_prov"]);
            Assert.Equal("80100", (string)body["Data"][0]["for_cap"]);

            (status, body) = await _api.Send(HttpMethod.Delete, "api/fornitori/delete/" + code);
            // Delete answers 204; reading or deleting the same code again finds nothing.
            Assert.True(status == 204, body?.ToString());
            (status, body) = await _api.Get("api/fornitori/get/" + code);
            Assert.Equal(0, (int)body["RecordsTotal"]);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/fornitori/delete/" + code);
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Codes_are_taken_inside_the_company_numbering_range()
        {
            var impo = DbUtils.GetImpoOptions();
            // The company range makes blank and the first insert both take 70000, the range start.
            impo.dit_for_start = 70000;
            impo.dit_for_stop = 80000;
            try
            {
                var (_, body) = await _api.Get("api/fornitori/blank");
                Assert.Equal(70000, (int)body["Data"][0]["for_codice"]);
                Assert.Equal(70000, (int)(await Insert(new { for_rag_soc1 = "primo" }))["for_codice"]);
            }
            finally
            {
                // Reset to 0 in finally, so later tests do not inherit the range.
                impo.dit_for_start = 0;
                impo.dit_for_stop = 0;
            }
        }

        [Fact]
        public async Task Refusals()
        {
            // An empty name is refused with 400.
            var (status, _) = await _api.Send(HttpMethod.Post, "api/fornitori/post", ApiFixture.Rows(new { for_rag_soc1 = "" }));
            Assert.Equal(400, status);
            JToken row = await Insert(new { for_rag_soc1 = "con fattura" });
            int code = (int)row["for_codice"];
            (status, _) = await _api.Send(HttpMethod.Put, "api/fornitori/put/" + (code + 1), ApiFixture.Rows(row));
            Assert.Equal(400, status);
            (status, _) = await _api.Send(new HttpMethod("PATCH"), "api/fornitori/patch/999999", ApiFixture.Rows(new { for_prov = "NA" }));
            Assert.Equal(404, status);
            // A pending purchase promotion of the supplier keeps it.
            _api.Sql("INSERT INTO admin.prmacqhe (pah_forn) VALUES (" + code + ")");
            var (status2, body) = await _api.Send(HttpMethod.Delete, "api/fornitori/delete/" + code);
            // The blocking row is removed before the asserts, so it goes even if they fail. Here
            // the refusal comes back as 500, while the destination case below answers 403.
            _api.Sql("DELETE FROM admin.prmacqhe WHERE pah_forn = " + code);
            Assert.Equal(500, status2);
            Assert.Equal(RsaException.CancelErr, (int)body["error"]);
        }

        [Fact]
        public async Task Delete_removes_the_suppliers_own_note()
        {
            int code = (int)(await Insert(new { for_rag_soc1 = "con nota" }))["for_codice"];
            // The 900000 offset keeps the note number apart from the supplier code, e.g. supplier
            // 123 gets note 900123.
            int note = 900000 + code;
            // The supplier's note is the one its for_txt names; another note has the supplier's code.
            _api.Sql($"INSERT INTO admin.textnote (txt_codice) VALUES ({note}), ({code})");
            _api.Sql($"UPDATE admin.fornito1 SET for_txt = {note} WHERE for_codice = {code}");
            var (status, body) = await _api.Send(HttpMethod.Delete, "api/fornitori/delete/" + code);
            // Counts are read before the cleanup and asserted after it. Own at 0 and other at 1
            // show that the delete follows for_txt, not the supplier code.
            long own = Scalar($"SELECT COUNT(*) FROM admin.textnote WHERE txt_codice = {note}");
            long other = Scalar($"SELECT COUNT(*) FROM admin.textnote WHERE txt_codice = {code}");
            _api.Sql($"DELETE FROM admin.textnote WHERE txt_codice IN ({note}, {code})");
            Assert.True(status == 204, body?.ToString());
            Assert.Equal(0L, own);
            Assert.Equal(1L, other);
        }

        /// <summary>
        /// Opens its own ODBC connection for each call and returns the first column of the first
        /// row; Convert.ToInt64 accepts whatever numeric type the driver gives for COUNT(*).
        /// </summary>
        private static long Scalar(string sql)
        {
            using (var conn = new System.Data.Odbc.OdbcConnection(DbUtils.GetConnectionString()))
            {
                conn.Open();
                return Convert.ToInt64(new System.Data.Odbc.OdbcCommand(sql, conn).ExecuteScalar());
            }
        }

        [Fact]
        public async Task Getforsync_rows_round_trip_through_postfromsync()
        {
            int code = (int)(await Insert(new { for_rag_soc1 = "sincro" }))["for_codice"];
            // The page is read while the new supplier exists, and its row is then deleted with
            // SQL, so postfromsync must recreate it; the test requires ex to be null on every
            // result row.
            var (_, page) = await _api.Get("api/fornitori/getforsync/1000/0");
            _api.Sql("DELETE FROM admin.fornito1 WHERE for_codice = " + code);
            var (status, body) = await _api.Send(HttpMethod.Post, "api/fornitori/postfromsync", page);
            Assert.True(status == 200, body?.ToString());
            Assert.All(body["Data"], r => Assert.Equal(JTokenType.Null, r["ex"].Type));
            (_, body) = await _api.Get("api/fornitori/get/" + code);
            Assert.Equal("SINCRO", (string)body["Data"][0]["for_rag_soc1"]);
        }
    }

    [Collection("api")]
    public class ClientiDestinazioniTests
    {
        private readonly ApiFixture _api;
        public ClientiDestinazioniTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Creates a customer to own destinations and returns its code; the response status is not
        /// checked.
        /// </summary>
        private async Task<int> Customer()
        {
            var (_, body) = await _api.Send(HttpMethod.Post, "api/clienti/post", ApiFixture.Rows(new { cli_rag_soc1 = "con destinazioni" }));
            return (int)body["Data"][0]["cli_codice"];
        }

        [Fact]
        public async Task Crud_round()
        {
            int cli = await Customer();
            // blank takes the same 0/customer segments as the list route.
            var (status, body) = await _api.Get("api/destinazioni/blank/0/" + cli);
            Assert.True(status == 200, body?.ToString());
            int blank = (int)body["Data"][0]["dst_codice"];
            (status, body) = await _api.Send(HttpMethod.Post, "api/destinazioni/post", ApiFixture.Rows(new { dst_rel = 0, dst_cli_for = cli, dst_rag_soc1 = "magazzino", dst_citta = "Bari" }));
            Assert.True(status == 200, body?.ToString());
            JToken dst = body["Data"][0];
            int code = (int)dst["dst_codice"];
            Assert.Equal(blank, code);
            // dst_cli_for with dst_rel 0 comes back as dst_cli, and dst_desc is filled from the
            // upper-cased name.
            Assert.Equal(cli, (int)dst["dst_cli"]);
            Assert.Equal("MAGAZZINO", (string)dst["dst_desc"]);

            (status, body) = await _api.Get("api/destinazioni/getbyid/" + code);
            Assert.Equal("BARI", (string)body["Data"][0]["dst_citta"]);
            (status, body) = await _api.Get("api/destinazioni/get/0/" + cli);
            Assert.Equal(1, (int)body["RecordsTotal"]);

            dst = body["Data"][0];
            dst["dst_cap"] = "70100";
            (status, body) = await _api.Send(HttpMethod.Put, "api/destinazioni/put/" + code, ApiFixture.Rows(dst));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Send(new HttpMethod("PATCH"), "api/destinazioni/patch/" + code, ApiFixture.Rows(new { dst_prov = "ba" }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("BA", (string)body["Data"][0]["dst_prov"]);
            Assert.Equal("70100", (string)body["Data"][0]["dst_cap"]);

            (status, body) = await _api.Send(HttpMethod.Delete, "api/destinazioni/delete/" + code);
            Assert.True(status == 204, body?.ToString());
            (status, body) = await _api.Get("api/destinazioni/getbyid/" + code);
            Assert.Equal(0, (int)body["RecordsTotal"]);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/destinazioni/delete/" + code);
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Refusals()
        {
            // An unknown customer gives 500 with ClientiErr, and a name of only a space gives 400.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/destinazioni/post", ApiFixture.Rows(new { dst_rel = 0, dst_cli_for = 999999, dst_rag_soc1 = "orfana" }));
            Assert.Equal(500, status);
            Assert.Equal(RsaException.ClientiErr, (int)body["error"]);
            (status, _) = await _api.Send(HttpMethod.Post, "api/destinazioni/post", ApiFixture.Rows(new { dst_rel = 0, dst_cli_for = await Customer(), dst_rag_soc1 = " " }));
            Assert.Equal(400, status);
            // A destination a stall list (banchi1) points at is kept.
            int cli = await Customer();
            (status, body) = await _api.Send(HttpMethod.Post, "api/destinazioni/post", ApiFixture.Rows(new { dst_rel = 0, dst_cli_for = cli, dst_rag_soc1 = "banco" }));
            int code = (int)body["Data"][0]["dst_codice"];
            _api.Sql("INSERT INTO admin.banchi1 (bci_dst) VALUES (" + code + ")");
            (status, body) = await _api.Send(HttpMethod.Delete, "api/destinazioni/delete/" + code);
            _api.Sql("DELETE FROM admin.banchi1 WHERE bci_dst = " + code);
            // The banchi1 row is removed before the asserts; this refusal answers 403 with
            // CancelErr.
            Assert.Equal(403, status);
            Assert.Equal(RsaException.CancelErr, (int)body["error"]);
        }

        [Fact]
        public async Task Getforsync_rows_round_trip_through_postfromsync()
        {
            int cli = await Customer();
            var (_, body) = await _api.Send(HttpMethod.Post, "api/destinazioni/post", ApiFixture.Rows(new { dst_rel = 0, dst_cli_for = cli, dst_rag_soc1 = "sincro" }));
            int code = (int)body["Data"][0]["dst_codice"];
            // Same sync round trip as for suppliers: the page is read, the row is deleted with
            // SQL, and posting the page back restores it.
            var (_, page) = await _api.Get("api/destinazioni/getforsync/1000/0");
            _api.Sql("DELETE FROM admin.destina1 WHERE dst_codice = " + code);
            var (status, res) = await _api.Send(HttpMethod.Post, "api/destinazioni/postfromsync", page);
            Assert.True(status == 200, res?.ToString());
            Assert.All(res["Data"], r => Assert.Equal(JTokenType.Null, r["ex"].Type));
            (_, body) = await _api.Get("api/destinazioni/getbyid/" + code);
            Assert.Equal("SINCRO", (string)body["Data"][0]["dst_rag_soc1"]);
        }
    }

    [Collection("api")]
    public class ClientiCercaTests
    {
        private readonly ApiFixture _api;
        public ClientiCercaTests(ApiFixture api) { _api = api; }

        [Fact]
        public async Task Contacts_by_number_and_by_mail()
        {
            var (_, body) = await _api.Send(HttpMethod.Post, "api/clienti/post", ApiFixture.Rows(new { cli_rag_soc1 = "BIANCHI", cli_rag_soc2 = "LUCIA", cli_cel = "+39 3471112223", cli_email = "lucia@bianchi.example" }));
            int code = (int)body["Data"][0]["cli_codice"];
            // The number is searched without its +39 prefix and still finds the customer's mobile.
            // rag_soc1 and rag_soc2 come back title-cased as lastname and firstname, and
            // customvalue pads the code to six digits, e.g. 42 gives CLI-000042.
            var (status, res) = await _api.Get("api/contacts/searchbynum/3471112223");
            Assert.True(status == 200, res?.ToString());
            Assert.Equal("Bianchi", (string)res["contact"]["lastname"]);
            Assert.Equal("Lucia", (string)res["contact"]["firstname"]);
            Assert.Equal(string.Format("CLI-{0:000000}", code), (string)res["contact"]["customvalue"]);
            (status, res) = await _api.Get("api/contacts/searchbymail/lucia@bianchi.example");
            Assert.True(status == 200, res?.ToString());
            // By mail the lastname comes back upper-cased as stored, unlike the number search.
            Assert.Equal("BIANCHI", (string)res["contact"]["lastname"]);
            (status, res) = await _api.Get("api/contacts/searchbynum/000999888777");
            // No match gives a null contact rather than an error status.
            Assert.Equal(JTokenType.Null, res["contact"].Type);
            (status, _) = await _api.Get("api/contacts/searchbynum/%20");
            // %20 is a single space, and a blank number is refused with 400.
            Assert.Equal(400, status);
        }

        [Fact]
        public async Task Cerca_finds_customers_and_suppliers_across_tables()
        {
            await _api.Send(HttpMethod.Post, "api/clienti/post", ApiFixture.Rows(new { cli_rag_soc1 = "zanzibar clienti", cli_citta = "Roma", cli_tessera = "Z-1" }));
            await _api.Send(HttpMethod.Post, "api/fornitori/post", ApiFixture.Rows(new { for_rag_soc1 = "zanzibar fornitori" }));
            var (status, body) = await _api.Get("api/cerca/1/zanzibar");
            Assert.True(status == 200, body?.ToString());
            // Both rows contain zanzibar. Results come customer first, then supplier, labelled by
            // tbl_name, and the customer's card number appears in tessera.
            Assert.Equal(2, (int)body["RecordsTotal"]);
            Assert.Equal("Cliente", (string)body["Data"][0]["tbl_name"]);
            Assert.Equal("Z-1", (string)body["Data"][0]["tessera"]);
            Assert.Equal("Fornitore", (string)body["Data"][1]["tbl_name"]);
            (status, body) = await _api.Get("api/cerca/1/zanzibar/1");
            // The extra /1 segment cuts the result to one record.
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (status, _) = await _api.Get("api/cerca/1/%20");
            // A blank search text is refused with 400.
            Assert.Equal(400, status);
        }
    }
}
