using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller {

    ///<summary>
    ///     Table depositi
    /// </summary>
    /// <creation_date>20/07/2024</creation_date>
    /// <modified_date>20/07/2024</modified_date>
    [EnableCors(origins : "*", headers : "*", methods : "*")]
    public class DepositiController : RsaApiController {

        /// <summary>
        /// Create a record in blank
        /// </summary>
        /// <returns>FacileJson</returns>
        /// <remarks>URL request : api/depositi/blank. </remarks>
        /// <response code="200">OK.</response>
        [HttpGet()]
        public FacileJson<DepositiDb> Blank() {
            // Proposes the next free code without writing anything: the highest dep_codice plus
            // one, where COALESCE turns the NULL maximum of an empty table into 0, so the first
            // proposal is 1.
            try {
                using OdbcConnection odbcconn = new OdbcConnection(connectionString : DbUtils.GetConnectionString());
                FacileJson<DepositiDb> js = new FacileJson<DepositiDb>();
                odbcconn.Open();

                // An aggregate without GROUP BY yields a single row, so the loop below normally
                // builds one blank record.
                OdbcCommand cmd = new OdbcCommand(){Connection = odbcconn, CommandText = DbUtils.QueryAdapt(sql: "SELECT COALESCE(MAX(dep_codice),0) as codice FROM admin.depositi",
                top : 0, skip : 0)};
                OdbcDataReader reader = cmd.ExecuteReader();
                while(reader.Read()) {
                    DepositiDb data = new DepositiDb();
                    // Example: if the highest stored code is 41, the blank record gets 42, and the
                    // nested DepImpoDb is given the same code so it carries its parent's key.
                    data.dep_codice = 1 + reader.GetInt32(i : reader.GetOrdinal("codice"));
                    data.impo = new DepImpoDb();
                    data.impo.dim_codice = data.dep_codice;

                    if (js.Data == null) { js.Data = new List<DepositiDb>(); }
                    js.Data.Add(item: data);
                    js.RecordsTotal++;
                }
                // Reader and connection are closed explicitly on success; the using declaration
                // still disposes the connection when an exception leaves the method early.
                reader.Close();
                odbcconn.Close();
                return js;
            }
            catch (RsaException ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err : ex.GetError(), msg : ex.Message,
                stack : ex.GetStackTrace());
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (OdbcException ex) {
                // The driver's native error code is taken from the first error record, or 0 when
                // the exception carries none.
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err : code, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (HttpResponseException ex) {
                // This catch sits before the Exception catch so that a response already carrying a
                // status such as 400 or 404 is logged and rethrown unchanged instead of being
                // rewrapped as 500.
                Log.Error(messageTemplate: "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": "
                    + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err : 0, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
        }

        /// <summary>
        /// Return a list of depositi records
        /// </summary>
        /// <returns>List of DepositiDb</returns>
        /// <remarks>
        /// Request URL: api/depositi/get or api/depositi/getjoined. 
        /// 
        /// Request HEADERS: "top", "skip", "orderby", "search", "filter", "inlinecount", "joined".
        /// Request BODY: empty.
        /// Response HEADERS: empty. 
        /// Response BODY: List&lt;DepositiDb&gt;.
        /// 
        /// Answer the http json request getting all depositi records
        /// Make a loop of DataRow that are nested at any level 
        /// map data eventually deeping for any JSON-type columns
        /// </remarks>
        /// <response code="200">Returns a list of depositi records.</response>
        [Route(template: "api/depositi/get")]
        [Route(template: "api/depositi/getjoined")]
        public FacileJson<DepositiDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = true) {
            // When the filter text is non-empty, it is placed verbatim inside the WHERE clauses
            // below, so it is first passed to SqlDangerCheck; a true result aborts with the
            // reserved-words RsaException, which the catch turns into a 500.
            try {
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using OdbcConnection odbcconn = new OdbcConnection(connectionString : DbUtils.GetConnectionString());
                FacileJson<DepositiDb> js = new FacileJson<DepositiDb>();
                odbcconn.Open();

                string qs = "";
                // The search term is uppercased once and passed through SqlQuote, and the same
                // literal is reused in both the count query and the page query so both select the
                // same rows.
                if (!String.IsNullOrWhiteSpace(value : search))
                    qs = search.ToUpper().SqlQuote();

                OdbcCommand cmd = new OdbcCommand(){Connection = odbcconn};

                long recordsTotal = 0;
                // With inlinecount, a separate COUNT(*) runs over exactly the same conditions as
                // the page query but with top and skip of 0, giving the number of all matching
                // rows rather than the page size.
                if (inlinecount) {
                    string qry = "SELECT COUNT(*) FROM admin.depositi";
                    if(string.IsNullOrWhiteSpace(value: filter)) {
                        // dep_codice > 0 is part of every variant of the condition, so rows with
                        // code 0 or below never appear in this listing or in its count.
                        qry += " WHERE dep_codice > 0";
                    }
                    else {
                        qry += " WHERE dep_codice > 0 AND (" + filter + ")";
                    }
                    if(!String.IsNullOrWhiteSpace(value: search)) {
                        // The search matches either the description or the code written as text;
                        // for example, search "12" is compared against dep_desc and against the
                        // trimmed text of dep_codice.
                        qry += " AND (dep_desc LIKE " + qs + " OR TRIM(CAST(dep_codice AS VARCHAR(15))) LIKE " + qs + ")";
                    }
                    cmd.CommandText = DbUtils.QueryAdapt(sql: qry, top: 0, skip: 0);
                    recordsTotal = Convert.ToInt64(value: cmd.ExecuteScalar());
                }

                // The page query repeats the count query's conditions word for word; changing one
                // without the other makes the reported total disagree with the rows that can be
                // paged through.
                string query = "SELECT * FROM admin.depositi";
                if(string.IsNullOrWhiteSpace(value: filter)) {
                    query += " WHERE dep_codice > 0";
                }
                else {
                    query += " WHERE dep_codice > 0 AND (" + filter + ")";
                }
                if(!String.IsNullOrWhiteSpace(value: search)) {
                    query += " AND (dep_desc LIKE " + qs + " OR TRIM(CAST(dep_codice AS VARCHAR(15))) LIKE " + qs + ")";
                }

                if(String.IsNullOrWhiteSpace(value: orderby)) {
                    // Without an explicit ordering, rows come back by code, which gives top/skip
                    // paging a fixed order.
                    query += " ORDER BY dep_codice";
                }
                else {
                    // orderby is appended verbatim, so only letters, digits, underscore, dot,
                    // whitespace and comma are accepted. "dep_desc DESC, dep_codice" passes, while
                    // text containing a quote, parenthesis, dash or semicolon gets 400
                    // "Ordinamento non valido".
                    if (!Regex.IsMatch(input: orderby, pattern: @"^[A-Za-z0-9_\.\s,]+$")) {
                        throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest, responseObj : "Ordinamento non valido");
                    }
                    query += " ORDER BY " + orderby;
                }

                // Paging is applied only here, through QueryAdapt, once the WHERE and ORDER BY
                // clauses are complete.
                cmd.CommandText = DbUtils.QueryAdapt(sql: query, top : top, skip : skip);
                OdbcDataReader reader = cmd.ExecuteReader();

                while(reader.Read()) {
                    DepositiDb data = new DepositiDb();
                    // Each record goes through DbUtils.Initialize before SqlRead fills it, and the
                    // fields listed by GetJoinExcludeFields are left out of the read.
                    DbUtils.Initialize<DepositiDb>(obj : ref data);
                    DbUtils.SqlRead<DepositiDb>(reader : ref reader, obj : ref data, exclude : DepositiDb.GetJoinExcludeFields());
                    if (js.Data == null) { js.Data = new List<DepositiDb>(); }
                    js.Data.Add(item: data);
                    // Here RecordsTotal counts the rows of this page; the full count replaces it
                    // at the end when inlinecount is set.
                    js.RecordsTotal++;
                }
                // The reader is closed before the nested lookups because they reuse cmd on the
                // same connection.
                reader.Close();

                // With joined true, each parent gets its DepImpoDb through one DepImpoDb.Search
                // call per row, so a page of 20 deposits issues 20 further lookups.
                if (js.Data != null && joined) {
                    foreach (DepositiDb rec in js.Data) {
                        DepImpoDb recnested = new DepImpoDb();
                        DepImpoDb.Search(cmd: ref cmd, codice : rec.dep_codice, dim: ref recnested );
                        // dim_codice is set after the search, so the attached DepImpoDb carries
                        // its parent's code even when the search found nothing.
                        recnested.dim_codice = rec.dep_codice;
                        rec.impo = recnested;
                    }
                }

                odbcconn.Close();
                // Example: with 53 matching rows, top 10 and skip 20, Data holds 10 records and
                // RecordsTotal becomes 53; without inlinecount it stays 10.
                if (inlinecount) {
                    js.RecordsTotal = recordsTotal;
                }
                return js;
            }
            catch (RsaException ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err : ex.GetError(), msg : ex.Message,
                stack : ex.GetStackTrace());
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (OdbcException ex) {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err : code, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (HttpResponseException ex) {
                // An HttpResponseException raised in the try, such as one produced by the orderby
                // rejection, ends up here and keeps its status.
                Log.Error(messageTemplate: "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": "
                    + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err : 0, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
        }

        /// <summary>
        /// Return a list depositi by sync
        /// </summary>
        /// <param name="limit"></param>
        /// <param name="offset"></param>
        /// <param name="data">Starting date</param>
        /// <returns>List of DepositiDb</returns>
        /// <remarks>
        /// Request URL: api/depositi/getforsync/{limit}/{offset}/{data}.
        /// 
        /// Request HEADERS: (limit)(offset)(data).
        /// Request BODY: empty.
        /// Response HEADERS: empty. 
        /// Response BODY: List&lt;DepositiDb&gt;.
        /// 
        /// Answer the http json request getting all depositi records
        /// Make a loop of DataRow that are nested at any level 
        /// map data eventually deeping for any JSON-type columns
        /// </remarks>
        /// <response code="200">Returns a list of depositi records.</response>
        [HttpGet()]
        [Route(template: "api/depositi/getforsync")]
        [Route(template: "api/depositi/getforsync/{limit}")]
        [Route(template: "api/depositi/getforsync/{limit}/{offset}")]
        [Route(template: "api/depositi/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<DepositiDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null) {
            // Exports rows for synchronization in pages of limit rows starting at offset; unlike
            // the listing, there is no dep_codice > 0 condition, so every row of the table can be
            // returned.
            try {
                using OdbcConnection odbcconn = new OdbcConnection(connectionString : DbUtils.GetConnectionString());
                FacileJson<DepositiDb> js = new FacileJson<DepositiDb>();
                odbcconn.Open();

                OdbcCommand cmd = new OdbcCommand(){Connection = odbcconn};

                // With a starting date, only rows whose dep_last_update is at or after it are
                // returned, ordered by that column; because the test is >=, a row stamped exactly
                // at the given value is returned again.
                if (data != null) {
                    cmd.CommandText = DbUtils.QueryAdapt(sql: "SELECT * FROM admin.depositi WHERE dep_last_update >= ? " +
                    "ORDER BY dep_last_update", top : limit, skip : offset);
                    cmd.Parameters.Clear();
                    // OdbcCommand binds ? placeholders by position, so only the order of the added
                    // parameters matters, not their names.
                    cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                }
                else {
                    // Without a date, every row is exported, ordered by code.
                    cmd.CommandText = DbUtils.QueryAdapt(sql: "SELECT * FROM admin.depositi " +
                    "ORDER BY dep_codice", top : limit, skip : offset);
                    cmd.Parameters.Clear();
                }

                OdbcDataReader reader = cmd.ExecuteReader();
                while(reader.Read()) {
                    DepositiDb dato = new DepositiDb();
                    // Rows go straight into SqlRead without the Initialize step the other readers
                    // use, and no nested DepImpoDb is attached.
                    DbUtils.SqlRead<DepositiDb>(reader : ref reader, obj : ref dato, exclude : DepositiDb.GetJoinExcludeFields());
                    if (js.Data == null) { js.Data = new List<DepositiDb>(); }
                    js.Data.Add(item: dato);
                    // RecordsTotal is just the number of rows in this page; no total count is
                    // computed.
                    js.RecordsTotal++;
                }
                reader.Close();

                odbcconn.Close();
                return js;
            }
            catch (RsaException ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err : ex.GetError(), msg : ex.Message,
                stack : ex.GetStackTrace());
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (OdbcException ex) {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err : code, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (HttpResponseException ex) {
                Log.Error(messageTemplate: "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": "
                    + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err : 0, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
        }

        /// <summary>
        /// Bulk-inserts the posted records with the codes they already carry and answers with one
        /// TableSync per input record that reports how its write went.
        /// </summary>
        [HttpPost()]
        [Route(template: "api/depositi/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<DepositiDb> value) {
            // These three checks run before the try, so their 400 responses bypass the logging
            // catch; for example, three records sent with RecordsTotal 2 are refused.
            if (value == null) { throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                responseObj : "Null input value"); }
            if (value.Data == null) { throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                responseObj : "Null Data value"); }
            if (value.Data.Count != value.RecordsTotal) { throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                responseObj : "Il numero di record non corrispondente"); }

            try {
                using OdbcConnection odbcconn = new OdbcConnection(connectionString : DbUtils.GetConnectionString());
                FacileJson<TableSync> js = new FacileJson<TableSync>();
                odbcconn.Open();

                OdbcCommand cmd = new OdbcCommand();
                cmd.Connection = odbcconn;
                
                // Each record is written inside its own try, so one failing record does not stop
                // the others; its error is stored in rec.ex and the loop moves on.
                foreach(DepositiDb ritem in value.Data) {
                    DepositiDb item = ritem;
                    TableSync rec = new TableSync();
                    // codice echoes the incoming dep_codice because this import keeps client codes
                    // instead of renumbering them as Post does.
                    rec.codice = item.dep_codice;
                    try {
                        object log = null;
                        // The shared cmd on the already open connection is passed in, with
                        // DB_BULK_INS, joined false and useTransaction false, in contrast to
                        // Post's DB_INSERT with joined true and no command.
                        DbUtils.SqlWrite<DepositiDb, object>(cmd : ref cmd, write : DepositiDb.Write, msg : DbMessage.DB_BULK_INS,
                            rec : ref item, obj : ref log, joined : false, useTransaction : false);
                    }
                    catch (RsaException ex) {
                        rec.ex = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err : ex.GetError(), msg : ex.Message,
                        stack : ex.GetStackTrace());
                    }
                    catch (OdbcException ex) {
                        int code = 0;
                        if (ex.Errors.Count > 0)
                            code = ex.Errors[0].NativeError;
                        rec.ex = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err : code, msg : ex.Message,
                        stack : ex.StackTrace);
                    }
                    catch (Exception ex) {
                        rec.ex = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err : 0, msg : ex.Message,
                        stack : ex.StackTrace);
                    }
                    
                    finally {
                        // finally appends the TableSync whether the write succeeded or failed, so
                        // the response has exactly one entry per input record, in input order,
                        // with rec.ex assigned only on failure.
                        if (js.Data == null) { js.Data = new List<TableSync>(); }
                        js.Data.Add(item: rec);
                        js.RecordsTotal++;
                    }
                    
                }

                // Only failures outside the per-record handlers, such as opening the connection,
                // reach the outer catches and fail the whole request.
                odbcconn.Close();
                return js;
            }
            catch (RsaException ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err : ex.GetError(), msg : ex.Message,
                stack : ex.GetStackTrace());
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (OdbcException ex) {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err : code, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (HttpResponseException ex) {
                Log.Error(messageTemplate: "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": "
                    + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err : 0, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
        }

        /// <summary>
        /// Questa funzione web legge tutti i depositi che non sono 
        /// stati marcati da escludere per il web.
        /// </summary>
        /// <returns></returns>
        public FacileJson<DepositiDb> GetWeb() {
            // Lists every deposit with a positive code whose dep_noweb flag is false and attaches
            // the nested DepImpoDb of each.
            try {
                using OdbcConnection odbcconn = new OdbcConnection(connectionString : DbUtils.GetConnectionString());
                FacileJson<DepositiDb> js = new FacileJson<DepositiDb>();
                odbcconn.Open();
                OdbcCommand readcmd = new OdbcCommand(){Connection = odbcconn};
                readcmd.CommandText = DbUtils.QueryAdapt(sql: "SELECT * FROM admin.depositi WHERE dep_codice > 0 " +
                "AND dep_noweb = ?", top : 0, skip : 0);
                readcmd.Parameters.Clear();
                // The flag is bound as an ODBC bit set to false; under SQL equality, a row whose
                // dep_noweb is NULL does not match either.
                readcmd.Parameters.Add("@noweb", OdbcType.Bit).Value = false;
                OdbcDataReader reader = readcmd.ExecuteReader();
                while(reader.Read()) {
                    DepositiDb rec = new DepositiDb();
                    DbUtils.Initialize<DepositiDb>(obj : ref rec);
                    DbUtils.SqlRead<DepositiDb>(reader : ref reader, obj : ref rec, exclude : DepositiDb.GetJoinExcludeFields());
                    if (js.Data == null) { js.Data = new List<DepositiDb>(); }
                    js.Data.Add(item: rec);
                    js.RecordsTotal++;
                }
                // The reader has to be closed before readcmd is reused for the nested searches on
                // the same connection.
                reader.Close();

                if (js.Data != null) {
                    foreach(DepositiDb rec in js.Data) {
                        DepImpoDb recnested = new DepImpoDb();
                        // Unlike in the joined listing, dim_codice is not reassigned afterwards,
                        // so rec.impo holds whatever Search put into recnested.
                        DepImpoDb.Search(cmd: ref readcmd, codice : rec.dep_codice, dim: ref recnested);
                        rec.impo = recnested;
                    }
                }

                odbcconn.Close();
                return js;
            }
            catch (RsaException ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err : ex.GetError(), msg : ex.Message,
                stack : ex.GetStackTrace());
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (OdbcException ex) {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err : code, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (HttpResponseException ex) {
                Log.Error(messageTemplate: "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": "
                    + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err : 0, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
        }

        /// <summary>
        /// Return the depositi record having the passed codice
        /// </summary>
        /// <param name="codice"></param>
        /// <returns>DepositiDb</returns>
        /// <remarks>
        /// Request URL: api/depositi/get/{codice} or api/depositi/getjoinedbyid/{codice}.
        /// 
        /// Request HEADERS: (codice).
        /// Request BODY: empty.
        /// Response HEADERS: empty. 
        /// Response BODY: DepositiDb.
        /// </remarks> 
        /// <response code="200">Returns the depositi data having passed codice.</response>
        [HttpGet()]
        [Route(template: "api/depositi/get/{codice}")]
        [Route(template: "api/depositi/getjoinedbyid/{codice}")]
        public FacileJson<DepositiDb> Get(int codice) {
            // Looks up one deposit with its nested data (joined true); no connection is opened
            // here, and cmd starts as null and is handed to Search by reference.
            try {
                FacileJson<DepositiDb> js = new FacileJson<DepositiDb>();

                DepositiDb data = new DepositiDb();
                OdbcCommand cmd = null;
                // A missing code is not treated as an error: the endpoint answers 200 with Data
                // null and RecordsTotal 0.
                if (DepositiDb.Search(cmd: ref cmd, codice : codice, dep: ref data, joined: true)) {
                    if (js.Data == null) { js.Data = new List<DepositiDb>(); }
                    js.Data.Add(item: data);
                    js.RecordsTotal++;
                }
                return js;
            }
            catch (RsaException ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err : ex.GetError(), msg : ex.Message,
                stack : ex.GetStackTrace());
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (OdbcException ex) {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err : code, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (HttpResponseException ex) {
                Log.Error(messageTemplate: "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": "
                    + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err : 0, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
        }

        /// <summary>
        /// Create a record in depositi
        /// </summary>
        /// <returns>FacileJson</returns>
        /// <remarks>
        /// Request URL: api/depositi.
        /// 
        /// Request HEADERS: empty.
        /// Request BODY: FacileJson.
        /// Response HEADERS: empty. 
        /// Response BODY: FacileJson.
        /// 
        /// value.RecordsTotal must equal the number of records in value.Data.
        /// value.Data must be a list of DepositiDb.
        /// The dep_codice of each record is overwrited by the calculated next code.
        /// </remarks>
        public FacileJson<DepositiDb> Post([FromBody] FacileJson<DepositiDb> value) {
            // Same envelope checks as the sync import, also run before the try.
            if (value == null) { throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                responseObj : "Null input value"); }
            if (value.Data == null) { throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                responseObj : "Null Data value"); }
            if (value.Data.Count != value.RecordsTotal) { throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                responseObj : "Il numero di record non corrispondente"); }            

            // The envelope is declared outside the try because it is returned after the catch
            // blocks; it collects only the records actually written.
            FacileJson<DepositiDb> js = new FacileJson<DepositiDb>();

            try {
                using OdbcConnection odbcconn = new OdbcConnection(connectionString : DbUtils.GetConnectionString());
                odbcconn.Open();

                // get next serial key
                long key;
                OdbcCommand cmd = new OdbcCommand();
                cmd.Connection = odbcconn;
                // Codes come from the table, not from the client: the current maximum, or 0 on an
                // empty table, is read once, and each saved record takes the next value.
                cmd.CommandText = DbUtils.QueryAdapt(sql: "SELECT COALESCE(MAX(dep_codice),0) FROM admin.depositi", top : 0, skip : 0);
                key = Convert.ToInt64(value: cmd.ExecuteScalar());
                foreach(DepositiDb ritem in value.Data) {
                    object log = null;
                    DepositiDb item = ritem;
                    // Example: with maximum 7 and three records whose descriptions are filled,
                    // blank and filled, the first gets 8, the blank one is given 9 but not saved,
                    // and the third also gets 9 because key only advances after a write.
                    item.dep_codice = (int) (key + 1);
                    // Descriptions are stored in upper case without surrounding spaces; a null
                    // description becomes empty and therefore counts as blank.
                    item.dep_desc = (item.dep_desc ?? string.Empty).ToUpper().Trim();
                    if (String.IsNullOrWhiteSpace(value: item.dep_desc)) {
                        // A blank description rejects the request with 400 only when it is the
                        // sole record; in a batch, the blank record is left out of the response
                        // and the loop continues.
                        if (value.Data.Count == 1){
                            throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest, responseObj : "Descrizione vuota"); 
                        }
                    }
                    else {
                        // SqlWrite receives the record by reference, with DB_INSERT and joined
                        // true, and is given no command or connection.
                        DbUtils.SqlWrite<DepositiDb, object>(write : DepositiDb.Write, msg : DbMessage.DB_INSERT,
                            rec : ref item, obj : ref log, joined : true);
                        // key is refreshed from the record after the write, so the next code
                        // follows whatever dep_codice the record holds once SqlWrite returns.
                        key = item.dep_codice;
                        if (js.Data == null) { js.Data = new List<DepositiDb>(); }
                        js.Data.Add(item: item);
                        js.RecordsTotal++;
                    }
                    
                }
                // If a later record throws, records already written in this loop are not undone by
                // this method, and the exception turns the whole request into an error response.
                odbcconn.Close();
            }
            catch (RsaException ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err : ex.GetError(), msg : ex.Message,
                stack : ex.GetStackTrace());
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (OdbcException ex) {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err : code, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (HttpResponseException ex) {
                Log.Error(messageTemplate: "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": "
                    + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err : 0, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }

            // Reached only when the loop completes; the envelope lists the inserted records with
            // their assigned codes.
            return js;
        }

        /// <summary>
        /// Update a record in depositi
        /// </summary>
        /// <param name="id">DepositiDb key id</param>
        /// <param name="value">FacileJson</param> 
        /// <returns>FacileJson</returns> 
        /// <remarks>
        /// Request URL: api/depositi/{id}.
        /// 
        /// Request HEADERS: (id).
        /// Request BODY: FacileJson (eg {"Data":[{"dep_codice":aa,"dep_desc":"name"}],"Columns":null,
        /// "RecordsTotal":1,"ErrCode":0,"ErrTitle":"","ErrDetail":""}).
        /// Response HEADERS: empty.
        /// Response BODY: FacileJson.
        /// 
        /// The field name for JSON request and response is dep_codice.
        /// value.RecordsTotal must be 1 and the value.Data must be a DepositiDb.
        /// The value.Data[0].dep_codice must equal to request parameter id.
        /// </remarks>
        public FacileJson<DepositiDb> Put(int id, [FromBody] FacileJson<DepositiDb> value) {
            if (value == null) { throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                responseObj : "Null input value"); }
            if (value.Data == null) { throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                responseObj : "Null Data value"); }
            // Put takes exactly one record, and RecordsTotal must also say 1.
            if (value.Data.Count != value.RecordsTotal) { throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                responseObj : "Il numero di record non corrispondente"); }
            if (value.Data.Count != 1) { throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                responseObj : "Il numero di record non valido"); }
            
            try {
                FacileJson<DepositiDb> js = new FacileJson<DepositiDb>();
                DepositiDb item = value.Data[0];
                // The code in the URL and the code in the body must agree, so Put cannot move a
                // record to another code.
                if (item.dep_codice != id){
                    throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                    responseObj : "Id risorsa non corrisponde all'id dei dati");
                }
                // Same normalization as Post; a description made only of spaces is rejected with
                // 400.
                item.dep_desc = (item.dep_desc ?? string.Empty).ToUpper().Trim();
                if (String.IsNullOrWhiteSpace(value: item.dep_desc)) {
                    throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest, responseObj : "Descrizione vuota"); 
                }
                object log = null;
                // The posted record is written as sent, with DB_UPDATE and joined true; no lookup
                // of the stored record comes before it.
                DbUtils.SqlWrite<DepositiDb, object>(write : DepositiDb.Write, msg : DbMessage.DB_UPDATE,
                    rec : ref item, obj : ref log, joined : true);
                if (js.Data == null) { js.Data = new List<DepositiDb>(); }
                js.Data.Add(item: item);
                // The response echoes the normalized record that was written.
                js.RecordsTotal++;
                return js;
            }
            catch (RsaException ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err : ex.GetError(), msg : ex.Message,
                stack : ex.GetStackTrace());
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (OdbcException ex) {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err : code, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (HttpResponseException ex) {
                Log.Error(messageTemplate: "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": "
                    + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err : 0, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
        }

        /// <summary>
        /// Patch a record in table depositi by primary key
        /// </summary>
        /// <param name="id">Primary Key depositi</param>
        /// <param name="value">FacileJson</param>
        /// <returns>FacileJson</returns> 
        /// <remarks>
        /// Request URL: api/depositi/{id}.
        /// 
        /// Request HEADERS: (id).
        /// Request BODY: FacileJson (eg {"Data":[{"dep_codice":1"}],"Columns":null,
        /// "RecordsTotal":1,"ErrCode":0,"ErrTitle":"","ErrDetail":""}).
        /// Response HEADERS: empty.
        /// Response BODY: FacileJson.
        /// 
        /// value.RecordsTotal must be 1 and the value.Data must be a JSON ojbject.
        /// value.Data[0].dep_codice must be present and must equal to request parameter id.
        /// </remarks>
        public FacileJson<DepositiDb> Patch(int id, [FromBody] GenericJson value) {
            // Unlike Put, the body is a GenericJson, and its single Data element is mapped onto
            // the stored record instead of replacing it.
            if (value == null) { throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest, responseObj : "Null input value"); }
            if (value.Data == null) { throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                responseObj : "Null Data value"); }
            if (value.Data.Count != value.RecordsTotal) { throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                responseObj : "Il numero di record non corrispondente"); }
            if (value.Data.Count != 1) { throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                responseObj : "Il numero di record non valido"); }
            
            try {
                FacileJson<DepositiDb> js = new FacileJson<DepositiDb>();
                DepositiDb item = new DepositiDb();
                OdbcCommand cmd = null;
                // The stored record is loaded first, without nested data; an unknown code gives
                // 404.
                if (!DepositiDb.Search(cmd: ref cmd, codice: id, dep: ref item, joined: false)) {
                    throw CreateHttpResponseException(statusCode : HttpStatusCode.NotFound, responseObj : "Risorsa non trovata");
                }
                // MapField maps value.Data[0] onto the loaded record, so the write starts from the
                // current stored values.
                DbUtils.MapField<DepositiDb>(obj : ref item, source : value.Data[0]);
                // The identity check runs after mapping, so a body whose dep_codice differs from
                // id is refused with 400.
                if (item.dep_codice != id){
                    throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest,
                    responseObj : "Id risorsa non corrisponde all'id dei dati");
                }
                // The description is normalized and checked whether it came from the body or from
                // the stored record; for example, a body with dep_desc " nord " saves "NORD".
                item.dep_desc = (item.dep_desc ?? string.Empty).ToUpper().Trim();
                if (String.IsNullOrWhiteSpace(value: item.dep_desc)) {
                    throw CreateHttpResponseException(statusCode : HttpStatusCode.BadRequest, responseObj : "Descrizione vuota"); 
                }
                object log = null;
                // Written with DB_UPDATE and joined true, although the record was loaded with
                // joined false.
                DbUtils.SqlWrite<DepositiDb, object>(write : DepositiDb.Write, msg : DbMessage.DB_UPDATE,
                    rec : ref item, obj : ref log, joined : true);
                if (js.Data == null) { js.Data = new List<DepositiDb>(); }
                js.Data.Add(item: item);
                js.RecordsTotal++;
                return js;
            }
            catch (RsaException ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err : ex.GetError(), msg : ex.Message,
                stack : ex.GetStackTrace());
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (OdbcException ex) {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err : code, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (HttpResponseException ex) {
                Log.Error(messageTemplate: "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": "
                    + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex) {
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err : 0, msg : ex.Message,
                stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }            
        }

        /// <summary>
        /// Delete a record in depositi
        /// </summary>
        /// <param name="id">DepositiDb key id</param>
        /// <remarks>
        /// Request URL: api/depositi/{id}.
        /// 
        /// Request HEADERS: (id).
        /// Request BODY: empty.
        /// Response HEADERS: empty. 
        /// Response BODY: empty.
        /// </remarks>
        public void Delete(int id) {
            // Deletes by code only after confirming that the record exists; an unknown code gives
            // 404, and on success the void method returns no body.
            try {
                DepositiDb data = new DepositiDb();
                OdbcCommand cmd = null;
                // The record loaded by Search, without nested data, is the one handed to SqlWrite
                // with DB_DELETE.
                if (!DepositiDb.Search(cmd: ref cmd, codice : id, dep: ref data, joined: false)) {
                    throw CreateHttpResponseException(statusCode : HttpStatusCode.NotFound, responseObj : "Risorsa non trovata");
                }
                object log = null;
                DbUtils.SqlWrite<DepositiDb, object>(write : DepositiDb.Write, msg : DbMessage.DB_DELETE,
                    rec : ref data, obj: ref log, joined: false);
            }
            catch (RsaException ex){
                RsaResponse rerr;
                // An RsaException whose ErrorCode equals CancelErr becomes 403 Forbidden instead
                // of 500, so clients can tell this case apart from other failures.
                if (ex.ErrorCode == RsaException.CancelErr){
                    rerr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err : ex.GetError(), msg : ex.Message,
                        stack : ex.GetStackTrace());
                    throw CreateHttpResponseException(statusCode: HttpStatusCode.Forbidden, responseObj: rerr);
                }
                else {
                    rerr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err : ex.GetError(), msg : ex.Message,
                        stack : ex.GetStackTrace());
                    throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
                }
            }
            catch (OdbcException ex){
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err : code, msg : ex.Message,
                    stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
            catch (HttpResponseException ex){
                Log.Error(messageTemplate: "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " +
                    ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex){
                RsaResponse rerr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err : 0, msg : ex.Message,
                    stack : ex.StackTrace);
                throw CreateHttpResponseException(statusCode : HttpStatusCode.InternalServerError, responseObj : rerr);
            }
        }
    }
}
