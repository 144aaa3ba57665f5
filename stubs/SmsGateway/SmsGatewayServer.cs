// Stand-in for the SMS gateway (umssoft, /script/sendsms.php) that ZallaDexSmS reaches at
// Startup.SmsUrl: listens on 127.0.0.1, takes the form fields the service posts (Login, Password,
// Mittente, Destinatario, GatewayUtente, Testo), refuses a wrong login and keeps each message it
// accepts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StandIns.SmsGateway
{
    public class SmsGatewayServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly string _login, _password;
        private Thread _thread;

        /// <summary>Messages accepted: the form fields of each request.</summary>
        public List<Dictionary<string, string>> Messages { get; } = new List<Dictionary<string, string>>();

        public SmsGatewayServer(int port, string login, string password)
        {
            _login = login;
            _password = password;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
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
                catch (Exception ex) { Reply(ctx, 500, "KO " + ex.Message); }
            }
        }

        private static void Reply(HttpListenerContext ctx, int status, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/plain";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        private static void AddFields(Dictionary<string, string> fields, string text)
        {
            foreach (string pair in (text ?? "").TrimStart('?').Split('&'))
            {
                if (pair.Length == 0) continue;
                int eq = pair.IndexOf('=');
                string key = Uri.UnescapeDataString((eq >= 0 ? pair.Substring(0, eq) : pair).Replace('+', ' '));
                fields[key] = eq >= 0 ? Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' ')) : "";
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            if (ctx.Request.Url.AbsolutePath != "/script/sendsms.php")
            {
                Reply(ctx, 404, "KO not found");
                return;
            }
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AddFields(fields, ctx.Request.Url.Query);
            if (ctx.Request.HasEntityBody)
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    AddFields(fields, reader.ReadToEnd());
            fields.TryGetValue("Login", out string login);
            fields.TryGetValue("Password", out string password);
            if (login != _login || password != _password)
            {
                Reply(ctx, 401, "KO login");
                return;
            }
            if (!fields.TryGetValue("Destinatario", out string to) || !to.StartsWith("+") || !fields.ContainsKey("Testo"))
            {
                Reply(ctx, 400, "KO destinatario o testo");
                return;
            }
            lock (_lock)
                Messages.Add(fields);
            Reply(ctx, 200, "OK " + Messages.Count);
        }
    }
}
