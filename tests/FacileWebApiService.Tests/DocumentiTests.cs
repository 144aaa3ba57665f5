using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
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
        internal const int Cli = 801, For = 801, Pag = 801, Cau = 801, Cac = 801, Iva = 801, Dep = 801, Age = 801;
        internal const string Art = "DOCART";
        private static readonly object SeedLock = new object();
        private static bool _seeded;
        internal readonly ApiFixture _api;
        internal static readonly int Anno = DateTime.Today.Year;

        public DocumentiTests(ApiFixture api)
        {
            _api = api;
            lock (SeedLock)
            {
                if (_seeded)
                    return;
                api.Sql(@"
INSERT INTO admin.clienti1 (cli_codice, cli_desc, cli_rag_soc1, cli_piva, cli_codfis, cli_indirizzo, cli_citta, cli_cap, cli_prov, cli_naz, cli_cod_destinatario, cli_pag, cli_age)
  VALUES (801, 'CLIENTE DOC', 'CLIENTE DOC', '01234567890', '01234567890', 'VIA ROMA 1', 'ROMA', '00100', 'RM', 'IT', 'ABC1234', 801, 801) ON CONFLICT DO NOTHING;
INSERT INTO admin.fornito1 (for_codice, for_desc, for_rag_soc1) VALUES (801, 'FORNITORE DOC', 'FORNITORE DOC') ON CONFLICT DO NOTHING;
INSERT INTO admin.agenti1 (age_codice, age_desc) VALUES (801, 'AGENTE DOC') ON CONFLICT DO NOTHING;
INSERT INTO admin.pagament (pag_codice, pag_desc) VALUES (801, 'RIMESSA DIRETTA'), (802, 'BONIFICO') ON CONFLICT DO NOTHING;
INSERT INTO admin.caumaga1 (cau_codice, cau_desc, cau_relaz_0, cau_relaz_1) VALUES (801, 'VENDITA DOC', 1, 1) ON CONFLICT DO NOTHING;
INSERT INTO admin.caucont1 (cac_codice, cac_desc, cac_sez) VALUES (801, 'FATTURA DOC', 1) ON CONFLICT DO NOTHING;
INSERT INTO admin.codiva (iva_codice, iva_desc, iva_tip, iva_aliq) VALUES (801, 'IVA 22', 1, 22) ON CONFLICT DO NOTHING;
INSERT INTO admin.depositi (dep_codice, dep_desc) VALUES (801, 'DEPOSITO DOC') ON CONFLICT DO NOTHING;
INSERT INTO admin.sezioni (sez_codice, sez_desc) VALUES (1, 'SEZIONE 1') ON CONFLICT DO NOTHING;
INSERT INTO admin.artanag (ana_codice, ana_desc1, ana_iva) VALUES ('DOCART', 'ARTICOLO DOC', 801) ON CONFLICT DO NOTHING;");
                _seeded = true;
            }
        }

        internal static HttpMethod Patch => new HttpMethod("PATCH");

        /// <summary>
        /// A new document of the type: the blank header with holder, reasons and payment set,
        /// posted to documenti/post.
        /// </summary>
        internal async Task<JToken> NewDoc(short tipo = 0, string registro = "A", int inte = Cli)
        {
            var (status, body) = await _api.Get($"api/documenti/blank/{tipo}/{registro}");
            Assert.True(status == 200, body?.ToString());
            JToken fat = body["Data"][0];
            fat["fat_inte"] = inte;
            fat["fat_mag"] = tipo == 10 || tipo == 9 ? 0 : Cau;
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

        internal static string Key(JToken fat) => $"{fat["fat_anno"]}/{fat["fat_tipo"]}/{fat["fat_n_doc"]}";

        internal async Task<JToken> Read(JToken fat)
        {
            var (status, body) = await _api.Get("api/documenti/GetDocumento/" + Key(fat));
            Assert.True(status == 200, body?.ToString());
            return (int)body["RecordsTotal"] == 0 ? null : body["Data"][0];
        }

        [Fact]
        public async Task Invoice_round_insert_rows_read_list_update_confirm_cancel_delete()
        {
            JToken fat = await NewDoc();
            Assert.Equal("CLIENTE DOC", (string)fat["cli_desc"]);
            Assert.Equal(0, (int)fat["fat_status"]);

            JToken rig = await AddRow(fat, 2, 10);
            Assert.Equal(20.0, (double)rig["rig_importo"], 2);

            JToken doc = await Read(fat);
            Assert.Single(doc["rows"]);
            var (status, body) = await _api.Get("api/documenti/getrows/" + Key(fat));
            Assert.Equal(1, (int)body["RecordsTotal"]);

            (status, body) = await _api.Get($"api/documenti/get?tipo=0&search=CLIENTE DOC&inlinecount=true&filter=fat_n_doc = {fat["fat_n_doc"]}");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get($"api/documenti/getjoined?tipo=0&rel=-1&top=1&orderby=fat_n_doc DESC");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["RecordsTotal"]);

            // Update: the header read back (with its last update) is written with a note.
            JToken head = doc["header"];
            head["fat_annotaz"] = "consegna al piano";
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/put", ApiFixture.Rows(head));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("consegna al piano", (string)body["Data"][0]["fat_annotaz"]);
            Assert.Equal(24.4, (double)body["Data"][0]["fat_tot_fattura"], 2);

            // The article row goes (deleterows answers the header), a free row takes its place:
            // confirming an article row stops in MovimentiDb.Write (articles part).
            (status, body) = await _api.Send(HttpMethod.Delete, "api/documenti/deleterows", ApiFixture.Rows(rig));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal((int)fat["fat_n_doc"], (int)body["Data"][0]["fat_n_doc"]);
            await AddRow(fat, 1, 50, "");
            (status, body) = await _api.Get($"api/documenti/GetDocumento/{Key(fat)}");
            Assert.Equal("", (string)body["Data"][0]["rows"].Single()["rig_art"]);

            // Confirm (stampa): status 1.
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/stampa/true", ApiFixture.Rows(body["Data"][0]["header"]));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["Data"][0]["fat_status"]);

            // Cancel: one step back, status 2.
            (status, body) = await _api.Send(HttpMethod.Put, "api/documenti/annulla/" + Key(fat), null);
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(2, (int)body["Data"][0]["fat_status"]);

            (status, body) = await _api.Send(HttpMethod.Delete, "api/documenti/delete/" + Key(fat));
            Assert.True(status == 204, body?.ToString());
            Assert.Null(await Read(fat));
            (status, body) = await _api.Send(HttpMethod.Delete, "api/documenti/delete/" + Key(fat));
            Assert.Equal(404, status);
        }
    }
}
