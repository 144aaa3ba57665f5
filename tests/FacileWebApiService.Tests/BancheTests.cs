/*
 * Tests the bank endpoints through the shared ApiFixture. They cover insert, read by code, search,
 * paging and ordering, put with refusal of a stale copy, patch, delete, input validation, and a
 * round trip of rows through getforsync and postfromsync. The Insert helper posts a bank located
 * in Roma and returns the stored row, whose code the other steps reuse.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    [Collection("api")]
    public class BancheTests
    {
        private readonly ApiFixture _api;
        public BancheTests(ApiFixture api) { _api = api; }

        private async Task<JToken> Insert(string desc)
        {
            var (status, body) = await _api.Send(HttpMethod.Post, "api/banche/post", ApiFixture.Rows(new { ban_desc = desc, ban_citta = "Roma" }));
            Assert.Equal(200, status);
            return body["Data"][0];
        }

        [Fact]
        public async Task Insert_is_read_back_by_code_and_in_the_list()
        {
            JToken ban = await Insert("banca uno");
            int code = (int)ban["ban_codice"];
            Assert.Equal("BANCA UNO", (string)ban["ban_desc"]);
            Assert.NotNull((string)ban["ban_last_update"]);

            var (status, body) = await _api.Get("api/banche/get/" + code);
            Assert.Equal("BANCA UNO", (string)body["Data"][0]["ban_desc"]);

            (status, body) = await _api.Get("api/banche/get?search=BANCA UNO&inlinecount=true");
            Assert.Equal(1, (int)body["RecordsTotal"]);

            (status, body) = await _api.Get("api/banche/blank");
            // The blank row proposes a code above the one just inserted.
            Assert.True((int)body["Data"][0]["ban_codice"] > code);
        }

        [Fact]
        public async Task List_pages_with_top_skip_and_orderby()
        {
            await Insert("pagina a");
            await Insert("pagina b");
            // Sorted by code descending, the two new banks come as B then A. Skipping 1 and taking
            // 1 leaves PAGINA A, and RecordsTotal counts only that returned row.
            var (_, body) = await _api.Get("api/banche/get?top=1&skip=1&orderby=ban_codice DESC&filter=ban_desc LIKE 'PAGINA%'");
            Assert.Equal(1, (int)body["RecordsTotal"]);
            Assert.Equal("PAGINA A", (string)body["Data"][0]["ban_desc"]);
        }

        [Fact]
        public async Task Update_patch_and_delete()
        {
            JToken ban = await Insert("da cambiare");
            int code = (int)ban["ban_codice"];
            ban["ban_desc"] = "cambiata";
            var (status, body) = await _api.Send(HttpMethod.Put, "api/banche/put/" + code, ApiFixture.Rows(ban));
            Assert.Equal(200, status);
            Assert.Equal("CAMBIATA", (string)body["Data"][0]["ban_desc"]);

            // The stale copy (old ban_last_update) is refused.
            ban["ban_desc"] = "vecchia";
            (status, body) = await _api.Send(HttpMethod.Put, "api/banche/put/" + code, ApiFixture.Rows(ban));
            // The stale copy is refused with 500, and the body's type field is 0.
            Assert.Equal(500, status);
            Assert.Equal(0, (int)body["type"]);

            (status, body) = await _api.Send(new HttpMethod("PATCH"), "api/banche/patch/" + code, ApiFixture.Rows(new { ban_citta = "Milano" }));
            Assert.Equal(200, status);
            Assert.Equal("MILANO", (string)body["Data"][0]["ban_citta"]);
            // The patch changed only ban_citta, so the description set by the put survives.
            Assert.Equal("CAMBIATA", (string)body["Data"][0]["ban_desc"]);

            (status, _) = await _api.Send(HttpMethod.Delete, "api/banche/delete/" + code);
            Assert.Equal(204, status);
            (status, body) = await _api.Get("api/banche/get/" + code);
            // A get by a deleted code returns no rows instead of a 404.
            Assert.Equal(0, (int)body["RecordsTotal"]);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/banche/delete/" + code);
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Insert_without_description_is_refused()
        {
            var (status, _) = await _api.Send(HttpMethod.Post, "api/banche/post", ApiFixture.Rows(new { ban_desc = " " }));
            Assert.Equal(400, status);
            (status, _) = await _api.Send(HttpMethod.Post, "api/banche/post", new { RecordsTotal = 2, Data = new[] { new { ban_desc = "x" } } });
            Assert.Equal(400, status);
        }

        [Fact]
        public async Task Getforsync_rows_round_trip_through_postfromsync()
        {
            JToken ban = await Insert("sincro");
            int code = (int)ban["ban_codice"];
            var (_, page) = await _api.Get("api/banche/getforsync/100/0");
            // The row is removed directly in the database after the page is read, so posting the
            // whole page back must recreate it, and every row's ex must be null.
            _api.Sql("DELETE FROM admin.banche1 WHERE ban_codice = " + code);
            var (status, body) = await _api.Send(HttpMethod.Post, "api/banche/postfromsync", page);
            Assert.Equal(200, status);
            Assert.Equal((int)page["RecordsTotal"], (int)body["RecordsTotal"]);
            Assert.All(body["Data"], r => Assert.Equal(JTokenType.Null, r["ex"].Type));
            (_, body) = await _api.Get("api/banche/get/" + code);
            Assert.Equal("SINCRO", (string)body["Data"][0]["ban_desc"]);
        }
    }
}
