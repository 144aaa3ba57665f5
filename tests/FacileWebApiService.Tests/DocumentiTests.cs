/*
 * Exercises the documents API end to end through the shared ApiFixture, with every header and row
 * naming registries that the constructor seeds straight into SQL. NewDoc fetches a blank header,
 * fills holder, reasons and payment, and posts it. AddRow does the same for a row keyed on that
 * header. Read and Save go back to the stored copy, so later writes carry its current last update.
 * Each fact builds its own documents from these helpers and drives one part of the lifecycle
 * (insertion, confirmation, cancellation, duplication, deletion), checking status codes and the
 * Data rows returned.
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
    /// Documents (api/documenti): header and rows made through the API on registries inserted in
    /// SQL (codes 8xx, no endpoint of this part makes them).
    /// </summary>
    [Collection("api")]
    public class DocumentiTests
    {
        /// <summary>
        /// Every registry code is 801, so headers and rows built from these constants point at the
        /// rows the constructor seeds with that code. Art is the plain article seeded with it.
        /// </summary>
        internal const int Cli = 801, For = 801, Pag = 801, Cau = 801, Cac = 801, Iva = 801, Dep = 801, Age = 801;
        internal const string Art = "DOCART";
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so the constructor runs many
        /// times. This lock and the static flag make the seeding SQL run once per process, even if
        /// instances are built on several threads.
        /// </summary>
        private static readonly object SeedLock = new object();
        private static bool _seeded;
        internal readonly ApiFixture _api;
        /// <summary>
        /// Today's year, fixed when the type is first used. Routes and the seeded contract rows use
        /// it as the year of the documents being made.
        /// </summary>
        internal static readonly int Anno = DateTime.Today.Year;

        public DocumentiTests(ApiFixture api)
        {
            // Kept before the seed check, so every instance has the fixture even when it skips
            // seeding.
            _api = api;
            lock (SeedLock)
            {
                if (_seeded)
                    return;
                // Each insert carries ON CONFLICT DO NOTHING, so running this against a database
                // that already holds the rows is harmless. Payments 802 and 1 exist for the
                // changepag tests. VAT 801 at 22 drives every expected total: 20 net gives 24.4.
                // The distinta row makes DOCKIT a kit holding DOCART, for the production-order
                // test.
                api.Sql(@"
INSERT INTO admin.clienti1 (cli_codice, cli_desc, cli_rag_soc1, cli_piva, cli_codfis, cli_indirizzo, cli_citta, cli_cap, cli_prov, cli_naz, cli_cod_destinatario, cli_pag, cli_age)
  VALUES (801, 'CLIENTE DOC', 'CLIENTE DOC', '01234567890', '01234567890', 'VIA ROMA 1', 'ROMA', '00100', 'RM', 'IT', 'ABC1234', 801, 801) ON CONFLICT DO NOTHING;
INSERT INTO admin.fornito1 (for_codice, for_desc, for_rag_soc1) VALUES (801, 'FORNITORE DOC', 'FORNITORE DOC') ON CONFLICT DO NOTHING;
INSERT INTO admin.agenti1 (age_codice, age_desc) VALUES (801, 'AGENTE DOC') ON CONFLICT DO NOTHING;
INSERT INTO admin.pagament (pag_codice, pag_desc) VALUES (801, 'RIMESSA DIRETTA'), (802, 'BONIFICO'), (1, 'CONTANTI') ON CONFLICT DO NOTHING;
INSERT INTO admin.caumaga1 (cau_codice, cau_desc, cau_relaz_0, cau_relaz_1) VALUES (801, 'VENDITA DOC', 1, 1) ON CONFLICT DO NOTHING;
INSERT INTO admin.caucont1 (cac_codice, cac_desc, cac_sez) VALUES (801, 'FATTURA DOC', 1) ON CONFLICT DO NOTHING;
INSERT INTO admin.codiva (iva_codice, iva_desc, iva_tip, iva_aliq) VALUES (801, 'IVA 22', 1, 22) ON CONFLICT DO NOTHING;
INSERT INTO admin.depositi (dep_codice, dep_desc) VALUES (801, 'DEPOSITO DOC') ON CONFLICT DO NOTHING;
INSERT INTO admin.sezioni (sez_codice, sez_desc) VALUES (1, 'SEZIONE 1') ON CONFLICT DO NOTHING;
INSERT INTO admin.artanag (ana_codice, ana_desc1, ana_iva) VALUES ('DOCART', 'ARTICOLO DOC', 801), ('DOCKIT', 'KIT DOC', 801) ON CONFLICT DO NOTHING;
INSERT INTO admin.distinta (dis_master, dis_slave, dis_idx) VALUES ('DOCKIT', 'DOCART', 1) ON CONFLICT DO NOTHING;");
                // Set only after the SQL returns, so if seeding throws, the next test instance
                // tries it again instead of running on missing rows.
                _seeded = true;
            }
        }

        /// <summary>
        /// A new PATCH method object on each read; searchart is called with it.
        /// </summary>
        internal static HttpMethod Patch => new HttpMethod("PATCH");

        /// <summary>
        /// A new document of the type: the blank header with holder, reasons and payment set,
        /// posted to documenti/post.
        /// </summary>
        internal async Task<JToken> NewDoc(short tipo = 0, string registro = "A", int inte = Cli)
        {
            // The blank route takes the type and register and answers a template header in
            // Data[0]. Nothing is stored until the post below.
            var (status, body) = await _api.Get($"api/documenti/blank/{tipo}/{registro}");
            Assert.True(status == 200, body?.ToString());
            JToken fat = body["Data"][0];
            fat["fat_inte"] = inte;
            // Types 10, 9 and 7 are posted with fat_mag 0 and every other type with Cau. The order
            // tests rely on this when they call NewDoc(7).
            fat["fat_mag"] = tipo == 10 || tipo == 9 || tipo == 7 ? 0 : Cau;
            fat["fat_con"] = Cac;
            fat["fat_pag"] = Pag;
            (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/post", ApiFixture.Rows(fat));
            Assert.True(status == 200, body?.ToString());
            return body["Data"][0];
        }

        /// <summary>
        /// Adds an article row (quantity and price) to the document through documenti/insertrows.
        /// </summary>
        internal async Task<JToken> AddRow(JToken fat, double qta, double prezzo, string art = Art)
        {
            // The blank row is asked for with deposit, then the header's year, type and number,
            // then Cau and three zeros, so the template already carries the document key.
            var (status, body) = await _api.Get($"api/documenti/blankrig/{Dep}/{fat["fat_anno"]}/{fat["fat_tipo"]}/{fat["fat_n_doc"]}/{Cau}/0/0/0");
            Assert.True(status == 200, body?.ToString());
            JToken rig = body["Data"][0];
            rig["rig_art"] = art;
            rig["rig_newdes"] = "RIGA " + art;
            rig["rig_iva"] = Iva;
            rig["rig_qta"] = qta;
            rig["rig_prezzo"] = prezzo;
            (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/insertrows", ApiFixture.Rows(rig));
            Assert.True(status == 200, body?.ToString());
            return body["Data"][0];
        }

        /// <summary>
        /// Saves the stored header again through documenti/put (totals recalculated).
        /// </summary>
        internal async Task<JToken> Save(JToken fat)
        {
            // The header is read back first, so the put carries the stored last update. A copy the
            // caller has held since earlier writes could be refused as stale, as updaterows is in
            // the searchart test.
            var (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/put", ApiFixture.Rows((await Read(fat))["header"]));
            Assert.True(status == 200, body?.ToString());
            return body["Data"][0];
        }

        /// <summary>
        /// Year/type/number in route form. This key is shared by GetDocumento, getrows, annulla,
        /// delete, changepag, unlock and the order routes.
        /// </summary>
        internal static string Key(JToken fat) => $"{fat["fat_anno"]}/{fat["fat_tipo"]}/{fat["fat_n_doc"]}";

        internal async Task<JToken> Read(JToken fat)
        {
            var (status, body) = await _api.Get("api/documenti/GetDocumento/" + Key(fat));
            Assert.True(status == 200, body?.ToString());
            // Null when nothing matches, which the delete check relies on. Otherwise it is the
            // object holding "header" and "rows".
            return (int)body["RecordsTotal"] == 0 ? null : body["Data"][0];
        }

        /// <summary>
        /// One invoice (type 0) taken through every stage in order, since each step needs the state
        /// the previous one left: rows, reads and lists, header update, row swap, confirmation to
        /// status 1, cancellation to status 2, then deletion.
        /// </summary>
        [Fact]
        public async Task Invoice_round_insert_rows_read_list_update_confirm_cancel_delete()
        {
            JToken fat = await NewDoc();
            Assert.Equal("CLIENTE DOC", (string)fat["cli_desc"]);
            // A freshly posted document starts at status 0; the confirmation and cancellation
            // steps below move it on.
            Assert.Equal(0, (int)fat["fat_status"]);

            JToken rig = await AddRow(fat, 2, 10);
            // 2 × 10 = 20.
            Assert.Equal(20.0, (double)rig["rig_importo"], 2);

            JToken doc = await Read(fat);
            Assert.Single(doc["rows"]);
            // getrows answers the rows alone, with RecordsTotal counting them.
            var (status, body) = await _api.Get("api/documenti/getrows/" + Key(fat));
            Assert.Equal(1, (int)body["RecordsTotal"]);

            (status, body) = await _api.Get($"api/documenti/get?tipo=0&search=CLIENTE DOC&inlinecount=true&filter=fat_n_doc = {fat["fat_n_doc"]}");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get($"api/documenti/getjoined?tipo=0&rel=-1&top=1&orderby=fat_n_doc DESC");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get("api/documenti/get?tipo=0&rel=1&inlinecount=true&search=FORNITORE");
            Assert.True(status == 200, body?.ToString());
            (status, _) = await _api.Get("api/documenti/get?tipo=0&rel=2");
            Assert.Equal(500, status);

            // Update: the header read back (with its last update) is written with a note.
            JToken head = doc["header"];
            // head comes from the read made after the row was added, so its last update is current
            // and the put is accepted.
            head["fat_annotaz"] = "consegna al piano";
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/put", ApiFixture.Rows(head));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("consegna al piano", (string)body["Data"][0]["fat_annotaz"]);
            // 20 net plus 22% VAT of code 801 gives 24.4, which shows the put recalculated the
            // totals.
            Assert.Equal(24.4, (double)body["Data"][0]["fat_tot_fattura"], 2);

            // The article row goes (deleterows answers the header), another takes its place.
            (status, body) = await _api.Send(HttpMethod.Delete, "api/documenti/deleterows", ApiFixture.Rows(rig));
            Assert.True(status == 200, body?.ToString());
            // deleterows answers the header of the document the row belonged to, not the deleted
            // row.
            Assert.Equal((int)fat["fat_n_doc"], (int)body["Data"][0]["fat_n_doc"]);
            await AddRow(fat, 1, 50);
            (status, body) = await _api.Get($"api/documenti/GetDocumento/{Key(fat)}");
            // Only the new row is left, again on DOCART, so the delete really removed the first
            // one.
            Assert.Equal(Art, (string)body["Data"][0]["rows"].Single()["rig_art"]);

            // Confirm (stampa): status 1.
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/stampa/true", ApiFixture.Rows(body["Data"][0]["header"]));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["Data"][0]["fat_status"]);

            // Cancel: one step back, status 2.
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/annulla/" + Key(fat), null);
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(2, (int)body["Data"][0]["fat_status"]);

            (status, body) = await _api.Send(HttpMethod.Delete, "api/documenti/delete/" + Key(fat));
            // Delete answers 204 with no content. The read then finds nothing, and a second delete
            // of the same key answers 404.
            Assert.True(status == 204, body?.ToString());
            Assert.Null(await Read(fat));
            (status, body) = await _api.Send(HttpMethod.Delete, "api/documenti/delete/" + Key(fat));
            Assert.Equal(404, status);
        }

        /// <summary>
        /// A type 7 order is confirmed, closed to status 3 and reopened to 1. The same routes
        /// refuse an invoice and an unknown number with 500.
        /// </summary>
        [Fact]
        public async Task Order_closes_and_reopens_only_for_order_types()
        {
            JToken ord = await NewDoc(7);
            // The empty article makes a row without an article. The order can still be confirmed
            // with it.
            await AddRow(ord, 2, 5, "");
            var (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/stampa/true", ApiFixture.Rows((await Read(ord))["header"]));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/chiudi_ordine/" + Key(ord), null);
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(3, (int)body["Data"][0]["fat_status"]);
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/riapri_ordine/" + Key(ord), null);
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["Data"][0]["fat_status"]);

            JToken fat = await NewDoc();
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/chiudi_ordine/" + Key(fat), null);
            // An invoice (type 0) is refused by both the close and the reopen route.
            Assert.Equal(500, status);
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/riapri_ordine/" + Key(fat), null);
            Assert.Equal(500, status);
            (status, body) = await _api.Send(HttpMethod.Put, $"api/documenti/chiudi_ordine/{Anno}/7/99999", null);
            Assert.Equal(500, status);
        }

        /// <summary>
        /// Register B of type 3 gives consecutive numbers to two documents posted one after the
        /// other. getsucc, getinterval and newdoc are then checked against that pair.
        /// </summary>
        [Fact]
        public async Task Next_document_interval_and_new_documents_of_a_register()
        {
            JToken a = await NewDoc(3, "B"), b = await NewDoc(3, "B");
            // b takes a's number plus one.
            Assert.Equal((int)a["fat_n_doc"] + 1, (int)b["fat_n_doc"]);
            // getsucc from a's number answers the next document of the register, which is b.
            var (status, body) = await _api.Get($"api/documenti/getsucc/{Anno}/3/{a["fat_n_doc"]}/B");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal((int)b["fat_n_doc"], (int)body["Data"][0]["fat_n_doc"]);
            // Past the last one the last one comes back.
            (status, body) = await _api.Get($"api/documenti/getsucc/{Anno}/3/{b["fat_n_doc"]}/B");
            Assert.Equal((int)b["fat_n_doc"], (int)body["Data"][0]["fat_n_doc"]);
            (status, _) = await _api.Get($"api/documenti/getsucc/{Anno}/3/1/b1");
            Assert.Equal(400, status);

            (status, body) = await _api.Get($"api/documenti/getinterval/{Anno}/3/B");
            Assert.True(status == 200, body?.ToString());
            // The interval runs from a to b, so these are the first and last type 3 documents of
            // register B this year.
            Assert.Equal((int)a["fat_n_doc"], (int)body["Data"][0]["num_start"]);
            Assert.Equal((int)b["fat_n_doc"], (int)body["Data"][0]["num_stop"]);

            // newdoc lists the confirmed documents of the type changed since the date.
            DateTime since = DateTime.Now.AddMinutes(-1);
            await AddRow(b, 1, 1, "");
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/stampa/false", ApiFixture.Rows((await Read(b))["header"]));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Get($"api/documenti/newdoc/3/{since:yyyy-MM-ddTHH:mm:ss}");
            Assert.True(status == 200, body?.ToString());
            Assert.Contains(body["Data"], d => (int)d["fat_n_doc"] == (int)b["fat_n_doc"]);
            Assert.DoesNotContain(body["Data"], d => (int)d["fat_n_doc"] == (int)a["fat_n_doc"]);
        }

        /// <summary>
        /// Payment change, lock and unlock, and the two total recalculations, then a hand-set stamp
        /// amount that recalculation must leave alone.
        /// </summary>
        [Fact]
        public async Task Payment_change_unlock_recalc_and_calcola()
        {
            JToken fat = await NewDoc();
            // 3 × 10 = 30 net, or 36.6 with 22% VAT: the total both recalc and calcola must give.
            await AddRow(fat, 3, 10);
            // changepag takes the document key and the new payment code in the route. 802 is
            // seeded by the constructor.
            var (status, body) = await _api.Send(HttpMethod.Put, $"api/documenti/changepag/{Key(fat)}/802", null);
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(802, (int)body["Data"][0]["fat_pag"]);
            (status, body) = await _api.Send(HttpMethod.Put, $"api/documenti/changepag/{Key(fat)}/999", null);
            // Code 999 is not seeded, so the change is refused with 500 and error type 0.
            Assert.Equal(500, status);
            Assert.Equal(0, (int)body["type"]);

            // A locked document is refused by stampa until unlocked.
            _api.Sql($"UPDATE admin.fatture2 SET fat_locked = true WHERE fat_anno = {fat["fat_anno"]} AND fat_tipo = 0 AND fat_n_doc = {fat["fat_n_doc"]}");
            JToken head = (await Read(fat))["header"];
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/stampa/true", ApiFixture.Rows(head));
            Assert.Equal(500, status);
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/unlock/" + Key(fat), null);
            Assert.True(status == 200, body?.ToString());
            Assert.False((bool)body["Data"][0]["fat_locked"]);

            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/recalc", ApiFixture.Rows(new { fat_anno = fat["fat_anno"], fat_tipo = 0, fat_n_doc = fat["fat_n_doc"] }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(36.6, (double)body["Data"][0]["fat_tot_fattura"], 2);
            // The zeroed total comes back as 36.6, so calcola does not keep the total it is sent.
            head["fat_tot_fattura"] = 0;
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/calcola", ApiFixture.Rows(head));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(36.6, (double)body["Data"][0]["fat_tot_fattura"], 2);
            (status, _) = await _api.Send(HttpMethod.Put, "api/documenti/calcola", null);
            Assert.Equal(400, status);

            // A stamp amount kept by hand (no stamp recalculation) is not raised by the fixed duty.
            JToken esente = await NewDoc();
            await AddRow(esente, 1, 100);
            // The row is moved to VAT code 802 (type 2, rate 0). The header gets stamp
            // recalculation switched off, with fat_bolli_eff set to 2 by hand. Both changes bypass
            // the API.
            _api.Sql($@"INSERT INTO admin.codiva (iva_codice, iva_desc, iva_tip, iva_aliq) VALUES (802, 'ESENTE', 2, 0) ON CONFLICT DO NOTHING;
UPDATE admin.fatrow2 SET rig_iva = 802 WHERE rig_anno = {esente["fat_anno"]} AND rig_tipo = 0 AND rig_n_doc = {esente["fat_n_doc"]};
UPDATE admin.fatture2 SET fat_recalc_bolli = false, fat_bolli_eff = 2 WHERE fat_anno = {esente["fat_anno"]} AND fat_tipo = 0 AND fat_n_doc = {esente["fat_n_doc"]}");
            // dit_bolli is changed on the options object read through DbUtils and put back in
            // finally, so other tests see the old value even if an assertion fails.
            double bolli = DbUtils.GetImpoOptions().dit_bolli;
            DbUtils.GetImpoOptions().dit_bolli = 2;
            try
            {
                (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/recalc", ApiFixture.Rows(new { fat_anno = esente["fat_anno"], fat_tipo = 0, fat_n_doc = esente["fat_n_doc"] }));
                Assert.True(status == 200, body?.ToString());
                // The 100 net lands in the exempt total, while the hand-set stamp amount stays 2
                // even with the fixed duty set to 2.
                Assert.Equal(100.0, (double)body["Data"][0]["fat_tot_esente"], 2);
                Assert.Equal(2.0, (double)body["Data"][0]["fat_bolli_eff"], 2);
            }
            finally
            {
                DbUtils.GetImpoOptions().dit_bolli = bolli;
            }
        }

        /// <summary>
        /// Only kit rows of a confirmed order appear in the production lists, both the full list
        /// and the rows route.
        /// </summary>
        [Fact]
        public async Task Production_orders_list_kit_rows_still_to_fulfil()
        {
            // A type 7 order with a kit row (DOCKIT, 4 × 5) and a plain DOCART row, confirmed
            // before the lists are read.
            JToken ord = await NewDoc(7);
            await AddRow(ord, 4, 5, "DOCKIT");
            await AddRow(ord, 1, 5);
            var (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/stampa/true", ApiFixture.Rows((await Read(ord))["header"]));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Get("api/documenti/ordini_produzione?search=CLIENTE");
            Assert.True(status == 200, body?.ToString());
            // Single picks this order out of the list by number. It would throw if the order were
            // missing or listed twice.
            JToken doc = body["Data"].Single(d => (int)d["header"]["fat_n_doc"] == (int)ord["fat_n_doc"]);
            // Only the kit row is listed as still to fulfil; the DOCART row is left out.
            Assert.Equal("DOCKIT", (string)doc["rows"].Single()["rig_art"]);
            (status, body) = await _api.Get("api/documenti/ordini_produzione_rows/" + ord["fat_n_doc"]);
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("DOCKIT", (string)body["Data"].Single()["rig_art"]);
        }

        /// <summary>
        /// The unpaid list and the e-invoice list both pick up a fresh invoice paid with code 1.
        /// </summary>
        [Fact]
        public async Task Unpaid_and_e_invoice_lists()
        {
            JToken fat = await NewDoc();
            await AddRow(fat, 1, 100, "");
            // Payment 1 is the seeded cash code.
            var (status, body) = await _api.Send(HttpMethod.Put, $"api/documenti/changepag/{Key(fat)}/1", null);
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Get($"api/documenti/amigounpaid/0/{Anno}");
            Assert.True(status == 200, body?.ToString());
            Assert.Contains(body["Data"], d => (int)d["fat_n_doc"] == (int)fat["fat_n_doc"]);
            (status, body) = await _api.Get("api/documenti/amigounpaid/0");
            Assert.Contains(body["Data"], d => (int)d["fat_n_doc"] == (int)fat["fat_n_doc"]);

            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/stampa/true", ApiFixture.Rows((await Read(fat))["header"]));
            Assert.True(status == 200, body?.ToString());
            // Company phone and e-mail are swapped in for the single call and put back straight
            // after it, before any assertion can fail.
            var impo = DbUtils.GetImpoOptions();
            var old = (impo.dit_tel, impo.dit_email);
            (impo.dit_tel, impo.dit_email) = ("055 123456", "ditta@example.com");
            (status, body) = await _api.Get("api/documenti/getfordigithub");
            (impo.dit_tel, impo.dit_email) = old;
            Assert.True(status == 200, body?.ToString());
            JToken row = body["Data"].Single(d => (int)d["fat_n_doc"] == (int)fat["fat_n_doc"]);
            // The destination code comes from the customer seeded in the constructor, the e-mail
            // from the options set just above.
            Assert.Equal("ABC1234", (string)row["cli_cod_destinatario"]);
            Assert.Equal("ditta@example.com", (string)row["dit_email"]);
            (status, body) = await _api.Get("api/documenti/getfordigithub/" + Anno);
            Assert.Contains(body["Data"], d => (int)d["fat_n_doc"] == (int)fat["fat_n_doc"]);
            Assert.Equal("ABC1234", (string)body["Data"].Single(d => (int)d["fat_n_doc"] == (int)fat["fat_n_doc"])["cli_cod_destinatario"]);
        }

        /// <summary>
        /// searchart fills a row from its article and from the customer's contract, and updaterows
        /// writes it once but refuses the same copy twice.
        /// </summary>
        [Fact]
        public async Task Searchart_fills_a_row_from_the_article_and_updaterows_writes_it()
        {
            JToken fat = await NewDoc();
            // A row with no article is made first, then given DOCART, so searchart has an article
            // to fill from.
            JToken rig = await AddRow(fat, 1, 1, "");
            rig["rig_art"] = Art;
            // searchart answers the row filled from artanag: its ana_desc1 becomes rig_newdes.
            var (status, body) = await _api.Send(Patch, "api/documenti/searchart", ApiFixture.Rows(rig));
            Assert.True(status == 200, body?.ToString());
            rig = body["Data"][0];
            Assert.Equal("ARTICOLO DOC", (string)rig["rig_newdes"]);
            rig["rig_qta"] = 5;
            rig["rig_prezzo"] = 2;
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/updaterows", ApiFixture.Rows(rig));
            Assert.True(status == 200, body?.ToString());
            // 5 × 2 = 10.
            Assert.Equal(10.0, (double)body["Data"][0]["rig_importo"], 2);
            // The stale copy is refused.
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/updaterows", ApiFixture.Rows(rig));
            Assert.Equal(500, status);

            // The customer's contract of the latest year applies.
            _api.Sql($@"
INSERT INTO admin.artanag (ana_codice, ana_desc1, ana_iva) VALUES ('DOCCON', 'CONTRATTO DOC', 801) ON CONFLICT DO NOTHING;
INSERT INTO admin.listini1 (lis_codice, lis_art, lis_prezzo, lis_netto) VALUES (1, 'DOCCON', 50, 50) ON CONFLICT DO NOTHING;
INSERT INTO admin.contrcli (ccl_codice, ccl_cli, ccl_anno, ccl_tipo, ccl_dep, ccl_art, ccl_sconto) VALUES
  (801, {Cli}, {Anno - 1}, 3, {Dep}, 'DOCCON', 10), (802, {Cli}, {Anno}, 3, {Dep}, 'DOCCON', 20) ON CONFLICT DO NOTHING;");
            rig = await AddRow(fat, 1, 1, "");
            rig["rig_art"] = "DOCCON";
            // Price list 1 is the one the seeded listini1 row uses for DOCCON.
            rig["rig_listino"] = 1;
            (status, body) = await _api.Send(Patch, "api/documenti/searchart", ApiFixture.Rows(rig));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(20.0, (double)body["Data"][0]["rig_prezzo"], 2);
        }

        /// <summary>
        /// Duplication into a credit note, then into another register at a chosen number, then
        /// refusals for a bad register and a missing source.
        /// </summary>
        [Fact]
        public async Task Duplicate_copies_rows_and_a_credit_note_adds_the_reference_row()
        {
            JToken fat = await NewDoc();
            await AddRow(fat, 2, 10);
            // The header is saved again, so its recalculated totals are stored before it is
            // copied.
            await Save(fat);
            int shown = (int)fat["fat_n_doc"];
            // nota_credito true makes the copy a credit note (fat_credito 1) with one extra row
            // referring back to the source as "Riferimento Fattura N. <number>/A". The copy
            // therefore holds two rows.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/duplica", ApiFixture.Rows(new
            {
                start_anno = Anno, start_tipo = 0, start_num = shown, start_reg = "A", end_tipo = 0, end_reg = "A", nota_credito = true
            }));
            Assert.True(status == 200, body?.ToString());
            JToken copy = body["Data"][0];
            Assert.NotEqual(shown, (int)copy["fat_n_doc"]);
            Assert.Equal(1, (int)copy["fat_credito"]);
            JToken doc = await Read(copy);
            Assert.Equal(2, doc["rows"].Count());
            Assert.Contains(doc["rows"], r => ((string)r["rig_newdes"]).StartsWith("Riferimento Fattura N. " + shown + "/A"));
            // The copy goes to the register and number asked for.
            (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/duplica", ApiFixture.Rows(new
            {
                start_anno = Anno, start_tipo = 0, start_num = shown, start_reg = "A", end_tipo = 0, end_reg = "B", end_num = 777
            }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("B", (string)body["Data"][0]["fat_registro"]);
            Assert.Equal(DbUtils.GetStoredNumDoc(777, "B"), (int)body["Data"][0]["fat_n_doc"]);

            (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/duplica", ApiFixture.Rows(new { start_num = shown, start_reg = "1" }));
            Assert.Equal(500, status);
            (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/duplica", ApiFixture.Rows(new { start_num = 999999, start_reg = "A" }));
            Assert.Equal(500, status);
        }

        /// <summary>
        /// Posting the same blank twice, then refusals for each missing field, an unknown holder
        /// and a malformed envelope.
        /// </summary>
        [Fact]
        public async Task Post_numbers_past_a_taken_number_and_refuses_a_header_without_holder_or_reasons()
        {
            // Register D, with holder and both reasons filled but no payment set.
            var (status, body) = await _api.Get("api/documenti/blank/0/D");
            JToken blank = body["Data"][0];
            blank["fat_inte"] = Cli; blank["fat_mag"] = Cau; blank["fat_con"] = Cac;
            (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/post", ApiFixture.Rows(blank));
            int first = (int)body["Data"][0]["fat_n_doc"];
            (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/post", ApiFixture.Rows(blank));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(first + 1, (int)body["Data"][0]["fat_n_doc"]);

            // Holder, fat_mag and fat_con are each set to 0 on their own copy, and each is refused
            // with 500 and error type 0. DeepClone leaves blank untouched for the next round.
            foreach (string missing in new[] { "fat_inte", "fat_mag", "fat_con" })
            {
                JToken bad = blank.DeepClone();
                bad[missing] = 0;
                (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/post", ApiFixture.Rows(bad));
                Assert.Equal(500, status);
                Assert.Equal(0, (int)body["type"]);
            }
            // A holder code that is not seeded is refused too.
            blank["fat_inte"] = 99999;
            (status, body) = await _api.Send(HttpMethod.Post, "api/documenti/post", ApiFixture.Rows(blank));
            Assert.Equal(500, status);
            (status, _) = await _api.Send(HttpMethod.Post, "api/documenti/post", new { RecordsTotal = 2, Data = new[] { blank } });
            Assert.Equal(400, status);
        }

        /// <summary>
        /// The confirmation checks block a missing payment and a credit overrun, stampa/false skips
        /// them, and a confirmed document takes no more rows.
        /// </summary>
        [Fact]
        public async Task Confirmation_refuses_missing_payment_and_a_credit_limit_overrun()
        {
            JToken fat = await NewDoc();
            await AddRow(fat, 1, 100, "");
            JToken head = (await Read(fat))["header"];
            // With payment 0 the check lands in block_list, and the stored status stays 0.
            head["fat_pag"] = 0;
            var (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/stampa/true", ApiFixture.Rows(head));
            Assert.Equal(500, status);
            Assert.Equal("Indicare il tipo di pagamento !", (string)body["block_list"][0]);
            Assert.Equal(0, (int)(await Read(fat))["header"]["fat_status"]);

            // Credit limit 50 against a document of 122.
            _api.Sql($"UPDATE admin.clienti1 SET cli_scoperto = 50 WHERE cli_codice = {Cli}");
            try
            {
                head = (await Read(fat))["header"];
                (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/stampa/true", ApiFixture.Rows(head));
                Assert.Equal(500, status);
                // The overrun is reported in user_list rather than block_list.
                Assert.StartsWith("E' stato superato il Fido", (string)body["user_list"][0]);
                // Without the checks the document is confirmed.
                (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/stampa/false", ApiFixture.Rows(head));
                Assert.True(status == 200, body?.ToString());
                Assert.Equal(1, (int)body["Data"][0]["fat_status"]);
            }
            finally
            {
                _api.Sql($"UPDATE admin.clienti1 SET cli_scoperto = 0 WHERE cli_codice = {Cli}");
            }
            // A confirmed document takes no more rows.
            var (st, _) = await _api.Send(HttpMethod.Post, "api/documenti/insertrows", ApiFixture.Rows(new { rig_anno = fat["fat_anno"], rig_tipo = 0, rig_n_doc = fat["fat_n_doc"], rig_newdes = "X", rig_dep = Dep, rig_iva = Iva }));
            Assert.Equal(500, st);
        }
    }
}
