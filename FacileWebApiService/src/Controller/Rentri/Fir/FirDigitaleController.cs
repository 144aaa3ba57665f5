/*
 * Exposes HTTP GET endpoints for digital forms. One endpoint builds a prefilled blank record from
 * the local ODBC database. Three endpoints call the remote service whose base URL is configured as
 * RentriUrl. Each remote call loads the configured certificate, signs two JWTs with its private
 * key, sends them in headers with a SHA-256 digest of an empty body, and wraps the JSON reply in a
 * FacileJson envelope. All four map failures to RsaResponse errors in the same way, and only Blank
 * touches the database.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri;
using FacileWebApiService.Models.Rentri.Fir;
using FacileWebApiService.ViewModel.Rentri;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using Serilog;

namespace FacileWebApiService.Controller.Rentri.Fir {
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public partial class FirDigitaleController : RsaApiController {

        #region margins print pdf file for fir footer
        private const float Xoffset = 0;
        private const float Yoffset = -2;
        #endregion

        /// <summary>
        /// Returns a single unsaved record with the next free frd_id and defaults taken from lookup
        /// tables. Nothing is written to admin.firdigitale, so two callers that ask at the same
        /// time get the same id.
        /// </summary>
        [HttpGet]
        [Route("api/fir/fir-digitale/blank")]
        public FacileJson<FirDigitaleDb> Blank() {
            try {
                FacileJson<FirDigitaleDb> json_response = new FacileJson<FirDigitaleDb>();
                using (OdbcConnection db = new OdbcConnection(DbUtils.GetConnectionString())) {
                    // Open the connection
                    db.Open();
                    OdbcCommand db_command = new OdbcCommand {
                        Connection = db
                    };

                    // frd_id starts at 1 so that adding the current maximum gives the next id:
                    // with a maximum of 41 the result is 42, and with an empty table COALESCE
                    // yields 0, so the result is 1.
                    FirDigitaleDb firDigitaleBlank = new FirDigitaleDb {
                        frd_id = 1,
                        frd_data_creazione = DateTime.Now
                    };

                    #region Setup del codice frd_id
                    db_command.CommandText =
                        DbUtils.QueryAdapt("SELECT COALESCE(MAX(frd_id),0) AS codice FROM admin.firdigitale ");
                    // The aggregate returns exactly one row, so the loop adds the maximum only
                    // once.
                    OdbcDataReader readerFrdId = db_command.ExecuteReader();
                    while (readerFrdId.Read()) {
                        firDigitaleBlank.frd_id += readerFrdId.GetInt32(readerFrdId.GetOrdinal("codice"));
                    }

                    // The reader must be closed before db_command runs another query on the same
                    // connection.
                    readerFrdId.Close();
                    #endregion

                    #region Ricerca codice cliente per trasportatore (cosa per cosa importo')
                    ClientiDb clienteDb = new ClientiDb();
                    // The client is looked up by the fiscal code held in the configured
                    // certificate issuer. If none matches, the destination fields stay at their
                    // defaults.
                    if (ClientiDb.SearchCodfis(ref db_command, DbUtils.GetStartupOptions().RentriCertIssuer, ref clienteDb)) {
                        firDigitaleBlank.frd_dst_cli = clienteDb.cli_codice;
                        firDigitaleBlank.dst_desc = clienteDb.cli_desc;
                        firDigitaleBlank.dst_codfis = clienteDb.cli_codfis;
                        firDigitaleBlank.dst_albo_gest_amb = clienteDb.cli_albo_gest_amb;

                        #region Ricerca codice destinazione
                        // Parameters must be cleared because db_command is shared with the earlier
                        // search, which may have left parameters that would be bound to these two
                        // placeholders.
                        db_command.Parameters.Clear();
                        db_command.CommandText = DbUtils.QueryAdapt("SELECT * from admin.destina1 WHERE dst_rel = ? AND dst_cli_for = ? ORDER BY dst_codice");
                        // Parameters are bound by position to the ? placeholders, so their order
                        // must match the query: dst_rel first, then dst_cli_for.
                        db_command.Parameters.Add("@rel", OdbcType.Int).Value = 0;
                        db_command.Parameters.Add("@cli_for", OdbcType.Int).Value = clienteDb.cli_codice;
                        OdbcDataReader readerDestinazione = db_command.ExecuteReader();

                        while (readerDestinazione.Read()) {
                            DestinatariDb dstDestinazioneDb = new DestinatariDb();
                            DbUtils.SqlRead<DestinatariDb>(ref readerDestinazione, ref dstDestinazioneDb);
                        }

                        readerDestinazione.Close();
                        #endregion
                    }
                    #endregion

                    #region ricerca provenienza (per non mettere null)
                    ProvenienzeDb provenienzeDb = new ProvenienzeDb();
                    // The lookup is done by key 2. If it finds nothing, frd_prv and the prv fields
                    // keep their defaults.
                    if (ProvenienzeDb.Search(ref db_command, 2, ref provenienzeDb)) {
                        firDigitaleBlank.frd_prv = provenienzeDb.prv_id;
                        firDigitaleBlank.prv_code = provenienzeDb.prv_code;
                        firDigitaleBlank.prv_name = provenienzeDb.prv_name;
                    }
                    #endregion

                    #region ricerca stato fisico (per non mettere null)
                    StatoFisicoDb statoFisicoDb = new StatoFisicoDb();
                    // This works like the provenance lookup: if key 2 is not found, the
                    // physical-state fields keep their defaults.
                    if (StatoFisicoDb.Search(ref db_command, 2, ref statoFisicoDb)) {
                        firDigitaleBlank.frd_stf = statoFisicoDb.stf_id;
                        firDigitaleBlank.stf_code = statoFisicoDb.stf_code;
                        firDigitaleBlank.stf_name = statoFisicoDb.stf_name;
                    }
                    #endregion

                    db.Close();

                    #region Preparazione risposta json
                    // The null check creates the list only when the envelope does not already have
                    // one, so the Add below cannot fail on a null list.
                    if (json_response.Data == null)
                        json_response.Data = new List<FirDigitaleDb>();
                    json_response.Data.Add(firDigitaleBlank);
                    json_response.RecordsTotal += 1;
                    #endregion
                }
                return json_response;
            } catch (RsaException notUsed) {
                // RsaException carries its own error code and stack trace, and both are passed on
                // in the 500 response.
                RsaResponse error_response = new RsaResponse(
                    ExceptionsType.RSA_EXCEPTION, 
                    notUsed.GetError(), 
                    notUsed.Message, 
                    notUsed.GetStackTrace()
                );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error_response);
            }
            catch (OdbcException db_exc) {
                // The native code of the first ODBC error is reported, or 0 when the exception
                // carries no errors.
                int native_error = 0;
                if (db_exc.Errors.Count > 0)
                    native_error = db_exc.Errors[0].NativeError;

                RsaResponse error_response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, db_exc.Message, db_exc.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error_response);
            }
            catch (HttpResponseException http_response_abort_exc) {
                // An HttpResponseException thrown inside the try is logged and rethrown unchanged.
                // This clause must stay ahead of the Exception clause, or that exception would be
                // wrapped into a generic 500.
                Log.Error("Generata HttpResponseException non gestita : " + http_response_abort_exc.GetType().FullName + ": " + http_response_abort_exc.Message + "\n" +
                    http_response_abort_exc.StackTrace + "\n\n");
                throw;
            } 
            catch (Exception exc) {
                // Anything else becomes a 500 with error code 0.
                RsaResponse error_response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error_response);
            }
        }

        /// <summary>
        /// Lists forms for the configured site, optionally filtered by block code, creation and
        /// issue date ranges, form number and state. Empty strings and null dates add no filter.
        /// </summary>
        [HttpGet]
        [Route("api/fir/fir-digitale/get")]
        public async Task<FacileJson<FirDigitaleGetModel>> GetFir(string codice_blocco = "", DateTime? data_creazione_da = null, DateTime? data_creazione_a = null, 
            DateTime? data_emissione_da = null, DateTime? data_emissione_a = null, string numero_fir = "", string stato = "") {
            try {
                #region carico le informazioni del certificato
                // EphemeralKeySet keeps the private key in memory for this call only, so it is not
                // persisted to the machine key store. The certificate is reloaded on every
                // request.
                X509Certificate2 certificateRentri = new X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet
                );

                string algo_sha = "";
                // The JWT algorithm follows the key type: RSA signs with RS256 and ECC with ES256.
                // Any other key throws an InvalidOperationException, which reaches the generic 500
                // handler.
                if (certificateRentri.PublicKey.Oid.FriendlyName == "RSA")
                    algo_sha = "RS256";
                else if (certificateRentri.PublicKey.Oid.FriendlyName == "ECC")
                    algo_sha = "ES256";
                else
                    throw new InvalidOperationException("Unsupported key algorithm");
                #endregion

                #region variabili
                // The base query always carries num_iscr_sito, so every filter below can be
                // appended with a leading &.
                string api = DbUtils.GetStartupOptions().RentriUrl + "/formulari/v1.0/?num_iscr_sito=" + DbUtils.GetStartupOptions().RentriNumIscizioneSito;
                #endregion

                #region jti
                // genera il GUID della richiesta (in questo modo ogni richiesta sarà unica)
                Guid correlationId = Guid.NewGuid();
                // Both tokens built below share this jti, and a new one is made for each request.
                string jti = correlationId.ToString();
                #endregion

                #region filtri
                if (!String.IsNullOrWhiteSpace(codice_blocco))
                    api += "&codice_blocco=" + HttpUtility.UrlEncode(codice_blocco);
                // Dates use the round-trip "O" format, which is ISO 8601 with fractional seconds
                // and offset or Kind. They are then URL-encoded, so for example the + sign of an
                // offset survives.
                if (data_creazione_da != null)
                    api += "&data_creazione_da=" + HttpUtility.UrlEncode(data_creazione_da.Value.ToString("O"));
                if (data_creazione_a != null)
                    api += "&data_creazione_a=" + HttpUtility.UrlEncode(data_creazione_a.Value.ToString("O"));
                if (data_emissione_da != null)
                    api += "&data_emissione_da=" + HttpUtility.UrlEncode(data_emissione_da.Value.ToString("O"));
                if (data_emissione_a != null)
                    api += "&data_emissione_a=" + HttpUtility.UrlEncode(data_emissione_a.Value.ToString("O"));
                if (!String.IsNullOrWhiteSpace(numero_fir))
                    api += "&numero_fir=" + HttpUtility.UrlEncode(numero_fir);
                // The query parameter is named stati, even though the method argument is stato.
                if (!String.IsNullOrWhiteSpace(stato))
                    api += "&stati=" + HttpUtility.UrlEncode(stato);
                #endregion
                
                #region authentication
                // crea la StringContent per generare l'hash
                StringContent content = new StringContent("", System.Text.Encoding.UTF8, "application/json");

                // crea l'handler per la creazione del token JWT
                JsonWebTokenHandler token_handler = new JsonWebTokenHandler();

                // The x5c header carries the DER certificate in base64, so the receiver can check
                // the signature against the same certificate that made it.
                SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor {
                    // abbiamo desunto queste informazioni dal certificato preventivamente caricato
                    AdditionalHeaderClaims = new Dictionary<string, object> {
                        { "x5c", new[] { Convert.ToBase64String(certificateRentri.Export(X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> {
                        {"jti", jti}
                    },
                    SigningCredentials = algo_sha == "RS256" 
                        ? new SigningCredentials(new RsaSecurityKey(certificateRentri.GetRSAPrivateKey()), algo_sha) 
                        : new SigningCredentials(new ECDsaSecurityKey(certificateRentri.GetECDsaPrivateKey()), algo_sha)
                };

                // crea il token per l'autenticazione
                string id_auth = token_handler.CreateToken(token_descriptor);

                // SHA-256 obbligatorio
                System.Security.Cryptography.SHA256 hash_sha256 = System.Security.Cryptography.SHA256.Create();
                // The body is empty, so the digest is the SHA-256 of zero bytes in base64. The
                // Digest header and the signed_headers claim must carry this same value.
                byte[] data_hash = await content.ReadAsByteArrayAsync();
                string digest = $"SHA-256="+ Convert.ToBase64String(hash_sha256.ComputeHash(data_hash));

                // simula l'inserimento di signed_headers per la corretta costruzione dell'onboarding
                Dictionary<string, string> signed_headers = new Dictionary<string, string> {
                    { "digest", digest },
                    { "content-type", content.Headers.ContentType?.ToString() }
                };
                
                // crea un'ulteriore aggiunta al token
                token_descriptor.Claims.Add("signed_headers", signed_headers);

                // crea il token per l'onboarding
                string id_onboarding = token_handler.CreateToken(token_descriptor);
                #endregion
                    
                #region test per fir digitale GET
                // A new HttpClient is built per call, and all headers go on DefaultRequestHeaders
                // because the GET has no body content.
                HttpClient http_client = new HttpClient {
                    DefaultRequestHeaders = {
                        { "Authorization", "Bearer " + id_auth },
                        { "Digest", digest },
                        { "Agid-JWT-Signature", id_onboarding },
                        { "Accept", "application/json, application/problem+json" }
                    }
                };
                HttpResponseMessage res = await http_client.GetAsync(api);
                string res_body = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode) {
                    // On failure the remote body is written to the Log folder, overwriting the
                    // previous file. The remote status code and reason phrase are then passed back
                    // to the caller.
                    File.WriteAllText(DbUtils.GetProgramPath() + "\\Log\\EsitoGetFirDigitale.json", res_body);
                    throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                }
                // The raw body is wrapped as the value of a data property, so that a top-level
                // JSON array deserializes into FirDigitaleGet.data. For example, [{...},{...}]
                // becomes {"data": [{...},{...}]} and gives two items.
                res_body = "{\"data\": " + res_body + "}";
                // System.Text.Json matches property names case-sensitively by default, so the
                // model names must match the remote JSON exactly.
                FirDigitaleGet response_deserialized = System.Text.Json.JsonSerializer.Deserialize<FirDigitaleGet>(res_body);
                FacileJson<FirDigitaleGetModel> response = new FacileJson<FirDigitaleGetModel>();

                if (response.Data == null)
                    response.Data = new List<FirDigitaleGetModel>();
                // RecordsTotal counts the items copied, so an empty array returns an empty list
                // with a total of 0.
                foreach (var item in response_deserialized.data) {
                    response.Data.Add(item);
                    response.RecordsTotal += 1;
                }
                return response;
                #endregion
            } catch (RsaException notUsed) {
                RsaResponse error_response = new RsaResponse(
                    ExceptionsType.RSA_EXCEPTION, 
                    notUsed.GetError(), 
                    notUsed.Message, notUsed.GetStackTrace()
                );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error_response);
            } 
            catch (OdbcException db_exc) {
                // The native code of the first ODBC error is reported, or 0 when the exception has
                // none.
                int native_error = 0;
                if (db_exc.Errors.Count > 0)
                    native_error = db_exc.Errors[0].NativeError;

                RsaResponse error_response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, db_exc.Message, db_exc.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error_response);
            }
            catch (HttpResponseException http_response_abort_exc) {
                // This clause also catches the HttpResponseException thrown above for a
                // non-success status, so the remote status is logged and kept rather than replaced
                // by a 500.
                Log.Error("Generata HttpResponseException non gestita : " + http_response_abort_exc.GetType().FullName + ": " + http_response_abort_exc.Message + "\n" +
                    http_response_abort_exc.StackTrace + "\n\n");
                throw;
            }
            catch (Exception exc) {
                RsaResponse error_response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error_response);
            }
        }

        [HttpGet]
        [Route("api/fir/fir-digitale/getcredentials/{cred_id}")]
        public async Task<FacileJson<CertInfoResponse>> GetCredentials(string cred_id) {
            try {
                #region carico le informazioni del certificato
                X509Certificate2 certificateRentri = new X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet
                );

                string algo_sha = "";
                if (certificateRentri.PublicKey.Oid.FriendlyName == "RSA")
                    algo_sha = "RS256";
                else if (certificateRentri.PublicKey.Oid.FriendlyName == "ECC")
                    algo_sha = "ES256";
                else
                    throw new InvalidOperationException("Unsupported key algorithm");
                #endregion

                #region variabili
                // cred_id is URL-encoded into the query string, so reserved characters in it
                // cannot split the query.
                string api = DbUtils.GetStartupOptions().RentriUrl + "/ca-rentri/v1.0/credentials/info?credentials_id=" + HttpUtility.UrlEncode(cred_id);
                #endregion

                #region jti
                // genera il GUID della richiesta (in questo modo ogni richiesta sarà unica)
                Guid correlationId = Guid.NewGuid();
                string jti = correlationId.ToString();
                #endregion

                #region authentication
                // crea la StringContent per generare l'hash
                StringContent content = new StringContent("", System.Text.Encoding.UTF8, "application/json");

                // crea l'handler per la creazione del token JWT
                JsonWebTokenHandler token_handler = new JsonWebTokenHandler();

                SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor {
                    // abbiamo desunto queste informazioni dal certificato preventivamente caricato
                    AdditionalHeaderClaims = new Dictionary<string, object> {
                        { "x5c", new[] { Convert.ToBase64String(certificateRentri.Export(X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> {
                        {"jti", jti}
                    },
                    SigningCredentials = algo_sha == "RS256" 
                        ? new SigningCredentials(new RsaSecurityKey(certificateRentri.GetRSAPrivateKey()), algo_sha) 
                        : new SigningCredentials(new ECDsaSecurityKey(certificateRentri.GetECDsaPrivateKey()), algo_sha)
                };

                // crea il token per l'autenticazione
                string id_auth = token_handler.CreateToken(token_descriptor);

                // SHA-256 obbligatorio
                System.Security.Cryptography.SHA256 hash_sha256 = System.Security.Cryptography.SHA256.Create();
                byte[] data_hash = await content.ReadAsByteArrayAsync();
                string digest = $"SHA-256="+ Convert.ToBase64String(hash_sha256.ComputeHash(data_hash));

                // simula l'inserimento di signed_headers per la corretta costruzione dell'onboarding
                Dictionary<string, string> signed_headers = new Dictionary<string, string> {
                    { "digest", digest },
                    { "content-type", content.Headers.ContentType?.ToString() }
                };
                
                // crea un'ulteriore aggiunta al token
                token_descriptor.Claims.Add("signed_headers", signed_headers);

                // crea il token per l'onboarding
                string id_onboarding = token_handler.CreateToken(token_descriptor);
                #endregion
                    
                #region test per fir digitale GET
                HttpClient http_client = new HttpClient {
                    DefaultRequestHeaders = {
                        { "Authorization", "Bearer " + id_auth },
                        { "Digest", digest },
                        { "Agid-JWT-Signature", id_onboarding },
                        { "Accept", "application/json, application/problem+json" }
                    }
                };
                HttpResponseMessage res = await http_client.GetAsync(api);
                string res_body = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode) {
                    // The error body goes to EsitoPostFirDigitale.json, which is overwritten on
                    // each failed call.
                    File.WriteAllText(DbUtils.GetProgramPath() + "\\Log\\EsitoPostFirDigitale.json", res_body);
                    throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                }
                // The reply is one JSON object, so it is deserialized directly, without the data
                // wrapper that GetFir uses.
                CertInfoResponse response_deserialized = System.Text.Json.JsonSerializer.Deserialize<CertInfoResponse>(res_body);
                FacileJson<CertInfoResponse> response = new FacileJson<CertInfoResponse>();

                if (response.Data == null)
                    response.Data = new List<CertInfoResponse>();
                response.Data.Add(response_deserialized);
                response.RecordsTotal += 1;
                return response;
                #endregion
            } catch (RsaException notUsed) {
                RsaResponse error_response = new RsaResponse(
                    ExceptionsType.RSA_EXCEPTION, 
                    notUsed.GetError(), 
                    notUsed.Message, 
                    notUsed.GetStackTrace()
                );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error_response);
            } 
            catch (OdbcException db_exc) {
                int native_error = 0;
                if (db_exc.Errors.Count > 0)
                    native_error = db_exc.Errors[0].NativeError;

                RsaResponse error_response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, db_exc.Message, db_exc.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error_response);
            }
            catch (HttpResponseException http_response_abort_exc) {
                Log.Error("Generata HttpResponseException non gestita : " + http_response_abort_exc.GetType().FullName + ": " + http_response_abort_exc.Message + "\n" +
                    http_response_abort_exc.StackTrace + "\n\n");
                throw;
            }
            catch (Exception exc) {
                RsaResponse error_response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error_response);
            }
        }

        /// <summary>
        /// Fetches one form by its number from the remote service, with the same certificate,
        /// tokens and digest as GetFir.
        /// </summary>
        [HttpGet]
        [Route("api/fir/fir-digitale/getbyid/{numero_fir}")]
        public async Task<FacileJson<FirDigitaleGetById>> GetByIdFir(string numero_fir) {
            try {
                #region carico le informazioni del certificato
                X509Certificate2 certificateRentri = new X509Certificate2(
                    DbUtils.GetStartupOptions().RentriCertPath,
                    DbUtils.GetStartupOptions().RentriCertPassword,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet
                );

                string algo_sha = "";
                if (certificateRentri.PublicKey.Oid.FriendlyName == "RSA")
                    algo_sha = "RS256";
                else if (certificateRentri.PublicKey.Oid.FriendlyName == "ECC")
                    algo_sha = "ES256";
                else
                    throw new InvalidOperationException("Unsupported key algorithm");
                #endregion

                #region variabili
                // The number is percent-escaped as a single path segment. A null number becomes an
                // empty string, so the URL ends at the collection path.
                string api = DbUtils.GetStartupOptions().RentriUrl + "/formulari/v1.0/" + Uri.EscapeDataString(numero_fir ?? "");
                #endregion

                #region jti
                // genera il GUID della richiesta (in questo modo ogni richiesta sarà unica)
                Guid correlationId = Guid.NewGuid();
                string jti = correlationId.ToString();
                #endregion

                #region authentication
                // crea la StringContent per generare l'hash
                StringContent content = new StringContent("", System.Text.Encoding.UTF8, "application/json");

                // crea l'handler per la creazione del token JWT
                JsonWebTokenHandler token_handler = new JsonWebTokenHandler();

                SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor {
                    // abbiamo desunto queste informazioni dal certificato preventivamente caricato
                    AdditionalHeaderClaims = new Dictionary<string, object> {
                        { "x5c", new[] { Convert.ToBase64String(certificateRentri.Export(X509ContentType.Cert)) } }
                    },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> {
                        {"jti", jti}
                    },
                    SigningCredentials = algo_sha == "RS256" 
                        ? new SigningCredentials(new RsaSecurityKey(certificateRentri.GetRSAPrivateKey()), algo_sha) 
                        : new SigningCredentials(new ECDsaSecurityKey(certificateRentri.GetECDsaPrivateKey()), algo_sha)
                };

                // crea il token per l'autenticazione
                string id_auth = token_handler.CreateToken(token_descriptor);

                // SHA-256 obbligatorio
                System.Security.Cryptography.SHA256 hash_sha256 = System.Security.Cryptography.SHA256.Create();
                byte[] data_hash = await content.ReadAsByteArrayAsync();
                string digest = $"SHA-256="+ Convert.ToBase64String(hash_sha256.ComputeHash(data_hash));

                // simula l'inserimento di signed_headers per la corretta costruzione dell'onboarding
                Dictionary<string, string> signed_headers = new Dictionary<string, string> {
                    { "digest", digest },
                    { "content-type", content.Headers.ContentType?.ToString() }
                };
                
                // crea un'ulteriore aggiunta al token
                token_descriptor.Claims.Add("signed_headers", signed_headers);

                // crea il token per l'onboarding
                string id_onboarding = token_handler.CreateToken(token_descriptor);
                #endregion
                    
                #region test per fir digitale GET
                HttpClient http_client = new HttpClient {
                    DefaultRequestHeaders = {
                        { "Authorization", "Bearer " + id_auth },
                        { "Digest", digest },
                        { "Agid-JWT-Signature", id_onboarding },
                        { "Accept", "application/json, application/problem+json" }
                    }
                };
                HttpResponseMessage res = await http_client.GetAsync(api);
                string res_body = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode) {
                    // On failure the error body is written to the log file and the remote status
                    // is passed on.
                    File.WriteAllText(DbUtils.GetProgramPath() + "\\Log\\EsitoGetByIdFirDigitale.json", res_body);
                    throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                }
                // On success the body is also written to the same file, so it always holds the
                // reply of the latest call, whether that call failed or succeeded.
                File.WriteAllText(DbUtils.GetProgramPath() + "\\Log\\EsitoGetByIdFirDigitale.json", res_body);
                // The reply is one object and is returned as the single item of the envelope, with
                // RecordsTotal set to 1.
                FirDigitaleGetById response_deserialized = System.Text.Json.JsonSerializer.Deserialize<FirDigitaleGetById>(res_body);
                FacileJson<FirDigitaleGetById> response = new FacileJson<FirDigitaleGetById>();

                if (response.Data == null)
                    response.Data = new List<FirDigitaleGetById>();
                response.Data.Add(response_deserialized);
                response.RecordsTotal += 1;
                return response;
                #endregion
            } catch (RsaException notUsed) {
                RsaResponse error_response = new RsaResponse(
                    ExceptionsType.RSA_EXCEPTION, 
                    notUsed.GetError(), 
                    notUsed.Message, 
                    notUsed.GetStackTrace()
                );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error_response);
            } 
            catch (OdbcException db_exc) {
                int native_error = 0;
                if (db_exc.Errors.Count > 0)
                    native_error = db_exc.Errors[0].NativeError;

                RsaResponse error_response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_error, db_exc.Message, db_exc.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error_response);
            }
            catch (HttpResponseException http_response_abort_exc) {
                // The HttpResponseException thrown above for a non-success status lands here and
                // is rethrown with the remote status unchanged.
                Log.Error("Generata HttpResponseException non gestita : " + http_response_abort_exc.GetType().FullName + ": " + http_response_abort_exc.Message + "\n" +
                    http_response_abort_exc.StackTrace + "\n\n");
                throw;
            }
            catch (Exception exc) {
                RsaResponse error_response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error_response);
            }
        }
    }
}
