// Stand-in for the central login register that api/user reaches at Startup.LoginUrl (or
// LoginDevUrl): POST {api}/endpoints/addlogin records a login against a licence and its number of
// web users, PUT {api}/endpoints/addlogout/{codice} closes it. It listens on 127.0.0.1 and knows no
// licence, so every login is refused as the register refuses an unlicensed one, until a test's own
// call grants one (SetLicence).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace StandIns.LoginServer
{
    public class LoginServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly Dictionary<int, int> _licences = new Dictionary<int, int>();
        private Thread _thread;

        /// <summary>Logins recorded (UsrLoginDb rows as JSON), ulo_codice from 1.</summary>
        public List<JObject> Logins { get; } = new List<JObject>();

        public LoginServer(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        /// <summary>Grants the licence with the number of web users that may be logged in at once.</summary>
        public void SetLicence(int codice, int webUsers)
        {
            lock (_lock)
                _licences[codice] = webUsers;
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true };
            _thread.Start();
        }

        public void Dispose()
        {
            if (_listener.IsListening)
                _listener.Stop();
            _listener.Close();
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Reply(ctx, 500, Error(ex.Message)); }
            }
        }

        private static JObject Error(string message) => new JObject { ["type"] = 0, ["type_desc"] = "RSA EXCEPTION", ["error"] = 0, ["message"] = message };

        private static JObject Rows(JObject row) => new JObject { ["RecordsTotal"] = 1, ["Data"] = new JArray(row) };

        private static void Reply(HttpListenerContext ctx, int status, JObject body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body.ToString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        private static bool Active(JObject login, DateTime now) =>
            login["ulo_logout"] == null || login["ulo_logout"].Type == JTokenType.Null ? (DateTime?)login["ulo_expire"] > now : false;

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            string text = "";
            if (ctx.Request.HasEntityBody)
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    text = reader.ReadToEnd();
            lock (_lock)
            {
                if (ctx.Request.HttpMethod == "POST" && path.EndsWith("/endpoints/addlogin"))
                {
                    // The body is a FacileJson<UsrLoginDb>, its names in any case (the service's
                    // client writes them camelCase).
                    var row = (JObject)JObject.Parse(text).GetValue("Data", StringComparison.OrdinalIgnoreCase)[0];
                    int lic = (int?)row["ulo_lic"] ?? 0;
                    if (lic == 0 || !_licences.TryGetValue(lic, out int users))
                    {
                        Reply(ctx, 500, Error("Licenza non valida"));
                        return;
                    }
                    DateTime now = DateTime.Now;
                    if (Logins.Count(l => (int)l["ulo_lic"] == lic && Active(l, now)) + 1 > users)
                    {
                        Reply(ctx, 401, Error("Raggiunto il numero massimo di utenti"));
                        return;
                    }
                    row["ulo_codice"] = Logins.Count + 1;
                    row["ulo_created_at"] = now;
                    Logins.Add(row);
                    Reply(ctx, 200, Rows(row));
                    return;
                }
                int at = path.LastIndexOf("/endpoints/addlogout/", StringComparison.Ordinal);
                if (ctx.Request.HttpMethod == "PUT" && at >= 0 && int.TryParse(path.Substring(at + 21), out int codice))
                {
                    JObject login = Logins.FirstOrDefault(l => (int)l["ulo_codice"] == codice);
                    if (login == null)
                    {
                        Reply(ctx, 404, Error("Login non trovato"));
                        return;
                    }
                    login["ulo_logout"] = DateTime.Now;
                    Reply(ctx, 200, Rows(login));
                    return;
                }
            }
            Reply(ctx, 404, Error("not found"));
        }
    }
}
