/*
 * These tests drive the due-date endpoints. Items are keyed by relation and number: 0 goes with a
 * customer and 1 with a supplier. Each test calls Registries for its own section, customer,
 * supplier and payment term, so its counts and balances come only from its own items. Some state
 * is changed straight in SQL, such as marking an item paid or deleting rows, to set up what the
 * API then reads. Print endpoints that check rights get a signed bearer token from AsAdmin. The
 * reminder mail is caught by SmtpSink on a loopback listener while the startup options point the
 * API at it.
 */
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

        /// <summary>
        /// Seed of registry codes, incremented atomically, so each call of Registries gets its own
        /// code starting from 701.
        /// </summary>
        private static int _next = 700;

        /// <summary>
        /// A section, a customer and a supplier of their own, and a payment term (tipo_pag 1).
        /// </summary>
        private async Task<(int Sez, int Cli, int For, int Pag)> Registries()
        {
            // The same number is used as customer, supplier and payment-term code, each in its own
            // table.
            int code = System.Threading.Interlocked.Increment(ref _next);
            int sez = (int)(await ContabTests.Post(_api, "api/sezioni/post", new { sez_desc = "scad" }))["sez_codice"];
            _api.Sql($"INSERT INTO admin.clienti1 (cli_codice, cli_desc) VALUES ({code}, 'CLIENTE {code}')");
            _api.Sql($"INSERT INTO admin.fornito1 (for_codice, for_desc) VALUES ({code}, 'FORNITORE {code}')");
            // tipo_pag 1 comes back on the item as sca_tipo_pag, as the crud test checks.
            _api.Sql($"INSERT INTO admin.pagament (pag_codice, pag_desc, pag_tipo_pag) VALUES ({code}, 'CONTANTI', 1)");
            return (sez, code, code, code);
        }

        /// <summary>
        /// Builds one due-date item: relation, customer or supplier code, section, payment term,
        /// amount and description. The emission date equals the due date, and the invoice is always
        /// "F1".
        /// </summary>
        private static object Sca(short relaz, int clifor, int sez, int pag, double importo, string desc, DateTime data) => new
        {
            sca_relaz = relaz, sca_cli_for = clifor, sca_sez = sez, sca_pag = pag, sca_importo = importo,
            sca_desc = desc, sca_data = data, sca_emessa = data, sca_fattura = "F1",
        };

        [Fact]
        public async Task Scadenze_crud_round()
        {
            var r = await Registries();
            // blank/0 gives the next number for relation 0, which the post must then receive.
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

        [Fact]
        public async Task Insert_is_refused_without_the_required_fields()
        {
            var r = await Registries();
            var ok = JObject.FromObject(Sca(0, r.Cli, r.Sez, r.Pag, 10, "x", DateTime.Today));
            // Each case changes one field of a valid item: a blank description, customer 0,
            // section 0, relation 3 (only 0 and 1 are used here), or a sca_data_giro set. Every
            // case must give 400.
            foreach (var (field, value) in new (string, JToken)[] { ("sca_desc", " "), ("sca_cli_for", 0), ("sca_sez", 0), ("sca_relaz", 3), ("sca_data_giro", DateTime.Today) })
            {
                // Each case works on a deep clone, so the changes don't pile up on ok.
                var bad = (JObject)ok.DeepClone();
                bad[field] = value;
                var (status, body) = await _api.Send(HttpMethod.Post, "api/scadenze/post", ApiFixture.Rows(bad));
                Assert.True(status == 400, field + " " + body);
            }
            // A customer that does not exist.
            ok["sca_cli_for"] = 99999;
            var (st, b) = await _api.Send(HttpMethod.Post, "api/scadenze/post", ApiFixture.Rows(ok));
            Assert.Equal(500, st);
            Assert.Contains("lient", (string)b["message"]);
            (st, _) = await _api.Get("api/scadenze/blank/2");
            Assert.Equal(400, st);
        }

        [Fact]
        public async Task Attive_saldo_and_totals_count_the_unpaid_items()
        {
            var r = await Registries();
            DateTime day = DateTime.Today;
            // Customer items of 100 at +10 days and 50 at +40 days, 7 due today and marked paid in
            // SQL, and one supplier item of 20 at +10 days.
            await ContabTests.Post(_api, "api/scadenze/post", Sca(0, r.Cli, r.Sez, r.Pag, 100, "a", day.AddDays(10)));
            await ContabTests.Post(_api, "api/scadenze/post", Sca(0, r.Cli, r.Sez, r.Pag, 50, "b", day.AddDays(40)));
            JToken paid = await ContabTests.Post(_api, "api/scadenze/post", Sca(0, r.Cli, r.Sez, r.Pag, 7, "c", day));
            _api.Sql($"UPDATE admin.scadenze SET sca_pagato = 1 WHERE sca_relaz = 0 AND sca_num = {paid["sca_num"]}");
            await ContabTests.Post(_api, "api/scadenze/post", Sca(1, r.For, r.Sez, r.Pag, 20, "d", day.AddDays(10)));

            // Only the 2 unpaid customer items are listed. The customer saldo is 100 + 50 = 150,
            // and the supplier saldo is 20.
            var (status, body) = await _api.Get($"api/scadenze/attive/0/{r.Cli}/0/true");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(2, (int)body["RecordsTotal"]);
            Assert.Equal("CLIENTE " + r.Cli, (string)body["Data"][0]["clf_desc"]);
            (_, body) = await _api.Get($"api/scadenze/saldo/0/{r.Cli}/0");
            Assert.Equal(150, (double)body["Data"][0]);
            (_, body) = await _api.Get($"api/scadenze/saldo/1/{r.For}/0");
            Assert.Equal(20, (double)body["Data"][0]);

            // The open items of the customer show in the check of balances against the ledger.
            (status, body) = await _api.Get("api/scadenze/checkclienti");
            Assert.True(status == 200, body?.ToString());
            Assert.Contains(body["Data"], c => (int)c["cli_codice"] == r.Cli && (double)c["saldo_sca"] == 150);
            (status, body) = await _api.Get("api/scadenze/checkfornitori");
            Assert.True(status == 200, body?.ToString());
            Assert.Contains(body["Data"], c => (int)c["for_codice"] == r.For && (double)c["saldo_sca"] == 20);

            // Totals by 30-day bands from today, paid items included unless left out.
            _api.Sql($"DELETE FROM admin.scadenze WHERE sca_cli_for <> {r.Cli} AND sca_cli_for <> {r.For}");
            (status, body) = await _api.Get($"api/scadenze/totali/{day:yyyy-MM-dd}");
            Assert.True(status == 200, body?.ToString());
            JToken t = body["Data"][0];
            // The first band holds 100 (+10 days) and the paid 7 (today): 107. The second holds 50
            // (+40 days), and together they give 157.
            Assert.Equal(107, (double)t["cli_30"]);
            Assert.Equal(50, (double)t["cli_60"]);
            Assert.Equal(157, (double)t["cli_tot_60"]);
            Assert.Equal(20, (double)t["for_30"]);
            (_, body) = await _api.Get($"api/scadenze/totali/{day:yyyy-MM-dd}/true");
            Assert.Equal(100, (double)body["Data"][0]["cli_30"]);
        }

        [Fact]
        public async Task Getforsync_rows_round_trip_through_postfromsync()
        {
            var r = await Registries();
            JToken sca = await ContabTests.Post(_api, "api/scadenze/post", Sca(1, r.For, r.Sez, r.Pag, 33, "sync", DateTime.Today));
            int num = (int)sca["sca_num"];
            // The page read here must hold the new item, which is deleted just after, so the post
            // from sync has to recreate it.
            var (_, page) = await _api.Get("api/scadenze/getforsync/1000/0");
            _api.Sql($"DELETE FROM admin.scadenze WHERE sca_relaz = 1 AND sca_num = {num}");
            // The row that is gone comes back, the others are updated in place.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/scadenze/postfromsync", page);
            Assert.True(status == 200, body?.ToString());
            // Each result of the sync post has ex null, meaning no row failed.
            Assert.All(body["Data"], t => Assert.True(t["ex"].Type == JTokenType.Null, t.ToString()));
            (_, body) = await _api.Get($"api/scadenze/get/1/{num}");
            Assert.Equal("SYNC", (string)body["Data"][0]["sca_desc"]);
            // After the round trip the count is again the one read before the delete.
            Assert.Equal((int)page["RecordsTotal"], (int)(await _api.Get("api/scadenze/getforsync/1000/0")).Body["RecordsTotal"]);
        }

        [Fact]
        public async Task Paginc_collects_the_item_with_a_journal_entry_and_a_second_call_reverses_it()
        {
            var l = await ContabTests.GetLedger(_api);
            var r = await Registries();
            JToken sca = await ContabTests.Post(_api, "api/scadenze/post", Sca(0, r.Cli, r.Sez, r.Pag, 80, "incasso", DateTime.Today));
            int num = (int)sca["sca_num"];
            // Without the payment date the collection is refused.
            var (status, body) = await _api.Send(HttpMethod.Put, $"api/scadenze/paginc/0/{num}", ApiFixture.Rows(sca));
            Assert.Equal(500, status);

            sca["sca_data_pag"] = DateTime.Today;
            (status, body) = await _api.Send(HttpMethod.Put, $"api/scadenze/paginc/0/{num}", ApiFixture.Rows(sca));
            Assert.True(status == 200, body?.ToString());
            JToken paid = body["Data"][0];
            // The collection marks the item paid and sets sca_cont to 1.
            Assert.Equal(1, (int)paid["sca_pagato"]);
            Assert.Equal(1, (int)paid["sca_cont"]);

            (status, body) = await _api.Get($"api/pnota/getjoined?filter=pno_cli_for = {r.Cli} AND pno_cau = {l.CauInc}");
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, body?.ToString());
            (_, body) = await _api.Get($"api/pnota/get/{body["Data"][0]["pno_codice"]}/true");
            JToken pno = body["Data"][0];
            Assert.Equal(80, (double)pno["pno_dare"]);
            Assert.Equal(80, (double)pno["pno_avere"]);
            Assert.Contains(pno["row_list"], x => (int)x["row_mas"] == l.MasCli && (int)x["row_sot"] == r.Cli && (string)x["row_tipo"] == "A" && (double)x["row_importo"] == 80);
            Assert.Contains(pno["row_list"], x => (int)x["row_mas"] == l.MasCassa && (string)x["row_tipo"] == "D" && (double)x["row_importo"] == 80);

            // The stale copy is refused; the current one is set back to unpaid.
            (status, _) = await _api.Send(HttpMethod.Put, $"api/scadenze/paginc/0/{num}", ApiFixture.Rows(sca));
            Assert.Equal(500, status);
            (status, body) = await _api.Send(HttpMethod.Put, $"api/scadenze/paginc/0/{num}", ApiFixture.Rows(paid));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(0, (int)body["Data"][0]["sca_pagato"]);
            Assert.Equal(JTokenType.Null, body["Data"][0]["sca_data_pag"].Type);

            // A supplier's due date is paid with an entry on the payment causal, with its payment terms.
            JToken due = await ContabTests.Post(_api, "api/scadenze/post", Sca(1, r.For, r.Sez, r.Pag, 40, "pagamento", DateTime.Today));
            due["sca_data_pag"] = DateTime.Today;
            (status, body) = await _api.Send(HttpMethod.Put, $"api/scadenze/paginc/1/{due["sca_num"]}", ApiFixture.Rows(due));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["Data"][0]["sca_pagato"]);
            (status, body) = await _api.Get($"api/pnota/getjoined?filter=pno_cli_for = {r.For} AND pno_cau = {l.CauPag}");
            Assert.True(status == 200 && (int)body["RecordsTotal"] == 1, body?.ToString());
            Assert.Equal(r.Pag, (int)body["Data"][0]["pno_pag"]);
        }

        /// <summary>
        /// A request with the bearer token of user 1 (the administrator), signed as the API signs
        /// its tokens, and that user's row.
        /// </summary>
        private async Task<(int Status, JToken Body)> AsAdmin(string url)
        {
            // The user row is inserted only when missing, so repeated calls don't duplicate it.
            _api.Sql("INSERT INTO admin.utenti1 (ute_codice, ute_desc) SELECT 1, 'ADMIN' WHERE NOT EXISTS (SELECT 1 FROM admin.utenti1 WHERE ute_codice = 1)");
            // JWT segments use base64url: no '=' padding, '-' for '+' and '_' for '/'.
            Func<string, string> b64 = t => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(t)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // Header HS256 and payload with usr "1" and an exp five minutes from now in Unix
            // seconds.
            string head = b64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + b64("{\"usr\":\"1\",\"exp\":" + DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds() + "}");
            byte[] sig;
            // The signature is HMAC-SHA256 over "header.payload", keyed with the token password
            // the API reads through DbUtils.
            using (var mac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(Helpers.DbUtils.GetTokenPwd())))
                sig = mac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(head));
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                head + "." + Convert.ToBase64String(sig).TrimEnd('=').Replace('+', '-').Replace('/', '_'));
            using (var response = await _api.Client.SendAsync(request))
                return ((int)response.StatusCode, JToken.Parse(await response.Content.ReadAsStringAsync()));
        }

        /// <summary>
        /// Checks the answer is 200 and that rep_data, decoded from base64, starts with the PDF
        /// header.
        /// </summary>
        private static void IsPdf(int status, JToken body)
        {
            Assert.True(status == 200, body?.ToString());
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)body["Data"][0]["rep_data"])));
        }

        [Fact]
        public async Task Prints_need_the_user_and_give_a_pdf()
        {
            var r = await Registries();
            await ContabTests.Post(_api, "api/scadenze/post", Sca(0, r.Cli, r.Sez, r.Pag, 60, "sollecito", DateTime.Today.AddDays(-30)));
            string day = DateTime.Today.ToString("yyyy-MM-dd");
            // Without a token the user's rights can't be checked.
            var (status, body) = await _api.Get($"api/scadenze/esposizionefornitori/{day}");
            Assert.Equal(500, status);
            (status, body) = await AsAdmin($"api/scadenze/esposizionefornitori/{day}/0/0/{r.Sez}/1");
            IsPdf(status, body);
            (status, body) = await AsAdmin($"api/scadenze/crediticlienti/{day}/0/0/0/{r.Sez}/0/1");
            IsPdf(status, body);
            (status, body) = await _api.Get($"api/scadenze/sollecito-pdf/{r.Cli}/30");
            IsPdf(status, body);
            // With the SMTP server not answering the reminder is made but not sent.
            (status, body) = await _api.Get($"api/scadenze/sollecito-email/{r.Cli}");
            IsPdf(status, body);
            Assert.False((bool)body["Data"][0]["rep_email_sent"]);
            // With one, it is sent with the PDF attached.
            var smtp = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            smtp.Start();
            // The startup options are changed in place for the API to use. The finally block sets
            // them back to an empty server and port 0, the state in which the earlier call did not
            // send.
            var opt = Helpers.DbUtils.GetStartupOptions();
            opt.SmtpServer = "127.0.0.1";
            opt.SmtpPort = ((System.Net.IPEndPoint)smtp.LocalEndpoint).Port;
            try
            {
                // The sink is started before the request, so it accepts the API's connection while
                // the request is pending.
                Task<string> mail = SmtpSink(smtp);
                (status, body) = await _api.Get($"api/scadenze/sollecito-email/{r.Cli}/10");
                IsPdf(status, body);
                Assert.True((bool)body["Data"][0]["rep_email_sent"]);
                // Awaited after the response; the text must hold the subject and the attachment
                // name.
                string text = await mail;
                Assert.Contains("Subject: Sollecito di Pagamento", text);
                Assert.Contains("sollecito.pdf", text);
            }
            finally
            {
                opt.SmtpServer = "";
                opt.SmtpPort = 0;
                smtp.Stop();
            }
        }

        /// <summary>
        /// Takes one mail on the listener, answering the SMTP dialogue, and gives its text.
        /// </summary>
        private static async Task<string> SmtpSink(System.Net.Sockets.TcpListener listener)
        {
            // Serves one connection. It greets with 220 and answers 250 to every command, 354 to
            // DATA and 221 to QUIT, which ends the loop. Message lines are collected until a lone
            // ".", and the collected text is returned.
            using (var client = await listener.AcceptTcpClientAsync())
            using (var reader = new System.IO.StreamReader(client.GetStream()))
            using (var writer = new System.IO.StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                var data = new System.Text.StringBuilder();
                bool inData = false;
                await writer.WriteLineAsync("220 sink");
                for (string line; (line = await reader.ReadLineAsync()) != null;)
                {
                    if (inData)
                    {
                        // A lone "." ends the message data; the lines before it are the message as
                        // sent.
                        if (line == ".") { inData = false; await writer.WriteLineAsync("250 ok"); }
                        else data.AppendLine(line);
                    }
                    else if (line.StartsWith("DATA")) { inData = true; await writer.WriteLineAsync("354 go"); }
                    else if (line.StartsWith("QUIT")) { await writer.WriteLineAsync("221 bye"); break; }
                    else await writer.WriteLineAsync("250 ok");
                }
                return data.ToString();
            }
        }
    }
}
