/*
 * Tests the receipt endpoints against a shared database that is seeded once with the registries a
 * receipt refers to. Receipt builds a one-row receipt whose cash, fiscal total and row price are
 * all the same amount. Post sends it wrapped by ApiFixture.Rows, requires 200 and returns the
 * stored receipt; Key turns that into the year/number path used by the get, put and delete calls.
 * Scalar reads the database directly over ODBC to check side effects the API does not return, such
 * as stock movements, customer points, instalments and sync stamps. Tests share data, so counts
 * are compared with live queries rather than fixed totals.
 */
using System;
using System.Data.Odbc;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.SelfHost;
using FacileWebApiService.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// Receipts (api/scontrini): CRUD, numbering, customer points, credit instalments and the jobs the
    /// sync service calls.
    /// </summary>
    [Collection("api")]
    public class ScontriniTests
    {
        private readonly ApiFixture _api;
        /// <summary>
        /// Static because xUnit builds a new instance for every test; the flag makes the seed run
        /// only once per test run.
        /// </summary>
        private static bool _seeded;

        public ScontriniTests(ApiFixture api)
        {
            _api = api;
            if (_seeded)
                return;
            // Registries of other parts that a receipt names: sale cause 7101 (7102 is a purchase
            // cause), section 1, store 7101, an article, customers, payment terms in 3 instalments and
            // the accounting cause of credit sales.
            api.Sql(@"INSERT INTO admin.caumaga1 (cau_codice, cau_desc, cau_relaz_0, cau_relaz_1, cau_relaz_2, cau_tipo_0, cau_tipo_1) VALUES (7101, 'VENDITA BANCO', 1, 0, 0, 0, 1), (7102, 'CARICO BANCO', 0, 1, 0, 1, 0);
                INSERT INTO admin.sezioni (sez_codice, sez_desc) VALUES (1, 'SEZIONE 1') ON CONFLICT DO NOTHING;
                INSERT INTO admin.depositi (dep_codice, dep_desc) VALUES (7101, 'NEGOZIO BANCO');
                INSERT INTO admin.artanag (ana_codice, ana_desc1, ana_iva, ana_gest_lotti, ana_tag) VALUES ('SCO-ART', 'ARTICOLO BANCO', 22, false, 0);
                INSERT INTO admin.pagament (pag_codice, pag_desc, pag_rate, pag_inizio, pag_periodicita, pag_tipo_scadenza, pag_mese1, pag_mese2, pag_mese3, pag_tratta_0, pag_tratta_1, pag_tipo_pag, pag_tipo)
                    VALUES (7101, 'TRE RATE', 3, 30, 30, 'DATA FATTURA', '', '', '', 0, 0, 1, '');
                INSERT INTO admin.clienti1 (cli_codice, cli_desc, cli_bollini_att, cli_bollini_pre, cli_pag) VALUES (7101, 'CLIENTE BANCO', 0, 0, 0), (7102, 'CLIENTE A CREDITO', 0, 0, 7101);
                INSERT INTO admin.caucont1 (cac_codice, cac_desc, cac_reg, cac_cli_for, cac_iva, cac_riv) VALUES (7101, 'VENDITA A CREDITO', 1, 0, 0, 0);
                INSERT INTO admin.tickrest (tck_codice, tck_desc) VALUES (7101, 'BUONO PASTO');
                UPDATE admin.ditte SET dit_con_cre = 7101;");
            // The UPDATE changes the table only; this sets the same credit cause on the options
            // object DbUtils hands out, so code in this process that reads those options sees
            // 7101.
            DbUtils.GetImpoOptions().dit_con_cre = 7101;
            _seeded = true;
        }

        /// <summary>
        /// The amount goes into sco_contanti, into sco_totale_fisc and into the price of one unit
        /// of SCO-ART in store 7101, so the receipt balances; cau defaults to sale cause 7101.
        /// </summary>
        internal static JObject Receipt(float total, string note = "", int cli = 0, int cau = 7101) => JObject.FromObject(new
        {
            sco_data = DateTime.Today,
            sco_cau = cau,
            sco_cli = cli,
            sco_note = note,
            sco_contanti = total,
            sco_totale_fisc = total,
            rows = new[] { new { mov_codice = "SCO-ART", mov_dep = 7101, mov_quantita = 1.0, mov_prezzo = total } },
        });

        /// <summary>
        /// The envelope from ApiFixture.Rows carries exactly one receipt; the result holds
        /// server-assigned fields such as sco_anno, sco_num and sco_registro.
        /// </summary>
        internal async Task<JToken> Post(JObject receipt)
        {
            var (status, body) = await _api.Send(HttpMethod.Post, "api/scontrini/post", ApiFixture.Rows(receipt));
            Assert.True(status == 200, body?.ToString());
            return body["Data"][0];
        }

        /// <summary>
        /// Gives the key path segment; for example, anno 7 and num 12 give "7/12".
        /// </summary>
        private static string Key(JToken sco) => sco["sco_anno"] + "/" + sco["sco_num"];

        private T Scalar<T>(string sql)
        {
            using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
            {
                conn.Open();
                object value = new OdbcCommand(sql, conn).ExecuteScalar();
                // A NULL or empty result becomes default(T); for example, a sync number that was
                // never set reads as 0. ChangeType converts the provider's numeric type to T.
                return value == null || value is DBNull ? default(T) : (T)Convert.ChangeType(value, typeof(T));
            }
        }

        [Fact]
        public async Task Insert_get_list_update_and_delete()
        {
            JToken sco = await Post(Receipt(12.5f, "RICEVUTA UNO", 7101));
            Assert.Equal(DateTime.Today.Year, (int)sco["sco_anno"]);
            Assert.Equal("A", (string)sco["sco_registro"]);
            JToken row = sco["rows"].Single();
            // The movement row is linked back to its receipt by mov_num_car, and the service fills
            // in its note.
            Assert.Equal((int)sco["sco_num"], (int)row["mov_num_car"]);
            Assert.Equal("SCONTRINO FISCALE", (string)row["mov_note"]);

            var (status, body) = await _api.Get("api/scontrini/get/" + Key(sco));
            // Without the trailing "/true", rows come back as null; with it, the rows and the
            // customer description are joined in.
            Assert.Equal(JTokenType.Null, body["Data"][0]["rows"].Type);
            (status, body) = await _api.Get("api/scontrini/get/" + Key(sco) + "/true");
            Assert.Equal("CLIENTE BANCO", (string)body["Data"][0]["cli_desc"]);
            Assert.Single(body["Data"][0]["rows"]);
            (status, body) = await _api.Get("api/scontrini/getbyidfulljoin/" + Key(sco));
            Assert.Single(body["Data"][0]["rows"]);

            (status, body) = await _api.Get("api/scontrini/get?search=RICEVUTA UNO");
            Assert.Equal((int)sco["sco_num"], (int)body["Data"].Single()["sco_num"]);
            // A page counts every receipt the filter takes.
            await Post(Receipt(1f, "RICEVUTA DUE", 7101));
            (status, body) = await _api.Get("api/scontrini/getjoined?search=CLIENTE BANCO&top=1&skip=1&orderby=sco_num DESC&inlinecount=true");
            Assert.Equal((int)sco["sco_num"], (int)body["Data"].Single()["sco_num"]);
            // RecordsTotal counts every receipt of customer 7101 in the table, including other
            // tests' receipts, not just the returned page.
            Assert.Equal(Scalar<long>("SELECT COUNT(*) FROM admin.scontri1 WHERE sco_cli = 7101"), (long)body["RecordsTotal"]);

            // Read again so the PUT carries the receipt as it is currently stored.
            sco = (await _api.Get("api/scontrini/get/" + Key(sco))).Body["Data"][0];
            sco["sco_note"] = "CAMBIATA";
            (status, body) = await _api.Send(HttpMethod.Put, "api/scontrini/put/" + Key(sco), ApiFixture.Rows(sco));
            Assert.True(status == 200, body.ToString());
            Assert.Equal("CAMBIATA", (string)body["Data"][0]["sco_note"]);
            // The stale copy is refused, and so is a key that differs from the data.
            (status, body) = await _api.Send(HttpMethod.Put, "api/scontrini/put/" + Key(sco), ApiFixture.Rows(sco));
            Assert.Equal(500, status);
            Assert.Equal(RsaException.ModifiedErr, (int)body["error"]);
            (status, _) = await _api.Send(HttpMethod.Put, "api/scontrini/put/" + sco["sco_anno"] + "/99999", ApiFixture.Rows(sco));
            Assert.Equal(400, status);

            (status, _) = await _api.Send(HttpMethod.Delete, "api/scontrini/delete/" + Key(sco));
            Assert.Equal(204, status);
            // Deleting the receipt also removes its type-1 movements linked through mov_num_car.
            Assert.Equal(0L, Scalar<long>("SELECT COUNT(*) FROM admin.movimen2 WHERE mov_tipo = 1 AND mov_num_car = " + sco["sco_num"]));
            (status, _) = await _api.Get("api/scontrini/getbyidfulljoin/" + Key(sco));
            Assert.Equal(404, status);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/scontrini/delete/" + Key(sco));
            // A second delete finds nothing and returns 404, not 204.
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Numbers_run_inside_the_register()
        {
            int first = (int)(await Post(Receipt(1f)))["sco_num"];
            // Consecutive receipts in register A get consecutive numbers.
            Assert.Equal(first + 1, (int)(await Post(Receipt(1f)))["sco_num"]);
            JObject b = Receipt(1f);
            b["sco_registro"] = "B";
            JToken sco = await Post(b);
            // Register B starts counting after DbUtils.GetFirstRegNumber("B"), so this is expected
            // to be the first B receipt.
            Assert.Equal(DbUtils.GetFirstRegNumber("B") + 1, (int)sco["sco_num"]);
            b["sco_registro"] = "7";    // not a register: the company's (none) then A
            Assert.Equal("A", (string)(await Post(b))["sco_registro"]);
        }

        [Fact]
        public async Task Bad_receipts_are_refused()
        {
            // A body with no Data rows is refused with 400.
            var (status, _) = await _api.Send(HttpMethod.Post, "api/scontrini/post", new { RecordsTotal = 1 });
            Assert.Equal(400, status);
            (status, _) = await _api.Send(HttpMethod.Post, "api/scontrini/post", ApiFixture.Rows(Receipt(1f), Receipt(2f)));
            Assert.Equal(400, status);

            // Validation failures come back as 500 with the specific error code in "error".
            async Task<int> Refused(JObject sco)
            {
                var (st, body) = await _api.Send(HttpMethod.Post, "api/scontrini/post", ApiFixture.Rows(sco));
                Assert.Equal(500, st);
                return (int)body["error"];
            }
            // 777 is an unknown cause, while 7102 exists but is a purchase cause, which gives a
            // different error.
            Assert.Equal(RsaException.CaumagaErr, await Refused(Receipt(1f, cau: 777)));
            Assert.Equal(RsaException.CauErr, await Refused(Receipt(1f, cau: 7102)));
            Assert.Equal(RsaException.ClientiErr, await Refused(Receipt(1f, cli: 777)));
            JObject tck = Receipt(1f);
            tck["sco_tck_0"] = 777;
            Assert.Equal(RsaException.TicketsRestaurantErr, await Refused(tck));
            // A known meal-voucher code is accepted.
            tck["sco_tck_0"] = 7101;
            await Post(tck);
        }

        [Fact]
        public async Task Customer_points_follow_the_receipt()
        {
            // Reset first, because other tests may have posted receipts for customer 7101.
            _api.Sql("UPDATE admin.clienti1 SET cli_bollini_att = 0 WHERE cli_codice = 7101");
            JObject rec = Receipt(10f, cli: 7101);
            rec["sco_bollini_car"] = 10;
            JToken sco = await Post(rec);
            Assert.Equal(10, Scalar<int>("SELECT cli_bollini_att FROM admin.clienti1 WHERE cli_codice = 7101"));

            sco["sco_bollini_car"] = 4;
            var (status, body) = await _api.Send(HttpMethod.Put, "api/scontrini/put/" + Key(sco), ApiFixture.Rows(sco));
            Assert.True(status == 200, body.ToString());
            // Updating replaces the points the receipt loaded instead of adding to them: 4, not
            // 14.
            Assert.Equal(4, Scalar<int>("SELECT cli_bollini_att FROM admin.clienti1 WHERE cli_codice = 7101"));

            (status, _) = await _api.Send(HttpMethod.Delete, "api/scontrini/delete/" + Key(sco));
            Assert.Equal(204, status);
            // Deleting the receipt takes its points back off the customer.
            Assert.Equal(0, Scalar<int>("SELECT cli_bollini_att FROM admin.clienti1 WHERE cli_codice = 7101"));
        }

        [Fact]
        public async Task Credit_sale_is_split_into_instalments_with_its_journal_entry()
        {
            // The credit cause puts the amount on the customer and on the cash; section 1 has totals.
            var l = await ContabTests.GetLedger(_api);
            // Account 00 debits the customer ledger and account 01 credits the cash; the totsez
            // row for the current year is inserted only if missing.
            _api.Sql($@"UPDATE admin.caucont1 SET cac_mas_00 = {l.MasCli}, cac_con_00 = 1, cac_tipo_00 = 0,
                    cac_mas_01 = {l.MasCassa}, cac_con_01 = 1, cac_sot_01 = 1, cac_tipo_01 = 1 WHERE cac_codice = 7101;
                INSERT INTO admin.totsez (tse_codice, tse_anno, tse_prog_iva_0) SELECT 1, {DateTime.Today.Year}, 7
                    WHERE NOT EXISTS (SELECT 1 FROM admin.totsez WHERE tse_codice = 1 AND tse_anno = {DateTime.Today.Year})");
            JObject rec = Receipt(100f, cli: 7102);
            // The whole 100 goes on credit and none is paid in cash.
            rec["sco_contanti"] = 0f;
            rec["sco_credito"] = 100f;
            JToken sco = await Post(rec);
            string where = " FROM admin.scadenze WHERE sca_tipo_fat = 100 AND sca_cod_fat = " + sco["sco_num"];
            // Payment terms 7101 on customer 7102 give three instalments.
            Assert.Equal(3L, Scalar<long>("SELECT COUNT(*)" + where));
            // 100 split in three is uneven; the largest instalment is 33.34 and the three still
            // sum to 100.
            Assert.Equal(33.34, Scalar<double>("SELECT MAX(sca_importo)" + where), 2);
            Assert.Equal(100.0, Scalar<double>("SELECT SUM(sca_importo)" + where), 2);

            // The receipt records the number of the journal entry the credit sale generated.
            int code = (int)sco["sco_num_pnota"];
            var (status, body) = await _api.Get($"api/pnota/get/{code}/true");
            Assert.True(status == 200, body?.ToString());
            JToken pno = body["Data"][0];
            Assert.Equal(100, (double)pno["pno_avere"]);
            // The entry must carry a 100 debit on the customer ledger account, with sub-account
            // 7102, the customer's code.
            Assert.Contains(pno["row_list"], x => (int)x["row_mas"] == l.MasCli && (int)x["row_sot"] == 7102 && (string)x["row_tipo"] == "D" && (double)x["row_importo"] == 100);
            // Register 1 is no VAT register: no protocol.
            Assert.Equal(0, (int)pno["pno_prot"]);

            (status, _) = await _api.Send(HttpMethod.Delete, "api/scontrini/delete/" + Key(sco));
            Assert.Equal(204, status);
            // Deleting the receipt removes its instalments and its journal entry.
            Assert.Equal(0L, Scalar<long>("SELECT COUNT(*)" + where));
            (status, _) = await _api.Get("api/pnota/get/" + code);
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Getjoinedbyart_lists_the_receipts_that_sold_the_article()
        {
            JToken sco = await Post(Receipt(3f));
            // "sco-art" is lowercase but finds SCO-ART, so the article match ignores case.
            var (status, body) = await _api.Get("api/scontrini/getjoinedbyart?art=sco-art&inlinecount=true&dep=7101");
            Assert.True(status == 200, body?.ToString());
            Assert.Contains(body["Data"], r => (int)r["sco_num"] == (int)sco["sco_num"]);
            // With inlinecount the total equals the returned count, so all matches fit in one
            // page.
            Assert.Equal(body["Data"].Count(), (int)body["RecordsTotal"]);
            (status, _) = await _api.Get("api/scontrini/getjoinedbyart?art=NESSUNO");
            // An article that sold nothing gives 404, not an empty list.
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Getforsync_page_round_trips_through_postfromsync()
        {
            JToken sco = await Post(Receipt(7f, "DA SINCRO"));
            // The service asks for the rows changed since its last run, less an overlap.
            string since = DateTime.Now.AddMinutes(-30).ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffzzz");
            // Page size 500, skip 0, then the since timestamp.
            var (status, page) = await _api.Get("api/scontrini/getforsync/500/0/" + Uri.EscapeDataString(since));
            Assert.True(status == 200, page?.ToString());
            JToken copy = page["Data"].Single(r => (int)r["sco_num"] == (int)sco["sco_num"]);
            Assert.Single(copy["rows"]);

            // A suspended receipt is held back until it is two hours old.
            JObject open = Receipt(1f, "SOSPESO");
            open["sco_not_full_stored"] = true;
            JToken held = await Post(open);
            (status, page) = await _api.Get("api/scontrini/getforsync/500");
            Assert.DoesNotContain(page["Data"], r => (int)r["sco_num"] == (int)held["sco_num"]);

            // The copy replaces the stored receipt; its rows keep their serials.
            copy["sco_note"] = "ARRIVATA";
            (status, page) = await _api.Send(HttpMethod.Post, "api/scontrini/postfromsync", ApiFixture.Rows(copy));
            Assert.Equal(200, status);
            // A null "ex" means the row was stored without error.
            Assert.Equal(JTokenType.Null, page["Data"][0]["ex"].Type);
            var (_, body) = await _api.Get("api/scontrini/get/" + Key(sco) + "/true");
            Assert.Equal("ARRIVATA", (string)body["Data"][0]["sco_note"]);
            // The stored row keeps the serial the copy carried instead of getting a new one.
            Assert.Equal((int)copy["rows"][0]["mov_serial"], (int)body["Data"][0]["rows"].Single()["mov_serial"]);

            // A copy older than the stored one is skipped (reported without error).
            copy["sco_note"] = "VECCHIA";
            copy["sco_last_update"] = DateTime.Now.AddDays(-1);
            (status, page) = await _api.Send(HttpMethod.Post, "api/scontrini/postfromsync", ApiFixture.Rows(copy));
            Assert.Equal(JTokenType.Null, page["Data"][0]["ex"].Type);
            (_, body) = await _api.Get("api/scontrini/get/" + Key(sco));
            Assert.Equal("ARRIVATA", (string)body["Data"][0]["sco_note"]);

            // A receipt whose cause is gone comes back with its error; a short page is refused.
            copy["sco_last_update"] = DateTime.Now.AddDays(1);
            copy["sco_cau"] = 777;
            (status, page) = await _api.Send(HttpMethod.Post, "api/scontrini/postfromsync", ApiFixture.Rows(copy));
            Assert.Equal(RsaException.CaumagaErr, (int)page["Data"][0]["ex"]["error"]);
            (status, _) = await _api.Send(HttpMethod.Post, "api/scontrini/postfromsync", new { RecordsTotal = 2, Data = new[] { copy } });
            Assert.Equal(400, status);
        }

        [Fact]
        public async Task Sincronizza_pushes_the_closed_receipts_to_the_remote_api()
        {
            // Marks every existing receipt as synced so the one posted next is the only one
            // pending.
            _api.Sql("UPDATE admin.scontri1 SET sco_sync_time = now(), sco_sync_num = 3");
            JToken sco = await Post(Receipt(5f, "DA SPINGERE"));
            // Scalar returns 0 while the receipt has no sync time, because the row is not
            // selected.
            string synced = "SELECT sco_sync_num FROM admin.scontri1 WHERE sco_sync_time IS NOT NULL AND sco_num = " + sco["sco_num"];
            // The body DataSync sends (SCONTRINISYNC): the write API and its login.
            object Remote(int port) => ApiFixture.Rows(new { api_path = $"http://127.0.0.1:{port}/api/", user = "sync", password = "sync", num_records = 500 });

            // The remote does not answer: the receipt stays to be sent.
            var (status, body) = await _api.Send(HttpMethod.Put, "api/scontrini/sincronizza", Remote(18129));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(0, Scalar<int>(synced));

            // The remote is a second self-hosted copy of this same API on another port; it is
            // closed right after the call, before the assertions.
            var config = new HttpSelfHostConfiguration("http://127.0.0.1:18120");
            WebApiService.Configure(config);
            using (var remote = new HttpSelfHostServer(config))
            {
                await remote.OpenAsync();
                (status, body) = await _api.Send(HttpMethod.Put, "api/scontrini/sincronizza", Remote(18120));
                await remote.CloseAsync();
            }
            Assert.Equal(200, status);
            JToken sent = body["Data"].Single();
            // The sent list reports each pushed receipt by its number ("codice") with a null "ex"
            // on success.
            Assert.Equal((int)sco["sco_num"], (int)sent["codice"]);
            Assert.Equal(JTokenType.Null, sent["ex"].Type);
            // After a successful push the receipt is stamped with a sync time and sync number 1.
            Assert.Equal(1, Scalar<int>(synced));

            (status, _) = await _api.Send(HttpMethod.Put, "api/scontrini/sincronizza", new { RecordsTotal = 1 });
            Assert.Equal(400, status);
        }

        [Fact]
        public async Task Updateaftersync_stamps_the_receipts_the_remote_took()
        {
            JToken sco = await Post(Receipt(2f));
            // One result without an error and one carrying the remote's error for a receipt number
            // that does not exist.
            var (status, body) = await _api.Send(HttpMethod.Put, "api/scontrini/updateaftersync", ApiFixture.Rows(
                new { anno = (int)sco["sco_anno"], codice = (int)sco["sco_num"] },
                new { anno = (int)sco["sco_anno"], codice = 99999, ex = new { type = 1, error = 5, message = "remote error" } }));
            Assert.True(status == 200, body?.ToString());
            // Both results are reported back, even the failed one.
            Assert.Equal(2, (int)body["RecordsTotal"]);
            // Only the receipt the remote took is stamped with a sync time.
            Assert.Equal(1L, Scalar<long>("SELECT COUNT(*) FROM admin.scontri1 WHERE sco_sync_time IS NOT NULL AND sco_num = " + sco["sco_num"]));
        }
    }
}
