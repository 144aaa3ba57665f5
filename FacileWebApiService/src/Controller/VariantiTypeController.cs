/*
 * Exposes Web API actions over the admin.vartype table, building each response as a FacileJson
 * envelope whose Data list is created on the first added item and whose RecordsTotal counts the
 * items. Blank proposes the next code from MAX(vat_codice), and the two Get actions read rows.
 * Post inserts with server-assigned codes, Put replaces one record, Patch merges a partial one
 * into the stored row, and Delete removes one. Post, Put and Patch check the envelope before any
 * database work, then upper-case and trim the description and re-read the stored row to build the
 * reply. Each action ends in the same four kinds of catch block, which turn failures into HTTP
 * error responses carrying an RsaResponse.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller {
    /// <summary>
    /// Cross-origin calls are allowed from any origin for the listed verbs; PATCH is not among
    /// them.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "GET,POST,PUT,DELETE")]
    public class VariantiTypeController : RsaApiController {
        // GET: api/VariantiType/Blank
        [HttpGet]
        public FacileJson<VariantiTYpeDb> Blank() {
            // Data is filled lazily, creating the list only when a first item is added, so an
            // empty result leaves Data as the envelope was constructed.
            FacileJson<VariantiTYpeDb> rsaJson = new FacileJson<VariantiTYpeDb>();
            try {
                // The using block disposes the connection even when an exception leaves the try
                // early, so the explicit Close below only runs on the success path.
                using (OdbcConnection odbcCon = new OdbcConnection(DbUtils.GetConnectionString())) {
                    odbcCon.Open();
                    OdbcCommand odbcCmd = new OdbcCommand {
                        Connection = odbcCon,
                        CommandText = "SELECT COALESCE(MAX(vat_codice),0) as codice FROM admin.vartype"
                    };
                    OdbcDataReader dataReader = odbcCmd.ExecuteReader();
                    while (dataReader.Read()) {
                        // Only vat_codice is set on the proposed item; unlike Get,
                        // DbUtils.Initialize is not called, so the other fields keep whatever the
                        // VariantiTYpeDb constructor gives them.
                        VariantiTYpeDb rsaItem = new VariantiTYpeDb();
                        // The query always yields one row, so Data holds exactly one item whose
                        // code is the current maximum plus one; on an empty table COALESCE gives 0
                        // and the proposed code is 1. The code is not reserved, so a concurrent
                        // Post can take it first.
                        rsaItem.vat_codice = 1 + dataReader.GetInt32(dataReader.GetOrdinal("codice"));
                        if (rsaJson.Data == null) {
                            rsaJson.Data = new List<VariantiTYpeDb>();
                        }
                        rsaJson.Data.Add(rsaItem);
                        rsaJson.RecordsTotal++;
                    }
                    dataReader.Close();
                    odbcCon.Close();
                }
            }
            catch (RsaException rsaEx) {
                // The application error code from GetError and the exception's own stack trace go
                // into the body, and the response is always 500.
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (OdbcException odbcEx) {
                // NativeError is taken from the first ODBC error only; with no errors listed, 0 is
                // reported.
                int nativeError = 0;
                if (odbcEx.Errors.Count > 0) {
                    nativeError = odbcEx.Errors[0].NativeError;
                }
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (HttpResponseException exp) {
                // This handler must sit before the generic Exception handler, or a deliberate 400
                // or 404 would be rewrapped as a 500; it only logs, and the bare throw keeps the
                // original status and stack trace.
                Serilog.Log.Error($"Generata HttpResponseException non gestita : " +
                  $"{exp.GetType().FullName}: {exp.Message}\n" +
                  $"{exp.StackTrace}\n\n");
                throw;
            }
            catch (Exception exp) {
                // Any other exception is reported as GENERIC_EXCEPTION with error code 0, since
                // there is no application or native code to pass on.
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exp.Message, exp.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            return rsaJson;
        }

        // GET: api/VariantiType
        public FacileJson<VariantiTYpeDb> Get() {
            // Returns 200 even when no row qualifies, with RecordsTotal 0, whereas Get(id) turns
            // an empty result into 404.
            FacileJson<VariantiTYpeDb> rsaJson = new FacileJson<VariantiTYpeDb>();
            try {
                using (OdbcConnection odbcCon = new OdbcConnection(DbUtils.GetConnectionString())) {
                    odbcCon.Open();
                    OdbcCommand odbcCmd = new OdbcCommand {
                        Connection = odbcCon,
                        CommandText = "SELECT * FROM admin.vartype WHERE vat_codice > 0"
                    };
                    // Rows with code 0 or below never appear in the list, although Blank and Post
                    // take MAX over the whole table, including such rows.
                    OdbcDataReader dataReader = odbcCmd.ExecuteReader();
                    while (dataReader.Read()) {
                        VariantiTYpeDb rsaItem = new VariantiTYpeDb();
                        // Defaults are set before reading so columns the reader leaves untouched
                        // still carry initialised values.
                        DbUtils.Initialize<VariantiTYpeDb>(ref rsaItem);
                        DbUtils.SqlRead<VariantiTYpeDb>(ref dataReader, ref rsaItem);
                        if (rsaJson.Data == null) {
                            rsaJson.Data = new List<VariantiTYpeDb>();
                        }
                        rsaJson.Data.Add(rsaItem);
                        // RecordsTotal grows once per row added, so it matches Data.Count in the
                        // returned envelope.
                        rsaJson.RecordsTotal++;
                    }
                    dataReader.Close();
                    odbcCon.Close();
                }
            }
            catch (RsaException rsaEx) {
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (OdbcException odbcEx) {
                int nativeError = 0;
                if (odbcEx.Errors.Count > 0) {
                    nativeError = odbcEx.Errors[0].NativeError;
                }
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (HttpResponseException exp) {
                Serilog.Log.Error($"Generata HttpResponseException non gestita : " +
                  $"{exp.GetType().FullName}: {exp.Message}\n" +
                  $"{exp.StackTrace}\n\n");
                throw;
            }
            catch (Exception exp) {
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exp.Message, exp.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            return rsaJson;
        }

        // GET api/VariantiType/5
        public FacileJson<VariantiTYpeDb> Get(int id) {
            FacileJson<VariantiTYpeDb> rsaJson = new FacileJson<VariantiTYpeDb>();
            try {
                VariantiTYpeDb rsaItem = new VariantiTYpeDb();
                // Search receives a null command here, while Post passes one bound to its open
                // connection; its boolean result, not an exception, signals a missing code.
                OdbcCommand odbcCmd = null;
                bool exists = VariantiTYpeDb.Search(ref odbcCmd, id, ref rsaItem);
                if (exists) {
                    if (rsaJson.Data == null) {
                        rsaJson.Data = new List<VariantiTYpeDb>();
                    }
                    rsaJson.Data.Add(rsaItem);
                    rsaJson.RecordsTotal++;
                }
            }
            catch (RsaException rsaEx) {
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (OdbcException odbcEx) {
                int nativeError = 0;
                if (odbcEx.Errors.Count > 0) {
                    nativeError = odbcEx.Errors[0].NativeError;
                }
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (HttpResponseException exp) {
                Serilog.Log.Error($"Generata HttpResponseException non gestita : " +
                  $"{exp.GetType().FullName}: {exp.Message}\n" +
                  $"{exp.StackTrace}\n\n");
                throw;
            }
            catch (Exception exp) {
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exp.Message, exp.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            // This check sits after the try so the 404 does not pass through the
            // HttpResponseException handler and get logged as an error.
            if (rsaJson.RecordsTotal == 0) {
                // The 404 carries a plain message string rather than an RsaResponse body.
                throw CreateHttpResponseException(HttpStatusCode.NotFound, $"Record non trovato : {id}");
            }
            return rsaJson;
        }

        // POST api/VariantiType
        public FacileJson<VariantiTYpeDb> Post([FromBody] FacileJson<VariantiTYpeDb> value) {
            // The envelope checks run before any connection opens and outside the try, so a
            // malformed body costs no database work and its 400 is not logged by the handlers
            // below.
            if (value == null) {
                // A body that cannot be bound also arrives here as null, because [FromBody]
                // binding leaves the parameter null when deserialization fails.
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            // RecordsTotal must equal the number of records sent, guarding against a truncated or
            // mismatched body.
            if (value.Data.Count != value.RecordsTotal) {
                // For example, Data holding two records with RecordsTotal 3 is refused here.
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            FacileJson<VariantiTYpeDb> rsaJson = new FacileJson<VariantiTYpeDb>();
            try {
                using (OdbcConnection odbcCon = new OdbcConnection(DbUtils.GetConnectionString())) {
                    odbcCon.Open();
                    OdbcCommand odbcCmd = new OdbcCommand {
                        Connection = odbcCon
                    };
                    // The MAX covers every row, including codes 0 or below, so on an empty table
                    // the first inserted record gets code 1.
                    odbcCmd.CommandText = $"SELECT COALESCE(MAX(vat_codice),0) FROM admin.vartype";
                    // The maximum is read once before the loop; the loop then counts up from it
                    // locally instead of querying again for each record.
                    Int64 intKey = Convert.ToInt64(odbcCmd.ExecuteScalar());
                    // Elaboro i record ricevuti
                    foreach (VariantiTYpeDb rsaItem in value.Data) {
                        // rsaKey is passed to SqlWrite by ref and is not read anywhere else in
                        // this method.
                        object rsaKey = null;
                        // Correzioni al record
                        VariantiTYpeDb rsaRec = rsaItem;
                        // Each record's code is derived from intKey rather than from the client,
                        // so any vat_codice sent in the body is overwritten. With a maximum of 7
                        // and three records, they get 8, 9 and 10.
                        rsaRec.vat_codice = 1 + (int)intKey;
                        // ToUpper runs before the blank check, so a null description throws here
                        // and is reported through the generic handler as 500, not 400.
                        rsaRec.vat_desc = (rsaRec.vat_desc ?? string.Empty).ToUpper().Trim();
                        // A blank description rejects the request only when it is the sole record;
                        // in a batch the blank record is silently skipped and left out of the
                        // response.
                        if (String.IsNullOrWhiteSpace(rsaRec.vat_desc)) {
                            // Records written before a failing one in the same batch stay written,
                            // since no transaction wraps the loop.
                            if (value.Data.Count == 1) {
                                // The ?? operator turns a null description into an empty string,
                                // so null reaches this check like whitespace. A lone blank record
                                // fails with 400 before any write, and because the throw is inside
                                // the try it is logged by the HttpResponseException handler before
                                // reaching the client.
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Descrizione vuota");
                            }
                        }
                        else {
                            // Scrivo il record
                            DbUtils.SqlWrite<VariantiTYpeDb, object>(VariantiTYpeDb.Write, DbMessage.DB_INSERT, ref rsaRec, ref rsaKey);
                            // intKey only advances after a successful write, so a skipped blank
                            // record does not consume a code and the next record reuses it.
                            intKey = rsaRec.vat_codice;
                            // Rileggo il record appena scritto
                            if (VariantiTYpeDb.Search(ref odbcCmd, rsaRec.vat_codice, ref rsaRec)) {
                                // The response shows the row as Search loads it, not the request
                                // body; a record that is written but not found by Search is left
                                // out of the response.
                                if (rsaJson.Data == null) {
                                    rsaJson.Data = new List<VariantiTYpeDb>();
                                }
                                rsaJson.Data.Add(rsaRec);
                                // RecordsTotal counts only re-read records, so it can be smaller
                                // than the number sent when blank records are skipped in a batch.
                                rsaJson.RecordsTotal++;
                            }
                        }
                    }
                    odbcCon.Close();
                }
            }
            catch (RsaException rsaEx) {
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (OdbcException odbcEx) {
                int nativeError = 0;
                if (odbcEx.Errors.Count > 0) {
                    nativeError = odbcEx.Errors[0].NativeError;
                }
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (HttpResponseException exp) {
                Serilog.Log.Error($"Generata HttpResponseException non gestita : " +
                  $"{exp.GetType().FullName}: {exp.Message}\n" +
                  $"{exp.StackTrace}\n\n");
                throw;
            }
            catch (Exception exp) {
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exp.Message, exp.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            // An empty Data list with RecordsTotal 0 passes the checks, skips the loop, and
            // returns an envelope with no items and no writes.
            return rsaJson;
        }

        // PUT api/VariantiType/5
        public FacileJson<VariantiTYpeDb> Put(int id, [FromBody] FacileJson<VariantiTYpeDb> value) {
            if (value == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            // Put accepts exactly one record, the one addressed by the route id.
            if (value.Data.Count != 1) {
                // Zero records are refused too: Data empty with RecordsTotal 0 passes the count
                // match above but fails here.
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }
            // Preparo la risposta
            FacileJson<VariantiTYpeDb> rsaJson = new FacileJson<VariantiTYpeDb>();
            // From here on, the 400 and 404 responses are thrown inside the try, so they pass
            // through the HttpResponseException handler and are logged as errors before reaching
            // the client.
            try {
                // Correzioni al record
                VariantiTYpeDb rsaItem = value.Data[0];
                // The code in the body must match the route id, so Put cannot move a record to
                // another code.
                if (rsaItem.vat_codice != id) {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                // A null description becomes an empty string, so both null and whitespace end in
                // the Descrizione vuota 400 below.
                rsaItem.vat_desc = (rsaItem.vat_desc ?? string.Empty).ToUpper().Trim();
                if (String.IsNullOrWhiteSpace(rsaItem.vat_desc)) {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }
                // Scrivo il record
                object rsaKey = null;
                // The write happens before the existence check, so an Update on an absent code is
                // only detected by the re-read that follows.
                DbUtils.SqlWrite<VariantiTYpeDb, object>(VariantiTYpeDb.Write, DbMessage.DB_UPDATE, ref rsaItem, ref rsaKey);
                // Rileggo il record appena scritto
                OdbcCommand odbcCmd = null;
                // The re-read overwrites rsaItem with the stored row, and that row, not the
                // request body, is what the response returns.
                bool exists = VariantiTYpeDb.Search(ref odbcCmd, rsaItem.vat_codice, ref rsaItem);
                if (exists == false) {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, $"Risorsa non trovata");
                }
                if (rsaJson.Data == null) {
                    rsaJson.Data = new List<VariantiTYpeDb>();
                }
                rsaJson.Data.Add(rsaItem);
                rsaJson.RecordsTotal++;
            }
            catch (RsaException rsaEx) {
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (OdbcException odbcEx) {
                int nativeError = 0;
                if (odbcEx.Errors.Count > 0) {
                    nativeError = odbcEx.Errors[0].NativeError;
                }
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (HttpResponseException exp) {
                Serilog.Log.Error($"Generata HttpResponseException non gestita : " +
                  $"{exp.GetType().FullName}: {exp.Message}\n" +
                  $"{exp.StackTrace}\n\n");
                throw;
            }
            catch (Exception exp) {
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exp.Message, exp.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            // A successful Put returns exactly one item.
            return rsaJson;
        }

        // PATCH api/VariantiType/5
        public FacileJson<VariantiTYpeDb> Patch(int id, [FromBody] GenericJson value) {
            // The body is a GenericJson, whose single Data entry is merged into the stored record
            // by MapField instead of replacing it as Put does.
            if (value == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            if (value.Data.Count != 1) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }
            // Preparo la risposta
            FacileJson<VariantiTYpeDb> rsaJson = new FacileJson<VariantiTYpeDb>();
            try {
                // Cerco il record da aggiornare
                VariantiTYpeDb rsaItem = new VariantiTYpeDb();
                OdbcCommand odbcCmd = null;
                // The lookup comes before the merge, so the merge starts from the stored row and
                // an unknown id fails with 404 before any write.
                bool exists = VariantiTYpeDb.Search(ref odbcCmd, id, ref rsaItem);
                if (exists == false) {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, $"Risorsa non trovata");
                }
                // Correzioni al record
                DbUtils.MapField(ref rsaItem, value.Data[0]);
                // The check runs on the merged record, so it passes when the merge leaves the
                // stored code in place and fails when the patch sets another one; for id 5, a body
                // with vat_codice 6 is refused with 400.
                if (rsaItem.vat_codice != id) {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                // The normalisation applies to the merged record, so a patch that omits the
                // description still re-upper-cases and trims the stored one.
                rsaItem.vat_desc = (rsaItem.vat_desc ?? string.Empty).ToUpper().Trim();
                if (String.IsNullOrWhiteSpace(rsaItem.vat_desc)) {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }
                // Scrivo il record
                object rsaKey = null;
                DbUtils.SqlWrite<VariantiTYpeDb, object>(VariantiTYpeDb.Write, DbMessage.DB_UPDATE, ref rsaItem, ref rsaKey);
                // Rileggo il record appena scritto
                odbcCmd = null;
                exists = VariantiTYpeDb.Search(ref odbcCmd, rsaItem.vat_codice, ref rsaItem);
                if (exists == false) {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, $"Risorsa non trovata");
                }
                if (rsaJson.Data == null) {
                    rsaJson.Data = new List<VariantiTYpeDb>();
                }
                rsaJson.Data.Add(rsaItem);
                rsaJson.RecordsTotal++;
            }
            catch (RsaException rsaEx) {
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (OdbcException odbcEx) {
                int nativeError = 0;
                if (odbcEx.Errors.Count > 0) {
                    nativeError = odbcEx.Errors[0].NativeError;
                }
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (HttpResponseException exp) {
                Serilog.Log.Error($"Generata HttpResponseException non gestita : " +
                  $"{exp.GetType().FullName}: {exp.Message}\n" +
                  $"{exp.StackTrace}\n\n");
                throw;
            }
            catch (Exception exp) {
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exp.Message, exp.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            // As with Put, a successful Patch returns one item, the row re-read after the update.
            return rsaJson;
        }

        // DELETE api/VariantiType/5
        public void Delete(int id) {
            // Delete returns void, which ASP.NET Web API sends as 204 No Content; every failure
            // leaves through the handlers below as an exception.
            try {
                VariantiTYpeDb rsaItem = new VariantiTYpeDb();
                OdbcCommand odbcCmd = null;
                // The record is loaded first, and the loaded copy, not just the id, is what
                // SqlWrite receives for the delete.
                bool exists = VariantiTYpeDb.Search(ref odbcCmd, id, ref rsaItem);
                if (exists == false) {
                    // Looking the record up first both yields the 404 and loads the full record
                    // that the Delete write needs.
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, $"Risorsa non trovata");
                }
                object rsaKey = null;
                // No re-read follows, so success means only that SqlWrite returned without
                // throwing.
                DbUtils.SqlWrite<VariantiTYpeDb, object>(VariantiTYpeDb.Write, DbMessage.DB_DELETE, ref rsaItem, ref rsaKey);
            }
            catch (RsaException rsaEx) {
                // A CancelErr from the delete maps to 403 so clients can tell a refused delete
                // apart from a server failure.
                if (rsaEx.ErrorCode == RsaException.CancelErr) {
                    RsaResponse rsaResp1 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, rsaResp1);
                }
                // Any RsaException code other than CancelErr keeps the usual 500 mapping.
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (OdbcException odbcEx) {
                int nativeError = 0;
                if (odbcEx.Errors.Count > 0) {
                    nativeError = odbcEx.Errors[0].NativeError;
                }
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (HttpResponseException exp) {
                // As in the other actions, this logs the 404 thrown above before rethrowing it
                // unchanged.
                Serilog.Log.Error($"Generata HttpResponseException non gestita : " +
                  $"{exp.GetType().FullName}: {exp.Message}\n" +
                  $"{exp.StackTrace}\n\n");
                throw;
            }
            catch (Exception exp) {
                RsaResponse rsaResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exp.Message, exp.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
        }
    }
}
