using System;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using FacileWebApiService;
using FacileWebApiService.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// A fresh database made from db/*.sql on the local PostgreSQL, with the company row, and the
    /// program's own HttpConfiguration answering in memory.
    /// </summary>
    public class ApiFixture : IDisposable
    {
        /// <summary>
        /// The test database: facile_test, or the name in FACILE_TEST_DB.
        /// </summary>
        public static readonly string Database = Environment.GetEnvironmentVariable("FACILE_TEST_DB") ?? "facile_test";
        public HttpClient Client { get; }

        public ApiFixture()
        {
            DbUtils.GetStartupOptions().Archivio = Database;
            CreateDatabase(Database);
            var server = new HttpServer(WebApiService.Configure(new HttpConfiguration()));
            Client = new HttpClient(server) { BaseAddress = new Uri("http://localhost/") };
        }

        /// <summary>
        /// Makes the database anew from db/*.sql, with the company row 1 of this year.
        /// </summary>
        public static void CreateDatabase(string name)
        {
            string current = "Database=" + DbUtils.GetStartupOptions().Archivio + ";";
            using (var conn = new OdbcConnection(DbUtils.GetConnectionString().Replace(current, "Database=postgres;")))
            {
                conn.Open();
                Exec(conn, "DROP DATABASE IF EXISTS " + name + " WITH (FORCE)");
                Exec(conn, "CREATE DATABASE " + name);
            }
            using (var conn = new OdbcConnection(DbUtils.GetConnectionString().Replace(current, "Database=" + name + ";")))
            {
                conn.Open();
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "db");
                foreach (string file in Directory.GetFiles(dir, "*.sql").OrderBy(f => f, StringComparer.Ordinal))
                    Exec(conn, File.ReadAllText(file));
                Exec(conn, "INSERT INTO admin.ditte (dit_codice, dit_anno) VALUES (1, " + DateTime.Today.Year + ")");
            }
        }

        public static void Exec(OdbcConnection conn, string sql)
        {
            using (var cmd = new OdbcCommand(sql, conn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs SQL on the test database, for rows that no endpoint makes.
        /// </summary>
        public void Sql(string sql)
        {
            using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
            {
                conn.Open();
                Exec(conn, sql);
            }
        }

        public async Task<(int Status, JToken Body)> Send(HttpMethod method, string url, object body = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = await Client.SendAsync(request))
            {
                string text = response.Content == null ? "" : await response.Content.ReadAsStringAsync();
                return ((int)response.StatusCode, string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text));
            }
        }

        public Task<(int Status, JToken Body)> Get(string url) => Send(HttpMethod.Get, url);

        /// <summary>
        /// A FacileJson body carrying the given rows.
        /// </summary>
        public static object Rows(params object[] rows) => new { RecordsTotal = rows.Length, Data = rows };

        public void Dispose() => Client.Dispose();
    }

    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture>
    {
    }
}
