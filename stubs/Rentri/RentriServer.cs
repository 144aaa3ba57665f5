// Stand-in for the RENTRI national service (Registro elettronico nazionale per la tracciabilità
// dei rifiuti) that the RENTRI controllers call at Startup.RentriUrl: an HttpListener on 127.0.0.1
// answering, from what it was sent and what a test gave it, the calls of
//   codifiche/v1.0        lookups (code tables, towns) and status
//   anagrafiche/v1.0      operators, their sites, authorisations and registers (create, read,
//                         change, delete, XML copy)
//   vidimazione-formulari paper-form blocks, stamping of a paper form, its PDF, cancel, check
//   formulari/v1.0        digital forms (FIR): issue, read, change, list, signature hash and
//                         signature, technical stop, transhipments, paper copies
//   dati-registri/v1.0    register movements: send, read back, validate
//   ca-rentri/v1.0        signing-credential info
// Every call must carry the caller's bearer JWT and its Agid-JWT-Signature, both RS256 tokens
// signed by the key of the certificate in their x5c header; a request body must match the Digest
// header and the digest signed in Agid-JWT-Signature. Asynchronous calls answer 202 with a
// transazione_id whose outcome is read at {service}/v1.0/{transazione_id}/result.
// MakeCertificate writes a self-signed test certificate (PKCS#12) for RentriCertPath.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Rentri
{
    /// <summary>
    /// Starts listening in the constructor, with no Start call; a port of 0 is replaced by one the
    /// system gave a probe listener, which is then released. Handle records every request in
    /// Requests and Bodies before checking its signatures, so refused calls still show there, and
    /// then routes under _lock. Route picks a handler by path prefix, and the handlers read and
    /// change in-memory collections filled by the Add methods. Formulario, Movimenti and Registro
    /// hand out deep copies. Asynchronous handlers store a complete outcome through Transazione and
    /// answer 202. A data error found by Controlla or built by Errore also comes back as 202 with
    /// errore true, not as a 4xx. Stamping a paper form and issuing a digital one both take the
    /// next progressive from the block's numero_fir_vidimati, so they share one sequence: a block
    /// at 4 gives 000005 to whichever route asks next.
    /// </summary>
    public sealed class RentriServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;
        private readonly object _lock = new object();

        private readonly Dictionary<string, JArray> _lookups = new Dictionary<string, JArray>();
        private readonly List<JObject> _operatori = new List<JObject>();
        private readonly Dictionary<string, JObject> _registri = new Dictionary<string, JObject>();
        private readonly Dictionary<string, List<JObject>> _movimenti = new Dictionary<string, List<JObject>>();
        private readonly List<JObject> _blocchi = new List<JObject>();
        private readonly Dictionary<string, JObject> _firCartacei = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _formulari = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _transazioni = new Dictionary<string, JObject>();
        private readonly Dictionary<string, string> _hashTokens = new Dictionary<string, string>();
        private int _registriCount;

        /// <summary>
        /// Address to put in Startup.RentriUrl, e.g. http://127.0.0.1:50123.
        /// </summary>
        public string BaseUrl { get; }

        /// <summary>
        /// Token audience the service takes (Startup.RentriAud); null takes any.
        /// </summary>
        public string Audience { get; set; }

        /// <summary>
        /// Requests received, as "METHOD path?query".
        /// </summary>
        public List<string> Requests { get; } = new List<string>();

        /// <summary>
        /// Bodies received, by "METHOD path".
        /// </summary>
        public Dictionary<string, string> Bodies { get; } = new Dictionary<string, string>();

        public RentriServer(int port = 0)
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

        #region data the service holds

        /// <summary>
        /// Adds the rows of a code table (codifiche/v1.0/lookup/{name}), e.g. "stati-fisici" with
        /// {id, code, name} objects, or "comuni" with {id, name}.
        /// </summary>
        public void AddLookup(string name, params object[] rows)
        {
            lock (_lock)
            {
                if (!_lookups.TryGetValue(name, out JArray list))
                    _lookups[name] = list = new JArray();
                foreach (object row in rows)
                    list.Add(JObject.FromObject(row));
            }
        }

        /// <summary>
        /// Adds an operator (num_iscr, codice_fiscale, denominazione, ...). Its sites are listed
        /// in "siti" (num_iscr_sito, comune_id, ..., "autorizzazioni").
        /// </summary>
        public void AddOperatore(object operatore)
        {
            lock (_lock)
                _operatori.Add(JObject.FromObject(operatore));
        }

        /// <summary>
        /// Adds a block of paper forms (codice_blocco, identificativo_soggetto,
        /// denominazione_soggetto, num_iscr_sito, ...).
        /// </summary>
        public void AddBlocco(object blocco)
        {
            JObject b = JObject.FromObject(blocco);
            if (b["numero_fir_vidimati"] == null)
                b["numero_fir_vidimati"] = 0;
            if (b["disattivo"] == null)
                b["disattivo"] = false;
            if (b["data_creazione"] == null)
                b["data_creazione"] = DateTime.UtcNow;
            lock (_lock)
                _blocchi.Add(b);
        }

        /// <summary>
        /// The digital form held under the number, as the service keeps it (null if none).
        /// </summary>
        public JObject Formulario(string numero_fir)
        {
            lock (_lock)
                return _formulari.TryGetValue(numero_fir, out JObject f) ? (JObject)f.DeepClone() : null;
        }

        /// <summary>
        /// The movements the service holds for the register.
        /// </summary>
        public List<JObject> Movimenti(string registro)
        {
            lock (_lock)
                return _movimenti.TryGetValue(registro, out List<JObject> m) ? m.Select(x => (JObject)x.DeepClone()).ToList() : new List<JObject>();
        }

        /// <summary>
        /// The register held under the identifier (null if none).
        /// </summary>
        public JObject Registro(string identificativo)
        {
            lock (_lock)
                return _registri.TryGetValue(identificativo, out JObject r) ? (JObject)r.DeepClone() : null;
        }

        #endregion

        #region listener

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
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (InvalidOperationException)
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
                catch (Exception ex)
                {
                    try
                    {
                        Answer(ctx, 500, Problem(500, ex.Message));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private sealed class Reply
        {
            public int Status;
            public JToken Body;
            public Reply(int status, JToken body) { Status = status; Body = body; }
        }

        private void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            byte[] body;
            using (var ms = new MemoryStream())
            {
                req.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            // The callers join paths as they are: "v1.0//copia-cartacea" reads as one slash.
            string path = Regex.Replace(Uri.UnescapeDataString(req.Url.AbsolutePath), "/{2,}", "/").TrimEnd('/');
            lock (_lock)
            {
                Requests.Add(req.HttpMethod + " " + path + req.Url.Query);
                Bodies[req.HttpMethod + " " + path] = Encoding.UTF8.GetString(body);
            }

            string denied = CheckSignature(req, body);
            if (denied != null)
            {
                Answer(ctx, 401, Problem(401, denied));
                return;
            }

            Reply reply;
            lock (_lock)
                reply = Route(req.HttpMethod, path, req.QueryString, Encoding.UTF8.GetString(body));
            Answer(ctx, reply.Status, reply.Body);
        }

        private static void Answer(HttpListenerContext ctx, int status, JToken body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body == null ? "" : body.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = status >= 400 ? "application/problem+json" : "application/json";
            ctx.Response.ContentLength64 = data.Length;
            using (Stream s = ctx.Response.OutputStream)
                s.Write(data, 0, data.Length);
        }

        private static JObject Problem(int status, string title)
        {
            return new JObject { ["status"] = status, ["title"] = title };
        }

        private static Reply NotFound(string what) => new Reply(404, Problem(404, "Not Found: " + what));
        private static Reply BadRequest(string what) => new Reply(400, Problem(400, what));
        private static Reply Ok(JToken body) => new Reply(200, body);

        public void Dispose()
        {
            if (_listener.IsListening)
                _listener.Stop();
            _listener.Close();
        }

        #endregion

        #region authentication

        /// <summary>
        /// Null when the request carries a bearer token and an Agid-JWT-Signature, both signed by
        /// the certificate in their x5c header, for this audience, with the body's digest signed;
        /// else why it is refused.
        /// </summary>
        private string CheckSignature(HttpListenerRequest req, byte[] body)
        {
            string auth = req.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || auth.Length <= 7)
                return "missing bearer token";
            string agid = req.Headers["Agid-JWT-Signature"];
            if (string.IsNullOrEmpty(agid))
                return "missing Agid-JWT-Signature";
            JObject claims = VerifyJwt(auth.Substring(7), out string error);
            if (claims == null)
                return "bearer token: " + error;
            JObject signed = VerifyJwt(agid, out error);
            if (signed == null)
                return "Agid-JWT-Signature: " + error;
            if (Audience != null && (string)claims["aud"] != Audience)
                return "wrong audience";
            string digest = req.Headers["Digest"];
            if (body.Length > 0 || digest != null)
            {
                string expected;
                using (var sha = SHA256.Create())
                    expected = "SHA-256=" + Convert.ToBase64String(sha.ComputeHash(body));
                if (digest != expected)
                    return "Digest does not match the body";
                if (SignedHeader(signed["signed_headers"], "digest") != expected)
                    return "signed digest does not match the body";
            }
            return null;
        }

        /// <summary>
        /// A header signed in the token's signed_headers: an object of headers, or (as AgID
        /// writes it) an array of one-header objects.
        /// </summary>
        private static string SignedHeader(JToken signedHeaders, string name)
        {
            if (signedHeaders is JObject o)
                return (string)o[name];
            if (signedHeaders is JArray a)
                return a.OfType<JObject>().Select(h => (string)h[name]).FirstOrDefault(v => v != null);
            return null;
        }

        private static byte[] FromBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        private static JObject VerifyJwt(string jwt, out string error)
        {
            error = null;
            string[] parts = jwt.Split('.');
            if (parts.Length != 3)
            {
                error = "not a signed JWT";
                return null;
            }
            try
            {
                JObject header = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
                JObject payload = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
                string x5c = (string)header["x5c"]?[0];
                if (x5c == null)
                {
                    error = "no x5c certificate";
                    return null;
                }
                // The certificate in x5c is used just as it comes: its chain, dates and key usage
                // are not checked, so any self-signed one, such as MakeCertificate writes,
                // verifies. The JWS standard instead has the recipient validate the x5c chain.
                var cert = new X509Certificate2(Convert.FromBase64String(x5c));
                byte[] data = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                byte[] signature = FromBase64Url(parts[2]);
                bool ok;
                if ((string)header["alg"] == "RS256")
                    using (RSA rsa = cert.GetRSAPublicKey())
                        ok = rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                else
                {
                    error = "unsupported alg " + header["alg"];
                    return null;
                }
                if (!ok)
                {
                    error = "bad signature";
                    return null;
                }
                // Only exp is checked, with five minutes' leeway, and a missing exp counts as no
                // expiry: a token that expired four minutes ago still passes. nbf and iat are
                // ignored, whereas the JWT standard refuses a token before its nbf.
                long exp = (long?)payload["exp"] ?? 0;
                if (exp != 0 && DateTimeOffset.FromUnixTimeSeconds(exp) < DateTimeOffset.UtcNow.AddMinutes(-5))
                {
                    error = "expired";
                    return null;
                }
                return payload;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Writes a self-signed RSA certificate with its private key (PKCS#12, 3DES) for the
        /// subject CN, and returns it.
        /// </summary>
        public static X509Certificate2 MakeCertificate(string path, string password, string subject)
        {
            var random = new Org.BouncyCastle.Security.SecureRandom();
            var keygen = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
            keygen.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(random, 2048));
            var pair = keygen.GenerateKeyPair();
            var name = new Org.BouncyCastle.Asn1.X509.X509Name("CN=" + subject);
            var gen = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            gen.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            gen.SetIssuerDN(name);
            gen.SetSubjectDN(name);
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(pair.Public);
            var cert = gen.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WITHRSA", pair.Private, random));
            var store = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder()
                .SetKeyAlgorithm(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .Build();
            var entry = new Org.BouncyCastle.Pkcs.X509CertificateEntry(cert);
            store.SetKeyEntry(subject, new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry(pair.Private), new[] { entry });
            using (var fs = File.Create(path))
                store.Save(fs, (password ?? "").ToCharArray(), random);
            return new X509Certificate2(path, password);
        }

        #endregion

        #region routes

        private Reply Route(string method, string path, System.Collections.Specialized.NameValueCollection query, string body)
        {
            Match m;
            if (method == "GET" && (m = Regex.Match(path, "^/([a-z-]+)/v1\\.0/status$")).Success)
                return Ok(new JObject { ["servizio"] = m.Groups[1].Value, ["stato"] = "attivo" });
            // A transaction's outcome is already complete when its 202 is sent, so the first read
            // of result finds it, and it stays readable any number of times; a service that really
            // works asynchronously may still be processing when first asked.
            if (method == "GET" && (m = Regex.Match(path, "^/[a-z-]+/v1\\.0/([0-9a-f-]{36})/result$")).Success)
                return _transazioni.TryGetValue(m.Groups[1].Value, out JObject result) ? Ok(result) : NotFound("transazione " + m.Groups[1].Value);
            if (path.StartsWith("/codifiche/v1.0/lookup/") && method == "GET")
            {
                string name = path.Substring("/codifiche/v1.0/lookup/".Length);
                if (!_lookups.TryGetValue(name, out JArray rows))
                    return NotFound("lookup " + name);
                if (query["pericoloso"] == "true")
                    return Ok(new JArray(rows.Where(r => (bool?)r["pericoloso"] == true)));
                return Ok(rows);
            }
            if (path.StartsWith("/anagrafiche/v1.0/"))
                return Anagrafiche(method, path.Substring("/anagrafiche/v1.0".Length), body);
            if (path.StartsWith("/vidimazione-formulari/v1.0"))
                return Vidimazione(method, path.Substring("/vidimazione-formulari/v1.0".Length), query);
            if (path.StartsWith("/formulari/v1.0"))
                return Formulari(method, path.Substring("/formulari/v1.0".Length), query, body);
            if (path.StartsWith("/dati-registri/v1.0/"))
                return DatiRegistri(method, path.Substring("/dati-registri/v1.0".Length), query, body);
            if (method == "GET" && path == "/ca-rentri/v1.0/credentials/info")
                return Credenziali(query["credentials_id"]);
            return NotFound(method + " " + path);
        }

        private JObject Transazione(JObject result)
        {
            string id = Guid.NewGuid().ToString();
            result["transazione_id"] = id;
            if (result["errore"] == null)
                result["errore"] = false;
            _transazioni[id] = result;
            return new JObject { ["transazione_id"] = id };
        }

        private static JObject Errore(string codice, params string[] parametri)
        {
            return new JObject
            {
                ["errore"] = true,
                ["validazione"] = new JArray(new JObject { ["tipo"] = "Errore", ["codice_messaggio"] = codice, ["parametri"] = new JArray(parametri) })
            };
        }

        private static JToken ParseBody(string body)
        {
            return string.IsNullOrWhiteSpace(body) ? null : JToken.Parse(body);
        }

        #endregion

        #region anagrafiche

        private JObject Operatore(string id)
        {
            return _operatori.FirstOrDefault(o => (string)o["num_iscr"] == id || (string)o["codice_fiscale"] == id);
        }

        private static JObject Sito(JObject op, string sito)
        {
            return (op?["siti"] as JArray)?.OfType<JObject>().FirstOrDefault(s => (string)s["num_iscr_sito"] == sito || (string)s["comune_id"] == sito);
        }

        private static JObject WithoutSiti(JObject op)
        {
            var o = (JObject)op.DeepClone();
            o.Remove("siti");
            return o;
        }

        private Reply Anagrafiche(string method, string path, string body)
        {
            string[] p = path.Trim('/').Split('/');
            if (method == "GET" && path == "/operatore")
                return Ok(new JArray(_operatori.Select(WithoutSiti)));
            if (p.Length >= 2 && p[0] == "operatore" && p[1] == "registri")
                return Registri(method, p.Skip(2).ToArray(), body);
            if (method != "GET" || p.Length < 3 || p[0] != "operatore")
                return NotFound(method + " anagrafiche" + path);
            JObject op = Operatore(p[1]);
            if (op == null)
                return NotFound("operatore " + p[1]);
            switch (p[2])
            {
                case "controllo-iscrizione":
                    return Ok(new JObject { ["iscritto"] = true, ["num_iscr"] = op["num_iscr"], ["denominazione"] = op["denominazione"] });
                case "controllo-autorizzazione-albo":
                    return Ok(new JObject { ["autorizzato"] = op["autorizzazioni_albo"] is JArray a && a.Count > 0, ["codice_fiscale"] = op["codice_fiscale"] });
                case "autorizzazione-albo":
                    return Ok(op["autorizzazioni_albo"] ?? new JArray());
                case "siti":
                    break;
                default:
                    return NotFound("anagrafiche" + path);
            }
            var siti = op["siti"] as JArray ?? new JArray();
            if (p.Length == 3)
                return Ok(siti);
            JObject sito = Sito(op, p[3]);
            if (sito == null)
                return NotFound("sito " + p[3]);
            if (p.Length == 4)
                return Ok(sito);
            switch (p[4])
            {
                case "registri":
                    return Ok(new JArray(_registri.Values.Where(r => (string)r["num_iscr_sito"] == (string)sito["num_iscr_sito"])));
                case "autorizzazioni":
                    return sito["autorizzazioni"] is JObject aut ? Ok(aut) : NotFound("autorizzazioni " + p[3]);
                case "controllo-autorizzazione":
                case "controllo-autorizzazioni":
                    return Ok(new JObject { ["autorizzato"] = sito["autorizzazioni"] != null, ["num_iscr_sito"] = sito["num_iscr_sito"] });
            }
            return NotFound("anagrafiche" + path);
        }

        private Reply Registri(string method, string[] p, string body)
        {
            if (p.Length == 0 && method == "POST")
            {
                var reg = ParseBody(body) as JObject;
                if (reg == null || string.IsNullOrWhiteSpace((string)reg["num_iscr_sito"]))
                    return BadRequest("num_iscr_sito obbligatorio");
                if (!_operatori.Any(o => Sito(o, (string)reg["num_iscr_sito"]) != null))
                    return BadRequest("sito " + reg["num_iscr_sito"] + " non iscritto");
                string id = "R" + (++_registriCount).ToString("D6") + "-" + ((string)reg["num_iscr_sito"]).Trim();
                reg["identificativo"] = id;
                reg["data_creazione"] = DateTime.UtcNow;
                _registri[id] = reg;
                return new Reply(201, reg);
            }
            if (p.Length == 0)
                return Ok(new JArray(_registri.Values));
            if (!_registri.TryGetValue(p[0], out JObject found))
                return NotFound("registro " + p[0]);
            if (p.Length == 2 && p[1] == "xml" && method == "GET")
                return Ok(new JObject { ["nome_file"] = p[0] + ".xml", ["mime"] = "application/xml", ["content"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Vidimazione(found))) });
            switch (method)
            {
                case "GET":
                    return Ok(found);
                case "PUT":
                    var reg = ParseBody(body) as JObject;
                    if (reg == null)
                        return BadRequest("registro vuoto");
                    foreach (var prop in reg.Properties())
                        if (prop.Name != "identificativo" && prop.Name != "data_creazione")
                            found[prop.Name] = prop.Value;
                    found["data_modifica"] = DateTime.UtcNow;
                    return Ok(found);
                case "DELETE":
                    _registri.Remove(p[0]);
                    return new Reply(204, null);
            }
            return NotFound(method + " registro");
        }

        private const string RegNs = "urn:it:rentri:registri:1.0";
        private const string DsNs = "http://www.w3.org/2000/09/xmldsig#";
        private readonly RSA _chiave = RSA.Create();

        /// <summary>
        /// The stamping (vidimazione) of a register, as the service issues it: the request's
        /// identifier and date, the register and its site, enveloped-signed (XML-DSig, RSA-SHA256)
        /// with the service's key.
        /// </summary>
        private string Vidimazione(JObject registro)
        {
            var doc = new System.Xml.XmlDocument { PreserveWhitespace = true };
            var root = doc.AppendChild(doc.CreateElement("reg", "VidimazioneRegistro", RegNs));
            root.AppendChild(doc.CreateElement("reg", "IdentificativoRichiesta", RegNs)).InnerText = "VID-" + registro["identificativo"];
            root.AppendChild(doc.CreateElement("reg", "DataRichiesta", RegNs)).InnerText = ((DateTime)registro["data_creazione"]).ToString("o");
            root.AppendChild(doc.CreateElement("reg", "IdentificativoRegistro", RegNs)).InnerText = (string)registro["identificativo"];
            root.AppendChild(doc.CreateElement("reg", "NumIscrSito", RegNs)).InnerText = (string)registro["num_iscr_sito"];
            string digest;
            using (var sha = SHA256.Create())
                digest = Convert.ToBase64String(sha.ComputeHash(Canonical(doc)));
            var sig = (System.Xml.XmlElement)root.AppendChild(doc.CreateElement("ds", "Signature", DsNs));
            var info = (System.Xml.XmlElement)sig.AppendChild(doc.CreateElement("ds", "SignedInfo", DsNs));
            ((System.Xml.XmlElement)info.AppendChild(doc.CreateElement("ds", "CanonicalizationMethod", DsNs))).SetAttribute("Algorithm", "http://www.w3.org/TR/2001/REC-xml-c14n-20010315");
            ((System.Xml.XmlElement)info.AppendChild(doc.CreateElement("ds", "SignatureMethod", DsNs))).SetAttribute("Algorithm", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
            var reference = (System.Xml.XmlElement)info.AppendChild(doc.CreateElement("ds", "Reference", DsNs));
            reference.SetAttribute("URI", "");
            var transforms = reference.AppendChild(doc.CreateElement("ds", "Transforms", DsNs));
            ((System.Xml.XmlElement)transforms.AppendChild(doc.CreateElement("ds", "Transform", DsNs))).SetAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#enveloped-signature");
            ((System.Xml.XmlElement)reference.AppendChild(doc.CreateElement("ds", "DigestMethod", DsNs))).SetAttribute("Algorithm", "http://www.w3.org/2001/04/xmlenc#sha256");
            reference.AppendChild(doc.CreateElement("ds", "DigestValue", DsNs)).InnerText = digest;
            var signedInfo = new System.Xml.XmlDocument { PreserveWhitespace = true };
            signedInfo.LoadXml(info.OuterXml);
            byte[] signature = _chiave.SignData(Canonical(signedInfo), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            sig.AppendChild(doc.CreateElement("ds", "SignatureValue", DsNs)).InnerText = Convert.ToBase64String(signature);
            return doc.OuterXml;
        }

        private static byte[] Canonical(System.Xml.XmlDocument doc)
        {
            var c14n = new System.Security.Cryptography.Xml.XmlDsigC14NTransform();
            c14n.LoadInput(doc);
            using (var ms = new MemoryStream())
            {
                ((Stream)c14n.GetOutput(typeof(Stream))).CopyTo(ms);
                return ms.ToArray();
            }
        }

        #endregion

        #region vidimazione-formulari (paper forms)

        private JObject Blocco(string codice) => _blocchi.FirstOrDefault(b => (string)b["codice_blocco"] == codice);

        private Reply Vidimazione(string method, string path, System.Collections.Specialized.NameValueCollection query)
        {
            string[] p = path.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0 && method == "GET")
            {
                string soggetto = query["identificativo"];
                return Ok(new JArray(_blocchi.Where(b => soggetto == null || (string)b["identificativo_soggetto"] == soggetto)));
            }
            if (p.Length == 3 && p[0] == "copia-cartacea" && p[1] == "conferma" && method == "GET")
                return Ok(new JObject
                {
                    ["codice_fiscale"] = p[2],
                    ["formulari"] = new JArray(_firCartacei.Values.Where(f => (string)f["codice_fiscale_soggetto"] == p[2] && !(bool)f["is_annullato"]).Select(f => f["numero_fir"]))
                });
            if (p.Length == 2 && p[0] == "verifica" && method == "GET")
            {
                if (!_firCartacei.TryGetValue(p[1], out JObject fir))
                    return BadRequest("formulario " + p[1] + " non trovato");
                return Ok(fir);
            }
            if (p.Length == 1 && method == "POST")
            {
                JObject blocco = Blocco(p[0]);
                if (blocco == null)
                    return NotFound("blocco " + p[0]);
                if ((bool)blocco["disattivo"])
                    return BadRequest("blocco " + p[0] + " disattivato");
                int progressivo = (int)blocco["numero_fir_vidimati"] + 1;
                blocco["numero_fir_vidimati"] = progressivo;
                blocco["data_ultimo_utilizzo"] = DateTime.UtcNow;
                string numero = NumeroFir(p[0], progressivo);
                var fir = new JObject
                {
                    ["numero_fir"] = numero,
                    ["codice_blocco"] = p[0],
                    ["progressivo"] = progressivo,
                    ["check_sum"] = CheckSum(numero),
                    ["data_richiesta"] = DateTime.UtcNow,
                    ["qr_code_bytes"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(numero)),
                    ["denominazione_soggetto"] = blocco["denominazione_soggetto"],
                    ["codice_fiscale_soggetto"] = blocco["identificativo_soggetto"],
                    ["num_iscr_sito"] = blocco["num_iscr_sito"],
                    ["cciaa_nome"] = blocco["cciaa_nome"],
                    ["is_annullato"] = false,
                    ["data_annullamento"] = null
                };
                _firCartacei[numero] = fir;
                var esito = (JObject)fir.DeepClone();
                return new Reply(202, Transazione(new JObject { ["esito"] = esito }));
            }
            if (p.Length >= 2 && int.TryParse(p[1], out int prog))
            {
                JObject fir = _firCartacei.Values.FirstOrDefault(f => (string)f["codice_blocco"] == p[0] && (int)f["progressivo"] == prog);
                if (fir == null)
                    return NotFound("formulario " + p[0] + "/" + prog);
                if (p.Length == 3 && p[2] == "pdf" && method == "GET")
                    return Ok(new JObject { ["nome_file"] = ((string)fir["numero_fir"]).Replace(' ', '_') + ".pdf", ["mime"] = "application/pdf", ["content"] = Convert.ToBase64String(Pdf("FIR " + fir["numero_fir"], "Vidimato il " + fir["data_richiesta"])) });
                if (p.Length == 3 && p[2] == "annulla" && method == "PUT")
                {
                    if ((bool)fir["is_annullato"])
                        return BadRequest("formulario già annullato");
                    fir["is_annullato"] = true;
                    fir["data_annullamento"] = DateTime.UtcNow;
                    return Ok(fir);
                }
            }
            return NotFound(method + " vidimazione-formulari" + path);
        }

        private static string NumeroFir(string blocco, int progressivo)
        {
            return blocco + " " + progressivo.ToString("D6") + " " + CheckSum(blocco + progressivo).Substring(0, 2);
        }

        private static string CheckSum(string s)
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                return new string(h.Take(4).Select(b => (char)('A' + b % 26)).ToArray());
            }
        }

        /// <summary>
        /// A PDF of the paper form's three pages (front, back, intermodal annex), the first
        /// carrying the lines of text.
        /// </summary>
        private static byte[] Pdf(params string[] lines)
        {
            var text = new StringBuilder("BT /F1 14 Tf 50 780 Td");
            foreach (string line in lines)
                text.Append(" (" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj 0 -20 Td");
            text.Append(" ET");
            string[] contents = { text.ToString(), "BT /F1 14 Tf 50 780 Td (Pagina 2) Tj ET", "BT /F1 14 Tf 50 780 Td (Allegato intermodale) Tj ET" };
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [" + string.Join(" ", contents.Select((c, i) => (4 + 2 * i) + " 0 R")) + "] /Count " + contents.Length + " >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            for (int i = 0; i < contents.Length; i++)
            {
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
                objects.Add("<< /Length " + contents[i].Length + " >>\nstream\n" + contents[i] + "\nendstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets)
                pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        #endregion

        #region formulari (digital forms)

        private Reply Formulari(string method, string path, System.Collections.Specialized.NameValueCollection query, string body)
        {
            string[] p = path.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0 && method == "GET")
            {
                string sito = query["num_iscr_sito"];
                return Ok(new JArray(_formulari.Values.Where(f => sito == null || (string)f["num_iscr_sito"] == sito).Select(f => new JObject
                {
                    ["numero_fir"] = f["numero_fir"],
                    ["num_iscr_sito"] = f["num_iscr_sito"],
                    ["identificativo_soggetto"] = f["dati_partenza"]?["produttore"]?["codice_fiscale"],
                    ["data_creazione"] = ((DateTime)f["data_creazione"]).ToString("o")
                })));
            }
            if (p.Length == 0 && method == "POST")
                return Emetti(query["codice_blocco"], ParseBody(body) as JObject);
            if (p.Length == 2 && p[0] == "caricamenti" && method == "PUT")
                return Ok(new JObject { ["num_iscr_sito"] = p[1], ["caricati"] = _formulari.Values.Count(f => (string)f["num_iscr_sito"] == p[1]) });
            if (p.Length == 3 && p[0] == "copia-cartacea" && p[1] == "conferma" && method == "GET")
                return Ok(new JArray(_formulari.Values.Where(f => f["copia_cartacea"] != null).Select(f => new JObject { ["numero_fir"] = f["numero_fir"], ["copia_cartacea"] = f["copia_cartacea"] })));
            if (p.Length == 0)
                return NotFound(method + " formulari");
            if (!_formulari.TryGetValue(p[0], out JObject fir))
                return NotFound("formulario " + p[0]);
            JToken sent = ParseBody(body);
            if (p.Length == 1)
            {
                if (method == "GET")
                    return Ok(fir);
                if (method == "PUT" && sent is JObject changed)
                {
                    JObject error = Controlla(changed);
                    if (error != null)
                        return new Reply(202, Transazione(error));
                    foreach (var prop in changed.Properties())
                        if (prop.Name != "numero_fir")
                            fir[prop.Name] = prop.Value;
                    fir["versione"] = (int)fir["versione"] + 1;
                    return new Reply(202, Transazione(new JObject { ["esito"] = new JObject { ["numero_fir"] = p[0], ["versione"] = fir["versione"] } }));
                }
            }
            if (p.Length == 2 && method == "POST")
            {
                switch (p[1])
                {
                    case "hash":
                        string token = Guid.NewGuid().ToString("N");
                        string digest;
                        using (var sha = SHA256.Create())
                            digest = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(fir.ToString(Formatting.None))));
                        _hashTokens[token] = p[0] + "|" + digest;
                        return new Reply(202, Transazione(new JObject { ["esito"] = new JObject { ["token"] = token, ["hash_algorithm"] = "SHA-256", ["digest_to_sign"] = digest } }));
                    case "acquisizione-firma":
                        string t = (string)sent?["token"];
                        if (t == null || !_hashTokens.TryGetValue(t, out string what) || !what.StartsWith(p[0] + "|"))
                            return new Reply(202, Transazione(Errore("TOKEN_NON_VALIDO", t ?? "")));
                        // The signature must be the signer certificate's PKCS#1 signature of the
                        // digest handed out with the token.
                        X509Certificate2 firmatario;
                        bool valida;
                        try
                        {
                            firmatario = new X509Certificate2(Convert.FromBase64String((string)sent["certificato"]));
                            using (RSA rsa = firmatario.GetRSAPublicKey())
                                valida = rsa.VerifyHash(Convert.FromBase64String(what.Substring(p[0].Length + 1)), Convert.FromBase64String((string)sent["firma"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        }
                        catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentNullException)
                        {
                            firmatario = null;
                            valida = false;
                        }
                        if (!valida)
                            return new Reply(202, Transazione(Errore("FIRMA_NON_VALIDA", p[0])));
                        _hashTokens.Remove(t);
                        fir["dati_partenza"]["dati_firma_produttore"] = new JObject
                        {
                            ["data_firma"] = DateTime.UtcNow,
                            ["denominazione_firmatario"] = fir["dati_partenza"]?["produttore"]?["denominazione"],
                            ["identificativo_firmatario"] = firmatario.GetNameInfo(X509NameType.SimpleName, false),
                            ["nome_certificato_ca"] = firmatario.Issuer
                        };
                        fir["stato_formulario"] = "FirmatoProduttore";
                        return new Reply(202, Transazione(new JObject { ["esito"] = new JObject { ["numero_fir"] = p[0], ["stato_formulario"] = fir["stato_formulario"] } }));
                    case "sosta-tecnica":
                        return Aggiungi(fir, "dati_soste_tecniche", sent);
                    case "trasbordo-parziale":
                        return Aggiungi(fir, "dati_trasbordi_parziali", sent);
                    case "trasbordo-totale":
                        if (fir["dati_trasbordo_totale"] != null && fir["dati_trasbordo_totale"].Type != JTokenType.Null)
                            return new Reply(202, Transazione(Errore("TRASBORDO_TOTALE_GIA_PRESENTE", p[0])));
                        fir["dati_trasbordo_totale"] = sent ?? new JObject();
                        return new Reply(202, Transazione(new JObject { ["esito"] = new JObject { ["numero_fir"] = p[0] } }));
                }
            }
            return NotFound(method + " formulari" + path);
        }

        private Reply Aggiungi(JObject fir, string list, JToken sent)
        {
            if (!(sent is JObject))
                return new Reply(202, Transazione(Errore("DATI_MANCANTI", list)));
            if (!(fir[list] is JArray arr))
                fir[list] = arr = new JArray();
            arr.Add(sent);
            return new Reply(202, Transazione(new JObject { ["esito"] = new JObject { ["numero_fir"] = fir["numero_fir"], ["numero"] = arr.Count } }));
        }

        /// <summary>
        /// The form's required data: producer, receiver and waste code; null when present, else
        /// the failed transaction's outcome.
        /// </summary>
        private static JObject Controlla(JObject fir)
        {
            JToken partenza = fir["dati_partenza"];
            if (partenza == null || partenza.Type != JTokenType.Object)
                return Errore("CAMPO_OBBLIGATORIO", "dati_partenza");
            if (string.IsNullOrWhiteSpace((string)partenza["produttore"]?["codice_fiscale"]))
                return Errore("CAMPO_OBBLIGATORIO", "dati_partenza.produttore.codice_fiscale");
            if (string.IsNullOrWhiteSpace((string)partenza["destinatario"]?["codice_fiscale"]))
                return Errore("CAMPO_OBBLIGATORIO", "dati_partenza.destinatario.codice_fiscale");
            if (string.IsNullOrWhiteSpace((string)partenza["rifiuto"]?["codice_eer"]))
                return Errore("CAMPO_OBBLIGATORIO", "dati_partenza.rifiuto.codice_eer");
            return null;
        }

        private Reply Emetti(string blocco, JObject fir)
        {
            if (string.IsNullOrWhiteSpace(blocco))
                return BadRequest("codice_blocco obbligatorio");
            JObject b = Blocco(blocco);
            if (b == null)
                return NotFound("blocco " + blocco);
            if (fir == null)
                return BadRequest("formulario vuoto");
            JObject error = Controlla(fir);
            if (error != null)
                return new Reply(202, Transazione(error));
            int progressivo = (int)b["numero_fir_vidimati"] + 1;
            b["numero_fir_vidimati"] = progressivo;
            string numero = NumeroFir(blocco, progressivo);
            fir["numero_fir"] = numero;
            fir["dati_partenza"]["numero_fir"] = numero;
            fir["stato_formulario"] = "InserimentoProduttore";
            fir["versione"] = 1;
            fir["data_creazione"] = DateTime.UtcNow;
            fir["dati_vidimazione"] = new JObject { ["codice_fiscale"] = b["identificativo_soggetto"], ["denominazione"] = b["denominazione_soggetto"] };
            _formulari[numero] = fir;
            return new Reply(202, Transazione(new JObject { ["esito"] = new JObject { ["numero_fir"] = numero } }));
        }

        #endregion

        #region dati-registri

        private Reply DatiRegistri(string method, string path, System.Collections.Specialized.NameValueCollection query, string body)
        {
            string[] p = path.Trim('/').Split('/');
            if (p.Length != 3 || p[0] != "operatore")
                return NotFound(method + " dati-registri" + path);
            string registro = p[1];
            if (!_registri.ContainsKey(registro))
                return NotFound("registro " + registro);
            if (!_movimenti.TryGetValue(registro, out List<JObject> held))
                _movimenti[registro] = held = new List<JObject>();
            if (p[2] == "movimenti" && method == "GET")
            {
                DateTime da = DateTime.TryParse(query["data_registrazione_da"], out DateTime d1) ? d1 : DateTime.MinValue;
                DateTime a = DateTime.TryParse(query["data_registrazione_a"], out DateTime d2) ? d2 : DateTime.MaxValue;
                return Ok(new JArray(held.Where(mv =>
                {
                    DateTime? when = (DateTime?)mv["riferimenti"]?["data_ora_registrazione"];
                    return when == null || (when >= da && when <= a);
                })));
            }
            if (p[2] == "movimenti" && method == "POST")
            {
                if (!(ParseBody(body) is JArray sent) || sent.Count == 0)
                    return BadRequest("nessun movimento");
                var numeri = new JArray();
                var stored = new List<JObject>();
                int anno = DateTime.Today.Year;
                int progressivo = held.Count(x => (int?)x["riferimenti"]?["numero_registrazione"]?["anno"] == anno);
                foreach (JObject mov in sent.OfType<JObject>())
                {
                    if (mov["riferimenti"] == null || mov["riferimenti"].Type != JTokenType.Object)
                        return new Reply(202, Transazione(Errore("CAMPO_OBBLIGATORIO", "riferimenti")));
                    if (mov["rifiuto"] is JObject rif && string.IsNullOrWhiteSpace((string)rif["codice_eer"]))
                        return new Reply(202, Transazione(Errore("CAMPO_OBBLIGATORIO", "rifiuto.codice_eer")));
                    var numero = new JObject { ["anno"] = anno, ["progressivo"] = ++progressivo, ["identificativo"] = registro + "-" + anno + "-" + progressivo.ToString("D6") };
                    var copy = (JObject)mov.DeepClone();
                    copy["riferimenti"]["numero_registrazione"] = numero;
                    if (copy["riferimenti"]["data_ora_registrazione"] == null || copy["riferimenti"]["data_ora_registrazione"].Type == JTokenType.Null)
                        copy["riferimenti"]["data_ora_registrazione"] = DateTime.UtcNow;
                    stored.Add(copy);
                    numeri.Add(numero);
                }
                held.AddRange(stored);
                return new Reply(202, Transazione(new JObject { ["esito"] = new JObject { ["numero_registrazioni"] = numeri } }));
            }
            if (p[2] == "valida" && method == "POST")
            {
                string xml = body;
                try
                {
                    JToken sent = ParseBody(body);
                    if (sent?["file_content"] != null)
                        xml = Encoding.UTF8.GetString(Convert.FromBase64String((string)sent["file_content"]));
                }
                catch (JsonException)
                {
                }
                var validazione = new JArray();
                int count = 0;
                try
                {
                    var doc = new System.Xml.XmlDocument();
                    doc.LoadXml(xml);
                    count = doc.DocumentElement.ChildNodes.Count;
                }
                catch (System.Xml.XmlException ex)
                {
                    validazione.Add(new JObject { ["tipo"] = "Errore", ["codice_messaggio"] = "XML_NON_VALIDO", ["parametri"] = new JArray(ex.Message) });
                }
                JObject reg = _registri[registro];
                var result = new JObject
                {
                    ["tipo"] = "ValidazioneXml",
                    ["errore"] = validazione.Count > 0,
                    ["validazione"] = validazione,
                    ["esito"] = new JObject
                    {
                        ["identificativo_registro"] = registro,
                        ["num_iscr_sito"] = reg["num_iscr_sito"],
                        ["numero_registrazioni_file"] = count,
                        ["numero_registrazioni_rentri"] = held.Count,
                        ["data_ultima_esportazione"] = DateTime.UtcNow
                    }
                };
                return new Reply(202, Transazione(result));
            }
            return NotFound(method + " dati-registri" + path);
        }

        #endregion

        #region ca-rentri

        /// <summary>
        /// Credentials named after an operator's codice_fiscale: the service answers with that
        /// operator's certificate ("certificato", base64 DER) when a test gave one.
        /// </summary>
        private Reply Credenziali(string id)
        {
            JObject op = id == null ? null : Operatore(id);
            if (op == null || op["certificato"] == null)
                return NotFound("credenziali " + id);
            var cert = new X509Certificate2(Convert.FromBase64String((string)op["certificato"]));
            return Ok(new JObject
            {
                ["description"] = "Credenziali di firma di " + op["denominazione"],
                ["signature_qualifier"] = "eu_eidas_qes",
                ["key"] = new JObject { ["status"] = "enabled", ["algo"] = new JArray("1.2.840.113549.1.1.11"), ["len"] = cert.GetRSAPublicKey().KeySize },
                ["cert"] = new JObject
                {
                    ["status"] = DateTime.Now < cert.NotAfter ? "valid" : "expired",
                    ["certificates"] = new JArray((string)op["certificato"]),
                    ["issuer_dn"] = cert.Issuer,
                    ["subject_dn"] = cert.Subject,
                    ["serial_number"] = cert.SerialNumber,
                    ["valid_from"] = cert.NotBefore.ToUniversalTime(),
                    ["valid_to"] = cert.NotAfter.ToUniversalTime()
                },
                ["auth"] = new JObject { ["mode"] = "explicit" },
                ["scal"] = "2",
                ["multisign"] = 1,
                ["lang"] = "it"
            });
        }

        #endregion
    }
}
