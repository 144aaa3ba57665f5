/*
 * Exercises more document-related controllers through the running service, creating a fresh
 * document for each test with a DocumentiTests helper and its shared constants. The integration
 * and commission tests follow one round. It runs through a blank row for the next code, an insert,
 * reads, an update, a stale resend refused with 500 and an update to a missing key refused with
 * 400. It ends with a delete and a second delete that answers 404. The commission test also
 * compares the agent's yearly total in admin.totage through a direct ODBC query. The sync test
 * deletes a row in SQL and restores it with postfromsync.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// The other controllers of the documents part: e-invoice integrations of a document
    /// (docintegrazioni), agent commissions (provvigioni), sales lookups (vendite), company (ditte).
    /// </summary>
    [Collection("api")]
    public class DocumentiAltriTests
    {
        private readonly ApiFixture _api;
        /// <summary>
        /// A DocumentiTests built on the same fixture and used only for its document helpers.
        /// </summary>
        private readonly DocumentiTests _d;

        public DocumentiAltriTests(ApiFixture api)
        {
            _api = api;
            _d = new DocumentiTests(api);
        }

        [Fact]
        public async Task Integration_round_blank_insert_get_update_patch_delete()
        {
            JToken fat = await _d.NewDoc();
            // The blank row for the document's key carries the code the insert must take.
            var (status, body) = await _api.Get("api/docintegrazioni/blank/" + DocumentiTests.Key(fat));
            Assert.True(status == 200, body?.ToString());
            JToken itg = body["Data"][0];
            int next = (int)itg["itg_codice"];
            itg["itg_tipo_itg"] = 1;
            itg["itg_iddocumento"] = "ORD-42";
            itg["itg_cig"] = "cig1";
            (status, body) = await _api.Send(HttpMethod.Post, "api/docintegrazioni/post", ApiFixture.Rows(itg));
            Assert.True(status == 200, body?.ToString());
            itg = body["Data"][0];
            Assert.Equal(next, (int)itg["itg_codice"]);
            // Integrations are addressed by year and code, both read from the stored row.
            string key = $"{itg["itg_anno"]}/{itg["itg_codice"]}";

            (status, body) = await _api.Get("api/docintegrazioni/getbydoc/" + DocumentiTests.Key(fat));
            Assert.True(status == 200, body?.ToString());
            // getbydoc lists the document's integrations, and Single fails unless there is exactly
            // one.
            Assert.Equal("ORD-42", (string)body["Data"].Single()["itg_iddocumento"]);
            (status, body) = await _api.Get("api/docintegrazioni/get/" + key);
            Assert.Equal("cig1", (string)body["Data"][0]["itg_cig"]);

            itg["itg_cup"] = "cup1";
            (status, body) = await _api.Send(HttpMethod.Put, "api/docintegrazioni/put/" + key, ApiFixture.Rows(itg));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("cup1", (string)body["Data"][0]["itg_cup"]);
            (status, _) = await _api.Send(HttpMethod.Put, "api/docintegrazioni/put/" + key, ApiFixture.Rows(itg));
            // Resending the row as it was before the update is refused with 500, while a code that
            // doesn't exist gets 400 instead.
            Assert.Equal(500, status);
            (status, _) = await _api.Send(HttpMethod.Put, $"api/docintegrazioni/put/{itg["itg_anno"]}/999999", ApiFixture.Rows(itg));
            Assert.Equal(400, status);

            // Patch: the fields given; tipo 6 (SAL phase) clears the document references.
            (status, body) = await _api.Send(DocumentiTests.Patch, "api/docintegrazioni/patch/" + key, ApiFixture.Rows(new { itg_tipo_itg = 6, itg_fase_sal = 3 }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(3, (int)body["Data"][0]["itg_fase_sal"]);
            Assert.Equal("", (string)body["Data"][0]["itg_iddocumento"]);

            (status, _) = await _api.Send(HttpMethod.Delete, "api/docintegrazioni/delete/" + key);
            Assert.Equal(204, status);
            (status, _) = await _api.Get("api/docintegrazioni/get/" + key);
            // After deletion, a read by key answers 404, and so does a second delete.
            Assert.Equal(404, status);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/docintegrazioni/delete/" + key);
            Assert.Equal(404, status);
        }

        /// <summary>
        /// Builds a commission row for the document's key. pro_tot_fattura is ten times the amount,
        /// so an amount of 5 gives 50.
        /// </summary>
        private static object Provvigione(JToken fat, int serial, double importo) => new
        {
            pro_anno = fat["fat_anno"], pro_tipo = fat["fat_tipo"], pro_n_fattura = fat["fat_n_doc"], pro_serial = serial,
            pro_age = DocumentiTests.Age, pro_cli = DocumentiTests.Cli, pro_data = DateTime.Today, pro_provvig = importo, pro_tot_fattura = 10 * importo
        };

        [Fact]
        public async Task Commission_round_updates_the_agent_totals()
        {
            JToken fat = await _d.NewDoc();
            var (status, body) = await _api.Get("api/provvigioni/blank/" + DocumentiTests.Key(fat));
            Assert.True(status == 200, body?.ToString());
            // The blank row for the document gives the serial the first insert takes.
            int serial = (int)body["Data"][0]["pro_serial"];
            (status, body) = await _api.Send(HttpMethod.Post, "api/provvigioni/post", ApiFixture.Rows(Provvigione(fat, serial, 5)));
            Assert.True(status == 200, body?.ToString());
            // The same key again takes the next serial.
            (status, body) = await _api.Send(HttpMethod.Post, "api/provvigioni/post", ApiFixture.Rows(Provvigione(fat, serial, 2)));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(serial + 1, (int)body["Data"][0]["pro_serial"]);
            // Commissions are keyed by the document key plus serial, and this key names the first
            // of the two.
            string key = $"{DocumentiTests.Key(fat)}/{serial}";

            (status, body) = await _api.Get("api/provvigioni/getjoinedbyid/" + key);
            JToken pro = body["Data"][0];
            // The joined row carries the customer's description.
            Assert.Equal("CLIENTE DOC", (string)pro["cli_desc"]);
            (status, body) = await _api.Get($"api/provvigioni/getjoined?inlinecount=true&search=AGENTE DOC&filter=pro_n_fattura = {fat["fat_n_doc"]}");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(2, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get($"api/provvigioni/get?top=1&orderby=pro_serial DESC&filter=pro_n_fattura = {fat["fat_n_doc"]}");
            Assert.Equal(serial + 1, (int)body["Data"].Single()["pro_serial"]);

            pro["pro_provvig"] = 8;
            (status, body) = await _api.Send(HttpMethod.Put, "api/provvigioni/put/" + key, ApiFixture.Rows(pro));
            Assert.True(status == 200, body?.ToString());
            (status, _) = await _api.Send(HttpMethod.Put, "api/provvigioni/put/" + key, ApiFixture.Rows(pro));
            // The same body resent after its update is refused with 500, and a serial that doesn't
            // exist gets 400.
            Assert.Equal(500, status);
            (status, _) = await _api.Send(HttpMethod.Put, $"api/provvigioni/put/{DocumentiTests.Key(fat)}/999", ApiFixture.Rows(pro));
            Assert.Equal(400, status);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/provvigioni/delete/" + key);
            Assert.Equal(204, status);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/provvigioni/delete/" + key);
            Assert.Equal(404, status);
            (status, _) = await _api.Get("api/provvigioni/getjoinedbyid/" + key);
            // A joined read of a deleted commission answers 500, not 404.
            Assert.Equal(500, status);

            // The agent keeps the sum of what is left: 2 (the update to 8 was deleted with its row).
            (status, body) = await _api.Get($"api/provvigioni/get?filter=pro_age = {DocumentiTests.Age}");
            // Sums every remaining commission row of the agent, whichever document it belongs to.
            // The sum is compared with the yearly total stored for that agent and the document's
            // year, to two decimal places.
            double rows = body["Data"].Sum(r => (double)r["pro_provvig"]);
            var toa = Scalar($"SELECT toa_pro_annua FROM admin.totage WHERE toa_anno = {fat["fat_anno"]} AND toa_codice = {DocumentiTests.Age}");
            Assert.Equal(rows, Convert.ToDouble(toa), 2);

            (status, _) = await _api.Send(HttpMethod.Post, "api/provvigioni/post", ApiFixture.Rows(new { pro_age = 0, pro_cli = DocumentiTests.Cli }));
            // A row with agent 0 is refused.
            Assert.Equal(500, status);
        }

        /// <summary>
        /// Opens its own ODBC connection with the service's connection string, runs the query and
        /// returns the first column of the first row. The using block closes the connection.
        /// </summary>
        private object Scalar(string sql)
        {
            using (var conn = new System.Data.Odbc.OdbcConnection(Helpers.DbUtils.GetConnectionString()))
            {
                conn.Open();
                return new System.Data.Odbc.OdbcCommand(sql, conn).ExecuteScalar();
            }
        }

        [Fact]
        public async Task Commissions_round_trip_through_getforsync_and_postfromsync()
        {
            JToken fat = await _d.NewDoc();
            var (status, body) = await _api.Send(HttpMethod.Post, "api/provvigioni/post", ApiFixture.Rows(Provvigione(fat, 1, 3)));
            Assert.True(status == 200, body?.ToString());
            // The since time is five minutes back, in the form getforsync takes, so the commission
            // just posted is in the page.
            string since = DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffzzz");
            (status, JToken page) = await _api.Get($"api/provvigioni/getforsync/500/0/{since}");
            Assert.True(status == 200, page?.ToString());
            // Picks this document's commission. Its pro_tipo 0 matches the DELETE below.
            JToken row = page["Data"].Single(r => (int)r["pro_n_fattura"] == (int)fat["fat_n_doc"] && (int)r["pro_tipo"] == 0);
            // Removes the stored commission in SQL, so postfromsync must insert it again.
            _api.Sql($"DELETE FROM admin.provvig1 WHERE pro_anno = {fat["fat_anno"]} AND pro_tipo = 0 AND pro_n_fattura = {fat["fat_n_doc"]}");
            (status, body) = await _api.Send(HttpMethod.Post, "api/provvigioni/postfromsync", ApiFixture.Rows(row));
            Assert.True(status == 200, body?.ToString());
            Assert.True(body["Data"][0]["ex"].Type == JTokenType.Null, body.ToString());
            // Again: the stored row is replaced, not doubled.
            (status, body) = await _api.Send(HttpMethod.Post, "api/provvigioni/postfromsync", ApiFixture.Rows(row));
            Assert.Equal(JTokenType.Null, body["Data"][0]["ex"].Type);
            (status, body) = await _api.Get($"api/provvigioni/getjoinedbyid/{DocumentiTests.Key(fat)}/1");
            // The restored row keeps the amount of 3 it was first posted with.
            Assert.Equal(3.0, (double)body["Data"][0]["pro_provvig"]);
            (status, _) = await _api.Send(HttpMethod.Post, "api/provvigioni/postfromsync", new { RecordsTotal = 3, Data = new[] { row } });
            // A body whose RecordsTotal of 3 doesn't match its single Data row is refused with
            // 400.
            Assert.Equal(400, status);
        }

        [Fact]
        public async Task Sales_lookup_and_turnover_widgets()
        {
            // Exactly one sales row is expected for the shared constants, with the article's
            // description and rig_iva equal to DocumentiTests.Iva.
            var (status, body) = await _api.Get($"api/vendite/search/{DocumentiTests.Dep}/0/{DocumentiTests.Art}/{DocumentiTests.Cli}");
            Assert.True(status == 200, body?.ToString());
            JToken rig = body["Data"].Single();
            Assert.Equal("ARTICOLO DOC", (string)rig["rig_newdes"]);
            Assert.Equal(DocumentiTests.Iva, (int)rig["rig_iva"]);
            (status, body) = await _api.Get($"api/vendite/search/{DocumentiTests.Dep}/0/NOARTICLE/0");
            // An article code with no sales gives an empty page.
            Assert.Equal(0, (int)body["RecordsTotal"]);

            (status, body) = await _api.Get("api/vendite/fatturatomensilewidget");
            Assert.True(status == 200, body?.ToString());
            // Each turnover widget answers a Data array of exactly one element.
            Assert.Single(body["Data"]);
            (status, body) = await _api.Get("api/vendite/fatturatoannualewidget");
            Assert.True(status == 200, body?.ToString());
            Assert.Single(body["Data"]);
            (status, body) = await _api.Get("api/ditte/getlistino");
            // getlistino only has to answer 200.
            Assert.True(status == 200, body?.ToString());
        }
    }
}
