// Stand-in for the e-invoice hub (DigitHub / Digithera API) that FacileWebApiService reaches at the
// Url of cfg/digithub.json: it answers the e-invoice credit of a company and accepts invoices,
// listening on 127.0.0.1. Credit starts at zero (nothing bought), so sending is refused until a
// test's own call sets some credit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace StandIns.DigitHub
{
    /// <summary>
    /// Answers one request at a time on a background thread that Start launches. Loop hands each
    /// request to Handle, which reads the body and then, under _lock, either replies from the
    /// counters or records an upload, so SetCredito and the handlers never interleave. An upload is
    /// taken only while Acquistati + Offerti - Utilizzati is above zero, and each one raises
    /// Utilizzati by one: after SetCredito(1) the first upload passes and the second is refused,
    /// since SetCredito never resets Utilizzati. An exception thrown while handling becomes a 500
    /// carrying its message, and any route not matched gets a 404.
    /// </summary>
    public class DigitHubServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private Thread _thread;

        /// <summary>Invoices bought, offered and used, the hub password and the test flag.</summary>
        public int Acquistati { get; private set; }
        public int Offerti { get; private set; }
        public int Utilizzati { get; private set; }
        public string Password { get; set; } = "";
        public bool Test { get; set; } = true;

        /// <summary>Invoices received: number given by the hub, file name and XML text.</summary>
        public List<(int numero, string fileName, string xml)> Ricevute { get; } = new List<(int, string, string)>();

        public string Prefix { get; }

        public DigitHubServer(int port)
        {
            Prefix = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Prefix);
        }

        /// <summary>Sets the credit the hub reports: invoices bought and offered.</summary>
        public void SetCredito(int acquistati, int offerti = 0)
        {
            lock (_lock)
            {
                Acquistati = acquistati;
                Offerti = offerti;
            }
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            if (_listener.IsListening)
                _listener.Stop();
        }

        public void Dispose()
        {
            Stop();
            _listener.Close();
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(ctx);
                }
                catch (Exception ex)
                {
                    Reply(ctx, 500, new JObject { ["error"] = ex.Message });
                }
            }
        }

        private static void Reply(HttpListenerContext ctx, int status, JObject body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body.ToString());
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            string method = ctx.Request.HttpMethod;
            string text = "";
            if (ctx.Request.HasEntityBody)
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    text = reader.ReadToEnd();

            lock (_lock)
            {
                // GET /credito/{partita iva}
                if (method == "GET" && path.StartsWith("/credito/"))
                {
                    Reply(ctx, 200, new JObject
                    {
                        ["acquistati"] = Acquistati,
                        ["utilizzati"] = Utilizzati,
                        ["offerti"] = Offerti,
                        ["password"] = Password,
                        ["test"] = Test
                    });
                    return;
                }

                // POST /invio {vatCode, fileName, data (base64 XML)}
                if (method == "POST" && path == "/invio")
                {
                    JObject req = JObject.Parse(text);
                    if (Acquistati + Offerti - Utilizzati <= 0)
                    {
                        Reply(ctx, 402, new JObject { ["error"] = "Credito fatture elettroniche esaurito" });
                        return;
                    }
                    string xml = Encoding.UTF8.GetString(Convert.FromBase64String((string)req["data"] ?? ""));
                    if (!xml.Contains("FatturaElettronica"))
                    {
                        Reply(ctx, 400, new JObject { ["error"] = "File non riconosciuto come fattura elettronica" });
                        return;
                    }
                    Utilizzati++;
                    int numero = Ricevute.Count + 1;
                    Ricevute.Add((numero, (string)req["fileName"], xml));
                    Reply(ctx, 200, new JObject { ["numero"] = numero });
                    return;
                }

                // Digithera API: POST /digithera_api/login and /digithera_api/sdi/uploadInvoice
                if (method == "POST" && path.EndsWith("/login"))
                {
                    JObject req = JObject.Parse(text);
                    bool ok = !string.IsNullOrEmpty(Password) && (string)req["password"] == Password;
                    Reply(ctx, 200, new JObject
                    {
                        ["resultCode"] = ok ? "SUCCESS" : "FAILURE",
                        ["resultData"] = ok ? "session" : ""
                    });
                    return;
                }
                if (method == "POST" && path.EndsWith("/sdi/uploadInvoice"))
                {
                    JObject req = JObject.Parse(text);
                    if (Acquistati + Offerti - Utilizzati <= 0)
                    {
                        Reply(ctx, 200, new JObject { ["resultCode"] = "FAILURE", ["resultData"] = null });
                        return;
                    }
                    Utilizzati++;
                    string name = (string)req["fileName"];
                    Ricevute.Add((Ricevute.Count + 1, name, Encoding.UTF8.GetString(Convert.FromBase64String((string)req["data"] ?? ""))));
                    Reply(ctx, 200, new JObject
                    {
                        ["resultCode"] = "SUCCESS",
                        ["resultData"] = new JObject { ["invoiceFileName"] = name }
                    });
                    return;
                }
            }

            Reply(ctx, 404, new JObject { ["error"] = "not found" });
        }
    }
}
