/*
 * Plugs ECDSA with SHA-256 into the .NET SignatureDescription scheme. The description names ECDsa
 * as the key algorithm, hands out SHA256 digests and builds the formatter, and the formatter signs
 * an already computed hash with ECDsa.SignHash.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
namespace FacileWebApiService.ViewModel.Rentri
{
    public class EcDsa256SignatureDescription : SignatureDescription
    {
        public EcDsa256SignatureDescription()
        {
            KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName;
        }
        public override HashAlgorithm CreateDigest()
        {
            return SHA256.Create();
        }
        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            return new EcdsaSignatureFormatter(key as ECDsa);
        }
    }
    public class EcdsaSignatureFormatter : AsymmetricSignatureFormatter
    {
        private ECDsa _key;
        public EcdsaSignatureFormatter(ECDsa key)
        {
            this._key = key;
        }
        public override void SetKey(AsymmetricAlgorithm key)
        {
            _key = key as ECDsa;
        }
        /// <summary>
        /// Empty: the formatter signs whatever hash it is given, and the paired description
        /// supplies SHA-256.
        /// </summary>
        public override void SetHashAlgorithm(string strName)
        {
        }
        public override byte[] CreateSignature(byte[] rgbHash)
        {
            // Throws a null reference if the key passed in was not an ECDsa, because the as-cast
            // then yields null.
            return _key.SignHash(rgbHash);
        }
    }
}
