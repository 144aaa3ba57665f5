/*
 * Exposes the rows of the ODBC table admin.registri_rentri as a Web API resource, with endpoints
 * to list, page, fetch, sync, insert, replace, patch and delete them. Read endpoints build SQL
 * text from the query-string inputs, page it through DbUtils.QueryAdapt and map each reader row
 * into a RegistriDb with DbUtils.SqlRead. Write endpoints first check the FacileJson envelope
 * (Data present, Data.Count equal to RecordsTotal) and then hand each row to DbUtils.SqlWrite with
 * RegistriDb.Write and a DbMessage verb. Every action except GetJoinedList ends in the same catch
 * ladder, which turns RsaException, OdbcException and any other exception into an RsaResponse sent
 * as 500, while letting an HttpResponseException keep its own status.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using Serilog;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri.Anagrafiche;

namespace FacileWebApiService.Controller.Rentri.Anagrafiche
{
    /// <summary>
    /// Allows cross-origin calls from any origin, with any header and any HTTP method, for every
    /// action of this controller.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class RegistriController : RsaApiController
    {
        /// <summary>
        /// Returns an envelope holding one default-constructed RegistriDb with RecordsTotal 1, so
        /// the response carries whatever defaults the RegistriDb constructor sets; no database
        /// access happens here.
        /// </summary>
        [HttpGet]
        [Route("api/anagrafiche/registri/blank")]
        public FacileJson<RegistriDb> Blank()
        {
            try
            {
                FacileJson<RegistriDb> result = new FacileJson<RegistriDb>();
                RegistriDb row = new RegistriDb();
                // The null guard covers a FacileJson whose constructor leaves Data null; every
                // action in this controller repeats it before the first Add.
                if (result.Data == null) result.Data = new List<RegistriDb>();
                result.Data.Add(row);
                result.RecordsTotal++;
                return result;
            }
            catch (RsaException exr)
            {
                // RsaException carries its own error code and stack trace through GetError and
                // GetStackTrace, and both go into the 500 payload.
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException exo)
            {
                int err = 0;
                // Takes the driver's native code from the first ODBC error; if the Errors
                // collection is empty the code stays 0.
                if (exo.Errors.Count > 0) err = exo.Errors[0].NativeError;
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                // This catch comes before the generic Exception catch, so an HttpResponseException
                // raised inside the try (for example a 400 or 404) is logged and rethrown with its
                // own status instead of being rewrapped as 500.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is reported with code 0 as a generic error.
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Lists rows with optional paging (top, skip), free-text search, a raw SQL filter, a
        /// validated ORDER BY and an optional total count; joined switches the base query to
        /// RegistriDb.GetJoinQuery and changes which fields SqlRead excludes.
        /// </summary>
        [HttpGet]
        [Route("api/anagrafiche/registri/get")]
        public FacileJson<RegistriDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
        {
            try
            {
                // filter is appended to the SQL text verbatim further down, so it is screened here
                // first; if SqlDangerCheck reports reserved words, the RsaException thrown is
                // caught below and answered as 500, not 400.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<RegistriDb> result = new FacileJson<RegistriDb>();
                    conn.Open();
                    OdbcCommand command = new OdbcCommand();
                    command.Connection = conn;

                    // The search text is uppercased to match the UPPER() applied to both columns,
                    // which makes the LIKE comparison case-insensitive; a blank search yields an
                    // empty string and the search clause is never appended, so that value is never
                    // used.
                    string search_where = string.IsNullOrWhiteSpace(search)
                        ? ""
                        : search.ToUpper().SqlQuote(true, true, true);

                    long count = 0;
                    // The count runs only when inlinecount is set and must use exactly the same
                    // WHERE conditions as the list query below, or RecordsTotal and the returned
                    // rows would disagree.
                    if (inlinecount)
                    {
                        string countquery = "SELECT COUNT(*) FROM admin.registri_rentri";
                        if (string.IsNullOrWhiteSpace(filter))
                        {
                            // Rows with an empty identifier are excluded both here and in the list
                            // query.
                            countquery += " WHERE rre_identificativo <> ''";
                        }
                        else
                        {
                            // The filter is wrapped in parentheses so an OR inside it stays under
                            // the AND; filter "a=1 OR b=2" gives WHERE rre_identificativo <> ''
                            // AND (a=1 OR b=2), not a condition that lets empty identifiers back
                            // in.
                            countquery += $" WHERE rre_identificativo <> '' AND ({filter})";
                        }
                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            // A row matches when either the description or the identifier matches
                            // the quoted search literal; the same literal is used for both.
                            countquery += $@" AND (UPPER(rre_descrizione) LIKE {search_where} OR UPPER(rre_identificativo) LIKE {search_where})";
                        }
                        // The count query gets top and skip of 0, the same values GetList receives
                        // when the caller does not page.
                        command.CommandText = DbUtils.QueryAdapt(countquery, 0, 0);
                        // ExecuteScalar returns an object whose numeric type depends on the
                        // driver, hence the conversion to long.
                        count = Convert.ToInt64(command.ExecuteScalar());
                    }

                    string query;
                    // The join query replaces the plain SELECT; filter, search and order clauses
                    // are appended to it in exactly the same way, so its text must accept a
                    // following WHERE.
                    if (joined) query = RegistriDb.GetJoinQuery();
                    else query = "SELECT * FROM admin.registri_rentri";
                    if (string.IsNullOrWhiteSpace(filter))
                    {
                        query += " WHERE rre_identificativo <> ''";
                    }
                    else
                    {
                        query += $" WHERE rre_identificativo <> '' AND ({filter})";
                    }
                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        query += $@" AND (UPPER(rre_descrizione) LIKE {search_where} OR UPPER(rre_identificativo) LIKE {search_where})";
                    }
                    if (string.IsNullOrWhiteSpace(orderby))
                    {
                        // Without orderby the list is sorted by identifier, which keeps paging
                        // with top and skip repeatable between calls.
                        query += " ORDER BY rre_identificativo";
                    }
                    else
                    {
                        // orderby is inserted into the SQL, so it must be one or more
                        // comma-separated column names (starting with a letter or underscore, then
                        // letters, digits, underscores or dots), each optionally followed by
                        // ASC/DESC in all upper or all lower case; "rre_descrizione desc,
                        // rre_identificativo" passes, while "rre_descrizione Desc" or
                        // "rre_descrizione)" fails with 400, which the HttpResponseException catch
                        // rethrows unchanged.
                        if (!Regex.IsMatch(orderby, @"^\s*[A-Za-z_][\w.]*(\s+(ASC|DESC|asc|desc))?(\s*,\s*[A-Za-z_][\w.]*(\s+(ASC|DESC|asc|desc))?)*\s*$"))
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                        query += $" ORDER BY {orderby}";
                    }

                    // Paging is applied by QueryAdapt to the full statement, after ORDER BY has
                    // been added.
                    command.CommandText = DbUtils.QueryAdapt(query, top, skip);
                    OdbcDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        RegistriDb row = new RegistriDb();
                        // With the plain query SqlRead is given RegistriDb.GetJoinExcludeFields()
                        // to exclude; with the join query it gets null, so no fields are excluded.
                        DbUtils.SqlRead(ref reader, ref row, joined ? null : RegistriDb.GetJoinExcludeFields(), false);
                        if (result.Data == null) result.Data = new List<RegistriDb>();
                        result.Data.Add(row);
                        // RecordsTotal counts the rows actually read into Data until it may be
                        // replaced below.
                        result.RecordsTotal++;
                    }
                    // On an exception these explicit closes are skipped; the using block still
                    // disposes the connection.
                    reader.Close();
                    conn.Close();
                    if (inlinecount)
                    {
                        // With inlinecount, RecordsTotal becomes the unpaged count, so it can
                        // exceed Data.Count: top=10 with 57 matching rows returns 10 rows and
                        // RecordsTotal 57.
                        result.RecordsTotal = count;
                    }
                    return result;
                }
            }
            catch (RsaException exr)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException exo)
            {
                int err = 0;
                if (exo.Errors.Count > 0) err = exo.Errors[0].NativeError;
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Same as GetList but joined defaults to true; it has no catch ladder of its own because
        /// GetList already turns every failure into an HTTP response, and a caller can still pass
        /// joined=false explicitly.
        /// </summary>
        [HttpGet]
        [Route("api/anagrafiche/registri/getjoined")]
        public FacileJson<RegistriDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = true)
        {
            return GetList(top, skip, orderby, search, filter, inlinecount, joined);
        }


        /// <summary>
        /// Fetches one row by identifier; the second route lets joined be given in the path.
        /// </summary>
        [HttpGet]
        [Route("api/anagrafiche/registri/get/{codice}")]
        [Route("api/anagrafiche/registri/get/{codice}/{joined}")]
        public FacileJson<RegistriDb> Get(string codice, bool joined = false)
        {
            try
            {
                FacileJson<RegistriDb> result = new FacileJson<RegistriDb>();
                RegistriDb row = new RegistriDb();
                // No connection is opened in this action; search_cmd starts null and is passed by
                // reference to RegistriDb.Search.
                OdbcCommand search_cmd = null;
                bool found = RegistriDb.Search(ref search_cmd, codice, ref row, joined);
                // A missing row is not an error here: the response is the empty envelope with
                // RecordsTotal 0, unlike Patch and Delete, which answer 404.
                if (found)
                {
                    if (result.Data == null) result.Data = new List<RegistriDb>();
                    result.Data.Add(row);
                    result.RecordsTotal++;
                }
                return result;
            }
            catch (RsaException exr)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException exo)
            {
                int err = 0;
                if (exo.Errors.Count > 0) err = exo.Errors[0].NativeError;
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Returns rows for synchronisation, optionally only those updated on or after data; limit
        /// and offset page the result through QueryAdapt, and the four routes let them be supplied
        /// as path segments in order.
        /// </summary>
        [HttpGet]
        [Route("api/anagrafiche/registri/getforsync")]
        [Route("api/anagrafiche/registri/getforsync/{limit}")]
        [Route("api/anagrafiche/registri/getforsync/{limit}/{offset}")]
        [Route("api/anagrafiche/registri/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<RegistriDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<RegistriDb> result = new FacileJson<RegistriDb>();
                    conn.Open();
                    OdbcCommand command = new OdbcCommand();
                    command.Connection = conn;

                    // With a date, rows are filtered and ordered by rre_last_update; without one
                    // the whole table comes back ordered by identifier, and unlike GetList there
                    // is no filter on empty identifiers in either case.
                    if (data.HasValue)
                    {
                        command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.registri_rentri WHERE rre_last_update >= ? ORDER BY rre_last_update", limit, offset);
                        command.Parameters.Clear();
                        // ODBC binds ? placeholders by position, so the parameter name does not
                        // have to match anything in the SQL text.
                        command.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.registri_rentri ORDER BY rre_identificativo", limit, offset);
                        command.Parameters.Clear();
                    }
                    OdbcDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        RegistriDb row = new RegistriDb();
                        // Both sync queries are plain SELECT *, so the join-only exclusion list is
                        // always passed.
                        DbUtils.SqlRead(ref reader, ref row, RegistriDb.GetJoinExcludeFields(), false);
                        if (result.Data == null) result.Data = new List<RegistriDb>();
                        result.Data.Add(row);
                        result.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                    return result;
                }
            }
            catch (RsaException exr)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException exo)
            {
                int err = 0;
                if (exo.Errors.Count > 0) err = exo.Errors[0].NativeError;
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Bulk-inserts incoming rows and returns one TableSync result per input row, in input
        /// order, instead of failing the whole request on the first bad row.
        /// </summary>
        [HttpPost]
        [Route("api/anagrafiche/registri/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<RegistriDb> value)
        {
            // These checks run outside the try, so their 400 responses reach the client without
            // going through the logging catch.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // RecordsTotal must equal the number of rows sent; Data with 3 rows and RecordsTotal 2
            // is rejected with 400.
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand command = new OdbcCommand();
                    command.Connection = conn;
                    FacileJson<TableSync> result = new FacileJson<TableSync>();
                    foreach (RegistriDb row in value.Data)
                    {
                        // A foreach iteration variable is read-only and cannot be passed by ref,
                        // so it is copied into a local before the SqlWrite call.
                        var theRow = row;
                        TableSync res = new TableSync();
                        // Each result is keyed by the incoming identifier as received; unlike
                        // Post, no trimming or empty-field check happens before the insert.
                        res.codalpha = theRow.rre_identificativo;
                        try
                        {
                            object other = null;
                            // All rows share the one command and connection opened above, and each
                            // is written with DB_BULK_INS.
                            DbUtils.SqlWrite(ref command, RegistriDb.Write, DbMessage.DB_BULK_INS, ref theRow, ref other);
                        }
                        catch (RsaException exr)
                        {
                            // A failing row keeps its error in res.ex and the loop moves on to the
                            // next row; ex is set only when the write throws.
                            res.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                        }
                        catch (OdbcException exo)
                        {
                            int err = 0;
                            if (exo.Errors.Count > 0) err = exo.Errors[0].NativeError;
                            res.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exo.Message, exo.StackTrace);
                        }
                        catch (Exception e)
                        {
                            res.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                        }
                        finally
                        {
                            // Runs on success and failure alike, so the result always has exactly
                            // one entry per input row and RecordsTotal equals that count.
                            if (result.Data == null) result.Data = new List<TableSync>();
                            result.Data.Add(res);
                            result.RecordsTotal++;
                        }
                    }
                    conn.Close();
                    return result;
                }
            }
            catch (RsaException exr)
            {
                // This outer ladder is reached only by failures outside the per-row try, such as
                // opening the connection.
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException exo)
            {
                int err = 0;
                if (exo.Errors.Count > 0) err = exo.Errors[0].NativeError;
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Inserts each row with DB_INSERT after trimming its identifier and description; a request
        /// with a single invalid row is rejected, while in a multi-row request invalid rows are
        /// skipped.
        /// </summary>
        [HttpPost]
        [Route("api/anagrafiche/registri/post")]
        public FacileJson<RegistriDb> Post([FromBody] FacileJson<RegistriDb> value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // As in PostFromSync, these 400 checks sit outside the try.
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand command = new OdbcCommand();
                    command.Connection = conn;
                    FacileJson<RegistriDb> result = new FacileJson<RegistriDb>();
                    foreach (RegistriDb row in value.Data)
                    {
                        object other = null;
                        var theRow = row;

                        // A null identifier or description becomes an empty string and surrounding
                        // spaces are removed before validation and write, so "  " is treated as
                        // empty.
                        theRow.rre_identificativo = (theRow.rre_identificativo ?? string.Empty).Trim();
                        theRow.rre_descrizione = (theRow.rre_descrizione ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(theRow.rre_identificativo))
                        {
                            // With one row an empty identifier answers 400; with several rows the
                            // row is skipped and left out of the response, so Data can end up
                            // shorter than the input.
                            if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(theRow.rre_descrizione))
                        {
                            if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            continue;
                        }

                        // No transaction is opened in this method: if a write throws, the loop
                        // stops, rows written earlier are not undone here, and the request answers
                        // 500.
                        DbUtils.SqlWrite(ref command, RegistriDb.Write, DbMessage.DB_INSERT, ref theRow, ref other, true);
                        if (result.Data == null) result.Data = new List<RegistriDb>();
                        result.Data.Add(row);
                        result.RecordsTotal++;
                    }
                    conn.Close();
                    return result;
                }
            }
            catch (RsaException exr)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException exo)
            {
                int err = 0;
                if (exo.Errors.Count > 0) err = exo.Errors[0].NativeError;
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Replaces one row; the body must hold exactly one record whose identifier equals the
        /// route id.
        /// </summary>
        [HttpPut]
        [Route("api/anagrafiche/registri/put/{id}")]
        public FacileJson<RegistriDb> Put(string id, [FromBody] FacileJson<RegistriDb> value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // After the count check above, this restricts the body to a single record; two records
            // give 400 even if RecordsTotal is 2.
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
                FacileJson<RegistriDb> result = new FacileJson<RegistriDb>();
                var theRow = value.Data[0];
                // The id check uses the untrimmed body value, so route id "ABC" with body
                // identifier "ABC " is rejected with 400 even though trimming would make them
                // equal.
                if (theRow.rre_identificativo != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                theRow.rre_identificativo = (theRow.rre_identificativo ?? string.Empty).Trim();
                theRow.rre_descrizione = (theRow.rre_descrizione ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(theRow.rre_identificativo)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                if (string.IsNullOrWhiteSpace(theRow.rre_descrizione)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                object other = null;
                // This overload of SqlWrite takes no command, and this method opens no connection
                // of its own.
                DbUtils.SqlWrite(RegistriDb.Write, DbMessage.DB_UPDATE, ref theRow, ref other, true);
                if (result.Data == null) result.Data = new List<RegistriDb>();
                // The response echoes the trimmed row as written, not a fresh read from the
                // database.
                result.Data.Add(theRow);
                result.RecordsTotal++;
                return result;
            }
            catch (RsaException exr)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException exo)
            {
                int err = 0;
                if (exo.Errors.Count > 0) err = exo.Errors[0].NativeError;
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Partially updates a row: the stored row is loaded, the fields given in the untyped
        /// GenericJson record are laid over it with DbUtils.MapField, and the merged row is
        /// validated and written back with DB_UPDATE.
        /// </summary>
        [HttpPatch]
        [Route("api/anagrafiche/registri/patch/{id}")]
        public FacileJson<RegistriDb> Patch(string id, [FromBody] GenericJson value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand command = new OdbcCommand();
                    command.Connection = conn;
                    FacileJson<RegistriDb> result = new FacileJson<RegistriDb>();
                    RegistriDb row = new RegistriDb();
                    // A missing row answers 404; that HttpResponseException is caught below and
                    // rethrown, so the 404 reaches the client.
                    if (!RegistriDb.Search(ref command, id, ref row, false)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    DbUtils.MapField(ref row, value.Data[0]);
                    // The id check runs after the merge, so a body that sets the identifier to a
                    // value other than the route id is rejected with 400.
                    if (row.rre_identificativo != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                    // Trimming and empty checks apply to the merged row, so they also cover values
                    // that came from the database rather than the body.
                    row.rre_identificativo = (row.rre_identificativo ?? string.Empty).Trim();
                    row.rre_descrizione = (row.rre_descrizione ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(row.rre_identificativo)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                    if (string.IsNullOrWhiteSpace(row.rre_descrizione)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                    object other = null;
                    // Search and update share one command and connection.
                    DbUtils.SqlWrite(ref command, RegistriDb.Write, DbMessage.DB_UPDATE, ref row, ref other, true);
                    if (result.Data == null) result.Data = new List<RegistriDb>();
                    result.Data.Add(row);
                    result.RecordsTotal++;
                    conn.Close();
                    return result;
                }
            }
            catch (RsaException exr)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException exo)
            {
                int err = 0;
                if (exo.Errors.Count > 0) err = exo.Errors[0].NativeError;
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Deletes the row with the given identifier: it is loaded first (404 if absent) and then
        /// passed to SqlWrite with DB_DELETE; a void Web API action answers 204 on success.
        /// </summary>
        [HttpDelete]
        [Route("api/anagrafiche/registri/delete/{id}")]
        public void Delete(string id)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand command = new OdbcCommand();
                    command.Connection = conn;
                    RegistriDb row = new RegistriDb();
                    if (!RegistriDb.Search(ref command, id, ref row, false)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    object other = null;
                    // No explicit Close here; the using block disposes the connection.
                    DbUtils.SqlWrite(ref command, RegistriDb.Write, DbMessage.DB_DELETE, ref row, ref other);
                }
            }
            catch (RsaException exr)
            {
                // An RsaException carrying CancelErr is answered as 403 Forbidden with the same
                // RsaResponse payload; any other RsaException still maps to 500.
                if (exr.ErrorCode == RsaException.CancelErr)    // cancellazione proibita
                {
                    var r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, r);
                }
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException exo)
            {
                int err = 0;
                if (exo.Errors.Count > 0) err = exo.Errors[0].NativeError;
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }
    }
}
