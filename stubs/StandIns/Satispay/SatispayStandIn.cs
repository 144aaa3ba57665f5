// Stand-in for the Satispay g_business API (cfg/satispay.json SatispayUrl, reached over HTTPS):
// it checks the Digest and the RSA-SHA256 signature of every request against the key of the
// settings, creates payments, reads and lists them and applies actions. A payment stays PENDING
// (unpaid) until a test pays it through MarkPaid or POST /_standin/paid/{id}.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using StandIns.Http;

namespace StandIns.Satispay
{
    /// <summary>
    /// Verifies each API request in three steps: it recomputes the SHA-256 Digest of the body,
    /// matches the Authorization header against one exact Signature format and keyId, and checks
    /// the RSA signature over the request target, host, date and digest. The signature check uses
    /// the public half that PublicKeyFromPkcs8 reads from the settings' private key. Payments are
    /// held per instance under a new GUID and change status only from PENDING, except that
    /// CANCEL_OR_REFUND moves ACCEPTED to REFUNDED. MarkPaid and the unsigned /_standin/paid route
    /// both use SetStatus. The signed target is rebuilt from the decoded query in dictionary order.
    /// </summary>
    public class SatispayStandIn : HttpStandIn
    {
        private readonly string _keyId;
        private readonly RSAParameters _publicKey;
        private readonly string _host;
        private readonly Dictionary<string, JObject> _payments = new Dictionary<string, JObject>();
        private int _next = 1;

        /// <param name="privateKeyPkcs8">The PKCS#8 key of the settings (Base64 DER); its public half checks the signatures.</param>
        public SatispayStandIn(int port, X509Certificate2 certificate, string keyId, string privateKeyPkcs8)
            : base("satispay", port, certificate)
        {
            _keyId = keyId;
            _publicKey = PublicKeyFromPkcs8(Convert.FromBase64String(privateKeyPkcs8));
            _host = "127.0.0.1:" + port;
        }

        public bool MarkPaid(string paymentId)
        {
            lock (this)
                return SetStatus(paymentId, "ACCEPTED");
        }

        private bool SetStatus(string id, string status)
        {
            if (!_payments.TryGetValue(id, out var p) || (string)p["status"] != "PENDING")
                return false;
            p["status"] = status;
            if (status == "ACCEPTED")
                p["sender"] = new JObject { ["id"] = "consumer-standin", ["type"] = "CONSUMER", ["name"] = "Stand-in C." };
            return true;
        }

        private static StandInResponse Error(int status, int code, string wlt, string message) =>
            StandInResponse.Json(status, new JObject { ["code"] = code, ["wlt"] = wlt, ["message"] = message });

        protected override StandInResponse Handle(StandInRequest request)
        {
            var seg = request.Segments();
            if (seg.Length == 3 && seg[0] == "_standin" && seg[1] == "paid" && request.Method == "POST")
                return SetStatus(seg[2], "ACCEPTED") ? StandInResponse.Json(200, new { paid = seg[2] }) : Error(404, 1604, "APIresource_not_found", "Requested Payment not found");

            var authError = CheckSignature(request);
            if (authError != null)
                return authError;

            if (seg.Length < 3 || seg[0] != "g_business" || seg[1] != "v1" || seg[2] != "payments")
                return Error(404, 1604, "APIresource_not_found", "Requested resource not found");

            if (seg.Length == 3 && request.Method == "POST")
            {
                var body = request.Json() as JObject;
                string flow = (string)body?["flow"];
                if (flow != "MATCH_CODE" && flow != "HOTP_AUTH" && flow != "REFUND" && flow != "MATCH_USER" && flow != "PRE_AUTHORIZED")
                    return Error(400, 1601, "INVALID_PARAMETER", "flow is not valid");
                long amount = MinorUnits(body["amount_unit"]);
                if (amount <= 0)
                    return Error(400, 1601, "INVALID_PARAMETER", "amount_unit must be greater than 0");
                if (flow == "HOTP_AUTH" && string.IsNullOrEmpty((string)body["token"]))
                    return Error(400, 1601, "INVALID_PARAMETER", "token is required for HOTP_AUTH");
                string id = Guid.NewGuid().ToString();
                DateTime now = DateTime.UtcNow;
                // Here expired stays false and status stays PENDING after expire_date passes,
                // because nothing lapses a payment; the real service expires unpaid payments.
                var payment = new JObject
                {
                    ["id"] = id,
                    ["code_identifier"] = "S6Y-PAY--" + (_next++).ToString("D6"),
                    ["type"] = flow == "REFUND" ? "REFUND_TO_BUSINESS" : "TO_BUSINESS",
                    ["amount_unit"] = amount,
                    ["currency"] = (string)body["currency"] ?? "EUR",
                    ["status"] = "PENDING",
                    ["expired"] = false,
                    ["metadata"] = new JObject(),
                    ["sender"] = new JObject { ["type"] = "CONSUMER" },
                    ["receiver"] = new JObject { ["id"] = _keyId, ["type"] = "SHOP" },
                    ["insert_date"] = now.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                    ["expire_date"] = now.AddMinutes(15).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
                    ["flow"] = flow,
                    ["redirect_url"] = $"https://{_host}/pay/{id}",
                };
                _payments[id] = payment;
                return StandInResponse.Json(200, payment);
            }

            if (seg.Length == 3 && request.Method == "GET")
            {
                request.Query.TryGetValue("status", out var status);
                var list = _payments.Values.Where(p => status == null || (string)p["status"] == status).Select(p => p.DeepClone());
                // has_more is always false and every matching payment comes back in one page,
                // whereas the real list is paged.
                return StandInResponse.Json(200, new JObject { ["has_more"] = false, ["data"] = new JArray(list) });
            }

            if (seg.Length == 4)
            {
                if (!_payments.TryGetValue(seg[3], out var payment))
                    return Error(404, 1604, "APIresource_not_found", "Requested Payment not found");
                if (request.Method == "GET")
                    return StandInResponse.Json(200, payment);
                if (request.Method == "PUT")
                {
                    string action = (string)(request.Json() as JObject)?["action"];
                    string status = (string)payment["status"];
                    string target;
                    switch (action)
                    {
                        case "ACCEPT": target = "ACCEPTED"; break;
                        case "CANCEL": target = "CANCELED"; break;
                        case "CANCEL_OR_REFUND": target = status == "ACCEPTED" ? "REFUNDED" : "CANCELED"; break;
                        default: return Error(400, 1616, "INVALID_ACTION", (action ?? "null") + " is not a valid Action");
                    }
                    bool allowed = status == "PENDING" || (action == "CANCEL_OR_REFUND" && status == "ACCEPTED");
                    if (!allowed)
                        return Error(400, 1616, "INVALID_ACTION", $"{action?.ToLowerInvariant()}: {status.ToLowerInvariant()} -> {target.ToLowerInvariant()} is a valid Action, but transition from {status.ToLowerInvariant()} via {action?.ToLowerInvariant()} is not allowed");
                    payment["status"] = target;
                    return StandInResponse.Json(200, payment);
                }
            }
            return Error(405, 1600, "METHOD_NOT_ALLOWED", request.Method + " " + request.Path);
        }

        /// <summary>Null when Digest, Date and the signature of the request are right.</summary>
        private StandInResponse CheckSignature(StandInRequest request)
        {
            string digest = request.Header("Digest");
            string date = request.Header("Date");
            string auth = request.Header("Authorization");
            if (digest == null || date == null || auth == null)
                return Error(401, 1901, "INIT_AUTHENTICATION_FAILURE", "Digest, Date and Authorization headers are required");
            string expected = "SHA-256=" + Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(request.Body ?? "")));
            if (digest != expected)
                return Error(401, 1901, "INIT_AUTHENTICATION_FAILURE", "Digest does not match the body");
            var m = Regex.Match(auth, "^Signature keyId=\"([^\"]*)\", algorithm=\"rsa-sha256\", headers=\"\\(request-target\\) host date digest\", signature=\"([^\"]*)\"$");
            if (!m.Success || m.Groups[1].Value != _keyId)
                return Error(401, 1901, "INIT_AUTHENTICATION_FAILURE", "unable to init authentication: check the keyId");
            string target = request.Path + (request.Query.Count > 0 ? "?" + string.Join("&", request.Query.Select(kv => kv.Key + "=" + kv.Value)) : "");
            string signed = $"(request-target): {request.Method.ToLowerInvariant()} {target}\nhost: {_host}\ndate: {date}\ndigest: {digest}";
            byte[] signature;
            try { signature = Convert.FromBase64String(m.Groups[2].Value); }
            catch (FormatException) { signature = new byte[0]; }
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(_publicKey);
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(signed), CryptoConfig.MapNameToOID("SHA256"), signature))
                    return Error(401, 1901, "INIT_AUTHENTICATION_FAILURE", "signature does not match");
            }
            return null;
        }

        /// <summary>Modulus and exponent read from a PKCS#8 RSA private key (DER).</summary>
        public static RSAParameters PublicKeyFromPkcs8(byte[] der)
        {
            int pos = 0;
            Enter(der, ref pos, 0x30);          // PrivateKeyInfo
            Skip(der, ref pos);                 // version
            Skip(der, ref pos);                 // algorithm
            Enter(der, ref pos, 0x04);          // privateKey OCTET STRING
            Enter(der, ref pos, 0x30);          // RSAPrivateKey
            Skip(der, ref pos);                 // version
            byte[] n = Integer(der, ref pos);
            byte[] e = Integer(der, ref pos);
            return new RSAParameters { Modulus = n, Exponent = e };
        }

        private static int Length(byte[] der, ref int pos)
        {
            int len = der[pos++];
            if (len < 0x80) return len;
            int bytes = len & 0x7f;
            len = 0;
            while (bytes-- > 0) len = (len << 8) | der[pos++];
            return len;
        }

        private static void Enter(byte[] der, ref int pos, byte tag)
        {
            if (der[pos++] != tag) throw new FormatException("not a PKCS#8 RSA key");
            Length(der, ref pos);
        }

        private static void Skip(byte[] der, ref int pos)
        {
            pos++;
            int len = Length(der, ref pos);
            pos += len;
        }

        private static byte[] Integer(byte[] der, ref int pos)
        {
            if (der[pos++] != 0x02) throw new FormatException("not a PKCS#8 RSA key");
            int len = Length(der, ref pos);
            var value = der.Skip(pos).Take(len).SkipWhile(b => b == 0).ToArray();
            pos += len;
            return value;
        }
    }
}
