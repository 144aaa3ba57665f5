/*
 * Drives the variant-type, variant-group, variant-article link, taxonomy and article-taxon
 * endpoints end to end through the shared ApiFixture, which returns each response's status code
 * together with its parsed JSON body. Each test creates its own rows, reads them back, changes
 * them and mostly deletes them, so later steps depend on codes and row copies returned by earlier
 * ones. Variant and group descriptions are sent in lower case and expected back in upper case,
 * while taxonomy descriptions are expected unchanged. The Taxonomy and Taxon helpers create
 * taxonomy roots and nodes with fixed codes through put and hand back the stored row.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FacileWebApiService.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// Every class in the "api" collection shares one ApiFixture instance, and xUnit does not run
    /// those classes in parallel with each other.
    /// </summary>
    [Collection("api")]
    public class ArticoliVariantiTests
    {
        private readonly ApiFixture _api;
        public ArticoliVariantiTests(ApiFixture api) { _api = api; }

        [Fact]
        public async Task VariantiType_crud_round()
        {
            var (status, body) = await _api.Get("api/variantitype/blank");
            int next = (int)body["Data"][0]["vat_codice"];
            (status, body) = await _api.Send(HttpMethod.Post, "api/variantitype/post", ApiFixture.Rows(new { vat_desc = "taglia" }));
            Assert.True(status == 200, body?.ToString());
            JToken vat = body["Data"][0];
            int code = (int)vat["vat_codice"];
            Assert.Equal(next, code);
            (status, body) = await _api.Get($"api/variantitype/get/{code}");
            // The description was posted as "taglia" and is read back as "TAGLIA", so the service
            // upper-cases it on save.
            Assert.Equal("TAGLIA", (string)body["Data"][0]["vat_desc"]);
            (status, body) = await _api.Get("api/variantitype/get");
            Assert.Contains(body["Data"], r => (int)r["vat_codice"] == code);
            // The row returned by the insert is reused as the put body, with only the description
            // changed, so its other fields go back exactly as the service sent them.
            vat["vat_desc"] = "misura";
            (status, body) = await _api.Send(HttpMethod.Put, $"api/variantitype/put/{code}", ApiFixture.Rows(vat));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("MISURA", (string)body["Data"][0]["vat_desc"]);
            (status, body) = await _api.Send(Art.Patch, $"api/variantitype/patch/{code}", ApiFixture.Rows(new { vat_desc = "colore" }));
            Assert.Equal("COLORE", (string)body["Data"][0]["vat_desc"]);
            (status, _) = await _api.Send(Art.Patch, $"api/variantitype/patch/{code}", ApiFixture.Rows(new { vat_desc = " " }));
            Assert.Equal(400, status);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/variantitype/delete/{code}");
            Assert.Equal(204, status);
            (status, _) = await _api.Get($"api/variantitype/get/{code}");
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task VariantiGroup_crud_round_with_its_types()
        {
            // A fresh variant type is created first so that the group can link to it through
            // vgt_tipo.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/variantitype/post", ApiFixture.Rows(new { vat_desc = "taglia gruppo" }));
            int tipo = (int)body["Data"][0]["vat_codice"];
            (status, body) = await _api.Get("api/variantigroup/blank");
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Send(HttpMethod.Post, "api/variantigroup/post", ApiFixture.Rows(new
            {
                group = new { vag_desc = "abbigliamento" },
                grtipo = new[] { new { vgt_tipo = tipo } }
            }));
            Assert.True(status == 200, body?.ToString());
            JToken vag = body["Data"][0];
            int code = (int)vag["group"]["vag_codice"];
            Assert.Equal("TAGLIA GRUPPO", (string)vag["grtipo"][0]["vat_desc"]);

            (status, body) = await _api.Get("api/variantigroup/get");
            Assert.True(status == 200, body?.ToString());
            // The group is located by its upper-cased description with Single, so this fails if
            // the shared database already holds another group named ABBIGLIAMENTO.
            Assert.Equal(code, (int)body["Data"].Single(g => (string)g["group"]["vag_desc"] == "ABBIGLIAMENTO")["group"]["vag_codice"]);
            (status, body) = await _api.Get($"api/variantigroup/get/{code}");
            Assert.Equal(tipo, (int)body["Data"][0]["grtipo"][0]["vgt_tipo"]);

            vag["group"]["vag_desc"] = "vestiti";
            // Sending an empty grtipo array with the put drops every link. The response then holds
            // grtipo as JSON null rather than as an empty array.
            vag["grtipo"] = new JArray();
            (status, body) = await _api.Send(HttpMethod.Put, $"api/variantigroup/put/{code}", ApiFixture.Rows(vag));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("VESTITI", (string)body["Data"][0]["group"]["vag_desc"]);
            Assert.Equal(JTokenType.Null, body["Data"][0]["grtipo"].Type);
            (status, body) = await _api.Send(Art.Patch, $"api/variantigroup/patch/{code}", ApiFixture.Rows(new { vag_desc = "moda" }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("MODA", (string)body["Data"][0]["group"]["vag_desc"]);

            (status, _) = await _api.Send(HttpMethod.Delete, $"api/variantigroup/delete/{code}");
            Assert.Equal(204, status);
            (status, _) = await _api.Get($"api/variantigroup/get/{code}");
            Assert.Equal(404, status);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/variantigroup/delete/{code}");
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task AnaVarGroup_links_a_variant_article_to_its_simple_article()
        {
            // CONF1 is created with ana_tipo_web 3 and SEMP1 without extra fields. The link posts
            // below accept CONF1 only as avg_cod_art_conf.
            await Art.Articolo(_api, "CONF1", "con varianti", new { ana_tipo_web = 3 });
            await Art.Articolo(_api, "SEMP1");
            var (status, body) = await _api.Get("api/anavargroup/blank");
            Assert.Equal(200, status);
            (status, body) = await _api.Send(HttpMethod.Post, "api/anavargroup/post", ApiFixture.Rows(new { avg_cod_art_conf = "semp1", avg_cod_art_semp = "conf1" }));
            Assert.Equal(RsaException.ArticoloVariantiErr, (int)body["error"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/anavargroup/post", ApiFixture.Rows(new { avg_cod_art_conf = "conf1", avg_cod_art_semp = "semp1" }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("SEMP1", (string)body["Data"][0]["avg_cod_art_semp"]);
            // The service fills avg_last_update on insert, because the test never sends it.
            Assert.NotEqual(JTokenType.Null, body["Data"][0]["avg_last_update"].Type);
            (status, body) = await _api.Send(HttpMethod.Post, "api/anavargroup/post", ApiFixture.Rows(new { avg_cod_art_conf = "conf1", avg_cod_art_semp = "semp1" }));
            Assert.Equal(RsaException.DuplicateErr, (int)body["error"]);
            (status, _) = await _api.Send(HttpMethod.Post, "api/anavargroup/post", ApiFixture.Rows(new { avg_cod_art_conf = "conf1", avg_cod_art_semp = "" }));
            Assert.Equal(400, status);
        }

        /// <summary>
        /// Puts a taxonomy root that has only a code and a description, and returns the row the
        /// service stored.
        /// </summary>
        private async Task<JToken> Taxonomy(int code, string desc)
        {
            var (status, body) = await _api.Send(HttpMethod.Put, $"api/taxonomies/put/{code}", ApiFixture.Rows(new { txn_codice = code, txn_desc = desc }));
            Assert.True(status == 200, body?.ToString());
            return body["Data"][0];
        }

        private async Task<JToken> Taxon(int code, int tax, int parent, string desc, int pos = 0)
        {
            var (status, body) = await _api.Send(HttpMethod.Put, $"api/taxonomies/put/{code}", ApiFixture.Rows(new { txn_codice = code, txn_tax_cod = tax, txn_parent_cod = parent, txn_desc = desc, txn_position = pos }));
            Assert.True(status == 200, body?.ToString());
            return body["Data"][0];
        }

        [Fact]
        public async Task Taxonomies_tree_is_built_read_updated_and_deleted()
        {
            int tax = (int)(await Taxonomy(10, "Reparti"))["txn_codice"];
            int a = (int)(await Taxon(100, tax, 0, "Uomo"))["txn_codice"];
            JToken b = await Taxon(101, tax, 0, "Donna", 1);
            int b1 = (int)(await Taxon(102, tax, (int)b["txn_codice"], "Scarpe"))["txn_codice"];

            var (status, body) = await _api.Get("api/taxonomies/get");
            Assert.True(status == 200, body?.ToString());
            // Get returns each taxonomy as a tree, with its nodes nested under txn_sons and
            // ordered by position: Uomo at 0 comes before Donna at 1.
            JToken root = body["Data"].Single(t => (int)t["txn_codice"] == tax);
            Assert.Equal(new[] { "Uomo", "Donna" }, root["txn_sons"].Select(t => (string)t["txn_desc"]));
            Assert.Equal("Scarpe", (string)root["txn_sons"][1]["txn_sons"][0]["txn_desc"]);

            // post saves an edited node and answers its parent's branch
            JToken scarpe = root["txn_sons"][1]["txn_sons"][0];
            scarpe["txn_desc"] = "Calzature";
            (status, body) = await _api.Send(HttpMethod.Post, "api/taxonomies/post", ApiFixture.Rows(scarpe));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("Calzature", (string)body["Data"][0]["txn_sons"][0]["txn_desc"]);

            // a taxon with sons stays; a top-level one goes and its followers move up
            (status, body) = await _api.Send(HttpMethod.Delete, $"api/taxonomies/deletetaxons/{b["txn_codice"]}");
            // Donna still has the son Scarpe, so deleting her is forbidden with 403.
            Assert.Equal(403, status);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/taxonomies/deletetaxons/{b1}");
            Assert.Equal(200, status);
            (status, body) = await _api.Send(HttpMethod.Delete, $"api/taxonomies/deletetaxons/{a}");
            Assert.True(status == 200, body?.ToString());
            (_, body) = await _api.Get("api/taxonomies/get/true");
            root = body["Data"].Single(t => (int)t["txn_codice"] == tax);
            Assert.Equal(0, (int)root["txn_sons"].Single()["txn_position"]);

            (status, _) = await _api.Send(HttpMethod.Delete, $"api/taxonomies/deletetaxons/{b["txn_codice"]}");
            Assert.Equal(200, status);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/taxonomies/delete/{tax}");
            Assert.Equal(204, status);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/taxonomies/delete/{tax}");
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Taxonomies_putall_writes_a_branch_with_its_sons()
        {
            int tax = (int)(await Taxonomy(20, "Stagioni"))["txn_codice"];
            // Putall writes a node and its nested sons in one call. Here Estate (200) hangs from
            // the root and Mare (201) hangs from Estate.
            var (status, body) = await _api.Send(HttpMethod.Put, "api/taxonomies/putall", ApiFixture.Rows(new
            {
                txn_codice = 200, txn_tax_cod = tax, txn_desc = "Estate",
                txn_sons = new[] { new { txn_codice = 201, txn_tax_cod = tax, txn_parent_cod = 200, txn_desc = "Mare" } }
            }));
            Assert.True(status == 200, body?.ToString());
            (_, body) = await _api.Get("api/taxonomies/get");
            JToken root = body["Data"].Single(t => (int)t["txn_codice"] == tax);
            Assert.Equal("Mare", (string)root["txn_sons"].Single()["txn_sons"].Single()["txn_desc"]);
            // A new root whose code is taken is stored under the next one, and its sons follow it.
            (status, body) = await _api.Send(HttpMethod.Put, "api/taxonomies/putall", ApiFixture.Rows(new
            {
                txn_codice = tax, txn_desc = "Colori",
                txn_sons = new[] { new { txn_codice = 203, txn_tax_cod = tax, txn_desc = "Rosso" } }
            }));
            Assert.True(status == 200, body?.ToString());
            // The code actually assigned is read from the response instead of being assumed.
            int colori = (int)body["Data"][0]["txn_codice"];
            (_, body) = await _api.Get("api/taxonomies/get");
            Assert.Equal("Rosso", (string)body["Data"].Single(t => (int)t["txn_codice"] == colori)["txn_sons"].Single()["txn_desc"]);
            (status, body) = await _api.Send(HttpMethod.Put, "api/taxonomies/putall", ApiFixture.Rows(new { txn_codice = 202, txn_tax_cod = 0, txn_parent_cod = 99999, txn_desc = "Orfano" }));
            Assert.Equal(RsaException.TaxonsErr, (int)body["error"]);
        }

        [Fact]
        public async Task ArtTaxons_crud_round_and_sync()
        {
            await Art.Articolo(_api, "TXART");
            int tax = (int)(await Taxonomy(30, "Marche"))["txn_codice"];
            int txn = (int)(await Taxon(300, tax, 0, "Nike"))["txn_codice"];
            var (status, body) = await _api.Get("api/arttaxons/blank");
            Assert.Equal(200, status);
            (status, body) = await _api.Send(HttpMethod.Post, "api/arttaxons/post", ApiFixture.Rows(new { atx_art_cod = "TXART", atx_txn_cod = txn }));
            Assert.True(status == 200, body?.ToString());
            JToken atx = body["Data"][0];

            (status, body) = await _api.Get("api/arttaxons/getbyart/TXART");
            Assert.Equal(txn, (int)body["Data"].Single()["atx_txn_cod"]);
            (status, body) = await _api.Get("api/arttaxons/getbyartfulljoined/TXART");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("ARTICOLO DI PROVA", (string)body["Data"].Single()["ana_desc1"]);
            (status, body) = await _api.Get($"api/arttaxons/getbytaxons/{txn}");
            Assert.Equal("TXART", (string)body["Data"].Single()["atx_art_cod"]);
            (status, body) = await _api.Get($"api/arttaxons/getbytaxonsfulljoined/{txn}");
            Assert.Equal("TXART", (string)body["Data"].Single()["atx_art_cod"]);

            // a link disabled by a patch is enabled again by a new post
            (status, body) = await _api.Send(Art.Patch, $"api/arttaxons/patch/TXART?id1={txn}", ApiFixture.Rows(new { atx_disabled = true }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(0, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get($"api/arttaxons/getbytaxons/{txn}");
            Assert.Equal(0, (int)body["RecordsTotal"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/arttaxons/post", ApiFixture.Rows(new { atx_art_cod = "TXART", atx_txn_cod = txn }));
            Assert.True(status == 200, body?.ToString());
            Assert.False((bool)body["Data"][0]["atx_disabled"]);
            atx = body["Data"][0];
            (status, body) = await _api.Send(HttpMethod.Put, $"api/arttaxons/put/TXART/{txn}", ApiFixture.Rows(atx));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Send(HttpMethod.Put, $"api/arttaxons/put/TXART/{txn}", ApiFixture.Rows(atx));
            Assert.Equal(RsaException.ModifiedErr, (int)body["error"]);

            // rows already there are overwritten by a second sync
            var (_, page) = await _api.Get("api/arttaxons/getforsync/100/0");
            JToken row = page["Data"].Single(r => (string)r["atx_art_cod"] == "TXART");
            row["atx_disabled"] = true;
            (status, body) = await _api.Send(HttpMethod.Post, "api/arttaxons/postfromsync", ApiFixture.Rows(row));
            // Each row in a postfromsync answer carries its own ex field, and null means that row
            // was saved.
            Assert.Equal(JTokenType.Null, body["Data"][0]["ex"].Type);
            (_, body) = await _api.Get("api/arttaxons/getbyart/TXART");
            Assert.True((bool)body["Data"][0]["atx_disabled"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/arttaxons/postfromsync", ApiFixture.Rows(new { atx_art_cod = "TXART", atx_txn_cod = 99999 }));
            Assert.Equal(RsaException.TaxonsErr, (int)body["Data"][0]["ex"]["error"]);

            (status, _) = await _api.Send(HttpMethod.Delete, $"api/arttaxons/delete/TXART/{txn}");
            Assert.Equal(204, status);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/arttaxons/delete/TXART/{txn}");
            Assert.Equal(404, status);
        }
    }
}
