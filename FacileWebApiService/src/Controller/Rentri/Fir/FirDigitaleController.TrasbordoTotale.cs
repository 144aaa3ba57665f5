/*
 * Handles two signed calls to the registry. TrasbordoTotale validates a total-transfer request and
 * posts the transporter and pickup data. It then reads the transaction result with a second signed
 * GET, saves that result to a log file and echoes back the submitted record. Disponibili sends one
 * signed GET to the paper-copy confirmation endpoint and returns the registry's JSON, reformatted,
 * as a single string. Each call builds a Bearer token carrying only a fresh jti, then adds a
 * signed_headers claim with the body digest and content type and signs again for the
 * Agid-JWT-Signature header, so the digest must come from the exact bytes that are sent.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Text.Json;
using System.Net.Http;
using System.Net;
using System.Text;
using FacileWebApiService.Helpers;
using FacileWebApiService.ViewModel;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using Chilkat;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.JsonWebTokens;
using Serilog;
using FacileWebApiService.ViewModel.Rentri;
using System.IO;
using System.Security.Cryptography;

namespace FacileWebApiService.Controller.Rentri.Fir
{
    public partial class FirDigitaleController : RsaApiController
    {
        /// <summary>
        /// Records a total transfer of load on a digital FIR with a post-then-result flow.
        /// Validation failures return 400, upstream HTTP errors return the registry's status, and
        /// an "errore" flag in the result returns 500.
        /// </summary>
        [HttpPost]//ESEGUITA DA APP
        [Route("api/fir/fir-digitale/trasbordo-totale/{numero_fir}")]

        public async Task<FacileJson<DatiTrasbordoTotale>> TrasbordoTotale(string numero_fir,[FromBody]FacileJson<DatiTrasbordoTotale> value)
        {
            if (value == null)
            {
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");
            }

            if (value.Data == null)
            {
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");
            }

            // Data.Count must equal the declared RecordsTotal, and only the first record is read
            // below. An empty list with RecordsTotal 0 passes this check, then fails at Data[0],
            // and the generic catch turns that into a 500.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            // The validation checks below throw HttpResponseException inside the try, so they pass
            // through the catch that logs and rethrows them, which keeps their 400 status.
            try
            {
                DatiTrasbordoTotale dati_trasbordo_totale = value.Data[0];

                if (string.IsNullOrWhiteSpace(numero_fir))
                {
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero FIR è obbligatorio");
                }

                // Escaping leaves "." and ".." unchanged, and as path segments the URI would
                // resolve them away, so they are rejected here. The check uses the trimmed value,
                // while the untrimmed value is the one that gets escaped.
                if (numero_fir.Trim() == "." || numero_fir.Trim() == "..")
                {
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero FIR non è valido");
                }

                if (dati_trasbordo_totale.trasportatore == null)
                {
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "I dati del trasportatore sono obbligatori");
                }

                if (string.IsNullOrWhiteSpace(dati_trasbordo_totale.trasportatore.denominazione))
                {
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "La denominazione del trasportatore è obbligatoria");
                }

                if (string.IsNullOrWhiteSpace(dati_trasbordo_totale.trasportatore.codice_fiscale))
                {
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il codice fiscale del trasportatore è obbligatorio");
                }

                if (dati_trasbordo_totale.presa_in_carico == null)
                {
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "I dati della presa in carico sono obbligatori");
                }

                if (dati_trasbordo_totale.presa_in_carico.conducente == null)
                {
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il conducente della presa in carico è obbligatorio");
                }

                if (string.IsNullOrWhiteSpace(dati_trasbordo_totale.presa_in_carico.conducente.nome))
                {
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il nome del conducente è obbligatorio");
                }

                if (string.IsNullOrWhiteSpace(dati_trasbordo_totale.presa_in_carico.conducente.cognome))
                {
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il cognome del conducente è obbligatorio");
                }


                // Only the presence of the start time is checked. Its value goes to the registry
                // as it is serialized.
                if (dati_trasbordo_totale.presa_in_carico.data_ora_inizio_trasporto == null)
                {
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "La data del trasbordo è obbligatoria");
                }
            
                // The reply envelope starts empty and receives the submitted record only after the
                // registry reports no error.
                FacileJson<DatiTrasbordoTotale> json = new FacileJson<DatiTrasbordoTotale>();

                // The certificate is loaded from the configured path on every call.
                // EphemeralKeySet keeps the private key in memory instead of persisting it to the
                // machine key store.
                X509Certificate2 cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
                // The JWT algorithm follows the key type: "RSA" gives RS256 and "ECC" gives ES256.
                // Any other key type throws InvalidOperationException, which the generic catch
                // turns into a 500.
                string alg = cert.PublicKey.Oid.FriendlyName == "RSA" ? "RS256" : cert.PublicKey.Oid.FriendlyName == "ECC" ? "ES256" : throw new InvalidOperationException("Unsupported key algorithm");
                string algo = alg;


                // Uri.EscapeDataString percent-encodes numero_fir so characters such as "/" stay
                // inside one path segment. For example, "A/1" becomes "A%2F1".
                string apiUrl = DbUtils.GetStartupOptions().RentriUrl + "/formulari/v1.0/" + Uri.EscapeDataString(numero_fir) + "/trasbordo-totale";


                // Only trasportatore and presa_in_carico are sent, so numero_fir and any other
                // field of the record stay out of the body. Default System.Text.Json settings keep
                // property names as declared.
                string trasbordoJson = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    { "trasportatore", dati_trasbordo_totale.trasportatore },
                    { "presa_in_carico", dati_trasbordo_totale.presa_in_carico },
                });


                // The content type of this object, "application/json; charset=utf-8", is also what
                // goes into signed_headers, so the header value and the sent body must both come
                // from this same instance.
                var content = new StringContent(trasbordoJson,
                                     Encoding.UTF8,
                                     "application/json");


                //API AUTH

                string jti = Guid.NewGuid().ToString();


                JsonWebTokenHandler tokenHandler = new JsonWebTokenHandler();


                // The x5c header carries the DER certificate in Base64 alongside the signed token.
                // At this point the descriptor's claims hold only jti.
                SecurityTokenDescriptor tokenDescriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>() { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>() { { "jti", jti } },
                    SigningCredentials = algo == "RS256" ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), algo) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algo)

                };

                // This Bearer token is created before signed_headers is added, so it carries just
                // jti. Creating it later would put the digest into both tokens.
                string idAuth = tokenHandler.CreateToken(tokenDescriptor);

                var hash = SHA256.Create();

                // The digest is taken from the bytes this StringContent will send. content must
                // not change before PostAsync, or the Digest header and the signed claim would no
                // longer match the body.
                byte[] contentBytes = await content.ReadAsByteArrayAsync();
                byte[] hashBytes = hash.ComputeHash(contentBytes);

                // The header value is "SHA-256=" followed by the Base64 of the 32-byte hash.
                string digest = "SHA-256=" + Convert.ToBase64String(hashBytes);
                var signedHeaders = new Dictionary<string, string>() { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
                tokenDescriptor.Claims.Add("signed_headers", signedHeaders);

                // This token signs the same jti plus signed_headers and goes into
                // Agid-JWT-Signature. Both tokens come from one descriptor, so the order of the
                // Add and CreateToken calls decides what each token contains.
                string Jws = tokenHandler.CreateToken(tokenDescriptor);

                var httpClient = new HttpClient
                {
                    DefaultRequestHeaders =
                {
                    { "Authorization", "Bearer " + idAuth },
                    { "Digest", digest },
                    { "Agid-JWT-Signature", Jws.ToString() },
                    { "Accept", "application/json, application/problem+json" },
               }
                };


                var response = await httpClient.PostAsync(
                    apiUrl,
                    content
                );

                // The body is read before the status check so error bodies can be saved. The
                // thrown exception carries only the status code and reason phrase.
                string datiJsonString = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    File.WriteAllText($"{DbUtils.GetProgramPath()}\\Log\\{"EsitoPostTrasbordoTotaleFirDigitale"}.{"json"}", datiJsonString);

                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);

                }

                // Parse the JSON string
                JsonObject jsonAppo = new JsonObject();
                // Load returns false on text that is not valid JSON. The RsaException raised here
                // becomes a 500 with an RsaResponse in its catch.
                if (!jsonAppo.Load(datiJsonString))
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                // The POST reply supplies the transaction id, and the outcome of the operation is
                // read from the result endpoint built next, not from this reply.
                string transazione_id = jsonAppo.StringOf("transazione_id");


                //
                // OTTIENE DATI TRASBORDO
                //


                apiUrl = DbUtils.GetStartupOptions().RentriUrl + "/formulari/v1.0/" + transazione_id  + "/result";


                //API AUTH

                jti = Guid.NewGuid().ToString();


                // The result call is a GET with no body. This empty content is never sent and only
                // supplies the zero-byte digest and the content type for signed_headers.
                var content1 = new StringContent("",
                                     Encoding.UTF8,
                                     "application/json");

                tokenHandler = new JsonWebTokenHandler();


                // A new descriptor with a new jti gives the second request its own token id.
                // Reusing the first descriptor would keep its signed_headers, and the later Add
                // would throw on the duplicate key.
                tokenDescriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>() { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>() { { "jti", jti } },
                    SigningCredentials = algo == "RS256" ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), algo) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algo)

                };

                idAuth = tokenHandler.CreateToken(tokenDescriptor);

                hash = SHA256.Create();

                byte[] contentBytes1 = await content1.ReadAsByteArrayAsync();
                byte[] hashBytes1 = hash.ComputeHash(contentBytes1);

                digest = "SHA-256=" + Convert.ToBase64String(hashBytes1);
                signedHeaders = new Dictionary<string, string>() { { "digest", digest }, { "content-type", content1.Headers.ContentType?.ToString() } };
                tokenDescriptor.Claims.Add("signed_headers", signedHeaders);

                Jws = tokenHandler.CreateToken(tokenDescriptor);

                var httpClient1 = new HttpClient
                {
                    DefaultRequestHeaders =
                {
                    { "Authorization", "Bearer " + idAuth },
                    { "Digest", digest },
                    { "Agid-JWT-Signature", Jws.ToString() },
                    { "Accept", "application/json, application/problem+json" },
               }
                };

                var response1 = await httpClient1.GetAsync(apiUrl);
                datiJsonString = await response1.Content.ReadAsStringAsync();
                // Both calls write to the same file on error, so the file holds whichever response
                // came last.
                if (!response1.IsSuccessStatusCode)
                {
                    File.WriteAllText($"{DbUtils.GetProgramPath()}\\Log\\{"EsitoPostTrasbordoTotaleFirDigitale"}.{"json"}", datiJsonString);

                    throw CreateHttpResponseException(response1.StatusCode, response1.ReasonPhrase);

                }


                JsonObject json1 = new JsonObject();
                if (!json1.Load(datiJsonString))
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }


                // Indented output with CRLF line breaks keeps the saved file readable. This
                // setting affects only the file, not what the endpoint returns.
                json1.EmitCompact = false;
                json1.EmitCrLf = true;


                // The result is written before the errore check, so the registry's error details
                // stay on disk when the method then returns 500. A successful result overwrites
                // any earlier error body.
                File.WriteAllText($"{DbUtils.GetProgramPath()}\\Log\\{"EsitoPostTrasbordoTotaleFirDigitale"}.{"json"}", json1.Emit());

                // A successful HTTP status can still carry "errore": true in the body.
                bool error = json1.BoolOf("errore");
                if (error)
                {
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Errori Presenti nella richiesta di aggiunta del trasbordo totale del FIR " + numero_fir);
                }


                // json is created fresh above, so Data is always null here. The reply holds the
                // one submitted record with RecordsTotal set to 1.
                if (json.Data == null)
                {
                    json.Data = new List<DatiTrasbordoTotale>();
                }
                json.Data.Add(dati_trasbordo_totale);
                json.RecordsTotal++;

                return json;
            }
            catch (RsaException exc)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exc.GetError(), exc.Message, exc.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException exc)
            {
                // NativeError stays 0 when the ODBC exception carries no error entries.
                int err = 0;
                if (exc.Errors.Count > 0)
                {
                    err = exc.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exc.Message, exc.StackTrace, null, null, null);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, response);
            }
            catch (System.Web.Http.HttpResponseException exc)
            {
                // The exception is logged and rethrown unchanged, so the 400 or upstream status
                // set earlier reaches the client.
                Log.Error("Generata HttpResponseException non gestita : " + exc.GetType().FullName + ": " + exc.Message + "\n" + exc.StackTrace + "\n\n");
                throw;
            }
            catch (System.Exception exc)
            {
                // Any other failure becomes a 500 with error code 0. This includes a certificate
                // that fails to load, an unsupported key type and an empty Data list.
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace, null, null, null);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, response);
            }
        }

       

        /// <summary>
        /// Queries the paper-copy confirmation endpoint for the configured certificate issuer and
        /// returns the reply as the single string in Data. The codice route value is only checked
        /// for presence and is not sent.
        /// </summary>
        [HttpGet]//ESEGUITO DA APP
        [Route("api/rentri/fir-cartaceo/disponibili/{codice}")]
        public async Task<FacileJson<string>> Disponibili(string codice)
        {
            // This call runs before the codice check and outside the try, so any exception it
            // throws is not mapped by the catch blocks below.
            DbUtils.RentriSetupCheck(Request);
            if (string.IsNullOrWhiteSpace(codice))
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            try
            {
                // The connection is opened and closed at once, so an unreachable database fails
                // here with an OdbcException, mapped to a 500, before any registry call.
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    connection.Close();

                    X509Certificate2 cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
                    string alg = cert.PublicKey.Oid.FriendlyName == "RSA" ? "RS256" : cert.PublicKey.Oid.FriendlyName == "ECC" ? "ES256" : throw new InvalidOperationException("Unsupported key algorithm");
                    string algo = alg;

                    // The last path segment is the configured issuer, not codice.
                    string apiUrl = DbUtils.GetStartupOptions().RentriUrl + "/vidimazione-formulari/v1.0/copia-cartacea/conferma/" + DbUtils.GetStartupOptions().RentriCertIssuer;

                    //API AUTH

                    String jti = Guid.NewGuid().ToString();

                    // The GET sends no body. This empty content exists only to produce the
                    // zero-byte digest and the content type for signed_headers.
                    var content = new StringContent("",
                                         Encoding.UTF8,
                                         "application/json");


                    JsonWebTokenHandler tokenHandler = new JsonWebTokenHandler();


                    SecurityTokenDescriptor tokenDescriptor = new SecurityTokenDescriptor
                    {
                        AdditionalHeaderClaims = new Dictionary<string, object>() { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                        Audience = DbUtils.GetStartupOptions().RentriAud,
                        Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                        Claims = new Dictionary<string, object>() { { "jti", jti } },
                        SigningCredentials = algo == "RS256" ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), algo) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algo)

                    };

                    // This token is created before signed_headers is added, so the Bearer token
                    // carries only jti.
                    string idAuth = tokenHandler.CreateToken(tokenDescriptor);

                    var hash = SHA256.Create();

                    byte[] contentBytes = await content.ReadAsByteArrayAsync();
                    byte[] hashBytes = hash.ComputeHash(contentBytes);

                    string digest = "SHA-256=" + Convert.ToBase64String(hashBytes);
                    var signedHeaders = new Dictionary<string, string>() { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
                    tokenDescriptor.Claims.Add("signed_headers", signedHeaders);

                    string Jws = tokenHandler.CreateToken(tokenDescriptor);

                    var httpClient = new HttpClient
                    {
                        DefaultRequestHeaders =
                        {
                            { "Authorization", "Bearer " + idAuth },
                            { "Digest", digest },
                            { "Agid-JWT-Signature", Jws },
                            { "Accept", "application/json, application/problem+json" },
                        }
                    };

                    // Unlike TrasbordoTotale, the error body is neither read nor saved. Only the
                    // status code and reason phrase are passed on.
                    var response = await httpClient.GetAsync(apiUrl);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                    }

                    // Get the response content as a string
                    string datiJsonString = await response.Content.ReadAsStringAsync();

                    // Parse the JSON string
                    JsonObject json = new JsonObject();
                    if (!json.Load(datiJsonString))
                    {
                        throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                    }

                    // Turning off compact output makes Emit return indented text instead of a
                    // single line.
                    json.EmitCompact = false;

                    // The envelope carries the whole reply as one string in Data.
                    FacileJson<string> jf = new FacileJson<string>();
                    if (jf.Data == null)
                    {
                        jf.Data = new List<string>();
                    }
                    jf.Data.Add(json.Emit());


                    return jf;
                }

            }
            catch (RsaException exc)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exc.GetError(), exc.Message, exc.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException exc)
            {
                int err = 0;
                if (exc.Errors.Count > 0)
                {
                    err = exc.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exc.Message, exc.StackTrace, null, null, null);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, response);
            }
            catch (System.Security.Cryptography.CryptographicException exc)
            {
                // CryptographicException is logged and rethrown as it is, so it is not wrapped in
                // an RsaResponse like other failures. This covers a certificate file or password
                // that cannot be loaded.
                Log.Error("Generata CryptographicException non gestita : " + exc.GetType().FullName + ": " + exc.Message + "\n" + exc.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException exc)
            {
                // HttpException is likewise logged and rethrown without being wrapped.
                Log.Error("Generata HttpException non gestita : " + exc.GetType().FullName + ": " + exc.Message + "\n" + exc.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException exc)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exc.GetType().FullName + ": " + exc.Message + "\n" + exc.StackTrace + "\n\n");
                throw;
            }
            catch (System.Exception exc)
            {
                // Any remaining exception, including an unsupported key type, becomes a 500 with
                // error code 0.
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace, null, null, null);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, response);
            }
        }
    }

}
