/*
 * Drives the goods-load document endpoints under api/caricomerci end to end through the in-memory
 * API. The "api" collection gives every test one fixture and one database that is never reset
 * between tests, so each test makes its own article codes first. The Carico helper saves a new
 * load header on reason 901. Rows are then added, changed and deleted through their own endpoints,
 * and each step is checked against the article stock read back from api/articoli, so the order of
 * calls in the round test matters. Other tests cover the cost centre on rows, reason checking, and
 * creating and searching articles from a load.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FacileWebApiService.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// Joining the "api" collection hands the constructor the single ApiFixture that xUnit builds
    /// for that collection, and keeps these tests from running in parallel with others on the same
    /// database.
    /// </summary>
    [Collection("api")]
    public class ArticoliCaricoTests
    {
        private readonly ApiFixture _api;
        public ArticoliCaricoTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Saves a new load header and returns the document as the server sent it back, with
        /// tes_anno and tes_num filled in. The blank for the given register is the starting point,
        /// and only reason 901, warehouse Art.Dep and the document number are set, so every other
        /// header field keeps its blank value. Each assert passes the response body as its message,
        /// so a failing call shows the server's error.
        /// </summary>
        private async Task<JToken> Carico(string registro = "B")
        {
            await Art.Base(_api);
            var (status, body) = await _api.Get($"api/caricomerci/blank/{registro}");
            Assert.True(status == 200, body?.ToString());
            // The blank comes back as the first entry of the usual Data array; that entry holds a
            // header object and is posted whole.
            JToken doc = body["Data"][0];
            doc["header"]["tes_cau"] = 901;
            doc["header"]["tes_coddep"] = Art.Dep;
            doc["header"]["tes_n_doc"] = "DDT 5";
            (status, body) = await _api.Send(HttpMethod.Post, "api/caricomerci/post", ApiFixture.Rows(doc));
            Assert.True(status == 200, body?.ToString());
            return body["Data"][0];
        }

        /// <summary>
        /// Reads a saved document back by the year and number in its header. The returned entry
        /// carries the header fields at its top level and the rows in a nested "rows" array, which
        /// is the shape the update bodies below rebuild.
        /// </summary>
        private async Task<JToken> Get(JToken doc)
        {
            var (status, body) = await _api.Get($"api/caricomerci/get/{doc["header"]["tes_anno"]}/{doc["header"]["tes_num"]}/true");
            Assert.True(status == 200, body?.ToString());
            return body["Data"][0];
        }

        [Fact]
        public async Task CaricoMerci_document_round_moves_the_stock()
        {
            await Art.Articolo(_api, "CAR1", "caricato");
            var (status, body) = await _api.Get("api/caricomerci/blankrow");
            // A blank row proposes a quantity of 1, and a register of "1X" is answered with 500
            // rather than a validation status.
            Assert.Equal(1.0, (double)body["Data"][0]["mov"]["mov_quantita"]);
            (status, _) = await _api.Get("api/caricomerci/blank/1X");
            Assert.Equal(500, status);

            JToken doc = await Carico();
            int anno = (int)doc["header"]["tes_anno"], num = (int)doc["header"]["tes_num"];
            Assert.Equal("B", (string)doc["header"]["tes_registro"]);

            // rows are added to the saved header
            doc["rows"] = new JArray(JObject.FromObject(new { mov_codice = "CAR1", mov_quantita = 6, mov_prezzo = 2 }));
            (status, body) = await _api.Send(HttpMethod.Post, "api/caricomerci/addrow", ApiFixture.Rows(doc));
            Assert.True(status == 200, body?.ToString());
            // Adding one row of 6 to an empty document must leave the stock at exactly 6. The
            // saved row takes reason 901 from the header, and its mov_num_car holds the document
            // number.
            JToken head = await Get(doc);
            JToken row = head["rows"].Single();
            Assert.Equal(901, (int)row["mov_cau"]);
            Assert.Equal(num, (int)row["mov_num_car"]);
            var (_, art) = await _api.Get($"api/articoli/getfulljoinedbyid/CAR1/{Art.Dep}");
            Assert.Equal(6.0, (double)art["Data"][0]["esistenza"]);

            (status, body) = await _api.Get($"api/caricomerci/getbyidfulljoin/{anno}/{num}");
            Assert.Single(body["Data"][0]["rows"]);
            (status, body) = await _api.Get($"api/caricomerci/get?filter=tes_num = {num}&inlinecount=true");
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get($"api/caricomerci/getjoined?filter=tes_num = {num}");
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Get($"api/caricomerci/getfulljoined?filter=tes_num = {num}");
            Assert.Single(body["Data"][0]["rows"]);
            (status, body) = await _api.Get("api/caricomerci/getall/B/10/0");
            Assert.True(status == 200, body?.ToString());
            // getall takes the register and then two numbers, 10 and 0 here. The new document must
            // appear in the answer with its single row.
            Assert.Contains(body["Data"], d => (int)d["header"]["tes_num"] == num && d["rows"].Count() == 1);

            // a row changed, the header changed, then the row deleted
            row["mov_quantita"] = 9;
            // The update body is the header without its nested rows plus the changed row alone.
            // The removal keeps the header copy from carrying the old row a second time. The stock
            // then reads 9, not 6 + 9 = 15, so an updated row replaces its quantity rather than
            // adding to it.
            var upd = new JObject { ["header"] = head.DeepClone(), ["rows"] = new JArray(row) };
            ((JObject)upd["header"]).Remove("rows");
            (status, body) = await _api.Send(HttpMethod.Put, "api/caricomerci/updaterow", ApiFixture.Rows(upd));
            Assert.True(status == 200, body?.ToString());
            (_, art) = await _api.Get($"api/articoli/getfulljoinedbyid/CAR1/{Art.Dep}");
            Assert.Equal(9.0, (double)art["Data"][0]["esistenza"]);

            // The header is read again before each further change so it carries the state left by
            // the previous call. A header change sent with no rows still copies the new document
            // number onto the saved row.
            head = await Get(doc);
            upd = new JObject { ["header"] = head.DeepClone(), ["rows"] = new JArray() };
            upd["header"]["tes_n_doc"] = "DDT 6";
            (status, body) = await _api.Send(HttpMethod.Put, "api/caricomerci/updateheader", ApiFixture.Rows(upd));
            Assert.True(status == 200, body?.ToString());
            head = await Get(doc);
            Assert.Equal("DDT 6", (string)head["tes_n_doc"]);
            Assert.Equal("DDT 6", (string)head["rows"][0]["mov_n_doc"]);

            // Deleting the only row takes the stock from 9 back to 0.
            upd = new JObject { ["header"] = head.DeepClone(), ["rows"] = new JArray(head["rows"][0]) };
            (status, body) = await _api.Send(HttpMethod.Post, "api/caricomerci/deleterow", ApiFixture.Rows(upd));
            Assert.True(status == 200, body?.ToString());
            (_, art) = await _api.Get($"api/articoli/getfulljoinedbyid/CAR1/{Art.Dep}");
            Assert.Equal(0.0, (double)art["Data"][0]["esistenza"]);

            head = await Get(doc);
            // A plain put of the header with an empty rows array must still succeed once the rows
            // are gone.
            head["tes_note"] = "nota";
            (status, body) = await _api.Send(HttpMethod.Put, "api/caricomerci/put", ApiFixture.Rows(new JObject { ["header"] = head, ["rows"] = new JArray() }));
            Assert.True(status == 200, body?.ToString());

            (status, _) = await _api.Send(HttpMethod.Delete, $"api/caricomerci/delete/{anno}?id2={num}");
            // Deletion takes the year in the path and the number as id2 in the query. After the
            // first delete, a read gives 404 and a second delete gives 404 too.
            Assert.Equal(204, status);
            (status, _) = await _api.Get($"api/caricomerci/get/{anno}/{num}");
            Assert.Equal(404, status);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/caricomerci/delete/{anno}?id2={num}");
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Header_change_gives_no_cost_centre_to_rows_whose_reason_has_none()
        {
            // The cost centre is made through its own endpoint so that its generated code can be
            // set on the header afterwards.
            await Art.Articolo(_api, "CAR3");
            var (status, body) = await _api.Send(HttpMethod.Post, "api/cencosto/post", ApiFixture.Rows(new { cco_desc = "reparto" }));
            Assert.True(status == 200, body?.ToString());
            int cco = (int)body["Data"][0]["cco_codice"];
            JToken doc = await Carico();
            doc["rows"] = new JArray(JObject.FromObject(new { mov_codice = "CAR3", mov_quantita = 1, mov_prezzo = 2 }));
            (status, body) = await _api.Send(HttpMethod.Post, "api/caricomerci/addrow", ApiFixture.Rows(doc));
            Assert.True(status == 200, body?.ToString());
            JToken head = await Get(doc);
            var upd = new JObject { ["header"] = head.DeepClone(), ["rows"] = new JArray() };
            upd["header"]["tes_cco"] = cco;
            (status, body) = await _api.Send(HttpMethod.Put, "api/caricomerci/updateheader", ApiFixture.Rows(upd));
            Assert.True(status == 200, body?.ToString());
            head = await Get(doc);
            Assert.Equal(cco, (int)head["tes_cco"]);
            // the load reason 901 keeps no cost centre on its rows (the document read shows the header's)
            (status, body) = await _api.Get("api/movimenti/get?filter=mov_codice = 'CAR3'");
            Assert.Equal(0, (int)body["Data"].Single()["mov_cco"]);
        }

        [Fact]
        public async Task CaricoMerci_post_refuses_a_reason_that_is_no_supplier_load()
        {
            await Art.Base(_api);
            var (_, body) = await _api.Get("api/caricomerci/blank/B");
            JToken doc = body["Data"][0];
            // Reason 902 is refused on a load. The refusal arrives as CauCarForErr in the body's
            // error field, which is what the test checks rather than the status.
            doc["header"]["tes_cau"] = 902;
            var (status, err) = await _api.Send(HttpMethod.Post, "api/caricomerci/post", ApiFixture.Rows(doc));
            Assert.Equal(RsaException.CauCarForErr, (int)err["error"]);
        }

        [Fact]
        public async Task CaricoMerci_createrow_makes_article_barcode_and_lot_and_searchart_finds_them()
        {
            await Art.Base(_api);
            var (status, body) = await _api.Send(HttpMethod.Post, "api/caricomerci/createrow", ApiFixture.Rows(new
            {
                ana_codice = "nuovo car", ana_desc1 = "creato dal carico", iva_codice = 22, ana_cod_fornitore = "", ana_gruppo = "", ana_sottog = "",
                bar_barcode = "9990001112223", mov = new { mov_lotto = "", mov_quantita = 1 }
            }));
            // createrow answers 204 with no body. The code sent as "nuovo car" is stored
            // upper-cased, and the barcode lookup shows this.
            Assert.Equal(204, status);
            (status, body) = await _api.Get("api/barcode/getbyid/9990001112223");
            Assert.Equal("NUOVO CAR", (string)body["Data"][0]["bar_codart"]);
            (status, _) = await _api.Send(HttpMethod.Post, "api/caricomerci/createrow", ApiFixture.Rows(new
            {
                ana_codice = "NUOVO CAR", ana_desc1 = "x", iva_codice = 0, ana_cod_fornitore = "", ana_gruppo = "", ana_sottog = "", bar_barcode = ""
            }));
            // Sending the same code again, here with iva_codice 0, is refused with 400.
            Assert.Equal(400, status);
            // an article sent with a null code is refused, not failed
            (status, _) = await _api.Send(HttpMethod.Post, "api/caricomerci/createrow", ApiFixture.Rows(new
            {
                ana_codice = (string)null, ana_desc1 = "x", iva_codice = 22, ana_cod_fornitore = "", ana_gruppo = "", ana_sottog = "", bar_barcode = ""
            }));
            Assert.Equal(400, status);

            await Art.Movimento(_api, "NUOVO CAR", 901, 1, 4.5);
            (status, body) = await _api.Send(HttpMethod.Post, $"api/caricomerci/searchart/{Art.Dep}/0/{DateTime.Today:yyyy-MM-dd}", new { ana_codice = "9990001112223", mov = new { } });
            // searchart takes the warehouse, a 0 and today's date in the path. The body's
            // ana_codice may be a barcode: the entry found has ana_new false, the article's own
            // code, and the iva_desc belonging to iva_codice 22.
            Assert.True(status == 200, body?.ToString());
            JToken row = body["Data"][0];
            Assert.False((bool)row["ana_new"]);
            Assert.Equal("NUOVO CAR", (string)row["ana_codice"]);
            Assert.Equal("IVA 22", (string)row["iva_desc"]);
            // the last purchase price is proposed undiscounted with its discounts, or net when no undiscounted one is kept
            _api.Sql("UPDATE admin.artanag SET ana_ult_pr_acquisto = 8, ana_ult_pr_acq_non_sco = 10, ana_sco_acq2 = 20 WHERE ana_codice = 'NUOVO CAR'");
            (status, body) = await _api.Send(HttpMethod.Post, $"api/caricomerci/searchart/{Art.Dep}/0/{DateTime.Today:yyyy-MM-dd}", new { ana_codice = "NUOVO CAR", mov = new { } });
            // Worked case: with last net price 8, last undiscounted price 10 and ana_sco_acq2 20,
            // the proposal is mov_prezzo 10 with mov_sco1 20. Once the undiscounted price is set
            // to 0, the proposal falls back to the net 8.
            Assert.Equal(10.0, (double)body["Data"][0]["mov"]["mov_prezzo"]);
            Assert.Equal(20.0, (double)body["Data"][0]["mov"]["mov_sco1"]);
            _api.Sql("UPDATE admin.artanag SET ana_ult_pr_acq_non_sco = 0 WHERE ana_codice = 'NUOVO CAR'");
            (status, body) = await _api.Send(HttpMethod.Post, $"api/caricomerci/searchart/{Art.Dep}/0/{DateTime.Today:yyyy-MM-dd}", new { ana_codice = "NUOVO CAR", mov = new { mov_sco = 5 } });
            Assert.Equal(8.0, (double)body["Data"][0]["mov"]["mov_prezzo"]);
            (status, body) = await _api.Send(HttpMethod.Post, $"api/caricomerci/searchart/{Art.Dep}/0/{DateTime.Today:yyyy-MM-dd}", new { ana_codice = "NONCE", mov = new { } });
            // An unknown code is not an error: its entry comes back with ana_new true.
            Assert.True((bool)body["Data"][0]["ana_new"]);
        }
    }
}
