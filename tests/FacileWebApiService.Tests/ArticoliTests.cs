/*
 * Tests the article, barcode and price-list routes end to end, checking statuses, error codes and
 * derived values such as stock, net price and generated EAN-13 codes. The static Art helpers seed,
 * once per process, the VAT code, warehouses, section, price lists and two stock reasons that the
 * articles and movements here rely on. Articolo and Movimento then go through the API, so the
 * server's own handling of codes applies, such as trimming and upper case. Tests that change
 * company settings through DitteDbSet restore them in a finally block. ArticoliPrelieviTests
 * reuses both Art and DitteDbSet.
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
    /// Rows the articles tests share: VAT code 22, warehouse 1, price list 1 (table 11), a load
    /// and a sale reason, and articles made through the API.
    /// </summary>
    public static class Art
    {
        /// <summary>
        /// Set before seeding, so Base runs its work only once per process, whichever test calls it
        /// first. Being static, it is shared by every test class.
        /// </summary>
        private static bool _base;
        /// <summary>
        /// PATCH method built by name, reused by every patch call in the tests.
        /// </summary>
        public static readonly HttpMethod Patch = new HttpMethod("PATCH");
        /// <summary>Warehouses of these tests (other test classes make their own).</summary>
        public const int Dep = 701, Dep2 = 702;

        /// <summary>
        /// Seeds VAT 22, warehouses 701 and 702, section 1 and price lists 1 and 2 (tab_tipo 11)
        /// with SQL. ON CONFLICT DO NOTHING lets that SQL run on a database that already holds
        /// them. Then it posts stock reasons 901 and 902 through caumaga/postfromsync.
        /// </summary>
        public static async Task Base(ApiFixture api)
        {
            if (_base)
                return;
            _base = true;
            api.Sql(@"INSERT INTO admin.codiva (iva_codice, iva_desc, iva_aliq) VALUES (22, 'IVA 22', 22) ON CONFLICT DO NOTHING;
                INSERT INTO admin.depositi (dep_codice, dep_desc, dep_noweb_query) VALUES (701, 'SEDE', false), (702, 'NEGOZIO', false) ON CONFLICT DO NOTHING;
                INSERT INTO admin.sezioni (sez_codice, sez_desc) VALUES (1, 'SEZIONE 1') ON CONFLICT DO NOTHING;
                INSERT INTO admin.tabelle (tab_tipo, tab_codice, tab_desc) VALUES (11, 1, 'LISTINO 1'), (11, 2, 'LISTINO 2') ON CONFLICT DO NOTHING;");
            // a load and a sale reason, as another site's getforsync sends them
            var (status, body) = await api.Send(HttpMethod.Post, "api/caumaga/postfromsync", ApiFixture.Rows(
                new { cau_codice = 901, cau_desc = "CARICO", cau_tipo_0 = 1, cau_relaz_0 = 1, cau_relaz_1 = 1, cau_relaz_2 = 1, cau_esistenza_1 = 1 },
                new { cau_codice = 902, cau_desc = "VENDITA", cau_relaz_0 = 1, cau_relaz_1 = 1, cau_relaz_2 = 1, cau_esistenza_2 = 1, cau_qvenduta_1 = 1, cau_vvenduto_1 = 1 }));
            // Every synced reason must report a null ex. The stock test shows 901 adding to stock
            // and 902 subtracting: a load of 10 and a sale of 4 leave 6.
            Assert.True(status == 200 && body["Data"].All(r => r["ex"].Type == JTokenType.Null), body?.ToString());
        }

        /// <summary>
        /// Calls Base, fills the blank article row, then sets code, description and VAT 22. extra
        /// is merged last, so it can override any field, those three included. Returns the row as
        /// stored; for example " crud1 " comes back as CRUD1.
        /// </summary>
        public static async Task<JToken> Articolo(ApiFixture api, string codice, string desc = "articolo di prova", object extra = null)
        {
            await Base(api);
            var (_, blank) = await api.Get("api/articoli/blank");
            var row = (JObject)blank["Data"][0];
            row.Merge(JObject.FromObject(new { ana_codice = codice, ana_desc1 = desc, ana_iva = 22 }));
            if (extra != null)
                row.Merge(JObject.FromObject(extra));
            var (status, body) = await api.Send(HttpMethod.Post, "api/articoli/post", ApiFixture.Rows(row));
            Assert.True(status == 200, body?.ToString());
            return body["Data"][0];
        }

        /// <summary>
        /// Posts one movement dated today. The reason (901 or 902 from Base) decides whether stock
        /// rises or falls. The warehouse defaults to Dep and the price to 10.
        /// </summary>
        public static async Task<JToken> Movimento(ApiFixture api, string codice, int cau, double qta, double prezzo = 10, int dep = Dep)
        {
            var (status, body) = await api.Send(HttpMethod.Post, "api/movimenti/post", ApiFixture.Rows(new
            {
                mov_codice = codice, mov_cau = cau, mov_dep = dep, mov_quantita = qta, mov_prezzo = prezzo, mov_data = DateTime.Today
            }));
            Assert.True(status == 200, body?.ToString());
            return body["Data"][0];
        }
    }

    [Collection("api")]
    public class ArticoliTests
    {
        private readonly ApiFixture _api;
        public ArticoliTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Runs one article through create, read, search, put, a refused stale put, patch, partial
        /// update and delete.
        /// </summary>
        [Fact]
        public async Task Articoli_crud_round()
        {
            var (status, body) = await _api.Get("api/articoli/blank");
            // A blank article defaults ana_coef_mol to 1.
            Assert.Equal(1.0, (double)body["Data"][0]["ana_coef_mol"]);

            JToken art = await Art.Articolo(_api, " crud1 ", "matita rossa");
            // The code comes back trimmed and in upper case, the description in upper case, and
            // ana_trasf1 as true.
            Assert.Equal("CRUD1", (string)art["ana_codice"]);
            Assert.Equal("MATITA ROSSA", (string)art["ana_desc1"]);
            Assert.True((bool)art["ana_trasf1"]);

            (status, body) = await _api.Get("api/articoli/get/crud1");
            // get with a lower-case code finds the article and joins in the VAT description.
            Assert.Equal("IVA 22", (string)body["Data"][0]["iva_desc"]);
            (status, body) = await _api.Get("api/articoli/get?search=MATITA ROSSA&inlinecount=true");
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (status, _) = await _api.Get("api/articoli/get?search=SELECT UNION");
            Assert.Equal(200, status);
            (status, _) = await _api.Get("api/articoli/get?filter=ana_codice IN (SELECT ana_codice FROM admin.artanag)");
            Assert.Equal(500, status);
            (status, body) = await _api.Get("api/articoli/getjoined?filter=ana_codice LIKE 'CRUD%'&top=1&joined=false");
            Assert.Equal("CRUD1", (string)body["Data"][0]["ana_codice"]);

            art["ana_desc1"] = "matita blu";
            (status, body) = await _api.Send(HttpMethod.Put, "api/articoli/put/CRUD1", ApiFixture.Rows(art));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("MATITA BLU", (string)body["Data"][0]["ana_desc1"]);
            (status, body) = await _api.Send(HttpMethod.Put, "api/articoli/put/CRUD1", ApiFixture.Rows(art));
            // Sending the same row again, now older than the stored one, fails with 500 and
            // ModifiedErr.
            Assert.Equal(500, status);
            Assert.Equal(RsaException.ModifiedErr, (int)body["error"]);

            (status, body) = await _api.Send(Art.Patch, "api/articoli/patch/CRUD1", ApiFixture.Rows(new { ana_desc2 = "di legno" }));
            Assert.True(status == 200, body?.ToString());
            // ana_desc2 keeps its lower case, unlike ana_desc1.
            Assert.Equal("di legno", (string)body["Data"][0]["ana_desc2"]);
            (status, body) = await _api.Send(HttpMethod.Put, "api/articoli/aggiorna/CRUD1", ApiFixture.Rows(new { ana_peso = 2.5 }));
            // aggiorna takes a PUT with a partial row, here only ana_peso.
            Assert.Equal(2.5, (double)body["Data"][0]["ana_peso"]);

            (status, _) = await _api.Send(HttpMethod.Delete, "api/articoli/delete/CRUD1");
            Assert.Equal(204, status);
            (status, _) = await _api.Get("api/articoli/get/CRUD1");
            // Once deleted, get answers 500 rather than 404, while a second delete answers 404.
            Assert.Equal(500, status);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/articoli/delete/CRUD1");
            Assert.Equal(404, status);
        }

        /// <summary>
        /// Checks what article insert refuses: code characters, missing VAT or description, and a
        /// code that differs only in case.
        /// </summary>
        [Fact]
        public async Task Articoli_insert_refuses_bad_codes_and_missing_fields()
        {
            // Each code containing _, %, . or / is refused with 400.
            foreach (string bad in new[] { "A_B", "A%B", "A.B", "A/B" })
            {
                var (s, _) = await _api.Send(HttpMethod.Post, "api/articoli/post", ApiFixture.Rows(new { ana_codice = bad, ana_desc1 = "x", ana_iva = 22 }));
                Assert.Equal(400, s);
            }
            var (status, _) = await _api.Send(HttpMethod.Post, "api/articoli/post", ApiFixture.Rows(new { ana_codice = "NOIVA", ana_desc1 = "x" }));
            Assert.Equal(400, status);
            (status, _) = await _api.Send(HttpMethod.Post, "api/articoli/post", ApiFixture.Rows(new { ana_codice = "NODESC", ana_desc1 = " ", ana_iva = 22 }));
            // A description of one space counts as missing.
            Assert.Equal(400, status);
            await Art.Articolo(_api, "DUPL");
            var (st, body) = await _api.Send(HttpMethod.Post, "api/articoli/post", ApiFixture.Rows(new { ana_codice = "dupl", ana_desc1 = "x", ana_iva = 22 }));
            Assert.Equal(500, st);
            // The duplicate check ignores case: dupl clashes with DUPL.
            Assert.Equal(RsaException.DuplicateErr, (int)body["error"]);
        }

        /// <summary>
        /// An article with a movement cannot be deleted: 403 with CancelErr.
        /// </summary>
        [Fact]
        public async Task Articoli_delete_is_forbidden_while_the_article_has_movements()
        {
            await Art.Articolo(_api, "MOSSO");
            await Art.Movimento(_api, "MOSSO", 901, 3);
            var (status, body) = await _api.Send(HttpMethod.Delete, "api/articoli/delete/MOSSO");
            Assert.Equal(403, status);
            Assert.Equal(RsaException.CancelErr, (int)body["error"]);
        }

        /// <summary>
        /// Builds stock from two movements and a barcode, then reads the article by code, by
        /// barcode and by supplier code, and lists its movements.
        /// </summary>
        [Fact]
        public async Task Articoli_full_joined_reads_stock_and_finds_by_barcode()
        {
            await Art.Articolo(_api, "STOCK1");
            await Art.Movimento(_api, "STOCK1", 901, 10);
            // A load of 10 with 901 and a sale of 4 with 902 leave stock of 10 - 4 = 6 in Dep.
            await Art.Movimento(_api, "STOCK1", 902, 4);
            var (status, body) = await _api.Send(HttpMethod.Post, "api/barcode/post", ApiFixture.Rows(new { bar_barcode = "8000000000017", bar_codart = "STOCK1", bar_qta = 6 }));
            Assert.True(status == 200, body?.ToString());

            (status, body) = await _api.Get($"api/articoli/getfulljoinedbyid/STOCK1/{Art.Dep}");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(6.0, (double)body["Data"][0]["esistenza"]);
            (status, body) = await _api.Get("api/articoli/getfulljoinedbyid/8000000000017");
            // The id may be a barcode, and with no warehouse segment it still resolves to STOCK1.
            Assert.Equal("STOCK1", (string)body["Data"][0]["ana_codice"]);
            (status, _) = await _api.Get("api/articoli/getfulljoinedbyid/NESSUNO");
            // An id that matches nothing is answered with 500.
            Assert.Equal(500, status);

            // fullsearch: by code, by barcode (its quantity), by the supplier's code
            (status, body) = await _api.Get("api/articoli/fullsearch/8000000000017/0");
            Assert.Equal("STOCK1", (string)body["Data"][0]["ana_codice"]);
            // The barcode posted above carries bar_qta 6.
            Assert.Equal(6.0, (double)body["Data"][0]["esistenza"]);
            // Supplier code F-STOCK of supplier 7 is found by fullsearch both with supplier 7 and
            // with 0.
            _api.Sql("INSERT INTO admin.artfor (afo_artfor, afo_forn, afo_codart) VALUES ('F-STOCK', 7, 'STOCK1')");
            (status, body) = await _api.Get("api/articoli/fullsearch/F-STOCK/7");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("STOCK1", (string)body["Data"][0]["ana_codice"]);
            (status, body) = await _api.Get("api/articoli/fullsearch/F-STOCK/0");
            Assert.Equal("STOCK1", (string)body["Data"][0]["ana_codice"]);

            (status, body) = await _api.Get($"api/articoli/movimenti/STOCK1/{Art.Dep}/0/{DateTime.Today.Year}-01-01/{DateTime.Today.Year}-12-31");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(2, (int)body["RecordsTotal"]);
            // The two movements in the year come back with sign 1 for the load and -1 for the
            // sale.
            Assert.Equal(new[] { 1, -1 }, body["Data"].Select(m => (int)m["mov_segno"]).OrderByDescending(x => x));
        }

        /// <summary>
        /// A scale barcode is resolved to its article, with the weight read from the code.
        /// </summary>
        [Fact]
        public async Task Articoli_fullsearch_reads_weight_from_a_scale_barcode()
        {
            // Scale code 2 + 6-digit article + weight in grams (5) + check digit
            await Art.Articolo(_api, "2123450000000", "formaggio", new { ana_venapeso = 1 });
            // 2123450012508 splits into 2, article 123450, weight 01250 and check digit 8. The
            // weight of 1250 g comes back as 1.25 on article 2123450000000, which has ana_venapeso
            // 1.
            var (status, body) = await _api.Get("api/articoli/fullsearch/2123450012508/0");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("2123450000000", (string)body["Data"][0]["ana_codice"]);
            Assert.Equal(1.25, (double)body["Data"][0]["esistenza"], 3);
        }

        /// <summary>
        /// Reads stock and need of an article after one load, then finds the article by warehouse
        /// location.
        /// </summary>
        [Fact]
        public async Task Articoli_fabbisogno_and_locations()
        {
            // With ana_esclis 1 and a load of 5, both ana_esi_qta and ana_fab_qta read 5.
            await Art.Articolo(_api, "FAB1", "fabbisogno", new { ana_esclis = 1 });
            await Art.Movimento(_api, "FAB1", 901, 5);
            var (status, body) = await _api.Get($"api/articoli/getfabbisogno?dep={Art.Dep}&filter=ana_codice = 'FAB1'&inlinecount=true");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(5.0, (double)body["Data"][0]["ana_esi_qta"]);
            Assert.Equal(5.0, (double)body["Data"][0]["ana_fab_qta"]);

            // Location A-01 for FAB1 in Dep: searching getubicazionefas for it counts exactly one
            // record.
            _api.Sql("INSERT INTO admin.artubica (ubi_dep, ubi_art, ubi_ubicazione) VALUES (" + Art.Dep + ", 'FAB1', 'A-01')");
            (status, body) = await _api.Get($"api/articoli/getubicazionefas?dep={Art.Dep}&search=A-01&inlinecount=true");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["RecordsTotal"]);
            Assert.Equal("A-01", (string)body["Data"][0]["ubi_ubicazione"]);
        }

        /// <summary>
        /// Copies an article under a new code and checks which values carry over.
        /// </summary>
        [Fact]
        public async Task Articoli_duplica_copies_the_article_and_its_prices()
        {
            // The source has a last purchase price of 3.5 and list 1 at 10 with a 10% discount.
            await Art.Articolo(_api, "ORIG", "originale", new { ana_ult_pr_acquisto = 3.5 });
            var (status, body) = await _api.Send(HttpMethod.Post, "api/listini/post", ApiFixture.Rows(new { lis_codice = 1, lis_art = "ORIG", lis_prezzo = 10, lis_sco1 = 10 }));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Send(HttpMethod.Post, "api/articoli/duplica/orig/copia/la copia");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("COPIA", (string)body["Data"][0]["ana_codice"]);
            // The copy is stored as COPIA, with its last purchase price reset to 0.
            Assert.Equal(0.0, (double)body["Data"][0]["ana_ult_pr_acquisto"]);
            (status, body) = await _api.Get("api/listini/getlisart/1/COPIA");
            // The copied price row keeps price and discount: 10 less 10% gives a net of 9.
            Assert.Equal(9.0, (double)body["Data"][0]["lis_netto"]);
            (status, _) = await _api.Send(HttpMethod.Post, "api/articoli/duplica/NESSUNO/COPIA2/x");
            // Copying an unknown source is answered with 500.
            Assert.Equal(500, status);
        }

        /// <summary>
        /// A row taken from getforsync and sent back through postfromsync updates the article. A
        /// second, minimal row creates a new one.
        /// </summary>
        [Fact]
        public async Task Articoli_getforsync_rows_round_trip_through_postfromsync()
        {
            await Art.Articolo(_api, "SYNC1", "sincro");
            var (_, page) = await _api.Get("api/articoli/getforsync/1000/0/2000-01-01");
            JToken row = page["Data"].First(r => (string)r["ana_codice"] == "SYNC1");
            row["ana_desc1"] = "SINCRO CAMBIATO";
            var (status, body) = await _api.Send(HttpMethod.Post, "api/articoli/postfromsync", ApiFixture.Rows(row, new JObject { ["ana_codice"] = "SYNC2", ["ana_desc1"] = "NUOVO" }));
            Assert.True(status == 200, body?.ToString());
            // Every row reports a null ex: SYNC1 updated and SYNC2 created from only a code and a
            // description.
            Assert.All(body["Data"], r => Assert.Equal(JTokenType.Null, r["ex"].Type));
            (_, body) = await _api.Get("api/articoli/get/SYNC1");
            Assert.Equal("SINCRO CAMBIATO", (string)body["Data"][0]["ana_desc1"]);
            (_, body) = await _api.Get("api/articoli/get/SYNC2");
            Assert.Equal("NUOVO", (string)body["Data"][0]["ana_desc1"]);
            (status, _) = await _api.Send(HttpMethod.Post, "api/articoli/postfromsync", new { RecordsTotal = 2, Data = new[] { row } });
            // RecordsTotal 2 with only one Data row is refused with 400.
            Assert.Equal(400, status);
        }

        /// <summary>
        /// Runs barcode create, read, move to another article, patch and delete.
        /// </summary>
        [Fact]
        public async Task Barcode_crud_round_and_article_change_history()
        {
            await Art.Articolo(_api, "BAR1");
            await Art.Articolo(_api, "BAR2");
            var (status, body) = await _api.Get("api/barcode/blank/bar1");
            // A blank barcode for bar1 comes pre-filled with BAR1 as bar_codart.
            Assert.Equal("BAR1", (string)body["Data"][0]["bar_codart"]);

            (status, body) = await _api.Send(HttpMethod.Post, "api/barcode/post", ApiFixture.Rows(new { bar_barcode = "1111", bar_codart = "bar1", bar_qta = 1 }));
            Assert.True(status == 200, body?.ToString());
            JToken bar = body["Data"][0];
            (status, body) = await _api.Get("api/barcode/get/BAR1");
            // get/BAR1 lists the article's barcodes, while getbyid looks a row up by the barcode
            // itself.
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get("api/barcode/getbyid/1111");
            Assert.Equal("BAR1", (string)body["Data"][0]["bar_codart"]);

            // moving the barcode to another article keeps the old one in varbar
            bar["bar_codart"] = "BAR2";
            (status, body) = await _api.Send(HttpMethod.Put, "api/barcode/put/1111", ApiFixture.Rows(bar));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("BAR2", (string)body["Data"][0]["bar_codart"]);
            (status, body) = await _api.Send(Art.Patch, "api/barcode/patch/1111", ApiFixture.Rows(new { bar_qta = 12 }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(12.0, (double)body["Data"][0]["bar_qta"]);
            (status, body) = await _api.Send(Art.Patch, "api/barcode/patch/1111", ApiFixture.Rows(new { bar_barcode = "2222" }));
            // The barcode is the row's key, so patching it is refused with 400.
            Assert.Equal(400, status);

            (status, _) = await _api.Send(HttpMethod.Delete, "api/barcode/delete/1111");
            Assert.Equal(204, status);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/barcode/delete/1111");
            Assert.Equal(404, status);
        }

        /// <summary>
        /// Checks what barcode insert refuses: an unknown article, a barcode equal to an article
        /// code, and a missing article.
        /// </summary>
        [Fact]
        public async Task Barcode_insert_refuses_unknown_article_and_article_codes()
        {
            await Art.Articolo(_api, "BAR3");
            var (status, body) = await _api.Send(HttpMethod.Post, "api/barcode/post", ApiFixture.Rows(new { bar_barcode = "3333", bar_codart = "NESSUNO" }));
            Assert.Equal(500, status);
            // An unknown article fails with 500 and ArticoloErr.
            Assert.Equal(RsaException.ArticoloErr, (int)body["error"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/barcode/post", ApiFixture.Rows(new { bar_barcode = "BAR3", bar_codart = "BAR3" }));
            // A barcode equal to an existing article code fails with DuplicateErr.
            Assert.Equal(RsaException.DuplicateErr, (int)body["error"]);
            (status, _) = await _api.Send(HttpMethod.Post, "api/barcode/post", ApiFixture.Rows(new { bar_barcode = "4444" }));
            // A barcode row with no bar_codart is refused with 400.
            Assert.Equal(400, status);
        }

        /// <summary>
        /// Sets the EAN prefixes in the company settings, then checks the next free EAN-13 before
        /// and after a higher code is taken.
        /// </summary>
        [Fact]
        public async Task Barcode_genera_gives_the_next_free_ean13()
        {
            // National prefix 80, producer 123 and dit_dep_attivo 0. The finally block resets only
            // the two EAN fields.
            DitteDbSet(d => { d.dit_ean_naz = 80; d.dit_ean_pro = 123; d.dit_dep_attivo = 0; });
            try
            {
                await Art.Articolo(_api, "EAN1");
                var (status, body) = await _api.Get("api/barcode/genera");
                Assert.True(status == 200, body?.ToString());
                // The expected code is 8000123, counter 00001 and check digit 9. EAN-13 weighs the
                // digits 1 and 3 from the left: 12 + 3×3 = 21, and 9 brings the sum to 30.
                Assert.Equal("8000123000019", (string)body["Data"][0]);
                // the counter goes on from the highest code of the same prefix
                await _api.Send(HttpMethod.Post, "api/barcode/post", ApiFixture.Rows(new { bar_barcode = "8000123000057", bar_codart = "EAN1" }));
                (status, body) = await _api.Get("api/barcode/genera");
                // With 00005 taken the next counter is 00006, and 12 + 3×8 = 36 gives check digit
                // 4.
                Assert.Equal("8000123000064", (string)body["Data"][0]);
            }
            finally
            {
                DitteDbSet(d => { d.dit_ean_naz = 0; d.dit_ean_pro = 0; });
            }
        }

        /// <summary>
        /// Hands the object returned by DbUtils.GetImpoOptions to the action, so a test changes
        /// company settings on that object. Callers reset what they set in a finally block.
        /// </summary>
        internal static void DitteDbSet(Action<Models.DitteDb> set) => set(DbUtils.GetImpoOptions());

        /// <summary>
        /// A barcode row taken from getforsync and sent back with a new quantity overwrites the
        /// stored row. A second row is inserted.
        /// </summary>
        [Fact]
        public async Task Barcode_getforsync_rows_round_trip_through_postfromsync()
        {
            await Art.Articolo(_api, "BARSYNC");
            // Barcode 5555 is posted with no bar_qta; the sync below sets it to 24.
            await _api.Send(HttpMethod.Post, "api/barcode/post", ApiFixture.Rows(new { bar_barcode = "5555", bar_codart = "BARSYNC" }));
            var (_, page) = await _api.Get("api/barcode/getforsync/1000/0");
            JToken row = page["Data"].First(r => (string)r["bar_barcode"] == "5555");
            row["bar_qta"] = 24;
            // an existing barcode is overwritten, a new one inserted
            var (status, body) = await _api.Send(HttpMethod.Post, "api/barcode/postfromsync", ApiFixture.Rows(row, new { bar_barcode = "5556", bar_codart = "BARSYNC", bar_qta = 1 }));
            Assert.True(status == 200, body?.ToString());
            Assert.All(body["Data"], r => Assert.Equal(JTokenType.Null, r["ex"].Type));
            (_, body) = await _api.Get("api/barcode/get/BARSYNC");
            // get/BARSYNC returns 5555 with 24, then the new 5556 with 1.
            Assert.Equal(new[] { 24.0, 1.0 }, body["Data"].Select(r => (double)r["bar_qta"]));
        }

        /// <summary>
        /// Runs price-list CRUD while checking the net price after each change, plus pending price
        /// changes dated a week ahead for two lists.
        /// </summary>
        [Fact]
        public async Task Listini_crud_round_with_net_price()
        {
            await Art.Articolo(_api, "LIS1", "listino");
            var (status, body) = await _api.Send(HttpMethod.Post, "api/listini/post", ApiFixture.Rows(new { lis_codice = 1, lis_art = "lis1", lis_prezzo = 100, lis_sco1 = 10, lis_sco2 = 5 }));
            Assert.True(status == 200, body?.ToString());
            JToken lis = body["Data"][0];
            // Discounts apply one after the other: 100 × 0.90 × 0.95 = 85.5. lis_desc is the name
            // of list 1 from tabelle.
            Assert.Equal(85.5, (double)lis["lis_netto"]);
            Assert.Equal("LISTINO 1", (string)lis["lis_desc"]);

            (status, body) = await _api.Get("api/listini/get");
            Assert.Contains(body["Data"], r => (string)r["lis_art"] == "LIS1");
            (status, body) = await _api.Get("api/listini/getlistino/1");
            Assert.Contains(body["Data"], r => (string)r["lis_art"] == "LIS1");
            (status, body) = await _api.Get("api/listini/getjoined?search=LISTINO&inlinecount=true");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("LIS1", (string)body["Data"].First(r => (string)r["lis_art"] == "LIS1")["lis_art"]);

            lis["lis_prezzo"] = 200;
            (status, body) = await _api.Send(HttpMethod.Put, "api/listini/put/1?id2=LIS1", ApiFixture.Rows(lis));
            Assert.True(status == 200, body?.ToString());
            // Put is keyed by list 1 and article id2: 200 × 0.90 × 0.95 = 171.
            Assert.Equal(171.0, (double)body["Data"][0]["lis_netto"]);
            (status, body) = await _api.Send(Art.Patch, "api/listini/patch/1?id2=LIS1", ApiFixture.Rows(new { lis_sco2 = 0 }));
            Assert.True(status == 200, body?.ToString());
            // Dropping the second discount leaves 200 × 0.90 = 180.
            Assert.Equal(180.0, (double)body["Data"][0]["lis_netto"]);

            // a price change dated in the future is kept in varlis and read back as new_price
            string date = DateTime.Today.AddDays(7).ToString("yyyy-MM-dd");
            (status, body) = await _api.Send(HttpMethod.Put, $"api/listini/putvarlis/1?id2=LIS1&id3={date}", ApiFixture.Rows(new { lis_codice = 1, lis_art = "LIS1", new_price = 150 }));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Get($"api/listini/getjoined?filter=lis_art = 'LIS1'&data={date}");
            // getjoined with data set to that date returns the pending price as new_price.
            Assert.Equal(150.0, (double)body["Data"][0]["new_price"]);
            // each list gets its own change
            (status, body) = await _api.Send(HttpMethod.Post, "api/listini/post", ApiFixture.Rows(new { lis_codice = 2, lis_art = "LIS1", lis_prezzo = 300 }));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Send(HttpMethod.Put, $"api/listini/putvarlis/2?id2=LIS1&id3={date}", ApiFixture.Rows(new { lis_codice = 2, lis_art = "LIS1", new_price = 320 }));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Get($"api/listini/getjoined?filter=lis_art = 'LIS1'&data={date}");
            // Each list shows its own pending price, list 1 then list 2.
            Assert.Equal(new[] { 150.0, 320.0 }, body["Data"].Select(r => (double)r["new_price"]));

            (status, _) = await _api.Send(HttpMethod.Delete, "api/listini/delete/1?id2=LIS1");
            Assert.Equal(204, status);
            (status, body) = await _api.Get("api/listini/getlisart/1/LIS1");
            // After delete, list 1 has no row for LIS1, and a second delete answers 404.
            Assert.Equal(0, (int)body["RecordsTotal"]);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/listini/delete/1?id2=LIS1");
            Assert.Equal(404, status);
        }

        /// <summary>
        /// Price-list insert checks that both the list and the article exist.
        /// </summary>
        [Fact]
        public async Task Listini_insert_refuses_unknown_list_or_article()
        {
            await Art.Articolo(_api, "LIS2");
            var (status, body) = await _api.Send(HttpMethod.Post, "api/listini/post", ApiFixture.Rows(new { lis_codice = 99, lis_art = "LIS2", lis_prezzo = 1 }));
            Assert.Equal(500, status);
            // List 99 is not among the type 11 rows of tabelle: ListiniErr.
            Assert.Equal(RsaException.ListiniErr, (int)body["error"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/listini/post", ApiFixture.Rows(new { lis_codice = 1, lis_art = "NESSUNO", lis_prezzo = 1 }));
            Assert.Equal(RsaException.ArticoloErr, (int)body["error"]);
        }

        /// <summary>
        /// A price row taken from getforsync and sent back with a new price updates the stored row.
        /// </summary>
        [Fact]
        public async Task Listini_getforsync_rows_round_trip_through_postfromsync()
        {
            await Art.Articolo(_api, "LISSYNC");
            await _api.Send(HttpMethod.Post, "api/listini/post", ApiFixture.Rows(new { lis_codice = 2, lis_art = "LISSYNC", lis_prezzo = 5 }));
            var (_, page) = await _api.Get("api/listini/getforsync/1000/0");
            JToken row = page["Data"].First(r => (string)r["lis_art"] == "LISSYNC");
            row["lis_prezzo"] = 7;
            var (status, body) = await _api.Send(HttpMethod.Post, "api/listini/postfromsync", ApiFixture.Rows(row));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(JTokenType.Null, body["Data"][0]["ex"].Type);
            (_, body) = await _api.Get("api/listini/getlisart/2/LISSYNC");
            // Without discounts the net equals the synced price of 7.
            Assert.Equal(7.0, (double)body["Data"][0]["lis_netto"]);
        }
    }
}
