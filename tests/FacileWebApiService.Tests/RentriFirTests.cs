using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    [Collection("api")]
    public class RentriFirTests
    {
        private readonly ApiFixture _api;
        public RentriFirTests(ApiFixture api) { _api = api; Rentri.Use(); }

        private async Task Blocchi()
        {
            var (status, body) = await _api.Get("api/fir/fir-blocchi/download");
            Assert.True(status == 200, "download " + body);
        }

        private async Task<JToken> NuovoCartaceo()
        {
            await Blocchi();
            var (status, body) = await _api.Get("api/fir/fir-cartaceo/blank");
            Assert.True(status == 200, "blank " + body);
            JToken fir = body["Data"][0];
            fir["fir_blocco"] = Rentri.Blocco;
            fir["fir_data_emissione"] = DateTime.Today;
            (status, body) = await _api.Send(HttpMethod.Post, "api/fir/fir-cartaceo/post", ApiFixture.Rows(fir));
            Assert.True(status == 200, "post " + body);
            return body["Data"][0];
        }

        [Fact]
        public async Task Blocks_download_from_the_service()
        {
            await Blocchi();
            var (status, body) = await _api.Get("api/fir/fir-blocchi/get/" + Rentri.Blocco);
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, body?.ToString());
            Assert.Equal(Rentri.Operatore, ((string)body["Data"][0]["blo_identificativo_soggetto"]).Trim());
        }

        [Fact]
        public async Task Paper_form_crud_round()
        {
            JToken fir = await NuovoCartaceo();
            int id = (int)fir["fir_id"];
            var (status, body) = await _api.Get("api/fir/fir-cartaceo/get/" + id);
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "get " + body);
            (status, body) = await _api.Get("api/fir/fir-cartaceo/getjoined/" + id);
            Assert.True(status == 200, "getjoined " + body);
            (status, body) = await _api.Get("api/fir/fir-cartaceo/get?inlinecount=true&filter=fir_id = " + id);
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, "list " + body);
            fir = (await _api.Get("api/fir/fir-cartaceo/get/" + id)).Body["Data"][0];
            fir["fir_note"] = "nota";
            (status, body) = await _api.Send(HttpMethod.Put, "api/fir/fir-cartaceo/put/" + id, ApiFixture.Rows(fir));
            Assert.True(status == 200, "put " + body);
            (status, body) = await _api.Send(new HttpMethod("PATCH"), "api/fir/fir-cartaceo/patch/" + id, ApiFixture.Rows(new { fir_peso_verificato = true }));
            Assert.True(status == 200, "patch " + body);
            var (_, page) = await _api.Get("api/fir/fir-cartaceo/getforsync/100/0");
            (status, body) = await _api.Send(HttpMethod.Delete, "api/fir/fir-cartaceo/delete/" + id);
            Assert.True(status == 204, "delete " + body);
            (status, body) = await _api.Send(HttpMethod.Delete, "api/fir/fir-cartaceo/delete/" + id);
            Assert.Equal(404, status);
            (status, body) = await _api.Send(HttpMethod.Post, "api/fir/fir-cartaceo/postfromsync", page);
            Assert.True(status == 200, "postfromsync " + body);
            (status, body) = await _api.Get("api/fir/fir-cartaceo/get/" + id);
            Assert.Equal(1, (int)body["RecordsTotal"]);
        }

        [Fact]
        public async Task Paper_form_is_stamped_printed_checked_and_cancelled()
        {
            JToken fir = await NuovoCartaceo();
            int id = (int)fir["fir_id"];
            var (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/fir-cartaceo/vidimazione/" + id);
            Assert.True(status == 200, "vidimazione " + body);
            fir = body["Data"][0];
            string numero = ((string)fir["fir_numero"]).Trim();
            Assert.StartsWith(Rentri.Blocco + " ", numero);
            Assert.Equal(1, (int)fir["fir_progressivo"]);

            (status, body) = await _api.Get("api/rentri/fir-cartaceo/pdf/" + Rentri.Blocco + "/" + fir["fir_progressivo"]);
            Assert.True(status == 200, "pdf " + body);
            (status, body) = await _api.Get("api/rentri/fir-cartaceo/print/" + id);
            Assert.True(status == 200, "print " + body);
            (status, body) = await _api.Get("api/rentri/fir-cartaceo/verifica/" + Uri.EscapeDataString(numero));
            Assert.True(status == 200, "verifica " + body);
            (status, body) = await _api.Get("api/rentri/fir-cartaceo-emessi/disponibili/" + id);
            Assert.True(status == 200, "disponibili " + body);
            (status, body) = await _api.Send(HttpMethod.Put, "api/rentri/fir-cartaceo/annulla/" + id);
            Assert.True(status == 200, "annulla " + body);
            Assert.True((bool)body["Data"][0]["fir_annullato"]);
            (status, body) = await _api.Send(HttpMethod.Delete, "api/fir/fir-cartaceo/delete/" + id);
            Assert.Equal(400, status);
        }
    }
}
