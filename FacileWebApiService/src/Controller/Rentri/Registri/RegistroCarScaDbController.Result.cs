/*
 * Works with the archived results of register transactions for rows of admin.regcarsca.
 * MovimentoResult handles one record and MovimentiResult handles every pending record. Each signs
 * two JWTs with the configured certificate and calls the remote "/result" endpoint for the row's
 * transaction id. It saves the returned JSON under a fixed folder layout, then rewrites the row's
 * esito and identificativo from that JSON. Ricevuta only reads a file back from that same layout,
 * so it returns data only after one of the result calls has saved it. All three map exceptions to
 * HTTP errors in the same way.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Web.Http;
using System.Web.Http.Cors;
using Chilkat;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models.Rentri.Registri;
using FacileWebApiService.ViewModel;
using Microsoft.IdentityModel.JsonWebTokens;
using System.Net.Http;
using Microsoft.IdentityModel.Tokens;
using System.Text;
using Serilog;

namespace FacileWebApiService.Controller.Rentri.Registri
{
    public partial class RegistroCarScaDbController : RsaApiController
    {
        #region RICEVUTA

        /// <summary>
        /// Returns the archived result JSON of one record as a single raw string. It locates the
        /// file from the record's registro, anno, codice and transaction id, and never calls the
        /// remote service.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/registri/movimenti/ricevuta/{registro}/{anno}/{codice}")]
        public FacileJson<string> Ricevuta(string registro, int anno, int codice)
        {
            // Verifica RENTRI
            DbUtils.RentriSetupCheck(Request);

            // Only registro is checked here; anno and codice are ints and go to the search as they
            // are.
            if (string.IsNullOrWhiteSpace(registro))
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            // Any HttpResponseException raised by the checks inside this block reaches the
            // HttpResponseException handler below. It is logged there and rethrown, so the client
            // still gets the original status and message.
            try
            {
                string connection_string = DbUtils.GetConnectionString();

                // The using block disposes the connection even when a check below throws before
                // the explicit Close.
                using (OdbcConnection connection = new OdbcConnection(connection_string))
                {
                    connection.Open();

                    // ************************************************************************************
                    // ACQUISIZIONE RECORD
                    // ************************************************************************************

                    // Comando
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = connection
                    };

                    RegistroCarScaDb rcs = new RegistroCarScaDb();

                    // Search fills rcs through the ref parameter. When it returns false, the
                    // request ends with a 400 "Record non trovato".
                    if (!RegistroCarScaDb.Search(ref cmd, registro, anno, codice, ref rcs))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Record non trovato");
                    }

                    // The connection can close here because the remaining steps only read the
                    // record already in memory and the file system.
                    connection.Close();

                    // Transazione presente
                    if (string.IsNullOrWhiteSpace(rcs.rcs_transaction_id)) 
                    {
                        // Without a transaction id no file name can be built, because the id is
                        // part of the name.
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Transazione non presente");
                    }

                    // Percorso di archiviazione
                    string save_path = Assembly.GetExecutingAssembly().Location;
                    // The base folder is the folder of the running assembly. When GetDirectoryName
                    // yields null, the code falls back to the site root from MapPath. Both
                    // branches then append "/Rentri".
                    save_path = Path.GetDirectoryName(save_path);
                    if (save_path != null)
                    {
                        save_path += "/Rentri";
                    }
                    else
                    {
                        // MapPath ritorna la directory a partire dalla root del sito
                        save_path = HostingEnvironment.MapPath("/") + "/Rentri";
                    }

                    // Each folder level is created if missing, in the same order the result
                    // methods use. The path must match theirs exactly, or the file written there
                    // is never found.
                    Directory.CreateDirectory(save_path);
                    save_path += "/RegistriCarSca";
                    Directory.CreateDirectory(save_path);
                    save_path = save_path + "/" + rcs.rcs_registro.Trim();
                    Directory.CreateDirectory(save_path);
                    save_path += $"/{rcs.rcs_anno}";
                    Directory.CreateDirectory(save_path);
                    // The code is zero-padded to six digits and registro and transaction id are
                    // trimmed. For example, registro "A ", anno 1, codice 42 and transaction "T1"
                    // give .../Rentri/RegistriCarSca/A/1/000042_T1.json.
                    save_path += $"/{rcs.rcs_codice:000000}_{rcs.rcs_transaction_id.Trim()}.json";

                    // Json result
                    FacileJson<string> fj = new FacileJson<string>();

                    // ************************************************************************************
                    // RESULT
                    // ************************************************************************************

                    if (File.Exists(save_path))
                    {
                        // The whole file text becomes one string in Data with RecordsTotal 1. With
                        // no file, nothing is added to Data and RecordsTotal is left as is, which
                        // is not an error.
                        if (fj.Data == null) fj.Data = new List<string>();
                        fj.Data.Add(File.ReadAllText(save_path));
                        fj.RecordsTotal = 1;
                    }

                    return fj;
                }
            }
            catch (RsaException ex)
            {
                // Application errors become a 500 response that carries the error code and stack
                // trace from the RsaException.
                RsaResponse rsa = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (OdbcException e)
            {
                int code = 0;
                // The native code of the first ODBC error is reported, or 0 when the exception
                // lists no errors.
                if (e.Errors.Count > 0) code = e.Errors[0].NativeError;
                RsaResponse rsa = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (CryptographicException)
            {
                // Cryptographic errors, such as a certificate that cannot be loaded, propagate
                // unchanged instead of being wrapped by the generic handler.
                throw;
            }
            catch (HttpException)
            {
                // HttpException propagates unchanged as well.
                throw;
            }
            catch (HttpResponseException ex)
            {
                // These are the responses created by this method's own checks. They are logged
                // with type, message and stack and then rethrown untouched.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception becomes a 500 response with the generic type and code 0.
                RsaResponse rsa = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
        }
        #endregion

        #region MOVIMENTO RESULT

        /// <summary>
        /// Fetches the remote result for one record's transaction and saves it as indented JSON. It
        /// updates the record when the response matches it, and returns the record with its values
        /// as they stand after the checks.
        /// </summary>
        [HttpPut]
        [Route("api/rentri/registri/movimenti/result/{registro}/{anno}/{codice}")]
        public async Task<FacileJson<RegistroCarScaDb>> MovimentoResult(string registro, int anno, int codice)
        {
            // Verifica RENTRI
            DbUtils.RentriSetupCheck(Request);

            // Only registro is validated. A blank value gives a 400 before any database or network
            // work starts.
            if (string.IsNullOrWhiteSpace(registro))
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            try
            {
                string connection_string = DbUtils.GetConnectionString();

                using (OdbcConnection connection = new OdbcConnection(connection_string))
                {
                    connection.Open();

                    // Comando
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = connection
                    };

                    RegistroCarScaDb rcs = new RegistroCarScaDb();

                    // Unlike Ricevuta, this method keeps the connection open after the search,
                    // because cmd is reused later for the rewrite of the same record.
                    if (!RegistroCarScaDb.Search(ref cmd, registro, anno, codice, ref rcs))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Record non trovato");
                    }

                    // Transazione presente
                    if (string.IsNullOrWhiteSpace(rcs.rcs_transaction_id))
                    {
                        // A record without a transaction id cannot be queried, because the id is
                        // part of the remote URL.
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Transazione non presente");
                    }

                    // The certificate and its private key are loaded from the configured path and
                    // password on every call. The EphemeralKeySet flag keeps the private key in
                    // memory only. A load error raises CryptographicException, which the handler
                    // rethrows unchanged.
                    X509Certificate2 cert = new X509Certificate2(
                        DbUtils.GetStartupOptions().RentriCertPath,
                        DbUtils.GetStartupOptions().RentriCertPassword,
                        X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);

                    string alg;
                    // The signing algorithm follows the certificate's key type: "RSA" selects
                    // RS256 and "ECC" selects ES256.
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
                        // Any other key type ends up in the generic handler as a 500 response.
                        throw new InvalidOperationException("Unsupported key algorithm");
                    }

                    // The endpoint is the configured base URL plus
                    // "/dati-registri/v1.0/{transaction id}/result". The id is used untrimmed
                    // here, unlike in the file name.
                    string api = DbUtils.GetStartupOptions().RentriUrl + "/dati-registri/v1.0/" + rcs.rcs_transaction_id + "/result";

                    // A fresh GUID goes in the jti claim, so each call's tokens carry a new
                    // identifier. Both tokens built below share this value.
                    var jti = System.Guid.NewGuid();
                    // The empty JSON body is built only to derive the digest and the content-type
                    // value that the signed-headers token covers.
                    StringContent content = new StringContent("", Encoding.UTF8, "application/json");

                     // The descriptor puts the base64 DER of the certificate in the x5c header. It
                     // takes audience and issuer from the startup options and signs with the RSA
                     // or ECDsa private key that matches alg.
                     JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
                    var token_descriptor = new SecurityTokenDescriptor
                    {
                        AdditionalHeaderClaims = new Dictionary<string, object>
                        {
                            // Convertire in formato base 64
                            { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) }
                            }
                        },
                        Audience = DbUtils.GetStartupOptions().RentriAud,
                        Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                        Claims = new Dictionary<string, object> { { "jti", jti.ToString() } },
                        SigningCredentials = alg == SecurityAlgorithms.RsaSha256
                            ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg)
                            : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
                    };

                    // Creazione token
                    string id_auth = token_handler.CreateToken(token_descriptor);
                    // The digest is the SHA-256 of the content's bytes, base64-encoded and
                    // prefixed with "SHA-256=". For this empty body it is the hash of zero bytes.
                    var sha256 = SHA256.Create();
                    var content_hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
                    var digest_header = $"SHA-256={Convert.ToBase64String(content_hash)}";

                    // The content-type entry is the formatted header value of the StringContent,
                    // which includes the UTF-8 charset parameter.
                    var signed_headers = new Dictionary<string, string>
                    {
                        { "digest", digest_header },
                        { "content-type", content.Headers.ContentType?.ToString() }
                    };

                    // The Claims dictionary is shared, so the order matters. id_auth must be
                    // created before this Add, otherwise it would also carry signed_headers. The
                    // second token holds both jti and signed_headers.
                    token_descriptor.Claims.Add("signed_headers", signed_headers);
                    var signed_headers_token = token_handler.CreateToken(token_descriptor);

                    // The headers are set as defaults on a new client: the bearer token, the
                    // digest, the signed-headers token and the accepted JSON and problem+json
                    // types.
                    var client = new HttpClient
                    {
                        DefaultRequestHeaders =
                        {
                            { "Authorization", $"Bearer {id_auth}" },
                            { "Digest", digest_header },
                            { "Agid-JWT-Signature", signed_headers_token },
                            { "Accept", "application/json, application/problem+json" },
                        }
                    };
                    
                    // The result is fetched with a GET on the endpoint built above.
                    var response = await client.GetAsync(api);
                    if (!response.IsSuccessStatusCode)
                    {
                        // A non-success status ends the call with the remote status code and
                        // reason phrase, before anything is saved or written to the database.
                        throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                    }

                    // ************************************************************************************
                    // SALVATAGGIO FILE
                    // ************************************************************************************
                    string result_json = await response.Content.ReadAsStringAsync();

                    JsonObject result_obj = new JsonObject();
                    // Load returns false when the body is not valid JSON. That case is turned into
                    // an RsaException and reaches the client as a 500.
                    bool result_return = result_obj.Load(result_json);

                    if (!result_return)
                    {
                        throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                    }

                    // Percorso di archiviazione
                    string save_path = Assembly.GetExecutingAssembly().Location;
                    // This is the same folder layout as Ricevuta, so the file written below is the
                    // one Ricevuta returns for this record.
                    save_path = Path.GetDirectoryName(save_path);
                    if (save_path != null)
                    {
                        save_path += "/Rentri";
                    }
                    else
                    {
                        // MapPath ritorna la directory a partire dalla root del sito
                        save_path = HostingEnvironment.MapPath("/") + "/Rentri";
                    }

                    Directory.CreateDirectory(save_path);
                    save_path += "/RegistriCarSca";
                    Directory.CreateDirectory(save_path);
                    save_path = save_path + "/" + rcs.rcs_registro.Trim();
                    Directory.CreateDirectory(save_path);
                    save_path += $"/{rcs.rcs_anno}";
                    Directory.CreateDirectory(save_path);
                    save_path += $"/{rcs.rcs_codice:000000}_{rcs.rcs_transaction_id.Trim()}.json";

                    // Formattazione
                    result_obj.EmitCompact = false;
                    // EmitCompact is false, so the saved file is indented rather than compact. The
                    // file is written before the esito checks, whatever they decide.
                    result_obj.WriteFile(save_path);

                    // ************************************************************************************
                    // CONTROLLO ESITO
                    // ************************************************************************************
                    bool write = false;
                    // identificativo stays empty unless an entry in esito.numero_registrazioni
                    // matches this record.
                    string identificativo = "";
                    JsonObject esito_obj = result_obj.ObjectOf("esito");
                    if (esito_obj != null)
                    {
                        JsonArray numero_registrazioni_arr = esito_obj.ArrayOf("numero_registrazioni");
                        if (numero_registrazioni_arr != null)
                        {
                            // The loop scans the entries in order and stops at the first whose
                            // anno equals rcs_anno and whose progressivo equals rcs_codice. For
                            // example, a record with anno 1 and codice 42 skips {1,41} and takes
                            // the identificativo of {1,42}. Non-object entries are skipped.
                            for (int i = 0; i < numero_registrazioni_arr.Size; i++)
                            {
                                JsonObject numero_registrazioni_obj = numero_registrazioni_arr.ObjectAt(i);
                                if (numero_registrazioni_obj != null)
                                {
                                    int num_anno = numero_registrazioni_obj.IntOf("anno");
                                    int num_progressivo = numero_registrazioni_obj.IntOf("progressivo");
                                    if (num_anno == rcs.rcs_anno && num_progressivo == rcs.rcs_codice)
                                    {
                                        identificativo = numero_registrazioni_obj.StringOf("identificativo");
                                        break;
                                    }
                                }
                            }
                        }

                        // ID == ID
                        if (string.Compare(result_obj.StringOf("transazione_id").Trim(), rcs.rcs_transaction_id.Trim(), StringComparison.CurrentCulture) == 0)
                        {
                            // This is reached only when an esito object exists and the trimmed
                            // transazione_id of the response equals the stored one. identificativo
                            // is then copied even when it is still empty because no entry matched.
                            write = true;
                            rcs.rcs_identificativo = identificativo;
                        }
                    }

                    // errore status
                    if (result_obj.HasMember("errore"))
                    {
                        // The presence of errore alone triggers a rewrite, whether or not esito
                        // exists. A true value sets rcs_esito to 1 and false sets it to 2. Without
                        // the member, rcs_esito keeps its previous value.
                        write = true;
                        if (result_obj.BoolOf("errore"))
                        {
                            rcs.rcs_esito = 1;
                        }
                        else
                        {
                            rcs.rcs_esito = 2;
                        }
                    }

                    // The row is rewritten through the still-open command only when one of the two
                    // checks above set write. Otherwise the database is left untouched, but the
                    // JSON file has already been saved.
                    if (write)
                    {
                        object result_aux = null;
                        RegistroCarScaDb.Write(ref cmd, DbMessage.DB_REWRITE, ref rcs, ref result_aux);
                    }

                    // Create result
                    FacileJson<RegistroCarScaDb> fj = new FacileJson<RegistroCarScaDb>();
                    // The record is returned as it is now in memory, updated or not, as the single
                    // element with RecordsTotal 1.
                    if (fj.Data == null) fj.Data = new List<RegistroCarScaDb>();
                    fj.Data.Add(rcs);
                    fj.RecordsTotal = 1;

                    connection.Close();

                    return fj;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (OdbcException e)
            {
                int code = 0;
                if (e.Errors.Count > 0) code = e.Errors[0].NativeError;
                RsaResponse rsa = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (CryptographicException)
            {
                throw;
            }
            catch (HttpException)
            {
                throw;
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
        }

        #endregion

        #region MOVIMENTI RESULT

        /// <summary>
        /// Processes every pending record, either of all registers or of one registro. The steps
        /// for each are the same as MovimentoResult, and the method returns the records it got
        /// through.
        /// </summary>
        [HttpPut]
        [Route("api/rentri/registri/movimenti/result")]
        [Route("api/rentri/registri/movimenti/result/{registro}")]
        public async Task<FacileJson<RegistroCarScaDb>> MovimentiResult(string registro = "")
        {
            // Verifica RENTRI
            DbUtils.RentriSetupCheck(Request);

            try
            {
                var connection_string = DbUtils.GetConnectionString();

                using (var connection = new OdbcConnection(connection_string))
                {
                    connection.Open();

                    // Comando
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = connection
                    };

                    // Pending means a non-empty transaction id and rcs_esito 0. A record whose
                    // errore member was present now has esito 1 or 2 and drops out of later runs.
                    // Without a registro, rows are ordered by registro, anno and codice.
                    if (string.IsNullOrWhiteSpace(registro))
                    {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.regcarsca WHERE rcs_transaction_id <> '' AND rcs_esito = 0 ORDER BY rcs_registro, rcs_anno, rcs_codice", 100, 0);
                    }
                    else
                    {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.regcarsca WHERE rcs_registro = ? AND  rcs_transaction_id <> '' AND rcs_esito = 0 ORDER BY rcs_anno, rcs_codice", 100, 0);
                        // The trimmed registro is bound to the single ? placeholder of the
                        // filtered query.
                        cmd.Parameters.Add("rcs_registro", OdbcType.VarChar).Value = registro.Trim();
                    }

                    var lista = new List<RegistroCarScaDb>();
                    
                    // Data Reader 
                    OdbcDataReader rs = cmd.ExecuteReader();
                    while (rs.Read())
                    {
                        RegistroCarScaDb rcs = new RegistroCarScaDb();
                        
                        // SqlRead fills each new object from the current row, leaving out the
                        // fields listed by GetJoinExcludeFields.
                        DbUtils.SqlRead(ref rs, ref rcs, RegistroCarScaDb.GetJoinExcludeFields());
                        lista.Add(rcs);
                    }
                    // All rows are read into the list and the reader is closed before the loop, so
                    // the same command and connection are free for the rewrites inside it.
                    rs.Close();

                    // Create result
                    FacileJson<RegistroCarScaDb> json = new FacileJson<RegistroCarScaDb>();

                    // Each record is handled in turn. Any exception ends the whole request, but
                    // records handled earlier keep their saved files and database rewrites, and
                    // later ones are not tried.
                    foreach (var item in lista)
                    {
                        RegistroCarScaDb rcs = item;

                        // Certificato
                        var cert = new X509Certificate2(
                            DbUtils.GetStartupOptions().RentriCertPath,
                            DbUtils.GetStartupOptions().RentriCertPassword,
                            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);

                        // The certificate and algorithm are resolved again for every record, with
                        // the same RSA/ECC rule as MovimentoResult.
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

                        string api = DbUtils.GetStartupOptions().RentriUrl + "/dati-registri/v1.0/" + rcs.rcs_transaction_id + "/result";

                        // Each record gets its own jti, body, token handler and descriptor, so
                        // claims added for one record do not carry over to the next.
                        var jti = System.Guid.NewGuid();
                        var content = new StringContent("", Encoding.UTF8, "application/json");

                        JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
                        var token_descriptor = new SecurityTokenDescriptor
                        {
                            AdditionalHeaderClaims = new Dictionary<string, object>
                            {
                                // Convertire in formato base 64
                                { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } }
                            },
                            Audience = DbUtils.GetStartupOptions().RentriAud,
                            Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                            Claims = new Dictionary<string, object> { { "jti", jti.ToString() } },
                            SigningCredentials = alg == SecurityAlgorithms.RsaSha256
                                ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg)
                                : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
                        };

                        // Creazione token
                        var id_auth = token_handler.CreateToken(token_descriptor);
                        var sha256 = SHA256.Create();
                        var content_hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
                        var digest_header = $"SHA-256={Convert.ToBase64String(content_hash)}";

                        var signed_headers = new Dictionary<string, string>
                        {
                        { "digest", digest_header },
                        { "content-type", content.Headers.ContentType?.ToString() }
                        };

                        // As in MovimentoResult, this Add must come after id_auth is created, so
                        // that only the second token carries signed_headers.
                        token_descriptor.Claims.Add("signed_headers", signed_headers);
                        var signed_headers_token = token_handler.CreateToken(token_descriptor);

                        var client = new HttpClient
                        {
                            DefaultRequestHeaders =
                            {
                                { "Authorization", $"Bearer {id_auth}" },
                                { "Digest", digest_header },
                                { "Agid-JWT-Signature", signed_headers_token },
                                { "Accept", "application/json, application/problem+json" },
                            }
                        };

                        var response = await client.GetAsync(api);
                        // One failed remote call aborts the remaining records, and the client sees
                        // that call's status.
                        if (!response.IsSuccessStatusCode)
                        {
                            throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                        }

                        // ************************************************************************************
                        // SALVATAGGIO FILE
                        // ************************************************************************************
                        string result_json = await response.Content.ReadAsStringAsync();

                        JsonObject result_obj = new JsonObject();
                        bool result_return = result_obj.Load(result_json);

                        if (!result_return)
                        {
                            throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                        }

                        // Percorso di archiviazione
                        string save_path = Assembly.GetExecutingAssembly().Location;
                        save_path = Path.GetDirectoryName(save_path);
                        if (save_path != null)
                        {
                            save_path += "/Rentri";
                        }
                        else
                        {
                            // MapPath ritorna la directory a partire dalla root del sito
                            save_path = HostingEnvironment.MapPath("/") + "/Rentri";
                        }

                        Directory.CreateDirectory(save_path);
                        save_path += "/RegistriCarSca";
                        Directory.CreateDirectory(save_path);
                        save_path = save_path + "/" + rcs.rcs_registro.Trim();
                        Directory.CreateDirectory(save_path);
                        save_path += $"/{rcs.rcs_anno}";
                        Directory.CreateDirectory(save_path);
                        save_path += $"/{rcs.rcs_codice:000000}_{rcs.rcs_transaction_id.Trim()}.json";

                        // Formattazione
                        result_obj.EmitCompact = false;
                        // The file goes into the same per-registro and per-year folder layout that
                        // Ricevuta reads from.
                        result_obj.WriteFile(save_path);

                        // ************************************************************************************
                        // CONTROLLO ESITO
                        // ************************************************************************************
                        bool write = false;
                        string identificativo = "";
                        JsonObject esito_obj = result_obj.ObjectOf("esito");
                        if (esito_obj != null)
                        {
                            JsonArray numero_registrazioni_arr = esito_obj.ArrayOf("numero_registrazioni");
                            if (numero_registrazioni_arr != null)
                            {
                                for (int i = 0; i < numero_registrazioni_arr.Size; i++)
                                {
                                    JsonObject numero_registrazioni_obj = numero_registrazioni_arr.ObjectAt(i);
                                    if (numero_registrazioni_obj != null)
                                    {
                                        int num_anno = numero_registrazioni_obj.IntOf("anno");
                                        int num_progressivo = numero_registrazioni_obj.IntOf("progressivo");
                                        // An entry matches when its anno and progressivo equal
                                        // this record's anno and codice. The first match wins.
                                        if (num_anno == rcs.rcs_anno && num_progressivo == rcs.rcs_codice)
                                        {
                                            identificativo = numero_registrazioni_obj.StringOf("identificativo");
                                            break;
                                        }
                                    }
                                }
                            }

                            // ID == ID
                            if (string.Compare(result_obj.StringOf("transazione_id").Trim(), rcs.rcs_transaction_id.Trim(), StringComparison.CurrentCulture) == 0)
                            {
                                // identificativo is stored only when the transaction id of the
                                // response equals this record's trimmed id.
                                write = true;
                                rcs.rcs_identificativo = identificativo;
                            }
                        }

                        // errore status
                        if (result_obj.HasMember("errore"))
                        {
                            // errore maps to rcs_esito 1 when true and 2 when false. Either value
                            // takes the record out of the pending query.
                            write = true;
                            if (result_obj.BoolOf("errore"))
                            {
                                rcs.rcs_esito = 1;
                            }
                            else
                            {
                                rcs.rcs_esito = 2;
                            }
                        }

                        if (write)
                        {
                            object result_aux = null;
                            // The rewrite uses the command whose text and parameters were set for
                            // the SELECT. RegistroCarScaDb.Write receives it by ref for the
                            // update.
                            RegistroCarScaDb.Write(ref cmd, DbMessage.DB_REWRITE, ref rcs, ref result_aux);
                        }

                        if (json.Data == null) json.Data = new List<RegistroCarScaDb>();
                        json.Data.Add(rcs);
                        // RecordsTotal counts every record that got through the loop, whether or
                        // not it was rewritten. With no pending rows the loop never runs and
                        // nothing is added.
                        json.RecordsTotal = json.RecordsTotal + 1;
                    }

                    connection.Close();

                    // The records are returned in query order with the values set by this run.
                    return json;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (OdbcException e)
            {
                int code = 0;
                if (e.Errors.Count > 0) code = e.Errors[0].NativeError;
                RsaResponse rsa = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (CryptographicException)
            {
                throw;
            }
            catch (HttpException)
            {
                throw;
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
        }
        #endregion
    }
}
