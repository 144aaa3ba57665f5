/*
 * Exposes a POST endpoint that runs a four-call remote signing exchange for the form given by
 * numero_fir, then rewrites the posted record in the database. The first POST sends the signing
 * certificate and returns a transaction id. The result call for that id returns a token and a
 * base64 digest. The digest is signed locally and posted back with the token and certificate, and
 * a second result call reports the outcome. Each call builds its own nonce, JWTs and client, and
 * the catch blocks turn failures into HTTP error responses.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models.Rentri.Fir;
using FacileWebApiService.ViewModel.Rentri;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using JsonObject = Chilkat.JsonObject;

namespace FacileWebApiService.Controller.Rentri.Fir
{
    public partial class FirDigitaleController : RsaApiController
    {
        /// <summary>
        /// Only value.Data[0] is used. The other records only take part in the count check, and the
        /// response carries that one record back.
        /// </summary>
        [System.Web.Http.HttpPost]
        [Route("api/fir/fir-digitale/firma/{numero_fir}")]
        public async Task<FacileJson<FirDigitaleDb>> Firma(string numero_fir, [FromBody] FacileJson<FirDigitaleDb> value)
        {
            // These two hold the remote status and reason phrase so they can be passed to the
            // error response when a call fails.
            HttpStatusCode TCodice;
            string TMessaggio;
            // These three checks sit outside the try block, so their 400 responses skip the catch
            // handlers and are not logged there.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) { throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value"); }
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                // If Data is empty and RecordsTotal is 0, the count check passes and this index
                // throws ArgumentOutOfRangeException. The generic catch turns it into a 500.
                FirDigitaleDb frd = value.Data[0];
                FacileJson<FirDigitaleDb> rnc = new FacileJson<FirDigitaleDb>();

                // cert authenticates: it signs every JWT and goes into their x5c header. certFirma
                // is only exported into request bodies and signs the digest. EphemeralKeySet keeps
                // the private keys in memory rather than persisting them, and both files are
                // opened with the same configured password.
                var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
                var certFirma = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertFirmaPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
                // The JWT algorithm follows the key type of cert, not certFirma: an RSA key gives
                // RS256 and an EC key gives ES256. Any other key throws here, and the generic
                // catch maps that to a 500.
                var algo = cert.PublicKey.Oid.FriendlyName switch
                {
                    "RSA" => "RS256",
                    "ECC" => "ES256",
                    _ => throw new InvalidOperationException("Unsupported key algorithm")
                };
                // numero_fir is put into the path exactly as received from the route.
                var api = DbUtils.GetStartupOptions().RentriUrl + $"/formulari/v1.0/{numero_fir}/hash";
                var myuid = Guid.NewGuid();
                var jti = myuid.ToString();

                // The certificate is exported as DER without its private key and base64-encoded.
                // The same string is sent again in the final signature body.
                var base64_cert = Convert.ToBase64String(certFirma.Export(X509ContentType.Cert));
                // This serializes to a one-property JSON object, for example
                // {"certificato":"MIIC..."}.
                var bodyObj = new Dictionary<string, object> { { "certificato", base64_cert }};
                string body = JsonSerializer.Serialize(bodyObj);
                var content = new StringContent(body, Encoding.UTF8, "application/json");
                var token_handler = new JsonWebTokenHandler();
                // The descriptor carries iss, aud and a random jti, and puts the base64 DER of
                // cert in the x5c header. The ternary only picks between the RSA and EC key
                // wrappers, because the switch above has already rejected every other key type.
                var token_descriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } }},
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> { {"jti", jti } },
                    SigningCredentials = algo == "RS256" ? 
                      new SigningCredentials(key: new RsaSecurityKey(cert.GetRSAPrivateKey()), algorithm: algo) :
                      new SigningCredentials(key: new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algorithm: algo)
                };
                // The bearer token is created before signed_headers is added to the same Claims
                // dictionary, so it holds only jti. Creating it later would also embed the digest
                // claim.
                var id_auth = token_handler.CreateToken(token_descriptor);

                var hasher = SHA256.Create();
                var hash = await content.ReadAsByteArrayAsync();
                // The digest is computed over the exact UTF-8 bytes that StringContent will send
                // and is formatted as "SHA-256=" followed by the base64 hash. Any change to the
                // body after this line would make the Digest header and the signed claim stale.
                var hashB64 = "SHA-256=" + Convert.ToBase64String(hasher.ComputeHash(hash));

                // The content-type value is the header StringContent set, i.e. application/json
                // with charset utf-8.
                var signedHeaders = new Dictionary<string, string> {
                    { "digest", hashB64},
                    { "content-type", content.Headers.ContentType?.ToString() }
                };
                token_descriptor.Claims.Add("signed_headers", signedHeaders);

                // This second token reuses the descriptor, so it shares the jti of the bearer
                // token and adds the signed_headers claim binding the digest and content type.
                var agid = token_handler.CreateToken(token_descriptor);

                // Both tokens and the digest travel as default headers of a client created just
                // for this call.
                var client = new HttpClient()
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", "Bearer " + id_auth },
                        { "Digest", hashB64 },
                        { "Agid-JWT-Signature", agid.ToString() },
                        { "Accept", "application/json, application/problem+json" }
                    }
                };
                var res = await client.PostAsync(api, content);
                string r1 = await res.Content.ReadAsStringAsync();
                // On failure the raw response body overwrites the log file before the error is
                // raised with the remote status code and reason phrase. Every failing step writes
                // to the same file.
                if (!res.IsSuccessStatusCode)
                {
                    TCodice = res.StatusCode;
                    TMessaggio = res.ReasonPhrase;
                    File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\EsitoFirmaFirDigitale.json", r1);
                    throw CreateHttpResponseException(TCodice, TMessaggio);
                }
                // Chilkat's Load returns false on unparsable text. That case is reported as an
                // RsaException, which the first catch maps to a 500.
                JsonObject objJson1 = new JsonObject();
                if (!objJson1.Load(r1))
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                // The result endpoint is addressed by the transaction id from this response, not
                // by numero_fir.
                var TransazioneId = objJson1.StringOf("transazione_id");
                api = DbUtils.GetStartupOptions().RentriUrl + $"/formulari/v1.0/{TransazioneId}/result";
                myuid = Guid.NewGuid();
                jti = myuid.ToString();
                // The GET sends no body. The content object exists only to derive the digest and
                // content type placed in the headers and in the signed claim, here the hash of
                // zero bytes.
                content = new StringContent("", Encoding.UTF8, "application/json");
                token_handler = new JsonWebTokenHandler();
                token_descriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> { { "jti", jti } },
                    SigningCredentials = algo == "RS256" ?
                      new SigningCredentials(key: new RsaSecurityKey(cert.GetRSAPrivateKey()), algorithm: algo) :
                      new SigningCredentials(key: new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algorithm: algo)
                };
                id_auth = token_handler.CreateToken(token_descriptor);

                var hasher2 = SHA256.Create();
                hash = await content.ReadAsByteArrayAsync();
                hashB64 = "SHA-256=" + Convert.ToBase64String(hasher2.ComputeHash(hash));

                signedHeaders = new Dictionary<string, string> {
                    { "digest", hashB64},
                    { "content-type", content.Headers.ContentType?.ToString() }
                };
                token_descriptor.Claims.Add("signed_headers", signedHeaders);

                agid = token_handler.CreateToken(token_descriptor);

                client = new HttpClient()
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", "Bearer " + id_auth },
                        { "Digest", hashB64 },
                        { "Agid-JWT-Signature", agid.ToString() },
                        { "Accept", "application/json, application/problem+json" }
                    }
                };
                // The GET reuses a fresh jti, bearer token and signed token built the same way as
                // for the POST.
                res = await client.GetAsync(api);
                r1 = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)
                {
                    TCodice = res.StatusCode;
                    TMessaggio = res.ReasonPhrase;
                    File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\EsitoFirmaFirDigitale.json", r1);
                    throw CreateHttpResponseException(TCodice, TMessaggio);
                }
                // A successful response is also logged here, and the later calls overwrite it.
                File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\EsitoFirmaFirDigitale.json", r1);

                // System.Text.Json matches names case-sensitively here, so the FirHashResponse
                // properties must carry the exact keys esito, token and digest_to_sign. If esito
                // is absent, the next line throws NullReferenceException, which the generic catch
                // turns into a 500.
                var req = JsonSerializer.Deserialize<FirHashResponse>(r1);
                var tokenrnt = req.esito.token;
                var hash_algorithm = req.esito.hash_algorithm;
                var hashDigest = req.esito.digest_to_sign;
                // The service returns the digest already computed. It is base64-decoded and signed
                // as a hash, not hashed again, and invalid base64 throws FormatException.
                var hashDigestBytes = Convert.FromBase64String(hashDigest);
                byte[] signature;
                // The digest is signed with the key of certFirma, the certificate declared as
                // signer in the body.
                if (certFirma.PublicKey.Oid.FriendlyName == "RSA")
                {
                    using var rsa = certFirma.GetRSAPrivateKey();
                     // RSA keys sign with PKCS#1 v1.5 padding, naming SHA-256 as the digest
                     // algorithm.
                     signature = rsa.SignHash(
                        hashDigestBytes,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                }
                else if (certFirma.PublicKey.Oid.FriendlyName == "ECC")
                {
                    using var ecdsa = certFirma.GetECDsaPrivateKey();
                    // For EC keys .NET returns the signature as the fixed-size concatenation of r
                    // and s.
                    signature = ecdsa.SignHash(
                        hashDigestBytes);
                } else
                {
                    throw new InvalidOperationException("Unsupported key algorithm");
                }

                // This call goes back to the numero_fir path and must carry the token from the
                // previous result, so the two steps cannot be reordered.
                api = DbUtils.GetStartupOptions().RentriUrl + $"/formulari/v1.0/{numero_fir}/acquisizione-firma";
                myuid = Guid.NewGuid();
                jti = myuid.ToString();

                // The body joins the DER certificate, the service token and the base64 signature.
                // The digest below is recomputed over this new body.
                bodyObj = new Dictionary<string, object> 
                { 
                    { "certificato", base64_cert },
                    { "token", tokenrnt },
                    { "firma", Convert.ToBase64String(signature) }
                };
                body = JsonSerializer.Serialize(bodyObj);
                content = new StringContent(body, Encoding.UTF8, "application/json");
                token_handler = new JsonWebTokenHandler();
                // Fresh JWTs are required here because the previous signed token bound the old
                // digest.
                token_descriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> { { "jti", jti } },
                    SigningCredentials = algo == "RS256" ?
                      new SigningCredentials(key: new RsaSecurityKey(cert.GetRSAPrivateKey()), algorithm: algo) :
                      new SigningCredentials(key: new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algorithm: algo)
                };
                id_auth = token_handler.CreateToken(token_descriptor);

                var hasher1 = SHA256.Create();
                hash = await content.ReadAsByteArrayAsync();
                hashB64 = "SHA-256=" + Convert.ToBase64String(hasher1.ComputeHash(hash));

                signedHeaders = new Dictionary<string, string> {
                    { "digest", hashB64},
                    { "content-type", content.Headers.ContentType?.ToString() }
                };
                token_descriptor.Claims.Add("signed_headers", signedHeaders);

                agid = token_handler.CreateToken(token_descriptor);

                client = new HttpClient()
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", "Bearer " + id_auth },
                        { "Digest", hashB64 },
                        { "Agid-JWT-Signature", agid.ToString() },
                        { "Accept", "application/json, application/problem+json" }
                    }
                };
                res = await client.PostAsync(api, content);
                r1 = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)
                {
                    TCodice = res.StatusCode;
                    TMessaggio = res.ReasonPhrase;
                    File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\EsitoFirmaFirDigitale.json", r1);
                    throw CreateHttpResponseException(TCodice, TMessaggio);
                }

                JsonObject objJson2 = new JsonObject();
                if (!objJson2.Load(r1))
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }
                // The submission of the signature returns a new transaction id, which the final
                // result call polls.
                TransazioneId = objJson2.StringOf("transazione_id");
                api = DbUtils.GetStartupOptions().RentriUrl + $"/formulari/v1.0/{TransazioneId}/result";
                myuid = Guid.NewGuid();
                jti = myuid.ToString();
                // As before, the GET digest covers an empty body.
                content = new StringContent("", Encoding.UTF8, "application/json");
                token_handler = new JsonWebTokenHandler();
                token_descriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> { { "jti", jti } },
                    SigningCredentials = algo == "RS256" ?
                      new SigningCredentials(key: new RsaSecurityKey(cert.GetRSAPrivateKey()), algorithm: algo) :
                      new SigningCredentials(key: new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algorithm: algo)
                };
                id_auth = token_handler.CreateToken(token_descriptor);

                var hasher3 = SHA256.Create();
                hash = await content.ReadAsByteArrayAsync();
                hashB64 = "SHA-256=" + Convert.ToBase64String(hasher3.ComputeHash(hash));

                signedHeaders = new Dictionary<string, string> {
                    { "digest", hashB64},
                    { "content-type", content.Headers.ContentType?.ToString() }
                };
                token_descriptor.Claims.Add("signed_headers", signedHeaders);

                agid = token_handler.CreateToken(token_descriptor);

                client = new HttpClient()
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", "Bearer " + id_auth },
                        { "Digest", hashB64 },
                        { "Agid-JWT-Signature", agid.ToString() },
                        { "Accept", "application/json, application/problem+json" }
                    }
                };
                // This last call returns the outcome of the signature acquisition.
                res = await client.GetAsync(api);
                r1 = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)
                {
                    TCodice = res.StatusCode;
                    TMessaggio = res.ReasonPhrase;
                    File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\EsitoFirmaFirDigitale.json", r1);
                    throw CreateHttpResponseException(TCodice, TMessaggio);
                }
                JsonObject objJson = new JsonObject();
                if (!objJson.Load(r1))
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }
                // The final result is pretty-printed with CRLF line endings before it overwrites
                // the log file.
                objJson.EmitCompact = false;
                objJson.EmitCrLf = true;
                File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\EsitoFirmaFirDigitale.json", objJson.Emit());
                // A true "errore" flag ends the request with a 500 before the database write, so
                // the record is only rewritten when the service reports no error.
                if (objJson.BoolOf("errore"))
                {
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Sono presenti degli errori nel FIR inviato");
                }
                object obj = null;
                // frd is passed by reference, so the record added to the response is whatever the
                // write leaves in it.
                DbUtils.SqlWrite(FirDigitaleDb.Write, DbMessage.DB_REWRITE, ref frd, ref obj, true);

                // Data starts null, so the list is created before the single record is added and
                // counted.
                if (rnc.Data == null) rnc.Data = new List<FirDigitaleDb>();
                rnc.Data.Add(frd);
                rnc.RecordsTotal++;

                return rnc;
            }
            catch (RsaException ex)
            {
                // Library errors keep their own code, message and stack trace in the 500 payload.
                var r = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                            ex.GetError(),
                            ex.Message,
                            ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException ex)
            {
                // The native code of the first ODBC error is reported, or 0 when the exception
                // carries no error entries.
                int myErr = 0;
                if (ex.Errors.Count > 0) myErr = ex.Errors[0].NativeError;
                var r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                            myErr,
                            ex.Message,
                            ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException ex)
            {
                // HTTP error responses raised inside the try are logged and rethrown unchanged, so
                // their status code reaches the caller instead of being wrapped as a 500.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Everything else becomes a 500 with code 0. This includes failures in certificate
                // loading, key type checks, HTTP transport, base64 decoding and log file writing.
                var r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                            0,
                            ex.Message,
                            ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
        }
    }
}
