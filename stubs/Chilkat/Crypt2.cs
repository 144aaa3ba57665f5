// Stand-in for Chilkat (chilkat-x64 / ChilkatDnCore): Chilkat.Crypt2, the members this project
// calls, with .NET cryptography: hashing (HashStringENC) and password-based encryption
// (CryptAlgorithm "pbes1": PKCS #5 v1.5, key and IV from PBKDF1 with HashAlgorithm, cipher
// PbesAlgorithm "rc2" or "des" in CBC; "pbes2": PBKDF2 with HashAlgorithm, AES in CBC, IV from
// the derived bytes). Strings are UTF-8; EncodingMode "hex" or "base64".
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Chilkat
{
    public class Crypt2
    {
        private byte[] _salt = new byte[0];

        public string CryptAlgorithm { get; set; } = "aes";
        public string EncodingMode { get; set; } = "base64";
        public string HashAlgorithm { get; set; } = "sha1";
        public string PbesAlgorithm { get; set; } = "rc2";
        public string PbesPassword { get; set; } = "";
        public int KeyLength { get; set; } = 128;
        public int IterationCount { get; set; } = 1024;
        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; } = "";

        internal static byte[] Decode(string text, string encoding)
        {
            switch ((encoding ?? "").ToLowerInvariant())
            {
                case "hex":
                case "base16":
                    if (text.Length % 2 != 0) throw new FormatException("Odd number of hex digits.");
                    return Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();
                case "base64":
                    return Convert.FromBase64String(text);
                default:
                    return Encoding.UTF8.GetBytes(text);
            }
        }

        internal static string Encode(byte[] data, string encoding)
        {
            switch ((encoding ?? "").ToLowerInvariant())
            {
                case "hex":
                case "base16":
                    return string.Concat(data.Select(b => b.ToString("X2")));
                case "base64":
                    return Convert.ToBase64String(data);
                default:
                    return Encoding.UTF8.GetString(data);
            }
        }

        private HashAlgorithm NewHash()
        {
            switch ((HashAlgorithm ?? "").ToLowerInvariant().Replace("-", ""))
            {
                case "md5": return MD5.Create();
                case "sha256": return SHA256.Create();
                case "sha384": return SHA384.Create();
                case "sha512": return SHA512.Create();
                default: return SHA1.Create();
            }
        }

        private HashAlgorithmName HashName()
        {
            switch ((HashAlgorithm ?? "").ToLowerInvariant().Replace("-", ""))
            {
                case "md5": return HashAlgorithmName.MD5;
                case "sha256": return HashAlgorithmName.SHA256;
                case "sha384": return HashAlgorithmName.SHA384;
                case "sha512": return HashAlgorithmName.SHA512;
                default: return HashAlgorithmName.SHA1;
            }
        }

        public void SetEncodedSalt(string saltStr, string encoding)
        {
            _salt = Decode(saltStr, encoding);
        }

        public string HashStringENC(string str)
        {
            using (var h = NewHash())
            {
                LastMethodSuccess = true;
                return Encode(h.ComputeHash(Encoding.UTF8.GetBytes(str ?? "")), EncodingMode);
            }
        }

        private SymmetricAlgorithm NewCipher(out byte[] key, out byte[] iv)
        {
            string alg = (CryptAlgorithm ?? "").ToLowerInvariant();
            string cipher = (PbesAlgorithm ?? "").ToLowerInvariant();
            SymmetricAlgorithm sa;
            if (alg == "pbes1")
            {
                // PBKDF1: T = H(P || S), then T = H(T) IterationCount - 1 times; key and IV are the
                // first 8 and the next 8 bytes.
                byte[] t = Encoding.UTF8.GetBytes(PbesPassword ?? "").Concat(_salt).ToArray();
                using (var h = NewHash())
                {
                    t = h.ComputeHash(t);
                    for (int i = 1; i < Math.Max(1, IterationCount); i++)
                        t = h.ComputeHash(t);
                }
                if (t.Length < 16)
                    throw new CryptographicException("The hash is too short for PBES1.");
                key = t.Take(8).ToArray();
                iv = t.Skip(8).Take(8).ToArray();
                if (cipher == "des")
                    sa = DES.Create();
                else
                {
                    var rc2 = RC2.Create();
                    rc2.KeySize = 64;
                    sa = rc2;
                }
            }
            else if (alg == "pbes2")
            {
                int keyBytes = Math.Max(16, KeyLength / 8);
                byte[] dk;
                using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(PbesPassword ?? ""), _salt.Length >= 8 ? _salt : _salt.Concat(new byte[8 - _salt.Length]).ToArray(), Math.Max(1, IterationCount), HashName()))
                    dk = kdf.GetBytes(keyBytes + 16);
                key = dk.Take(keyBytes).ToArray();
                iv = dk.Skip(keyBytes).Take(16).ToArray();
                sa = Aes.Create();
                sa.KeySize = keyBytes * 8;
            }
            else
                throw new CryptographicException("CryptAlgorithm not supported by the stand-in: " + CryptAlgorithm);
            sa.Mode = CipherMode.CBC;
            sa.Padding = PaddingMode.PKCS7;
            return sa;
        }

        private byte[] Transform(byte[] data, bool encrypt)
        {
            using (var sa = NewCipher(out byte[] key, out byte[] iv))
            using (var tr = encrypt ? sa.CreateEncryptor(key, iv) : sa.CreateDecryptor(key, iv))
            using (var ms = new MemoryStream())
            {
                using (var cs = new CryptoStream(ms, tr, CryptoStreamMode.Write))
                    cs.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }

        /// <summary>Encrypts the UTF-8 text and returns it encoded by EncodingMode.</summary>
        public string EncryptStringENC(string str)
        {
            try
            {
                string r = Encode(Transform(Encoding.UTF8.GetBytes(str ?? ""), true), EncodingMode);
                LastMethodSuccess = true;
                LastErrorText = "";
                return r;
            }
            catch (Exception ex)
            {
                LastMethodSuccess = false;
                LastErrorText = ex.Message;
                return null;
            }
        }

        /// <summary>Decodes by EncodingMode, decrypts and returns the UTF-8 text.</summary>
        public string DecryptStringENC(string str)
        {
            try
            {
                string r = Encoding.UTF8.GetString(Transform(Decode(str ?? "", EncodingMode), false));
                LastMethodSuccess = true;
                LastErrorText = "";
                return r;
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
