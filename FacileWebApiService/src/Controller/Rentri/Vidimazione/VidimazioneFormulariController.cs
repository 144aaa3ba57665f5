/*
 * Two routed actions call the remote vidimazione-formulari API with certificate-signed requests
 * and wrap the reply in a FacileJson<String>. Each action first runs DbUtils.RentriSetupCheck on
 * the incoming request. It then loads the certificate without persisting its key and picks RS256
 * or ES256 from the key type. Next it signs two separate JWTs, using audience and issuer from
 * startup options: a bearer token holding only jti, and a signature token whose signed_headers
 * hold the body digest and content type. Status sends a GET, and VidimazioneNuovoFir sends a POST
 * to a path built from the escaped code. A non-success reply is thrown with its own status and
 * reason, and a successful body becomes the single Data item.
 */
using FacileWebApiService.Helpers;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Dynamic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.IO;

namespace FacileWebApiService.Controller.Rentri.Vidimazione
{
    /// <summary>
    /// CORS accepts any origin, header and method; CreateHttpResponseException comes from
    /// RsaApiController, because it is called unqualified and not defined here.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class VidimazioneFormulariController : RsaApiController
    {
        #region public method

        /// <summary>
        /// Status : Richiesta di stato piattaforma del RENTRI
        ///        
        /// importante : scrivere i metodi in async/await perchè altrimenti si blocca la chiamata
        /// </summary>
        [HttpGet]
        [Route("api/rentri/vidimazione-formulari/status")]
        public async Task<FacileJson<String>> Status()
        {

            // check setup
            DbUtils.RentriSetupCheck(Request);

            // The setup check runs before this try, so anything it throws skips these catch
            // clauses and reaches the caller untouched.
            try
            {
                // Carica il certificato
                var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);

                // Determina l'algoritmo di firma basato sulla chiave pubblica
                string alg;
                // The certificate above is loaded with EphemeralKeySet, so its private key stays
                // in memory and is not written to a key store; the key type then selects RS256 or
                // ES256, and any other type is rejected.
                if (cert.PublicKey.Oid.FriendlyName == "RSA")
                {
                    alg = SecurityAlgorithms.RsaSha256;
                }
                else if (cert.PublicKey.Oid.FriendlyName == "ECC")
                {
                    alg = SecurityAlgorithms.EcdsaSha256;
                }
                else
                {
                    throw new InvalidOperationException("Unsupported key algorithm");
                }

                // Only the configured base address varies; the status path itself is fixed.
                string api = DbUtils.GetStartupOptions().RentriUrl + "/vidimazione-formulari/v1.0/status";

                // JTI
                var jti = Guid.NewGuid().ToString();

                // The empty string is the body whose digest is signed; Status never transmits it,
                // because GetAsync carries no content.
                var content_empty = "";

                // Crea l'authorization token
                var token_handler = new JsonWebTokenHandler();

                // Keeping separate descriptors for the two tokens keeps signed_headers out of the
                // Authorization token, while both still use the same certificate, jti and
                // configured audience and issuer.
                var token_descriptor_auth = new SecurityTokenDescriptor();
            
                token_descriptor_auth.AdditionalHeaderClaims = new Dictionary<string, object>
                {
                    { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } }
                };
                // Audience and issuer come from startup options, so configuration decides which
                // environment the tokens are addressed to.
                token_descriptor_auth.Audience = DbUtils.GetStartupOptions().RentriAud;
                token_descriptor_auth.Issuer = DbUtils.GetStartupOptions().RentriCertIssuer;
                token_descriptor_auth.Claims = new Dictionary<string, object>
                {
                    { "jti", jti }
                };
                // If the file lacks a private key of the chosen type, building the security key
                // fails and the generic catch answers 500.
                token_descriptor_auth.SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ?
                    new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) :
                    new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg);

                // The bearer token is finished here, before any digest exists, so it carries jti,
                // audience and issuer only.
                var id_auth = token_handler.CreateToken(token_descriptor_auth);

                // Crea il body digest
                var sha256 = SHA256.Create();


                // Crea l'HTTP content body
                var content = new StringContent(content_empty, Encoding.UTF8, "application/json");

                // The digest is "SHA-256=" plus the base64 SHA-256 of the exact bytes in the
                // StringContent, so it always matches the content object built just above.
                var body_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync())); 	


                // https://developers.italia.it/it/rentri/delivery/vidimazione-formulari
                // Nota: l'intestazione Digest non deve essere inclusa in token_descriptor_auth
                var token_descriptor_signed = new SecurityTokenDescriptor();
                // The signature token carries its own x5c, so each token can be verified against
                // the certificate on its own.
                token_descriptor_signed.AdditionalHeaderClaims = new Dictionary<string, object>
                {
                    { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } }
                };
                token_descriptor_signed.Audience = DbUtils.GetStartupOptions().RentriAud;
                token_descriptor_signed.Issuer = DbUtils.GetStartupOptions().RentriCertIssuer;
                // The same jti as the bearer token marks both tokens as belonging to one request;
                // content-type is the full value StringContent set, including its charset
                // parameter.
                token_descriptor_signed.Claims = new Dictionary<string, object>
                {
                    { "jti", jti },
                    // Aggiunge il body digest ai signed_header claims
                    { "signed_headers", new Dictionary<string,string>
                        {
                            { "digest", body_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                    }
                };

                // This creates new credentials for the second descriptor, using the same
                // certificate key and algorithm as the bearer token.
                token_descriptor_signed.SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ?
                    new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) :
                    new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg);

  
                var signed_headers = token_handler.CreateToken(token_descriptor_signed);

                // The headers are defaults of a client made for this one call; the Accept list
                // also admits problem+json error bodies.
                var httpClient = new HttpClient
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", $"Bearer {id_auth}" },
                        { "Digest", body_digest },
                        { "Agid-JWT-Signature", signed_headers },
                        { "Accept", "application/json, application/problem+json" }
                    }
                };

                var response = await httpClient.GetAsync(api);

                // A failed upstream call keeps its own status code and reason phrase, and the body
                // is discarded. The throw happens inside the try, so if the result is an
                // HttpResponseException, the matching catch below logs and rethrows it, and the
                // generic clause does not turn it into a 500.
                if (!response.IsSuccessStatusCode)
                {
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var responseString = await response.Content.ReadAsStringAsync();


                // Data is created only when FacileJson left it null, then holds the one raw
                // response string, and RecordsTotal is set to 1 to match.
                var obj = new FacileJson<String>();
                if (obj.Data == null)
                    obj.Data = new List<String>();

                obj.Data.Add(responseString);
                obj.RecordsTotal = 1;
                return obj;

            }

            catch (RsaException rsaException)
            {
                // RsaException keeps its own error code and stack trace in the 500 RsaResponse.
                var rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaException.GetError(), rsaException.Message, rsaException.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException odbcException)
            {
                // The ODBC code comes from the first entry in Errors, or stays 0 when there are
                // none.
                var odbcCode = 0;
                if (odbcException.Errors.Count > 0)
                {
                    odbcCode = odbcException.Errors[0].NativeError;
                }

                var rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcCode, odbcException.Message, odbcException.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (CryptographicException cryptographicException)
            {
                // Certificate and key errors, for example a wrong password or an unreadable file,
                // are logged and rethrown as they are rather than mapped to an RsaResponse.
                Log.Error("Generata CryptographicException non gestita : " + cryptographicException.GetType().FullName + ": " + cryptographicException.Message + "\n" + cryptographicException.StackTrace + "\n\n");
                throw;
            }
            catch (HttpException httpException)
            {
                // HttpException is logged with its type, message and stack, then rethrown
                // unchanged.
                Log.Error("Generata HttpException non gestita : " + httpException.GetType().FullName + ": " + httpException.Message + "\n" + httpException.StackTrace + "\n\n");
                throw;
            }
            catch (HttpResponseException httpResponseException)
            {
                // This clause has to precede the Exception clause, or upstream failures thrown
                // above would be rewrapped as 500.
                Log.Error("Generata HttpResponseException non gestita : " + httpResponseException.GetType().FullName + ": " + httpResponseException.Message + "\n" + httpResponseException.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Everything else, including the unsupported-key exception, becomes
                // GENERIC_EXCEPTION with code 0 and status 500.
                var rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }



        }



        /// <summary>
        /// VidimazioneFormulari/Nuovo
        ///        
        /// importante : scrivere i metodi in async/await perchè altrimenti si blocca la chiamata
        /// </summary>
        [HttpPost]
        [Route("api/rentri/vidimazione-formulari/nuovo/{codice}")]
        public async Task<FacileJson<String>> VidimazioneNuovoFir(String codice)
        {
            // check setup
            DbUtils.RentriSetupCheck(Request);

            // codice is rejected with 400 when it is null, empty, "." or "..", because dots
            // survive escaping and would be read as path segments, moving the request to another
            // path; a code such as " AB1 " passes and is trimmed later.
            if (string.IsNullOrEmpty(codice) || codice.Trim() == "." || codice.Trim() == "..")
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice non valido");
            }

            // The signing flow matches Status, but the request is a POST to a path carrying the
            // code.
            try
            {
                // Carica il certificato
                var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);

                // Determina l'algoritmo di firma basato sulla chiave pubblica
                string alg;
                if (cert.PublicKey.Oid.FriendlyName == "RSA")
                {
                    alg = SecurityAlgorithms.RsaSha256;
                }
                else if (cert.PublicKey.Oid.FriendlyName == "ECC")
                {
                    alg = SecurityAlgorithms.EcdsaSha256;
                }
                else
                {
                    throw new InvalidOperationException("Unsupported key algorithm");
                }

                // The trimmed code is escaped so it stays a single segment: "AB/1" becomes
                // "AB%2F1".
                string api = DbUtils.GetStartupOptions().RentriUrl + "/vidimazione-formulari/v1.0/"+Uri.EscapeDataString(codice.Trim());

                // JTI
                var jti = Guid.NewGuid().ToString();

                // Here the empty body is both hashed and actually posted, so the digest describes
                // the bytes that go out.
                var content_empty = "";

                // Crea l'authorization token
                var token_handler = new JsonWebTokenHandler();

                var token_descriptor_auth = new SecurityTokenDescriptor();
            
                token_descriptor_auth.AdditionalHeaderClaims = new Dictionary<string, object>
                {
                    { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } }
                };
                token_descriptor_auth.Audience = DbUtils.GetStartupOptions().RentriAud;
                token_descriptor_auth.Issuer = DbUtils.GetStartupOptions().RentriCertIssuer;
                token_descriptor_auth.Claims = new Dictionary<string, object>
                {
                    { "jti", jti }
                };
                token_descriptor_auth.SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ?
                    new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) :
                    new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg);

                // The bearer token is serialized before the digest exists and holds jti, audience
                // and issuer only.
                var id_auth = token_handler.CreateToken(token_descriptor_auth);

                // Crea il body digest
                var sha256 = SHA256.Create();


                // Crea l'HTTP content body
                var content = new StringContent(content_empty, Encoding.UTF8, "application/json");

                // The digest is computed from the same StringContent object that PostAsync sends
                // later.
                var body_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync())); 	

                // https://developers.italia.it/it/rentri/delivery/vidimazione-formulari
                // Nota: l'intestazione Digest non deve essere inclusa in token_descriptor_auth
                var token_descriptor_signed = new SecurityTokenDescriptor();
                token_descriptor_signed.AdditionalHeaderClaims = new Dictionary<string, object>
                {
                    { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } }
                };
                token_descriptor_signed.Audience = DbUtils.GetStartupOptions().RentriAud;
                token_descriptor_signed.Issuer = DbUtils.GetStartupOptions().RentriCertIssuer;
                // signed_headers binds the digest and content type to this request's jti under the
                // certificate signature.
                token_descriptor_signed.Claims = new Dictionary<string, object>
                {
                    { "jti", jti },
                    // Aggiunge il body digest ai signed_header claims
                    { "signed_headers", new Dictionary<string,string>
                        {
                            { "digest", body_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                    }
                };

                token_descriptor_signed.SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ?
                    new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) :
                    new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg);

                // The result is the compact JWT sent as Agid-JWT-Signature next to the Digest
                // header it signs.
                var signed_headers = token_handler.CreateToken(token_descriptor_signed);

                var httpClient = new HttpClient
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", $"Bearer {id_auth}" },
                        { "Digest", body_digest },
                        { "Agid-JWT-Signature", signed_headers },
                        { "Accept", "application/json, application/problem+json" }
                    }
                };

                // The content object posted here is the one that was hashed, which keeps Digest
                // and signed_headers consistent.
                var response = await httpClient.PostAsync(api, content);


                // A non-success status is thrown with the upstream code and reason, and the body
                // is discarded; the HttpResponseException clause below passes it through unchanged
                // if that is its type.
                if (!response.IsSuccessStatusCode)
                {
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var responseString = await response.Content.ReadAsStringAsync();


                // The reply is wrapped as one item in Data, with RecordsTotal set to 1.
                var obj = new FacileJson<String>();
                if (obj.Data == null)
                    obj.Data = new List<String>();

                obj.Data.Add(responseString);
                obj.RecordsTotal = 1;
                return obj;

            }

            catch (RsaException rsaException)
            {
                // The RsaException's own code and stack trace are returned in a 500 RsaResponse.
                var rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaException.GetError(), rsaException.Message, rsaException.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException odbcException)
            {
                // The NativeError of the first ODBC error is used, or 0 when the Errors collection
                // is empty.
                var odbcCode = 0;
                if (odbcException.Errors.Count > 0)
                {
                    odbcCode = odbcException.Errors[0].NativeError;
                }

                var rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcCode, odbcException.Message, odbcException.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (CryptographicException cryptographicException)
            {
                // Certificate and key failures are logged and rethrown without being converted.
                Log.Error("Generata CryptographicException non gestita : " + cryptographicException.GetType().FullName + ": " + cryptographicException.Message + "\n" + cryptographicException.StackTrace + "\n\n");
                throw;
            }
            catch (HttpException httpException)
            {
                // HttpException is logged and rethrown as it is.
                Log.Error("Generata HttpException non gestita : " + httpException.GetType().FullName + ": " + httpException.Message + "\n" + httpException.StackTrace + "\n\n");
                throw;
            }
            catch (HttpResponseException httpResponseException)
            {
                // Placed before the Exception clause so that upstream error responses keep their
                // status.
                Log.Error("Generata HttpResponseException non gestita : " + httpResponseException.GetType().FullName + ": " + httpResponseException.Message + "\n" + httpResponseException.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Remaining failures map to GENERIC_EXCEPTION, code 0, status 500.
                var rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }



        }


        #endregion

    }
}
