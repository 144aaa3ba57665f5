/*
 * Tests the sync-side operation and monitor routes in two ways. ReportsSyncTests posts through a
 * RestSharp RestClient built over the fixture's HttpClient and reads replies with GetResponse.
 * ReportsMonitorTests sends raw JSON through ApiFixture.Send and Get, and seeds customers and
 * groups with SQL first. Both classes are in the "api" collection, so xUnit gives them one shared
 * ApiFixture and does not run them in parallel. Each test uses its own customer codes and keys,
 * and its lookups and counts name only those.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Newtonsoft.Json.Linq;
using RestSharp;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// The operation log and the monitor, called as FacileServiceManager calls them: RestSharp's
    /// AddJsonBody and GetResponse over the program's configuration.
    /// </summary>
    [Collection("api")]
    public class ReportsSyncTests
    {
        private readonly ApiFixture _api;
        public ReportsSyncTests(ApiFixture api) { _api = api; }

        private RestClient Sync() => new RestClient(_api.Client, new RestClientOptions("http://localhost/api/"));

        /// <summary>
        /// Posts one row the way a sync client does: a FacileJson envelope whose Data holds just
        /// that row and whose RecordsTotal is 1. The answer is a FacileJson of TableSync results.
        /// The count has to match the rows; Operation_postfromsync_refuses_bad_bodies shows that a
        /// mismatch gets 400.
        /// </summary>
        private async Task<Response<FacileJson<TableSync>>> PostAsSync<T>(string resource, T row)
        {
            var request = new RestRequest(resource, Method.Post);
            request.AddJsonBody(new FacileJson<T> { Data = new List<T> { row }, RecordsTotal = 1 });
            return (await Sync().ExecuteAsync(request)).GetResponse<FacileJson<TableSync>>();
        }

        private async Task<FacileJson<OperationDb>> ReadOperation(string key)
        {
            // The key is the route segments in the order ope_codice/ope_store/ope_cassa/ope_table.
            // For the row built in the first test that gives 1/7/3/7.
            var response = (await Sync().ExecuteAsync(new RestRequest("operation/getbyid/" + key, Method.Get))).GetResponse<FacileJson<OperationDb>>();
            // A non-success status fails the test here, so callers only see the parsed body. A key
            // with no row still comes back as success, with RecordsTotal 0.
            Assert.True(response.IsSuccessful);
            return response.json;
        }

        [Fact]
        public async Task Operation_log_round_of_a_sync_run()
        {
            // No previous run: 200 with no rows.
            var read = await ReadOperation("1/7/3/7");
            Assert.Equal(0, read.RecordsTotal);
            // A key with no row gives a null Data, not an empty list, so code that reads Data[0]
            // must check RecordsTotal first.
            Assert.Null(read.Data);

            // The run starts (WriteOperation with no lastStartRun), then ends with its counters.
            DateTime start = DateTime.Now;
            // The first post carries only the start time and the description, with no counters and
            // no end time, as at the start of a run.
            var ope = new OperationDb { ope_codice = 1, ope_store = 7, ope_cassa = 3, ope_table = 7, ope_desc = "DATA_SYNC - F_BANCHE", ope_last_start_run = start };
            var res = await PostAsSync("operation/postfromsync", ope);
            Assert.True(res.IsSuccessful, res.error?.Message);
            Assert.Equal(1, res.json.RecordsTotal);

            // The second post reuses the same key, and the read below finds RecordsTotal 1 with
            // the write counter 248. The server therefore updates the stored row instead of adding
            // a second one.
            ope.ope_read_rec = 250;
            ope.ope_write_rec = 248;
            ope.ope_last_end_run = start.AddSeconds(5);
            res = await PostAsSync("operation/postfromsync", ope);
            Assert.True(res.IsSuccessful, res.error?.Message);

            read = await ReadOperation("1/7/3/7");
            Assert.Equal(1, read.RecordsTotal);
            OperationDb row = read.Data[0];
            Assert.Equal("DATA_SYNC - F_BANCHE", row.ope_desc);
            Assert.Equal(248, row.ope_write_rec);
            // Mono's ODBC parameters carry timestamps to the millisecond.
            Assert.Equal(start, row.ope_last_start_run.Value, TimeSpan.FromMilliseconds(1));
            Assert.Equal(start.AddSeconds(5), row.ope_last_end_run.Value, TimeSpan.FromMilliseconds(1));
            // The test never sets ope_last_update, so the non-null value here is filled in by the
            // server when it writes.
            Assert.NotNull(row.ope_last_update);

            // The unfiltered list is read through the plain JSON path. Contains only needs the row
            // with store 7 and table 7 to be somewhere among the other rows the list may hold.
            var (_, list) = await _api.Get("api/operation/get");
            Assert.Contains(list["Data"], r => (int)r["ope_store"] == 7 && (int)r["ope_table"] == 7);

            // Delete answers 204 when it removes the row and 404 when the key is already gone. The
            // repeated identical delete below checks the second case.
            var (status, _) = await _api.Send(HttpMethod.Delete, "api/operation/delete/1/7/3/7");
            Assert.Equal(204, status);
            Assert.Equal(0, (await ReadOperation("1/7/3/7")).RecordsTotal);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/operation/delete/1/7/3/7");
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Operation_postfromsync_refuses_bad_bodies()
        {
            // Both a body with RecordsTotal 0 and no Data, and a body that claims 2 rows while
            // carrying 1, are answered with 400.
            var (status, _) = await _api.Send(HttpMethod.Post, "api/operation/postfromsync", new { RecordsTotal = 0 });
            Assert.Equal(400, status);
            (status, _) = await _api.Send(HttpMethod.Post, "api/operation/postfromsync", new { RecordsTotal = 2, Data = new[] { new { ope_codice = 1 } } });
            Assert.Equal(400, status);
        }

        /// <summary>
        /// Builds a monitor row keyed by customer, shop, till and operation. mon_des_pv is derived
        /// from the shop, so pv 1 gives "NEGOZIO 1".
        /// </summary>
        private static MonitorDb Mon(int cli, int pv, int cas, int ope) =>
            new MonitorDb { mon_cli = cli, mon_cod_pv = pv, mon_cassa = cas, mon_operation = ope, mon_desc = "DATASYNC", mon_des_pv = "NEGOZIO " + pv };

        [Fact]
        public async Task Monitor_postfromsync_upserts_and_keeps_the_lock()
        {
            MonitorDb mon = Mon(901, 1, 1, 1);
            mon.mon_read_rec = 10;
            var res = await PostAsSync("monitor/postfromsync", mon);
            Assert.True(res.IsSuccessful, res.error?.Message);
            // For monitor rows, the TableSync result carries the customer code in anno (901 here)
            // and leaves ex null when the write succeeded.
            Assert.Equal(901, res.json.Data[0].anno);
            Assert.Null(res.json.Data[0].ex);

            // The lock routes take customer/shop/till (901/1/1) with no operation segment. Lock
            // and Unlock each answer 1 in Data[0]. getlockstatus answers 1 while the row is locked
            // and 0 after Unlock.
            var (_, body) = await _api.Send(HttpMethod.Put, "api/monitor/Lock/901/1/1");
            Assert.Equal(1, (int)body["Data"][0]);
            (_, body) = await _api.Get("api/monitor/getlockstatus/901/1/1");
            Assert.Equal(1, (int)body["Data"][0]);

            // A later run's counters are written; the lock set on the server stays.
            mon.mon_read_rec = 20;
            // Posting the same key again overwrites the counters, so 10 becomes 20. mon_locked,
            // which this row never sets, stays true as the Lock call left it.
            res = await PostAsSync("monitor/postfromsync", mon);
            Assert.True(res.IsSuccessful, res.error?.Message);
            (_, body) = await _api.Get("api/monitor/get/901");
            Assert.Equal(20, (int)body["Data"][0]["mon_read_rec"]);
            Assert.True((bool)body["Data"][0]["mon_locked"]);

            (_, body) = await _api.Send(HttpMethod.Put, "api/monitor/Unlock/901/1/1");
            Assert.Equal(1, (int)body["Data"][0]);
            (_, body) = await _api.Get("api/monitor/getlockstatus/901/1/1");
            Assert.Equal(0, (int)body["Data"][0]);
        }

        [Fact]
        public async Task Monitor_getforsync_pages_by_key_and_filters_by_change_date()
        {
            // Taken one minute before the post, so the date filter below falls before this row's
            // change time.
            DateTime before = DateTime.Now.AddMinutes(-1);
            var res = await PostAsSync("monitor/postfromsync", Mon(908, 1, 1, 1));
            Assert.True(res.IsSuccessful, res.error?.Message);
            // The first segment caps the rows returned. With 1000, customer 908 is in the list;
            // with 1, RecordsTotal is 1.
            var (status, body) = await _api.Get("api/monitor/getforsync/1000/0");
            Assert.Contains(body["Data"], r => (int)r["mon_cli"] == 908);
            (_, body) = await _api.Get("api/monitor/getforsync/1/0");
            Assert.Equal(1, (int)body["RecordsTotal"]);
            // The date as DataSync writes it in the route.
            (status, body) = await _api.Get("api/monitor/getforsync/1000/0/" + before.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffzzz"));
            Assert.Equal(200, status);
            Assert.Contains(body["Data"], r => (int)r["mon_cli"] == 908);
            (_, body) = await _api.Get("api/monitor/getforsync/1000/0/" + DateTime.Now.AddDays(1).ToString("yyyy-MM-ddTHH\\:mm\\:ss"));
            Assert.Equal(0, (int)body["RecordsTotal"]);
        }
    }

    [Collection("api")]
    public class ReportsMonitorTests
    {
        private readonly ApiFixture _api;
        public ReportsMonitorTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Seeds a customer in admin.clienti1 that points at group table 1, code gru, and the
        /// matching admin.tabelle row. That row's tab_desc is what the monitor tree shows as
        /// des_gru.
        /// </summary>
        private void Customer(int cli, int gru, string gruDesc)
        {
            _api.Sql($"INSERT INTO admin.clienti1 (cli_codice, cli_desc, cli_tab_gru, cli_cod_gru) VALUES ({cli}, 'CLIENTE {cli}', 1, {gru})");
            _api.Sql($"INSERT INTO admin.tabelle (tab_tipo, tab_codice, tab_desc) VALUES (1, {gru}, '{gruDesc}')");
        }

        /// <summary>
        /// Anonymous row with the operation fixed at 1 and the description defaulting to "sync".
        /// Passing a blank desc is how the tests reach the description rule.
        /// </summary>
        private static object Mon(int cli, int pv, int cas, string desc = "sync") =>
            new { mon_cli = cli, mon_cod_pv = pv, mon_cassa = cas, mon_operation = 1, mon_desc = desc, mon_des_pv = "NEGOZIO " + pv };

        [Fact]
        public async Task Monitor_crud_round()
        {
            Customer(902, 905, "GRUPPO MONITOR");
            // Two tills (1 and 2) of the same customer and shop, so the tree below holds one shop
            // with two casse.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/monitor/post", ApiFixture.Rows(Mon(902, 1, 1), Mon(902, 1, 2)));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(2, (int)body["RecordsTotal"]);

            (_, body) = await _api.Get("api/monitor/get/902");
            Assert.Equal(2, (int)body["RecordsTotal"]);
            JToken mon = body["Data"][0];
            (_, body) = await _api.Get("api/monitor/getbygroup/905");
            Assert.Equal(2, (int)body["RecordsTotal"]);
            (_, body) = await _api.Get("api/monitor/getbycustomer/902");
            // getbycustomer nests the group, then clienti (with des_cli taken from cli_desc), then
            // negozi, then casse.
            Assert.Equal("GRUPPO MONITOR", (string)body["Data"][0]["des_gru"]);
            Assert.Equal("CLIENTE 902", (string)body["Data"][0]["clienti"][0]["des_cli"]);
            Assert.Equal(2, body["Data"][0]["clienti"][0]["negozi"][0]["casse"].Count());

            // The row read earlier is edited and sent back whole. The answer shows the description
            // upper-cased. Sending that same earlier row a second time is refused with 500.
            mon["mon_desc"] = "cambiato";
            (status, body) = await _api.Send(HttpMethod.Put, "api/monitor/put/902/1/1/1", ApiFixture.Rows(mon));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("CAMBIATO", (string)body["Data"][0]["mon_desc"]);
            (status, _) = await _api.Send(HttpMethod.Put, "api/monitor/put/902/1/1/1", ApiFixture.Rows(mon));
            Assert.Equal(500, status);

            (status, body) = await _api.Send(new HttpMethod("PATCH"), "api/monitor/patch/902/1/1/1", ApiFixture.Rows(new { mon_read_rec = 5 }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(5, (int)body["Data"][0]["mon_read_rec"]);
            Assert.Equal("CAMBIATO", (string)body["Data"][0]["mon_desc"]);

            (status, _) = await _api.Send(HttpMethod.Delete, "api/monitor/delete/902/1/1/1");
            Assert.Equal(204, status);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/monitor/delete/902/1/1/1");
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Monitor_tree_puts_each_customer_in_its_own_group()
        {
            Customer(903, 906, "GRUPPO A");
            Customer(904, 907, "GRUPPO B");
            // Seeded through postfromsync: two shops of 903 and one shop of 904, with each
            // customer in its own group.
            var (status, _) = await _api.Send(HttpMethod.Post, "api/monitor/postfromsync", ApiFixture.Rows(Mon(903, 1, 1), Mon(903, 2, 1), Mon(904, 1, 1)));
            Assert.Equal(200, status);
            var (_, body) = await _api.Get("api/monitor/get");
            // Single requires exactly one group with each description in the whole tree. Each
            // group must list only its own customer: 903 under GRUPPO A with shops 1 and 2, and
            // 904 under GRUPPO B.
            JToken a = body["Data"].Single(g => (string)g["des_gru"] == "GRUPPO A");
            JToken b = body["Data"].Single(g => (string)g["des_gru"] == "GRUPPO B");
            Assert.Equal(new[] { 903 }, a["clienti"].Select(c => (int)c["cod_cli"]));
            Assert.Equal(2, a["clienti"][0]["negozi"].Count());
            Assert.Equal(new[] { 904 }, b["clienti"].Select(c => (int)c["cod_cli"]));
        }

        [Fact]
        public async Task Monitor_writes_refuse_bad_requests()
        {
            Customer(909, 910, "GRUPPO REGOLE");
            // An unknown customer is rejected with 500 and a message starting "Cliente
            // inesistente". A known customer with a blank description gets 400 instead.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/monitor/post", ApiFixture.Rows(Mon(999999, 1, 1)));
            Assert.Equal(500, status);
            Assert.StartsWith("Cliente inesistente", (string)body["message"]);
            (status, _) = await _api.Send(HttpMethod.Post, "api/monitor/post", ApiFixture.Rows(Mon(909, 1, 1, " ")));
            Assert.Equal(400, status);
            // With several rows, one without description is skipped.
            (status, body) = await _api.Send(HttpMethod.Post, "api/monitor/post", ApiFixture.Rows(Mon(909, 1, 1, " "), Mon(909, 1, 2)));
            Assert.Equal(200, status);
            // Only the till 2 row is written, so no row 909/1/1/1 exists. That is why the PATCH
            // below answers 404.
            Assert.Equal(1, (int)body["RecordsTotal"]);
            // The body must name the row of the route.
            (status, _) = await _api.Send(HttpMethod.Put, "api/monitor/put/909/1/1/1", ApiFixture.Rows(Mon(909, 1, 2)));
            Assert.Equal(400, status);
            (status, _) = await _api.Send(new HttpMethod("PATCH"), "api/monitor/patch/909/1/1/1", ApiFixture.Rows(new { mon_read_rec = 1 }));
            Assert.Equal(404, status);
            (status, _) = await _api.Get("api/monitor/get/999999");
            Assert.Equal(404, status);
        }
    }
}
