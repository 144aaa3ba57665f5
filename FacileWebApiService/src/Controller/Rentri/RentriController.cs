/*
 * Two GET actions call a remote registry API over HTTPS, each signing the request with a
 * certificate whose path and password come from startup options. Each action loads the certificate
 * and picks RS256 or ES256 from its public key type. It then builds a bearer JWT carrying the
 * certificate in its x5c header and a fresh jti. Next it hashes the request body into a Digest
 * value and signs a second JWT that adds the digest under signed_headers. Test posts a fixed JSON
 * body to a movements endpoint, and RegistriStatus sends a GET to a status endpoint. Both return
 * the raw response body whatever its status code, and map exceptions to 500 responses, except
 * HttpResponseException, which is logged and rethrown.
 */
using FacileWebApiService.Helpers;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Converters;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Data.Odbc;
using System.Web.Http.Cors;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FacileWebApiService.Controller.Rentri
{
    /// <summary>
    /// CreateHttpResponseException, used in every catch, is called unqualified and is not defined
    /// here, so it comes from RsaApiController; CORS accepts any origin, header and method.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class RentriController : RsaApiController
    {
        #region public method

        /// <summary>
        /// TEST
        ///        
        /// importante : scrivere i metodi in async/await perchè altrimenti si blocca la chiamata
        /// </summary>
        [HttpGet]
        public async Task<string> Test()
        {
            // Everything from loading the certificate to reading the reply runs inside this try,
            // so a wrong path or password, an unsupported key, a signing failure or a network
            // error each end in one of the catches below.
            try
            {

                // Carica il certificato
                var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet);

                // Determina l'algoritmo di firma basato sulla chiave pubblica
                string alg;
                // The friendly name of the public key OID decides the JWS algorithm: an RSA key
                // signs with RS256 and an elliptic-curve key with ES256; any other key type stops
                // here, before any token or request is built.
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

               // The operator code in this path is fixed, so this action always queries the same
               // operator's movements; only the base address comes from configuration.
               string api = DbUtils.GetStartupOptions().RentriUrl + "/dati-registri/v1.0/operatore/RF0EXAMPLE0/movimenti";

                // JTI
                var jti = Guid.NewGuid().ToString();

                // Crea l'HTTP content body
                var content = new StringContent("[{\"riferimenti\": { \"numero_registrazione\": { \"anno\": 2024 } }}]", Encoding.UTF8, "application/json");

                // Crea l'authorization token
                var token_handler = new JsonWebTokenHandler();

                // One descriptor serves both tokens: it is serialized once without signed_headers
                // to give the bearer token, then extended and serialized again, so both tokens
                // share x5c, audience, issuer, jti and key.
                var token_descriptor = new SecurityTokenDescriptor();
            
                // x5c puts the certificate in the JWT header as base64 DER, so the receiver can
                // verify the signature against the certificate that made it.
                token_descriptor.AdditionalHeaderClaims = new Dictionary<string, object>
                {
                    { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } }
                };
                // Audience and issuer are literal strings here, while the vidimazione controller
                // reads both from startup options.
                token_descriptor.Audience = "rentrigov.demo.api";
                token_descriptor.Issuer = "01234567890";
                token_descriptor.Claims = new Dictionary<string, object>
                {
                    { "jti", jti }
                };
                // alg can only be RS256 or ES256 at this point; if the loaded file has no private
                // key of that type, the Get…PrivateKey call gives null, building the security key
                // throws, and the generic catch answers 500.
                token_descriptor.SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ?
                    new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) :
                    new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg);



                // The bearer token is serialized before signed_headers is added, so it holds only
                // jti plus the audience and issuer.
                var id_auth = token_handler.CreateToken(token_descriptor);

                // Crea il body digest e aggiungilo ai signed_header claims
                var sha256 = SHA256.Create();

                // The digest is "SHA-256=" followed by the base64 SHA-256 of the bytes read back
                // from the same StringContent that PostAsync sends, so it matches the UTF-8 body
                // byte for byte.
                var digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync())); 	
                // Adding to the shared Claims dictionary after id_auth exists only affects the
                // next CreateToken; a second Add with this key would throw. content-type is the
                // full header value that StringContent set, including its charset parameter.
                token_descriptor.Claims.Add("signed_headers", new Dictionary<string,string>
                {
                    { "digest", digest },
                    { "content-type", content.Headers.ContentType?.ToString() }
                });
                // This second JWT, sent as Agid-JWT-Signature, binds the digest and content type
                // to the certificate signature, so a body changed after signing no longer matches.
                var signed_headers = token_handler.CreateToken(token_descriptor);


                // api

                var httpClient = new HttpClient
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", $"Bearer {id_auth}" },
                        { "Digest", digest },
                        { "Agid-JWT-Signature", signed_headers }
                    }
                };


                // The content posted here is the same object that was hashed above, which keeps
                // the Digest header valid.
                var response = await httpClient.PostAsync(api, content);
                var responseString = await response.Content.ReadAsStringAsync();

                // The body is printed and returned as is, because the status code is never
                // checked; an error reply comes back looking like a success.
                Console.WriteLine(responseString);
                return responseString;


            }

            catch (RsaException rsa_exception)
            {
                // RsaException supplies its own error code and stack trace, which travel back in
                // an RsaResponse with status 500.
                var rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa_exception.GetError(), rsa_exception.Message, rsa_exception.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException odbcException)
            {
                // The ODBC code is the NativeError of the first entry in Errors, or 0 when the
                // collection is empty.
                var odbcCode = 0;
                if (odbcException.Errors.Count > 0)
                {
                    odbcCode = odbcException.Errors[0].NativeError;
                }


                var rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcCode, odbcException.Message, odbcException.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException rsaHttpResponseException)
            {
                // This clause must come before the Exception clause, which would otherwise catch
                // it too; here an existing HTTP response is logged and rethrown unchanged instead
                // of being rewrapped as a 500.
                Log.Error("Generata HttpResponseException non gestita : " + rsaHttpResponseException.GetType().FullName + ": " + rsaHttpResponseException.Message + "\n" + rsaHttpResponseException.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including the unsupported-key exception thrown above, becomes
                // GENERIC_EXCEPTION with code 0 and status 500.
                var rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }



        }





        /// <summary>
        /// RegistriStatus
        ///        
        /// importante : scrivere i metodi in async/await perchè altrimenti si blocca la chiamata
        /// </summary>
        [HttpGet]
        public async Task<string> RegistriStatus()
        {
            // The flow is the same as in Test, but the body is empty and the call is a GET to the
            // status endpoint.
            try
            {

                // Carica il certificato
                var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet);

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

               // The status URL has no operator segment; only the configured base address varies.
               string api = DbUtils.GetStartupOptions().RentriUrl + "/dati-registri/v1.0/status";

                // JTI
                var jti = Guid.NewGuid().ToString();

                // Crea l'HTTP content body
                var content = new StringContent("", Encoding.UTF8, "application/json");

                // Crea l'authorization token
                var token_handler = new JsonWebTokenHandler();

                var token_descriptor = new SecurityTokenDescriptor();
            
                token_descriptor.AdditionalHeaderClaims = new Dictionary<string, object>
                {
                    { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } }
                };
                token_descriptor.Audience = "rentrigov.demo.api";
                token_descriptor.Issuer = "01234567890";
                token_descriptor.Claims = new Dictionary<string, object>
                {
                    { "jti", jti }
                };
                token_descriptor.SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ?
                    new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) :
                    new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg);



                var id_auth = token_handler.CreateToken(token_descriptor);

                // Crea il body digest e aggiungilo ai signed_header claims
                var sha256 = SHA256.Create();

                // The body is empty, so the digest covers zero bytes and is identical on every
                // call; it is still sent as Digest and signed.
                var digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync())); 	
                // Unlike Test, signed_headers here holds only the digest, with no content-type
                // entry.
                token_descriptor.Claims.Add("signed_headers", new Dictionary<string,string>
                {
                    { "digest", digest }
                });
                var signed_headers = token_handler.CreateToken(token_descriptor);


                // api

                var httpClient = new HttpClient
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", $"Bearer {id_auth}" },
                        { "Digest", digest },
                        { "Agid-JWT-Signature", signed_headers }
                    }
                };


                // GetAsync carries no body, so the content hashed above is never sent; the digest
                // describes the empty payload that actually goes out.
                var response = await httpClient.GetAsync(api);
                var responseString = await response.Content.ReadAsStringAsync();

                // As in Test, the body is returned whatever the status code.
                Console.WriteLine(responseString);
                return responseString;


            }

            catch (RsaException rsa_exception)
            {
                var rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa_exception.GetError(), rsa_exception.Message, rsa_exception.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException odbcException)
            {
                var odbcCode = 0;
                if (odbcException.Errors.Count > 0)
                {
                    odbcCode = odbcException.Errors[0].NativeError;
                }


                var rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcCode, odbcException.Message, odbcException.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException rsaHttpResponseException)
            {
                Log.Error("Generata HttpResponseException non gestita : " + rsaHttpResponseException.GetType().FullName + ": " + rsaHttpResponseException.Message + "\n" + rsaHttpResponseException.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }



        }


        #endregion

    }
}
