/*
 * Tests that drive the service manager's DataSync against running copies of this API. Each test
 * seeds rows through the ApiFixture or raw SQL, starts one or two API hosts, and runs a DataSync
 * method under a timeout. It then reads the results back through the API and checks the counters
 * kept on ds.dsy. Most tests share one lazily started in-process host, kept in static fields,
 * whose read, write and log paths all point at the test database. The first test also starts a
 * separate mono-service process, which is killed in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http.SelfHost;
using FacileServiceManager;
using FacileServiceManager.Sincro;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// The service manager's DataSync copies a table from this API (self-hosted here, on the test
    /// database) to a second FacileWebApiService started under mono-service on its own database.
    /// </summary>
    [Collection("api")]
    public class SyncTests
    {
        /// <summary>
        /// Supplied by xUnit for the "api" collection; its Send, Get and Sql calls reach the test
        /// database.
        /// </summary>
        private readonly ApiFixture _api;
        public SyncTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// ReadPort is bound by the in-process host, and WritePort is written into the child
        /// service's startup.json, so the two must differ.
        /// </summary>
        private const int ReadPort = 18080, WritePort = 18081;

        /// <summary>
        /// Builds a private directory per database name, copies in the test output's assemblies and
        /// the service executable, writes a startup.json, and launches the service under
        /// mono-service. It returns without waiting for the service to listen, so callers poll it
        /// with GetJson first.
        /// </summary>
        private static Process StartWriteApi(string database)
        {
            string dir = Path.Combine(Path.GetTempPath(), "facile-write-api-" + database);
            // File.Copy below does not overwrite, so a directory left from an earlier run has to
            // be removed first or the copies throw.
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(Path.Combine(dir, "cfg"));
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FacileWebApiService.exe"), Path.Combine(dir, "FacileWebApiService.exe"));
            // Starts from the options DbUtils gives this process and overrides only the database
            // name and the HTTP port.
            var options = JObject.FromObject(DbUtils.GetStartupOptions());
            options["Archivio"] = database;
            options["HttpPort"] = WritePort;
            File.WriteAllText(Path.Combine(dir, "cfg", "startup.json"), options.ToString());
            // --no-daemon keeps the service in the foreground, so the returned Process is the
            // service itself; -l puts its lock file inside the private directory.
            var info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(dir, "lock") + " FacileWebApiService.exe")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Tells Mono to resolve file paths regardless of case and separator style.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(info);
            // Reading stdout with an empty handler keeps the redirected pipe from filling and
            // stalling the child.
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// Retries while the request throws HttpRequestException, which includes non-success status
        /// codes, 500 ms apart. For i = 0 to 59 the failure is swallowed; at i = 60 the filter is
        /// false and the exception escapes, so the wait lasts at most about 30 s.
        /// </summary>
        private static async Task<JToken> GetJson(HttpClient client, string url)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    return JToken.Parse(await client.GetStringAsync(url));
                }
                catch (HttpRequestException) when (i < 60)
                {
                    await Task.Delay(500);
                }
            }
        }

        [Fact]
        public async Task Datasync_copies_the_banks_and_logs_the_run()
        {
            // The copy lands in a separate database named after the test database plus "_w".
            string writeDb = ApiFixture.Database + "_w";
            ApiFixture.CreateDatabase(writeDb);
            var (_, inserted) = await _api.Send(HttpMethod.Post, "api/banche/post", ApiFixture.Rows(new { ban_desc = "da copiare" }));
            // The generated key comes back in the first Data row and is used to fetch the copy
            // later.
            int code = (int)inserted["Data"][0]["ban_codice"];

            // The read side runs in-process with the same route configuration as the service.
            var config = new HttpSelfHostConfiguration("http://127.0.0.1:" + ReadPort);
            WebApiService.Configure(config);
            using (var reader = new HttpSelfHostServer(config))
            using (var client = new HttpClient())
            {
                await reader.OpenAsync();
                Process writer = StartWriteApi(writeDb);
                try
                {
                    string write = "http://127.0.0.1:" + WritePort + "/api/";
                    // Only waits for the child to answer; the result is discarded.
                    await GetJson(client, write + "ditte/getcurrentyear");
                    // store 1 and cassa 1 reappear as the /1/1/ segments of the operation-log URL
                    // below.
                    var setup = new Setup { read_path = "http://127.0.0.1:" + ReadPort + "/api/", write_path = write, log_write_path = write, store = 1, cassa = 1 };
                    var sync = new DataSync(DataSyncType.DATA_SYNC);
                    Task<bool> run = sync.SyncTabella(setup, TableId.F_BANCHE);
                    // If the 60 s delay wins, Assert.Same fails instead of hanging; after it
                    // passes, run.Result cannot block.
                    Assert.Same(run, await Task.WhenAny(run, Task.Delay(60000)));
                    Assert.True(run.Result);

                    JToken copied = await GetJson(client, write + "banche/get/" + code);
                    // The row was posted as "da copiare" and is expected back in upper case.
                    Assert.Equal("DA COPIARE", (string)copied["Data"][0]["ban_desc"]);
                    JToken log = await GetJson(client, write + "operation/getbyid/" + (int)DataSyncType.DATA_SYNC + "/1/1/" + (int)TableId.F_BANCHE);
                    Assert.True((int)log["Data"][0]["ope_write_rec"] >= 1);
                    Assert.NotNull((string)log["Data"][0]["ope_last_start_run"]);
                }
                finally
                {
                    // The child is killed before the in-process host closes, and the wait for its
                    // exit is bounded to 10 s.
                    writer.Kill();
                    writer.WaitForExit(10000);
                    await reader.CloseAsync();
                }
            }
        }

        [Fact]
        public async Task Brands_round_trip_through_getforsync_and_postfromsync()
        {
            // The page read from getforsync is posted back unchanged after the table is emptied,
            // so a second read proves the round trip; a null "ex" means the row reported no error.
            _api.Sql("INSERT INTO admin.marchi (mar_codice, mar_desc) VALUES (77, 'MARCA')");
            var (_, page) = await _api.Get("api/marchi/getforsync/10/0");
            _api.Sql("DELETE FROM admin.marchi");
            var (status, body) = await _api.Send(HttpMethod.Post, "api/marchi/postfromsync", page);
            Assert.Equal(200, status);
            Assert.Equal(JTokenType.Null, body["Data"][0]["ex"].Type);
            (_, page) = await _api.Get("api/marchi/getforsync/10/0");
            Assert.Equal("MARCA", (string)page["Data"][0]["mar_desc"]);
        }

        private static HttpSelfHostServer _self;
        private static int _selfPort;

        /// <summary>
        /// Binds port 0 so the OS picks a free ephemeral port, reads it, and releases it for the
        /// self-host.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// One in-process API on the test database, read, write and log path of the setups below.
        /// </summary>
        private static async Task<Setup> SelfSetup()
        {
            // Created once and kept in a static field, so every later SelfSetup call reuses the
            // same host and port.
            if (_self == null)
            {
                _selfPort = FreePort();
                var config = new HttpSelfHostConfiguration("http://127.0.0.1:" + _selfPort);
                WebApiService.Configure(config);
                _self = new HttpSelfHostServer(config);
                await _self.OpenAsync();
            }
            string api = "http://127.0.0.1:" + _selfPort + "/api/";
            // store 9 keys this host's operation-log rows apart from the store 1 rows of the
            // two-process test.
            return new Setup { read_path = api, write_path = api, log_write_path = api, store = 9, cassa = 1 };
        }

        /// <summary>
        /// Same timeout guard as the first test, bounded to 30 s.
        /// </summary>
        private static async Task<bool> Run(Task<bool> run)
        {
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(30000)));
            return run.Result;
        }

        [Fact]
        public async Task Scontrinisync_pushes_a_receipt_through_sincronizza_and_tallies_it()
        {
            var sco = new ScontriniTests(_api);
            // Marks every existing receipt as already synced with count 3, so only the receipt
            // posted next is expected to be picked up, as the counts of 1 check.
            _api.Sql("UPDATE admin.scontri1 SET sco_sync_time = now(), sco_sync_num = 3");
            JToken receipt = await sco.Post(ScontriniTests.Receipt(4f, "SINCRO"));
            Setup setup = await SelfSetup();
            var ds = new DataSync(DataSyncType.SCONTRINI_SYNC);
            Assert.True(await Run(ds.SyncTabella(setup, TableId.F_SCONTRINI, Operation.SCONTRINISYNC)));
            Assert.Equal(1, ds.dsy.ope_read_rec);
            Assert.Equal(1, ds.dsy.ope_write_rec);
            var (_, body) = await _api.Get($"api/scontrini/get/{receipt["sco_anno"]}/{receipt["sco_num"]}");
            Assert.Equal("SINCRO", (string)body["Data"][0]["sco_note"]);
            Assert.NotEqual(JTokenType.Null, body["Data"][0]["sco_sync_time"].Type);
            // Nothing left to push (a receipt goes out up to 3 times): the next run records its end
            // in the operation log.
            _api.Sql("UPDATE admin.scontri1 SET sco_sync_num = 3");
            Assert.True(await Run(ds.SyncTabella(setup, TableId.F_SCONTRINI, Operation.SCONTRINISYNC)));
            (_, body) = await _api.Get($"api/operation/getbyid/{(int)DataSyncType.SCONTRINI_SYNC}/{setup.store}/{setup.cassa}/{(int)TableId.F_SCONTRINI}");
            Assert.NotEqual(JTokenType.Null, body["Data"][0]["ope_last_end_run"].Type);
        }

        [Fact]
        public async Task Documentisync_pushes_a_document_through_sincronizza_and_tallies_it()
        {
            var d = new DocumentiTests(_api);
            JToken fat = await d.NewDoc();
            await d.AddRow(fat, 1, 6, "");
            // Marks every document except the new one as synced, leaving only it to push.
            _api.Sql($"UPDATE admin.fatture2 SET fat_sync_time = now() WHERE NOT (fat_anno = {fat["fat_anno"]} AND fat_tipo = 0 AND fat_n_doc = {fat["fat_n_doc"]})");
            Setup setup = await SelfSetup();
            var ds = new DataSync(DataSyncType.DOCUMENTI_SYNC);
            Assert.True(await Run(ds.SyncTabella(setup, TableId.F_FATTURE, Operation.DOCUMENTISYNC)));
            Assert.Equal(1, ds.dsy.ope_read_rec);
            Assert.Equal(1, ds.dsy.ope_write_rec);
            Assert.NotEqual(JTokenType.Null, (await d.Read(fat))["header"]["fat_sync_time"].Type);
        }

        [Fact]
        public async Task Varia_codici_applies_a_pending_code_change_at_the_write_api()
        {
            // The article is inserted directly, and code change 700 is then posted as pending;
            // VariaCodici must rename it so that SYNCNEW resolves and vco_applicato gets set.
            _api.Sql("INSERT INTO admin.artanag (ana_codice, ana_desc1, ana_iva, ana_gest_lotti, ana_tag) VALUES ('SYNCOLD', 'DA RINOMINARE', 22, false, 0)");
            var (status, body) = await _api.Send(HttpMethod.Post, "api/variacodici/postfromsync", ApiFixture.Rows(
                new { vco_codice = 700, vco_old_codice = "SYNCOLD", vco_new_codice = "SYNCNEW" }));
            Assert.Equal(JTokenType.Null, body["Data"][0]["ex"].Type);
            Assert.True(await Run(new DataSync(DataSyncType.DATA_SYNC).VariaCodici(await SelfSetup())));
            (status, _) = await _api.Get("api/articoli/get/SYNCNEW");
            Assert.Equal(200, status);
            (_, body) = await _api.Get("api/variacodici/get/700");
            Assert.NotEqual(JTokenType.Null, body["Data"][0]["vco_applicato"].Type);
        }

        [Fact]
        public async Task A_read_api_that_is_down_is_counted_and_the_run_ends_on_exit()
        {
            Setup setup = await SelfSetup();
            // A read API that drops the connection; the service is told to stop as it is asked, so
            // the catch breaks instead of sleeping 60 s.
            FieldInfo exit = typeof(FacileServiceManager.FacileServiceManager).GetField("_exit", BindingFlags.NonPublic | BindingFlags.Static);
            var down = new TcpListener(IPAddress.Loopback, 0);
            down.Start();
            setup.read_path = "http://127.0.0.1:" + ((IPEndPoint)down.LocalEndpoint).Port + "/api/";
            // When the sync connects, the flag is set first and the socket closed next, so the
            // failed read already sees the exit request.
            Task drop = down.AcceptTcpClientAsync().ContinueWith(t => { exit.SetValue(null, true); t.Result.Close(); });
            var ds = new DataSync(DataSyncType.DATA_SYNC);
            try
            {
                Assert.False(await Run(ds.SyncTabella(setup, TableId.F_MARCHI)));
            }
            finally
            {
                // Resetting the flag keeps it from stopping runs in later tests that share the
                // static state.
                exit.SetValue(null, false);
                down.Stop();
            }
            // One refused read counts as one read-communication error, with no records read.
            Assert.Equal(1, ds.dsy.ope_read_api_com_err);
            Assert.Equal(0, ds.dsy.ope_read_rec);
        }

        [Fact]
        public async Task A_log_api_answering_404_gives_a_run_with_no_previous_operation()
        {
            Setup setup = await SelfSetup();
            // Swapping /api/ for /none/ makes the log endpoint answer 404; ReadOperation must then
            // return a fresh operation and not count a communication error.
            setup.log_write_path = setup.log_write_path.Replace("/api/", "/none/");
            var ds = new DataSync(DataSyncType.DATA_SYNC);
            OperationDb ope = await ds.ReadOperation(setup, TableId.F_MARCHI);
            Assert.NotNull(ope);
            Assert.Null(ope.ope_last_start_run);
            Assert.Equal(0, ds.dsy.ope_read_api_com_err);
        }

        /// <summary>
        /// The cases fix when a run is closed: for banks, 248 of 250 written closes but 247 does
        /// not, and 50 of 50 with one data error stays open. Receipts need all 250 written, a
        /// document run with one read error stays open, and F_ALL closes even with nothing written
        /// and errors counted.
        /// </summary>
        [Theory]
        [InlineData(TableId.F_BANCHE, 250, 248, 0, 0, true)]
        [InlineData(TableId.F_BANCHE, 250, 247, 0, 0, false)]
        [InlineData(TableId.F_BANCHE, 50, 50, 1, 0, false)]
        [InlineData(TableId.F_BANCHE, 50, 49, 0, 0, false)]
        [InlineData(TableId.F_SCONTRINI, 250, 250, 0, 0, true)]
        [InlineData(TableId.F_SCONTRINI, 250, 248, 0, 0, false)]
        [InlineData(TableId.F_FATTURE, 5, 5, 0, 1, false)]
        [InlineData(TableId.F_ALL, 10, 0, 3, 2, true)]
        public async Task WriteOperation_closes_a_run_by_the_table_rules(TableId table, int read, int written, int dataErr, int readErr, bool closed)
        {
            Setup setup = await SelfSetup();
            var ds = new DataSync(DataSyncType.DB_SYNC);
            // A start one minute in the past gives the run a start time before the write.
            DateTime start = DateTime.Now.AddMinutes(-1);
            var ope = new OperationDb { ope_read_rec = read, ope_write_rec = written, ope_data_err = dataErr, ope_read_api_com_err = readErr };
            OperationDb back = await ds.WriteOperation(setup, ope, table, start);
            // The returned object and the stored row must agree on whether ope_last_end_run was
            // set.
            Assert.Equal(closed, back.ope_last_end_run != null);
            Assert.Equal(0, ds.dsy.ope_write_api_com_err);
            // The row is stored under DB_SYNC, store 9, cassa 1 and the table id, matching the key
            // the run was written with.
            var (_, body) = await _api.Get($"api/operation/getbyid/{(int)DataSyncType.DB_SYNC}/{setup.store}/{setup.cassa}/{(int)table}");
            JToken row = body["Data"][0];
            Assert.Equal(written, (int)row["ope_write_rec"]);
            Assert.Equal(closed, row["ope_last_end_run"].Type != JTokenType.Null);
        }
    }
}
