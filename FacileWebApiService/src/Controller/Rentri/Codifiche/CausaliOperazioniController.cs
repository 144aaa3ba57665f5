/*
 * Serves the admin.cauoperaz table over HTTP through ODBC. It offers list, single-item,
 * blank-template, sync-export, sync-import, insert, update, partial-update and delete actions.
 * Every result is wrapped in a FacileJson envelope whose Data list and RecordsTotal count are kept
 * in step. Reads build SQL, pass it through DbUtils.QueryAdapt with paging values and map each row
 * with DbUtils.SqlRead. Writes go through DbUtils.SqlWrite with CausaliOperazioniDb.Write and a
 * DbMessage mode. Each action shares one catch ladder that turns ODBC, Rsa and other failures into
 * RsaResponse bodies with HTTP 500, and lets HttpResponseException pass through after logging.
 */
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Http;
using FacileWebApiService.Models;
using System.Web.Http.Cors;
using FacileWebApiService.Extensions;
using FacileWebApiService.Models.Rentri;
using Serilog;

namespace FacileWebApiService.Controller.Rentri.Codifiche
{
    /// <summary>
    /// Cross-origin calls from any origin, with any header and method, are accepted by every action
    /// here; CreateHttpResponseException, used throughout, is not declared in this class and comes
    /// from its inheritance.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class CausaliOperazioniController : RsaApiController
    {
        // GET api/rentri/causali_operazioni/blank
        [HttpGet]
        [Route("api/rentri/causali_operazioni/blank")]
        public FacileJson<CausaliOperazioniDb> Blank()
        {
            // No database access happens in this action, so in practice only the generic catch
            // below could fire.
            try
            {
                // The envelope carries one default-constructed record so a client can see the
                // shape of a new item before filling it in.
                FacileJson<CausaliOperazioniDb> jsonblank = new FacileJson<CausaliOperazioniDb>();
                CausaliOperazioniDb item = new CausaliOperazioniDb();
                // The list is created only when Data is still null; the same null-coalescing
                // pattern is repeated wherever a record is added below.
                jsonblank.Data ??= new List<CausaliOperazioniDb>();
                jsonblank.Data.Add(item);
                // RecordsTotal is raised once per item added, so it stays equal to the number of
                // entries in Data.
                jsonblank.RecordsTotal++;
				return jsonblank;
            }
            catch (RsaException ex)
            {
				// The RsaException's own error code, message and stack trace are forwarded to the
				// client inside an HTTP 500 body.
				RsaResponse Ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION,ex.GetError(),ex.Message,ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (OdbcException ex)
            {
                int error = 0;
                // The driver's native code from the first ODBC error is reported; if the error
                // collection is empty the code stays 0.
                if (ex.Errors.Count > 0) error = ex.Errors[0].NativeError;
                RsaResponse Ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message,ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (HttpResponseException ex)
            {
	            // A response exception already carries its status and body, so it is only logged
	            // and rethrown with a bare throw. This keeps the original status instead of
	            // wrapping it in a 500. This catch must stay before the generic Exception catch,
	            // which would otherwise swallow it.
	            Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
	            throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a GENERIC_EXCEPTION with error code 0 and HTTP 500.
                RsaResponse Ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message,ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
        }

        // GET api/rentri/causali_operazioni/get[?top={top}&skip={skip}&orderby={orderby}&search={search}&filter={filter}&inlinecount=({true|false})]
        [Route("api/rentri/causali_operazioni/get")]
        public FacileJson<CausaliOperazioniDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "",bool inlinecount = false)
        {
            try
            {
                // The filter is a raw SQL fragment that is concatenated into both WHERE clauses
                // below. When SqlDangerCheck reports it, the RsaException thrown here leaves
                // through the RSA catch as a 500, not a 400.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                // The using declaration disposes the connection when the method exits, including
                // when an exception escapes before the explicit Close.
                using var conn = new OdbcConnection(DbUtils.GetConnectionString(0));
                FacileJson<CausaliOperazioniDb> listCausali = new FacileJson<CausaliOperazioniDb>();
                conn.Open();
                var cmd = new OdbcCommand { Connection = conn };
                
                // The search text is upper-cased and then quoted by SqlQuote before concatenation.
                // It is compared against UPPER() of both columns, so matching ignores case; a
                // blank search adds no LIKE condition.
                string likeSearch = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);
                string query;

                // Total
                long total = 0;
                // The count query runs only when the client asks for inlinecount. Without it,
                // RecordsTotal reports only the rows actually returned.
                if (inlinecount)
                {
                   // The count query applies the same cop_id <> 0 condition, filter and search as
                   // the data query, but no ORDER BY. Keep the two builders identical or the total
                   // will not match the page.
                   query = "SELECT COUNT(*) FROM admin.cauoperaz";
                   // The filter is wrapped in parentheses so that an OR inside it cannot bypass
                   // the cop_id <> 0 condition. For example, "a=1 OR b=2" becomes "cop_id <> 0 AND
                   // (a=1 OR b=2)".
                   if (string.IsNullOrWhiteSpace(filter))
                       query += " WHERE cop_id <> 0";
                   else
                       query += " WHERE cop_id <> 0 AND (" + filter + ")";
                   if (!string.IsNullOrWhiteSpace(likeSearch))
                       query += " AND (UPPER(cop_name) LIKE " + likeSearch + " OR UPPER(cop_code) LIKE " + likeSearch + ")";
                   // Zero is passed for both top and skip, matching the parameter defaults, so the
                   // count is taken over the whole filtered set rather than one page.
                   cmd.CommandText = DbUtils.QueryAdapt(query, 0, 0);
                   // COUNT(*) comes back as an object whose numeric type depends on the driver,
                   // hence the conversion to Int64.
                   total = Convert.ToInt64(cmd.ExecuteScalar());
                }
                
                // Data
                query = "SELECT * FROM admin.cauoperaz";
                // The same conditions are rebuilt for the data query, so the row with cop_id 0 is
                // excluded here as well.
                if (string.IsNullOrWhiteSpace(filter))
                    query += " WHERE cop_id <> 0";
                else
                    query += " WHERE cop_id <> 0 AND (" + filter + ")";
                if (!string.IsNullOrWhiteSpace(likeSearch))
                    query += " AND (UPPER(cop_name) LIKE " + likeSearch + " OR UPPER(cop_code) LIKE " + likeSearch + ")";
                // Orderby is used only when it consists solely of letters, digits, underscores,
                // dots, commas and whitespace. "cop_code desc" passes and is appended, while
                // "cop_code;" fails and falls back to ORDER BY cop_id.
                if (string.IsNullOrWhiteSpace(orderby) || !Regex.IsMatch(orderby, @"^[A-Za-z0-9_.,\s]+$"))
                    query += " ORDER BY cop_id";
                else
                    query += " ORDER BY " + orderby;
                // Paging is applied only now, through QueryAdapt with the caller's top and skip
                // values.
                cmd.CommandText = DbUtils.QueryAdapt(query, top, skip);
                // The reader is closed explicitly after the loop; the connection's using
                // declaration also covers early exits.
                OdbcDataReader dataReader = cmd.ExecuteReader();
                while(dataReader.Read())
                {
                    // A fresh record is created for each row, because SqlRead fills the object it
                    // is given by reference.
                    var causaliData = new CausaliOperazioniDb();
                    DbUtils.SqlRead(ref dataReader, ref causaliData);
                    listCausali.Data ??= new List<CausaliOperazioniDb>();
                    listCausali.Data.Add(causaliData);
                    // This running count is the number of rows on the returned page.
                    listCausali.RecordsTotal++;
                }

                // The reader is closed before the connection, which is the order ODBC requires.
                dataReader.Close();
                conn.Close();
                
                // When inlinecount is set, the page count is overwritten with the full total. With
                // top=10 and 25 matching rows, Data holds 10 items but RecordsTotal reports 25.
                if (inlinecount)
                    listCausali.RecordsTotal = total;
                
                return listCausali;
            }
            catch (RsaException ex)
            {
                RsaResponse Ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION,ex.GetError(),ex.Message,ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (OdbcException ex)
            {
                int error = 0;
                if (ex.Errors.Count > 0) error = ex.Errors[0].NativeError;
                RsaResponse Ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message,ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (HttpResponseException ex)
            {
	            Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
	            throw;
            }
            catch (Exception ex)
            {
                RsaResponse Ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message,ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
        }

        // GET api/rentri/causali_operazioni/get/{codice}
        [HttpGet]
        [Route("api/rentri/causali_operazioni/get/{codice}")]
        public FacileJson<CausaliOperazioniDb> Get(int codice)
        {
            try
            {
                // An empty envelope is returned when nothing matches, so a missing id gives HTTP
                // 200 with no Data, unlike Patch and Delete, which answer 404.
                FacileJson<CausaliOperazioniDb> jsonItemGet = new FacileJson<CausaliOperazioniDb>();
                CausaliOperazioniDb data = new CausaliOperazioniDb(); 
                // No connection is opened in this action; cmd starts as null and is handed by
                // reference to Search together with the id.
                OdbcCommand cmd = null;
                // The record is added only when Search returns true, so RecordsTotal is 1 on a hit
                // and unchanged on a miss.
                if (CausaliOperazioniDb.Search(ref cmd, codice, ref data))
                {
                    jsonItemGet.Data ??= new List<CausaliOperazioniDb>();
                    jsonItemGet.Data.Add(data);
                    jsonItemGet.RecordsTotal++;                
                }
                return jsonItemGet;
            }
            catch (RsaException ex)
            {
                RsaResponse Ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION,ex.GetError(),ex.Message,ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (OdbcException ex)
            {
                int error = 0;
                if (ex.Errors.Count > 0) error = ex.Errors[0].NativeError;
                RsaResponse Ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message,ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (HttpResponseException ex)
            {
	            Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
	            throw;
            }
            catch (Exception ex)
            {
                RsaResponse Ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message,ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
        }

        // GET api/rentri/causali_operazioni/getforsync[/{limit}/{offset}[/{data}]]
        [HttpGet]
        [Route("api/rentri/causali_operazioni/getforsync")]
        [Route("api/rentri/causali_operazioni/getforsync/{limit}")]
        [Route("api/rentri/causali_operazioni/getforsync/{limit}/{offset}")]
        [Route("api/rentri/causali_operazioni/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<CausaliOperazioniDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                // Rows are exported for synchronisation, optionally paged by limit and offset and
                // optionally restricted by a date.
                using var conn = new OdbcConnection(DbUtils.GetConnectionString(0));
                FacileJson<CausaliOperazioniDb> jsonItemGet = new FacileJson<CausaliOperazioniDb>();
                conn.Open();
                var cmd = new OdbcCommand { Connection = conn };
                // With a date, only rows whose cop_last_update is at or after it are returned, in
                // update order. Without one, all rows come back in cop_id order. Unlike GetList,
                // neither branch excludes cop_id 0.
                if (data != null && data.HasValue)
                {
                	cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.cauoperaz " +
	                                                     "WHERE cop_last_update >= ? " +
	                                                     "ORDER BY cop_last_update", limit, offset);
                    // The collection is cleared before adding the one value for the single ?
                    // placeholder. ODBC binds parameters by position, so the name "data" is only a
                    // label.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                }
                else
                {
                	// The parameter list is cleared in this branch too, so the query without a
                	// placeholder runs with no bound values.
                	cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.cauoperaz ORDER BY cop_id", limit, offset);
                    cmd.Parameters.Clear();
                }
                // Every row read is mapped, appended and counted in the same way as in GetList,
                // with RecordsTotal equal to the number of rows returned.
                OdbcDataReader dataReader = cmd.ExecuteReader();
                while(dataReader.Read())
                {
                    var causaliOperazioni = new CausaliOperazioniDb();
                    DbUtils.SqlRead(ref dataReader, ref causaliOperazioni);
                    jsonItemGet.Data ??= new List<CausaliOperazioniDb>();
                    jsonItemGet.Data.Add(causaliOperazioni);
                    jsonItemGet.RecordsTotal++;
                }
                // The reader is closed before the connection, as in GetList.
                dataReader.Close();
                conn.Close();
                return jsonItemGet;
            }
            catch (RsaException ex)
            {
                RsaResponse Ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION,ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (OdbcException ex)
            {
                int error = 0;
                if (ex.Errors.Count > 0) error = ex.Errors[0].NativeError;
                RsaResponse Ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message,ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (HttpResponseException ex)
            {
	            Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
	            throw;
            }
            catch (Exception ex)
            {
                RsaResponse Ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
        }

        // POST api/rentri/causali_operazioni/postfromsync
        [HttpPost]
        [Route("api/rentri/causali_operazioni/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody]FacileJson<CausaliOperazioniDb> value)
        {
            // These checks sit outside the try, so their 400 responses leave directly without the
            // logging done by the HttpResponseException catch.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // The declared count must match the payload; for example, three items with
            // RecordsTotal 2 are rejected with 400.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			try
            {
                // One connection and one command are shared by every record inserted in the loop.
                using var conn = new OdbcConnection(DbUtils.GetConnectionString(0));
                conn.Open();
                var cmd = new OdbcCommand { Connection = conn };
                // The response lists one TableSync entry per input record, reporting the outcome
                // of each.
                FacileJson<TableSync> jsonData = new FacileJson<TableSync>();
                foreach (var record in value.Data)
                {
                    CausaliOperazioniDb data = record;
                    // Each result is keyed by the record's cop_id so the caller can match outcomes
                    // to the rows it sent.
                    var tableSync = new TableSync
                    {
                    	codice = data.cop_id
                    };
                    // A per-record try keeps one failing insert from stopping the rest of the
                    // batch. The failure is stored in that record's TableSync instead of aborting
                    // the request.
                    try
                    {
                        object temp = null;
                        // DB_BULK_INS is used here, and no trimming or empty-field check is
                        // applied, unlike Post.
                        DbUtils.SqlWrite(ref cmd, CausaliOperazioniDb.Write, DbMessage.DB_BULK_INS, ref data, ref temp, false, false);
                    }
                    catch (RsaException ex)
                    {
                        // For an RsaException, its error code, message and stack trace are stored
                        // in this record's entry.
                        tableSync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    }
                    catch (OdbcException ex)
                    {
                        int error = 0;
                        if (ex.Errors.Count > 0) error = ex.Errors[0].NativeError;
                        // For an ODBC failure, the native code of the first error, or 0 when none
                        // is listed, is stored with this record.
                        tableSync.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message,ex.StackTrace);
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is stored as GENERIC_EXCEPTION with code 0.
                        tableSync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message,ex.StackTrace);
                    }
                    finally
                    {
                        // Running in finally adds an entry for every record whether or not its
                        // insert threw. The response therefore has exactly as many entries as the
                        // input, in the same order.
                        jsonData.Data ??= new List<TableSync>();
                        jsonData.Data.Add(tableSync);
                        jsonData.RecordsTotal++;
                    }
                }
                // Failures recorded per row do not change the outcome; the request still succeeds
                // with HTTP 200 once the loop completes.
                conn.Close();
                return jsonData;
            }
            catch (RsaException ex)
            {
                RsaResponse Ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION,ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (OdbcException ex)
            {
                int error = 0;
                if (ex.Errors.Count > 0) error = ex.Errors[0].NativeError;
                RsaResponse Ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message,ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (HttpResponseException ex)
            {
	            Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
	            throw;
            }
            catch (Exception ex)
            {
                RsaResponse Ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
		}
        
        // POST api/rentri/causali_operazioni/post
        [HttpPost]
        [Route("api/rentri/causali_operazioni/post")]
        public FacileJson<CausaliOperazioniDb> Post([FromBody]FacileJson<CausaliOperazioniDb> value)
        {
            // Body validation happens before the try, so these 400 responses are not logged.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // The declared record count must match the number of items sent.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			try
            {
                using var conn = new OdbcConnection(DbUtils.GetConnectionString(0));
                conn.Open();
                var cmd = new OdbcCommand { Connection = conn };
                FacileJson<CausaliOperazioniDb> jsonData = new FacileJson<CausaliOperazioniDb>();
                // All records are inserted over one shared command; any exception that escapes a
                // record ends the whole request.
                foreach (var record in value.Data)
                {
                    object temp = null;
                    CausaliOperazioniDb data = record;
                    // Null code and name are turned into empty strings and both are trimmed, so
                    // whitespace-only values count as empty below.
                    data.cop_code = (data.cop_code ?? string.Empty).Trim();
                    data.cop_name = (data.cop_name ?? string.Empty).Trim();
                    // An empty code rejects a single-record request with 400. In a batch of two or
                    // more, the record is skipped: it is neither inserted nor returned.
                    if (string.IsNullOrWhiteSpace(data.cop_code))
                    {
                        if (value.Data.Count == 1)
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                    }
                    else if (string.IsNullOrWhiteSpace(data.cop_name))
                    {
                        // A 400 thrown inside the try passes through the HttpResponseException
                        // catch, where it is logged and rethrown unchanged.
                        if (value.Data.Count == 1)
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                    }
                    else
                    {
                        // The insert receives data by reference, so the record placed in the
                        // response is whatever SqlWrite leaves in it.
                        DbUtils.SqlWrite(ref cmd, CausaliOperazioniDb.Write, DbMessage.DB_INSERT, ref data, ref temp,
                                            false, false);
                        // Only records that were actually inserted are added, so RecordsTotal can
                        // be smaller than the input count when some are skipped.
                        jsonData.Data ??= new List<CausaliOperazioniDb>();
                        jsonData.Data.Add(data);
                        jsonData.RecordsTotal++;
                    }
                }
                conn.Close();
                return jsonData;
            }
            catch (RsaException ex)
            {
                RsaResponse Ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION,ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (OdbcException ex)
            {
                int error = 0;
                if (ex.Errors.Count > 0) error = ex.Errors[0].NativeError;
                RsaResponse Ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message,ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (HttpResponseException ex)
            {
	            Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
	            throw;
            }
            catch (Exception ex)
            {
                RsaResponse Ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
		}

        // PUT api/rentri/causali_operazioni/put/{id}
        [HttpPut]
        [Route("api/rentri/causali_operazioni/put/{id}")]
        public FacileJson<CausaliOperazioniDb> Put(int id, [FromBody]FacileJson<CausaliOperazioniDb> value)
        {
            // These checks run before the try, so their 400 responses are not logged.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // Exactly one record must be sent for an update; for example, an empty list with
            // RecordsTotal 0 passes the previous check but fails here.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
                FacileJson<CausaliOperazioniDb> jsonData = new FacileJson<CausaliOperazioniDb>();

                object temp = null;
                // The whole submitted record is written; nothing is read back from the database
                // first, unlike Patch.
                CausaliOperazioniDb data = value.Data[0];
                // The id in the route must equal the cop_id in the body, so the route cannot
                // update a different row.
                if (data.cop_id != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                // Trimming and null-to-empty handling work as in Post, but here an empty value
                // always answers 400.
                data.cop_code = (data.cop_code ?? string.Empty).Trim();
                data.cop_name = (data.cop_name ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(data.cop_code))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                }
                if (string.IsNullOrWhiteSpace(data.cop_name))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }
                // This SqlWrite overload takes no command, so no connection is opened by this
                // action.
                DbUtils.SqlWrite(CausaliOperazioniDb.Write, DbMessage.DB_UPDATE, ref data, ref temp);
                // The record returned is the one passed by reference to SqlWrite.
                jsonData.Data ??= new List<CausaliOperazioniDb>();
                jsonData.Data.Add(data);
                jsonData.RecordsTotal++;
                return jsonData;
            }
            catch (RsaException ex)
            {
                RsaResponse Ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION,ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (OdbcException ex)
            {
                int error = 0;
                if (ex.Errors.Count > 0) error = ex.Errors[0].NativeError;
                RsaResponse Ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message,ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (HttpResponseException ex)
            {
	            Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
	            throw;
            }
            catch (Exception ex)
            {
                RsaResponse Ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
        }

        // PATCH api/rentri/causali_operazioni/patch/{id}
        [HttpPatch]
        [Route("api/rentri/causali_operazioni/patch/{id}")]
        public FacileJson<CausaliOperazioniDb> Patch(int id, [FromBody]GenericJson value)
        {
            // The body is a GenericJson rather than a typed record, so a client can send just the
            // fields it wants to change.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // Exactly one record is required, as in Put.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
                // The lookup and the update share this connection and command.
                using var conn = new OdbcConnection(DbUtils.GetConnectionString(0));
                FacileJson<CausaliOperazioniDb> jsonData = new FacileJson<CausaliOperazioniDb>();
                conn.Open();
                var cmd = new OdbcCommand { Connection = conn };
                CausaliOperazioniDb data = new CausaliOperazioniDb();
                // The current row is loaded first; an unknown id answers 404, and that response is
                // logged by the HttpResponseException catch.
                if (!CausaliOperazioniDb.Search(ref cmd, id, ref data))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                // MapField receives the loaded record by reference together with the submitted
                // item, and every check below runs on data after this call.
                DbUtils.MapField(ref data, value.Data[0]);
                object temp = null;
                // If the merged record's cop_id differs from the route id, the request is rejected
                // with 400.
                if (data.cop_id != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                // The merged code and name are trimmed and must be non-empty, as in Put.
                data.cop_code = (data.cop_code ?? string.Empty).Trim();
                data.cop_name = (data.cop_name ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(data.cop_code))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                }
                if (string.IsNullOrWhiteSpace(data.cop_name))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }
                // The update runs on the same command that performed the lookup.
                DbUtils.SqlWrite(ref cmd, CausaliOperazioniDb.Write, DbMessage.DB_UPDATE, ref data, ref temp,false, false);
                jsonData.Data ??= new List<CausaliOperazioniDb>();
                jsonData.Data.Add(data);
                jsonData.RecordsTotal++;
                // The connection is closed explicitly on success; on error the using declaration
                // disposes it.
                conn.Close();
                return jsonData;
            }
            catch (RsaException ex)
            {
                RsaResponse Ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION,ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (OdbcException ex)
            {
                int error = 0;
                if (ex.Errors.Count > 0) error = ex.Errors[0].NativeError;
                RsaResponse Ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message,ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (HttpResponseException ex)
            {
	            Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
	            throw;
            }
            catch (Exception ex)
            {
                RsaResponse Ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
        }

        // DELETE api/rentri/causali_operazioni/delete/{id}
        [HttpDelete]
        [Route("api/rentri/causali_operazioni/delete/{id}")]
        public void Delete(int id)
        {
            try
            {
                // Delete returns no body, so success is signalled only by the status code.
                using var conn = new OdbcConnection(DbUtils.GetConnectionString(0));
                conn.Open();
                var cmd = new OdbcCommand {Connection = conn};
                CausaliOperazioniDb data = new CausaliOperazioniDb();
                // A missing id answers 404; that response passes through the HttpResponseException
                // catch, where it is logged and rethrown.
                if (!CausaliOperazioniDb.Search(ref cmd, id, ref data))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                object temp = null;
                // The record just loaded is handed to SqlWrite in DB_DELETE mode.
                DbUtils.SqlWrite(ref cmd, CausaliOperazioniDb.Write, DbMessage.DB_DELETE, ref data, ref temp, false, false);
            }
            catch (RsaException ex)
            {
                // Errore cancellazione
                if (ex.ErrorCode == RsaException.CancelErr)
                {
                    // An RsaException carrying CancelErr is reported as 403 Forbidden; every other
                    // RsaException answers 500.
                    RsaResponse cancel = new RsaResponse(ExceptionsType.RSA_EXCEPTION,ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, cancel);
                }
                RsaResponse Ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION,ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
            catch (OdbcException ex)
            {
                // The native code of the first ODBC error is reported, or 0 when the collection is
                // empty.
                int error = 0;
                if (ex.Errors.Count > 0) error = ex.Errors[0].NativeError;
                RsaResponse Ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message,ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
			catch (HttpResponseException ex)
			{
				// The 404 thrown above is logged here and rethrown with its status intact.
				Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
				throw;
			}
			catch (Exception ex)
            {
                // Any other failure becomes a GENERIC_EXCEPTION with code 0 and HTTP 500.
                RsaResponse Ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Ex);
            }
        }
    }
}
