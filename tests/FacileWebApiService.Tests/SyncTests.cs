using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http.SelfHost;
using FacileServiceManager;
using FacileServiceManager.Sincro;
using FacileWebApiService.Helpers;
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
        private readonly ApiFixture _api;
        public SyncTests(ApiFixture api) { _api = api; }

        private const int ReadPort = 18080, WritePort = 18081;

        private static Process StartWriteApi(string database)
        {
            string dir = Path.Combine(Path.GetTempPath(), "facile-write-api-" + database);
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(Path.Combine(dir, "cfg"));
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FacileWebApiService.exe"), Path.Combine(dir, "FacileWebApiService.exe"));
            var options = JObject.FromObject(DbUtils.GetStartupOptions());
            options["Archivio"] = database;
            options["HttpPort"] = WritePort;
            File.WriteAllText(Path.Combine(dir, "cfg", "startup.json"), options.ToString());
            var info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(dir, "lock") + " FacileWebApiService.exe")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            return process;
        }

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
            string writeDb = ApiFixture.Database + "_w";
            ApiFixture.CreateDatabase(writeDb);
            var (_, inserted) = await _api.Send(HttpMethod.Post, "api/banche/post", ApiFixture.Rows(new { ban_desc = "da copiare" }));
            int code = (int)inserted["Data"][0]["ban_codice"];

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
                    await GetJson(client, write + "ditte/getcurrentyear");
                    var setup = new Setup { read_path = "http://127.0.0.1:" + ReadPort + "/api/", write_path = write, log_write_path = write, store = 1, cassa = 1 };
                    var sync = new DataSync(DataSyncType.DATA_SYNC);
                    Task<bool> run = sync.SyncTabella(setup, TableId.F_BANCHE);
                    Assert.Same(run, await Task.WhenAny(run, Task.Delay(60000)));
                    Assert.True(run.Result);

                    JToken copied = await GetJson(client, write + "banche/get/" + code);
                    Assert.Equal("DA COPIARE", (string)copied["Data"][0]["ban_desc"]);
                    JToken log = await GetJson(client, write + "operation/getbyid/" + (int)DataSyncType.DATA_SYNC + "/1/1/" + (int)TableId.F_BANCHE);
                    Assert.True((int)log["Data"][0]["ope_write_rec"] >= 1);
                    Assert.NotNull((string)log["Data"][0]["ope_last_start_run"]);
                }
                finally
                {
                    writer.Kill();
                    writer.WaitForExit(10000);
                    await reader.CloseAsync();
                }
            }
        }

        [Fact]
        public async Task Brands_round_trip_through_getforsync_and_postfromsync()
        {
            _api.Sql("INSERT INTO admin.marchi (mar_codice, mar_desc) VALUES (77, 'MARCA')");
            var (_, page) = await _api.Get("api/marchi/getforsync/10/0");
            _api.Sql("DELETE FROM admin.marchi");
            var (status, body) = await _api.Send(HttpMethod.Post, "api/marchi/postfromsync", page);
            Assert.Equal(200, status);
            Assert.Equal(JTokenType.Null, body["Data"][0]["ex"].Type);
            (_, page) = await _api.Get("api/marchi/getforsync/10/0");
            Assert.Equal("MARCA", (string)page["Data"][0]["mar_desc"]);
        }
    }
}
