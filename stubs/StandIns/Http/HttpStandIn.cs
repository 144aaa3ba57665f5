// Stand-in helper: the small HTTP/1.1 server (plain or TLS) under every HTTP stand-in of this
// project. It listens on 127.0.0.1 only, reads one request per connection and answers it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns.Http
{
    public class StandInRequest
    {
        public string Method { get; set; }
        /// <summary>Path without the query, URL-decoded segment by segment left to the caller.</summary>
        public string Path { get; set; }
        public Dictionary<string, string> Query { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body { get; set; } = "";

        public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;

        /// <summary>The body as JSON, or null when it is empty or not JSON.</summary>
        public JToken Json()
        {
            if (string.IsNullOrWhiteSpace(Body))
                return null;
            try { return JToken.Parse(Body); }
            catch (JsonException) { return null; }
        }

        /// <summary>The path split on '/', each segment URL-decoded.</summary>
        public string[] Segments()
        {
            var parts = Path.Trim('/').Split(new[] { '/' }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
                parts[i] = Uri.UnescapeDataString(parts[i]);
            return parts;
        }
    }

    public class StandInResponse
    {
        public int Status { get; set; } = 200;
        public string Body { get; set; } = "";
        public string ContentType { get; set; } = "application/json";

        public static StandInResponse Json(int status, object body) =>
            new StandInResponse { Status = status, Body = body is JToken t ? t.ToString(Formatting.None) : JsonConvert.SerializeObject(body) };

        public static StandInResponse Empty(int status) => new StandInResponse { Status = status, ContentType = null };
    }

    /// <summary>
    /// Base of an HTTP stand-in: Start listens on 127.0.0.1:port (TLS when a certificate is
    /// given), Handle answers each request.
    /// </summary>
    public abstract class HttpStandIn : IDisposable
    {
        private TcpListener _listener;
        private readonly X509Certificate2 _certificate;
        private volatile bool _running;

        public int Port { get; }
        public string Name { get; }

        protected HttpStandIn(string name, int port, X509Certificate2 certificate = null)
        {
            Name = name;
            Port = port;
            _certificate = certificate;
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
            _running = true;
            var thread = new Thread(AcceptLoop) { IsBackground = true, Name = Name };
            thread.Start();
        }

        public void Stop()
        {
            _running = false;
            try { _listener?.Stop(); } catch (SocketException) { }
        }

        public void Dispose() => Stop();

        private void AcceptLoop()
        {
            while (_running)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { if (!_running) return; continue; }
                Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 30000;
                    Stream stream = client.GetStream();
                    if (_certificate != null)
                    {
                        var ssl = new SslStream(stream, false);
                        ssl.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                        stream = ssl;
                    }
                    using (stream)
                    {
                        var request = ReadRequest(stream);
                        if (request == null)
                            return;
                        StandInResponse response;
                        try
                        {
                            lock (this)
                                response = Handle(request);
                        }
                        catch (Exception ex)
                        {
                            response = StandInResponse.Json(500, new { error = "stand-in error", message = ex.Message });
                        }
                        WriteResponse(stream, response);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is AuthenticationException)
                {
                    // The caller went away or refused the TLS handshake: nothing to answer.
                }
            }
        }

        private static string ReadLine(Stream stream)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n')
                    return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        private static StandInRequest ReadRequest(Stream stream)
        {
            string line = ReadLine(stream);
            if (string.IsNullOrEmpty(line))
                return null;
            var parts = line.Split(' ');
            if (parts.Length < 2)
                return null;
            var request = new StandInRequest { Method = parts[0].ToUpperInvariant() };
            string target = parts[1];
            int q = target.IndexOf('?');
            request.Path = q >= 0 ? target.Substring(0, q) : target;
            if (q >= 0)
            {
                foreach (var pair in target.Substring(q + 1).Split('&'))
                {
                    if (pair.Length == 0) continue;
                    int eq = pair.IndexOf('=');
                    string key = Uri.UnescapeDataString(eq >= 0 ? pair.Substring(0, eq) : pair);
                    string val = eq >= 0 ? Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' ')) : "";
                    request.Query[key] = val;
                }
            }
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            byte[] body;
            if (request.Headers.TryGetValue("Content-Length", out var len) && int.TryParse(len, out int length) && length > 0)
            {
                body = new byte[length];
                int read = 0;
                while (read < length)
                {
                    int n = stream.Read(body, read, length - read);
                    if (n <= 0) break;
                    read += n;
                }
            }
            else if (string.Equals(request.Header("Transfer-Encoding"), "chunked", StringComparison.OrdinalIgnoreCase))
            {
                var ms = new MemoryStream();
                while (true)
                {
                    string size = ReadLine(stream);
                    int n = Convert.ToInt32((size ?? "0").Split(';')[0].Trim(), 16);
                    if (n == 0) { ReadLine(stream); break; }
                    var chunk = new byte[n];
                    int read = 0;
                    while (read < n) { int r = stream.Read(chunk, read, n - read); if (r <= 0) break; read += r; }
                    ms.Write(chunk, 0, read);
                    ReadLine(stream);
                }
                body = ms.ToArray();
            }
            else
                body = new byte[0];
            request.Body = Encoding.UTF8.GetString(body);
            return request;
        }

        private static void WriteResponse(Stream stream, StandInResponse response)
        {
            byte[] body = Encoding.UTF8.GetBytes(response.Body ?? "");
            var head = new StringBuilder();
            head.Append("HTTP/1.1 ").Append(response.Status).Append(' ').Append(Reason(response.Status)).Append("\r\n");
            if (response.ContentType != null && body.Length > 0)
                head.Append("Content-Type: ").Append(response.ContentType).Append("; charset=utf-8\r\n");
            head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            head.Append("Connection: close\r\n\r\n");
            byte[] h = Encoding.ASCII.GetBytes(head.ToString());
            stream.Write(h, 0, h.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 201: return "Created";
                case 202: return "Accepted";
                case 204: return "No Content";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 409: return "Conflict";
                case 422: return "Unprocessable Entity";
                // Unlisted codes below 500, such as 302 or 429, get the reason phrase Status here,
                // where a real server sends the standard phrase for each code.
                default: return status >= 500 ? "Internal Server Error" : "Status";
            }
        }

        /// <summary>Answers one request; runs under a lock, so a stand-in's state needs no other guard.</summary>
        protected abstract StandInResponse Handle(StandInRequest request);

        /// <summary>ISO 8601 time in UTC, as the payment services write their dates.</summary>
        protected static string Iso(DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

        /// <summary>A number of minor units (cents) from the amount the caller sent.</summary>
        protected static long MinorUnits(JToken amount) => amount == null || amount.Type == JTokenType.Null ? 0 : (long)Math.Round((double)amount, 0, MidpointRounding.AwayFromZero);
    }
}
