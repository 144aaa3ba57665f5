/*
 * Starts the outside servers that customer routes talk to and runs the clienti controller through
 * its routes. It covers the CRUD round with normalised fields, insert refusals, numbering inside
 * the company range, fidelity-card lookup and find-or-create, discount counters, the document list
 * and delete refused while referenced, the sync exchange and the welcome SMS. ClientiStandIns
 * starts each server lazily on first access and keeps it for the whole run. Mail, Unlocked and
 * several tests change shared option objects from DbUtils and restore them in finally blocks, so
 * other tests in the collection see the values back.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FacileWebApiService.Helpers;
using Newtonsoft.Json.Linq;
using StandIns.LoginServer;
using StandIns.SmsGateway;
using StandIns.Smtp;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// The outside servers of customers and users, started once on 127.0.0.1: SMS gateway and login
    /// register on the ports of cfg/startup.json, SMTP on a free port (the shipped settings name the
    /// runner's; a test points them at this one with Mail).
    /// </summary>
    public static class ClientiStandIns
    {
        /// <summary>
        /// Only the port of the configured URL is used, and the server listens on it locally.
        /// </summary>
        private static int Port(string url) => new Uri(url).Port;
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so concurrent first accesses start a
        /// single server. The credentials match the ones the SMS test writes into the company
        /// options.
        /// </summary>
        private static readonly Lazy<SmsGatewayServer> _sms = new Lazy<SmsGatewayServer>(() =>
        {
            var s = new SmsGatewayServer(Port(DbUtils.GetStartupOptions().SmsUrl), "sms-user", "sms-pwd");
            s.Start();
            return s;
        });
        private static readonly Lazy<LoginServer> _login = new Lazy<LoginServer>(() =>
        {
            var s = new LoginServer(Port(DbUtils.GetStartupOptions().LoginUrl));
            s.Start();
            return s;
        });
        private static readonly Lazy<SmtpServer> _smtp = new Lazy<SmtpServer>(() =>
        {
            // Port 0 lets the operating system pick a free port. Mail then reads the chosen one
            // from Smtp.Port.
            var s = new SmtpServer(0, "facile", "facile-smtp");
            s.Start();
            return s;
        });
        public static SmsGatewayServer Sms => _sms.Value;
        public static LoginServer Login => _login.Value;
        public static SmtpServer Smtp => _smtp.Value;

        /// <summary>
        /// Runs the action with the mail settings pointing at the SMTP stand-in, then puts them back.
        /// </summary>
        public static async Task Mail(Func<Task> action)
        {
            var o = DbUtils.GetStartupOptions();
            var (server, port, user, password) = (o.SmtpServer, o.SmtpPort, o.SmtpUser, o.SmtpPassword);
            (o.SmtpServer, o.SmtpPort, o.SmtpUser, o.SmtpPassword) = ("127.0.0.1", Smtp.Port, "facile", "facile-smtp");
            try { await action(); }
            finally { (o.SmtpServer, o.SmtpPort, o.SmtpUser, o.SmtpPassword) = (server, port, user, password); }
        }

        /// <summary>
        /// Runs the action with the Chilkat licence check switched to accept (the test's own call),
        /// then refuses again.
        /// </summary>
        public static async Task Unlocked(Func<Task> action)
        {
            // The flag is global to the process, so anything running while the action runs sees
            // the accepted state too.
            Chilkat.Global.AcceptUnlock = true;
            try { await action(); }
            finally { Chilkat.Global.AcceptUnlock = false; }
        }
    }

    [Collection("api")]
    public class ClientiTests
    {
        private readonly ApiFixture _api;
        public ClientiTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Fails unless the post answers 200, and returns the first stored row.
        /// </summary>
        private async Task<JToken> Insert(object cli)
        {
            var (status, body) = await _api.Send(HttpMethod.Post, "api/clienti/post", ApiFixture.Rows(cli));
            Assert.True(status == 200, body?.ToString());
            return body["Data"][0];
        }

        [Fact]
        public async Task Crud_round()
        {
            var (status, body) = await _api.Get("api/clienti/blank");
            Assert.Equal(200, status);
            // No insert happens between this read and the next one, so the blank code must be the
            // code the insert takes.
            int blank = (int)body["Data"][0]["cli_codice"];
            JToken cli = await Insert(new { cli_rag_soc1 = "rossi", cli_rag_soc2 = "Mario", cli_email = "M.Rossi@Example.com", cli_tel = "0612345678" });
            int code = (int)cli["cli_codice"];
            Assert.Equal(blank, code);
            // cli_desc joins the uppercased first line and the second line as sent, with a space:
            // "rossi" and "Mario" give "ROSSI Mario". The email is lowercased. cli_pers comes back
            // "F" although none was sent.
            Assert.Equal("ROSSI Mario", (string)cli["cli_desc"]);
            Assert.Equal("m.rossi@example.com", (string)cli["cli_email"]);
            Assert.Equal("F", (string)cli["cli_pers"]);

            (status, body) = await _api.Get("api/clienti/get/" + code);
            Assert.Equal("ROSSI", (string)body["Data"][0]["cli_rag_soc1"]);
            (status, body) = await _api.Get("api/clienti/getjoinedbyid/" + code);
            Assert.Equal(code, (int)body["Data"][0]["cli_codice"]);
            (status, body) = await _api.Get("api/clienti/get?search=ROSSI%25&inlinecount=true&top=1");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get("api/clienti/getjoined?filter=cli_codice = " + code);
            Assert.Equal(code, (int)body["Data"][0]["cli_codice"]);
            (status, body) = await _api.Get("api/clienti/getcount/cli_codice = " + code);
            Assert.Equal(1, (int)body["RecordsTotal"]);
            (status, body) = await _api.Get("api/clienti/getcount");
            Assert.True((int)body["RecordsTotal"] >= 1);

            cli["cli_citta"] = "Roma";
            (status, body) = await _api.Send(HttpMethod.Put, "api/clienti/put/" + code, ApiFixture.Rows(cli));
            Assert.True(status == 200, body?.ToString());
            // The city is stored as sent, not uppercased.
            Assert.Equal("Roma", (string)body["Data"][0]["cli_citta"]);
            // The stale copy is refused.
            (status, body) = await _api.Send(HttpMethod.Put, "api/clienti/put/" + code, ApiFixture.Rows(cli));
            Assert.Equal(500, status);
            Assert.Equal(RsaException.ModifiedErr, (int)body["error"]);

            (status, body) = await _api.Send(new HttpMethod("PATCH"), "api/clienti/patch/" + code, ApiFixture.Rows(new { cli_prov = "RM" }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("RM", (string)body["Data"][0]["cli_prov"]);
            // The patch sent only cli_prov, and the city set by the put is kept.
            Assert.Equal("Roma", (string)body["Data"][0]["cli_citta"]);

            (status, body) = await _api.Send(HttpMethod.Delete, "api/clienti/delete/" + code);
            Assert.True(status == 204, body?.ToString());
            (status, body) = await _api.Get("api/clienti/get/" + code);
            Assert.Equal(0, (int)body["RecordsTotal"]);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/clienti/delete/" + code);
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Insert_rules_and_refusals()
        {
            var (status, body) = await _api.Send(HttpMethod.Post, "api/clienti/post", ApiFixture.Rows(new { cli_rag_soc1 = " " }));
            Assert.Equal(400, status);
            // A long name spills into the second line.
            JToken cli = await Insert(new { cli_rag_soc1 = new string('A', 45) + "BCD", cli_tessera = "T-0001" });
            Assert.Equal(new string('A', 45), (string)cli["cli_rag_soc1"]);
            Assert.Equal("BCD", (string)cli["cli_rag_soc2"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/clienti/post", ApiFixture.Rows(new { cli_rag_soc1 = "doppia", cli_tessera = "T-0001" }));
            // The same card number again is refused with 400, and so is a 14-character card
            // number.
            Assert.Equal(400, status);
            (status, body) = await _api.Send(HttpMethod.Post, "api/clienti/post", ApiFixture.Rows(new { cli_rag_soc1 = "lunga", cli_tessera = "12345678901234" }));
            Assert.Equal(400, status);
            // A code that points at no bank is refused by the model.
            (status, body) = await _api.Send(HttpMethod.Post, "api/clienti/post", ApiFixture.Rows(new { cli_rag_soc1 = "senza banca", cli_ban = 999 }));
            Assert.Equal(500, status);
            Assert.Equal(RsaException.BancheErr, (int)body["error"]);
            (status, body) = await _api.Send(HttpMethod.Put, "api/clienti/put/" + (int)cli["cli_codice"] + 1, ApiFixture.Rows(cli));
            Assert.Equal(400, status);
        }

        [Fact]
        public async Task Codes_are_taken_inside_the_company_numbering_range()
        {
            var impo = DbUtils.GetImpoOptions();
            // The company options are shared, so the range is set only inside try and cleared in
            // finally.
            impo.dit_cli_start = 50000;
            impo.dit_cli_stop = 60000;
            try
            {
                var (_, body) = await _api.Get("api/clienti/blank");
                Assert.Equal(50000, (int)body["Data"][0]["cli_codice"]);
                var (status, rows) = await _api.Send(HttpMethod.Post, "api/clienti/post", ApiFixture.Rows(new { cli_rag_soc1 = "primo" }, new { cli_rag_soc1 = "secondo" }));
                Assert.True(status == 200, rows?.ToString());
                // Two rows in one post take consecutive codes from the start of the range.
                Assert.Equal(new[] { 50000, 50001 }, rows["Data"].Select(c => (int)c["cli_codice"]));
            }
            finally
            {
                impo.dit_cli_start = 0;
                impo.dit_cli_stop = 0;
            }
            var (_, after) = await _api.Get("api/clienti/blank");
            // With the range cleared, the next blank code is 50002, one past the last code taken
            // above.
            Assert.Equal(50002, (int)after["Data"][0]["cli_codice"]);
        }

        [Fact]
        public async Task Fidelity_card_lookups_and_findorpost()
        {
            JToken cli = await Insert(new { cli_rag_soc1 = "fedele", cli_tessera = "F-777" });
            var (status, body) = await _api.Get("api/clienti/tessera/F-777");
            Assert.Equal((int)cli["cli_codice"], (int)body["Data"][0]["cli_codice"]);
            (status, body) = await _api.Get("api/clienti/fidelity");
            Assert.Contains(body["Data"], c => (string)c["cli_tessera"] == "F-777");
            // The card is known: the customer is found, not made again.
            (status, body) = await _api.Send(HttpMethod.Post, "api/clienti/findorpost", ApiFixture.Rows(new { cli_rag_soc1 = "altro", cli_tessera = "F-777" }));
            Assert.Equal((int)cli["cli_codice"], (int)body["Data"][0]["cli_codice"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/clienti/findorpost", ApiFixture.Rows(new { cli_rag_soc1 = "nuovo", cli_tessera = "F-778" }));
            Assert.True(status == 200, body?.ToString());
            Assert.True((int)body["Data"][0]["cli_codice"] > (int)cli["cli_codice"]);
            (status, _) = await _api.Send(HttpMethod.Post, "api/clienti/findorpost", ApiFixture.Rows(new { cli_rag_soc1 = "albo", cli_albo_gest_amb = "RM12" }));
            Assert.Equal(400, status);
        }

        [Fact]
        public async Task Discount_notifications_add_up()
        {
            int code = (int)(await Insert(new { cli_rag_soc1 = "sconti" }))["cli_codice"];
            var (status, body) = await _api.Send(HttpMethod.Put, "api/clienti/notifybirthdaydiscount/" + code + "/2");
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Send(HttpMethod.Put, "api/clienti/notifybirthdaydiscount/" + code + "/1.5");
            // Birthday quantities are added: 2 then 1.5 give 3.5.
            Assert.Equal(3.5, (double)body["Data"][0]["cli_last_birthday_qta"]);
            (status, body) = await _api.Send(HttpMethod.Put, "api/clienti/notify-discount/" + code + "/1/2/3");
            (status, body) = await _api.Send(HttpMethod.Put, "api/clienti/notify-discount/" + code + "/1");
            // The later call sends only the first value, and the 2 and 3 set by the earlier call
            // stay in cli_sco_mup and cli_sco_ski.
            Assert.Equal(2, (int)body["Data"][0]["cli_sco_mup"]);
            Assert.Equal(3, (int)body["Data"][0]["cli_sco_ski"]);
            (status, _) = await _api.Send(HttpMethod.Put, "api/clienti/notify-discount/999999/1");
            Assert.Equal(404, status);
        }

        [Fact]
        public async Task Documents_of_a_customer_and_delete_refused_while_referenced()
        {
            int code = (int)(await Insert(new { cli_rag_soc1 = "con fattura" }))["cli_codice"];
            // An invoice whose fat_inte holds the customer code is written straight into the
            // table. The customer's document list shows it, and the delete is then refused with
            // 403 and CancelErr.
            _api.Sql("INSERT INTO admin.fatture2 (fat_anno, fat_tipo, fat_n_doc, fat_d_doc, fat_rel, fat_inte, fat_tot_fattura) VALUES ("
                + DateTime.Today.Year + ", 1, 9001, CURRENT_DATE, 0, " + code + ", 122)");
            var (status, body) = await _api.Get("api/clienti/documenti/" + code + "/1");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(9001, (int)body["Data"][0]["fat_n_doc"]);
            (status, body) = await _api.Send(HttpMethod.Delete, "api/clienti/delete/" + code);
            Assert.Equal(403, status);
            Assert.Equal(RsaException.CancelErr, (int)body["error"]);
            // The invoice is removed at the end, but only if every assertion before this line
            // passed.
            _api.Sql("DELETE FROM admin.fatture2 WHERE fat_n_doc = 9001");
        }

        [Fact]
        public async Task Getforsync_rows_round_trip_through_postfromsync()
        {
            int code = (int)(await Insert(new { cli_rag_soc1 = "sincro" }))["cli_codice"];
            // Today's date as the since value keeps the customer just inserted in the page.
            var (_, page) = await _api.Get("api/clienti/getforsync/1000/0/" + DateTime.Today.ToString("yyyy-MM-dd"));
            Assert.Contains(page["Data"], c => (int)c["cli_codice"] == code);
            // The row is removed behind the API, so postfromsync has to insert it again while it
            // rewrites the other rows of the page.
            _api.Sql("DELETE FROM admin.clienti1 WHERE cli_codice = " + code);
            var (status, body) = await _api.Send(HttpMethod.Post, "api/clienti/postfromsync", page);
            Assert.True(status == 200, body?.ToString());
            Assert.All(body["Data"], r => Assert.Equal(JTokenType.Null, r["ex"].Type));
            (_, body) = await _api.Get("api/clienti/get/" + code);
            Assert.Equal("SINCRO", (string)body["Data"][0]["cli_rag_soc1"]);
        }

        [Fact]
        public async Task New_customer_with_a_mobile_gets_the_welcome_sms()
        {
            var impo = DbUtils.GetImpoOptions();
            var opt = DbUtils.GetStartupOptions();
            var sms = ClientiStandIns.Sms;
            int before = sms.Messages.Count;
            // The flag, the gateway credentials, the sender and the gateway type are set on the
            // shared company options. The text comes from the startup options.
            impo.dit_send_sms_nuovi_cli = true;
            impo.dit_sms_server = "sms-user";
            impo.dit_sms_password = "sms-pwd";
            impo.dit_sms_sender = "FACILE";
            impo.dit_sms_gateway = (short)DitSmsGateway.SMS_GATEWAY_W;
            opt.SmsText = "Benvenuto";
            // finally switches the sending flag off and clears the text, even if an insert fails.
            try
            {
                await Insert(new { cli_rag_soc1 = "cellulare", cli_cel = "3331234567" });
                await Insert(new { cli_rag_soc1 = "fisso", cli_cel = "0612345678" });
            }
            finally
            {
                impo.dit_send_sms_nuovi_cli = false;
                opt.SmsText = "";
            }
            // Only the insert with the mobile number 3331234567 sends a message. The landline
            // 0612345678 does not, so the count grows by one.
            Assert.Equal(before + 1, sms.Messages.Count);
            var msg = sms.Messages.Last();
            // The destination is sent with the +39 prefix added to the number given at insert.
            Assert.Equal("+393331234567", msg["Destinatario"]);
            Assert.Equal("Benvenuto", msg["Testo"]);
            Assert.Equal("5", msg["GatewayUtente"]);
            Assert.Equal("FACILE", msg["Mittente"]);
        }
    }
}
