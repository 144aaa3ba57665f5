/*
 * Exposes the admin.codiva table over HTTP as JSON wrapped in FacileJson envelopes, where Data
 * holds the rows and RecordsTotal their count. The actions cover a blank template carrying the
 * next free code, a filtered and paged list, a single lookup, a sync read and a bulk sync write,
 * an insert, a full update, a partial update and a delete. The list, sync and insert actions open
 * their own ODBC connection. The lookup, update and delete actions go through CodivaDb.Search and
 * the DbUtils.SqlWrite overloads that take no command. Every action maps failures to an HTTP error
 * carrying an RsaResponse body. The only shared state is the static OrderByPattern regex, which is
 * read-only after type initialisation.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// CORS is opened for every origin, header and method on all actions of this controller.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class CodivaController : RsaApiController
    {
        /// <summary>
        /// Accepts a comma-separated list of column names, each optionally followed by ASC or DESC
        /// in any case, with surrounding whitespace allowed. A name starts with a letter or
        /// underscore and continues with letters, digits, underscores or dots. For example,
        /// "iva_desc desc, iva_codice" matches, while "1 DESC" or "iva_desc)" do not, and GetList
        /// then falls back to ordering by iva_codice.
        /// </summary>
        private static readonly Regex OrderByPattern = new Regex(@"^\s*[A-Za-z_][A-Za-z0-9_.]*(\s+(ASC|DESC))?(\s*,\s*[A-Za-z_][A-Za-z0-9_.]*(\s+(ASC|DESC))?)*\s*$", RegexOptions.IgnoreCase);

        #region public methods

        /// <summary>
        /// Builds an unsaved template record: taxable type, the cassa flag set to true, and a code
        /// one above the highest stored code. It is returned in a one-element envelope.
        /// </summary>
        [HttpGet]
        public FacileJson<CodivaDb> Blank()
        {
            try
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();

                    var cmd = new OdbcCommand { Connection = conn };
                    var ret = new FacileJson<CodivaDb>();

                    // COALESCE turns the NULL that MAX yields on an empty table into 0, so the
                    // first code ever proposed is 1.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(iva_codice),0) AS codice FROM admin.codiva");

                    var r = cmd.ExecuteReader();
                    // An aggregate without GROUP BY returns exactly one row, so this loop runs
                    // once and Data ends up with a single item.
                    while (r.Read())
                    {
                        var item = new CodivaDb();
                        item.iva_tip = (short)TipoIva.TIPO_IVA_IMPONIBILE;
                        item.iva_rep_cassa =  DbBool.VERO;
                        // Worked example: with codes 1 to 12 stored, the reader returns 12 and the
                        // template gets code 13. Nothing reserves that code, and Post computes its
                        // own code again when inserting.
                        item.iva_codice = 1 + r.GetInt32(r.GetOrdinal("codice"));
                        if (ret.Data == null) ret.Data = new List<CodivaDb>();
                        ret.Data.Add(item);
                        ret.RecordsTotal++;
                    }
                    // The reader is closed before the connection, and the using block still
                    // disposes the connection if anything above throws.
                    r.Close();
                    conn.Close();
                    return ret;
                }
            }
            catch (RsaException ex)
            {
                // Database-layer errors carry their own error code into the RsaResponse and always
                // surface as HTTP 500.
                var exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                // NativeError of the first ODBC error is the driver's own code. It stays 0 when
                // the exception lists no errors.
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;

                var exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (HttpResponseException e) 
            {
                // HttpResponseExceptions are logged and rethrown unchanged, so a 400 or 404 raised
                // inside the try keeps its status instead of being turned into a 500 by the
                // generic catch below.
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a 500 with error code 0.
                var exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
        }


        /// <summary>
        /// Lists records with code above 0 and returns one page of them. The optional filter,
        /// search and ordering are appended to the SQL text, and top and skip are handed to
        /// QueryAdapt to shape the paged query. With inlinecount, RecordsTotal reports all matching
        /// rows rather than the page size.
        /// </summary>
        [HttpGet]
        [Route("api/codiva/get")]
        public FacileJson<CodivaDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "",
            bool inlinecount = false)
        {
            try
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    var ret = new FacileJson<CodivaDb>();
                    conn.Open();

                    var command = new OdbcCommand { Connection = conn };

                    // The search text is uppercased and turned into a SQL literal by SqlQuote,
                    // then reused in both LIKE comparisons. When search is blank the empty result
                    // is never used, because the LIKE clause is added only for a non-blank search.
                    var search1 = string.IsNullOrWhiteSpace(search)
                        ? ""
                        : search.ToUpper().SqlQuote(true, true, true);

                    // A filter for which SqlDangerCheck reports true is rejected with an
                    // RsaException, which the catch below returns as a 500. Otherwise the filter
                    // is inserted verbatim in parentheses, so it must be a valid SQL boolean
                    // expression over codiva columns.
                    if (filter.SqlDangerCheck())
                        throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);

                    long count = 0;
                    // The count query repeats the same WHERE clause without ordering or paging, so
                    // it counts every matching row, not just the requested page.
                    if (inlinecount)
                    {
                        var query = "SELECT COUNT(*) FROM admin.codiva";
                        {
                            if (string.IsNullOrWhiteSpace(filter))
                            {
                                // The iva_codice > 0 condition keeps code 0 and negative codes out
                                // of both the count and the list.
                                query += " WHERE iva_codice > 0";
                            }
                            else
                            {
                                query += $" WHERE iva_codice > 0 AND ({filter})";
                            }
                            if (!string.IsNullOrWhiteSpace(search))
                            {
                                // The code is cast to VARCHAR and trimmed so that the same
                                // uppercased search literal can match either the description or
                                // the code written as text.
                                query += $" AND (iva_desc LIKE {search1} OR TRIM(CAST(iva_codice AS VARCHAR(15))) LIKE {search1})";
                            }
                        }

                        // This query must stay in step with the one built below. If only one of
                        // them changes, RecordsTotal and the returned rows describe different
                        // sets.
                        command.CommandText = DbUtils.QueryAdapt(query);
                        count = Convert.ToInt64(command.ExecuteScalar());
                    }

                    {
                        var query = "SELECT * FROM admin.codiva";
                        if (string.IsNullOrWhiteSpace(filter))
                        {
                            query += " WHERE iva_codice > 0";
                        }
                        else
                        {
                            query += $" WHERE iva_codice > 0 AND ({filter})";
                        }
                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            query += $" AND (iva_desc LIKE {search1} OR TRIM(CAST(iva_codice AS VARCHAR(15))) LIKE {search1})";
                        }
                        // A blank orderby, or one the pattern rejects, silently falls back to
                        // ordering by code, with no error returned to the caller.
                        if (string.IsNullOrWhiteSpace(orderby) || !OrderByPattern.IsMatch(orderby))
                        {
                            query += " ORDER BY iva_codice";
                        }
                        else
                        {
                            query += $" ORDER BY {orderby}";
                        }

                        // QueryAdapt receives top and skip here, so paging is applied to the final
                        // ordered query only.
                        command.CommandText = DbUtils.QueryAdapt(query, top, skip);
                    }

                    var r = command.ExecuteReader();
                    while (r.Read())
                    {
                        var item = new CodivaDb();
                        // SqlRead fills the new CodivaDb from the current row through its ref
                        // parameters.
                        DbUtils.SqlRead(ref r, ref item);
                        if (ret.Data == null) ret.Data = new List<CodivaDb>();
                        ret.Data.Add(item);
                        ret.RecordsTotal++;
                    }
                    r.Close();
                    conn.Close();

                    // Worked example: with top 10 and 35 matching rows, the loop counts 10, and
                    // inlinecount replaces that with 35. Without inlinecount, RecordsTotal stays
                    // at 10.
                    if (inlinecount) ret.RecordsTotal = count;
                    return ret;
                }
            }
            catch (RsaException ex)
            {
                var exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;

                var exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (HttpResponseException e) 
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
        }

        /// <summary>
        /// Looks up one record by code through CodivaDb.Search, passing a null command.
        /// </summary>
        [HttpGet]
        [Route("api/codiva/get/{codice}")]
        public FacileJson<CodivaDb> Get(int codice)
        {
            try
            {
                var ret = new FacileJson<CodivaDb>();
                var item = new CodivaDb();
                OdbcCommand dbcmd = null;

                // When no record is found the envelope is returned without any record and with
                // status 200, unlike Patch and Delete, which answer 404.
                if (CodivaDb.Search(ref dbcmd, codice, ref item))
                {
                    if (ret.Data == null) ret.Data = new List<CodivaDb>();
                    ret.Data.Add(item);
                    ret.RecordsTotal++;
                }

                return ret;
            }
            catch (RsaException ex)
            {
                var exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;

                var exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (HttpResponseException e) 
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
        }

        /// <summary>
        /// Returns rows for synchronisation. Limit, offset and the date can arrive either as path
        /// segments or as query values, and both limit and offset are passed to QueryAdapt for
        /// paging. Unlike GetList, no iva_codice &gt; 0 condition applies here.
        /// </summary>
        [HttpGet]
        [Route("api/codiva/getforsync")]
        [Route("api/codiva/getforsync/{limit}")]
        [Route("api/codiva/getforsync/{limit}/{offset}")]
        [Route("api/codiva/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<CodivaDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    var ret = new FacileJson<CodivaDb>();
                    conn.Open();
                    var command = new OdbcCommand { Connection = conn };
                    if (data != null)
                    {
                        // With a date, only rows with iva_last_update at or after it are returned,
                        // ordered by update time, so a client can page through changes since its
                        // last sync.
                        command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.codiva WHERE iva_last_update >= ? ORDER BY iva_last_update", limit, offset);
                        command.Parameters.Clear();
                        // ODBC binds ? placeholders by position, not by name, so this single
                        // parameter fills the only placeholder whatever name it is given.
                        command.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        // Without a date every row is returned, ordered by code, which gives a
                        // full resync a stable order across pages.
                        command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.codiva ORDER BY iva_codice", limit, offset);
                        command.Parameters.Clear();
                    }

                    var r = command.ExecuteReader();
                    while (r.Read())
                    {
                        var item = new CodivaDb();
                        DbUtils.SqlRead(ref r, ref item);
                        if (ret.Data == null) ret.Data = new List<CodivaDb>();
                        ret.Data.Add(item);
                        ret.RecordsTotal++;
                    }
                    r.Close();
                    conn.Close();
                    return ret;
                }
            }
            catch (RsaException ex)
            {
                var exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;

                var exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (HttpResponseException e) 
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
        }
        
        /// <summary>
        /// Bulk-writes records received from a sync and reports one TableSync result per input
        /// record. Each result carries that record's code.
        /// </summary>
        [HttpPost]
        [Route("api/codiva/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<CodivaDb> value)
        {
            // These checks sit outside the try, so their 400 responses skip the logging catch.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // RecordsTotal in the request must equal the number of records sent, which guards
            // against a truncated payload.
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    var ret = new FacileJson<TableSync>();
                    conn.Open();

                    var command = new OdbcCommand { Connection = conn };
                    // One command is reused for every record on the same open connection.
                    foreach (var item0 in value.Data)
                    {
                        // A foreach iteration variable cannot be passed by ref, so it is copied to
                        // a local before the SqlWrite call.
                        var item = item0;
                        var ritorno = new TableSync();
                        ritorno.codice = item.iva_codice;

                        try
                        {
                            // DUMMY only satisfies SqlWrite's ref parameter; its value is never
                            // read afterwards.
                            object DUMMY = null;
                            DbUtils.SqlWrite(ref command, CodivaDb.Write, DbMessage.DB_BULK_INS, ref item, ref DUMMY);
                        }
                        catch (RsaException ex)
                        {
                            ritorno.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                        }
                        catch (OdbcException ex)
                        {
                            int code = 0;
                            if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;
                            ritorno.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace, null, null, null);
                        }
                        catch (Exception ex)
                        {
                            ritorno.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                        }
                        finally
                        {
                            // The finally block adds a result for every input record, successful
                            // or not, in input order. For example, three records where the second
                            // fails yield three results, the second with ex set, and RecordsTotal
                            // equals 3.
                            if (ret.Data == null) ret.Data = new List<TableSync>();
                            ret.Data.Add(ritorno);
                            ret.RecordsTotal++;
                        }
                    }
                    conn.Close();
                    return ret;
                }
            }
            catch (RsaException ex)
            {
                var exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;

                var exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (HttpResponseException e) 
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
        }

        /// <summary>
        /// Web API selects this action for POST by its name, since it has no attribute. It inserts
        /// new records with codes assigned here, and any iva_codice sent by the client is
        /// overwritten.
        /// </summary>
        public FacileJson<CodivaDb> Post([FromBody] FacileJson<CodivaDb> value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    var ret = new FacileJson<CodivaDb>();
                    conn.Open();

                    var command = new OdbcCommand { Connection = conn };
                    // The highest code is read once; later codes are derived by counting up from
                    // it in memory.
                    command.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(iva_codice),0) FROM admin.codiva");
                    var codice = Convert.ToInt64(command.ExecuteScalar());
                    foreach (var item0 in value.Data)
                    {
                        object DUMMY = null;
                        var item = item0;
                        // Worked example: with max 7 and three records where the second has a
                        // blank description, the first gets 8 and is written. The second is given
                        // 9 and skipped. The third is given 9 again and written, because codice
                        // only advances after a successful write.
                        item.iva_codice = 1 + (int)codice;
                        // Descriptions are stored uppercased and trimmed, and a null description
                        // is treated as empty.
                        item.iva_desc = (item.iva_desc ?? "").ToUpper().Trim();
                        if (string.IsNullOrWhiteSpace(item.iva_desc))
                        {
                            // A blank description fails the whole request only when it is the sole
                            // record. The HttpResponseException is rethrown by its catch below and
                            // reaches the client as 400.
                            if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            continue;
                        }
                        // An exception from this write ends the loop, and the request answers 500
                        // without a result list.
                        DbUtils.SqlWrite(ref command, CodivaDb.Write, DbMessage.DB_INSERT, ref item, ref DUMMY);
                        codice = item.iva_codice;
                        if (ret.Data == null) ret.Data = new List<CodivaDb>();
                        ret.Data.Add(item);
                        ret.RecordsTotal++;
                    }
                    conn.Close();
                    return ret;
                }
            }
            catch (RsaException ex)
            {
                var exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;

                var exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (HttpResponseException e) 
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
        }

        /// <summary>
        /// Replaces one record as a whole. The route id must equal the record's code, exactly one
        /// record is accepted, and the description is normalised as in Post.
        /// </summary>
        public FacileJson<CodivaDb> Put(int id, [FromBody] FacileJson<CodivaDb> value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                var ret = new FacileJson<CodivaDb>();
                var item = value.Data[0];
                // This and the next check are thrown inside the try but pass through the
                // HttpResponseException catch, so they arrive as 400 rather than 500.
                if (item.iva_codice != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                item.iva_desc = (item.iva_desc ?? "").ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(item.iva_desc)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                object DUMMY = null;
                // This SqlWrite overload takes no command, and the returned envelope echoes the
                // record as written.
                DbUtils.SqlWrite(CodivaDb.Write, DbMessage.DB_UPDATE, ref item, ref DUMMY);

                if (ret.Data == null) ret.Data = new List<CodivaDb>();
                ret.Data.Add(item);
                ret.RecordsTotal++;

                return ret;
            }
            catch (RsaException ex)
            {
                var exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;

                var exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (HttpResponseException e) 
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
        }

        /// <summary>
        /// Partially updates one record. The stored record is loaded first, and the fields present
        /// in the generic payload are overlaid onto it, so fields the client omits keep their
        /// stored values.
        /// </summary>
        public FacileJson<CodivaDb> Patch(int id, [FromBody] GenericJson value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                var ret = new FacileJson<CodivaDb>();
                var item = new CodivaDb();
                OdbcCommand dbcmd = null;
                // A missing record answers 404 before any field is mapped.
                if (!CodivaDb.Search(ref dbcmd, id, ref item)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                DbUtils.MapField(ref item, value.Data[0]);
                // The code is checked after mapping, so a payload that changes iva_codice is
                // rejected with 400.
                if (item.iva_codice != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                // The description is normalised after the merge, so a stored description that is
                // untouched by the patch is also uppercased and trimmed.
                item.iva_desc = (item.iva_desc ?? "").ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(item.iva_desc)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                object DUMMY = null;
                DbUtils.SqlWrite(CodivaDb.Write, DbMessage.DB_UPDATE, ref item, ref DUMMY, false);

                if (ret.Data == null) ret.Data = new List<CodivaDb>();
                ret.Data.Add(item);
                ret.RecordsTotal++;

                return ret;
            }
            catch (RsaException ex)
            {
                var exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;

                var exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (HttpResponseException e) 
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
        }

        /// <summary>
        /// Deletes one record by code. A missing record answers 404, and success returns no body,
        /// which Web API sends as 204.
        /// </summary>
        public void Delete(int id)
        {
            try
            {
                var item = new CodivaDb();
                OdbcCommand dbcmd = null;
                if (!CodivaDb.Search(ref dbcmd, id, ref item)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                object DUMMY = null;
                DbUtils.SqlWrite(CodivaDb.Write, DbMessage.DB_DELETE, ref item, ref DUMMY);
            }
            catch (RsaException ex)
            {
                // A write refused with CancelErr is reported as 403 Forbidden instead of 500,
                // letting clients tell a refused delete from a failure.
                if (ex.ErrorCode == RsaException.CancelErr)
                {
                    var cancelerr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, cancelerr);
                }
                
                var exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;

                var exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
            catch (HttpResponseException e) 
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exception);
            }
        }
        #endregion
    }
}
