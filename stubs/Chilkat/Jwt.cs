// Stand-in for Chilkat (chilkat-x64 / ChilkatDnCore): Chilkat.Jwt, making HMAC-signed tokens
// (HS256/HS384/HS512, from the header's "alg") with .NET.
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Chilkat
{
    public class Jwt
    {
        public bool AutoCompact { get; set; }
        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; } = "";

        /// <summary>Unix time (seconds) of now plus numSecOffset.</summary>
        public int GenNumericDate(int numSecOffset)
        {
            return (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + numSecOffset);
        }

        internal static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// header.payload.signature, each part base64url; with AutoCompact the JSON of header and
        /// payload is written without whitespace first.
        /// </summary>
        public string CreateJwt(string header, string payload, string password)
        {
            try
            {
                string alg = (string)JObject.Parse(header)["alg"] ?? "HS256";
                if (AutoCompact)
                {
                    header = JsonText.Emit(JsonText.Parse(header), true, false);
                    payload = JsonText.Emit(JsonText.Parse(payload), true, false);
                }
                string signingInput = Base64Url(Encoding.UTF8.GetBytes(header)) + "." + Base64Url(Encoding.UTF8.GetBytes(payload));
                HMAC mac;
                switch (alg.ToUpperInvariant())
                {
                    case "HS256": mac = new HMACSHA256(Encoding.UTF8.GetBytes(password ?? "")); break;
                    case "HS384": mac = new HMACSHA384(Encoding.UTF8.GetBytes(password ?? "")); break;
                    case "HS512": mac = new HMACSHA512(Encoding.UTF8.GetBytes(password ?? "")); break;
                    default: throw new CryptographicException("alg not supported by the stand-in: " + alg);
                }
                using (mac)
                {
                    LastMethodSuccess = true;
                    LastErrorText = "";
                    return signingInput + "." + Base64Url(mac.ComputeHash(Encoding.UTF8.GetBytes(signingInput)));
                }
            }
            catch (Exception ex)
            {
                LastMethodSuccess = false;
                LastErrorText = ex.Message;
                return null;
            }
        }
    }
}
