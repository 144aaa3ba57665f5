using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// Due dates (scadenze): register, lists and balances, collection/payment with its journal
    /// entry, sync, dashboards and prints. Customers, suppliers and payment terms (other parts'
    /// registries) are inserted in SQL.
    /// </summary>
    [Collection("api")]
    public class ContabScadenzeTests
    {
        private readonly ApiFixture _api;
        public ContabScadenzeTests(ApiFixture api) { _api = api; }

        private static int _next = 700;

        /// <summary>
        /// A section, a customer and a supplier of their own, and a payment term (tipo_pag 1).
        /// </summary>
        private async Task<(int Sez, int Cli, int For, int Pag)> Registries()
        {
            int code = System.Threading.Interlocked.Increment(ref _next);
            int sez = (int)(await ContabTests.Post(_api, "api/sezioni/post", new { sez_desc = "scad" }))["sez_codice"];
            _api.Sql($"INSERT INTO admin.clienti1 (cli_codice, cli_desc) VALUES ({code}, 'CLIENTE {code}')");
            _api.Sql($"INSERT INTO admin.fornito1 (for_codice, for_desc) VALUES ({code}, 'FORNITORE {code}')");
            _api.Sql($"INSERT INTO admin.pagament (pag_codice, pag_desc, pag_tipo_pag) VALUES ({code}, 'CONTANTI', 1)");
            return (sez, code, code, code);
        }

        private static object Sca(short relaz, int clifor, int sez, int pag, double importo, string desc, DateTime data) => new
        {
            sca_relaz = relaz, sca_cli_for = clifor, sca_sez = sez, sca_pag = pag, sca_importo = importo,
            sca_desc = desc, sca_data = data, sca_emessa = data, sca_fattura = "F1",
        };

        [Fact]
        public async Task Scadenze_crud_round()
        {
            var r = await Registries();
            var (status, body) = await _api.Get("api/scadenze/blank/0");
            Assert.True(status == 200, body?.ToString());
            int next = (int)body["Data"][0]["sca_num"];
            JToken sca = await ContabTests.Post(_api, "api/scadenze/post", Sca(0, r.Cli, r.Sez, r.Pag, 100, "rata uno", DateTime.Today));
            int num = (int)sca["sca_num"];
            Assert.Equal(next, num);
            Assert.Equal("RATA UNO", (string)sca["sca_desc"]);
            Assert.Equal(1, (int)sca["sca_tipo_pag"]);

            (status, body) = await _api.Get($"api/scadenze/getjoinedbyid/0/{num}");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("CLIENTE " + r.Cli, (string)body["Data"][0]["clf_desc"]);
            Assert.Equal("CONTANTI", (string)body["Data"][0]["pag_desc"]);
            (status, body) = await _api.Get("api/scadenze/getjoined?search=CLIENTE " + r.Cli + "&inlinecount=true");
            Assert.True(status == 200 && 1 == (int)body["RecordsTotal"], body?.ToString());
            (status, body) = await _api.Get("api/scadenze/get?top=1&filter=sca_cli_for = " + r.Cli);
            Assert.Equal(num, (int)body["Data"][0]["sca_num"]);

            sca["sca_importo"] = 120;
            (status, body) = await _api.Send(HttpMethod.Put, $"api/scadenze/put/0?id2={num}", ApiFixture.Rows(sca));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(120, (double)body["Data"][0]["sca_importo"]);
            (status, body) = await _api.Send(HttpMethod.Put, $"api/scadenze/put/0?id2={num}", ApiFixture.Rows(sca));
            Assert.Equal(500, status);
            (status, body) = await _api.Send(ContabTests.Patch, $"api/scadenze/patch/0?id2={num}", ApiFixture.Rows(new { sca_desc = "rata" }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("RATA", (string)body["Data"][0]["sca_desc"]);
            Assert.Equal(120, (double)body["Data"][0]["sca_importo"]);

            (status, _) = await _api.Send(HttpMethod.Delete, $"api/scadenze/delete/0?id2={num}");
            Assert.Equal(204, status);
            (status, body) = await _api.Get($"api/scadenze/get/0/{num}");
            Assert.Equal(500, status);
            (status, _) = await _api.Send(HttpMethod.Delete, $"api/scadenze/delete/0?id2={num}");
            Assert.Equal(404, status);
        }
    }
}
