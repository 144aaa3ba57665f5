/*
 * Serves REST endpoints that read and write rows of the admin.pagament table over ODBC. Each
 * action works in one of two ways: it opens its own connection and builds SQL text that is passed
 * through DbUtils.QueryAdapt, or it delegates to PagamentiDb.Search and DbUtils.SqlWrite. Results
 * go back in a FacileJson envelope whose Data list stays null until the first row is added, with
 * RecordsTotal counting the added rows. New codes come from MAX(pag_codice)+1. Failures become
 * HttpResponseException: validation errors give 400 and missing rows 404, while RsaException,
 * OdbcException and other exceptions give 500 (Delete can also give 403).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;

using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Newtonsoft.Json;
using Serilog;


namespace FacileWebApiService.Controller
{
    /// <summary>
    /// The three "*" arguments allow cross-origin calls from any origin, with any header and any
    /// HTTP method.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class PagamentiController : RsaApiController
    {
        /// <summary>
        /// Returns an unsaved template row carrying the next free code and default field values, so
        /// a client can start a new record; nothing is inserted. MAX with COALESCE always yields
        /// exactly one row, so Data holds one item and RecordsTotal is 1. For example, a largest
        /// code of 12 gives pag_codice 13, and an empty table gives 0 + 1 = 1.
        /// </summary>
        [HttpGet]
        public FacileJson<PagamentiDb> Blank()
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = conn };
                    FacileJson<PagamentiDb> fault = new FacileJson<PagamentiDb>();
                    // max codice
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(pag_codice),0) as codice FROM admin.pagament");
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        PagamentiDb item = new PagamentiDb();
                        item.pag_tratta_0 = 1;
                        item.pag_rate = 1;
                        item.pag_mese1 = "NESSUNO";
                        item.pag_mese2 = "NESSUNO";
                        item.pag_mese3 = "NESSUNO";
                        // GetOrdinal depends on the "codice" alias in the query above; renaming
                        // the alias breaks this lookup.
                        item.pag_codice = reader.GetInt32(reader.GetOrdinal("codice")) + 1;
                        if (fault.Data == null)
                            fault.Data = new List<PagamentiDb>();
                        fault.Data.Add(item);
                        fault.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                    return fault;
                }
            }
            catch (RsaException rExc)
            {
                var err = new ErrorJson<int> { Description = rExc.Message };
                err.Errors = new List<int>();
                err.Errors.Add(rExc.GetError());
                // This action sends only the message text as the error body, unlike the other
                // actions, which send a structured RsaResponse.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rExc.Message);
            }
            catch (OdbcException sqlExc)
            {
                var err = new ErrorJson<int> { Description = sqlExc.Message + " " + sqlExc.StackTrace };
                err.Errors = new List<int>();
                for (int c = 0; c < sqlExc.Errors.Count; c++)
                {
                    err.Errors.Add(sqlExc.Errors[c].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, sqlExc.Message);
            }
            catch (HttpResponseException ex)
            {
                // Listed before the general Exception catch so that HTTP errors raised inside the
                // try are logged and rethrown with their original status rather than being wrapped
                // again as 500; the bare throw keeps the stack trace.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception exc)
            {
                var err = new ErrorJson<int> { Description = exc.Message + " " + exc.StackTrace };
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, exc.Message);
            }
        }



        /// <summary>
        /// Returns one page of rows with code above 0, optionally narrowed by a raw SQL filter and
        /// a text search, ordered by a checked column list and paged by top and skip. When
        /// inlinecount is true, a separate COUNT query runs first with the same WHERE clause, and
        /// its result replaces the page-sized RecordsTotal.
        /// </summary>
        [HttpGet]
        [Route("api/pagamenti/get")]
        public FacileJson<PagamentiDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<PagamentiDb> data = new FacileJson<PagamentiDb>();

                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = conn };

                    // The search text is uppercased and quoted but used as the LIKE pattern as
                    // given; no % is added here, so a caller wanting a partial match sends e.g.
                    // "%BONIF%".
                    string ssearch = String.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();
                    // The filter is pasted verbatim inside parentheses in both queries; when
                    // SqlDangerCheck flags it, no query runs and the RsaException is returned
                    // below as a 500.
                    if (filter.SqlDangerCheck())
                    {
                        throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                    }
                    string sqry;
                    long count = 0;
                    // The COUNT query repeats the data query's WHERE clause without ORDER BY or
                    // paging, so it reports every matching row; any change to one WHERE builder
                    // must be mirrored in the other.
                    if (inlinecount == true)
                    {
                        sqry = "SELECT COUNT(*) FROM admin.pagament";
                        if (String.IsNullOrWhiteSpace(filter))
                        {
                            // Rows whose code is 0 or negative are never listed by this action,
                            // although GetForSync returns them.
                            sqry += " WHERE pag_codice > 0";
                        }
                        else
                        {
                            sqry += " WHERE pag_codice > 0 AND (" + filter + ")";
                        }
                        if (!String.IsNullOrWhiteSpace(search))
                        {
                            // The search matches either the description or the code rendered as
                            // trimmed text, so the pattern "12" finds code 12 and "1%" finds codes
                            // 1, 10–19, 100 and so on.
                            sqry += " AND (pag_desc LIKE " + ssearch +
                                    " OR TRIM(CAST(pag_codice AS VARCHAR(15))) LIKE " + ssearch +
                                    ")";
                        }
                        cmd.CommandText = DbUtils.QueryAdapt(sqry);
                        count = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    sqry = "SELECT * FROM admin.pagament";
                    if (String.IsNullOrWhiteSpace(filter))
                    {
                        sqry += " WHERE pag_codice > 0";
                    }
                    else
                    {
                        sqry += " WHERE pag_codice > 0 AND (" + filter + ")";
                    }
                    if (!String.IsNullOrWhiteSpace(search))
                    {
                        sqry += " AND (pag_desc LIKE " + ssearch +
                                " OR TRIM(CAST(pag_codice AS VARCHAR(15))) LIKE " + ssearch +
                                ")";
                    }
                    // orderby is used only when it contains just letters, digits, underscores,
                    // dots, whitespace and commas; "pag_desc DESC" passes, while "pag_desc;x" or
                    // an empty value silently falls back to ordering by code.
                    if (String.IsNullOrWhiteSpace(orderby) || !Regex.IsMatch(orderby, @"^[A-Za-z0-9_\.\s,]+$"))
                    {
                        sqry += " ORDER BY pag_codice";
                    }
                    else
                    {
                        sqry += " ORDER BY " + orderby;
                    }

                    // top and skip (both 0 by default) are handed to QueryAdapt together with the
                    // finished SQL to page the result.
                    cmd.CommandText = DbUtils.QueryAdapt(sqry, top, skip);
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        PagamentiDb item = new PagamentiDb();
                        // SqlRead fills the item from the current reader row.
                        DbUtils.SqlRead(ref reader, ref item);
                        if (data.Data == null)
                            data.Data = new List<PagamentiDb>();
                        data.Data.Add(item);
                        data.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                    if (inlinecount == true)
                    {
                        // Replaces the page count with the total matches, e.g. a page of 10 rows
                        // out of 57 matches reports 57.
                        data.RecordsTotal = count;
                    }
                    return data;
                }
            }
            catch (RsaException rExc)
            {
                // RsaResponse carries the exception type, the error code, the message and the
                // stack trace to the client in the 500 body.
                var r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rExc.GetError(), rExc.Message, rExc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException sqlExc)
            {
                // Only the native code of the first ODBC error is reported; it stays 0 when the
                // exception carries no error records.
                int code = 0;
                if (sqlExc.Errors.Count > 0)
                {
                    code = sqlExc.Errors[0].NativeError;
                }
                var r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, sqlExc.Message, sqlExc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception exc)
            {
                var r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
        }



        /// <summary>
        /// Reads one row by code through PagamentiDb.Search, which receives a null command by
        /// reference. When no row is found, the envelope is returned with Data null and
        /// RecordsTotal 0 rather than a 404, unlike Patch and Delete.
        /// </summary>
        [HttpGet]
        [Route("api/pagamenti/get/{codice}")]
        public FacileJson<PagamentiDb> Get(int codice)
        {
            try
            {
                FacileJson<PagamentiDb> data = new FacileJson<PagamentiDb>();
                // Read
                PagamentiDb item = new PagamentiDb();
                OdbcCommand cmd = null;
                // Search fills item through the ref argument and returns true only when it found
                // the row.
                if (PagamentiDb.Search(ref cmd, codice, ref item) == true)
                {
                    if (data.Data == null)
                        data.Data = new List<PagamentiDb>();
                    data.Data.Add(item);
                    data.RecordsTotal++;
                }
                return data;
            }
            catch (RsaException rExc)
            {
                var r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rExc.GetError(), rExc.Message, rExc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException sqlExc)
            {
                int code = 0;
                if (sqlExc.Errors.Count > 0)
                {
                    code = sqlExc.Errors[0].NativeError;
                }
                var r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, sqlExc.Message, sqlExc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception exc)
            {
                var r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
        }



        /// <summary>
        /// Supplies rows for synchronisation; the stacked routes let limit, offset and data be
        /// dropped from the right. When a date is given, only rows updated at or after it are
        /// returned, ordered by update time. Without a date, every row, code 0 included, is
        /// returned in code order. limit and offset go to QueryAdapt for paging.
        /// </summary>
        [HttpGet]
        [Route("api/pagamenti/getforsync")]
        [Route("api/pagamenti/getforsync/{limit}")]
        [Route("api/pagamenti/getforsync/{limit}/{offset}")]
        [Route("api/pagamenti/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<PagamentiDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            // Declared outside the try so it can be returned after the using block; every error
            // path throws instead of reaching the return.
            FacileJson<PagamentiDb> fault = new FacileJson<PagamentiDb>();
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = conn };

                    if (data.HasValue == true)
                    {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.pagament WHERE pag_last_update >= ? ORDER BY pag_last_update", limit, offset);
                        cmd.Parameters.Clear();
                        // ODBC binds the ? placeholder by position, so the parameter name is not
                        // matched against the SQL; what matters is that this is the only parameter
                        // added.
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.pagament ORDER BY pag_codice", limit, offset);
                        cmd.Parameters.Clear();
                    }

                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        PagamentiDb item = new PagamentiDb();
                        DbUtils.SqlRead(ref reader, ref item);
                        if (fault.Data == null)
                            fault.Data = new List<PagamentiDb>();
                        fault.Data.Add(item);
                        fault.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                }
            }
            catch (RsaException rExc)
            {
                var r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rExc.GetError(), rExc.Message, rExc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException sqlExc)
            {
                int code = 0;
                if (sqlExc.Errors.Count > 0)
                {
                    code = sqlExc.Errors[0].NativeError;
                }
                var r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, sqlExc.Message, sqlExc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception exc)
            {
                var r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            return fault;
        }



        /// <summary>
        /// Bulk-writes the posted rows with DB_BULK_INS. Each row is written separately, and a
        /// failure on one row is recorded in its reply rather than aborting the batch. The result
        /// holds one TableSync per input row, in input order, carrying the row's code and an ex
        /// that stays null on success. Only connection-level failures outside the loop become a
        /// 500.
        /// </summary>
        [HttpPost]
        [Route("api/pagamenti/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<PagamentiDb> value)
        {
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            // RecordsTotal must equal the number of rows sent; e.g. 3 rows with RecordsTotal 2
            // gives 400. These checks run before the try, so the logging catch below does not see
            // them.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    // A single command on the open connection is passed by reference to SqlWrite
                    // for every row.
                    OdbcCommand cmd = new OdbcCommand() { Connection = conn };

                    FacileJson<TableSync> fault = new FacileJson<TableSync>();
                    foreach (var item in value.Data)
                    {
                        PagamentiDb uItem = item;
                        TableSync reply = new TableSync();
                        // The code is copied from the incoming row, so replies can be matched to
                        // inputs even when the write fails.
                        reply.codice = uItem.pag_codice;
                        try
                        {
                            // Write
                            object rData = null;
                            DbUtils.SqlWrite<PagamentiDb, object>(ref cmd, PagamentiDb.Write, DbMessage.DB_BULK_INS, ref uItem, ref rData);
                        }
                        catch (RsaException rExc)
                        {
                            reply.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rExc.GetError(), rExc.Message, rExc.GetStackTrace());
                        }
                        catch (OdbcException sqlExc)
                        {
                            int code = 0;
                            if (sqlExc.Errors.Count > 0)
                            {
                                code = sqlExc.Errors[0].NativeError;
                            }
                            reply.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, sqlExc.Message, sqlExc.StackTrace);
                        }
                        catch (Exception exc)
                        {
                            reply.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                        }
                        finally
                        {
                            // Runs whether the write succeeded or failed, so every input row gets
                            // exactly one reply.
                            if (fault.Data == null)
                                fault.Data = new List<TableSync>();
                            fault.Data.Add(reply);
                            fault.RecordsTotal++;
                        }
                    }
                    conn.Close();
                    return fault;
                }
            }
            catch (RsaException rExc)
            {
                var r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rExc.GetError(), rExc.Message, rExc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException sqlExc)
            {
                int code = 0;
                if (sqlExc.Errors.Count > 0)
                {
                    code = sqlExc.Errors[0].NativeError;
                }
                var r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, sqlExc.Message, sqlExc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception exc)
            {
                var r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
        }



        // POST api/<controller>
        public FacileJson<PagamentiDb> Post([FromBody] FacileJson<PagamentiDb> value)
        {
            // Inserts the posted rows with codes assigned here, so any incoming pag_codice is
            // overwritten. Numbering starts at MAX(pag_codice)+1 and advances after each insert:
            // with a largest code of 7, three rows get codes 8, 9 and 10. The body must be
            // non-null, its Data non-null and its count equal to RecordsTotal; otherwise the
            // request gets a 400.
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
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = conn };

                    FacileJson<PagamentiDb> fault = new FacileJson<PagamentiDb>();

                    long maxCodice;
                    // max codice 
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(pag_codice),0) FROM admin.pagament");
                    maxCodice = Convert.ToInt64(cmd.ExecuteScalar());

                    foreach (var item in value.Data)
                    {
                        object rData = null;
                        // Write
                        PagamentiDb nItem = item;
                        // The code is taken from a long and cast to int.
                        nItem.pag_codice = (int)(1 + maxCodice);
                        // The description is normalised to uppercase with spaces trimmed, and null
                        // becomes "".
                        nItem.pag_desc = (nItem.pag_desc ?? "").ToUpper().Trim();
                        if (String.IsNullOrWhiteSpace(nItem.pag_desc))
                        {
                            // A blank description rejects the request with 400 only when it is the
                            // sole row; in a batch the row is skipped without consuming a code, so
                            // for rows [A, blank, B] after largest code 7, A gets 8 and B gets 9.
                            // If a write throws, the loop stops and the request fails, with
                            // earlier rows already written.
                            if (value.Data.Count ==1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            continue;
                        }

                        DbUtils.SqlWrite<PagamentiDb, object>(ref cmd, PagamentiDb.Write, DbMessage.DB_INSERT, ref nItem, ref rData);
                        // The next row's code is derived from the code of the row just written,
                        // not from a new MAX query.
                        maxCodice = nItem.pag_codice;

                        // save fault
                        if (fault.Data == null)
                            fault.Data = new List<PagamentiDb>();
                        fault.Data.Add(nItem);
                        fault.RecordsTotal++;
                    }
                    conn.Close();
                    return fault;
                }
            }
            catch (RsaException rExc)
            {
                var r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rExc.GetError(), rExc.Message, rExc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException sqlExc)
            {
                int code = 0;
                if (sqlExc.Errors.Count > 0)
                {
                    code = sqlExc.Errors[0].NativeError;
                }
                var r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, sqlExc.Message, sqlExc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception exc)
            {
                var r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
        }



        /// <summary>
        /// Replaces one stored row with the posted record through an SqlWrite overload that takes
        /// no command. Exactly one record must be sent, its pag_codice must equal the URL id, and
        /// its description must be non-blank after it is uppercased and trimmed. The saved record
        /// is echoed back.
        /// </summary>
        public FacileJson<PagamentiDb> Put(int id, [FromBody] FacileJson<PagamentiDb> value)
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
            // Put accepts exactly one record, even when RecordsTotal agrees with the count.
            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }
            try
            {
                FacileJson<PagamentiDb> fault = new FacileJson<PagamentiDb>();

                // Write
                object rData = null;
                PagamentiDb nItem = value.Data[0];
                if (nItem.pag_codice != id)
                {
                    // Thrown inside the try, so the HttpResponseException catch logs it and
                    // rethrows it with its 400 status intact.
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                nItem.pag_desc = (nItem.pag_desc ?? "").ToUpper().Trim();
                if (String.IsNullOrWhiteSpace(nItem.pag_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }
                DbUtils.SqlWrite<PagamentiDb, object>(PagamentiDb.Write, DbMessage.DB_UPDATE, ref nItem, ref rData);

                // save fault
                if (fault.Data == null)
                    fault.Data = new List<PagamentiDb>();
                fault.Data.Add(nItem);
                fault.RecordsTotal++;

                return fault;
            }
            catch (RsaException rExc)
            {
                var r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rExc.GetError(), rExc.Message, rExc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException sqlExc)
            {
                int code = 0;
                if (sqlExc.Errors.Count > 0)
                {
                    code = sqlExc.Errors[0].NativeError;
                }
                var r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, sqlExc.Message, sqlExc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception exc)
            {
                var r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
        }



        // PATCH api/<controller>/5
        public FacileJson<PagamentiDb> Patch(int id, [FromBody] GenericJson value)
        {
            // Applies a partial update: it loads the current row for id, merges the posted fields
            // into it with DbUtils.MapField, and writes the merged record with DB_UPDATE. A
            // missing row gives 404. The merged record must still carry code id and a non-blank
            // description, which is uppercased and trimmed as in Put.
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
                FacileJson<PagamentiDb> fault = new FacileJson<PagamentiDb>();
                // Read
                PagamentiDb rItem = new PagamentiDb();
                OdbcCommand cmd = null;
                // Loading first means fields absent from the patch keep their stored values in the
                // write below.
                if (PagamentiDb.Search(ref cmd, id, ref rItem) == false)
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                // Update - Only supported properties
                DbUtils.MapField(ref rItem, value.Data[0]);
                // Write
                object rData = null;
                PagamentiDb nItem = rItem;
                // Checked after MapField, so it tests the merged record: it fails when the merge
                // leaves a pag_codice different from id.
                if (nItem.pag_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                nItem.pag_desc = (nItem.pag_desc ?? "").ToUpper().Trim();
                if (String.IsNullOrWhiteSpace(nItem.pag_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }
                DbUtils.SqlWrite<PagamentiDb, object>(PagamentiDb.Write, DbMessage.DB_UPDATE, ref nItem, ref rData);

                // save fault
                if (fault.Data == null)
                    fault.Data = new List<PagamentiDb>();
                fault.Data.Add(nItem);
                fault.RecordsTotal++;

                return fault;
            }
            catch (RsaException rExc)
            {
                var r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rExc.GetError(), rExc.Message, rExc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException sqlExc)
            {
                int code = 0;
                if (sqlExc.Errors.Count > 0)
                {
                    code = sqlExc.Errors[0].NativeError;
                }
                var r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, sqlExc.Message, sqlExc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception exc)
            {
                var r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
        }



        // DELETE api/<controller>/5
        public void Delete(int id)
        {
            // Deletes by code. The row is loaded first so that a missing id gives 404, and the
            // loaded record is passed to SqlWrite with DB_DELETE. A void Web API action answers
            // 204 No Content on success.
            try
            {
                // Read
                PagamentiDb nItem = new PagamentiDb();
                OdbcCommand cmd = null;
                if (PagamentiDb.Search(ref cmd, id, ref nItem) == false)
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                // Delete
                object rData = null;
                DbUtils.SqlWrite<PagamentiDb, object>(PagamentiDb.Write, DbMessage.DB_DELETE, ref nItem, ref rData);
            }
            catch (RsaException rExc)
            {
                // An RsaException whose code equals CancelErr is reported as 403 Forbidden; any
                // other RsaException becomes a 500.
                if (rExc.ErrorCode == RsaException.CancelErr)
                {
                    var r1 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rExc.GetError(), rExc.Message, rExc.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, r1);
                }
                RsaResponse r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rExc.GetError(), rExc.Message, rExc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException sqlExc)
            {
                int code = 0;
                if (sqlExc.Errors.Count > 0)
                {
                    code = sqlExc.Errors[0].NativeError;
                }
                RsaResponse r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, sqlExc.Message, sqlExc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception exc)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
        }

    }
}
