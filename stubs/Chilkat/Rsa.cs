// Stand-in for Chilkat (chilkat-x64 / ChilkatDnCore): Chilkat.PrivateKey (an RSA key read from
// PKCS #8 DER) and Chilkat.Rsa (signing), with .NET's RSA.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Chilkat
{
    /// <summary>
    /// Reads an unencrypted PKCS #8 RSA key into .NET RSAParameters, which Rsa then imports to sign
    /// text with PKCS #1 v1.5.
    /// </summary>
    public class PrivateKey
    {
        internal RSAParameters? Parameters;

        public string LastErrorText { get; private set; } = "";

        /// <summary>
        /// PrivateKeyInfo ::= SEQUENCE { version, AlgorithmIdentifier, OCTET STRING RSAPrivateKey }
        /// </summary>
        public bool LoadPkcs8(byte[] data)
        {
            try
            {
                var r = new Der(data);
                var info = new Der(r.Read(0x30));
                info.Read(0x02);
                var alg = new Der(info.Read(0x30));
                byte[] oid = alg.Read(0x06);
                // Any algorithm other than rsaEncryption is refused here, where Chilkat's
                // PrivateKey also loads DSA, EC and Ed25519 keys.
                if (Convert.ToBase64String(oid) != Convert.ToBase64String(new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }))
                    throw new CryptographicException("Only RSA keys are supported by the stand-in.");
                var key = new Der(new Der(info.Read(0x04)).Read(0x30));
                key.Read(0x02);
                byte[] n = key.Int(), e = key.Int(), d = key.Int(), p = key.Int(), q = key.Int(), dp = key.Int(), dq = key.Int(), qi = key.Int();
                int len = n.Length, half = (len + 1) / 2;
                Parameters = new RSAParameters
                {
                    Modulus = n,
                    Exponent = e,
                    D = Der.Pad(d, len),
                    P = Der.Pad(p, half),
                    Q = Der.Pad(q, half),
                    DP = Der.Pad(dp, half),
                    DQ = Der.Pad(dq, half),
                    InverseQ = Der.Pad(qi, half),
                };
                LastErrorText = "";
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = "LoadPkcs8: " + ex.Message;
                return false;
            }
        }
    }

    internal class Der
    {
        private readonly byte[] _data;
        private int _pos;

        internal Der(byte[] data) { _data = data; }

        internal byte[] Read(byte tag)
        {
            if (_data[_pos++] != tag)
                throw new CryptographicException("Unexpected DER tag.");
            int len = _data[_pos++];
            if ((len & 0x80) != 0)
            {
                int n = len & 0x7F;
                len = 0;
                for (int i = 0; i < n; i++)
                    len = (len << 8) | _data[_pos++];
            }
            var v = new byte[len];
            Array.Copy(_data, _pos, v, 0, len);
            _pos += len;
            return v;
        }

        /// <summary>An unsigned big-endian INTEGER without its leading zero bytes.</summary>
        internal byte[] Int()
        {
            byte[] v = Read(0x02);
            int skip = 0;
            while (skip < v.Length - 1 && v[skip] == 0)
                skip++;
            var r = new byte[v.Length - skip];
            Array.Copy(v, skip, r, 0, r.Length);
            return r;
        }

        internal static byte[] Pad(byte[] v, int len)
        {
            if (v.Length >= len)
                return v;
            var r = new byte[len];
            Array.Copy(v, 0, r, len - v.Length, v.Length);
            return r;
        }
    }

    public class Rsa
    {
        private RSAParameters? _key;

        public string EncodingMode { get; set; } = "base64";
        public string LastErrorText { get; private set; } = "";

        public bool ImportPrivateKeyObj(PrivateKey privKey)
        {
            _key = privKey?.Parameters;
            LastErrorText = _key == null ? "ImportPrivateKeyObj: no key loaded." : "";
            return _key != null;
        }

        /// <summary>PKCS #1 v1.5 signature of the UTF-8 text, encoded by EncodingMode.</summary>
        public string SignStringENC(string strToBeHashed, string hashAlg)
        {
            try
            {
                if (_key == null)
                    throw new CryptographicException("No private key imported.");
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(_key.Value);
                    HashAlgorithmName name;
                    // md5 and any other unlisted name sign with SHA-256 here, whereas Chilkat
                    // signs with MD5 when given md5.
                    switch ((hashAlg ?? "").ToLowerInvariant().Replace("-", ""))
                    {
                        case "sha1": name = HashAlgorithmName.SHA1; break;
                        case "sha384": name = HashAlgorithmName.SHA384; break;
                        case "sha512": name = HashAlgorithmName.SHA512; break;
                        default: name = HashAlgorithmName.SHA256; break;
                    }
                    // The text is always hashed as UTF-8 here; Chilkat first converts it to bytes
                    // by its Charset property.
                    byte[] sig = rsa.SignData(Encoding.UTF8.GetBytes(strToBeHashed ?? ""), name, RSASignaturePadding.Pkcs1);
                    LastErrorText = "";
                    return Crypt2.Encode(sig, EncodingMode);
                }
            }
            catch (Exception ex)
            {
                LastErrorText = "SignStringENC: " + ex.Message;
                return null;
            }
        }
    }
}
