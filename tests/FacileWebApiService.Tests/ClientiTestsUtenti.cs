/*
 * Exercises the users, user-groups and test controllers of the running API through ApiFixture,
 * which sends HTTP requests and runs SQL on the shared database. Users are made by NewUser inside
 * ClientiStandIns.Unlocked, since storing a password needs the unlocked library. Login and
 * WithToken then drive the login, token and password endpoints, with licences granted to the login
 * register through ClientiStandIns.Login.SetLicence. Mail sent to users is collected by
 * ClientiStandIns.Smtp while ClientiStandIns.Mail wraps the test body. Each test makes its own
 * users and groups and reads back their codes, so no test needs another's rows.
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
    /// Users, login and passwords. Passwords and tokens go through Chilkat, whose licence check
    /// refuses: each test first sees that refusal, then runs behind it with the stand-in switched
    /// (ClientiStandIns.Unlocked). The login register knows a licence only when the test grants it.
    /// </summary>
    [Collection("api")]
    public class ClientiUtentiTests
    {
        private readonly ApiFixture _api;
        /// <summary>
        /// xUnit builds a new instance for every test, so this insert runs before each one. ON
        /// CONFLICT DO NOTHING lets it repeat once user 1 exists. Crud_round ends by trying to
        /// delete that row.
        /// </summary>
        public ClientiUtentiTests(ApiFixture api)
        {
            _api = api;
            // User 1, the administrator the installation makes, may never be deleted.
            _api.Sql("INSERT INTO admin.utenti1 (ute_codice, ute_desc, ute_userid) VALUES (1, 'AMMINISTRATORE', 'admin') ON CONFLICT DO NOTHING");
        }

        /// <summary>
        /// Static because each test gets a fresh instance, so the counter keeps growing across
        /// tests and keeps user ids apart within one run.
        /// </summary>
        private static int _seq;

        /// <summary>
        /// Posts one new web-enabled user with the given plain password and group memberships,
        /// asserts a 200, and returns the row the service stored. It must run inside
        /// ClientiStandIns.Unlocked, or the post fails with the licence refusal.
        /// </summary>
        private async Task<JToken> NewUser(string password, params int[] groups)
        {
            // Counter plus the last five digits of the clock ticks: with _seq reaching 3 and ticks
            // ending in 12345, the id is "user312345". It is reused for the description and the
            // e-mail address.
            string id = "user" + (++_seq) + DateTime.Now.Ticks % 100000;
            var (status, body) = await _api.Send(HttpMethod.Post, "api/utenti/post", ApiFixture.Rows(new
            {
                ute_desc = "Utente " + id,
                ute_userid = id,
                ute_email = id + "@example.com",
                ute_pwd = password,
                ute_pwd_decoded = true,
                ute_web_enabled = true,
                items = groups.Select(g => new { utg_cod_usg = g }).ToArray()
            }));
            // The body goes in the failure message, so a refused post shows the service's error.
            Assert.True(status == 200, body?.ToString());
            // The first Data row carries the values the service assigned, such as ute_codice and
            // ute_pwdhash, which the tests read back.
            return body["Data"][0];
        }

        /// <summary>
        /// Licence 7 is the default. The user field takes either the user id or the e-mail address,
        /// as the tests below use both. Status and body come back unchecked, so callers assert the
        /// refusal codes themselves.
        /// </summary>
        private async Task<(int Status, JToken Body)> Login(string user, string password, int lic = 7)
            => await _api.Send(HttpMethod.Post, "api/user/login", new { user, password, lic_codice = lic });

        /// <summary>
        /// Goes around ApiFixture.Send so it can add a Bearer Authorization header. The optional
        /// body is serialised with Newtonsoft as UTF-8 JSON.
        /// </summary>
        private async Task<(int Status, JToken Body)> WithToken(HttpMethod method, string url, string token, object body = null)
        {
            var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null)
                request.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
            using (var response = await _api.Client.SendAsync(request))
            {
                string text = await response.Content.ReadAsStringAsync();
                // An empty or whitespace body, as a 204 answer gives, comes back as null instead
                // of failing JToken.Parse.
                return ((int)response.StatusCode, string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text));
            }
        }

        [Fact]
        public async Task Password_and_login_jobs_answer_the_licence_refusal()
        {
            // Made outside Unlocked, so the password cannot be stored and the service answers 500
            // with the library's unlock message.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/utenti/post", ApiFixture.Rows(new { ute_desc = "bloccato", ute_pwd = "x", ute_pwd_decoded = true }));
            Assert.True(status == 500, "" + status + body);
            Assert.Contains("Chilkat Unlock Code Invalid", (string)body["message"]);
            JToken ute = null;
            // The user is made with the library unlocked, but both calls after this run without
            // it.
            await ClientiStandIns.Unlocked(async () => ute = await NewUser("Segreta1"));
            (status, body) = await Login((string)ute["ute_userid"], "Segreta1");
            Assert.True(status == 409, "" + status + body);
            (status, _) = await _api.Send(HttpMethod.Put, "api/utenti/lostpassword", ApiFixture.Rows(new { new_password = (string)ute["ute_email"] }));
            Assert.True(status == 409, "" + status + body);
        }

        [Fact]
        public async Task Crud_round()
        {
            await ClientiStandIns.Unlocked(async () =>
            {
                // blank returns the code the next user will take, and the assert after NewUser
                // checks the new user got exactly that code.
                var (status, body) = await _api.Get("api/utenti/blank");
                Assert.True(status == 200, "" + status + body);
                int blank = (int)body["Data"][0]["ute_codice"];
                // A group is made first so the user can be posted as its member. Its lowercase
                // description comes back uppercased when read through the user.
                var (_, grp) = await _api.Send(HttpMethod.Post, "api/usergroups/post", ApiFixture.Rows(new { usg_desc = "cassieri" }));
                int usg = (int)grp["Data"][0]["usg_codice"];
                JToken ute = await NewUser("Segreta1", usg);
                int code = (int)ute["ute_codice"];
                Assert.Equal(blank, code);
                // The stored hash is the SHA-256 of the plain password as uppercase hex, and the
                // plain text is cleared to an empty string in the answer.
                Assert.Equal(DbUtils.ComputeSha256Hash("Segreta1").ToUpper(), (string)ute["ute_pwdhash"]);
                Assert.Equal("", (string)ute["ute_pwd"]);
                Assert.Equal(usg, (int)ute["items"][0]["utg_cod_usg"]);

                (status, body) = await _api.Get("api/utenti/get/" + code + "/true");
                Assert.Equal((string)ute["ute_userid"], (string)body["Data"][0]["ute_userid"]);
                (status, body) = await _api.Get("api/utenti/get?search=" + (string)ute["ute_userid"] + "%25&inlinecount=true");
                Assert.True(status == 200, body?.ToString());
                Assert.Equal(1, (int)body["RecordsTotal"]);
                Assert.Equal("CASSIERI", (string)body["Data"][0]["items"][0]["usg_desc"]);
                (status, body) = await _api.Get("api/utenti/getjoined?filter=ute_codice = " + code);
                Assert.Equal(code, (int)body["Data"][0]["ute_codice"]);
                (status, _) = await _api.Get("api/utenti/get?orderby=ute_codice;DROP");
                Assert.True(status == 400, "" + status + body);

                // This is the getjoined row, not the row from the post. It is renamed and sent
                // back whole.
                ute = body["Data"][0];
                ute["ute_desc"] = "Rinominato";
                (status, body) = await _api.Send(HttpMethod.Put, "api/utenti/put/" + code, ApiFixture.Rows(ute));
                Assert.True(status == 200, body?.ToString());
                Assert.Equal("Rinominato", (string)body["Data"][0]["ute_desc"]);
                // The stored password survives an update that does not carry it.
                Assert.Equal(DbUtils.ComputeSha256Hash("Segreta1").ToUpper(), (string)body["Data"][0]["ute_pwdhash"]);
                (status, body) = await _api.Send(HttpMethod.Put, "api/utenti/put/" + code, ApiFixture.Rows(ute));
                Assert.True(status == 500, "" + status + body);
                Assert.Equal(RsaException.ModifiedErr, (int)body["error"]);
                (status, body) = await _api.Send(new HttpMethod("PATCH"), "api/utenti/patch/" + code, ApiFixture.Rows(new { ute_ope = 0, ute_desc = "Patch" }));
                Assert.True(status == 200, body?.ToString());
                Assert.Equal("Patch", (string)body["Data"][0]["ute_desc"]);

                (status, body) = await _api.Send(HttpMethod.Delete, "api/utenti/delete/" + code);
                Assert.True(status == 204, body?.ToString());
                (status, body) = await _api.Get("api/utenti/get/" + code);
                Assert.Equal(0, (int)body["RecordsTotal"]);
                (status, _) = await _api.Send(HttpMethod.Delete, "api/utenti/delete/" + code);
                Assert.True(status == 404, "" + status + body);
                (status, body) = await _api.Send(HttpMethod.Delete, "api/utenti/delete/1");
                Assert.Equal(403, status);
                Assert.Equal(RsaException.CancelErr, (int)body["error"]);
            });
        }

        [Fact]
        public async Task Login_token_profile_and_logout_through_the_register()
        {
            await ClientiStandIns.Unlocked(async () =>
            {
                JToken ute = await NewUser("Segreta1");
                string user = (string)ute["ute_userid"];
                int code = (int)ute["ute_codice"];
                // The image key is the user code padded to ten digits, so code 27 gives
                // "_ute0000000027_". This is how the login finds the avatar.
                var (st, img) = await ClientiAllegatiTests.Upload(_api, "api/image/post/_ute" + code.ToString("D10") + "_", ("avatar.png", ClientiAllegatiTests.Png));
                Assert.True(st == 200, img?.ToString());
                // The login register is shared, so a licence granted here holds for the later
                // logins in this test.
                var register = ClientiStandIns.Login;
                // No licence known to the register: the login is refused.
                var (status, body) = await Login(user, "Segreta1", 41);
                Assert.True(status == 500, "" + status + body);
                // Licence 41 is granted with a count of 1, which the single-user refusal below
                // relies on.
                register.SetLicence(41, 1);
                (status, body) = await Login(user, "Errata");
                Assert.True(status == 401, "" + status + body);
                (status, body) = await Login(user, "Segreta1", 41);
                Assert.True(status == 200, body?.ToString());
                JToken data = body["Data"][0];
                Assert.Equal(code, (int)data["userId"]);
                // The avatar comes as its thumbnail, the base64 text the image table keeps.
                Assert.Equal((string)img["Data"][0]["img_data"], (string)data["img_data"]);
                // login_id names this session for the logout call below.
                int loginId = (int)data["login_id"];
                Assert.True(loginId > 0);
                // This token is still used for the profile calls after its login has been logged
                // out, and they pass.
                string token = (string)data["token"];
                // One web user on the licence: a second login is refused until the first logs out.
                (status, _) = await Login((string)ute["ute_email"], "Segreta1", 41);
                Assert.True(status == 401, "" + status + body);
                (status, body) = await _api.Send(HttpMethod.Put, "api/user/logout/" + loginId + "/false");
                Assert.True(status == 200, body?.ToString());
                Assert.NotEqual(JTokenType.Null, body["Data"][0]["ulo_logout"].Type);
                (status, _) = await Login((string)ute["ute_email"], "Segreta1", 41);
                Assert.True(status == 200, "" + status + body);
                (status, _) = await _api.Send(HttpMethod.Put, "api/user/logout/99999/false");
                Assert.True(status == 500, "" + status + body);

                (status, body) = await WithToken(HttpMethod.Get, "api/utenti/getprofile/" + code + "/true/true", token);
                Assert.True(status == 200, body?.ToString());
                Assert.Equal(user, (string)body["Data"][0]["ute_userid"]);
                (status, _) = await _api.Get("api/utenti/getprofile/" + code);
                Assert.True(status == 405, "" + status + body);
                (status, _) = await WithToken(HttpMethod.Get, "api/utenti/getprofile/" + code, token.Substring(0, token.Length - 2) + "xx");
                Assert.True(status == 405, "" + status + body);
            });
        }

        [Fact]
        public async Task Password_change_and_lost_password_mail_the_user()
        {
            // The mail signature template is read from the folder named by EmailTemplate, so a
            // minimal one is written to a temp folder. The option is reset in finally because the
            // startup options are shared.
            string dir = Path.Combine(Path.GetTempPath(), "facile-clienti-mail");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "email_signature.html"), "<html><body>~tag~</body></html>");
            var opt = DbUtils.GetStartupOptions();
            var smtp = ClientiStandIns.Smtp;
            // Licence 42 allows 100 users, so the repeated logins in this test are never refused
            // for the count.
            ClientiStandIns.Login.SetLicence(42, 100);
            opt.EmailTemplate = dir;
            try
            {
                // Mail wraps Unlocked, so messages are caught while the password calls run with
                // the library unlocked.
                await ClientiStandIns.Mail(() => ClientiStandIns.Unlocked(async () =>
                {
                    JToken ute = await NewUser("Prima1");
                    int code = (int)ute["ute_codice"];
                    string email = (string)ute["ute_email"];
                    var (status, body) = await Login(email, "Prima1", 42);
                    string token = (string)body["Data"][0]["token"];

                    (status, _) = await WithToken(HttpMethod.Put, "api/utenti/pwd/" + (code + 1), token, ApiFixture.Rows(new { new_password = "Seconda2" }));
                    Assert.True(status == 405, "" + status + body);
                    // The mail count is taken here, so the asserts below count only the messages
                    // this test sends.
                    int mails = smtp.Messages.Count;
                    (status, body) = await WithToken(HttpMethod.Put, "api/utenti/pwd/" + code, token, ApiFixture.Rows(new { new_password = "Seconda2" }));
                    Assert.True(status == 200, body?.ToString());
                    Assert.Equal(mails + 1, smtp.Messages.Count);
                    Assert.Equal(email, smtp.Messages.Last().To.Single());
                    string sent = smtp.Messages.Last().Data;
                    // The message data is split at the first blank line, and the base64 text after
                    // it is decoded. The new password must not appear in it.
                    Assert.DoesNotContain("Seconda2", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(sent.Substring(sent.IndexOf("\r\n\r\n") + 4))));
                    (status, _) = await Login(email, "Seconda2", 42);
                    Assert.True(status == 200, "" + status + body);

                    (status, _) = await _api.Send(HttpMethod.Put, "api/utenti/lostpassword", ApiFixture.Rows(new { new_password = "nessuno@example.com" }));
                    Assert.True(status == 404, "" + status + body);
                    (status, body) = await _api.Send(HttpMethod.Put, "api/utenti/lostpassword", ApiFixture.Rows(new { new_password = email }));
                    Assert.True(status == 204, body?.ToString());
                    Assert.Equal(mails + 2, smtp.Messages.Count);
                    string mail = smtp.Messages.Last().Data;
                    Assert.Contains("Reimposta", mail);
                    (status, body) = await _api.Get("api/utenti/get/" + code);
                    string resetToken = null;
                    using (var conn = new System.Data.Odbc.OdbcConnection(DbUtils.GetConnectionString()))
                    {
                        conn.Open();
                        // The reset token is read straight from admin.token by user code, since
                        // the test has no other way to get it.
                        resetToken = (string)new System.Data.Odbc.OdbcCommand("SELECT tok_token FROM admin.token WHERE tok_usr = " + code, conn).ExecuteScalar();
                    }
                    (status, _) = await WithToken(HttpMethod.Put, "api/utenti/changepassword", token, ApiFixture.Rows(new { token = resetToken, new_password = "Terza3" }));
                    Assert.True(status == 400, "" + status + body);
                    (status, body) = await WithToken(HttpMethod.Put, "api/utenti/changepassword", resetToken, ApiFixture.Rows(new { token = resetToken, new_password = "Terza3" }));
                    Assert.True(status == 200, body?.ToString());
                    (status, _) = await Login(email, "Terza3", 42);
                    Assert.True(status == 200, "" + status + body);
                    // The reset token is spent.
                    (status, _) = await WithToken(HttpMethod.Put, "api/utenti/changepassword", resetToken, ApiFixture.Rows(new { token = resetToken, new_password = "Quarta4" }));
                    Assert.True(status == 404, "" + status + body);
                }));
            }
            finally
            {
                // Restores the empty template folder even when an assert inside fails.
                opt.EmailTemplate = "";
            }
        }

        [Fact]
        public async Task Menu_permissions_read_the_blocked_menu_list()
        {
            JToken ute = null;
            // Only the user creation needs the library. The permission checks below run without
            // it.
            await ClientiStandIns.Unlocked(async () => ute = await NewUser("Menu1"));
            string user = (string)ute["ute_userid"];
            // ute_facile (written by the desktop program, never by the API) lists the blocked menus.
            var menus = new byte[4000];
            // Two menu ids are written as 4-byte integers at offsets 0 and 8 of a zeroed 4000-byte
            // buffer, in the machine's byte order.
            BitConverter.GetBytes(32885).CopyTo(menus, 0);
            BitConverter.GetBytes(32900).CopyTo(menus, 8);
            // BitConverter.ToString gives dash-separated hex. With the dashes removed,
            // PostgreSQL's decode(..., 'hex') turns it back into the same bytes.
            _api.Sql("UPDATE admin.utenti1 SET ute_facile = decode('" + BitConverter.ToString(menus).Replace("-", "") + "', 'hex') WHERE ute_codice = " + (int)ute["ute_codice"]);
            // Each job is asked with the user's id and password. Only checkfatins and checkddtrie
            // are expected to be refused by the two blocked ids.
            foreach (var (job, allowed) in new[] { ("checkfatins", false), ("checkfatmod", true), ("checkfatrie", true), ("checkddtins", true), ("checkddtmod", true),
                ("checkddtrie", false), ("checkordins", true), ("checkordmod", true), ("checkordrie", true) })
            {
                var (status, body) = await _api.Get("api/utenti/" + job + "/" + user + "/Menu1");
                Assert.True(status == 200, body?.ToString());
                Assert.Equal(allowed, (bool)body["Data"][0]);
            }
            // A menu id not in the list is allowed.
            var (s1, b1) = await _api.Get("api/utenti/checkpermission/" + user + "/Menu1/33066");
            Assert.True((bool)b1["Data"][0]);
            (s1, b1) = await _api.Get("api/utenti/checkpermission/" + user + "/Errata/32885");
            Assert.Equal(0, (int)b1["RecordsTotal"]);
        }
    }

    [Collection("api")]
    public class ClientiUserGroupsTests
    {
        private readonly ApiFixture _api;
        public ClientiUserGroupsTests(ApiFixture api) { _api = api; }

        [Fact]
        public async Task Crud_round_with_rights()
        {
            // blank gives the code the new group will take, checked against the post below.
            var (status, body) = await _api.Get("api/usergroups/blank");
            Assert.True(status == 200, "" + status + body);
            int blank = (int)body["Data"][0]["usg_codice"];
            (status, body) = await _api.Send(HttpMethod.Post, "api/usergroups/post", ApiFixture.Rows(new
            {
                usg_desc = "magazzinieri",
                items = new[] { new { aut_cod_end = 3, aut_view = true, aut_insert = true } }
            }));
            Assert.True(status == 200, body?.ToString());
            JToken grp = body["Data"][0];
            int code = (int)grp["usg_codice"];
            Assert.Equal(blank, code);
            Assert.Equal("MAGAZZINIERI", (string)grp["usg_desc"]);

            (status, body) = await _api.Get("api/usergroups/get/" + code + "/true");
            Assert.True((bool)body["Data"][0]["items"][0]["aut_insert"]);
            (status, body) = await _api.Get("api/usergroups/getjoined?search=MAGAZZ%25&inlinecount=true");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["RecordsTotal"]);
            Assert.Equal(3, (int)body["Data"][0]["items"][0]["aut_cod_end"]);
            (status, _) = await _api.Get("api/usergroups/get?filter=1=1; DELETE FROM admin.usergroups");
            Assert.True(status == 400, "" + status + body);

            // This is the getjoined row. Its items are replaced with one new rights row before the
            // put.
            grp = body["Data"][0];
            grp["usg_desc"] = "logistica";
            grp["items"] = new JArray(new JObject { ["aut_cod_end"] = 4, ["aut_delete"] = true });
            (status, body) = await _api.Send(HttpMethod.Put, "api/usergroups/put/" + code, ApiFixture.Rows(grp));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("LOGISTICA", (string)body["Data"][0]["usg_desc"]);
            // Single proves the put replaced the rights rather than adding to them.
            Assert.Equal(4, (int)body["Data"][0]["items"].Single()["aut_cod_end"]);
            (status, body) = await _api.Send(new HttpMethod("PATCH"), "api/usergroups/patch/" + code, ApiFixture.Rows(new { usg_tipo = 0, usg_widget_full_04_0 = 2 }));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(2, (int)body["Data"][0]["usg_widget_full_04_0"]);
            // A patch keeps the group's rights.
            (status, body) = await _api.Get("api/usergroups/get/" + code + "/true");
            Assert.True((bool)body["Data"][0]["items"].Single()["aut_delete"]);
            (status, _) = await _api.Send(new HttpMethod("PATCH"), "api/usergroups/patch/" + code, ApiFixture.Rows(new { usg_desc = " " }));
            Assert.True(status == 400, "" + status + body);

            (status, body) = await _api.Send(HttpMethod.Delete, "api/usergroups/delete/" + code);
            Assert.True(status == 204, body?.ToString());
            (status, body) = await _api.Get("api/usergroups/get/" + code);
            Assert.Equal(0, (int)body["RecordsTotal"]);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/usergroups/delete/" + code);
            Assert.True(status == 404, "" + status + body);

            // A group of another type keeps its rights under that type.
            (status, body) = await _api.Send(HttpMethod.Post, "api/usergroups/post", ApiFixture.Rows(new { usg_desc = "cassa", usg_tipo = 1, items = new[] { new { aut_cod_end = 3, aut_view = true } } }));
            Assert.True(status == 200, body?.ToString());
            (status, body) = await _api.Get("api/usergroups/get/" + body["Data"][0]["usg_codice"] + "/true");
            (status, body) = await _api.Send(HttpMethod.Put, "api/usergroups/put/" + body["Data"][0]["usg_codice"], ApiFixture.Rows(body["Data"][0]));
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(3, (int)body["Data"][0]["items"].Single()["aut_cod_end"]);
        }

        [Fact]
        public async Task Test_controller_answers_the_version()
        {
            // The version text starts with the service name and carries the current year after
            // "Anno : ".
            var (status, body) = await _api.Get("api/test/get");
            Assert.True(status == 200, "" + status + body);
            Assert.StartsWith("FacileWebApiService", (string)body);
            Assert.Contains("Anno : " + DateTime.Today.Year, (string)body);
            // Pdf sends a fixed file of a Windows machine (c:\zebra-zpl.pdf): where it is missing the
            // call fails with Web API's own error.
            (status, body) = await _api.Send(HttpMethod.Post, "api/test/pdf", new { });
            Assert.Equal(500, status);
        }
    }
}
