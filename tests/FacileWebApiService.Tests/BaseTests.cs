/*
 * Drives the registry controllers over HTTP through the shared ApiFixture. It runs a full create,
 * read, list, blank, update, stale update, patch and delete round per table, plus variants keyed
 * by text code and by kind and code, and shipment rows tied to an invoice. It also moves
 * getforsync pages from the main database into a second one through postfromsync, and checks the
 * validation, reference and lookup rules behind writes. Every class in the "api" collection shares
 * the same fixture and database, so assertions check the rows a test made itself, or use contains
 * and ranges, rather than exact table contents. Some steps write straight to tables with Sql to
 * create references the API does not make.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// Base registries: each controller's CRUD round, the sync routes between two
    /// databases, and the rules the writes rest on.
    /// </summary>
    [Collection("api")]
    public class BaseTests
    {
        /// <summary>
        /// The same ApiFixture instance is handed to every test class in the "api" collection, so
        /// data written here stays visible to the others.
        /// </summary>
        private readonly ApiFixture _api;
        public BaseTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Built once and reused for every PATCH request in this class.
        /// </summary>
        private static readonly HttpMethod Patch = new HttpMethod("PATCH");

        /// <summary>
        /// Wraps the row with ApiFixture.Rows and fails with the url, the status and the body when
        /// the status is not expect. With the default 200 it returns the first element of Data, the
        /// row as the server stored it. For any other expected status it returns the whole body,
        /// where the error tests read the error and type fields.
        /// </summary>
        private async Task<JToken> Post(string url, object row, int expect = 200)
        {
            var (status, body) = await _api.Send(HttpMethod.Post, url, ApiFixture.Rows(row));
            Assert.True(status == expect, url + " " + status + " " + body);
            return expect == 200 ? body["Data"][0] : body;
        }

        /// <summary>
        /// One run per registry with a numeric key: c is the route prefix, key is the code column
        /// and desc is the description column. The server assigns the code.
        /// </summary>
        [Theory]
        [InlineData("agenti", "age_codice", "age_desc")]
        [InlineData("capiarea", "cpr_codice", "cpr_desc")]
        [InlineData("zone", "zon_codice", "zon_desc")]
        [InlineData("canali", "can_codice", "can_desc")]
        [InlineData("cateco", "eco_codice", "eco_desc")]
        [InlineData("catmerc", "mer_codice", "mer_desc")]
        [InlineData("comuni", "com_codice", "com_desc")]
        [InlineData("vettori", "vet_codice", "vet_rag_soc1")]
        [InlineData("trasporti", "tra_codice", "tra_desc")]
        [InlineData("pagamenti", "pag_codice", "pag_desc")]
        [InlineData("descrizioni", "des_codice", "des_newdes")]
        [InlineData("misure", "mis_codice", "mis_desc")]
        [InlineData("stagioni", "sta_codice", "sta_desc")]
        [InlineData("reparti", "rep_codice", "rep_desc")]
        [InlineData("codiva", "iva_codice", "iva_desc")]
        [InlineData("cencosto", "cco_codice", "cco_desc")]
        [InlineData("commesse", "cms_codice", "cms_desc")]
        [InlineData("depositi", "dep_codice", "dep_desc")]
        [InlineData("imballi", "imb_codice", "imb_desc")]
        public async Task Crud_round(string c, string key, string desc)
        {
            // The server trims and uppercases descriptions, so " prova agenti" comes back as
            // "PROVA AGENTI".
            string name = "PROVA " + c.ToUpper();
            JToken ins = await Post($"api/{c}/post", new JObject { [desc] = " prova " + c });
            // No code was sent, so this is the code the server chose.
            int code = (int)ins[key];
            Assert.Equal(name, (string)ins[desc]);

            var (status, body) = await _api.Get($"api/{c}/get/{code}");
            Assert.Equal(name, (string)body["Data"][0][desc]);
            // The row is kept as read here, and it is sent back twice below for the stale check.
            JToken row = body["Data"][0];

            (status, body) = await _api.Get($"api/{c}/get?search={name}&inlinecount=true&top=1");
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1 && (int)body["Data"][0][key] == code, "list " + body);

            (status, body) = await _api.Get($"api/{c}/blank");
            // The blank row carries the next free code, so it must be above the code just taken.
            Assert.True((int)body["Data"][0][key] > code, "blank " + body);

            row[desc] = "cambiata";
            (status, body) = await _api.Send(HttpMethod.Put, $"api/{c}/put/{code}", ApiFixture.Rows(row));
            // The new description also comes back uppercased: "cambiata" becomes "CAMBIATA".
            Assert.True(status == 200 && (string)body["Data"][0][desc] == "CAMBIATA", "put " + body);
            // The copy read before the update is stale now.
            (status, body) = await _api.Send(HttpMethod.Put, $"api/{c}/put/{code}", ApiFixture.Rows(row));
            Assert.True(status == 500 && (int)body["error"] == RsaException.ModifiedErr, "stale put " + body);

            (status, body) = await _api.Send(Patch, $"api/{c}/patch/{code}", ApiFixture.Rows(new JObject { [desc] = "patch" }));
            Assert.True(status == 200 && (string)body["Data"][0][desc] == "PATCH", "patch " + body);

            (status, body) = await _api.Send(HttpMethod.Delete, $"api/{c}/delete/{code}");
            // A successful delete answers 204 with no content.
            Assert.True(status == 204, "delete " + body);
            (status, body) = await _api.Get($"api/{c}/get/{code}");
            // A get of a missing code still answers with a body whose RecordsTotal is 0, while a
            // second delete of the same code answers 404.
            Assert.Equal(0, (int)body["RecordsTotal"]);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/{c}/delete/{code}");
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Nazioni_crud_by_text_code()
        {
            // The key here is text. " zz" is trimmed and uppercased to "ZZ", and later routes
            // address the row by that text.
            JToken ins = await Post("api/nazioni/post", new { naz_codice = " zz", naz_desc = "zeta" });
            Assert.Equal("ZZ", (string)ins["naz_codice"]);
            var (_, body) = await _api.Get("api/nazioni/get?search=ZETA&inlinecount=true");
            Assert.Equal("ZZ", (string)body["Data"][0]["naz_codice"]);
            (_, body) = await _api.Get("api/nazioni/blank");
            // Text codes are not numbered by the server, so the blank row has an empty code.
            Assert.Equal("", (string)body["Data"][0]["naz_codice"]);
            ins["naz_ue"] = true;
            // ins is the row returned by the post, so it carries the current stored state and the
            // put is accepted.
            var (status, put) = await _api.Send(HttpMethod.Put, "api/nazioni/put/ZZ", ApiFixture.Rows(ins));
            Assert.True(status == 200 && (bool)put["Data"][0]["naz_ue"], put?.ToString());
            (status, body) = await _api.Send(Patch, "api/nazioni/patch/ZZ", ApiFixture.Rows(new { naz_desc = "zeta due" }));
            Assert.Equal("ZETA DUE", (string)body["Data"][0]["naz_desc"]);
            // The patch only changed naz_desc, so the naz_ue value set by the put is still true.
            Assert.True((bool)body["Data"][0]["naz_ue"]);
            // The same code again is a duplicate, not a second row.
            body = await Post("api/nazioni/post", new { naz_codice = "ZZ", naz_desc = "altra" }, 500);
            // The duplicate key comes back as a database driver error, so type is ODBC_EXCEPTION
            // rather than one of the RsaException codes.
            Assert.Equal((int)ExceptionsType.ODBC_EXCEPTION, (int)body["type"]);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/nazioni/delete/ZZ");
            Assert.Equal(204, status);
            (_, body) = await _api.Get("api/nazioni/get/ZZ");
            Assert.Equal(0, (int)body["RecordsTotal"]);
        }

        [Fact]
        public async Task Tabelle_crud_by_kind_and_code()
        {
            var (_, body) = await _api.Get("api/tabelle/blank/7");
            // The blank for kind 7 is read before the post, so the code it shows is the one the
            // following insert of kind 7 takes.
            int code = (int)body["Data"][0]["tab_codice"];
            JToken ins = await Post("api/tabelle/post/7", new { tab_desc = "cartone" });
            Assert.True((short)ins["tab_tipo"] == 7 && (int)ins["tab_codice"] == code, ins.ToString());
            // A row of another kind, so the per-kind reads below have something to leave out.
            await Post("api/tabelle/post/8", new { tab_desc = "altro tipo" });

            (_, body) = await _api.Get("api/tabelle/GetType/7");
            Assert.All(body["Data"], r => Assert.Equal(7, (int)r["tab_tipo"]));
            (_, body) = await _api.Get($"api/tabelle/getpaginated?filter=tab_tipo = 7 AND tab_codice = {code}&inlinecount=true");
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (_, body) = await _api.Get($"api/tabelle/gettype/7/{code}");
            Assert.Equal("CARTONE", (string)body["Data"][0]["tab_desc"]);
            (_, body) = await _api.Get("api/tabelle/get?search=cartone&inlinecount=true&filter=tab_tipo = 7");
            // search and filter combine, so only the kind 7 row described "cartone" matches, and
            // Single fails on any other count.
            Assert.Equal(code, (int)body["Data"].Single()["tab_codice"]);

            ins["tab_desc"] = "cartone grande";
            var (status, put) = await _api.Send(HttpMethod.Put, $"api/tabelle/put/7/{code}", ApiFixture.Rows(ins));
            Assert.True(status == 200 && (string)put["Data"][0]["tab_desc"] == "CARTONE GRANDE", put?.ToString());
            (status, _) = await _api.Send(HttpMethod.Put, $"api/tabelle/put/8/{code}", ApiFixture.Rows(put["Data"][0]));
            Assert.Equal(400, status);
            (status, body) = await _api.Send(Patch, $"api/tabelle/patch/7/{code}", ApiFixture.Rows(new { tab_desc = "pallet" }));
            Assert.Equal("PALLET", (string)body["Data"][0]["tab_desc"]);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/tabelle/delete/7/{code}");
            Assert.Equal(204, status);
            (_, body) = await _api.Get($"api/tabelle/get/7/{code}");
            Assert.Equal(0, (int)body["RecordsTotal"]);
        }

        [Fact]
        public async Task Spedizioni_crud_needs_date_and_document()
        {
            // The shipment below points at document type 1, number 77. That invoice row is written
            // straight into the table, since this class has no route that makes it.
            _api.Sql("INSERT INTO admin.fatture2 (fat_anno, fat_tipo, fat_n_doc) VALUES (" + DateTime.Today.Year + ", 1, 77)");
            var row = new JObject { ["spd_data"] = "2024-03-01T00:00:00", ["spd_doc_tipo"] = 1, ["spd_doc_num"] = 77, ["spd_note"] = "fragile" };
            JToken ins = await Post("api/spedizioni/post", row);
            int code = (int)ins["spd_codice"];
            var (status, body) = await _api.Get("api/spedizioni/get");
            Assert.Contains(body["Data"], r => (int)r["spd_codice"] == code);
            (_, body) = await _api.Get("api/spedizioni/blank");
            // A blank shipment has a null date rather than a default date.
            Assert.Equal(JTokenType.Null, body["Data"][0]["spd_data"].Type);

            ins["spd_ddt_colli"] = 3;
            (status, body) = await _api.Send(HttpMethod.Put, $"api/spedizioni/put/{code}", ApiFixture.Rows(ins));
            Assert.True(status == 200 && (int)body["Data"][0]["spd_ddt_colli"] == 3, body?.ToString());
            (status, body) = await _api.Send(Patch, $"api/spedizioni/patch/{code}", ApiFixture.Rows(new { spd_note = "ok" }));
            // Unlike descriptions, the note is stored as sent: "ok" stays lowercase.
            Assert.Equal("ok", (string)body["Data"][0]["spd_note"]);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/spedizioni/delete/{code}");
            Assert.Equal(204, status);
            (status, _) = await _api.Get($"api/spedizioni/get/{code}");
            // Unlike the registries, a get of a deleted shipment answers 404.
            Assert.Equal(404, status);

            row["spd_data"] = null;
            // Without a date the post is refused with 400 before reaching the database.
            await Post("api/spedizioni/post", row, 400);
            row["spd_data"] = "2024-03-01T00:00:00";
            row["spd_doc_num"] = 78;
            // No invoice number 78 exists, so the write fails with DocumentoErr.
            body = await Post("api/spedizioni/post", row, 500);
            Assert.Equal(RsaException.DocumentoErr, (int)body["error"]);
        }

        // ---- getforsync / postfromsync: a page read from one database is written to another.

        private static bool _syncDbMade;

        /// <summary>
        /// Runs the action against a second database made from db/*.sql (once), then switches back.
        /// </summary>
        private static async Task OnSecondDatabase(Func<Task> action)
        {
            // Points the shared startup options at the second database by swapping Archivio. The
            // test relies on the running service reading Archivio from these options on each
            // request. finally puts the main name back even when an assertion throws, so later
            // tests run on the main database again.
            Startup opt = DbUtils.GetStartupOptions();
            string main = opt.Archivio, second = ApiFixture.Database + "_sync";
            // The flag is static, so the second database is created once per test run and later
            // calls reuse it, rows included. If CreateDatabase throws, the flag is not set and the
            // next call tries again.
            if (!_syncDbMade)
                ApiFixture.CreateDatabase(second);
            _syncDbMade = true;
            opt.Archivio = second;
            try { await action(); }
            finally { opt.Archivio = main; }
        }

        /// <summary>
        /// Clones Data so the page itself can still be sent or compared unchanged. It drops every
        /// property whose name ends in _last_update, because the second database stamps its own
        /// update times on write and those would always differ.
        /// </summary>
        private static JArray WithoutStamps(JToken page)
        {
            var rows = (JArray)page["Data"].DeepClone();
            foreach (JObject r in rows)
                foreach (var p in r.Properties().Where(p => p.Name.EndsWith("_last_update")).ToList())
                    p.Remove();
            return rows;
        }

        /// <summary>
        /// make is the route that creates one row. For riclassif and panieri that route is
        /// postfromsync, so the row carries its own keys. For tabelle, post/3 writes under kind 3.
        /// </summary>
        [Theory]
        [InlineData("agenti", "post", "{age_desc:'s'}")]
        [InlineData("capiarea", "post", "{cpr_desc:'s'}")]
        [InlineData("zone", "post", "{zon_desc:'s'}")]
        [InlineData("canali", "post", "{can_desc:'s'}")]
        [InlineData("cateco", "post", "{eco_desc:'s'}")]
        [InlineData("catmerc", "post", "{mer_desc:'s', mer_sco_1: 2.5}")]
        [InlineData("nazioni", "post", "{naz_codice:'SY', naz_desc:'s'}")]
        [InlineData("vettori", "post", "{vet_rag_soc1:'s'}")]
        [InlineData("trasporti", "post", "{tra_desc:'s'}")]
        [InlineData("pagamenti", "post", "{pag_desc:'s', pag_rate: 3}")]
        [InlineData("descrizioni", "post", "{des_newdes:'s'}")]
        [InlineData("misure", "post", "{mis_desc:'s'}")]
        [InlineData("stagioni", "post", "{sta_desc:'s'}")]
        [InlineData("reparti", "post", "{rep_desc:'s'}")]
        [InlineData("codiva", "post", "{iva_desc:'s', iva_aliq: 22}")]
        [InlineData("cencosto", "post", "{cco_desc:'s'}")]
        [InlineData("commesse", "post", "{cms_desc:'s', cms_data: '2024-05-06T07:08:09'}")]
        [InlineData("depositi", "post", "{dep_desc:'s'}")]
        [InlineData("imballi", "post", "{imb_desc:'s'}")]
        [InlineData("tabelle", "post/3", "{tab_desc:'s'}")]
        [InlineData("riclassif", "postfromsync", "{ric_cod1:'01', ric_cod2:'02', ric_desc:'S', ric_dare: 1.5}")]
        [InlineData("panieri", "postfromsync", "{pan_tab: 61, pan_codice: 1, pan_ana:'ART1'}")]
        public async Task Getforsync_page_round_trips_to_another_database(string c, string make, string row)
        {
            // JObject.Parse reads the single-quoted, unquoted-key JSON used in the InlineData
            // strings.
            JToken made = await Post($"api/{c}/{make}", JObject.Parse(row));
            if (make == "postfromsync")
                Assert.Equal(JTokenType.Null, made["ex"].Type);
            // The two segments are the page size and the number of rows to skip, as the misure
            // test below shows with getforsync/1/{n - 1}.
            var (status, page) = await _api.Get($"api/{c}/getforsync/100/0");
            Assert.True(status == 200 && (int)page["RecordsTotal"] > 0, "getforsync " + page);
            var (_, since) = await _api.Get($"api/{c}/getforsync/100/0/2000-01-01T00:00:00.0000000+01:00");
            // Rows other tests put in with SQL have no update time, so the dated page may be shorter.
            Assert.InRange((int)since["RecordsTotal"], 1, (int)page["RecordsTotal"]);

            await OnSecondDatabase(async () =>
            {
                // Twice: the first page inserts, the second updates the rows already there.
                for (int i = 0; i < 2; i++)
                {
                    var (st, res) = await _api.Send(HttpMethod.Post, $"api/{c}/postfromsync", page);
                    Assert.True(st == 200 && (int)res["RecordsTotal"] == (int)page["RecordsTotal"], "postfromsync " + res);
                    // Every row of the page must be written without an exception on both passes.
                    Assert.All(res["Data"], r => Assert.True(r["ex"].Type == JTokenType.Null, r.ToString()));
                }
                var (_, copy) = await _api.Get($"api/{c}/getforsync/100/0");
                // The row this test made (the last code) comes back the same; rows other tests
                // put in with SQL may be completed by the write.
                Assert.Equal(WithoutStamps(page).Last.ToString(), WithoutStamps(copy).Last.ToString());
            });
        }

        [Fact]
        public async Task Getforsync_pages_and_filters_by_update_time()
        {
            await Post("api/misure/post", new { mis_desc = "uno" });
            JToken due = await Post("api/misure/post", new { mis_desc = "due" });
            // Without paging segments, getforsync returns every row, and RecordsTotal gives their
            // count n.
            var (_, all) = await _api.Get("api/misure/getforsync");
            int n = (int)all["RecordsTotal"];
            // Size 1 after skipping n - 1 rows is the last row. With n = 10 the route is
            // getforsync/1/9, and that row must be DUE, the latest insert.
            var (_, page) = await _api.Get($"api/misure/getforsync/1/{n - 1}");
            Assert.Equal("DUE", (string)page["Data"].Single()["mis_desc"]);

            await Post("api/misure/post", new { mis_desc = "tre" });
            // The service manager sends the time as yyyy-MM-ddTHH:mm:ss.fffffffzzz.
            string since = ((DateTime)due["mis_last_update"]).ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffzzz");
            var (status, body) = await _api.Get("api/misure/getforsync/100/0/" + since);
            Assert.True(status == 200, body?.ToString());
            // The filter keeps rows stamped at or after DUE's own update time, so UNO falls out
            // and DUE and TRE come back in code order.
            Assert.Equal(new[] { "DUE", "TRE" }, body["Data"].Select(r => (string)r["mis_desc"]));
        }

        [Fact]
        public async Task Postfromsync_refuses_a_page_whose_count_does_not_match()
        {
            // RecordsTotal says 2 while Data holds one row, and the mismatch is refused with 400.
            var (status, _) = await _api.Send(HttpMethod.Post, "api/zone/postfromsync", new { RecordsTotal = 2, Data = new[] { new { zon_codice = 5 } } });
            Assert.Equal(400, status);
            (status, _) = await _api.Send(HttpMethod.Post, "api/panieri/postfromsync", new { RecordsTotal = 0 });
            Assert.Equal(400, status);
        }

        // ---- rules and error paths

        [Fact]
        public async Task Writes_without_description_or_with_a_wrong_id_are_refused()
        {
            // A description of only spaces is empty after trimming, so it is refused with 400.
            await Post("api/agenti/post", new { age_desc = "  " }, 400);
            await Post("api/nazioni/post", new { naz_codice = "", naz_desc = "x" }, 400);
            await Post("api/tabelle/post/3", new { tab_desc = "" }, 400);
            JToken iva = await Post("api/codiva/post", new { iva_desc = "iva" });
            int code = (int)iva["iva_codice"];
            // The URL names code + 1 while the body carries code, and a put whose ids differ is
            // refused with 400.
            var (status, _) = await _api.Send(HttpMethod.Put, $"api/codiva/put/{code + 1}", ApiFixture.Rows(iva));
            Assert.Equal(400, status);
            iva["iva_desc"] = "";
            (status, _) = await _api.Send(HttpMethod.Put, $"api/codiva/put/{code}", ApiFixture.Rows(iva));
            Assert.Equal(400, status);
            (status, _) = await _api.Send(Patch, "api/codiva/patch/999999", ApiFixture.Rows(new { iva_desc = "x" }));
            Assert.Equal(404, status);
            // Here the URL and the body agree on a code with no row. The put reaches the database
            // and fails as if the row had been deleted since it was read.
            iva["iva_codice"] = 999999;
            iva["iva_desc"] = "x";
            var (st, body) = await _api.Send(HttpMethod.Put, "api/codiva/put/999999", ApiFixture.Rows(iva));
            Assert.True(st == 500 && (int)body["error"] == RsaException.DeletedErr, body?.ToString());
        }

        /// <summary>
        /// use is an SQL insert whose {0} becomes the new code, giving the code a reference from
        /// another table.
        /// </summary>
        [Theory]
        [InlineData("agenti", "age_desc", "INSERT INTO admin.associaz (asg_age) VALUES ({0})")]
        [InlineData("vettori", "vet_rag_soc1", "INSERT INTO admin.associaz (asg_vet) VALUES ({0})")]
        [InlineData("canali", "can_desc", "INSERT INTO admin.contrfor (cfo_can) VALUES ({0})")]
        [InlineData("depositi", "dep_desc", "INSERT INTO admin.movdis (mdi_dep) VALUES ({0})")]
        public async Task Delete_of_a_code_still_in_use_is_forbidden(string c, string desc, string use)
        {
            JToken row = await Post($"api/{c}/post", new JObject { [desc] = "in uso" });
            // The first property of the returned row is taken as the code. The test relies on the
            // server putting the key column first.
            int code = (int)row.First.First;
            _api.Sql(string.Format(use, code));
            var (status, body) = await _api.Send(HttpMethod.Delete, $"api/{c}/delete/{code}");
            Assert.True(status == 403 && (int)body["error"] == RsaException.CancelErr, status + " " + body);
            // After the refusal the row is still there.
            Assert.Equal(1, (int)(await _api.Get($"api/{c}/get/{code}")).Body["RecordsTotal"]);
        }

        [Fact]
        public async Task Agente_needs_existing_zone_and_area_and_is_read_joined()
        {
            JToken zone = await Post("api/zone/post", new { zon_desc = "nord" });
            JToken area = await Post("api/capiarea/post", new { cpr_desc = "mario" });
            // A zone code that matches no zone fails with ZoneErr, and an unknown area fails with
            // CapoAreaErr.
            JToken body = await Post("api/agenti/post", new { age_desc = "agente", age_zon = 999999 }, 500);
            Assert.Equal(RsaException.ZoneErr, (int)body["error"]);
            body = await Post("api/agenti/post", new { age_desc = "agente", age_cpr = 999999 }, 500);
            Assert.Equal(RsaException.CapoAreaErr, (int)body["error"]);
            JToken age = await Post("api/agenti/post", new { age_desc = "agente", age_zon = zone["zon_codice"], age_cpr = area["cpr_codice"] });

            // getjoined adds the zone and area descriptions to the agent row, read from the codes
            // it points at.
            var (_, got) = await _api.Get($"api/agenti/getjoined/{age["age_codice"]}");
            Assert.Equal("NORD", (string)got["Data"][0]["zon_desc"]);
            Assert.Equal("MARIO", (string)got["Data"][0]["cpr_desc"]);
            (_, got) = await _api.Get($"api/agenti/getjoined?filter=age_codice = {age["age_codice"]}");
            Assert.Equal("NORD", (string)got["Data"][0]["zon_desc"]);
            // The zone in use by the agent cannot go.
            var (status, _) = await _api.Send(HttpMethod.Delete, $"api/zone/delete/{zone["zon_codice"]}");
            Assert.Equal(403, status);

            // The agent's picture is joined by its padded key; deleting the agent drops it and the totals.
            int code = (int)age["age_codice"];
            // D10 pads the code to ten digits, so code 42 gives the image key "_age0000000042_".
            string img = "_age" + code.ToString("D10") + "_";
            _api.Sql($"INSERT INTO admin.artimag2 (img_codice, img_formato, img_data) VALUES ('{img}', 1, 'foto')");
            _api.Sql($"INSERT INTO admin.totage (toa_anno, toa_codice) VALUES (2024, {code})");
            (_, got) = await _api.Get($"api/agenti/getjoined/{code}");
            Assert.Equal("foto", (string)got["Data"][0]["img_data"]);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/agenti/delete/{code}");
            Assert.Equal(204, status);
            // Both rows written with Sql are gone after the delete, which the test reads past the
            // API with Scalar.
            Assert.Equal(0L, Scalar($"SELECT COUNT(*) FROM admin.artimag2 WHERE img_codice = '{img}'"));
            Assert.Equal(0L, Scalar($"SELECT COUNT(*) FROM admin.totage WHERE toa_codice = {code}"));
        }

        private static long Scalar(string sql)
        {
            // Opens a separate ODBC connection with the service's connection string and returns
            // the first column of the first row. Convert.ToInt64 accepts whichever integer type
            // the driver returns for COUNT(*).
            using (var conn = new System.Data.Odbc.OdbcConnection(DbUtils.GetConnectionString()))
            {
                conn.Open();
                return Convert.ToInt64(new System.Data.Odbc.OdbcCommand(sql, conn).ExecuteScalar());
            }
        }

        [Fact]
        public async Task Commessa_needs_an_existing_customer()
        {
            // A customer code that matches no customer fails with ClientiErr. Leaving cms_cli out
            // is accepted.
            JToken body = await Post("api/commesse/post", new { cms_desc = "lavoro", cms_cli = 999999 }, 500);
            Assert.Equal(RsaException.ClientiErr, (int)body["error"]);
            JToken cms = await Post("api/commesse/post", new { cms_desc = "lavoro" });
            var (_, got) = await _api.Get($"api/commesse/getjoined/{cms["cms_codice"]}");
            Assert.Equal("LAVORO", (string)got["Data"][0]["cms_desc"]);
            (_, got) = await _api.Get($"api/commesse/getjoined?filter=cms_codice = {cms["cms_codice"]}&inlinecount=true");
            Assert.Equal(1, (int)got["RecordsTotal"]);
        }

        [Fact]
        public async Task Vettore_albo_must_be_two_letters_and_six_digits()
        {
            // "A/12" is refused on insert and a bare "123456" on update, while "MI/123456" is
            // accepted.
            await Post("api/vettori/post", new { vet_rag_soc1 = "vettore", vet_albo_gest_amb = "A/12" }, 400);
            JToken vet = await Post("api/vettori/post", new { vet_rag_soc1 = "vettore", vet_albo_gest_amb = "MI/123456" });
            vet["vet_albo_gest_amb"] = "123456";
            var (status, _) = await _api.Send(HttpMethod.Put, $"api/vettori/put/{vet["vet_codice"]}", ApiFixture.Rows(vet));
            Assert.Equal(400, status);
        }

        [Fact]
        public async Task List_refuses_an_order_that_is_not_a_column_list()
        {
            foreach (string c in new[] { "descrizioni", "imballi" })
            {
                // Substring(0, 3) builds des_codice and imb_codice. The appended "; DROP TABLE x"
                // makes the order something other than a column list, and it is refused with 400.
                var (status, _) = await _api.Get($"api/{c}/get?orderby={c.Substring(0, 3)}_codice; DROP TABLE x");
                Assert.Equal(400, status);
            }
        }

        [Fact]
        public async Task Deposito_keeps_its_settings_and_web_list_leaves_out_noweb()
        {
            // impo is a nested object stored with the deposit. The put below changes it through
            // the same nested shape, and both get routes return it.
            JToken dep = await Post("api/depositi/post", new { dep_desc = "magazzino", impo = new { dim_reg_fat = "A" } });
            // dep_noweb marks a deposit that getweb must leave out.
            JToken hidden = await Post("api/depositi/post", new { dep_desc = "nascosto", dep_noweb = true });
            var (_, body) = await _api.Get($"api/depositi/getjoinedbyid/{dep["dep_codice"]}");
            Assert.Equal("A", (string)body["Data"][0]["impo"]["dim_reg_fat"]);

            JToken row = body["Data"][0];
            row["impo"]["dim_reg_fat"] = "B";
            var (status, put) = await _api.Send(HttpMethod.Put, $"api/depositi/put/{dep["dep_codice"]}", ApiFixture.Rows(row));
            Assert.True(status == 200, put?.ToString());
            (_, body) = await _api.Get($"api/depositi/get/{dep["dep_codice"]}");
            Assert.Equal("B", (string)body["Data"][0]["impo"]["dim_reg_fat"]);

            (_, body) = await _api.Get("api/depositi/getweb");
            Assert.Contains(body["Data"], r => (int)r["dep_codice"] == (int)dep["dep_codice"]);
            Assert.DoesNotContain(body["Data"], r => (int)r["dep_codice"] == (int)hidden["dep_codice"]);
        }

        [Fact]
        public async Task Zone_attive_leaves_out_deleted_zones()
        {
            JToken live = await Post("api/zone/post", new { zon_desc = "viva" });
            // zon_deleted is set at insert, so the zone exists but attive must not list it.
            JToken gone = await Post("api/zone/post", new { zon_desc = "tolta", zon_deleted = true });
            var (status, body) = await _api.Get("api/zone/attive");
            Assert.Equal(200, status);
            Assert.Contains(body["Data"], r => (int)r["zon_codice"] == (int)live["zon_codice"]);
            Assert.DoesNotContain(body["Data"], r => (int)r["zon_codice"] == (int)gone["zon_codice"]);
        }

        [Fact]
        public async Task Comuni_download_reads_the_towns_from_the_lookup_service()
        {
            Startup opt = DbUtils.GetStartupOptions();
            // All five Rentri settings are emptied, so the download stops with
            // CampoObbligatorioErr before making any request.
            opt.RentriUrl = opt.RentriAud = opt.RentriCertIssuer = opt.RentriCertPath = opt.RentriCertPassword = "";
            var (status, body) = await _api.Get("api/comuni/download");
            Assert.True(status == 500 && (int)body["error"] == RsaException.CampoObbligatorioErr, body?.ToString());

            // The towns come from the RENTRI service stand-in, over the signed request.
            Rentri.Use().AddLookup("comuni", new { id = "058091", name = "Roma" }, new { id = "015146", name = "MILANO E UN NOME DI COMUNE MOLTO LUNGO" });
            (status, body) = await _api.Get("api/comuni/download");
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 2, body?.ToString());
            // The description is cut to its first 30 characters.
            Assert.Equal("MILANO E UN NOME DI COMUNE MOL", (string)body["Data"][1]["com_desc"]);
            int roma = (int)body["Data"][0]["com_codice"], milano = (int)body["Data"][1]["com_codice"];
            // A second download updates the same rows, long names too.
            (status, body) = await _api.Get("api/comuni/download");
            // The second download keeps the codes from the first one and in the same order, so
            // rows are updated rather than added.
            Assert.Equal(new[] { roma, milano }, body["Data"].Select(r => (int)r["com_codice"]));
            (_, body) = await _api.Get("api/comuni/getjoined?search=ROMA&inlinecount=true");
            Assert.Equal(1, (int)body["RecordsTotal"]);
            // com_cod_istat keeps the lookup id as text, with its leading zero.
            Assert.Equal("058091", (string)body["Data"][0]["com_cod_istat"]);
        }
    }
}
