using System;
using System.Data.Odbc;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using FacileWebApiService.Models;
using Newtonsoft.Json.Linq;

namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// The logged-in user and the tokens: passwords hashed and encrypted, tokens of login (claim
    /// "usr") and of password change (claim "user") read back from the request, rights checked on
    /// admin.autorizza.
    /// </summary>
    public static partial class DbUtils
    {
        /// <summary>
        /// Key of the tokens this process signs (HS256): made at start, never stored, so tokens
        /// end with the process.
        /// </summary>
        private static readonly string TokenPwd = NewTokenPwd();

        /// <summary>
        /// User whose token was read last in this call flow (0: none).
        /// </summary>
        private static readonly AsyncLocal<int> CurrentUser = new AsyncLocal<int>();

        private static string NewTokenPwd()
        {
            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(key);
            return Convert.ToBase64String(key);
        }

        /// <summary>
        /// Unlock code of the Chilkat bundle: there is no licence key, so it is empty and the
        /// licence check refuses it.
        /// </summary>
        public static string GetChilkatUnlock()
        {
            return "";
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text, as lower-case hex.
        /// </summary>
        public static string ComputeSha256Hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// The password encrypted as stored in ute_pwdpbes (PBES, through Chilkat and its licence
        /// check).
        /// </summary>
        public static string Crypt(string text)
        {
            string output = "";
            UtentiDb.CryptUser(text, true, CryptMethod.PBES, ref output);
            return output;
        }

        /// <summary>
        /// Key that signs and checks the tokens.
        /// </summary>
        public static string GetTokenPwd()
        {
            return TokenPwd;
        }

        /// <summary>
        /// Claims of the bearer token of the request when its signature is ours and it is in its
        /// time (nbf..exp); null otherwise.
        /// </summary>
        private static JObject GetTokenClaims(HttpRequestMessage request)
        {
            var auth = request?.Headers?.Authorization;
            if (auth == null || !string.Equals(auth.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(auth.Parameter))
                return null;
            string[] parts = auth.Parameter.Trim().Split('.');
            if (parts.Length != 3)
                return null;
            try
            {
                JObject header = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
                if (!string.Equals((string)header["alg"], "HS256", StringComparison.Ordinal))
                    return null;
                byte[] sig;
                using (var mac = new HMACSHA256(Encoding.UTF8.GetBytes(GetTokenPwd())))
                    sig = mac.ComputeHash(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
                byte[] given = FromBase64Url(parts[2]);
                if (given.Length != sig.Length || !given.Zip(sig, (a, b) => a == b).All(x => x))
                    return null;
                JObject claims = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (claims["exp"] != null && now >= (long)claims["exp"])
                    return null;
                if (claims["nbf"] != null && now < (long)claims["nbf"])
                    return null;
                return claims;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] FromBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }

        private static int ClaimUser(JObject claims, string name)
        {
            return claims != null && int.TryParse((string)claims[name], out int user) ? user : 0;
        }

        /// <summary>
        /// Code of the user logged in with the request's token (claim "usr"); 0 without a valid
        /// token. The user is then the one GetUtente gives for the rest of the call.
        /// </summary>
        public static int GetTokenUser(HttpRequestMessage request)
        {
            int user = ClaimUser(GetTokenClaims(request), "usr");
            CurrentUser.Value = user;
            return user;
        }

        /// <summary>
        /// Code of the user of a password-change token (claim "user"); 0 when the token is missing,
        /// not ours or expired.
        /// </summary>
        public static int GetTokenPwdUser(HttpRequestMessage request)
        {
            return ClaimUser(GetTokenClaims(request), "user");
        }

        /// <summary>
        /// The logged-in user of this call (see GetTokenUser), or null when none is known.
        /// </summary>
        public static UtentiDb GetUtente()
        {
            int user = CurrentUser.Value;
            if (user == 0)
                return null;
            UtentiDb ute = new UtentiDb();
            OdbcCommand cmd = null;
            return UtentiDb.Search(ref cmd, user, ref ute) ? ute : null;
        }

        /// <summary>
        /// Operator (table 21) of the logged-in user, or null when there is none.
        /// </summary>
        public static TabelleDb GetOperatore()
        {
            UtentiDb ute = GetUtente();
            if (ute == null || ute.ute_ope == 0)
                return null;
            using (var conn = new OdbcConnection(GetConnectionString()))
            {
                conn.Open();
                var cmd = new OdbcCommand { Connection = conn };
                TabelleDb tab = new TabelleDb();
                return TabelleDb.Search(ref cmd, (short)TabTipo.TAB_OPE, ute.ute_ope, ref tab, false) ? tab : null;
            }
        }

        /// <summary>
        /// Lets the request through when its user may do the operation on the endpoint: user 1
        /// and web administrators always, the others through the rights of their groups in
        /// admin.autorizza. Otherwise throws "Operazione non consentita".
        /// </summary>
        public static void CheckAuthorization(ref OdbcCommand cmd, HttpRequestMessage request, short tipoEnd, Endpoints endpoint, EndpointsOperations operation)
        {
            int user = GetTokenUser(request);
            if (user == 0)
                throw new RsaException(RsaException.MethodNotAllowedMsg);
            UtentiDb ute = new UtentiDb();
            if (!UtentiDb.Search(ref cmd, user, ref ute))
                throw new RsaException(RsaException.MethodNotAllowedMsg);
            if (user == 1 || ute.ute_web_admin)
                return;
            string column;
            switch (operation)
            {
                case EndpointsOperations.ADD: column = "aut_insert"; break;
                case EndpointsOperations.UPDATE: column = "aut_update"; break;
                case EndpointsOperations.DELETE: column = "aut_delete"; break;
                case EndpointsOperations.SPECIAL1: column = "aut_special1"; break;
                case EndpointsOperations.SPECIAL2: column = "aut_special2"; break;
                case EndpointsOperations.SPECIAL3: column = "aut_special3"; break;
                default: column = "aut_view"; break;
            }
            cmd.CommandText = QueryAdapt("SELECT COUNT(*) FROM admin.autorizza WHERE aut_cod_usg IN (SELECT utg_cod_usg FROM admin.utentigr WHERE utg_cod_ute = ?) AND aut_tipo_end = ? AND aut_cod_end = ? AND " + column + " = ?");
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@ute", OdbcType.Int).Value = user;
            cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipoEnd;
            cmd.Parameters.Add("@end", OdbcType.Int).Value = (int)endpoint;
            cmd.Parameters.Add("@yes", OdbcType.Bit).Value = true;
            if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                throw new RsaException(RsaException.MethodNotAllowedMsg);
        }
    }
}
