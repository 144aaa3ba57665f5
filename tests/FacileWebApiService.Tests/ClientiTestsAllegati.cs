/*
 * Exercises the attachment, image and QR-code routes end to end. Files go up as multipart form
 * data through Upload and come back as base64 text inside the JSON envelope. The attachment and
 * image tests each create their own customer and check that deleting that customer also removes
 * its attachments or images. The QR-code test points the startup options at a fresh temporary
 * folder and clears that path again in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using FacileWebApiService.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// In the "api" collection these tests share the fixture and database with the other test
    /// classes and run one at a time with them.
    /// </summary>
    [Collection("api")]
    public class ClientiAllegatiTests
    {
        /// <summary>A 300x20 PNG: wider than the 240 pixels of a thumbnail.</summary>
        public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAASwAAAAUCAIAAAC4QZdWAAAAR0lEQVR42u3TQQkAAAwDsSqpfymTNRVjn0AUHFymBR5FAjAhmBAwIZgQMCGYEDAhmBAwIZgQMCGYEDAhmBAwIZgQMCGYELizYLzPGt6mfa8AAAAASUVORK5CYII=");

        private readonly ApiFixture _api;
        public ClientiAllegatiTests(ApiFixture api) { _api = api; }

        /// <summary>Posts the files as multipart/form-data, as a browser upload does.</summary>
        public static async Task<(int Status, JToken Body)> Upload(ApiFixture api, string url, params (string Name, byte[] Data)[] files)
        {
            // Each file becomes a part named "file" with its own file name, both quoted by hand in
            // the header, so several files travel in one request.
            var form = new MultipartFormDataContent();
            foreach (var f in files)
            {
                var part = new ByteArrayContent(f.Data);
                part.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"file\"", FileName = "\"" + f.Name + "\"" };
                form.Add(part);
            }
            // Posts through the fixture's HttpClient directly, because Send posts a JSON body; the
            // response is disposed once it has been read.
            using (var response = await api.Client.PostAsync(url, form))
            {
                string text = response.Content == null ? "" : await response.Content.ReadAsStringAsync();
                // An empty or whitespace body gives a null Body, which is why callers write
                // body?.ToString() in their messages.
                return ((int)response.StatusCode, string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text));
            }
        }

        [Fact]
        public async Task Attachments_of_a_customer_round()
        {
            // The customer is created first so that the attachments have an owner, and so that its
            // delete can be checked at the end.
            var (_, cli) = await _api.Send(HttpMethod.Post, "api/clienti/post", ApiFixture.Rows(new { cli_rag_soc1 = "con allegati" }));
            int code = (int)cli["Data"][0]["cli_codice"];
            var (status, body) = await _api.Get("api/allegati/blank");
            Assert.Equal(200, status);
            int blank = (int)body["Data"][0]["all_codice"];
            int anno = DateTime.Today.Year;

            (status, body) = await Upload(_api, "api/allegati/post/0/" + code, ("contratto.pdf", new byte[] { 1, 2, 3, 4 }), ("foto.png", Png));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(2, (int)body["RecordsTotal"]);
            JToken all = body["Data"][0];
            int codice = (int)all["all_codice"];
            // The first file takes exactly the code that blank offered, and the second file takes
            // the next one.
            Assert.Equal(blank, codice);
            Assert.Equal(codice + 1, (int)body["Data"][1]["all_codice"]);
            Assert.Equal("contratto.pdf", (string)all["all_fname"]);
            // all_bytes_size is the length of the uploaded content, 4 bytes.
            Assert.Equal(4, (int)all["all_bytes_size"]);

            (status, body) = await _api.Get("api/allegati/get/0/" + code);
            Assert.Equal(2, (int)body["RecordsTotal"]);
            // The list leaves all_data empty, while getbyid with false returns the stored content
            // as base64.
            Assert.Equal("", (string)body["Data"][0]["all_data"]);
            (status, body) = await _api.Get("api/allegati/getbyid/" + anno + "/" + codice + "/false");
            Assert.Equal("AQIDBA==", (string)body["Data"][0]["all_data"]);

            all = body["Data"][0];
            all["all_desc"] = "Contratto firmato";
            // all_data is emptied before the put, and the answer still reports 4 bytes, so an
            // empty all_data leaves the stored content unchanged.
            all["all_data"] = "";
            (status, body) = await _api.Send(HttpMethod.Put, "api/allegati/put/" + anno + "/" + codice + "/true", ApiFixture.Rows(all));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("Contratto firmato", (string)body["Data"][0]["all_desc"]);
            Assert.Equal(4, (int)body["Data"][0]["all_bytes_size"]);
            (status, body) = await _api.Send(HttpMethod.Put, "api/allegati/put/" + anno + "/" + codice + "/true", ApiFixture.Rows(all));
            // The record sent again is the one read before the first put, and the second put is
            // refused with ModifiedErr.
            Assert.Equal(500, status);
            Assert.Equal(RsaException.ModifiedErr, (int)body["error"]);
            (status, body) = await _api.Send(new HttpMethod("PATCH"), "api/allegati/patch/" + anno + "/" + codice + "/true", ApiFixture.Rows(new { all_escludi = true }));
            Assert.True(status == 200, body?.ToString());
            // The patch changes only all_escludi; the description set by the put is kept.
            Assert.True((bool)body["Data"][0]["all_escludi"]);
            Assert.Equal("Contratto firmato", (string)body["Data"][0]["all_desc"]);
            // New bytes come as base64 text, as the get endpoint gives them.
            (status, body) = await _api.Send(new HttpMethod("PATCH"), "api/allegati/patch/" + anno + "/" + codice + "/false", ApiFixture.Rows(new { all_data = "AQIDBAU=" }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("AQIDBAU=", (string)body["Data"][0]["all_data"]);

            (status, body) = await _api.Send(HttpMethod.Delete, "api/allegati/delete/" + anno + "/" + codice);
            // Delete answers 204; afterwards getbyid finds nothing, and a second delete gives 404.
            Assert.True(status == 204, body?.ToString());
            (status, body) = await _api.Get("api/allegati/getbyid/" + anno + "/" + codice);
            Assert.Equal(0, (int)body["RecordsTotal"]);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/allegati/delete/" + anno + "/" + codice);
            Assert.Equal(404, status);
            // The customer's delete takes its attachments with it.
            (status, _) = await _api.Send(HttpMethod.Delete, "api/clienti/delete/" + code);
            Assert.Equal(204, status);
            (status, body) = await _api.Get("api/allegati/get/0/" + code);
            Assert.Equal(0, (int)body["RecordsTotal"]);
        }

        [Fact]
        public async Task Attachment_refusals()
        {
            var (status, body) = await Upload(_api, "api/allegati/post/0/0", ("x.txt", new byte[] { 1 }));
            // Owner code 0 is refused with 400. An owner that does not exist gives 500 with the
            // ClientiErr code.
            Assert.Equal(400, status);
            (status, body) = await Upload(_api, "api/allegati/post/0/999999", ("x.txt", new byte[] { 1 }));
            Assert.Equal(500, status);
            Assert.Equal(RsaException.ClientiErr, (int)body["error"]);
            (status, _) = await _api.Send(HttpMethod.Put, "api/allegati/put/2000/1/true", ApiFixture.Rows(new { all_anno = 2001, all_codice = 1 }));
            // The route names year 2000 while the body says 2001, and the put is refused with 400.
            Assert.Equal(400, status);
            (status, _) = await _api.Send(new HttpMethod("PATCH"), "api/allegati/patch/2000/999/true", ApiFixture.Rows(new { all_desc = "x" }));
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Images_of_a_customer_upload_list_swap_and_delete()
        {
            var (status, body) = await _api.Send(HttpMethod.Post, "api/clienti/post", ApiFixture.Rows(new { cli_rag_soc1 = "con foto" }));
            int cli = (int)body["Data"][0]["cli_codice"];
            // The image key is "_cli", the customer code padded to ten digits, then "_"; code 42,
            // for example, gives "_cli0000000042_".
            string key = "_cli" + cli.ToString("D10") + "_";
            (status, body) = await Upload(_api, "api/image/post/" + key, ("primo.png", Png), ("secondo.png", Png));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(2, (int)body["RecordsTotal"]);
            // Each upload is kept whole (even format) with its thumbnail (odd format) at most 240 wide.
            Assert.Equal(new[] { 1, 3 }, body["Data"].Select(i => (int)i["img_formato"]));
            (status, body) = await _api.Get("api/image/getthumbnails/" + key);
            Assert.Equal(2, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get("api/image/get/0/" + key);
            // Format 0 returns the first upload byte for byte.
            Assert.Equal(Convert.ToBase64String(Png), (string)body["Data"][0]["img_data"]);
            (status, body) = await _api.Get("api/image/getimage/1/" + key);
            Assert.True(status == 200, body?.ToString());
            var thumb = System.Drawing.Image.FromStream(new MemoryStream(Convert.FromBase64String((string)body["Data"][0]["img_data"])));
            // The thumbnail of the first upload, format 1, is decoded here to show that the
            // 300-pixel width came down to 240.
            Assert.Equal(240, thumb.Width);
            (status, body) = await _api.Get("api/image/getlist");
            // The list contains the second full image under the same key, as format 2.
            Assert.Contains(body["Data"], i => (string)i["img_codice"] == key && (int)i["img_formato"] == 2);
            (status, _) = await _api.Get("api/image/get/9/" + key);
            // A format with no image gives 404.
            Assert.Equal(404, status);

            // The second image goes first.
            _api.Sql("UPDATE admin.artimag2 SET img_tipo = 4 WHERE img_codice = '" + key + "' AND img_formato IN (2, 3)");
            (status, body) = await _api.Send(HttpMethod.Put, "api/image/swap/" + key, ApiFixture.Rows(new { img_formato = 2 }, new { img_formato = 0 }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(4, (int)body["Data"][0]["img_tipo"]);
            Assert.Equal(1, (int)body["Data"][0]["img_formato"]);

            (status, body) = await _api.Send(HttpMethod.Delete, "api/image/delete/0/" + key);
            Assert.True(status == 200, body?.ToString());
            // Deleting format 0 leaves a single image, and the answer lists only its thumbnail,
            // format 1.
            Assert.Equal(1, (int)body["RecordsTotal"]);
            Assert.Equal(1, (int)body["Data"][0]["img_formato"]);
            Assert.Equal(15, (int)body["Data"][0]["img_tipo"]);
            // The customer read with its joins carries its thumbnail; its delete takes the images.
            (status, body) = await _api.Get("api/clienti/get/" + cli + "/true");
            // Read with joins (true), the customer carries a non-empty thumbnail in img_data.
            Assert.False(string.IsNullOrEmpty((string)body["Data"][0]["img_data"]));
            (status, _) = await _api.Send(HttpMethod.Delete, "api/clienti/delete/" + cli);
            Assert.Equal(204, status);
            (status, body) = await _api.Get("api/image/getthumbnails/" + key);
            Assert.Equal(0, (int)body["RecordsTotal"]);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/image/delete/0/NESSUNO");
            // Deleting images under a key that has none gives 404.
            Assert.Equal(404, status);
            // An article code must name an article.
            (status, body) = await Upload(_api, "api/image/post/NON-ESISTE", ("x.png", Png));
            Assert.Equal(500, status);
            Assert.Equal(RsaException.ArticoloErr, (int)body["error"]);
        }

        [Fact]
        public async Task Qrcode_shows_an_article_with_its_files_and_serves_them()
        {
            // The folder is deleted and made again so that files from an earlier run do not appear
            // in files_list.
            string dir = Path.Combine(Path.GetTempPath(), "facile-clienti-qrcode");
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            // QrCodePath is set on the object that GetStartupOptions returns and is cleared in
            // finally, so the other tests find it empty again.
            var opt = DbUtils.GetStartupOptions();
            opt.QrCodePath = dir;
            try
            {
                _api.Sql("INSERT INTO admin.artanag (ana_codice, ana_desc1, ana_desc2) VALUES ('QR-ART', 'POMPA', 'ACQUA') ON CONFLICT DO NOTHING");
                var (status, body) = await Upload(_api, "api/qrcode/upload/QR-ART/manuale.pdf", ("manuale.pdf", new byte[] { 9, 8, 7 }));
                Assert.True(status == 200, body?.ToString());
                (status, body) = await _api.Get("api/qrcode/get?codice=qr-art&matricola=m1");
                Assert.True(status == 200, body?.ToString());
                JToken qr = body["Data"][0];
                Assert.Equal("POMPA", (string)qr["ana_desc1"]);
                Assert.Equal("M1", (string)qr["matricola"]);
                JToken file = qr["files_list"].Single();
                Assert.Equal("manuale.pdf", (string)file["file_name"]);
                Assert.Equal(3, (int)file["file_size"]);

                (status, body) = await _api.Send(HttpMethod.Post, "api/qrcode/download", ApiFixture.Rows(new { path = (string)file["file_path"] }, new { path = dir + "/manca.pdf" }));
                Assert.True(status == 200, body?.ToString());
                Assert.Equal(1, (int)body["RecordsTotal"]);
                Assert.Equal("CQgH", (string)body["Data"][0]["file_data"]);
                // A file beside the folder is not served, whatever the path says.
                string fuori = dir + "-fuori.txt";
                // The file's name begins with the folder's own path; the second path reaches the
                // same file by climbing out with .. segments.
                File.WriteAllText(fuori, "x");
                (status, body) = await _api.Send(HttpMethod.Post, "api/qrcode/download", ApiFixture.Rows(new { path = fuori }, new { path = dir + "/QR-ART/../../" + Path.GetFileName(fuori) }));
                // Deleted before the assertions, so the file does not stay behind when one of them
                // fails.
                File.Delete(fuori);
                Assert.True(status == 200, body?.ToString());
                Assert.Equal(0, (int)body["RecordsTotal"]);
                // A serial's folder is filled for its own serial only.
                Directory.CreateDirectory(dir + "/QR-ART/MATRICOLA - 7");
                File.WriteAllBytes(dir + "/QR-ART/MATRICOLA - 7/collaudo.pdf", new byte[] { 1 });
                (status, body) = await _api.Get("api/qrcode/get?codice=qr-art&matricola=matricola - 7");
                file = body["Data"][0]["files_list"].Single(f => (string)f["file_name"] == "MATRICOLA - 7");
                Assert.Equal("collaudo.pdf", (string)file["child_list"].Single()["file_name"]);
                (status, body) = await _api.Get("api/qrcode/get?codice=qr-art&matricola=m1");
                // Asked with another serial, the folder of serial 7 is still listed but with no
                // children.
                Assert.Empty(body["Data"][0]["files_list"].Single(f => (string)f["file_name"] == "MATRICOLA - 7")["child_list"]);
                (status, _) = await _api.Get("api/qrcode/get");
                // Without a codice the request is refused with 400.
                Assert.Equal(400, status);
            }
            finally
            {
                opt.QrCodePath = "";
            }
        }
    }
}
