/*
 * Exposes REST actions over the admin.descriz1 table through ODBC, and wraps every result in a
 * FacileJson envelope whose Data list holds DescrizDb rows and whose RecordsTotal counts them. The
 * read actions and the create actions open their own connection from
 * DbUtils.GetConnectionString(0) and build SQL through DbUtils.QueryAdapt. Single-record lookups
 * go through DescrizDb.Search, and writes go through DbUtils.SqlWrite with a DbMessage that
 * selects insert, bulk insert, update or delete. Each action maps RsaException, OdbcException and
 * any other exception to a 500 response carrying an RsaResponse, and rethrows
 * HttpResponseException unchanged after logging it.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;

using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;
using FacileWebApiService.Models;

namespace FacileWebApiService.Controller {
    /// <summary>
    /// The three wildcards are the origins, headers and methods arguments of EnableCorsAttribute,
    /// so every action here accepts cross-origin calls from any origin, with any header and any
    /// method.
    /// </summary>
    [System.Web.Http.Cors.EnableCors("*", "*", "*")]
    public class DescrizioniController : RsaApiController {

        // GET: api/Descrizioni/Blank
        [HttpGet]
        public FacileJson<DescrizDb> Blank() {
            // Proposes the code a new record would get, without writing anything: the reply holds
            // one DescrizDb whose des_codice is the current maximum plus one.
            try {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0))) {
                    connection.Open();
                    OdbcCommand command = new OdbcCommand
                    {
                        Connection = connection
                    };

                    FacileJson<DescrizDb> ret = new FacileJson<DescrizDb>();
                    // COALESCE turns the NULL maximum of an empty table into 0, so the proposed
                    // code starts at 1; with an existing maximum of 41 the reply carries 42.
                    command.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(des_codice),0) as codice FROM admin.descriz1", 0, 0);
                    OdbcDataReader reader = command.ExecuteReader();
                    // An aggregate query with no GROUP BY returns a single row, so this loop adds
                    // exactly one row and RecordsTotal ends at 1.
                    while (reader.Read()) {
                        DescrizDb row = new DescrizDb();
                        row.des_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice"));
                        if (ret.Data == null) { ret.Data = new List<DescrizDb>(); }
                        ret.Data.Add(row);
                        ret.RecordsTotal++;
                    }
                    reader.Close();
                    connection.Close();
                    return ret;
                }
            }
            catch (RsaException ex) {
                // The RsaException's own error code and stack trace go into the RsaResponse, and
                // the client always sees status 500 for it.
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex) {
                // An OdbcException may carry no error records, so the native code stays 0 unless a
                // first record exists to supply it.
                int native = 0;
                if (ex.Errors.Count > 0) {
                    native = ex.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex) {
                // This handler sits ahead of the general Exception handler so that an HTTP error
                // already raised inside the try keeps its status, such as 400 or 404, rather than
                // being rewrapped as 500; it is only logged and rethrown.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        // GET: api/Descrizioni/Get?top=10&skip=0&orderby=&search=&filter=&inlinecount=false
        [HttpGet]
        [Route("api/descrizioni/get")]
        public FacileJson<DescrizDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false) {
            // Returns one page of records, optionally narrowed by a caller filter, a free-text
            // search and an ordering, and optionally reports the unpaged total in RecordsTotal.
            try {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0))) {
                    FacileJson<DescrizDb> ret = new FacileJson<DescrizDb>();
                    connection.Open();

                    OdbcCommand command = new OdbcCommand
                    {
                        Connection = connection
                    };

                    // The search text is uppercased and passed through SqlQuote, and only when it
                    // is not blank; the same quoted value is reused in both the count query and
                    // the page query.
                    string searchString = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);
                    long totalCount = 0;
                    // The raw filter is spliced into the WHERE clause below, so it is first run
                    // through SqlDangerCheck; a true result raises an RsaException, which the
                    // handler at the end of this method returns as a 500 rather than a 400.
                    if (filter.SqlDangerCheck()) {
                        throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                    }

                    // The count runs as a separate query with the same WHERE conditions as the
                    // page query but with no ORDER BY and with 0, 0 passed to QueryAdapt, so the
                    // total does not depend on top or skip.
                    if (inlinecount) {
                        // conteggio record totali
                        string cmdText = "SELECT COUNT(*) FROM admin.descriz1";
                        // The des_codice > 0 condition is always present, so rows whose code is
                        // zero or negative never appear in the list or in its count, although
                        // GetForSync without a date does return them.
                        if (string.IsNullOrWhiteSpace(filter)) { cmdText += " WHERE des_codice > 0"; }
                        else { cmdText += " WHERE des_codice > 0 AND (" + filter + ")"; }
                        // A search matches either the description or the code rendered as text,
                        // for example code 123 compared as '123', so numeric searches hit codes as
                        // well as descriptions.
                        if (!string.IsNullOrWhiteSpace(search)) { cmdText += " AND (des_newdes LIKE " + searchString + " OR TRIM(CAST(des_codice AS VARCHAR(15))) LIKE " + searchString + ")"; }
                        command.CommandText = DbUtils.QueryAdapt(cmdText, 0, 0);
                        totalCount = Convert.ToInt64(command.ExecuteScalar());
                    }

                    // estrazione records per la pagina selezionata
                    string commandText = "SELECT * FROM admin.descriz1";
                    // These conditions must stay identical to the count query above, or the
                    // reported total and the returned rows will disagree.
                    if (string.IsNullOrWhiteSpace(filter)) { commandText += " WHERE des_codice > 0"; }
                    else { commandText += " WHERE des_codice > 0 AND (" + filter + ")"; }

                    if (!string.IsNullOrWhiteSpace(search)) { commandText += " AND (des_newdes LIKE " + searchString + " OR TRIM(CAST(des_codice AS VARCHAR(15))) LIKE " + searchString + ")"; }
                    // Without an explicit ordering the rows are sorted by des_codice, which keeps
                    // skip-based paging stable between calls.
                    if (string.IsNullOrWhiteSpace(orderby)) { commandText += " ORDER BY des_codice"; }
                    else {
                        // An ordering that IsOrderByList rejects ends with a 400 and is never
                        // appended to the SQL; the HttpResponseException handler passes that
                        // status through.
                        if (!orderby.IsOrderByList()) {
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                        }
                        commandText += " ORDER BY " + orderby;
                    }
                    // Only this query receives the caller's top and skip, so the paging applies to
                    // the rows returned and not to the count.
                    command.CommandText = DbUtils.QueryAdapt(commandText, top, skip);
                    OdbcDataReader reader = command.ExecuteReader();
                    while (reader.Read()) {
                        DescrizDb row = new DescrizDb();
                        // Each row is passed to DbUtils.Initialize before SqlRead fills it from
                        // the current reader row; GetForSync calls SqlRead without this step.
                        DbUtils.Initialize(ref row);
                        DbUtils.SqlRead(ref reader, ref row);
                        if (ret.Data == null) { ret.Data = new List<DescrizDb>(); }
                        ret.Data.Add(row);
                        ret.RecordsTotal++;
                    }
                    reader.Close();
                    connection.Close();
                    // RecordsTotal has counted only the rows on this page; with inlinecount it is
                    // replaced by the full count. For example, top=10 over 57 matching rows
                    // returns 10 rows with RecordsTotal 57, and without inlinecount it returns 10
                    // rows with RecordsTotal 10.
                    if (inlinecount) { ret.RecordsTotal = totalCount; }
                    return ret;
                }
            }
            catch (RsaException ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex) {
                int native = 0;
                if (ex.Errors.Count > 0) {
                    native = ex.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex) {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        // GET: api/Descrizioni/Get/5
        [HttpGet]
        [Route("api/descrizioni/get/{codice}")]
        public FacileJson<DescrizDb> Get(int codice) {
            // Looks up one record by code and opens no connection itself: the command starts null
            // and is handed by reference to DescrizDb.Search.
            try {
                FacileJson<DescrizDb> ret = new FacileJson<DescrizDb>();
                DescrizDb row = new DescrizDb();
                OdbcCommand command=null;
                // When Search finds nothing, the reply is an envelope with Data left null and
                // nothing counted, not a 404; Patch and Delete answer 404 in the same situation.
                if (DescrizDb.Search(ref command, codice, ref row)){
                    if (ret.Data == null) { ret.Data = new List<DescrizDb>(); }
                    ret.Data.Add(row);
                    ret.RecordsTotal++;
                }
                return ret;
            }
            catch (RsaException ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex) {
                int native = 0;
                if (ex.Errors.Count > 0) {
                    native = ex.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex) {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        // GET: api/Descrizioni/GetForSync?limit=1000&offset=0&data=
        [HttpGet]
        [Route("api/descrizioni/getforsync")]
        [Route("api/descrizioni/getforsync/{limit}")]
        [Route("api/descrizioni/getforsync/{limit}/{offset}")]
        [Route("api/descrizioni/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<DescrizDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null) {
            // Serves records in chunks for synchronisation; limit, offset and an optional date may
            // come from the query string or from the successive path segments declared in the
            // routes.
            try {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0))) {
                    connection.Open();
                    OdbcCommand command = new OdbcCommand
                    {
                        Connection = connection
                    };

                    FacileJson<DescrizDb> ret = new FacileJson<DescrizDb>();
                    // With a date, only rows whose des_last_update is at or after it are returned,
                    // ordered by that column, so a client can resume from the last timestamp it
                    // received.
                    if (data != null) {
                        command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.descriz1 WHERE des_last_update >= ? ORDER BY des_last_update", limit, offset);
                        // ODBC binds parameters by position to each ? placeholder, so the single
                        // parameter added here fills the one placeholder; the name "data" plays no
                        // part in the binding.
                        command.Parameters.Clear();
                        command.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else {
                        // Without a date the whole table is returned in code order, with no
                        // des_codice > 0 condition, so rows with code zero or below are included
                        // here, unlike in GetList.
                        command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.descriz1 ORDER BY des_codice", limit, offset);
                        command.Parameters.Clear();
                    }
                    OdbcDataReader reader = command.ExecuteReader();
                    while (reader.Read()) {
                        DescrizDb row = new DescrizDb();
                        DbUtils.SqlRead(ref reader, ref row);
                        if (ret.Data == null) { ret.Data = new List<DescrizDb>(); }
                        ret.Data.Add(row);
                        ret.RecordsTotal++;
                    }
                    reader.Close();
                    connection.Close();
                    return ret;
                }
            }
            catch (RsaException ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex) {
                int native = 0;
                if (ex.Errors.Count > 0) {
                    native = ex.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex) {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        // POST: api/Descrizioni/PostFromSync (aggiornamento massivo da sincronizzazione)
        [HttpPost]
        [Route("api/descrizioni/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody]FacileJson<DescrizDb> value) {
            // These checks run before the try block, so their 400 responses go straight to the
            // client without passing through the logging handler.
            if (value == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            // The declared RecordsTotal must match the number of records actually sent; for
            // example, 3 records with RecordsTotal 2 are rejected before any write.
            if(value.Data.Count != value.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            
            try {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0))) {
                    connection.Open();
                    OdbcCommand command = new OdbcCommand
                    {
                        Connection = connection
                    };

                    FacileJson<TableSync> ret = new FacileJson<TableSync>();
                    // Every incoming record is written with DB_BULK_INS through one shared command
                    // and keeps the code it was sent with; no new code is assigned here, unlike in
                    // Post.
                    foreach(DescrizDb rec in value.Data) {
                        DescrizDb row = rec;
                        TableSync err = new TableSync();
                        // The result entry carries the record's code, so the caller can match each
                        // outcome to the record it sent.
                        err.codice = row.des_codice;

                        // The try wraps each record separately, so a failing record stores its
                        // error in err.ex and the loop goes on with the rest instead of aborting
                        // the batch.
                        try {
                            object res = null;
                            DbUtils.SqlWrite(ref command, DescrizDb.Write, DbMessage.DB_BULK_INS, ref row, ref res); 
                        }
                        catch (RsaException ex) {
                            err.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                        }
                        catch (OdbcException ex) {
                            int native = 0;
                            if (ex.Errors.Count > 0) {
                                native = ex.Errors[0].NativeError;
                            }
                            err.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
                        }
                        catch (Exception ex) {
                            err.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally {
                            // The finally block adds an entry for every input record, in input
                            // order, whether the write succeeded or not; a successful record's
                            // entry keeps ex unset, so the reply always has as many entries as the
                            // request had records.
                            if (ret.Data == null) { ret.Data = new List<TableSync>(); }
                            ret.Data.Add(err);
                            ret.RecordsTotal++;
                        }
                    }
                    // Errors while opening the connection still reach the outer handlers and fail
                    // the whole request with a 500, unlike per-record write errors.
                    connection.Close();
                    return ret;
                }
            }
            catch (RsaException ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex) {
                int native = 0;
                if (ex.Errors.Count > 0) {
                    native = ex.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex) {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        // POST: api/Descrizioni
        public FacileJson<DescrizDb> Post([FromBody]FacileJson<DescrizDb> value) {
            // Validation happens before the try block, so these 400 responses bypass the handlers
            // at the end of the method.
            if (value == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            try {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0))) {
                    connection.Open();
                    OdbcCommand command = new OdbcCommand
                    {
                        Connection = connection
                    };

                    FacileJson<DescrizDb> ret = new FacileJson<DescrizDb>();

                    // The highest existing code is read once, before the loop; each inserted
                    // record then takes the next number in sequence.
                    command.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(des_codice),0) FROM admin.descriz1", 0, 0);
                    long codice = Convert.ToInt64(command.ExecuteScalar());
                    foreach (DescrizDb rec in value.Data) {
                        object res = null;
                        DescrizDb row = rec;
                        // The new code is always the running maximum plus one, and the code sent
                        // by the client is ignored.
                        row.des_codice = 1 + (int)codice;
                        // A null description becomes empty, and every description is stored
                        // uppercased and trimmed, the same normalisation Put and Patch apply.
                        row.des_newdes = (row.des_newdes ?? string.Empty).ToUpper().Trim();
                        // A blank description rejects the request only when it is the sole record;
                        // inside a larger batch the blank record is skipped silently and left out
                        // of the reply.
                        if (string.IsNullOrWhiteSpace(row.des_newdes)) {
                            if (value.Data.Count == 1) {
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            }
                        }
                        else {
                            // The write receives the row by reference, and the code that follows
                            // reads des_codice back from the row after the write.
                            DbUtils.SqlWrite(ref command, DescrizDb.Write, DbMessage.DB_INSERT, ref row, ref res); 
                            // The counter advances only after a record is written, so skipped
                            // blank records use no code. For example, with maximum 41 and three
                            // records whose second one is blank, the codes used are 42 and 43.
                            codice = row.des_codice;
                            if (ret.Data == null) { ret.Data = new List<DescrizDb>(); }
                            ret.Data.Add(row);
                            ret.RecordsTotal++;
                        }
                    }
                    connection.Close();
                    return ret;
                }
            }
            catch (RsaException ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex) {
                int native = 0;
                if (ex.Errors.Count > 0) {
                    native = ex.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex) {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        // PUT: api/Descrizioni/5
        public FacileJson<DescrizDb> Put(int id, [FromBody]FacileJson<DescrizDb> value) {
            // Updates one existing record from the request body, keyed by the id in the route.
            if (value == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            // Exactly one record is accepted, because the route identifies a single resource.
            if (value.Data.Count != 1) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            try {
                FacileJson<DescrizDb> ret = new FacileJson<DescrizDb>();
                DescrizDb row = value.Data[0];
                // The record's own code must equal the route id, so a PUT cannot move a record to
                // a different code.
                if (row.des_codice != id) {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                // The normalisation is applied before the blank check, so a description made only
                // of spaces counts as empty and answers 400.
                row.des_newdes = (row.des_newdes ?? string.Empty).ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(row.des_newdes)) {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }
                object res = null;
                // This SqlWrite overload takes no command, and the body row is written as sent
                // after normalisation, with no prior lookup; Patch loads the stored row first.
                DbUtils.SqlWrite(DescrizDb.Write, DbMessage.DB_UPDATE, ref row, ref res);
                if (ret.Data == null) { ret.Data = new List<DescrizDb>(); }
                ret.Data.Add(row);
                ret.RecordsTotal++;
                // The reply echoes the row as it stood after the write, in a one-record envelope.
                return ret;
            }
            catch (RsaException ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex) {
                int native = 0;
                if (ex.Errors.Count > 0) {
                    native = ex.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex) {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        // PATCH: api/Descrizioni/5
        public FacileJson<DescrizDb> Patch(int id, [FromBody]GenericJson value) {
            // Applies a partial change: the stored row is loaded first, the fields from the body
            // are merged into it, and the result is written back.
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

            try {
                FacileJson<DescrizDb> ret = new FacileJson<DescrizDb>();
                DescrizDb row = new DescrizDb();
                OdbcCommand command=null;
                // A missing record answers 404 before anything from the body is applied.
                if (!DescrizDb.Search(ref command, id, ref row)){
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                // DbUtils.MapField merges the GenericJson record into the loaded row; the code
                // check that follows runs on the merged row.
                DbUtils.MapField<DescrizDb>(ref row, value.Data[0]);
                // A patch that leaves des_codice different from the route id is rejected with 400,
                // so the code itself cannot be changed this way.
                if (row.des_codice != id) {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                row.des_newdes = (row.des_newdes ?? string.Empty).ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(row.des_newdes)) {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }
                object res = null;
                // The merged and normalised row is written with DB_UPDATE through the same
                // command-less overload Put uses.
                DbUtils.SqlWrite(DescrizDb.Write, DbMessage.DB_UPDATE, ref row, ref res);
                if (ret.Data == null) { ret.Data = new List<DescrizDb>(); }
                ret.Data.Add(row);
                ret.RecordsTotal++;
                return ret;
            }
            catch (RsaException ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex) {
                int native = 0;
                if (ex.Errors.Count > 0) {
                    native = ex.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex) {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        // DELETE: api/Descrizioni/5
        public void Delete(int id) {
            // Deletes the record with the given id after confirming that it exists; on success the
            // action returns no body.
            try {
                DescrizDb row = new DescrizDb();
                OdbcCommand command=null;
                // An unknown id answers 404, and DB_DELETE is never issued.
                if (!DescrizDb.Search(ref command, id, ref row)){
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                object res = null;
                DbUtils.SqlWrite(DescrizDb.Write, DbMessage.DB_DELETE, ref row, ref res);
            }
            catch (RsaException ex) {
                // An RsaException with CancelErr is answered with 403 Forbidden, while every other
                // RsaException still becomes a 500; only this action treats that error code
                // differently.
                if (ex.ErrorCode == RsaException.CancelErr) {
                    RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, err);
                }
                else {
                    RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
                }
            }
            catch (OdbcException ex) {
                int native = 0;
                if (ex.Errors.Count > 0) {
                    native = ex.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex) {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
    }
}
