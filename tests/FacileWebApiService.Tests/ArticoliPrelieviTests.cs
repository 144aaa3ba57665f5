/*
 * Drives the HTTP API end to end through the shared ApiFixture for picking, boxes, box picks,
 * inventory counts, promotions, orders, goods in transit and rentals. Where no route creates the
 * data a test needs, it writes the rows straight into the database with SQL, then calls the routes
 * and checks the status code and the JSON envelope (Data array, RecordsTotal, error code).
 * Documento writes an order header with one row, and the box, order, pick and goods-in-transit
 * tests build on it. Each test uses its own document numbers, article codes and handheld codes, so
 * the tests do not read each other's rows in the shared database.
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
    /// Picking, boxes, counts, promotions, customer orders, goods in transit and rentals.
    /// Documents (admin.fatture2/fatrow2) are inserted in SQL: DocumentiTests covers their routes.
    /// </summary>
    [Collection("api")]
    public class ArticoliPrelieviTests
    {
        /// <summary>
        /// Fixture that xUnit injects for the "api" collection; it gives the Get and Send HTTP
        /// helpers and the raw Sql access every test here uses.
        /// </summary>
        private readonly ApiFixture _api;
        public ArticoliPrelieviTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Read again on each use; the rows Documento inserts and the routes that look them up by
        /// year must use the same value.
        /// </summary>
        private static int Anno => DateTime.Today.Year;

        /// <summary>
        /// Inserts a header in admin.fatture2 and one row in admin.fatrow2 under the same year,
        /// type and number, so routes that join header and rows find both. Type 9 sets fat_rel to 1
        /// and every other type sets 0; fat_mag 901 and fat_pag 701 are fixed. The row has qta
        /// ordered, rig_qevasa 0 and price 3. Example: Documento(7, 9005, 0, "ORD1", 4) gives
        /// document 9005 of type 7 with a row of 4 ORD1 in depot Art.Dep.
        /// </summary>
        private void Documento(int tipo, int num, int inte, string art, double qta, int status = 1, int dep = Art.Dep)
        {
            // Both statements go in one Sql call. art is placed between quotes in the SQL text, so
            // the codes passed must not contain a quote.
            _api.Sql($@"INSERT INTO admin.fatture2 (fat_anno, fat_tipo, fat_n_doc, fat_d_doc, fat_status, fat_rel, fat_rag, fat_inte, fat_dep_origine, fat_sez, fat_mag, fat_in_transito, fat_pag)
                VALUES ({Anno}, {tipo}, {num}, CURRENT_DATE, {status}, {(tipo == 9 ? 1 : 0)}, 0, {inte}, {dep}, 1, 901, false, 701);
                INSERT INTO admin.fatrow2 (rig_anno, rig_tipo, rig_n_doc, rig_d_ins, rig_t_ins, rig_art, rig_newdes, rig_qta, rig_qevasa, rig_iva, rig_dep, rig_colli, rig_colli_evasi, rig_coef_mol, rig_coef_mol2, rig_tara, rig_prezzo)
                VALUES ({Anno}, {tipo}, {num}, CURRENT_DATE, '10:00:00', '{art}', 'RIGA {art}', {qta}, 0, 22, {dep}, 0, 0, 1, 1, 0, 3)");
        }

        [Fact]
        public async Task Picking_crud_round_sums_reads_of_one_barcode()
        {
            await Art.Articolo(_api, "PICK1");
            // The blank route only has to answer 200; its content is not checked.
            var (status, body) = await _api.Get("api/picking/blank");
            Assert.Equal(200, status);
            (status, body) = await _api.Send(HttpMethod.Post, "api/picking/post", ApiFixture.Rows(new { pic_barcode = "PICK1", pic_pal_cod = 3, pic_pal_desc = "palmare", pic_quantita = 2, pic_verify = true }));
            Assert.True(status == 200, body?.ToString());
            JToken pic = body["Data"][0];
            int code = (int)pic["pic_codice"];
            (status, body) = await _api.Send(HttpMethod.Post, "api/picking/post", ApiFixture.Rows(new { pic_barcode = "PICK1", pic_pal_cod = 3, pic_quantita = 3 }));
            // A second read of the same barcode on the same handheld, without pic_verify, lands on
            // the same record: the code stays the same and the quantities add up, 2 + 3 = 5.
            Assert.Equal(code, (int)body["Data"][0]["pic_codice"]);
            Assert.Equal(5.0, (double)body["Data"][0]["pic_quantita"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/picking/post", ApiFixture.Rows(new { pic_barcode = "NESSUNO", pic_pal_cod = 3, pic_quantita = 1, pic_verify = true }));
            // With pic_verify, a barcode that was never created is refused with 500.
            Assert.Equal(500, status);

            (status, body) = await _api.Get("api/picking/getpalmari");
            Assert.True(status == 200, body?.ToString());
            // The handheld list shows the code as three digits and the description in upper case,
            // with a count in brackets; the count is 1 here, while handheld 3 holds its single
            // record.
            Assert.Equal("003 - PALMARE (1)", (string)body["Data"].Single(p => (int)p["pic_pal_cod"] == 3)["pic_pal_desc"]);
            (status, body) = await _api.Get("api/picking/palmare/3");
            Assert.Single(body["Data"]);
            (status, body) = await _api.Get("api/picking/get");
            Assert.Contains(body["Data"], p => (int)p["pic_codice"] == code);
            (status, body) = await _api.Get($"api/picking/get/{code}");
            pic = body["Data"][0];
            // Put sends back the whole record just read with only the quantity changed, while the
            // patch below sends only the field to change.
            pic["pic_quantita"] = 7;
            (status, body) = await _api.Send(HttpMethod.Put, $"api/picking/put/{code}", ApiFixture.Rows(pic));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(7.0, (double)body["Data"][0]["pic_quantita"]);
            (status, body) = await _api.Send(Art.Patch, $"api/picking/patch/{code}", ApiFixture.Rows(new { pic_quantita = 8 }));
            Assert.Equal(8.0, (double)body["Data"][0]["pic_quantita"]);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/picking/delete/{code}");
            // Picking delete answers 200, while the box, box pick and count deletes in this class
            // answer 204.
            Assert.Equal(200, status);
            (status, _) = await _api.Get($"api/picking/get/{code}");
            Assert.Equal(404, status);

            await _api.Send(HttpMethod.Post, "api/picking/post", ApiFixture.Rows(new { pic_barcode = "X1", pic_pal_cod = 4, pic_quantita = 1 }, new { pic_barcode = "X2", pic_pal_cod = 4, pic_quantita = 1 }));
            // Reads of one barcode that arrive together are summed in one record.
            var together = await Task.WhenAll(Enumerable.Range(0, 8).Select(i => Task.Run(() => _api.Send(HttpMethod.Post, "api/picking/post", ApiFixture.Rows(new { pic_barcode = "Y1", pic_pal_cod = 4, pic_pal_desc = "palmare", pic_quantita = 1 })))));
            // Eight posts run at once on thread-pool tasks. Each must succeed, and the check below
            // expects one record with quantity 8, so concurrent reads of Y1 must neither fail nor
            // create a second record.
            Assert.All(together, r => Assert.True(r.Status == 200, r.Body?.ToString()));
            (_, body) = await _api.Get("api/picking/palmare/4");
            Assert.Equal(8.0, (double)body["Data"].Single()["pic_quantita"]);
            (status, body) = await _api.Send(HttpMethod.Delete, "api/picking/deleteall/4");
            // deleteall empties handheld 4 in one call, and the list that follows reports
            // RecordsTotal 0.
            Assert.True(status == 200, body?.ToString());
            (_, body) = await _api.Get("api/picking/palmare/4");
            Assert.Equal(0, (int)body["RecordsTotal"]);
        }

        [Fact]
        public async Task Box_and_prelievibox_crud_rounds()
        {
            await Art.Articolo(_api, "PICK2");
            // Order 9077 of type 7 must exist before boxes and picks are attached to it.
            Documento(7, 9077, 0, "PICK2", 3);
            var (status, body) = await _api.Get("api/box/blank");
            Assert.Equal(200, status);
            (status, body) = await _api.Send(HttpMethod.Post, "api/box/post", ApiFixture.Rows(new { box_anno = Anno, box_tipo = 7, box_n_doc = 9077 }, new { box_anno = Anno, box_tipo = 7, box_n_doc = 9077 }));
            Assert.True(status == 200, body?.ToString());
            // Two boxes for the same document, posted in one request, are numbered in order, 1 and
            // 2.
            Assert.Equal(new[] { 1, 2 }, body["Data"].Select(b => (int)b["box_box"]));
            int code = (int)body["Data"][0]["box_codice"];
            (status, body) = await _api.Get($"api/box/getlastbox/{Anno}/7/9077");
            Assert.True(status == 200, body?.ToString());
            // getlastbox returns only the highest-numbered box of the document, here 2.
            Assert.Equal(2, (int)body["Data"].Single()["box_box"]);
            (status, body) = await _api.Get("api/box/get");
            Assert.Contains(body["Data"], b => (int)b["box_codice"] == code);
            (status, body) = await _api.Get($"api/box/get/{code}");
            JToken box = body["Data"][0];
            box["box_box"] = 5;
            (status, body) = await _api.Send(HttpMethod.Put, $"api/box/put/{code}", ApiFixture.Rows(box));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Send(Art.Patch, $"api/box/patch/{code}", ApiFixture.Rows(new { box_n_doc = 9078 }));
            // Document 9078 was never inserted, and a patch that moves the box to it is answered
            // with the NotFoundErr code, while the patch of box_box alone succeeds.
            Assert.Equal(RsaException.NotFoundErr, (int)body["error"]);
            (status, body) = await _api.Send(Art.Patch, $"api/box/patch/{code}", ApiFixture.Rows(new { box_box = 3 }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(3, (int)body["Data"][0]["box_box"]);
            (status, body) = await _api.Get("api/prelievibox/blank");
            Assert.Equal(200, status);
            (status, body) = await _api.Send(HttpMethod.Post, "api/prelievibox/post", ApiFixture.Rows(new { prl_anno = Anno, prl_tipo = 7, prl_n_doc = 9077, prl_d_ins = DateTime.Today, prl_t_ins = "10:00:00", prl_art = "pick2", prl_desc = "prelievo", prl_lotto = "", prl_qta = 2, prl_box = code }));
            Assert.True(status == 200, body?.ToString());
            JToken prl = body["Data"][0];
            int prlCode = (int)prl["prl_codice"];
            (status, body) = await _api.Get($"api/prelievibox/getprelievi/{Anno}/7/9077/1");
            Assert.Equal("PICK2", (string)body["Data"].Single()["prl_art"]);
            (status, body) = await _api.Get("api/prelievibox/get");
            Assert.Contains(body["Data"], p => (int)p["prl_codice"] == prlCode);
            (status, body) = await _api.Get($"api/prelievibox/get/{prlCode}");
            prl = body["Data"][0];
            prl["prl_qta"] = 3;
            (status, body) = await _api.Send(HttpMethod.Put, $"api/prelievibox/put/{prlCode}", ApiFixture.Rows(prl));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Send(Art.Patch, $"api/prelievibox/patch/{prlCode}", ApiFixture.Rows(new { prl_desc = " " }));
            // A description made of a single space is refused with 400.
            Assert.Equal(400, status);
            (status, body) = await _api.Send(Art.Patch, $"api/prelievibox/patch/{prlCode}", ApiFixture.Rows(new { prl_qta = 4 }));
            Assert.Equal(4.0, (double)body["Data"][0]["prl_qta"]);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/prelievibox/delete/{prlCode}");
            // Delete answers 204 the first time and 404 once the record is gone. The pick is
            // deleted before the box it points to.
            Assert.Equal(204, status);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/prelievibox/delete/{prlCode}");
            Assert.Equal(404, status);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/box/delete/{code}");
            Assert.Equal(204, status);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/box/delete/{code}");
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Invelett_crud_round()
        {
            await Art.Articolo(_api, "INV1");
            var (status, body) = await _api.Get("api/invelett/blank");
            Assert.Equal(200, status);
            (status, body) = await _api.Send(HttpMethod.Post, "api/invelett/post", ApiFixture.Rows(new { inv_codice = "inv1", inv_qta = 3, inv_dep = Art.Dep }));
            Assert.True(status == 200, body?.ToString());
            JToken inv = body["Data"][0];
            int serial = (int)inv["inv_serial"];
            Assert.Equal("INV1", (string)inv["inv_codice"]);
            (status, body) = await _api.Get("api/invelett/get");
            Assert.Contains(body["Data"], r => (int)r["inv_serial"] == serial);
            (status, body) = await _api.Get($"api/invelett/get/{serial}");
            inv = body["Data"][0];
            inv["inv_qta"] = 5;
            (status, body) = await _api.Send(HttpMethod.Put, $"api/invelett/put/{serial}", ApiFixture.Rows(inv));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(5.0, (double)body["Data"][0]["inv_qta"]);
            (status, body) = await _api.Send(Art.Patch, $"api/invelett/patch/{serial}", ApiFixture.Rows(new { inv_qta = 6 }));
            Assert.Equal(6.0, (double)body["Data"][0]["inv_qta"]);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/invelett/delete/{serial}");
            Assert.Equal(204, status);
            (status, _) = await _api.Get($"api/invelett/get/{serial}");
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Promozioni_blank_list_sync_and_delete()
        {
            await Art.Articolo(_api, "PROMO1");
            // blank/A returns a new header for register A with a fresh prt_codice. The test fills
            // in the description and one row, and the same token is then used as the synced
            // promotion.
            var (status, body) = await _api.Get("api/promozioni/blank/A");
            Assert.True(status == 200, body?.ToString());
            JToken promo = body["Data"][0];
            int code = (int)promo["header"]["prt_codice"];
            promo["header"]["prt_desc"] = "SALDI";
            promo["rows"] = new JArray(JObject.FromObject(new { prm_prt = code, prm_art = "PROMO1", prm_desc = "RIGA" }));
            (status, _) = await _api.Get("api/promozioni/blank/1");
            // A register given as a digit is refused with 400.
            Assert.Equal(400, status);
            // A register with no promotions yet starts from its own first number.
            (status, body) = await _api.Get("api/promozioni/blank/B");
            Assert.Equal(10000001, (int)body["Data"][0]["header"]["prt_codice"]);

            // a promotion comes from another site through postfromsync, twice
            for (int i = 0; i < 2; i++)
            {
                (status, body) = await _api.Send(HttpMethod.Post, "api/promozioni/postfromsync", ApiFixture.Rows(promo));
                // Sending the same promotion twice must fail neither time. Each answer carries a
                // null ex, and the sync list below still shows exactly one row, so the second send
                // does not add rows.
                Assert.True(status == 200, body?.ToString());
                Assert.Equal(JTokenType.Null, body["Data"][0]["ex"].Type);
            }
            (status, body) = await _api.Get("api/promozioni/getforsync/100/0");
            // The synced promotion appears in the sync list with the single row it was sent with.
            Assert.Single(body["Data"].Single(p => (int)p["header"]["prt_codice"] == code)["rows"]);
            (status, body) = await _api.Get("api/promozioni/get?search=SALDI&inlinecount=true");
            Assert.True(status == 200, body?.ToString());
            // SALDI was set only on this header, so the search with inlinecount counts exactly one
            // record.
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (status, _) = await _api.Get("api/promozioni/get?filter=1=1; DROP TABLE admin.promote1");
            // A filter that carries a second SQL statement is answered with 500.
            Assert.Equal(500, status);

            (status, _) = await _api.Send(HttpMethod.Delete, $"api/promozioni/delete/{code}");
            Assert.Equal(204, status);
            (status, body) = await _api.Get("api/promozioni/getforsync/100/0/2000-01-01");
            // After the delete the promotion is missing from the sync list even with the date
            // segment; a missing Data is read as an empty array.
            Assert.DoesNotContain(body["Data"] ?? new JArray(), p => (int)p["header"]["prt_codice"] == code);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/promozioni/delete/{code}");
            // A second delete of the same code gives 404.
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Ordini_lists_and_reads_customer_orders()
        {
            await Art.Articolo(_api, "ORD1");
            // Order 9005 is written with 4 units of ORD1 and nothing fulfilled, so it appears in
            // both the full list and the list of orders still to fulfil.
            Documento(7, 9005, 0, "ORD1", 4);
            var (status, body) = await _api.Get("api/ordini/get");
            Assert.True(status == 200, body?.ToString());
            Assert.Contains(body["Data"], o => (int)o["fat_n_doc"] == 9005);
            (status, body) = await _api.Get("api/ordini/9005");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(7, (int)body["Data"][0]["fat_tipo"]);
            (status, body) = await _api.Get("api/ordini/9005/a");
            Assert.Equal(9005, (int)body["Data"][0]["fat_n_doc"]);
            (status, _) = await _api.Get("api/ordini/9005/ab");
            Assert.Equal(400, status);
            (status, _) = await _api.Get("api/ordini/999999");
            Assert.Equal(404, status);
            (status, body) = await _api.Get("api/ordini/getdaevadere");
            Assert.True(status == 200, body?.ToString());
            Assert.Contains(body["Data"], o => (int)o["fat_n_doc"] == 9005);
            // post, put and delete of an order are not implemented: they answer with no content
            (status, _) = await _api.Send(HttpMethod.Post, "api/ordini/post", "x");
            Assert.Equal(204, status);
            (status, _) = await _api.Send(HttpMethod.Put, "api/ordini/put/5", "x");
            Assert.Equal(204, status);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/ordini/delete/5");
            Assert.Equal(204, status);
        }

        [Fact]
        public async Task Pick_turns_the_picked_rows_of_an_order_into_a_ddt_an_invoice_or_a_proforma()
        {
            await Art.Articolo(_api, "PICKDOC");
            // Customer 741 and payment 701 match the fat_inte that Documento gets below and the
            // fat_pag 701 it always writes. ON CONFLICT DO NOTHING lets the inserts run again on a
            // database that already has them.
            _api.Sql(@"INSERT INTO admin.clienti1 (cli_codice, cli_desc) VALUES (741, 'CLIENTE PICK') ON CONFLICT DO NOTHING;
                INSERT INTO admin.pagament (pag_codice, pag_desc, pag_rate, pag_inizio, pag_periodicita, pag_tipo_scadenza, pag_tipo_pag) VALUES (701, 'RIMESSA DIRETTA', 1, 0, 0, 'DF', 0) ON CONFLICT DO NOTHING");
            // One pass for each job, each on its own order number, with one box holding one pick
            // of the whole ordered quantity, 2 of 2.
            foreach (var (job, num) in new[] { ("postddt", 9041), ("postfat", 9042), ("postfpf", 9043) })
            {
                Documento(7, num, 741, "PICKDOC", 2);
                var (status, body) = await _api.Send(HttpMethod.Post, "api/box/post", ApiFixture.Rows(new { box_anno = Anno, box_tipo = 7, box_n_doc = num }));
                int box = (int)body["Data"][0]["box_codice"];
                (status, body) = await _api.Send(HttpMethod.Post, "api/prelievibox/post", ApiFixture.Rows(new
                {
                    prl_anno = Anno, prl_tipo = 7, prl_n_doc = num, prl_d_ins = DateTime.Today, prl_t_ins = "10:00:00",
                    prl_art = "PICKDOC", prl_desc = "RIGA PICKDOC", prl_lotto = "", prl_qta = 2, prl_box = box
                }));
                Assert.True(status == 200, body?.ToString());
                (status, body) = await _api.Send(HttpMethod.Post, $"api/pick/{job}", ApiFixture.Rows(new { doc_anno = Anno, doc_tipo = 7, doc_num = num, doc_chiudi = 1 }));
                Assert.True(status == 200, job + " " + body);
                Assert.Single(body["Data"][0]["doc_desc"]);
                (_, body) = await _api.Get($"api/prelievibox/getprelievi/{Anno}/7/{num}/1");
                Assert.Equal(0, (int)body["RecordsTotal"]);
                // the order is closed now
                (status, body) = await _api.Send(HttpMethod.Post, $"api/pick/{job}", ApiFixture.Rows(new { doc_anno = Anno, doc_tipo = 7, doc_num = num }));
                // Running the same job again on the order is answered with the StatusErr code.
                Assert.Equal(RsaException.StatusErr, (int)body["error"]);
            }
            var (st, _) = await _api.Send(HttpMethod.Post, "api/pick/postfpf", new { RecordsTotal = 0, Data = new object[0] });
            // A request with no rows at all is refused with 400.
            Assert.Equal(400, st);
        }

        [Fact]
        public async Task MerceInTransito_lists_orders_and_loads_an_order_into_stock()
        {
            await Art.Articolo(_api, "TRANS1");
            _api.Sql("INSERT INTO admin.fornito1 (for_codice, for_desc) VALUES (761, 'FORNITORE TRANSITO') ON CONFLICT DO NOTHING");
            // Type 9 makes Documento set fat_rel to 1. Supplier 761 becomes fat_inte, and
            // getorders returns that supplier's name with the order.
            Documento(9, 9061, 761, "TRANS1", 5);
            var (status, body) = await _api.Get($"api/merceintransito/getorders/{Art.Dep}");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("FORNITORE TRANSITO", (string)body["Data"].Single(o => (int)o["fat_n_doc"] == 9061)["for_desc"]);
            (status, body) = await _api.Get($"api/merceintransito/getrows/{Anno}/9/9061");
            Assert.True(status == 200, body?.ToString());
            // The single row of the document is reused below as the row to load, so it keeps every
            // field getrows returned.
            JObject row = (JObject)body["Data"].Single();
            Assert.Equal("TRANS1", (string)row["rig_art"]);
            (status, body) = await _api.Get($"api/merceintransito/getddt/{Art.Dep}/{Anno}-01-01/{Anno}-12-31");
            Assert.True(status == 200, body?.ToString());

            // dit_mag_acquisti is set to 901, the fat_mag Documento writes, and is put back to 0
            // in finally, so the later tests find it at 0 even if an assertion fails.
            ArticoliTests.DitteDbSet(d => d.dit_mag_acquisti = 901);
            try
            {
                row["rig_anno"] = Anno;
                row["rig_d_ins"] = DateTime.Today;
                row["rig_t_ins"] = "10:00:00";
                // QtaConsegna 5 delivers the whole quantity ordered; year, date and time are added
                // to the row before it is posted.
                row["QtaConsegna"] = 5;
                (status, body) = await _api.Send(HttpMethod.Post, "api/merceintransito/post", ApiFixture.Rows(new
                {
                    anno = Anno, tipo = 2, n_doc = "DDT 61", d_doc = DateTime.Today, dep_arrivo = Art.Dep, reg_arrivo = "C", row_list = new[] { row }
                }));
                Assert.True(status == 200, body?.ToString());
                int numCar = (int)body["Data"][0]["num_car"];
                // With all 5 ordered units delivered, the answer sets doc_remove, and the stock of
                // TRANS1 in the depot reads 5 afterwards.
                Assert.True((bool)body["Data"][0]["doc_remove"]);
                var (_, art) = await _api.Get($"api/articoli/getfulljoinedbyid/TRANS1/{Art.Dep}");
                Assert.Equal(5.0, (double)art["Data"][0]["esistenza"]);

                // one more row on the load
                (status, body) = await _api.Send(HttpMethod.Post, "api/merceintransito/addmovtocar", ApiFixture.Rows(new { mov_codice = "TRANS1", mov_quantita = 2, mov_prezzo = 3, mov_num_car = numCar }));
                Assert.True(status == 200, body?.ToString());
                (_, art) = await _api.Get($"api/articoli/getfulljoinedbyid/TRANS1/{Art.Dep}");
                // The extra movement of 2 on load numCar raises the stock from 5 to 7.
                Assert.Equal(7.0, (double)art["Data"][0]["esistenza"]);
                (status, _) = await _api.Send(HttpMethod.Post, "api/merceintransito/addmovtocar", ApiFixture.Rows(new { mov_codice = "TRANS1", mov_quantita = 2 }));
                // Without mov_num_car the movement has no load to join, and the request is refused
                // with 400.
                Assert.Equal(400, status);
            }
            finally
            {
                ArticoliTests.DitteDbSet(d => d.dit_mag_acquisti = 0);
            }
        }

        [Fact]
        public async Task Noleggi_lists_rental_units_with_their_state()
        {
            // Two units in depot 701: unit 701 has ris_tipologia 0, ris_stato 0 and is not locked;
            // unit 702 has tipologia 1, stato 1 and is locked. Only unit 701 has a rental, to
            // customer 771, ending in five days.
            _api.Sql($@"INSERT INTO admin.risorse (ris_codice, ris_tipo, ris_desc, ris_dep, ris_serial, ris_cod_ident, ris_stato, ris_tipologia, ris_locked, ris_counter_0, ris_valore)
                VALUES (701, 0, 'MULETTO', 701, 'SN1', 'ID1', 0, 0, false, 12, 1000), (702, 0, 'CARRELLO', 701, 'SN2', 'ID2', 1, 1, true, 0, 50);
                INSERT INTO admin.clienti1 (cli_codice, cli_desc, cli_citta) VALUES (771, 'NOLEGGIATORE', 'ROMA') ON CONFLICT DO NOTHING;
                INSERT INTO admin.risnolo (nol_anno, nol_cno, nol_tipo_ris, nol_cod_ris, nol_cli, nol_dst, nol_stop, nol_n_ddt_in) VALUES ({Anno}, 3, 0, 701, 771, 0, CURRENT_DATE + 5, 0)");
            var (status, body) = await _api.Get("api/noleggi/get");
            Assert.True(status == 200, body?.ToString());
            JToken muletto = body["Data"].Single(r => (int)r["rno_codice"] == 701);
            // ris_tipologia 0 reads as MEZZO and 1 as ACCESSORIO. rno_ult_cli is the name of the
            // customer on the rental. rno_status is NO for unit 701 and SI for unit 702, which
            // differ in both ris_stato and ris_locked.
            Assert.Equal("MEZZO", (string)muletto["rno_tipologia"]);
            Assert.Equal("NOLEGGIATORE", (string)muletto["rno_ult_cli"]);
            Assert.Equal("NO", (string)muletto["rno_status"]);
            JToken carrello = body["Data"].Single(r => (int)r["rno_codice"] == 702);
            Assert.Equal("ACCESSORIO", (string)carrello["rno_tipologia"]);
            Assert.Equal("SI", (string)carrello["rno_status"]);
        }
    }
}
