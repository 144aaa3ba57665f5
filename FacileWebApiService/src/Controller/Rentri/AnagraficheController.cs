/*
 * Serves GET endpoints that call the configured RENTRI API and copy each returned lookup list into
 * a local table through ODBC. Each action loads the client certificate and signs a Bearer JWT plus
 * an Agid-JWT-Signature token that also covers a SHA-256 digest of the empty body. It then sends
 * the GET, parses the JSON array and inserts or updates one row per element by its "id". Status
 * returns the raw response text instead. No state survives between requests; each call builds its
 * own certificate, client, tokens and connection. Database, JSON and unexpected errors become HTTP
 * 500 with an RsaResponse, while cryptographic and HTTP exceptions are logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models.Rentri;
using FacileWebApiService.Models.Rentri.Codifiche;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Serilog;

namespace FacileWebApiService.Controller.Rentri
{
    // Abilita chiamate Cross Origin (da altro sito) :
    // - qualsiasi origin
    // - qualsiasi header
    // - qualsiasi metodo
    [EnableCors("*", "*", "*")]
    public class AnagraficheController : RsaApiController
    {
        /// <summary>
        /// Probes the anagrafiche status endpoint with the full signed-request pipeline and returns
        /// the body unparsed as the single element of Data; it reads and writes no table. Every
        /// download action below holds its own copy of these signing steps, so a change made here
        /// does not reach them. Nothing is parsed, so a status body in any format passes straight
        /// to the caller.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/status")]
        public async Task<FacileJson<string>> Status()
        {
            // Runs before the try, so an exception from the setup check skips every catch clause
            // below and reaches Web API unwrapped, with no RsaResponse body and no log line from
            // this method.
            DbUtils.RentriSetupCheck(Request);

            try
            {
                // The certificate and its private key are read from the configured file and
                // password on each call, so a replaced file takes effect on the next request.
                // EphemeralKeySet keeps the imported private key in memory rather than persisting
                // it to a key container. A wrong password makes the constructor throw
                // CryptographicException, which the matching catch logs and rethrows.
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                string sig_alg;

                // The JWT algorithm follows the certificate's key type: a friendly name of "RSA"
                // gives RS256 and "ECC" gives ES256. Any other key type throws
                // InvalidOperationException before any network traffic; the generic catch turns it
                // into a 500 with GENERIC_EXCEPTION.
                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                // The path is appended with its own leading slash, so a RentriUrl that already
                // ends in "/" yields a double slash in the request path. Status targets the
                // anagrafiche service, while the downloads below use codifiche/v1.0/lookup.
                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/status";

                // A new GUID per request fills the jti claim; the Authorization token and the Agid
                // token below share this one value because both come from the same descriptor.
                string jwt_id = Guid.NewGuid().ToString();

                // The headers are attached to this instance's DefaultRequestHeaders, so they go
                // out with its only GET; a fresh client per call keeps one request's headers off
                // the next.
                var client = new HttpClient();

                // A GET sends no body, yet this empty JSON content is still needed. Its bytes feed
                // the Digest header, and its Content-Type is signed into the Agid token;
                // StringContent renders that type as "application/json; charset=utf-8".
                var content = new StringContent("", Encoding.UTF8, "application/json");

                // CreateToken serializes the descriptor as it stands at the moment of the call,
                // which lets one handler and one descriptor produce two different tokens below.
                var token_handler = new JsonWebTokenHandler();

                // Holds the content both tokens share. The x5c header is a one-element array with
                // the DER certificate in Base64, so the signature can be checked against the
                // certificate the token carries. Audience and issuer come from the startup
                // options, and jti is the GUID above. The signing key is the certificate's private
                // key of the type picked by the switch: RSA for RS256, ECDsa otherwise.
                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                // At this point the Authorization token already exists with jti as its only custom
                // claim. The digest covers the empty content, so its value is identical on every
                // call and for every endpoint.
                var request_bytes = await content.ReadAsByteArrayAsync();

                // The value is the label "SHA-256=" followed by the Base64 of the 32-byte hash,
                // which is 44 characters ending in a single "=" padding sign.
                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                // The Digest header and the digest signed into agid_jwt both come from
                // header_digest, so they always match. Adding signed_headers before the first
                // CreateToken would also put the signed headers into the Bearer token; the order
                // above keeps them in the Agid token only.
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                // Accept admits problem+json error bodies, but this method never reads them: a
                // non-success status is turned into an exception before the body is read.
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // The remote status code and reason phrase are passed on; for example, a 403
                    // answer yields HttpStatusCode.Forbidden with the server's phrase. The
                    // exception that CreateHttpResponseException builds then goes through the
                    // catch clauses below according to its type.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                // The body is kept as raw text; Status makes no JSON check.
                var response_string = await response.Content.ReadAsStringAsync();

                var fj_response = new FacileJson<string>();

                // Data is created only if the constructor left it null, then receives exactly one
                // element: the whole response text.
                if (fj_response.Data == null)
                {
                    fj_response.Data = new List<string>();
                }

                fj_response.Data.Add(response_string);

                // Assigned rather than incremented, so Status reports one record whatever the body
                // contains.
                fj_response.RecordsTotal = 1;

                return fj_response;
            }
            catch (RsaException err_driver)
            {
                // An RsaException keeps its own error code from GetError and its own stack text
                // inside an RsaResponse of type RSA_EXCEPTION, returned as HTTP 500. An exception
                // thrown inside a catch clause is not caught by the sibling clauses below, so this
                // one leaves the method directly.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                // ODBC failures report only the first error record's native code, or 0 if the
                // driver returned none; for example, records with codes 208 and 0 give
                // native_error 208.
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    native_error = err_odbc.Errors[0].NativeError;
                }
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                // Cryptographic failures, such as a bad certificate password or an unusable
                // private key, are logged with type, message and stack. A bare throw then rethrows
                // them, so the original stack trace survives and no RsaResponse is built.
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                // System.Web.HttpException gets the same treatment: one log entry and an unchanged
                // rethrow.
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                // This clause precedes the Exception clause, so an HttpResponseException keeps its
                // status code and body instead of being rewrapped as a 500; here it is only
                // logged.
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                // Remaining exceptions become a 500 with GENERIC_EXCEPTION and error code 0. These
                // include the InvalidOperationException from the key-type switch and an
                // HttpRequestException from a failed connection.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }

        /// <summary>
        /// Downloads the ADR class lookup, writes each entry into the table behind ClassiAdrDb and
        /// returns the written records. The signing and request steps repeat those of Status. After
        /// a success the body must load as a JSON array, and each element's id, code and name drive
        /// one insert or update. A second run finds each stored id and updates it, so the row count
        /// does not grow for ids already present.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/classi-adr-download")]
        public async Task<FacileJson<ClassiAdrDb>> ClassiAdr()
        {
            // As in Status, the setup check stays outside the try, so its failure is neither
            // logged nor wrapped here.
            DbUtils.RentriSetupCheck(Request);

            try
            {
                // Loaded per request with the same flags as Status. This method does not check for
                // a private key itself; that is left to the key retrieval inside the descriptor
                // below.
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                string sig_alg;

                // Only RSA and ECC certificates are accepted, and the check happens before any URL
                // is built or request made.
                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                // ADR classes come from the codifiche lookup path; the parsing below requires this
                // response to be a top-level JSON array.
                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/adr-classi";

                string jwt_id = Guid.NewGuid().ToString();

                var client = new HttpClient();

                // Empty body, hashed only for the Digest header; the GET itself carries no
                // content.
                var content = new StringContent("", Encoding.UTF8, "application/json");

                var token_handler = new JsonWebTokenHandler();

                // Same claims as Status. The ternary for SigningCredentials relies on sig_alg
                // being exactly "RS256" or "ES256", which the switch above guarantees.
                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                // The Bearer token has already been created; the digest and content type join the
                // claims next, so only the Agid token carries them.
                var request_bytes = await content.ReadAsByteArrayAsync();

                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                // Four headers go on the client: the Bearer token, the Digest, the Agid signature
                // and Accept. Each Add runs once on this new client.
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // An upstream failure stops the method before any database work, so a rejected
                    // download leaves the ClassiAdrDb table untouched.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var response_string = await response.Content.ReadAsStringAsync();

                // The wrapper is built before parsing so that rows can be appended as they are
                // written.
                var fj_response = new FacileJson<ClassiAdrDb>();

                // Chilkat's JsonArray parses the whole body in a single Load call.
                Chilkat.JsonArray objResponseArr = new Chilkat.JsonArray();

                bool b_ok = objResponseArr.Load(response_string);
                // Load reports failure by returning false, not by throwing. The check turns that
                // into an RsaException with the shared JSON-conversion message and code, and the
                // first catch makes it a 500 of type RSA_EXCEPTION.
                if (!b_ok)
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                // One connection covers the whole loop, and the using block disposes it even when
                // a write throws. No transaction is opened here, so a failure at element five
                // leaves elements one to four as written and skips the rest.
                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    obj_conn.Open();
                    // A single command is shared by Search and SqlWrite for every element and
                    // passed by ref, so either callee may reconfigure or replace it before the
                    // next use.
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    // Filled into SqlWrite's last by-ref argument; these lookup writes pass null
                    // there.
                    object obj_null = null;

                    // Elements are handled in array order. An id that appears twice in one
                    // response is searched twice, so the second occurrence can find the row the
                    // first one wrote and update it, and the later element's values remain.
                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        // Each element is read as an object; for ADR classes the id is taken as an
                        // integer.
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        // rec is passed by ref so that Search can fill it from an existing row.
                        // The DB_INSERT default set just above changes to DB_UPDATE only when
                        // Search returns true.
                        ClassiAdrDb rec = new ClassiAdrDb();

                        // Upsert by remote id: with an empty table, three elements give three
                        // inserts, and rerunning the same download gives three updates.
                        if (ClassiAdrDb.Search(ref obj_cmd, objItem.IntOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        // Only id, code and name come from the element; any other ClassiAdrDb
                        // fields keep what Search loaded, or their defaults for a new row. The
                        // write below receives obj_mess, so the one call performs either the
                        // insert or the update.
                        rec.adr_id = objItem.IntOf("id");
                        rec.adr_code = objItem.StringOf("code");
                        rec.adr_name = objItem.StringOf("name");

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, ClassiAdrDb.Write, obj_mess, ref rec, ref obj_null);

                        // Created on the first element only. For an empty array the loop never
                        // runs, no row is touched and Data stays as the constructor left it.
                        if (fj_response.Data == null)
                        {
                            fj_response.Data = new List<ClassiAdrDb>();
                        }

                        // The same rec that was written is returned, so Data mirrors the values
                        // sent to the database, in response order.
                        fj_response.Data.Add(rec);

                        // Incremented once per element on top of its initial value; starting from
                        // 0, a three-element array leaves it at 3.
                        fj_response.RecordsTotal += 1;
                    }

                    // Closed explicitly on success; on an exception the dispose at the end of the
                    // using block closes it instead.
                    obj_conn.Close();
                }

                // Reached only after every element has been written; any failure inside the loop
                // throws out, and no partial list is returned.
                return fj_response;
            }
            catch (RsaException err_driver)
            {
                // Here an RsaException can come from the JSON load check above; its code and stack
                // text go into the 500 response.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                // ODBC errors here can come from Open, Search or SqlWrite; only the first error
                // record's native code is reported, or 0 when the list is empty.
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    native_error = err_odbc.Errors[0].NativeError;
                }
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                // Certificate loading and token signing raise this type; it is logged and rethrown
                // unchanged, without an RsaResponse.
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                // Keeps an HttpResponseException's status code from being rewrapped as a 500 by
                // the Exception clause below.
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                // Anything else, such as a network failure inside GetAsync, ends as a 500 with
                // GENERIC_EXCEPTION and code 0.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }

        /// <summary>
        /// Downloads the activity lookup into the table behind AttivitaDb. Unlike every other
        /// download in this controller, it treats the remote id as a string: Search receives
        /// StringOf("id") and rat_id stores that string. Ids that are not numbers are therefore
        /// kept as they are rather than being read as integers. The rest of the flow matches
        /// ClassiAdr.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/attivita-download")]
        public async Task<FacileJson<AttivitaDb>> Attivita()
        {
            DbUtils.RentriSetupCheck(Request);

            try
            {
                // Each download reads the certificate file on its own, so calling several
                // downloads in sequence reads it once per call.
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                string sig_alg;

                // The key type decides the algorithm name, which is used both to build the
                // credentials and as the JWT alg.
                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/attivita";

                string jwt_id = Guid.NewGuid().ToString();

                var client = new HttpClient();

                // Hashing this empty content gives the same Digest for every endpoint; only the
                // jti and the token timestamps differ between requests.
                var content = new StringContent("", Encoding.UTF8, "application/json");

                var token_handler = new JsonWebTokenHandler();

                // The descriptor holds x5c, aud, iss and jti. Expires and NotBefore are not set
                // here, so the token lifetime comes from the handler's defaults.
                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                var request_bytes = await content.ReadAsByteArrayAsync();

                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                // The headers ride on this one client for its single GET.
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // A non-success answer aborts before parsing, and the activity table stays
                    // unchanged.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var response_string = await response.Content.ReadAsStringAsync();

                var fj_response = new FacileJson<AttivitaDb>();

                Chilkat.JsonArray objResponseArr = new Chilkat.JsonArray();

                // A body that does not load as a JSON array, such as a single error object, is
                // rejected before the connection is opened.
                bool b_ok = objResponseArr.Load(response_string);
                if (!b_ok)
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                // The connection opens only after parsing succeeds, so a malformed body costs no
                // database round trip.
                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    obj_conn.Open();
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    object obj_null = null;

                    // Each element leads to one Search call and one SqlWrite call.
                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        AttivitaDb rec = new AttivitaDb();

                        // The lookup is keyed by the string id. For example, an element with id
                        // "A1" is looked up as "A1", and a match switches the write to DB_UPDATE.
                        if (AttivitaDb.Search(ref obj_cmd, objItem.StringOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        // rat_id takes the same string used for the lookup, so a later run finds
                        // this row again under the same key.
                        rec.rat_id = objItem.StringOf("id");
                        rec.rat_code = objItem.StringOf("code");
                        rec.rat_name = objItem.StringOf("name");

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, AttivitaDb.Write, obj_mess, ref rec, ref obj_null);

                        if (fj_response.Data == null)
                        {
                            fj_response.Data = new List<AttivitaDb>();
                        }

                        fj_response.Data.Add(rec);

                        // Grows by one per element, so RecordsTotal matches the count in Data
                        // whenever the wrapper starts empty.
                        fj_response.RecordsTotal += 1;
                    }

                    // Closing here happens only after the last element is written; an exception
                    // skips it and relies on the using block.
                    obj_conn.Close();
                }

                // The activity rows come back in the order the service listed them.
                return fj_response;
            }
            catch (RsaException err_driver)
            {
                // A JSON load failure arrives here as an RsaException and leaves as a 500 carrying
                // its own code.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    // Only the first ODBC error record is read; any later records are not
                    // reported.
                    native_error = err_odbc.Errors[0].NativeError;
                }
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                // Logged and rethrown unchanged, so its own status handling is not altered here.
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                // Any other failure becomes a 500 with GENERIC_EXCEPTION and error code 0.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }

        /// <summary>
        /// Downloads rejection types into the table behind TipiRespingimentoDb and returns them,
        /// with the integer id stored in trs_id. If the remote list drops an entry, its local row
        /// is neither deleted nor flagged, because the loop only visits ids present in the
        /// response.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/tipi-respingimento-download")]
        public async Task<FacileJson<TipiRespingimentoDb>> TipiRespingimento()
        {
            DbUtils.RentriSetupCheck(Request);

            try
            {
                // Read fresh from the configured path and password; a certificate change needs no
                // restart to apply to this download.
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                string sig_alg;

                // RSA leads to RS256 and ECC to ES256; no other key family is signed.
                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/tipi-respingimento";

                // A per-request jti makes each pair of tokens distinct even though the digest
                // never changes.
                string jwt_id = Guid.NewGuid().ToString();

                var client = new HttpClient();

                var content = new StringContent("", Encoding.UTF8, "application/json");

                // A new handler per call, used twice: once for the Bearer token and once for the
                // Agid token.
                var token_handler = new JsonWebTokenHandler();

                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                // The bytes of the empty content feed the hash; the GET below does not transmit
                // them.
                var request_bytes = await content.ReadAsByteArrayAsync();

                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                // No explicit timeout is set, so the HttpClient default applies to this GET.
                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // Nothing has been written yet, so an upstream rejection leaves the table as
                    // it was.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var response_string = await response.Content.ReadAsStringAsync();

                var fj_response = new FacileJson<TipiRespingimentoDb>();

                Chilkat.JsonArray objResponseArr = new Chilkat.JsonArray();

                // A failed Load means the body was not a JSON array, and the method stops with an
                // RsaException before touching the database.
                bool b_ok = objResponseArr.Load(response_string);
                if (!b_ok)
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    obj_conn.Open();
                    // Search and SqlWrite share this command object across the whole loop.
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    object obj_null = null;

                    // Bounded by Size, so an empty array skips the loop and writes nothing.
                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        TipiRespingimentoDb rec = new TipiRespingimentoDb();

                        // The remote integer id is the lookup key; a hit changes the pending write
                        // from insert to update.
                        if (TipiRespingimentoDb.Search(ref obj_cmd, objItem.IntOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        // The three JSON fields overwrite what Search may have loaded into rec, so
                        // the stored row always carries the latest remote code and name.
                        rec.trs_id = objItem.IntOf("id");
                        rec.trs_code = objItem.StringOf("code");
                        rec.trs_name = objItem.StringOf("name");

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, TipiRespingimentoDb.Write, obj_mess, ref rec, ref obj_null);

                        if (fj_response.Data == null)
                        {
                            fj_response.Data = new List<TipiRespingimentoDb>();
                        }

                        fj_response.Data.Add(rec);

                        // One count per element processed, including elements that updated an
                        // existing row.
                        fj_response.RecordsTotal += 1;
                    }

                    // The explicit close runs only on the success path.
                    obj_conn.Close();
                }

                return fj_response;
            }
            catch (RsaException err_driver)
            {
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                // An RsaException, for instance from a failed JSON load, becomes a 500 with its
                // own code.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    native_error = err_odbc.Errors[0].NativeError;
                }
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                // Logged and rethrown, so the caller sees the raw CryptographicException handling
                // of Web API rather than an RsaResponse.
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                // Unexpected exceptions end as a 500 with GENERIC_EXCEPTION.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }

        /// <summary>
        /// Downloads the cross-border transport types into the table behind
        /// TrasportiTransfrontalieriDb, storing id, code and name in the ttt_ fields. The flow is
        /// the ClassiAdr pipeline with this endpoint and entity.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/tipi-trasporto-transfrontaliero-download")]
        public async Task<FacileJson<TrasportiTransfrontalieriDb>> TipiTrasportoTransfrontaliero()
        {
            DbUtils.RentriSetupCheck(Request);

            try
            {
                // Same certificate source and key flags as every action in this controller.
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                string sig_alg;

                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                // The endpoint path segment matches this action's route name.
                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/tipi-trasporto-transfrontaliero";

                string jwt_id = Guid.NewGuid().ToString();

                // New client, so no default header from another request is present when the four
                // Add calls below run.
                var client = new HttpClient();

                var content = new StringContent("", Encoding.UTF8, "application/json");

                var token_handler = new JsonWebTokenHandler();

                // Both tokens are signed with the certificate key selected by sig_alg and carry
                // the certificate itself in x5c.
                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                var request_bytes = await content.ReadAsByteArrayAsync();

                // The same Digest value as every other endpoint, because the hashed content is
                // always empty.
                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                // One GET carries both tokens and the digest in its headers.
                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // An upstream error status is passed on before parsing, so a failed call
                    // writes nothing.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var response_string = await response.Content.ReadAsStringAsync();

                var fj_response = new FacileJson<TrasportiTransfrontalieriDb>();

                Chilkat.JsonArray objResponseArr = new Chilkat.JsonArray();

                // The body must be a JSON array; an object or plain text fails Load and becomes an
                // RsaException.
                bool b_ok = objResponseArr.Load(response_string);
                if (!b_ok)
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // Opened only after a successful parse.
                    obj_conn.Open();
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    object obj_null = null;

                    // One pass over the array, in response order.
                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        TrasportiTransfrontalieriDb rec = new TrasportiTransfrontalieriDb();

                        // Lookup by the integer id from the element; a found row means DB_UPDATE.
                        if (TrasportiTransfrontalieriDb.Search(ref obj_cmd, objItem.IntOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        // The ttt_ fields receive id, code and name; nothing else comes from the
                        // element.
                        rec.ttt_id = objItem.IntOf("id");
                        rec.ttt_code = objItem.StringOf("code");
                        rec.ttt_name = objItem.StringOf("name");

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, TrasportiTransfrontalieriDb.Write, obj_mess, ref rec, ref obj_null);

                        if (fj_response.Data == null)
                        {
                            fj_response.Data = new List<TrasportiTransfrontalieriDb>();
                        }

                        fj_response.Data.Add(rec);

                        // RecordsTotal counts every element handled, whether it was inserted or
                        // updated.
                        fj_response.RecordsTotal += 1;
                    }

                    obj_conn.Close();
                }

                // Returns the rows exactly as they were written.
                return fj_response;
            }
            catch (RsaException err_driver)
            {
                // A JSON load failure or another RsaException becomes a 500 carrying that
                // exception's error code.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                // No native code is available when the driver supplies no error record, so 0 is
                // reported in that case.
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    native_error = err_odbc.Errors[0].NativeError;
                }
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                // The HttpResponseException path: logged, then rethrown with its own status.
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }

        /// <summary>
        /// Downloads the origin lookup from the provenienza path into the table behind
        /// ProvenienzeDb. Ids are integers stored in prv_id, and entries absent from the response
        /// are left untouched in the table.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/provenienze-download")]
        public async Task<FacileJson<ProvenienzeDb>> Provenienze()
        {
            DbUtils.RentriSetupCheck(Request);

            try
            {
                // The certificate is loaded again here; no instance is kept between actions.
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                string sig_alg;

                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    // Reached for any key family other than RSA or ECC, before the URL is built.
                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                // The remote path segment differs from this action's route name, which is the
                // plural form.
                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/provenienza";

                string jwt_id = Guid.NewGuid().ToString();

                // One client per request, discarded when the method ends.
                var client = new HttpClient();

                var content = new StringContent("", Encoding.UTF8, "application/json");

                var token_handler = new JsonWebTokenHandler();

                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                // Bytes of the empty JSON content, used only for the SHA-256 digest.
                var request_bytes = await content.ReadAsByteArrayAsync();

                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                // The Bearer header holds the token without signed_headers; the Agid header holds
                // the one with them.
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // The remote status and reason phrase decide the error passed back; the local
                    // table is not touched.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var response_string = await response.Content.ReadAsStringAsync();

                var fj_response = new FacileJson<ProvenienzeDb>();

                Chilkat.JsonArray objResponseArr = new Chilkat.JsonArray();

                bool b_ok = objResponseArr.Load(response_string);
                if (!b_ok)
                {
                    // Load returned false, so the body is rejected with the JSON-conversion
                    // RsaException.
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    obj_conn.Open();
                    // A single command for the whole loop, passed by ref to each helper.
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    object obj_null = null;

                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        // A blank record for each element; Search may fill it before the JSON
                        // fields overwrite it.
                        ProvenienzeDb rec = new ProvenienzeDb();

                        // An integer-id lookup decides between insert and update for each origin.
                        if (ProvenienzeDb.Search(ref obj_cmd, objItem.IntOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        // prv_id, prv_code and prv_name are the fields taken from the element.
                        rec.prv_id = objItem.IntOf("id");
                        rec.prv_code = objItem.StringOf("code");
                        rec.prv_name = objItem.StringOf("name");

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, ProvenienzeDb.Write, obj_mess, ref rec, ref obj_null);

                        if (fj_response.Data == null)
                        {
                            fj_response.Data = new List<ProvenienzeDb>();
                        }

                        fj_response.Data.Add(rec);

                        // One increment per element, so three origins add 3.
                        fj_response.RecordsTotal += 1;
                    }

                    obj_conn.Close();
                }

                // The origin rows written by this call are returned.
                return fj_response;
            }
            catch (RsaException err_driver)
            {
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    // Only the first ODBC error's native code is kept.
                    native_error = err_odbc.Errors[0].NativeError;
                }
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                // Logged and rethrown with its status intact.
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                // A generic failure becomes a 500 with code 0.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }

        /// <summary>
        /// Downloads EER codes in two signed requests and writes both lists into the table behind
        /// CodiciEerDb. The first GET stores every entry with eer_pericoloso false; the second adds
        /// pericoloso=true and rewrites each returned entry with the flag true. Only the first list
        /// goes into the response, so Data and RecordsTotal never reflect the second pass. The
        /// second pass has to follow the first, because an id returned by both ends with the flag
        /// true, whereas the reverse order would leave it false.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/codici-eer-download")]
        public async Task<FacileJson<CodiciEerDb>> CodiciEer()
        {
            DbUtils.RentriSetupCheck(Request);

            try
            {
                // The certificate for the first request; it is loaded again below for the second.
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                string sig_alg;

                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                // The first request has no query string and returns the full code list this method
                // stores first.
                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/codici-eer";

                string jwt_id = Guid.NewGuid().ToString();

                var client = new HttpClient();

                var content = new StringContent("", Encoding.UTF8, "application/json");

                var token_handler = new JsonWebTokenHandler();

                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                var request_bytes = await content.ReadAsByteArrayAsync();

                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var response_string = await response.Content.ReadAsStringAsync();

                var fj_response = new FacileJson<CodiciEerDb>();

                Chilkat.JsonArray objResponseArr = new Chilkat.JsonArray();

                // A first-pass body that does not load as an array stops the method before either
                // pass writes anything.
                bool b_ok = objResponseArr.Load(response_string);
                if (!b_ok)
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    obj_conn.Open();
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    object obj_null = null;

                    // The first pass handles every code in the unfiltered list.
                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        CodiciEerDb rec = new CodiciEerDb();

                        // Integer-id lookup; codes already stored by earlier runs are updated
                        // rather than duplicated.
                        if (CodiciEerDb.Search(ref obj_cmd, objItem.IntOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        // id, code and name come from the element; the danger flag is set
                        // explicitly on the next line.
                        rec.eer_id = objItem.IntOf("id");
                        rec.eer_code = objItem.StringOf("code");
                        rec.eer_name = objItem.StringOf("name");
                        // The flag is set false for every code received here, including those the
                        // second call will report as dangerous. Their final value therefore
                        // depends on the second pass completing.
                        rec.eer_pericoloso = false;

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, CodiciEerDb.Write, obj_mess, ref rec, ref obj_null);

                        if (fj_response.Data == null)
                        {
                            fj_response.Data = new List<CodiciEerDb>();
                        }

                        fj_response.Data.Add(rec);

                        // Counts first-pass elements only; the second pass never increments it.
                        fj_response.RecordsTotal += 1;
                    }

                    obj_conn.Close();
                }

                // Verifico l'url dei codici pericolosi EER
                certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                // The certificate is reloaded and its key type checked again for the second
                // request; sig_alg is reassigned rather than redeclared, reusing the variable from
                // the first pass.
                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                // The same lookup with pericoloso=true. The Digest still hashes only the empty
                // body, because the query string is not part of it.
                ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/codici-eer?pericoloso=true";

                // A new jti keeps the two requests' tokens distinct.
                jwt_id = Guid.NewGuid().ToString();

                // A fresh client starts with no default headers, so the four Add calls below do
                // not meet the values left by the first request.
                client = new HttpClient();

                // New empty content; its digest equals the first pass's digest.
                content = new StringContent("", Encoding.UTF8, "application/json");

                token_handler = new JsonWebTokenHandler();

                // A new descriptor is needed because Claims is a Dictionary: adding
                // "signed_headers" a second time to the first descriptor's claims would throw
                // ArgumentException for the duplicate key.
                token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                sha256 = System.Security.Cryptography.SHA256.Create();

                // Bytes of the new empty content, hashed exactly as in the first pass.
                request_bytes = await content.ReadAsByteArrayAsync();

                header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                agid_jwt = token_handler.CreateToken(token_descriptor);

                // The same four headers, now carrying the second pass's tokens and an unchanged
                // digest value.
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // A failure of the second request throws after the first pass is already
                    // written. Those rows keep eer_pericoloso false, and no list is returned.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                response_string = await response.Content.ReadAsStringAsync();


                // Replaces the first parsed array; fj_response keeps only the rows from the first
                // pass.
                objResponseArr = new Chilkat.JsonArray();

                b_ok = objResponseArr.Load(response_string);
                if (!b_ok)
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                // A second connection for the dangerous-code pass; the first was closed after its
                // loop.
                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    obj_conn.Open();
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    object obj_null = null;

                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        CodiciEerDb rec = new CodiciEerDb();

                        // For a code present in both lists, Search finds the row written in the
                        // first pass and the write becomes an update; for example, id 12 inserted
                        // with false is updated to true here.
                        if (CodiciEerDb.Search(ref obj_cmd, objItem.IntOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        rec.eer_id = objItem.IntOf("id");
                        rec.eer_code = objItem.StringOf("code");
                        rec.eer_name = objItem.StringOf("name");
                        // Every code from this list is marked dangerous; ids missing from the
                        // first list are inserted here with the flag true.
                        rec.eer_pericoloso = true;

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, CodiciEerDb.Write, obj_mess, ref rec, ref obj_null);
                    }

                    // Rows from this pass are written but not added to Data, and RecordsTotal is
                    // not incremented, so the response counts only the first list.
                    obj_conn.Close();
                }

                // Returns the first-pass rows, which carry eer_pericoloso false even where the
                // second pass has just set the stored flag to true.
                return fj_response;
            }
            catch (RsaException err_driver)
            {
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                // An RsaException from either JSON load lands here; the response does not say
                // which pass failed.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    // ODBC errors from either pass share this handler; the response does not say
                    // whether the first pass had completed.
                    native_error = err_odbc.Errors[0].NativeError;
                }
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                // A generic failure in either request or loop becomes a 500 with
                // GENERIC_EXCEPTION.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }

        /// <summary>
        /// Downloads the recovery and disposal operations from the attivita-rs lookup and stores
        /// them through OperazioniRecuperoDb, with id, code and name in the opr_ fields. The flow
        /// matches ClassiAdr step for step, including the integer id key.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/attivita-rs-download")]
        public async Task<FacileJson<OperazioniRecuperoDb>> AttivitaRecuperoSmaltimento()
        {
            DbUtils.RentriSetupCheck(Request);

            try
            {
                // Certificate reloaded for this call with ephemeral key storage.
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                string sig_alg;

                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                // The lookup segment is attivita-rs, while the route exposes it as
                // attivita-rs-download.
                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/attivita-rs";

                // A fresh jti for this request's pair of tokens.
                string jwt_id = Guid.NewGuid().ToString();

                var client = new HttpClient();

                var content = new StringContent("", Encoding.UTF8, "application/json");

                var token_handler = new JsonWebTokenHandler();

                // The descriptor's Claims dictionary receives signed_headers once, after the
                // Bearer token is built.
                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                var request_bytes = await content.ReadAsByteArrayAsync();

                // Base64 of the SHA-256 over zero bytes, prefixed with the algorithm label.
                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                // The headers sit on the client instance because the request goes through GetAsync
                // with no separate request message.
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // The remote status is passed on, and the operations table remains unchanged.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var response_string = await response.Content.ReadAsStringAsync();

                var fj_response = new FacileJson<OperazioniRecuperoDb>();

                Chilkat.JsonArray objResponseArr = new Chilkat.JsonArray();

                // A parse failure ends the call before any connection opens.
                bool b_ok = objResponseArr.Load(response_string);
                if (!b_ok)
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                // The connection lives for the whole loop and is disposed even if a write fails.
                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    obj_conn.Open();
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    object obj_null = null;

                    // Elements are written one by one; a failure midway leaves the earlier ones
                    // stored.
                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        OperazioniRecuperoDb rec = new OperazioniRecuperoDb();

                        // Found by integer id, so an existing operation is updated in place.
                        if (OperazioniRecuperoDb.Search(ref obj_cmd, objItem.IntOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        // The opr_ fields take the element's id, code and name.
                        rec.opr_id = objItem.IntOf("id");
                        rec.opr_code = objItem.StringOf("code");
                        rec.opr_name = objItem.StringOf("name");

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, OperazioniRecuperoDb.Write, obj_mess, ref rec, ref obj_null);

                        if (fj_response.Data == null)
                        {
                            fj_response.Data = new List<OperazioniRecuperoDb>();
                        }

                        fj_response.Data.Add(rec);

                        // The total follows the number of elements handled.
                        fj_response.RecordsTotal += 1;
                    }

                    obj_conn.Close();
                }

                // The stored operations are returned in response order.
                return fj_response;
            }
            catch (RsaException err_driver)
            {
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    // Native code of the first ODBC error, otherwise 0.
                    native_error = err_odbc.Errors[0].NativeError;
                }
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                // Key and certificate problems are logged here and rethrown.
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                // Any other exception becomes a 500 with error code 0.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }

        /// <summary>
        /// Downloads authorization types into the table behind TipologiaAutorizzazioniDb, storing
        /// id, code and name in the tau_ fields. Same pipeline as ClassiAdr; remote entries decide
        /// inserts and updates, and nothing is removed locally.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/tipi-autorizzazione-download")]
        public async Task<FacileJson<TipologiaAutorizzazioniDb>> TipiAutorizzazione()
        {
            DbUtils.RentriSetupCheck(Request);

            try
            {
                // The certificate is read from the configured path for this request only.
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                string sig_alg;

                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    // Unsupported key families stop the call here with InvalidOperationException.
                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                // Authorization types come from the tipi-autorizzazione lookup.
                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/tipi-autorizzazione";

                string jwt_id = Guid.NewGuid().ToString();

                var client = new HttpClient();

                var content = new StringContent("", Encoding.UTF8, "application/json");

                // One handler signs both the Authorization and the Agid tokens.
                var token_handler = new JsonWebTokenHandler();

                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                // The digest input is the empty JSON content.
                var request_bytes = await content.ReadAsByteArrayAsync();

                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                // The request goes out with the Bearer token, Digest, Agid signature and Accept
                // headers.
                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // Upstream failures are passed on before any write.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var response_string = await response.Content.ReadAsStringAsync();

                var fj_response = new FacileJson<TipologiaAutorizzazioniDb>();

                Chilkat.JsonArray objResponseArr = new Chilkat.JsonArray();

                bool b_ok = objResponseArr.Load(response_string);
                if (!b_ok)
                {
                    // The JSON-conversion RsaException is raised when the body does not load as an
                    // array.
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // Opening can fail with an OdbcException, which the ODBC catch maps to a 500.
                    obj_conn.Open();
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    object obj_null = null;

                    // One iteration per authorization type in the response.
                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        TipologiaAutorizzazioniDb rec = new TipologiaAutorizzazioniDb();

                        // An existing row with the same integer id turns the write into an update.
                        if (TipologiaAutorizzazioniDb.Search(ref obj_cmd, objItem.IntOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        // tau_id, tau_code and tau_name come from the element; other fields keep
                        // their loaded or default values.
                        rec.tau_id = objItem.IntOf("id");
                        rec.tau_code = objItem.StringOf("code");
                        rec.tau_name = objItem.StringOf("name");

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, TipologiaAutorizzazioniDb.Write, obj_mess, ref rec, ref obj_null);

                        if (fj_response.Data == null)
                        {
                            fj_response.Data = new List<TipologiaAutorizzazioniDb>();
                        }

                        fj_response.Data.Add(rec);

                        // Grows with each element written.
                        fj_response.RecordsTotal += 1;
                    }

                    obj_conn.Close();
                }

                // Returns every authorization type written by this call.
                return fj_response;
            }
            catch (RsaException err_driver)
            {
                // An RsaException, such as a JSON load failure, becomes a 500 of type
                // RSA_EXCEPTION.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    native_error = err_odbc.Errors[0].NativeError;
                }
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                // Logged with full detail, then rethrown untouched.
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                // Other errors map to GENERIC_EXCEPTION with code 0.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }

        /// <summary>
        /// Downloads the RAEE categories into the table behind RaeeDb, with the rae_ fields taking
        /// id, code and name. Same flow as ClassiAdr, including lookup by integer id and no
        /// deletion of categories the service no longer lists.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/categorie-raee-download")]
        public async Task<FacileJson<RaeeDb>> CategorieRaee()
        {
            DbUtils.RentriSetupCheck(Request);

            try
            {
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                // The signing algorithm is decided per call from the loaded certificate.
                string sig_alg;

                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                // Categories come from the categorie-raee lookup.
                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/categorie-raee";

                string jwt_id = Guid.NewGuid().ToString();

                // A new client whose default headers start empty.
                var client = new HttpClient();

                var content = new StringContent("", Encoding.UTF8, "application/json");

                var token_handler = new JsonWebTokenHandler();

                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                var request_bytes = await content.ReadAsByteArrayAsync();

                // The digest is the same for every call, since the hashed content is empty.
                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                // Authorization carries the token built without signed_headers.
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // A failure status from the service is returned through
                    // CreateHttpResponseException with its code and phrase.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var response_string = await response.Content.ReadAsStringAsync();

                var fj_response = new FacileJson<RaeeDb>();

                Chilkat.JsonArray objResponseArr = new Chilkat.JsonArray();

                // Load must succeed for the loop to run; otherwise the call ends with an
                // RsaException.
                bool b_ok = objResponseArr.Load(response_string);
                if (!b_ok)
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                // Database work starts only after a valid array is in hand.
                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    obj_conn.Open();
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    object obj_null = null;

                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        // A fresh record per element, passed by ref to Search.
                        RaeeDb rec = new RaeeDb();

                        // An integer id already present means an update.
                        if (RaeeDb.Search(ref obj_cmd, objItem.IntOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        // rae_id, rae_code and rae_name receive the element's values.
                        rec.rae_id = objItem.IntOf("id");
                        rec.rae_code = objItem.StringOf("code");
                        rec.rae_name = objItem.StringOf("name");

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, RaeeDb.Write, obj_mess, ref rec, ref obj_null);

                        if (fj_response.Data == null)
                        {
                            fj_response.Data = new List<RaeeDb>();
                        }

                        fj_response.Data.Add(rec);

                        // One per category handled.
                        fj_response.RecordsTotal += 1;
                    }

                    // Closed on success; the using block covers the failure path.
                    obj_conn.Close();
                }

                return fj_response;
            }
            catch (RsaException err_driver)
            {
                // A JSON parse failure reaches the caller as a 500 with RSA_EXCEPTION.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    native_error = err_odbc.Errors[0].NativeError;
                }
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                // Certificate and signing errors are logged and rethrown.
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                // Unexpected failures become GENERIC_EXCEPTION with code 0.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }

        /// <summary>
        /// Downloads rejection reasons into the table behind CausaliRespingimentiDb, filling the
        /// crs_ fields with id, code and name. The request, parse and upsert steps are those of
        /// ClassiAdr with this endpoint and entity.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/causali-respingimento-download")]
        public async Task<FacileJson<CausaliRespingimentiDb>> CausaliRespingimento()
        {
            DbUtils.RentriSetupCheck(Request);

            try
            {
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                string sig_alg;

                // Only RSA and ECC public keys pass; the friendly name is compared exactly.
                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                // Rejection reasons come from the causali-respingimento lookup.
                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/causali-respingimento";

                // jti is unique per call; both tokens of this request share it.
                string jwt_id = Guid.NewGuid().ToString();

                var client = new HttpClient();

                var content = new StringContent("", Encoding.UTF8, "application/json");

                var token_handler = new JsonWebTokenHandler();

                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                var request_bytes = await content.ReadAsByteArrayAsync();

                // The Digest value is built from the empty content's hash.
                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                // Bearer token first, then the Digest and the Agid signature that binds it.
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // An upstream failure is passed on with the remote status before any write.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var response_string = await response.Content.ReadAsStringAsync();

                var fj_response = new FacileJson<CausaliRespingimentiDb>();

                Chilkat.JsonArray objResponseArr = new Chilkat.JsonArray();

                bool b_ok = objResponseArr.Load(response_string);
                if (!b_ok)
                {
                    // A body that is not a JSON array raises the JSON-conversion RsaException.
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // Opened after parsing, then used for every element.
                    obj_conn.Open();
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    object obj_null = null;

                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        CausaliRespingimentiDb rec = new CausaliRespingimentiDb();

                        // An integer-id match converts the pending insert into an update.
                        if (CausaliRespingimentiDb.Search(ref obj_cmd, objItem.IntOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        // The crs_ fields receive id, code and name from the element.
                        rec.crs_id = objItem.IntOf("id");
                        rec.crs_code = objItem.StringOf("code");
                        rec.crs_name = objItem.StringOf("name");

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, CausaliRespingimentiDb.Write, obj_mess, ref rec, ref obj_null);

                        if (fj_response.Data == null)
                        {
                            fj_response.Data = new List<CausaliRespingimentiDb>();
                        }

                        fj_response.Data.Add(rec);

                        // Counts each reason processed.
                        fj_response.RecordsTotal += 1;
                    }

                    obj_conn.Close();
                }

                // The written reasons are returned to the caller.
                return fj_response;
            }
            catch (RsaException err_driver)
            {
                // An RsaException here becomes a 500 with its own code and stack text.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    native_error = err_odbc.Errors[0].NativeError;
                }
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                // Logged and rethrown unchanged.
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                // Anything unhandled above becomes a 500 with code 0.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }

        /// <summary>
        /// Downloads operation reasons from the causali-operazione lookup into the table behind
        /// CausaliOperazioniDb, storing id, code and name in the cop_ fields. Same pipeline as
        /// ClassiAdr.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/causali-operazioni-download")]
        public async Task<FacileJson<CausaliOperazioniDb>> CausaliOperazioni()
        {
            DbUtils.RentriSetupCheck(Request);

            try
            {
                // The certificate is loaded fresh, with its private key kept in memory only.
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                string sig_alg;

                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                // The remote segment is causali-operazione, while the route uses
                // causali-operazioni.
                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/causali-operazione";

                string jwt_id = Guid.NewGuid().ToString();

                var client = new HttpClient();

                // Empty JSON content, read only for hashing and for the signed content type.
                var content = new StringContent("", Encoding.UTF8, "application/json");

                var token_handler = new JsonWebTokenHandler();

                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                // The bytes read here are the empty body.
                var request_bytes = await content.ReadAsByteArrayAsync();

                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                // A single GET with all four headers.
                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // A non-success status is passed on, and no row is written.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var response_string = await response.Content.ReadAsStringAsync();

                var fj_response = new FacileJson<CausaliOperazioniDb>();

                Chilkat.JsonArray objResponseArr = new Chilkat.JsonArray();

                bool b_ok = objResponseArr.Load(response_string);
                if (!b_ok)
                {
                    // Raised when the body fails to load as a JSON array.
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    obj_conn.Open();
                    // Each helper receives this one command by ref for the whole loop.
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    object obj_null = null;

                    // Stops at Size; an empty array writes nothing and leaves the counts
                    // unchanged.
                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        CausaliOperazioniDb rec = new CausaliOperazioniDb();

                        // Existing operation reasons with the same integer id are updated.
                        if (CausaliOperazioniDb.Search(ref obj_cmd, objItem.IntOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        // The cop_ fields take id, code and name; other fields keep their loaded
                        // or default values.
                        rec.cop_id = objItem.IntOf("id");
                        rec.cop_code = objItem.StringOf("code");
                        rec.cop_name = objItem.StringOf("name");

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, CausaliOperazioniDb.Write, obj_mess, ref rec, ref obj_null);

                        if (fj_response.Data == null)
                        {
                            fj_response.Data = new List<CausaliOperazioniDb>();
                        }

                        fj_response.Data.Add(rec);

                        // Incremented for each reason written.
                        fj_response.RecordsTotal += 1;
                    }

                    obj_conn.Close();
                }

                // Returns the written operation reasons.
                return fj_response;
            }
            catch (RsaException err_driver)
            {
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                // The native error is read from the first ODBC error only.
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    native_error = err_odbc.Errors[0].NativeError;
                }
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                // Logged, then rethrown with its own status.
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }

        /// <summary>
        /// Downloads hazard characteristics into the table behind CaratteristicheDb, with id, code
        /// and name in the cap_ fields. Same pipeline as ClassiAdr; characteristics missing from
        /// the response stay in the table unchanged.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/caratteristiche-pericolo-download")]
        public async Task<FacileJson<CaratteristicheDb>> CaratteristichePericolo()
        {
            DbUtils.RentriSetupCheck(Request);

            try
            {
                // The certificate is read from disk for this request.
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                string sig_alg;

                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                // Hazard characteristics come from the caratteristiche-pericolo lookup.
                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/caratteristiche-pericolo";

                string jwt_id = Guid.NewGuid().ToString();

                var client = new HttpClient();

                var content = new StringContent("", Encoding.UTF8, "application/json");

                var token_handler = new JsonWebTokenHandler();

                // x5c, audience, issuer, jti and the signing key are shared by both tokens.
                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                var request_bytes = await content.ReadAsByteArrayAsync();

                // The digest label plus the Base64 hash of the empty body.
                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                // Accept lists both JSON media types; only success bodies are read.
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // An upstream error is passed on before any database access.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var response_string = await response.Content.ReadAsStringAsync();

                var fj_response = new FacileJson<CaratteristicheDb>();

                Chilkat.JsonArray objResponseArr = new Chilkat.JsonArray();

                bool b_ok = objResponseArr.Load(response_string);
                if (!b_ok)
                {
                    // A body that is not an array ends the call with the JSON-conversion
                    // RsaException.
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    obj_conn.Open();
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    // Null is passed by ref as SqlWrite's extra argument.
                    object obj_null = null;

                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        CaratteristicheDb rec = new CaratteristicheDb();

                        // Matched on the integer id; a hit means DB_UPDATE.
                        if (CaratteristicheDb.Search(ref obj_cmd, objItem.IntOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        // The cap_ fields receive the element's id, code and name.
                        rec.cap_id = objItem.IntOf("id");
                        rec.cap_code = objItem.StringOf("code");
                        rec.cap_name = objItem.StringOf("name");

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, CaratteristicheDb.Write, obj_mess, ref rec, ref obj_null);

                        if (fj_response.Data == null)
                        {
                            fj_response.Data = new List<CaratteristicheDb>();
                        }

                        fj_response.Data.Add(rec);

                        // One count per characteristic handled.
                        fj_response.RecordsTotal += 1;
                    }

                    // Explicit close on the success path.
                    obj_conn.Close();
                }

                // Returns the characteristics as written.
                return fj_response;
            }
            catch (RsaException err_driver)
            {
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    native_error = err_odbc.Errors[0].NativeError;
                }
                // Only the first ODBC error record's native code is reported.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                // A cryptographic failure is logged and rethrown unchanged.
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                // Other exceptions map to GENERIC_EXCEPTION with code 0.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }

        /// <summary>
        /// Downloads the materials lookup into the table behind MaterialiDb, filling the mat_
        /// fields with id, code and name. Same pipeline as ClassiAdr, keyed by integer id.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/materiali-download")]
        public async Task<FacileJson<MaterialiDb>> Materiali()
        {
            DbUtils.RentriSetupCheck(Request);

            try
            {
                // A fresh certificate load per call; a changed file applies to the next download.
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                string sig_alg;

                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                // Materials come from the materiali lookup.
                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/materiali";

                // The jti for this request's two tokens.
                string jwt_id = Guid.NewGuid().ToString();

                var client = new HttpClient();

                var content = new StringContent("", Encoding.UTF8, "application/json");

                var token_handler = new JsonWebTokenHandler();

                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                // The bytes of the empty content, hashed for the Digest.
                var request_bytes = await content.ReadAsByteArrayAsync();

                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                // The Bearer header uses the token built before signed_headers was added.
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // A failure status is passed on before the materials table is touched.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var response_string = await response.Content.ReadAsStringAsync();

                var fj_response = new FacileJson<MaterialiDb>();

                Chilkat.JsonArray objResponseArr = new Chilkat.JsonArray();

                bool b_ok = objResponseArr.Load(response_string);
                if (!b_ok)
                {
                    // Raised when Load fails on the response body.
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    obj_conn.Open();
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    // Null is handed to SqlWrite's ref parameter for every element.
                    object obj_null = null;

                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        MaterialiDb rec = new MaterialiDb();

                        // An integer-id hit updates the existing material.
                        if (MaterialiDb.Search(ref obj_cmd, objItem.IntOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        // The mat_ fields take the element's id, code and name.
                        rec.mat_id = objItem.IntOf("id");
                        rec.mat_code = objItem.StringOf("code");
                        rec.mat_name = objItem.StringOf("name");

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, MaterialiDb.Write, obj_mess, ref rec, ref obj_null);

                        if (fj_response.Data == null)
                        {
                            fj_response.Data = new List<MaterialiDb>();
                        }

                        fj_response.Data.Add(rec);

                        // Incremented per material.
                        fj_response.RecordsTotal += 1;
                    }

                    obj_conn.Close();
                }

                // Returns the materials written in this call.
                return fj_response;
            }
            catch (RsaException err_driver)
            {
                // An RsaException becomes a 500 with RSA_EXCEPTION and its own code.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    native_error = err_odbc.Errors[0].NativeError;
                }
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                // Logged with its stack trace, then rethrown.
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                // Unexpected failures become a 500 with code 0.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }

        /// <summary>
        /// Downloads physical states into the table behind StatoFisicoDb, storing id, code and name
        /// in the stf_ fields. It is the last copy of the ClassiAdr pipeline in this controller,
        /// keyed by integer id and leaving states absent from the response untouched.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/stati-fisici-download")]
        public async Task<FacileJson<StatoFisicoDb>> StatiFisici()
        {
            DbUtils.RentriSetupCheck(Request);

            try
            {
                // The certificate is loaded per request, with its key kept in memory.
                var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.MachineKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet
                );

                string sig_alg;

                switch (certificate.PublicKey.Oid.FriendlyName)
                {
                    case "RSA":
                        sig_alg = "RS256";
                        break;

                    case "ECC":
                        sig_alg = "ES256";
                        break;

                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                // Physical states come from the stati-fisici lookup.
                string ApiUrl = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/stati-fisici";

                string jwt_id = Guid.NewGuid().ToString();

                var client = new HttpClient();

                // Empty JSON content whose bytes and content type are signed, though the GET does
                // not send it.
                var content = new StringContent("", Encoding.UTF8, "application/json");

                var token_handler = new JsonWebTokenHandler();

                var token_descriptor = new SecurityTokenDescriptor()
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>()
                    {
                        { "x5c", new[] { Convert.ToBase64String(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>()
                        {
                            { "jti", jwt_id }
                        },
                    SigningCredentials =
                        sig_alg == "RS256" ?
                            new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), sig_alg)
                            : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), sig_alg)
                };

                // Genero il token per l'Authorization
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione del Digest header
                SHA256 sha256 = System.Security.Cryptography.SHA256.Create();

                // The bytes read here are always empty.
                var request_bytes = await content.ReadAsByteArrayAsync();

                string header_digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(request_bytes));

                // https://rentri.github.io/v1.0/#_generazione_dellheader_agid_jwt_signature
                token_descriptor.Claims.Add(
                    "signed_headers",
                    new Dictionary<string, string>()
                        {
                            { "digest", header_digest },
                            { "content-type", content.Headers.ContentType?.ToString() }
                        }
                );

                // Genero il token per l'Agid_JWT signature
                string agid_jwt = token_handler.CreateToken(token_descriptor);

                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
                client.DefaultRequestHeaders.Add("Digest", header_digest);
                client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jwt);
                // Accept is the last of the four headers added before the GET.
                client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                var response = await client.GetAsync(ApiUrl);

                if (!response.IsSuccessStatusCode)
                {
                    // A remote failure ends the call with the upstream status, and nothing is
                    // written.
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }

                var response_string = await response.Content.ReadAsStringAsync();

                var fj_response = new FacileJson<StatoFisicoDb>();

                Chilkat.JsonArray objResponseArr = new Chilkat.JsonArray();

                bool b_ok = objResponseArr.Load(response_string);
                if (!b_ok)
                {
                    // A body that does not load as a JSON array becomes the JSON-conversion
                    // RsaException.
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                using (OdbcConnection obj_conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // Opened after a valid parse; an OdbcException from Open reaches the ODBC
                    // catch.
                    obj_conn.Open();
                    OdbcCommand obj_cmd = new OdbcCommand() { Connection = obj_conn };
                    object obj_null = null;

                    for (int i = 0; i < objResponseArr.Size; i++)
                    {
                        Chilkat.JsonObject objItem = objResponseArr.ObjectAt(i);

                        // Verifico se esiste il record
                        DbMessage obj_mess = DbMessage.DB_INSERT;

                        StatoFisicoDb rec = new StatoFisicoDb();

                        // A match on the integer id makes this an update.
                        if (StatoFisicoDb.Search(ref obj_cmd, objItem.IntOf("id"), ref rec))
                        {
                            obj_mess = DbMessage.DB_UPDATE;
                        }

                        // The stf_ fields receive id, code and name from the element.
                        rec.stf_id = objItem.IntOf("id");
                        rec.stf_code = objItem.StringOf("code");
                        rec.stf_name = objItem.StringOf("name");

                        // Effettuo la insert
                        DbUtils.SqlWrite(ref obj_cmd, StatoFisicoDb.Write, obj_mess, ref rec, ref obj_null);

                        if (fj_response.Data == null)
                        {
                            fj_response.Data = new List<StatoFisicoDb>();
                        }

                        fj_response.Data.Add(rec);

                        // Counts each physical state processed.
                        fj_response.RecordsTotal += 1;
                    }

                    obj_conn.Close();
                }

                // Returns the physical states as they were written.
                return fj_response;
            }
            catch (RsaException err_driver)
            {
                RsaResponse err_resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err_driver.GetError(), err_driver.Message,
                    err_driver.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (OdbcException err_odbc)
            {
                // The first ODBC error's native code, or 0 when there is none.
                int native_error = 0;
                if (err_odbc.Errors.Count > 0)
                {
                    native_error = err_odbc.Errors[0].NativeError;
                }
                RsaResponse err_resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, err_odbc.Message, err_odbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
            catch (System.Security.Cryptography.CryptographicException err_crittog)
            {
                Log.Error("Generata CryptographicException non gestita : " + err_crittog.GetType().FullName + ": " +
                          err_crittog.Message + "\n" + err_crittog.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.HttpException err_html)
            {
                Log.Error(
                    "Generata HttpException non gestita : " + err_html.GetType().FullName + ": " + err_html.Message +
                    "\n" + err_html.StackTrace + "\n\n");
                throw;
            }
            catch (System.Web.Http.HttpResponseException err_http)
            {
                // Logged and rethrown so that its status code is kept.
                Log.Error("Generata HttpResponseException non gestita : " + err_http.GetType().FullName + ": " +
                          err_http.Message + "\n" + err_http.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err_generic)
            {
                // Everything else becomes a 500 with GENERIC_EXCEPTION and code 0.
                RsaResponse err_resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err_generic.Message,
                    err_generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_resp);
            }
        }
    }

}
