/*
 * Serves HTTP endpoints over entries of admin.regcarsca and one read from the RENTRI movements
 * API. Rettifica takes an entry that was already sent, flags it as rectified, and inserts a
 * corrected copy under the next free code. Patch applies a JSON body to a stored entry, and Delete
 * removes one. GetMovimenti signs two JWTs with a configured certificate and returns the remote
 * JSON unchanged. Every endpoint turns RsaException, OdbcException and any other failure into an
 * HTTP error response, while an HttpResponseException is logged and rethrown as is.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Data.Odbc;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.JsonWebTokens;
using System.Security.Cryptography;

namespace FacileWebApiService.Controller.Rentri.Registri
{
    using Models.Rentri.Registri;
    using Models.Rentri;

    public partial class RegistroCarScaDbController : RsaApiController
    {
        /// <summary>
        /// Succeeds only for an entry whose rcs_esito is 2, with a send date and a non-blank
        /// transaction id. It returns two items (RecordsTotal 2): first the original with its
        /// rectified flag saved, then the new copy as inserted.
        /// </summary>
        [HttpPost]
        [Route("api/rentri/registri/movimenti/rettifica/{registro}/{anno}/{codice}")]
        public FacileJson<RegistroCarScaDb> Rettifica(string registro, int anno, int codice)
        {
            try
            {
                // One connection and one command serve the whole sequence: lookup, max query,
                // update, re-read and insert. The same db_cmd is passed by ref to every Search and
                // SqlWrite call.
                using (OdbcConnection db_conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    db_conn.Open();
                    OdbcCommand db_cmd = new OdbcCommand()
                    {
                        Connection = db_conn
                    };
                    RegistroCarScaDb reg_car_sca = new RegistroCarScaDb();
                    // A missing entry stops the method with 404 before anything is written.
                    if (RegistroCarScaDb.Search(ref db_cmd, registro, anno, codice, ref reg_car_sca, true) == false)
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    }
                    // All three conditions must hold for the entry to count as sent; failing any
                    // one of them gives 400.
                    if(reg_car_sca.rcs_esito!=2 || reg_car_sca.rcs_data_invio_rentri == null||string.IsNullOrWhiteSpace(reg_car_sca.rcs_transaction_id))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La registrazione non è stata inviata correttamente a Rentri");
                    }

                    db_cmd.Parameters.Clear();
                    // COALESCE turns an empty register/year into 0, so the first copy there gets
                    // code 1. If the highest code is 41, the copy gets 42. The parameters use the
                    // stored, trimmed register name rather than the route value.
                    db_cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(rcs_codice),0) FROM admin.regcarsca WHERE rcs_registro = ? AND rcs_anno = ?");
                    db_cmd.Parameters.Add("@registro", OdbcType.VarChar).Value = reg_car_sca.rcs_registro.Trim();
                    db_cmd.Parameters.Add("@anno", OdbcType.Int).Value = reg_car_sca.rcs_anno;
                    // The scalar is read as long and narrowed to int when the new code is assigned
                    // below.
                    long v_codice = Convert.ToInt64(db_cmd.ExecuteScalar());

                    // SqlWrite takes a second ref argument; this null object fills it.
                    object dummy = null;

                    // The original is flagged as rectified and saved first. The corrected copy is
                    // then built on a fresh read of it, so the original's entry keeps its state.
                    reg_car_sca.rcs_rettificato = true;

                    // An update of the existing row, so only the rectified flag changes against
                    // what was read.
                    DbUtils.SqlWrite<RegistroCarScaDb,object>(ref db_cmd, RegistroCarScaDb.Write, DbMessage.DB_UPDATE, ref reg_car_sca, ref dummy);

                    FacileJson<RegistroCarScaDb> result = new FacileJson<RegistroCarScaDb>();

                    // Creates the list if the new FacileJson left Data null.
                    if (result.Data == null)
                        result.Data = new List<RegistroCarScaDb>();

                    result.Data.Add(reg_car_sca);
                    result.RecordsTotal++;

                    // A new instance is required because result.Data already holds the previous
                    // object; reusing it would overwrite the first returned item with the copy's
                    // values. The Search result is not checked here, since the row was found
                    // above.
                    reg_car_sca = new RegistroCarScaDb();
                    RegistroCarScaDb.Search(ref db_cmd, registro, anno, codice, ref reg_car_sca, true);

                    // Captured before the reset below overwrites them. They link the copy back to
                    // the original through the original's RENTRI code, not its local code.
                    int v_anno = reg_car_sca.rcs_anno;
                    int v_rentri_codice = reg_car_sca.rcs_codice_rentri;

                    // Every send-related field is reset so the copy reads as unsent: no RENTRI
                    // code, no send date, empty transaction id and identifier, esito 0, storage
                    // flags off. It is also dated now.
                    reg_car_sca.rcs_codice = (int)(1 + v_codice);
                    reg_car_sca.rcs_codice_rentri = 0;
                    reg_car_sca.rcs_data = DateTime.Now;
                    reg_car_sca.rcs_annullato = false;
                    reg_car_sca.rcs_rettificato = false;
                    reg_car_sca.rcs_data_invio_rentri = null;
                    reg_car_sca.rcs_transaction_id = "";
                    reg_car_sca.rcs_esito = 0;
                    reg_car_sca.rcs_identificativo = "";
                    reg_car_sca.rcs_conservazione_invio = false;
                    reg_car_sca.rcs_conservazione_ricevuta = false;
                    reg_car_sca.rcs_rettifica_anno = v_anno;
                    reg_car_sca.rcs_rettifica_codice = v_rentri_codice;

                    // Inserted under the new code, so the original row stays alongside it.
                    DbUtils.SqlWrite<RegistroCarScaDb, object>(ref db_cmd, RegistroCarScaDb.Write, DbMessage.DB_INSERT, ref reg_car_sca, ref dummy);

                    result.Data.Add(reg_car_sca);
                    result.RecordsTotal++;

                    db_conn.Close();
                    return result;
                }

            }
            catch (RsaException RsaExc)
            {
                // An RsaException keeps its own error code inside a 500 response.
                RsaResponse RsaRes = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaExc.GetError(), RsaExc.Message, RsaExc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaRes);
            }
            catch (OdbcException e)
            {
                // Uses the native code of the first ODBC error, or 0 when the exception lists
                // none.
                int ofex_code = 0;
                if (e.Errors.Count > 0)
                    ofex_code = e.Errors[0].NativeError;
                RsaResponse RsaRes = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ofex_code, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaRes);
            }
            catch (HttpResponseException e)
            {
                // Sits before the catch-all, which would otherwise wrap it into a 500. Rethrowing
                // keeps the status the exception already carries.
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse RsaRes = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaRes);
            }
        }

        /// <summary>
        /// The body must be non-null, have non-null Data, and hold exactly one record, with
        /// RecordsTotal equal to the count. Data with 2 records and RecordsTotal 2 passes the count
        /// match but fails the single-record check.
        /// </summary>
        [HttpPatch]
        [Route("api/rentri/registri/movimenti/patch/{registro}/{anno}/{codice}")]
        public FacileJson<RegistroCarScaDb> Patch(string registro, int anno, int codice, [FromBody] GenericJson value)
        {
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            try
            {
                FacileJson<RegistroCarScaDb> result = new FacileJson<RegistroCarScaDb>();
                RegistroCarScaDb reg_car_sca = new RegistroCarScaDb();

                OdbcCommand db_cmd = null;
                // This method opens no connection: Search receives a null command, and SqlWrite
                // below is called through its overload without one.
                if (RegistroCarScaDb.Search(ref db_cmd, registro, anno, codice, ref reg_car_sca, false, false) == false)
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                // Body fields are copied onto the stored entry, so fields missing from the body
                // keep their stored values.
                DbUtils.MapField(ref reg_car_sca, value.Data[0]);

                // The key is checked after mapping so a body cannot move the update onto another
                // row. With route codice 7 and body rcs_codice 8, the request fails with 400. The
                // register name must match exactly under the current culture.
                if (string.Compare(reg_car_sca.rcs_registro, registro, StringComparison.CurrentCulture) != 0 || reg_car_sca.rcs_anno != anno || reg_car_sca.rcs_codice != codice)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                object dummy = null;

                // The entry is written back as an update, and the merged entry is returned as the
                // single item.
                DbUtils.SqlWrite<RegistroCarScaDb,object>(RegistroCarScaDb.Write, DbMessage.DB_UPDATE, ref reg_car_sca, ref dummy);

                if (result.Data == null)
                    result.Data = new List<RegistroCarScaDb>();

                result.Data.Add(reg_car_sca);
                result.RecordsTotal++;
                return result;
            }
            catch (RsaException RsaExc)
            {
                RsaResponse RsaRes = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaExc.GetError(), RsaExc.Message, RsaExc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaRes);
            }
            catch (OdbcException e)
            {
                int ofex_code = 0;
                if (e.Errors.Count > 0)
                    ofex_code = e.Errors[0].NativeError;
                RsaResponse RsaRes = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ofex_code, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaRes);
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse RsaRes = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaRes);
            }
        }


        /// <summary>
        /// Returns no body; a lookup miss gives 404 before the delete is attempted.
        /// </summary>
        [HttpDelete]
        [Route("api/rentri/registri/movimenti/delete/{registro}/{anno}/{codice}")]
        public void Delete(string registro, int anno, int codice)
        {
            try
            {
                RegistroCarScaDb reg_car_sca = new RegistroCarScaDb();

                OdbcCommand db_cmd = null;
                if (RegistroCarScaDb.Search(ref db_cmd, registro, anno, codice, ref reg_car_sca, false, false) == false)
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                object dummy = null;

                DbUtils.SqlWrite<RegistroCarScaDb, object>(RegistroCarScaDb.Write, DbMessage.DB_DELETE, ref reg_car_sca, ref dummy, false);
            }
            catch (RsaException RsaExc)
            {
                // A cancellation error code becomes 403 Forbidden; any other RsaException becomes
                // 500.
                if (RsaExc.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse RsaResCancel = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaExc.GetError(), RsaExc.Message, RsaExc.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, RsaResCancel);
                }
                else
                {
                    RsaResponse RsaRes = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaExc.GetError(), RsaExc.Message, RsaExc.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaRes);
                }
            }
            catch (OdbcException e)
            {
                int ofex_code = 0;
                if (e.Errors.Count > 0)
                    ofex_code = e.Errors[0].NativeError;
                RsaResponse RsaRes = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ofex_code, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaRes);
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse RsaRes = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaRes);
            }
        }

        [HttpGet]
        [Route("api/rentri/registri/movimenti")]
        public async Task<FacileJson<string>> GetMovimenti()
        {
            //get certificate
            //add to header

            DbUtils.RentriSetupCheck(Request);

            try
            {
                // MachineKeySet with EphemeralKeySet loads the private key for this call only,
                // without persisting it in a key store.
                var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
                string alg;
                //https://stackoverflow.com/questions/47404314/get-jose-algorithm-from-a-keypair-in-asp-net-core
                //https://github.com/aspnet/identitymodel/blob/481abc117f7d09dfba5b89e59fc12c1e9a18af63/src/jwt/Default/JWTSignatureAlgorithm.cs
                switch (cert.PublicKey.Oid.FriendlyName)
                {
                    // The JWS algorithm follows the certificate's public key type. Any type other
                    // than RSA or ECC throws InvalidOperationException, which the catch-all turns
                    // into a 500.
                    case "RSA":
                        alg = "RS256";
                        break;
                    case "ECC":
                        alg = "ES256";
                        break;
                    default:
                        throw new InvalidOperationException("Unsupported key algorithm");
                }

                var api = DbUtils.GetStartupOptions().RentriUrl + "/dati-registri/v1.0/operatore/OPERATORE_ID/movimenti";
                var jti = System.Guid.NewGuid();


                var guidString = jti.ToString();
                // The body is empty and is never sent with the GET. It exists only so its SHA-256
                // digest and content type can be signed.
                var content = new StringContent("", Encoding.UTF8, "application/json");

                var token_handler = new JsonWebTokenHandler();
                // The x5c header carries the certificate as base64 DER, and jti is a fresh GUID.
                // The same descriptor produces both tokens, so they share issuer, audience and
                // jti.
                var token_descriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> { { "jti", guidString } },
                    SigningCredentials = alg == "RS256" ?
                                        new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) :
                                        new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg),
                };
                // The first token, without signed_headers, goes in the Authorization header.
                var id_auth = token_handler.CreateToken(token_descriptor);

                var sha256 = SHA256.Create();
                // The digest is "SHA-256=" followed by the base64 SHA-256 of the body bytes; here
                // that is the hash of zero bytes.
                var digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync()));
                var signed_headers = new Dictionary<string, string> {
                    { "digest", digest },
                    { "content-type", content.Headers.ContentType?.ToString() },
                };
                // The claim is added only after the first token is created, so it appears only in
                // the second token. Moving this line up would put it in the Authorization token as
                // well.
                token_descriptor.Claims.Add("signed_headers", signed_headers);
                var agid_jwt_signature = token_handler.CreateToken(token_descriptor);

                // A new client is built per call. The Digest header must be the same string signed
                // inside Agid-JWT-Signature.
                var client = new HttpClient
                {
                    DefaultRequestHeaders = { { "Authorization", "Bearer " + id_auth }, { "Digest", digest }, { "Agid-JWT-Signature", agid_jwt_signature }, { "Accept", "application/json, application/problem+json" }, }
                };
                var client_response = await client.GetAsync(api);

                // A remote failure is passed on with the remote status code and reason phrase.
                if (!client_response.IsSuccessStatusCode)
                {
                    throw CreateHttpResponseException(client_response.StatusCode, client_response.ReasonPhrase);
                }
                // The response body is returned unparsed as a single string item.
                var v_json = await client_response.Content.ReadAsStringAsync();
                var result = new FacileJson<string>();
                if (result.Data == null)
                    result.Data = new List<string>();
                result.Data.Add(v_json);
                result.RecordsTotal = 1;
                return result;
            }
            catch (RsaException RsaExc)
            {
                RsaResponse RsaRes = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaExc.GetError(), RsaExc.Message, RsaExc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaRes);
            }
            catch (OdbcException e)
            {
                int ofex_code = 0;
                if (e.Errors.Count > 0)
                    ofex_code = e.Errors[0].NativeError;
                RsaResponse RsaRes = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ofex_code, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaRes);
            }
            catch (CryptographicException)
            {
                // Certificate and signing errors are rethrown before the catch-all so they are not
                // wrapped into a 500 RsaResponse.
                throw;
            }
            catch (System.Web.HttpException)
            {
                // An HttpException is likewise passed on unchanged rather than converted to a
                // generic 500.
                throw;
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse RsaRes = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaRes);
            }
        }

    }
}
