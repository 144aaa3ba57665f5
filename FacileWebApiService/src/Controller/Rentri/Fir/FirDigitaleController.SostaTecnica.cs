/*
 * Two Web API POST actions each send one operation for a numbered form to a remote service
 * configured in the startup options, then fetch that operation's outcome. Each action checks the
 * request, loads a client certificate, and signs two JWTs per outbound call: a bearer token, and a
 * second token that also carries the SHA-256 body digest and content type. The first call POSTs
 * the record and reads a `transazione_id` from the reply. The second call GETs `/result` for that
 * id, writes the JSON to a log file and checks its `errore` flag. Errors come back as
 * `HttpResponseException`s, with `RsaResponse` bodies for unexpected failures.
 */
using Chilkat;
using FacileWebApiService.Helpers;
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
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller.Rentri.Fir
{
    public partial class FirDigitaleController : RsaApiController
    {
        /// <summary>
        /// Handles a technical stop: sends the first record of `value.Data` to
        /// `{numero_fir}/sosta-tecnica`, then polls the transaction result once. The checks before
        /// the `try` block throw straight to the caller; later failures pass through the catch
        /// blocks at the end.
        /// </summary>
        [HttpPost]
        [Route("api/fir/fir-digitale/sosta-tecnica/{numero_fir}")]
        public async System.Threading.Tasks.Task<FacileJson<DatiSosteTecniche>> SostaTecnica(string numero_fir, [FromBody] FacileJson<DatiSosteTecniche> value)
        {
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            // `RecordsTotal` must equal the real list size. An empty list with `RecordsTotal` 0
            // still passes this check. `Data[0]` below then throws, and the general catch turns
            // that into a 500 rather than a 400.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            try
            {
                // Only the first record is used. Any further records that passed the count check
                // are ignored.
                var aggiunta_sosta_tecnica = value.Data[0];

                if (string.IsNullOrWhiteSpace(numero_fir))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero FIR è obbligatorio");
                }

                // These BadRequest throws are inside the `try`. The `HttpResponseException` catch
                // logs them and rethrows them, so the caller still gets 400.
                if (string.IsNullOrWhiteSpace(aggiunta_sosta_tecnica.luogo_stazionamento))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il luogo di stazionamento della sosta tecnica è obbligatorio");
                }

                var data_ora_sospensione = aggiunta_sosta_tecnica.data_ora_sospensione;
                var data_ora_ripresa = aggiunta_sosta_tecnica.data_ora_ripresa;

                var json = new FacileJson<DatiSosteTecniche>();

                // GENERAZIONE DEL TOKEN X-AUTH
                var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);

                // Determina l'algoritmo in base alla chiave pubblica del certificato
                var algo = cert.PublicKey.Oid.FriendlyName == "RSA" ? SecurityAlgorithms.RsaSha256 :
                           cert.PublicKey.Oid.FriendlyName == "ECC" ? SecurityAlgorithms.EcdsaSha256 :
                           throw new InvalidOperationException("Unsupported key algorithm");

                // Aggiunge la chiave pubblica X5C nel token
                var authHeaderClaims = new Dictionary<string, object>
                        {
                            {"x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) }}
                        };

                var api = DbUtils.GetStartupOptions().RentriUrl + "/formulari/v1.0/" + numero_fir + "/sosta-tecnica";

                // A new GUID becomes the `jti` claim, so each outbound call carries its own token
                // id. It is regenerated before the second call.
                var guid = Guid.NewGuid().ToString();
                // The whole record is serialized with the default `System.Text.Json` options, so
                // the property names go out exactly as declared on `DatiSosteTecniche`.
                var payload = JsonSerializer.Serialize(aggiunta_sosta_tecnica);

                // `StringContent` sets the Content-Type to `application/json` plus a UTF-8 charset
                // parameter. That exact header string is what goes into `signed_headers` below.
                StringContent content = new StringContent(payload, Encoding.UTF8, "application/json");

                var tokenHandler = new JsonWebTokenHandler();
                // Audience and issuer come from the startup options. The private key type follows
                // `algo`: an RSA key signs with RS256 and an ECDSA key with ES256. Any other key
                // type has already thrown `InvalidOperationException`, which ends in a generic
                // 500. The `x5c` header holds the DER certificate as a one-element base64 array.
                var tokenDescriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = authHeaderClaims,
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> { { "jti", guid } },
                    // Imposta la firma in base all'algoritmo determinato
                    SigningCredentials = algo == SecurityAlgorithms.RsaSha256 ?
                        new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), algo) :
                        new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algo),
                };

                // The first token has only `jti` plus the standard claims added by the handler. It
                // is sent as the Bearer credential.
                var id_auth = tokenHandler.CreateToken(tokenDescriptor);

                // GENERAZIONE DEL DIGEST
                HashAlgorithm sha256 = SHA256.Create();
                // The digest is the base64 SHA-256 of the exact bytes `content` will send,
                // prefixed with `SHA-256=`. It is computed before the POST so that the header and
                // the body match.
                var digest = $"SHA-256={Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync()))}";

                // The header names are lower-case keys, and the values must equal the Digest and
                // Content-Type headers actually sent. Any change to the body or its encoding after
                // this point would break the match.
                var signedHeaders = new Dictionary<string, string>
                    {
                        { "digest", digest.ToString() },
                        { "content-type", content.Headers.ContentType?.ToString() }
                    };

                // This mutates the same descriptor's Claims dictionary. The second token therefore
                // shares the first token's `jti` and adds the `signed_headers` claim. Creating it
                // before the `Add` would produce two identical tokens.
                tokenDescriptor.Claims.Add("signed_headers", signedHeaders);
                var id_auth_signed = tokenHandler.CreateToken(tokenDescriptor);

                // Each call builds a new `HttpClient` with the three auth headers as defaults plus
                // an `Accept` header that allows problem+json error bodies.
                var res = await new HttpClient
                {
                    DefaultRequestHeaders = {
                            {"Authorization", "Bearer " + id_auth },
                            {"Digest", digest },
        {"Agid-JWT-Signature", id_auth_signed.ToString() },
        {"Accept", "application/json, application/problem+json" }
    }
                }.PostAsync(api, content);

                var risposta = await res.Content.ReadAsStringAsync();
                // On a non-success status, the raw reply body overwrites the log file. The remote
                // status code and reason phrase are then passed through to the caller.
                if (!res.IsSuccessStatusCode)
                {
                    var path_errore = DbUtils.GetProgramPath() + "\\Log\\EsitoPostSostaTecnicaFirDigitale.json";
                    File.WriteAllText(path_errore, risposta);

                    throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                }

                // A body that Chilkat cannot parse becomes an `RsaException`, which the catch
                // below maps to a 500 with the `RsaException` error details.
                var chilkatJson = new Chilkat.JsonObject();
                if (!chilkatJson.Load(risposta))
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                var transazione_id = chilkatJson.StringOf("transazione_id");

                // The second call targets the result resource of the transaction id returned by
                // the first call. It reuses the same base URL and version path.
                api = DbUtils.GetStartupOptions().RentriUrl + "/formulari/v1.0/" + transazione_id + "/result";

                guid = Guid.NewGuid().ToString();

                // The result request has an empty body. A `StringContent` is still created so that
                // a digest and a content type exist for the signature headers.
                content = new StringContent("", Encoding.UTF8, "application/json");

                // CALCOLARE L'X AUTH
                tokenHandler = new JsonWebTokenHandler();
                // A new descriptor with a fresh `jti` is built for the GET. It reuses the
                // certificate, the `x5c` header and the algorithm chosen earlier. Reusing the old
                // descriptor would carry over its `signed_headers` claim and make `Add` throw on a
                // duplicate key.
                tokenDescriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = authHeaderClaims,
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> { { "jti", guid } },
                    // Imposta la firma in base all'algoritmo determinato
                    SigningCredentials = algo == SecurityAlgorithms.RsaSha256 ?
                        new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), algo) :
                        new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algo),
                };

                id_auth = tokenHandler.CreateToken(tokenDescriptor);

                // GENERAZIONE DEL DIGEST
                sha256 = SHA256.Create();
                // This digest covers zero bytes, because `content` is empty. It is still sent in
                // the Digest header and signed.
                digest = $"SHA-256={Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync()))}";

                signedHeaders = new Dictionary<string, string>
                    {
                        { "digest", digest.ToString() },
                        { "content-type", content.Headers.ContentType?.ToString() }
                    };

                // The claim order is the same as for the POST: bearer token first, then the token
                // with `signed_headers`, so the two again share a `jti`.
                tokenDescriptor.Claims.Add("signed_headers", signedHeaders);
                id_auth_signed = tokenHandler.CreateToken(tokenDescriptor);

                // `GetAsync` sends no body. The `content` object exists only to supply the digest
                // and content-type values for the headers.
                res = await new HttpClient
                {
                    DefaultRequestHeaders = {
                        {"Authorization", "Bearer " + id_auth },
                        {"Digest", digest },
                        {"Agid-JWT-Signature", id_auth_signed.ToString() },
                        {"Accept", "application/json, application/problem+json" }
                    }
                }.GetAsync(api);

                risposta = await res.Content.ReadAsStringAsync();

                if (!res.IsSuccessStatusCode)
                {
                    var path_errore = DbUtils.GetProgramPath() + "\\Log\\EsitoPostSostaTecnicaFirDigitale.json";
                    File.WriteAllText(path_errore, risposta);

                    throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                }

                // Se la richiesta va a buon fine, fisso i parametri di emissione per una migliore leggibilità del JSON

                var chilkatJsonTransaction = new Chilkat.JsonObject();
                // The result body is parsed again, separately from the first reply. A parse
                // failure follows the same `RsaException` path.
                if (!chilkatJsonTransaction.Load(risposta))
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                // Imposto il formato umaneo della risposta
                chilkatJsonTransaction.EmitCompact = false;
                // Pretty-printed output with CRLF line endings is written to the same file used
                // for errors. Each call overwrites it, so the file shows only the latest outcome.
                chilkatJsonTransaction.EmitCrLf = true;

                var path_json = DbUtils.GetProgramPath() + "\\Log\\EsitoPostSostaTecnicaFirDigitale.json";
                File.WriteAllText(path_json, chilkatJsonTransaction.Emit());

                // A successful HTTP status can still report `errore` true in the body. That case
                // becomes a 500 naming the FIR number, after the log file has been written.
                if (chilkatJsonTransaction.BoolOf("errore"))
                {
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Errori Presenti nella richiesta di aggiunta della sosta tecnica del FIR " + numero_fir);
                }

                // `json` is a new object, so `Data` is created here. The response echoes the
                // submitted record, not data from the remote result.
                if (json.Data == null)
                {
                    json.Data = new List<DatiSosteTecniche>();
                }

                json.Data.Add(aggiunta_sosta_tecnica);
                // `RecordsTotal` is incremented on the fresh object, so the reply count reflects
                // the one record added.
                json.RecordsTotal += 1;

                return json;

            }
            catch (RsaException ec)
            {
                // Local application errors, such as a failed JSON parse, are wrapped with their
                // own error code and stack trace into a 500 `RsaResponse`.
                var response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ec.GetError(), ec.Message, ec.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException odbcEx)
            {
                // The native code of the first ODBC error is reported, or 0 when the exception
                // lists no errors.
                int error = 0;
                if (odbcEx.Errors.Count > 0)
                {
                    error = odbcEx.Errors[0].NativeError;
                }

                var response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbcEx.Message, odbcEx.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                // `HttpResponseException`s raised inside the `try` (validation, remote status,
                // `errore` flag) are logged and rethrown unchanged. This catch sits before the
                // general `Exception` catch, so those exceptions keep their status instead of
                // turning into a generic 500.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex2)
            {
                // Anything else, such as an empty `Data` list, certificate loading, an unsupported
                // key type or network failures, becomes a 500 with error code 0.
                var response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex2.Message, ex2.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Handles a partial transshipment. It follows the same two-call sign, POST, then
        /// GET-result flow as `SostaTecnica`, but with stricter checks and a hand-built payload for
        /// `{numero_fir}/trasbordo-parziale`.
        /// </summary>
        [HttpPost]
        [Route("api/fir/fir-digitale/trasbordo-parziale/{numero_fir}")]
        public async System.Threading.Tasks.Task<FacileJson<DatiTrasbordiParziali>> TrasbordoParziale(string numero_fir, [FromBody] FacileJson<DatiTrasbordiParziali> value)
        {
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            // Same count rule as above. An empty list passes it and fails at `Data[0]` inside the
            // `try` with a 500.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            try
            {
                // Only the first record is validated and sent.
                var trasbordo_parziale = value.Data[0];

                if (string.IsNullOrWhiteSpace(numero_fir))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero FIR è obbligatorio");
                }

                // The carrier must be present with both a name and a tax code. These are checked
                // in order, so the first missing field decides the error message.
                if (trasbordo_parziale.trasportatore == null)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "I dati del trasportatore sono obbligatori");
                }

                if (string.IsNullOrWhiteSpace(trasbordo_parziale.trasportatore.denominazione))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La denominazione del trasportatore è obbligatoria");
                }

                if (string.IsNullOrWhiteSpace(trasbordo_parziale.trasportatore.codice_fiscale))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice fiscale del trasportatore è obbligatorio");
                }

                // A missing quantity and a quantity of zero or less give the same message. For
                // example, `valore` 0 is rejected while 0.5 passes, assuming the numeric type
                // allows fractions.
                if (trasbordo_parziale.quantita_residua == null || trasbordo_parziale.quantita_residua.valore <= 0)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La quantità residua del rifiuto è obbligatoria");
                }

                if (string.IsNullOrWhiteSpace(trasbordo_parziale.quantita_residua.unita_misura))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'unita di misura della quantità residua è obbligatoria");
                }

                // `causale` must be non-blank. It is the last required field before any
                // certificate or network work starts.
                if (string.IsNullOrWhiteSpace(trasbordo_parziale.causale))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La causale del trasbordo parziale è obbligatoria");
                }

                var json = new FacileJson<DatiTrasbordiParziali>();

                // GENERAZIONE DEL TOKEN X-AUTH
                var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);

                // Determina l'algoritmo in base alla chiave pubblica del certificato
                var algo = cert.PublicKey.Oid.FriendlyName == "RSA" ? SecurityAlgorithms.RsaSha256 :
                           cert.PublicKey.Oid.FriendlyName == "ECC" ? SecurityAlgorithms.EcdsaSha256 :
                           throw new InvalidOperationException("Unsupported key algorithm");

                // Aggiunge la chiave pubblica X5C nel token
                var authHeaderClaims = new Dictionary<string, object>
                        {
                            {"x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) }}
                        };

                var api = DbUtils.GetStartupOptions().RentriUrl + "/formulari/v1.0/" + numero_fir + "/trasbordo-parziale";

                var guid = Guid.NewGuid().ToString();
                // Only these four keys are sent, with `numero_fir` repeated in the body. Other
                // fields of the record never leave the service. The nested objects are serialized
                // with their declared property names.
                var payload = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    {"numero_fir", numero_fir },
                    {"trasportatore", trasbordo_parziale.trasportatore },
                    {"quantita_residua", trasbordo_parziale.quantita_residua },
                    {"causale", trasbordo_parziale.causale },
                });

                StringContent content = new StringContent(payload, Encoding.UTF8, "application/json");

                var tokenHandler = new JsonWebTokenHandler();
                var tokenDescriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = authHeaderClaims,
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> { { "jti", guid } },
                    // Imposta la firma in base all'algoritmo determinato
                    SigningCredentials = algo == SecurityAlgorithms.RsaSha256 ?
                        new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), algo) :
                        new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algo),
                };

                var id_auth = tokenHandler.CreateToken(tokenDescriptor);

                // GENERAZIONE DEL DIGEST
                HashAlgorithm sha256 = SHA256.Create();
                var digest = $"SHA-256={Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync()))}";

                var signedHeaders = new Dictionary<string, string>
                    {
                        { "digest", digest.ToString() },
                        { "content-type", content.Headers.ContentType?.ToString() }
                    };

                // This mutation again makes the second token a copy of the first plus
                // `signed_headers`.
                tokenDescriptor.Claims.Add("signed_headers", signedHeaders);
                var id_auth_signed = tokenHandler.CreateToken(tokenDescriptor);

                var res = await new HttpClient
                {
                    DefaultRequestHeaders = {
                            {"Authorization", "Bearer " + id_auth },
                            {"Digest", digest },
        {"Agid-JWT-Signature", id_auth_signed.ToString() },
        {"Accept", "application/json, application/problem+json" }
    }
                }.PostAsync(api, content);

                var risposta = await res.Content.ReadAsStringAsync();
                // Failure bodies for this operation go to a separate log file, overwritten on each
                // call.
                if (!res.IsSuccessStatusCode)
                {
                    var path_errore = DbUtils.GetProgramPath() + "\\Log\\EsitoPostTrasbordoParzialeFirDigitale.json";
                    File.WriteAllText(path_errore, risposta);

                    throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                }

                var chilkatJson = new Chilkat.JsonObject();
                if (!chilkatJson.Load(risposta))
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                var transazione_id = chilkatJson.StringOf("transazione_id");

                // The result lookup uses the returned `transazione_id`, exactly as in the
                // technical-stop flow.
                api = DbUtils.GetStartupOptions().RentriUrl + "/formulari/v1.0/" + transazione_id + "/result";

                guid = Guid.NewGuid().ToString();

                // There is an empty body for the GET, and its digest is signed in the same way as
                // before.
                content = new StringContent("", Encoding.UTF8, "application/json");

                // CALCOLARE L'X AUTH
                tokenHandler = new JsonWebTokenHandler();
                tokenDescriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = authHeaderClaims,
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> { { "jti", guid } },
                    // Imposta la firma in base all'algoritmo determinato
                    SigningCredentials = algo == SecurityAlgorithms.RsaSha256 ?
                        new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), algo) :
                        new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algo),
                };

                id_auth = tokenHandler.CreateToken(tokenDescriptor);

                // GENERAZIONE DEL DIGEST
                sha256 = SHA256.Create();
                digest = $"SHA-256={Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync()))}";

                signedHeaders = new Dictionary<string, string>
                    {
                        { "digest", digest.ToString() },
                        { "content-type", content.Headers.ContentType?.ToString() }
                    };

                tokenDescriptor.Claims.Add("signed_headers", signedHeaders);
                id_auth_signed = tokenHandler.CreateToken(tokenDescriptor);

                res = await new HttpClient
                {
                    DefaultRequestHeaders = {
                        {"Authorization", "Bearer " + id_auth },
                        {"Digest", digest },
                        {"Agid-JWT-Signature", id_auth_signed.ToString() },
                        {"Accept", "application/json, application/problem+json" }
                    }
                }.GetAsync(api);

                risposta = await res.Content.ReadAsStringAsync();

                if (!res.IsSuccessStatusCode)
                {
                    var path_errore = DbUtils.GetProgramPath() + "\\Log\\EsitoPostTrasbordoParzialeFirDigitale.json";
                    File.WriteAllText(path_errore, risposta);

                    throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                }

                // Se la richiesta va a buon fine, fisso i parametri di emissione per una migliore leggibilità del JSON

                var chilkatJsonTransaction = new Chilkat.JsonObject();
                if (!chilkatJsonTransaction.Load(risposta))
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                // Imposto il formato umaneo della risposta
                chilkatJsonTransaction.EmitCompact = false;
                chilkatJsonTransaction.EmitCrLf = true;

                var path_json = DbUtils.GetProgramPath() + "\\Log\\EsitoPostTrasbordoParzialeFirDigitale.json";
                File.WriteAllText(path_json, chilkatJsonTransaction.Emit());

                // `errore` true in a successful reply becomes a 500 after the pretty-printed
                // result is saved.
                if (chilkatJsonTransaction.BoolOf("errore"))
                {
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Errori Presenti nella richiesta di aggiunta del trasbordo parziale del FIR " + numero_fir);
                }

                if (json.Data == null)
                {
                    json.Data = new List<DatiTrasbordiParziali>();
                }

                // The reply echoes the submitted record, including any fields that were not sent
                // in the payload.
                json.Data.Add(trasbordo_parziale);
                json.RecordsTotal += 1;

                return json;
            }
            catch (RsaException ec)
            {
                // This maps to the same `RsaResponse` as in `SostaTecnica`.
                var response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ec.GetError(), ec.Message, ec.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException odbcEx)
            {
                // The first native ODBC code, or 0, goes into the response.
                int error = 0;
                if (odbcEx.Errors.Count > 0)
                {
                    error = odbcEx.Errors[0].NativeError;
                }

                var response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbcEx.Message, odbcEx.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                // Logged and rethrown, keeping the original status code.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex2)
            {
                // Any other failure becomes a 500 with error code 0.
                var response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex2.Message, ex2.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }
    }
}
