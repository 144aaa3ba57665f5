/*
 * Runs each code table and each locally kept register route of the web API through one full round
 * over HTTP: insert, read by key, list with a count, fetch a blank row, full update, partial
 * update and delete. Both theories use the ApiFixture shared by the "api" collection, whose Send
 * and Get return the status code and the parsed JSON body. Each round reads a getforsync page
 * while its row still exists, deletes the row, then posts that page to postfromsync and expects
 * the row to come back. Each round ends with one more delete of the restored row.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// xUnit runs test classes that share a collection name one after another, and hands each of
    /// them the collection's single fixture instance.
    /// </summary>
    [Collection("api")]
    public class RentriCodificheTests
    {
        private readonly ApiFixture _api;
        /// <summary>
        /// xUnit supplies the collection's ApiFixture here, so every test in this class talks to
        /// the same running API.
        /// </summary>
        public RentriCodificheTests(ApiFixture api) { _api = api; }

        // Each RENTRI code table: its route and its column prefix. One CRUD round each.
        [Theory]
        [InlineData("api/rentri/raee", "rae")]
        [InlineData("api/rentri/materiali", "mat")]
        [InlineData("api/rentri/caratteristiche", "cap")]
        [InlineData("api/rentri/causali_operazioni", "cop")]
        [InlineData("api/rentri/stato_fisico", "stf")]
        [InlineData("api/rentri/operazioni-recupero", "opr")]
        [InlineData("api/codifiche/attivita", "rat")]
        [InlineData("api/codifiche/classi-adr", "adr")]
        [InlineData("api/rentri/codifiche/tipi-respingimento", "trs")]
        [InlineData("api/rentri/tipologie_autorizzazioni", "tau")]
        [InlineData("api/rentri/causali-respingimenti", "crs")]
        [InlineData("api/rentri/provenienze", "prv")]
        [InlineData("api/rentri/codici-eer", "eer")]
        [InlineData("api/rentri/trasporti-transfrontalieri", "ttt")]
        public async Task Code_table_crud_round(string route, string p)
        {
            // Column names are built from the prefix, so "rae" gives rae_id, rae_code and
            // rae_name. Only the rat table gets the text id "R7"; every other table gets the
            // number 7. The cast to JToken gives both branches of the conditional one type.
            var row = new JObject { [p + "_id"] = p == "rat" ? (JToken)"R7" : 7, [p + "_code"] = "C7", [p + "_name"] = "nome sette" };
            var (status, body) = await _api.Send(HttpMethod.Post, route + "/post", ApiFixture.Rows(row));
            Assert.True(status == 200, "post " + body);
            JToken item = body["Data"][0];
            // The key is read back from the stored row as a string, so the later routes use the
            // value the server saved, whether it is numeric or text.
            string id = (string)item[p + "_id"];

            (status, body) = await _api.Get(route + "/get/" + id);
            Assert.True(status == 200, "get " + body);
            // The code is compared after Trim, so trailing padding in the stored value does not
            // fail the check.
            Assert.Equal("C7", ((string)body["Data"][0][p + "_code"]).Trim());
            (status, body) = await _api.Get(route + "/get?search=C7&inlinecount=true");
            // The search on C7 with inlinecount must count exactly one row, so no other row in the
            // table may carry that code when this runs.
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "list " + body);
            (status, body) = await _api.Get(route + "/blank");
            Assert.True(status == 200, "blank " + body);

            // The row is read again just before the PUT, so the update carries the row as it is
            // now stored and not the copy from the insert response.
            item = (await _api.Get(route + "/get/" + id)).Body["Data"][0];
            item[p + "_name"] = "nome otto";
            (status, body) = await _api.Send(HttpMethod.Put, route + "/put/" + id, ApiFixture.Rows(item));
            Assert.True(status == 200, "put " + body);
            (status, body) = await _api.Send(new HttpMethod("PATCH"), route + "/patch/" + id, ApiFixture.Rows(new JObject { [p + "_name"] = "nome nove" }));
            Assert.True(status == 200, "patch " + body);
            (status, body) = await _api.Get(route + "/get/" + id);
            Assert.Contains("nove", ((string)body["Data"][0][p + "_name"]).ToLower());

            // The sync page is taken while the row still exists; the status is discarded and the
            // page is sent back to postfromsync after the delete.
            var (_, page) = await _api.Get(route + "/getforsync/100/0");
            (status, body) = await _api.Send(HttpMethod.Delete, route + "/delete/" + id);
            Assert.True(status == 204, "delete " + body);
            (status, body) = await _api.Get(route + "/get/" + id);
            // A read of a deleted key may answer either 404 or 200 with zero records; both pass.
            Assert.True(status == 404 || (int)body["RecordsTotal"] == 0, "get deleted " + body);
            (status, body) = await _api.Send(HttpMethod.Delete, route + "/delete/" + id);
            // Deleting the same key a second time must answer 404 rather than 204.
            Assert.True(status == 404, "delete again " + status + " " + body);

            (status, body) = await _api.Send(HttpMethod.Post, route + "/postfromsync", page);
            Assert.True(status == 200, "postfromsync " + body);
            (status, body) = await _api.Get(route + "/get/" + id);
            // The deleted row must be readable again after postfromsync, which shows the page
            // taken earlier held it.
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "synced back " + body);
            // Cleanup delete of the restored row; its status is not checked.
            await _api.Send(HttpMethod.Delete, route + "/delete/" + id);
        }
    
        // Registers and local units kept locally, keyed by their RENTRI identifier.
        [Theory]
        [InlineData("api/anagrafiche/registri", "rre_identificativo", "rre_descrizione", "rre_num_iscr_sito")]
        [InlineData("api/rentri/anagrafiche/unita-locali", "rul_num_iscr_sito", "rul_nome", "rul_num_iscr_operatore")]
        [InlineData("api/fir/fir-blocchi", "blo_blocco", "blo_descrizione", "blo_identificativo_soggetto")]
        public async Task Registry_crud_round(string route, string key, string desc, string other)
        {
            // The three column names come from InlineData. Every table gets "LOC-0001" as its key,
            // so the routes below can name it directly in the path.
            var row = new JObject { [key] = "LOC-0001", [desc] = "uno", [other] = "OP0001" };
            var (status, body) = await _api.Send(HttpMethod.Post, route + "/post", ApiFixture.Rows(row));
            Assert.True(status == 200, "post " + body);
            (status, body) = await _api.Get(route + "/get/LOC-0001");
            // A read by key must find exactly one row.
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "get " + body);
            JToken item = body["Data"][0];
            (status, body) = await _api.Get(route + "/get?inlinecount=true&filter=" + key + " = 'LOC-0001'");
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "list " + body);
            (status, body) = await _api.Get(route + "/blank");
            Assert.True(status == 200, "blank " + body);
            // The row from the read by key is edited and sent whole in the PUT.
            item[desc] = "due";
            (status, body) = await _api.Send(HttpMethod.Put, route + "/put/LOC-0001", ApiFixture.Rows(item));
            Assert.True(status == 200, "put " + body);
            (status, body) = await _api.Send(new HttpMethod("PATCH"), route + "/patch/LOC-0001", ApiFixture.Rows(new JObject { [desc] = "tre" }));
            Assert.True(status == 200, "patch " + body);
            // The PATCH response carries the updated row; the description is compared upper-cased
            // and trimmed, so case or padding applied by the server does not matter.
            Assert.Equal("TRE", ((string)body["Data"][0][desc]).ToUpper().Trim());
            (status, body) = await _api.Send(HttpMethod.Post, route + "/post", ApiFixture.Rows(new JObject { [key] = " ", [desc] = "x", [other] = "x" }));
            Assert.Equal(400, status);

            // Sync page taken before the delete, so postfromsync can restore the row later.
            var (_, page) = await _api.Get(route + "/getforsync/100/0");
            (status, body) = await _api.Send(HttpMethod.Delete, route + "/delete/LOC-0001");
            Assert.True(status == 204, "delete " + body);
            (status, body) = await _api.Send(HttpMethod.Delete, route + "/delete/LOC-0001");
            Assert.Equal(404, status);
            (status, body) = await _api.Send(HttpMethod.Post, route + "/postfromsync", page);
            Assert.True(status == 200, "postfromsync " + body);
            (status, body) = await _api.Get(route + "/get/LOC-0001");
            // No status check here; the restored row must count exactly one record.
            Assert.True((int)body["RecordsTotal"] == 1, "synced back " + body);
            await _api.Send(HttpMethod.Delete, route + "/delete/LOC-0001");
        }
    }
}
