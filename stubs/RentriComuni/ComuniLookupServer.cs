// Stand-in for the outside lookup service that ComuniController.Download reads the Italian towns
// from (RENTRI codifiche: GET {Startup.RentriUrl}/codifiche/v1.0/lookup/comuni): an HttpListener on
// 127.0.0.1 that answers, to a signed request, the JSON array [{"id": <ISTAT code>, "name": <town>}]
// of the towns it holds.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.RentriComuni
{
    public sealed class ComuniLookupServer : System.IDisposable
    {
        public const string LookupPath = "/codifiche/v1.0/lookup/comuni";

        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;
        private readonly object _lock = new object();
        private readonly List<KeyValuePair<string, string>> _comuni = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Address to put in Startup.RentriUrl, e.g. http://127.0.0.1:50123.
        /// </summary>
        public string BaseUrl { get; }

        /// <summary>
        /// Requests received, as "METHOD path".
        /// </summary>
        public List<string> Requests { get; } = new List<string>();

        public ComuniLookupServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// Adds a town the service will list: its ISTAT code and its name.
        /// </summary>
        public void Add(string id, string name)
        {
            lock (_lock)
                _comuni.Add(new KeyValuePair<string, string>(id, name));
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
                catch (HttpListenerException)
                {
                    return;
                }
                catch (System.ObjectDisposedException)
                {
                    return;
                }
                try
                {
                    Handle(ctx);
                }
                catch (HttpListenerException)
                {
                }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            lock (_lock)
                Requests.Add(req.HttpMethod + " " + req.Url.AbsolutePath);

            if (req.HttpMethod != "GET" || !req.Url.AbsolutePath.EndsWith(LookupPath))
            {
                Answer(ctx, 404, "application/problem+json", Problem(404, "Not Found"));
                return;
            }
            // The service takes only requests carrying the caller's bearer token and its signature.
            string auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || auth.Length <= 7 || string.IsNullOrEmpty(req.Headers["Agid-JWT-Signature"]))
            {
                Answer(ctx, 401, "application/problem+json", Problem(401, "Unauthorized"));
                return;
            }
            string body;
            lock (_lock)
                body = "[" + string.Join(",", _comuni.Select(c => "{\"id\":" + Quote(c.Key) + ",\"name\":" + Quote(c.Value) + "}")) + "]";
            Answer(ctx, 200, "application/json", body);
        }

        private static string Problem(int status, string title)
        {
            return "{\"status\":" + status + ",\"title\":" + Quote(title) + "}";
        }

        private static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        private static void Answer(HttpListenerContext ctx, int status, string type, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = data.Length;
            using (Stream s = ctx.Response.OutputStream)
                s.Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            if (_listener.IsListening)
                _listener.Stop();
            _listener.Close();
        }
    }
}
