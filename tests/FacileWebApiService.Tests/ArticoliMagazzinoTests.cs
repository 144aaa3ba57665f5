/*
 * Exercises the stock-side endpoints through the shared in-memory API and database: movements,
 * movement reasons, lots, serials, code variations, article enquiry and labels. Most tests make
 * uniquely coded articles and post movements on reason 901 (described CARICO) and 902 (described
 * VENDITA). They then read esistenza back per warehouse, so each insert, update, patch or delete
 * is checked by how far it moves the stock. Sync endpoints are tested by posting rows shaped like
 * getforsync output into postfromsync and expecting a null ex for each row. Data left by one test
 * stays for the next, so each test here uses codes of its own.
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
    /// Shares the one collection fixture and database with the other "api" test classes, and runs
    /// serially with them.
    /// </summary>
    [Collection("api")]
    public class ArticoliMagazzinoTests
    {
        private readonly ApiFixture _api;
        public ArticoliMagazzinoTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Reads the stock of one article in one warehouse, which is Art.Dep unless another is
        /// given. The value is esistenza from the first joined row. Any non-200 answer fails the
        /// test, with the body as the message.
        /// </summary>
        private async Task<double> Esistenza(string codice, int dep = Art.Dep)
        {
            var (status, body) = await _api.Get($"api/articoli/getfulljoinedbyid/{codice}/{dep}");
            Assert.True(status == 200, body?.ToString());
            return (double)body["Data"][0]["esistenza"];
        }

        [Fact]
        public async Task Movimenti_crud_round_keeps_the_stock_counters()
        {
            var (status, body) = await _api.Get("api/movimenti/blank");
            // The blank movement's year must match dit_anno from the impo options.
            Assert.Equal(DbUtils.GetImpoOptions().dit_anno, (int)body["Data"][0]["mov_anno"]);

            await Art.Articolo(_api, "MOV1");
            // A load of 10 at 2.5 gives mov_totale 25, and stock 10 on an article that had none.
            JToken mov = await Art.Movimento(_api, "MOV1", 901, 10, 2.5);
            int anno = (int)mov["mov_anno"], serial = (int)mov["mov_serial"];
            Assert.Equal(25.0, (double)mov["mov_totale"]);
            Assert.Equal(10.0, await Esistenza("MOV1"));

            (status, body) = await _api.Get($"api/movimenti/get/{anno}/{serial}/true");
            Assert.Equal("CARICO", (string)body["Data"][0]["cau_desc"]);
            (status, body) = await _api.Get("api/movimenti/get?filter=mov_codice = 'MOV1'&inlinecount=true");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get($"api/movimenti/get?filter=mov_codice = 'MOV1'&search={serial}");
            // Searching by the serial number returns exactly that movement.
            Assert.Equal(serial, (int)body["Data"].Single()["mov_serial"]);
            (status, body) = await _api.Get("api/movimenti/getjoined?filter=mov_codice = 'MOV1'");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["RecordsTotal"]);

            // Putting quantity 4 replaces the 10, so the stock reads 4. Sending the same object a
            // second time is refused with ModifiedErr, because the record has changed since mov
            // was read.
            mov["mov_quantita"] = 4;
            (status, body) = await _api.Send(HttpMethod.Put, $"api/movimenti/put/{anno}/{serial}", ApiFixture.Rows(mov));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(4.0, await Esistenza("MOV1"));
            (status, body) = await _api.Send(HttpMethod.Put, $"api/movimenti/put/{anno}/{serial}", ApiFixture.Rows(mov));
            Assert.Equal(RsaException.ModifiedErr, (int)body["error"]);

            (status, body) = await _api.Send(Art.Patch, $"api/movimenti/patch/{anno}/{serial}", ApiFixture.Rows(new { mov_quantita = 7 }));
            // The patch sends only mov_quantita, and the stock follows it to 7.
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(7.0, await Esistenza("MOV1"));

            (status, _) = await _api.Send(HttpMethod.Delete, $"api/movimenti/delete/{anno}?id2={serial}");
            // Deleting the last movement brings the stock back to 0. A repeated delete finds
            // nothing and gives 404.
            Assert.Equal(204, status);
            Assert.Equal(0.0, await Esistenza("MOV1"));
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/movimenti/delete/{anno}?id2={serial}");
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Movimenti_of_an_article_with_a_linked_one_move_and_take_back_the_linked_stock()
        {
            await Art.Articolo(_api, "MOVC");
            // MOVA is linked to MOVC with ana_coef_mol 6. Movements of 2 and 1 on MOVA give MOVC
            // (2 + 1) × 6 = 18, and deleting the movement of 2 leaves 1 × 6 = 6.
            await Art.Articolo(_api, "MOVA", extra: new { ana_cod_ean_ass = "MOVC", ana_coef_mol = 6 });
            JToken mov = await Art.Movimento(_api, "MOVA", 901, 2);
            await Art.Movimento(_api, "MOVA", 901, 1);
            Assert.Equal(18.0, await Esistenza("MOVC"));
            var (status, _) = await _api.Send(HttpMethod.Delete, $"api/movimenti/delete/{mov["mov_anno"]}?id2={mov["mov_serial"]}");
            Assert.Equal(204, status);
            Assert.Equal(6.0, await Esistenza("MOVC"));
        }

        [Fact]
        public async Task Movimenti_insert_refuses_unknown_article_reason_or_warehouse()
        {
            await Art.Articolo(_api, "MOV2");
            // Each bad field gets its own error code in the body: an unknown article gives
            // ArticoloErr, reason 999 gives CaumagaErr and warehouse 999 gives DepositoErr. A body
            // with no mov_quantita gets a plain 400 instead.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/movimenti/post", ApiFixture.Rows(new { mov_codice = "NESSUNO", mov_cau = 901, mov_dep = Art.Dep, mov_quantita = 1 }));
            Assert.Equal(RsaException.ArticoloErr, (int)body["error"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/movimenti/post", ApiFixture.Rows(new { mov_codice = "MOV2", mov_cau = 999, mov_dep = Art.Dep, mov_quantita = 1 }));
            Assert.Equal(RsaException.CaumagaErr, (int)body["error"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/movimenti/post", ApiFixture.Rows(new { mov_codice = "MOV2", mov_cau = 901, mov_dep = 999, mov_quantita = 1 }));
            Assert.Equal(RsaException.DepositoErr, (int)body["error"]);
            (status, _) = await _api.Send(HttpMethod.Post, "api/movimenti/post", ApiFixture.Rows(new { mov_codice = "MOV2", mov_cau = 901, mov_dep = 1 }));
            Assert.Equal(400, status);
            // a barcode stands for its article
            await _api.Send(HttpMethod.Post, "api/barcode/post", ApiFixture.Rows(new { bar_barcode = "MOV2BAR", bar_codart = "MOV2" }));
            // The movement is posted on the barcode and comes back saved under MOV2.
            JToken mov = await Art.Movimento(_api, "MOV2BAR", 901, 2);
            Assert.Equal("MOV2", (string)mov["mov_codice"]);
        }

        [Fact]
        public async Task Movimenti_ultime_vendite_lists_the_latest_sales()
        {
            await Art.Articolo(_api, "VEN1");
            await Art.Movimento(_api, "VEN1", 902, 1);
            await Art.Movimento(_api, "VEN1", 902, 2);
            await Art.Movimento(_api, "VEN1", 901, 5);
            // There are two movements on 902 and one on 901. The plain call counts only the two
            // 902 ones, and with id3=1 a single row comes back.
            var (status, body) = await _api.Get("api/movimenti/ultimevendite/VEN1?id3=1");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get("api/movimenti/ultimevendite/VEN1");
            Assert.Equal(2, (int)body["RecordsTotal"]);
        }

        [Fact]
        public async Task CauMaga_crud_round()
        {
            await Art.Base(_api);
            var (status, body) = await _api.Get("api/caumaga/blank");
            // The blank proposes a code, and the post that follows must receive exactly that code.
            // The description is stored upper-cased, so lookups and search use "RESO".
            int next = (int)body["Data"][0]["cau_codice"];
            (status, body) = await _api.Send(HttpMethod.Post, "api/caumaga/post", ApiFixture.Rows(new { cau_desc = "reso", cau_relaz_0 = 1 }));
            Assert.True(status == 200, body?.ToString());
            JToken cau = body["Data"][0];
            int code = (int)cau["cau_codice"];
            Assert.Equal(next, code);
            Assert.Equal("RESO", (string)cau["cau_desc"]);

            (status, body) = await _api.Get($"api/caumaga/get/{code}");
            Assert.Equal("RESO", (string)body["Data"][0]["cau_desc"]);
            (status, body) = await _api.Get($"api/caumaga/getjoined/{code}");
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Get("api/caumaga/get?search=RESO&inlinecount=true");
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get("api/caumaga/getjoined?search=RESO");
            Assert.True(status == 200, body?.ToString());

            cau["cau_desc"] = "reso cliente";
            (status, body) = await _api.Send(HttpMethod.Put, $"api/caumaga/put/{code}", ApiFixture.Rows(cau));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("RESO CLIENTE", (string)body["Data"][0]["cau_desc"]);
            (status, body) = await _api.Send(Art.Patch, $"api/caumaga/patch/{code}", ApiFixture.Rows(new { cau_dep = 999 }));
            // Patching the reason's warehouse to 999 is refused with DepositoErr. Art.Dep2 is
            // accepted and returned in the patched row.
            Assert.Equal(RsaException.DepositoErr, (int)body["error"]);
            (status, body) = await _api.Send(Art.Patch, $"api/caumaga/patch/{code}", ApiFixture.Rows(new { cau_dep = Art.Dep2 }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(Art.Dep2, (int)body["Data"][0]["cau_dep"]);

            (status, _) = await _api.Send(HttpMethod.Delete, $"api/caumaga/delete/{code}");
            // Once the reason is deleted, a second delete gives 404. Reason 901, which earlier
            // movements use, is answered with 403.
            Assert.Equal(204, status);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/caumaga/delete/{code}");
            Assert.Equal(404, status);
            // a reason in use by movements stays
            (status, body) = await _api.Send(HttpMethod.Delete, "api/caumaga/delete/901");
            Assert.Equal(403, status);
        }

        [Fact]
        public async Task CauMaga_getforsync_rows_round_trip_through_postfromsync()
        {
            await Art.Base(_api);
            // getforsync takes two numbers, 100 and 0 here. The 902 row is posted back with only
            // its code changed to 950, so reading 950 shows 902's description VENDITA. A null ex
            // on the reply row is what the test takes as success.
            var (_, page) = await _api.Get("api/caumaga/getforsync/100/0");
            JToken row = page["Data"].First(r => (int)r["cau_codice"] == 902);
            row["cau_codice"] = 950;
            var (status, body) = await _api.Send(HttpMethod.Post, "api/caumaga/postfromsync", ApiFixture.Rows(row));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(JTokenType.Null, body["Data"][0]["ex"].Type);
            (_, body) = await _api.Get("api/caumaga/get/950");
            Assert.Equal("VENDITA", (string)body["Data"][0]["cau_desc"]);
        }

        [Fact]
        public async Task Lotti_from_sync_are_listed_counted_and_analysed()
        {
            await Art.Articolo(_api, "LOT1", "con lotti", new { ana_gest_lotti = true });
            var lots = ApiFixture.Rows(
                new { lot_codice = "LOT1", lot_lotto = "L1", lot_start = DateTime.Today, lot_scadenza = DateTime.Today.AddDays(30) },
                new { lot_codice = "LOT1", lot_lotto = "L2", lot_start = DateTime.Today, lot_stop = DateTime.Today });
            // L1 expires in 30 days, while L2 has a stop date of today. Of the two lots stored,
            // only L1 is listed by invendita and counted by numinvendita.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/lotti/postfromsync", lots);
            Assert.True(status == 200, body?.ToString());
            Assert.All(body["Data"], r => Assert.Equal(JTokenType.Null, r["ex"].Type));

            (status, body) = await _api.Get("api/lotti/get/LOT1");
            Assert.Equal(2, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get("api/lotti/invendita/LOT1");
            Assert.Equal("L1", (string)body["Data"].Single()["lot_lotto"]);
            (status, body) = await _api.Get("api/lotti/numinvendita/LOT1");
            Assert.Equal(1, (int)body["Data"][0]["result"]);

            // The movement of 8 on lot L1 keeps its lot, while the one on unknown lot NOLOT is
            // refused with LottoErr. That is why the lot analysis for Art.Dep shows 8, not 16, for
            // LOT1.
            var (_, mov) = await _api.Send(HttpMethod.Post, "api/movimenti/post", ApiFixture.Rows(new { mov_codice = "LOT1", mov_cau = 901, mov_dep = Art.Dep, mov_quantita = 8, mov_lotto = "L1" }));
            Assert.Equal("L1", (string)mov["Data"][0]["mov_lotto"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/movimenti/post", ApiFixture.Rows(new { mov_codice = "LOT1", mov_cau = 901, mov_dep = Art.Dep, mov_quantita = 8, mov_lotto = "NOLOT" }));
            Assert.Equal(RsaException.LottoErr, (int)body["error"]);
            (status, body) = await _api.Get($"api/lotti/analisi/{Art.Dep}");
            Assert.True(status == 200, body?.ToString());
            JToken l1 = body["Data"].Single(r => (string)r["lot_codice"] == "LOT1");
            Assert.Equal(8.0, (double)l1["qta"]);

            (_, body) = await _api.Get("api/lotti/getforsync/100/0/2000-01-01");
            Assert.Equal(2, body["Data"].Count(r => (string)r["lot_codice"] == "LOT1"));
        }

        [Fact]
        public async Task Serials_getforsync_rows_round_trip_through_postfromsync()
        {
            await Art.Articolo(_api, "SER1");
            // The serial made through postfromsync is read back from getforsync, flagged
            // ser_disattivata and posted again. The second post must also give a null ex, and the
            // dated listing then shows the flag on the same serial.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/serials/postfromsync", ApiFixture.Rows(new { ser_cod_art = "SER1", ser_serial = "SN-001" }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(JTokenType.Null, body["Data"][0]["ex"].Type);
            var (_, page) = await _api.Get("api/serials/getforsync/100/0");
            JToken row = page["Data"].Single(r => (string)r["ser_serial"] == "SN-001");
            row["ser_disattivata"] = true;
            (status, body) = await _api.Send(HttpMethod.Post, "api/serials/postfromsync", ApiFixture.Rows(row));
            Assert.Equal(JTokenType.Null, body["Data"][0]["ex"].Type);
            (_, page) = await _api.Get("api/serials/getforsync/100/0/2000-01-01");
            Assert.True((bool)page["Data"].Single(r => (string)r["ser_serial"] == "SN-001")["ser_disattivata"]);
        }

        [Fact]
        public async Task VariaCodici_crud_round()
        {
            // Codes are stored upper-cased, and put and patch both return the changed row. A patch
            // that empties vco_old_codice is refused with 400.
            var (status, body) = await _api.Get("api/variacodici/blank");
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Send(HttpMethod.Post, "api/variacodici/post", ApiFixture.Rows(new { vco_old_codice = "vecchio", vco_new_codice = "nuovo" }));
            Assert.True(status == 200, body?.ToString());
            JToken vco = body["Data"][0];
            int code = (int)vco["vco_codice"];
            Assert.Equal("VECCHIO", (string)vco["vco_old_codice"]);
            (status, body) = await _api.Get($"api/variacodici/get/{code}");
            Assert.Equal("NUOVO", (string)body["Data"][0]["vco_new_codice"]);
            (status, body) = await _api.Get("api/variacodici/get?search=VECCHIO&inlinecount=true");
            Assert.Equal(1, (int)body["RecordsTotal"]);

            vco["vco_new_codice"] = "nuovo2";
            (status, body) = await _api.Send(HttpMethod.Put, $"api/variacodici/put/{code}", ApiFixture.Rows(vco));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("NUOVO2", (string)body["Data"][0]["vco_new_codice"]);
            (status, body) = await _api.Send(Art.Patch, $"api/variacodici/patch/{code}", ApiFixture.Rows(new { vco_new_codice = "nuovo3" }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("NUOVO3", (string)body["Data"][0]["vco_new_codice"]);
            (status, _) = await _api.Send(Art.Patch, $"api/variacodici/patch/{code}", ApiFixture.Rows(new { vco_old_codice = "" }));
            Assert.Equal(400, status);

            (status, _) = await _api.Send(HttpMethod.Delete, $"api/variacodici/delete/{code}");
            Assert.Equal(204, status);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/variacodici/delete/{code}");
            Assert.Equal(404, status);

            // A deletion variation has no new code.
            (status, body) = await _api.Send(HttpMethod.Post, "api/variacodici/post", ApiFixture.Rows(new { vco_old_codice = "dacancellare", vco_new_codice = (string)null }));
            // A missing new code is accepted, but a missing old code is refused with 400.
            Assert.True(status == 200, body?.ToString());
            (status, _) = await _api.Send(HttpMethod.Post, "api/variacodici/post", ApiFixture.Rows(new { vco_old_codice = (string)null, vco_new_codice = "nuovo" }));
            Assert.Equal(400, status);
        }

        [Fact]
        public async Task VariaCodici_applica_renames_and_deletes_articles_as_the_sync_service_asks()
        {
            // OLDCOD gets a barcode, a price on list 1 and a movement of 2, so the rename can be
            // seen to carry all three over to NEWCOD.
            await Art.Articolo(_api, "OLDCOD");
            await Art.Articolo(_api, "DELCOD");
            await _api.Send(HttpMethod.Post, "api/barcode/post", ApiFixture.Rows(new { bar_barcode = "OLDBAR", bar_codart = "OLDCOD" }));
            await _api.Send(HttpMethod.Post, "api/listini/post", ApiFixture.Rows(new { lis_codice = 1, lis_art = "OLDCOD", lis_prezzo = 3 }));
            await Art.Movimento(_api, "OLDCOD", 901, 2);
            // rows as another site's getforsync sends them
            var (status, body) = await _api.Send(HttpMethod.Post, "api/variacodici/postfromsync", ApiFixture.Rows(
                new { vco_codice = 500, vco_old_codice = "OLDCOD", vco_new_codice = "NEWCOD" },
                new { vco_codice = 501, vco_old_codice = "DELCOD", vco_new_codice = "" }));
            // The sync rows keep their own codes, 500 and 501. Row 501 has an empty new code and
            // stands for a deletion.
            Assert.True(status == 200, body?.ToString());
            Assert.All(body["Data"], r => Assert.Equal(JTokenType.Null, r["ex"].Type));

            // DataSync.VariaCodici posts with no body
            (status, body) = await _api.Send(HttpMethod.Post, "api/variacodici/applica");
            Assert.True(status == 200, body?.ToString());
            // applica returns a number in Data[0], and the test asks only that it be at least 7.
            // Afterwards both old codes give 500 on a direct read. The barcode, the list price and
            // the stock of 2 are found under NEWCOD, and row 500 has vco_applicato set.
            Assert.True((int)body["Data"][0] >= 7);
            (status, _) = await _api.Get("api/articoli/get/OLDCOD");
            Assert.Equal(500, status);
            (status, _) = await _api.Get("api/articoli/get/DELCOD");
            Assert.Equal(500, status);
            (_, body) = await _api.Get("api/barcode/getbyid/OLDBAR");
            Assert.Equal("NEWCOD", (string)body["Data"][0]["bar_codart"]);
            (_, body) = await _api.Get("api/listini/getlisart/1/NEWCOD");
            Assert.Equal(1, (int)body["RecordsTotal"]);
            Assert.Equal(2.0, await Esistenza("NEWCOD"));
            (_, body) = await _api.Get("api/variacodici/get/500");
            Assert.NotEqual(JTokenType.Null, body["Data"][0]["vco_applicato"].Type);

            // applied once only
            (status, body) = await _api.Send(HttpMethod.Post, "api/variacodici/applica");
            // A second applica returns 0. Row 501, already applied, is still listed by getforsync.
            Assert.Equal(0, (int)body["Data"][0]);
            (_, body) = await _api.Get("api/variacodici/getforsync/100/0/2000-01-01");
            Assert.Contains(body["Data"], r => (int)r["vco_codice"] == 501);
        }

        [Fact]
        public async Task InterrogaArt_gives_stock_and_movements_by_warehouse()
        {
            await Art.Articolo(_api, "INT1", "interroga");
            await Art.Movimento(_api, "INT1", 901, 10);
            await Art.Movimento(_api, "INT1", 902, 3);
            await Art.Movimento(_api, "INT1", 901, 1, dep: Art.Dep2);
            // The article has loads of 10 and a sale of 3 in Art.Dep, plus a minimum stock of 5.
            // That gives esistenza 7 and differenza 7 − 5 = 2.
            _api.Sql("INSERT INTO admin.artubica (ubi_dep, ubi_art, ubi_scorta_min) VALUES (" + Art.Dep + ", 'INT1', 5)");
            int y = DateTime.Today.Year;
            // The enquiry covers the whole current year. The load of 1 on Art.Dep2 appears only
            // under that warehouse.
            var (status, body) = await _api.Get($"api/interrogaart/get/INT1/{y}-01-01/{y}-12-31");
            Assert.True(status == 200, body?.ToString());
            JToken dep1 = body["Data"][0]["dep_list"].Single(d => (int)d["dep_cod"] == Art.Dep);
            Assert.Equal("INTERROGA", (string)body["Data"][0]["desc"]);
            Assert.Equal(7.0, (double)dep1["esistenza"]);
            Assert.Equal(2.0, (double)dep1["differenza"]);
            Assert.Equal(10.0, (double)dep1["qta_caricata"]);
            Assert.Equal(3.0, (double)dep1["qta_scaricata"]);
            Assert.Equal(1.0, (double)body["Data"][0]["dep_list"].Single(d => (int)d["dep_cod"] == Art.Dep2)["esistenza"]);
            // found through its barcode, the article shows the same stock
            await _api.Send(HttpMethod.Post, "api/barcode/post", ApiFixture.Rows(new { bar_barcode = "INT1BAR", bar_codart = "INT1" }));
            (status, body) = await _api.Get($"api/interrogaart/get/INT1BAR/{y}-01-01/{y}-12-31");
            Assert.Equal(7.0, (double)body["Data"][0]["dep_list"].Single(d => (int)d["dep_cod"] == Art.Dep)["esistenza"]);
            (status, _) = await _api.Get($"api/interrogaart/get/NESSUNO/{y}-01-01/{y}-12-31");
            // An unknown code gives 500.
            Assert.Equal(500, status);
        }

        [Fact]
        public async Task Etichette_render_the_shipped_template_for_each_load_row()
        {
            await Art.Articolo(_api, "ETI1", "etichetta");
            await _api.Send(HttpMethod.Post, "api/listini/post", ApiFixture.Rows(new { lis_codice = 1, lis_art = "ETI1", lis_prezzo = 10 }));
            // The load of 2.1 carries load number 7001. The label call then uses that number with
            // the year to find the load's rows.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/movimenti/post", ApiFixture.Rows(new { mov_codice = "ETI1", mov_cau = 901, mov_dep = Art.Dep, mov_quantita = 2.1, mov_num_car = 7001 }));
            Assert.True(status == 200, body?.ToString());
            int anno = (int)body["Data"][0]["mov_anno"];
            // dit_listino is set to 1 only for the label calls, and the finally sets it back to 0
            // even if an assertion throws.
            ArticoliTests.DitteDbSet(d => d.dit_listino = 1);
            try
            {
                (status, body) = await _api.Get($"api/etichette/{anno}/7001");
                Assert.True(status == 200, body?.ToString());
                string eti = (string)body["Data"].Single();
                Assert.Contains("^FDETICHETTA^FS", eti);
                Assert.Contains("^FDETI1^FS", eti);
                // A quantity of 2.1 asks for 3 copies. The list price 10 is expected as 12.2 (10 ×
                // 1.22), built with ToString("C") so the check follows the current culture's
                // currency format.
                Assert.Contains("^PQ3", eti);
                Assert.Contains(12.2.ToString("C"), eti);
                (status, body) = await _api.Send(HttpMethod.Post, "api/etichette/post/0", ApiFixture.Rows(new { codice = "ETI1", formato = 0, quantita = 4 }, new { codice = "X", formato = 0, quantita = 1 }));
                Assert.True(status == 200, body?.ToString());
                Assert.Equal(2, (int)body["RecordsTotal"]);
                Assert.Contains("^FDETICHETTA^FS", (string)body["Data"][0]);
                Assert.Contains("^PQ4", (string)body["Data"][0]);
                Assert.Contains(12.2.ToString("C"), (string)body["Data"][0]);
                Assert.Contains("^FDX^FS", (string)body["Data"][1]);
            }
            finally
            {
                ArticoliTests.DitteDbSet(d => d.dit_listino = 0);
            }

            (status, body) = await _api.Send(HttpMethod.Post, "api/etichette/post/9", ApiFixture.Rows(new { codice = "X" }));
            // Format 9 has no template file and is refused with TemplateFileNotFoundErr.
            Assert.Equal(RsaException.TemplateFileNotFoundErr, (int)body["error"]);
        }
    }
}
