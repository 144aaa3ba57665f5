using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// Journal entries (prima nota): register, account card, protocol, recalculation and balance
    /// check.
    /// </summary>
    [Collection("api")]
    public class ContabPNotaTests
    {
        private readonly ApiFixture _api;
        public ContabPNotaTests(ApiFixture api) { _api = api; }

        internal static object Row(int idx, int mas, int con, int sot, string tipo, double importo) => new
        {
            row_idx = idx, row_mas = mas, row_con = con, row_sot = sot, row_tipo = tipo, row_importo = importo,
        };

        private async Task<JToken> Versamento(double importo)
        {
            var l = await ContabTests.GetLedger(_api);
            return await ContabTests.Post(_api, "api/pnota/post", new
            {
                pno_cau = l.CauGen, pno_sez = l.Sez, pno_des_cau = "versamento", pno_data = DateTime.Today,
                row_list = new[] { Row(0, l.MasCassa, 1, 2, "D", importo), Row(1, l.MasCassa, 1, 1, "A", importo) },
            });
        }

        [Fact]
        public async Task PNota_crud_round()
        {
            var l = await ContabTests.GetLedger(_api);
            var (status, body) = await _api.Get("api/pnota/blank");
            Assert.True(status == 200, body?.ToString());
            int next = (int)body["Data"][0]["pno_codice"];
            JToken pno = await Versamento(100);
            int code = (int)pno["pno_codice"];
            Assert.Equal(next, code);

            (status, body) = await _api.Get($"api/pnota/get/{code}/true");
            Assert.True(status == 200, body?.ToString());
            pno = body["Data"][0];
            Assert.Equal("VERSAMENTO", (string)pno["pno_des_cau"]);
            Assert.Equal(2, ((JArray)pno["row_list"]).Count);
            Assert.Equal("BANCA", (string)pno["row_list"][0]["row_des"]);
            (status, body) = await _api.Get("api/pnota/getjoinedbyid/" + code);
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Get($"api/pnota/get?filter=pno_codice = {code}&inlinecount=true");
            Assert.True(status == 200 && 1 == (int)body["RecordsTotal"], body?.ToString());
            (status, body) = await _api.Get($"api/pnota/getjoined?filter=pno_codice = {code}");
            Assert.True(status == 200 && 1 == (int)body["RecordsTotal"], body?.ToString());

            pno["pno_des_cau"] = "versamento banca";
            (status, body) = await _api.Send(HttpMethod.Put, "api/pnota/put/" + code, ApiFixture.Rows(pno));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Send(ContabTests.Patch, "api/pnota/patch/" + code, ApiFixture.Rows(new { pno_mese_iva = "P" }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("VERSAMENTO BANCA", (string)body["Data"][0]["pno_des_cau"]);

            (status, _) = await _api.Send(HttpMethod.Delete, "api/pnota/delete/" + code);
            Assert.Equal(204, status);
            (status, _) = await _api.Get("api/pnota/get/" + code);
            Assert.Equal(404, status);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/pnota/delete/" + code);
            Assert.Equal(404, status);
        }
    }
}
