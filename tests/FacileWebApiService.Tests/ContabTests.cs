/*
 * Drives the accounting endpoints of the running service through the shared ApiFixture. Each test
 * posts rows, reads them back, then puts, patches and deletes them, and checks status codes and
 * the uppercased text the service returns. The static Post helper sends one row and returns the
 * row as stored, so tests read generated codes from its answer. GetLedger builds a small chart of
 * accounts once, caches it in a static field and writes its codes into the company row. It is
 * internal, so other test classes can call it. The getforsync theory empties each table in SQL and
 * rebuilds it from the page it has just read.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// Chart of accounts (mastri, conti, sottoconti), causals and sections.
    /// </summary>
    [Collection("api")]
    public class ContabTests
    {
        private readonly ApiFixture _api;
        public ContabTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// One instance built from the verb's name and reused for every PATCH request in this
        /// class.
        /// </summary>
        internal static readonly HttpMethod Patch = new HttpMethod("PATCH");

        /// <summary>
        /// Posts one row wrapped by ApiFixture.Rows. Unless the status is 200, it fails the test
        /// with the url and the response body in the message. It returns the first element of the
        /// answer's Data array, which is the stored row carrying the codes the service assigned,
        /// such as mas_codice.
        /// </summary>
        internal static async Task<JToken> Post(ApiFixture api, string url, object row)
        {
            var (status, body) = await api.Send(HttpMethod.Post, url, ApiFixture.Rows(row));
            Assert.True(status == 200, url + " " + body);
            return body["Data"][0];
        }

        /// <summary>
        /// The chart of accounts the journal needs, made once through the API: groups of customers,
        /// suppliers and cash (account 1, sub-accounts 1 cash and 2 bank), a general causal (cash
        /// to bank), a collection causal (cash to customer) and a payment causal (supplier to
        /// cash), named in the company row.
        /// </summary>
        internal class Ledger
        {
            /// <summary>
            /// Each field holds a code the service returned on insert. Every group here is new, so
            /// its first account gets code 1, and the causals and the company row use that 1
            /// directly instead of a stored field.
            /// </summary>
            public int Sez, MasCli, MasFor, MasCassa, CauGen, CauInc, CauPag;
        }

        /// <summary>
        /// Null until a GetLedger call completes. After that, every caller gets the same object and
        /// nothing is posted again.
        /// </summary>
        private static Ledger _ledger;

        /// <summary>
        /// The order matters. Groups come first because accounts name their group code, then
        /// accounts, then sub-accounts, and the causals last because they point at all three. The
        /// two cash sub-accounts get codes 1 and 2 in the order they are posted.
        /// </summary>
        internal static async Task<Ledger> GetLedger(ApiFixture api)
        {
            if (_ledger != null)
                return _ledger;
            var l = new Ledger();
            // Each (int) cast reads the generated code out of the stored row that Post returns.
            l.Sez = (int)(await Post(api, "api/sezioni/post", new { sez_desc = "contabilita" }))["sez_codice"];
            l.MasCli = (int)(await Post(api, "api/mastri/post", new { mas_desc = "clienti" }))["mas_codice"];
            l.MasFor = (int)(await Post(api, "api/mastri/post", new { mas_desc = "fornitori" }))["mas_codice"];
            l.MasCassa = (int)(await Post(api, "api/mastri/post", new { mas_desc = "cassa e banche" }))["mas_codice"];
            await Post(api, "api/conti/post", new { con_mas = l.MasCli, con_desc = "clienti italia" });
            await Post(api, "api/conti/post", new { con_mas = l.MasFor, con_desc = "fornitori italia" });
            await Post(api, "api/conti/post", new { con_mas = l.MasCassa, con_desc = "liquidita" });
            await Post(api, "api/sottoconti/post", new { sot_mas = l.MasCassa, sot_con = 1, sot_desc1 = "cassa contanti" });
            await Post(api, "api/sottoconti/post", new { sot_mas = l.MasCassa, sot_con = 1, sot_desc1 = "banca" });
            l.CauGen = (int)(await Post(api, "api/caucont/post", new
            {
                cac_desc = "versamento", cac_reg = 1, cac_cli_for = 2,
                cac_mas_00 = l.MasCassa, cac_con_00 = 1, cac_sot_00 = 2, cac_tipo_00 = 0,
                cac_mas_01 = l.MasCassa, cac_con_01 = 1, cac_sot_01 = 1, cac_tipo_01 = 1,
            }))["cac_codice"];
            l.CauInc = (int)(await Post(api, "api/caucont/post", new
            {
                cac_desc = "incasso", cac_reg = 1, cac_cli_for = 0,
                cac_mas_00 = l.MasCassa, cac_con_00 = 1, cac_sot_00 = 1, cac_tipo_00 = 0,
                cac_mas_01 = l.MasCli, cac_con_01 = 1, cac_tipo_01 = 1,
            }))["cac_codice"];
            l.CauPag = (int)(await Post(api, "api/caucont/post", new
            {
                cac_desc = "pagamento", cac_reg = 1, cac_cli_for = 1,
                cac_mas_00 = l.MasFor, cac_con_00 = 1, cac_tipo_00 = 0,
                cac_mas_01 = l.MasCassa, cac_con_01 = 1, cac_sot_01 = 1, cac_tipo_01 = 1,
            }))["cac_codice"];
            // The UPDATE has no WHERE, so it applies to every row of admin.ditte. dit_con_inc and
            // dit_con_effetti both take the collection causal.
            api.Sql($@"UPDATE admin.ditte SET dit_mas_cli = {l.MasCli}, dit_mas_for = {l.MasFor}, dit_mas_ban = {l.MasCassa},
                dit_con_ban = 1, dit_con_inc = {l.CauInc}, dit_con_effetti = {l.CauInc}, dit_con_pagam = {l.CauPag}");
            // The same codes are also set on the options object returned by
            // DbUtils.GetImpoOptions, so code in this process that reads those fields sees them
            // too, not only the table.
            var dit = Helpers.DbUtils.GetImpoOptions();
            dit.dit_mas_cli = l.MasCli; dit.dit_mas_for = l.MasFor; dit.dit_mas_ban = l.MasCassa; dit.dit_con_ban = 1;
            dit.dit_con_inc = dit.dit_con_effetti = l.CauInc; dit.dit_con_pagam = l.CauPag;
            // The ledger is cached only at the very end. If a Post fails, an exception leaves
            // _ledger null and the next call rebuilds from the start, although the rows already
            // posted stay in the database.
            return _ledger = l;
        }

        [Fact]
        public async Task Mastri_crud_round()
        {
            // The blank row carries the code the next insert will take, and the post must use
            // exactly that code.
            var (status, body) = await _api.Get("api/mastri/blank");
            int next = (int)body["Data"][0]["mas_codice"];
            JToken mas = await Post(_api, "api/mastri/post", new { mas_desc = "attivita" });
            int code = (int)mas["mas_codice"];
            Assert.Equal(next, code);
            // Descriptions come back uppercased: "attivita" is stored as "ATTIVITA".
            Assert.Equal("ATTIVITA", (string)mas["mas_desc"]);

            (status, body) = await _api.Get("api/mastri/get?search=ATTIVITA&inlinecount=true");
            // The search uses the uppercased text and must match only this group.
            Assert.True(1 == (int)body["RecordsTotal"], body.ToString());

            // The JToken returned by Post is edited in place, so the PUT body is the full stored
            // row with one field changed.
            mas["mas_desc"] = "attivo";
            (status, body) = await _api.Send(HttpMethod.Put, "api/mastri/put/" + code, ApiFixture.Rows(mas));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("ATTIVO", (string)body["Data"][0]["mas_desc"]);
            (status, body) = await _api.Send(HttpMethod.Put, "api/mastri/put/" + code, ApiFixture.Rows(mas));
            Assert.Equal(500, status);

            (status, body) = await _api.Send(Patch, "api/mastri/patch/" + code, ApiFixture.Rows(new { mas_esenteiva = 1 }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["Data"][0]["mas_esenteiva"]);

            (status, _) = await _api.Send(HttpMethod.Delete, "api/mastri/delete/" + code);
            Assert.Equal(204, status);
            (status, body) = await _api.Get("api/mastri/get/" + code);
            Assert.Equal(0, (int)body["RecordsTotal"]);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/mastri/delete/" + code);
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Conti_and_sottoconti_crud_round()
        {
            // A fresh group, so its accounts start at code 1, as the blank row shows.
            int mas = (int)(await Post(_api, "api/mastri/post", new { mas_desc = "passivita" }))["mas_codice"];
            var (status, body) = await _api.Get("api/conti/blank/" + mas);
            Assert.Equal(1, (int)body["Data"][0]["con_codice"]);
            JToken con = await Post(_api, "api/conti/post", new { con_mas = mas, con_desc = "debiti" });
            int code = (int)con["con_codice"];
            // The inserted account comes back joined with its group, so it carries mas_desc.
            Assert.Equal("PASSIVITA", (string)con["mas_desc"]);

            (status, body) = await _api.Get("api/sottoconti/blank/" + mas + "/" + code);
            Assert.Equal(1, (int)body["Data"][0]["sot_codice"]);
            JToken sot = await Post(_api, "api/sottoconti/post", new { sot_mas = mas, sot_con = code, sot_desc1 = "fornitori vari" });
            int sc = (int)sot["sot_codice"];
            (status, body) = await _api.Get($"api/sottoconti/getjoined/{mas}/{code}/{sc}");
            Assert.Equal("DEBITI", (string)body["Data"][0]["con_desc"]);
            (status, body) = await _api.Get("api/sottoconti/get?search=FORNITORI&inlinecount=true");
            Assert.True(1 == (int)body["RecordsTotal"], body.ToString());

            // An account with sub-accounts, a group with accounts can't be deleted.
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/conti/delete/{mas}/{code}");
            Assert.Equal(403, status);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/mastri/delete/" + mas);
            Assert.Equal(403, status);

            // The PUT sends the row as read by get, with only sot_desc1 changed.
            sot = (await _api.Get($"api/sottoconti/get/{mas}/{code}/{sc}")).Body["Data"][0];
            sot["sot_desc1"] = "fornitori";
            (status, body) = await _api.Send(HttpMethod.Put, $"api/sottoconti/put/{mas}/{code}/{sc}", ApiFixture.Rows(sot));
            Assert.True(status == 200, body?.ToString());
            // A reclassification code that does not exist is refused.
            (status, body) = await _api.Send(Patch, $"api/sottoconti/patch/{mas}/{code}/{sc}", ApiFixture.Rows(new { sot_cod1 = "x1" }));
            Assert.Equal(500, status);
            Assert.StartsWith("Riclassificazione inesistente", (string)body["message"]);
            (status, body) = await _api.Send(Patch, $"api/sottoconti/patch/{mas}/{code}/{sc}", ApiFixture.Rows(new { sot_tipo = "A" }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("FORNITORI", (string)body["Data"][0]["sot_desc1"]);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/sottoconti/delete/{mas}/{code}/{sc}");
            Assert.Equal(204, status);

            // The account is read again after its only sub-account is gone. This fresh copy is the
            // body of the PUT and of the stale resend that follows.
            con = (await _api.Get($"api/conti/get/{mas}/{code}")).Body["Data"][0];
            con["con_desc"] = "debiti vari";
            (status, body) = await _api.Send(HttpMethod.Put, $"api/conti/put/{mas}/{code}", ApiFixture.Rows(con));
            Assert.True(status == 200, body?.ToString());
            // The copy read before that update is stale now.
            (status, body) = await _api.Send(HttpMethod.Put, $"api/conti/put/{mas}/{code}", ApiFixture.Rows(con));
            Assert.Equal(500, status);
            (status, body) = await _api.Send(Patch, $"api/conti/patch/{mas}/{code}", ApiFixture.Rows(new { con_saldo_piu_0 = 5.5 }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("DEBITI VARI", (string)body["Data"][0]["con_desc"]);
            (status, body) = await _api.Get("api/conti/getjoined/" + mas);
            Assert.True(1 == (int)body["RecordsTotal"], body.ToString());
            (status, body) = await _api.Get("api/conti/getjoined?search=DEBITI VARI&inlinecount=true&filter=con_mas = " + mas);
            Assert.True(1 == (int)body["RecordsTotal"], body.ToString());
            Assert.Equal("PASSIVITA", (string)body["Data"][0]["mas_desc"]);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/conti/delete/{mas}/{code}");
            Assert.Equal(204, status);
            (status, _) = await _api.Get($"api/conti/get/{mas}/{code}");
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Caucont_and_sezioni_crud_round()
        {
            // The blank rows give the next codes for the section and for the causal before
            // anything is posted.
            var (status, body) = await _api.Get("api/sezioni/blank");
            int next = (int)body["Data"][0]["sez_codice"];
            JToken sez = await Post(_api, "api/sezioni/post", new { sez_desc = "negozio" });
            int sc = (int)sez["sez_codice"];
            Assert.Equal(next, sc);
            (status, body) = await _api.Get("api/caucont/blank");
            // The causal points at the new section through cac_sez. That link is why the section
            // delete below answers 403.
            JToken cau = await Post(_api, "api/caucont/post", new { cac_desc = "fattura vendita", cac_sez = sc, cac_reg = 1 });
            int code = (int)cau["cac_codice"];
            // The causal takes the code the blank row showed before the post.
            Assert.Equal((int)body["Data"][0]["cac_codice"], code);
            Assert.Equal("FATTURA VENDITA", (string)cau["cac_desc"]);

            // A causal naming a section that does not exist is refused.
            (status, body) = await _api.Send(HttpMethod.Post, "api/caucont/post", ApiFixture.Rows(new { cac_desc = "x", cac_sez = 999 }));
            Assert.Equal(500, status);
            // The section in use by the causal can't be deleted.
            (status, _) = await _api.Send(HttpMethod.Delete, "api/sezioni/delete/" + sc);
            Assert.Equal(403, status);

            (status, body) = await _api.Get("api/caucont/get?search=FATTURA VENDITA&inlinecount=true");
            Assert.True(1 == (int)body["RecordsTotal"], body.ToString());
            (status, body) = await _api.Get("api/sezioni/get?search=NEGO&inlinecount=true");
            Assert.True(1 == (int)body["RecordsTotal"], body.ToString());
            (status, body) = await _api.Get("api/caucont/getjoined/" + code);
            Assert.True(status == 200, body?.ToString());

            // PUT with the row Post returned, with the description changed.
            cau["cac_desc"] = "fattura";
            (status, body) = await _api.Send(HttpMethod.Put, "api/caucont/put/" + code, ApiFixture.Rows(cau));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Send(Patch, "api/caucont/patch/" + code, ApiFixture.Rows(new { cac_iva = 1 }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("FATTURA", (string)body["Data"][0]["cac_desc"]);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/caucont/delete/" + code);
            Assert.Equal(204, status);
            (status, _) = await _api.Get("api/caucont/get/" + code);
            Assert.Equal(404, status);

            sez["sez_desc"] = "sede";
            (status, body) = await _api.Send(HttpMethod.Put, "api/sezioni/put/" + sc, ApiFixture.Rows(sez));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Send(Patch, "api/sezioni/patch/" + sc, ApiFixture.Rows(new { sez_esc_liq_iva = true }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("SEDE", (string)body["Data"][0]["sez_desc"]);
            Assert.True((bool)body["Data"][0]["sez_esc_liq_iva"]);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/sezioni/delete/" + sc);
            Assert.Equal(204, status);
            (status, body) = await _api.Get("api/sezioni/get/" + sc);
            Assert.Equal(0, (int)body["RecordsTotal"]);
        }

        /// <summary>
        /// Each case names the controller, the table behind it (sotcon and caucont1 differ from the
        /// controller name) and the key column whose rows above 0 the DELETE removes.
        /// </summary>
        [Theory]
        [InlineData("mastri", "mastri", "mas_codice")]
        [InlineData("conti", "conti", "con_mas")]
        [InlineData("sottoconti", "sotcon", "sot_mas")]
        [InlineData("caucont", "caucont1", "cac_codice")]
        [InlineData("sezioni", "sezioni", "sez_codice")]
        public async Task Getforsync_rows_round_trip_through_postfromsync(string controller, string table, string key)
        {
            // One row is posted to every table in each case, so whichever controller is under
            // test, its page has at least one row.
            int mas = (int)(await Post(_api, "api/mastri/post", new { mas_desc = "sync " + controller }))["mas_codice"];
            int con = (int)(await Post(_api, "api/conti/post", new { con_mas = mas, con_desc = "sync" }))["con_codice"];
            await Post(_api, "api/sottoconti/post", new { sot_mas = mas, sot_con = con, sot_desc1 = "sync" });
            await Post(_api, "api/caucont/post", new { cac_desc = "sync" });
            await Post(_api, "api/sezioni/post", new { sez_desc = "sync" });
            // Reads a page of rows with 1000 and 0 in the path and keeps its RecordsTotal to
            // compare after the rows are written back.
            var (_, page) = await _api.Get($"api/{controller}/getforsync/1000/0");
            int total = (int)page["RecordsTotal"];
            Assert.True(total > 0);
            // Empties the table in SQL, so the first postfromsync has to insert every row of the
            // page.
            _api.Sql($"DELETE FROM admin.{table} WHERE {key} > 0");
            // The page is posted back exactly as it came, RecordsTotal and Data together.
            var (status, body) = await _api.Send(HttpMethod.Post, $"api/{controller}/postfromsync", page);
            Assert.True(status == 200, body?.ToString());
            // Every answer row carries ex, and ex must be null for every row.
            Assert.All(body["Data"], r => Assert.True(r["ex"].Type == JTokenType.Null, r.ToString()));
            // A second copy of the same rows updates them in place.
            (status, body) = await _api.Send(HttpMethod.Post, $"api/{controller}/postfromsync", page);
            Assert.All(body["Data"], r => Assert.True(r["ex"].Type == JTokenType.Null, r.ToString()));
            (_, body) = await _api.Get($"api/{controller}/getforsync/1000/0");
            // An insert followed by an update of the same rows leaves the count as before, with
            // nothing doubled.
            Assert.Equal(total, (int)body["RecordsTotal"]);
            // The service manager asks for the rows changed since its last run, in this form.
            string Since(DateTime d) => d.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffzzz");
            (_, body) = await _api.Get($"api/{controller}/getforsync/1000/0/{Since(DateTime.Now.AddDays(-1))}");
            Assert.Equal(total, (int)body["RecordsTotal"]);
            (_, body) = await _api.Get($"api/{controller}/getforsync/1000/0/{Since(DateTime.Now.AddDays(1))}");
            Assert.Equal(0, (int)body["RecordsTotal"]);
        }

        [Fact]
        public async Task Customer_group_takes_two_accounts_and_no_sub_accounts()
        {
            // The shared ledger's customer group already holds account 1.
            var l = await GetLedger(_api);
            (int status, JToken body) = await _api.Send(HttpMethod.Post, "api/conti/post", ApiFixture.Rows(new { con_mas = l.MasCli, con_desc = "clienti estero" }));
            // The second account in the customer group takes code 2.
            Assert.True(status == 200 && (int)body["Data"][0]["con_codice"] == 2, body?.ToString());
            (status, body) = await _api.Send(HttpMethod.Post, "api/conti/post", ApiFixture.Rows(new { con_mas = l.MasCli, con_desc = "altri" }));
            // A third account in the customer group is refused.
            Assert.Equal(500, status);
            (status, body) = await _api.Send(HttpMethod.Post, "api/sottoconti/post", ApiFixture.Rows(new { sot_mas = l.MasCli, sot_con = 1, sot_desc1 = "cliente" }));
            // A sub-account under the customer group is refused, even under the existing account
            // 1.
            Assert.Equal(500, status);
        }
    }
}
