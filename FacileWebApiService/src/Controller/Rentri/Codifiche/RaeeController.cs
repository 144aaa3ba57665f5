/*
 * Exposes HTTP endpoints over the admin.raee table: a blank template, a filtered and paged list, a
 * single lookup, incremental reads and bulk writes for synchronisation, and insert, full update,
 * partial update and delete. Actions either open their own ODBC connection from
 * DbUtils.GetConnectionString or go through RaeeDb.Search and DbUtils.SqlWrite, with RaeeDb.Write
 * passed in as the write routine and a DbMessage value choosing the operation. Results travel in a
 * FacileJson wrapper whose Data list holds the records and whose RecordsTotal counts them. Each
 * action ends in a catch chain that turns RsaException, OdbcException and other errors into a 500
 * carrying an RsaResponse, while HttpResponseException is logged and rethrown with its own status.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri;
using Serilog;

namespace FacileWebApiService.Controller.Rentri.Codifiche
{
    /// <summary>
    /// Allows cross-origin calls from any origin, with any header and any method.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class RaeeController : RsaApiController
    {
        [HttpGet]
        [Route("api/rentri/raee/blank")]
        public FacileJson<RaeeDb> Blank()
        {
            // Builds a record holding RaeeDb's default values and touches no database, so the
            // catch chain below only covers the constructor and the list setup.
            try
            {
                var result = new FacileJson<RaeeDb>();
                var item = new RaeeDb();

                // Data is created on first use; the same null check appears wherever a record is
                // appended, so a result with no records leaves Data as the wrapper's constructor
                // set it.
                if (result.Data == null) result.Data = new List<RaeeDb>();
                result.Data.Add(item);
                // RecordsTotal is incremented with each append so it matches the number of items
                // in Data, here one.
                result.RecordsTotal++;
                return result;
            }
            catch (RsaException e1)
            {
                // Domain errors become a 500 whose body keeps the RsaException's own error code,
                // message and stack trace.
                var e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e1.GetError(), e1.Message, e1.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException e2)
            {
                var code = 0;
                // Reports the native driver code of the first ODBC error, or 0 when the error
                // collection is empty.
                if (e2.Errors.Count > 0) code = e2.Errors[0].NativeError;
                var e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e2.Message, e2.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException er)
            {
                // Placed before the general catch so an HTTP error that already carries a status
                // is logged and rethrown unchanged instead of being wrapped as a 500.
                Log.Error("Generata HttpResponseException non gestita : " + er.GetType().FullName + ": " + er.Message + "\n" + er.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e3)
            {
                // Any other exception is reported as a generic 500 with native code 0.
                var e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e3.Message, e3.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// With no verb attribute, Web API's naming convention binds this action to GET because its
        /// name starts with Get.
        /// </summary>
        [Route("api/rentri/raee/get")]
        public FacileJson<RaeeDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                // The raw filter text is appended to both WHERE clauses below, so it first goes
                // through SqlDangerCheck; a positive check raises an RsaException, which the catch
                // chain returns as a 500 with the reserved-words error code.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                // The using block disposes the connection even when a query throws.
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    var result = new FacileJson<RaeeDb>();
                    conn.Open();
                    var cmd = new OdbcCommand { Connection = conn };
                    // The search term is upper-cased and quoted by SqlQuote, then compared against
                    // UPPER(rae_name) and UPPER(rae_code), so the match ignores case; a null,
                    // empty or whitespace-only search adds no condition at all.
                    var srString = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);
                    long count = 0;
                    // The count query is built only when inlinecount is requested and carries
                    // exactly the same conditions as the page query below, so the total describes
                    // the same rows the page is taken from; a change to one WHERE clause must be
                    // made to both.
                    if (inlinecount)
                    {
                        var sqlCount = "SELECT COUNT(*) FROM admin.raee";
                        // rae_id <> 0 is always applied, so the row with id 0 is never listed
                        // here; a caller filter is wrapped in parentheses so any OR inside it
                        // stays grouped and cannot override the id condition.
                        if (string.IsNullOrWhiteSpace(filter))
                            sqlCount += " WHERE rae_id <> 0";
                        else
                            sqlCount += " WHERE rae_id <> 0 AND (" + filter + ")";
                        if (!string.IsNullOrWhiteSpace(srString))
                            sqlCount += " AND (UPPER(rae_name) LIKE " + srString + " OR UPPER(rae_code) LIKE " + srString + ")";
                        // Given 0 and 0 as the limit and offset arguments, unlike the page query,
                        // which receives top and skip.
                        cmd.CommandText = DbUtils.QueryAdapt(sqlCount, 0, 0);
                        // Convert.ToInt64 accepts whichever numeric type the driver returns for
                        // COUNT(*).
                        count = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                    var sql = "SELECT * FROM admin.raee";
                    if (string.IsNullOrWhiteSpace(filter))
                        sql += " WHERE rae_id <> 0";
                    else
                        sql += " WHERE rae_id <> 0 AND (" + filter + ")";
                    if (!string.IsNullOrWhiteSpace(srString))
                        sql += " AND (UPPER(rae_name) LIKE " + srString + " OR UPPER(rae_code) LIKE " + srString + ")";
                    // Without an explicit orderby the list is sorted by rae_id, giving a fixed row
                    // order for top/skip paging.
                    if (string.IsNullOrWhiteSpace(orderby))
                        sql += " ORDER BY rae_id";
                    else
                    {
                        // orderby is appended verbatim, so it must pass IsOrderByList first; a
                        // rejected value raises a 400 inside the try, which the
                        // HttpResponseException catch logs and rethrows with its status intact.
                        if (!orderby.IsOrderByList())
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                        sql += " ORDER BY " + orderby;
                    }
                    // top and skip are handed to QueryAdapt, which shapes the final statement for
                    // the page.
                    cmd.CommandText = DbUtils.QueryAdapt(sql, top, skip);
                    var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        var item = new RaeeDb();
                        // SqlRead fills the new item from the current reader row; both reader and
                        // item are passed by reference.
                        DbUtils.SqlRead(ref rd, ref item);
                        if (result.Data == null) result.Data = new List<RaeeDb>();
                        result.Data.Add(item);
                        // At this point RecordsTotal counts only the rows actually read.
                        result.RecordsTotal++;
                    }
                    rd.Close();
                    conn.Close();
                    // With inlinecount the page size is replaced by the full match count: top=10,
                    // skip=20 and 35 matching rows give 10 items in Data but RecordsTotal 35.
                    if (inlinecount) result.RecordsTotal = count;
                    return result;
                }
            }
            catch (RsaException e1)
            {
                var e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e1.GetError(), e1.Message, e1.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException e2)
            {
                var code = 0;
                if (e2.Errors.Count > 0) code = e2.Errors[0].NativeError;
                var e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e2.Message, e2.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException er)
            {
                Log.Error("Generata HttpResponseException non gestita : " + er.GetType().FullName + ": " + er.Message + "\n" + er.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e3)
            {
                var e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e3.Message, e3.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Looks up one record by its rae_id through RaeeDb.Search, passing a null command instead
        /// of an open connection as Patch and Delete do.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/raee/get/{codice}")]
        public FacileJson<RaeeDb> Get(int codice)
        {
            try
            {
                var result = new FacileJson<RaeeDb>();
                var item = new RaeeDb();
                OdbcCommand cmd = null;
                // When Search finds nothing the response is still a success with no item added,
                // not a 404 as in Patch and Delete.
                if (RaeeDb.Search(ref cmd, codice, ref item))
                {
                    if (result.Data == null) result.Data = new List<RaeeDb>();
                    result.Data.Add(item);
                    result.RecordsTotal++;
                }
                return result;
            }
            catch (RsaException e1)
            {
                var e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e1.GetError(), e1.Message, e1.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException e2)
            {
                var code = 0;
                if (e2.Errors.Count > 0) code = e2.Errors[0].NativeError;
                var e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e2.Message, e2.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException er)
            {
                Log.Error("Generata HttpResponseException non gestita : " + er.GetType().FullName + ": " + er.Message + "\n" + er.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e3)
            {
                var e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e3.Message, e3.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Four routes let limit, offset and the change date be given as successive path segments;
        /// an omitted segment keeps its default, and in the path a date segment needs the limit and
        /// offset segments before it.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/raee/getforsync")]
        [Route("api/rentri/raee/getforsync/{limit}")]
        [Route("api/rentri/raee/getforsync/{limit}/{offset}")]
        [Route("api/rentri/raee/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<RaeeDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    var result = new FacileJson<RaeeDb>();
                    conn.Open();
                    var cmd = new OdbcCommand { Connection = conn };
                    // With a date, only rows whose rae_last_update is at or after it are returned,
                    // ordered by that column so a caller can page forward through changes; the
                    // positional ? is filled from the parameter added next.
                    if (data != null)
                    {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.raee WHERE rae_last_update >= ? ORDER BY rae_last_update", limit, offset);
                        cmd.Parameters.Clear();
                        // OdbcType.DateTime binds the value as a typed parameter instead of text
                        // inside the statement.
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        // Without a date every row is returned in rae_id order; unlike GetList,
                        // the row with rae_id 0 is not excluded here.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.raee ORDER BY rae_id", limit, offset);
                        cmd.Parameters.Clear();
                    }
                    var rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        var item = new RaeeDb();
                        DbUtils.SqlRead(ref rd, ref item);
                        if (result.Data == null) result.Data = new List<RaeeDb>();
                        result.Data.Add(item);
                        // RecordsTotal here is the number of rows in this batch, not the size of
                        // the table.
                        result.RecordsTotal++;
                    }
                    rd.Close();
                    conn.Close();
                    return result;
                }
            }
            catch (RsaException e1)
            {
                var e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e1.GetError(), e1.Message, e1.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException e2)
            {
                var code = 0;
                if (e2.Errors.Count > 0) code = e2.Errors[0].NativeError;
                var e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e2.Message, e2.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException er)
            {
                Log.Error("Generata HttpResponseException non gestita : " + er.GetType().FullName + ": " + er.Message + "\n" + er.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e3)
            {
                var e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e3.Message, e3.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Bulk-inserts records received from a synchronisation peer and reports an outcome per
        /// record instead of failing the whole request on the first bad one.
        /// </summary>
        [HttpPost]
        [Route("api/rentri/raee/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<RaeeDb> value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // These checks sit before the try, so they reach the client without passing through
            // the logging catch; RecordsTotal must equal the item count, so 3 items with
            // RecordsTotal 2 are rejected with 400.
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                // A failure outside the per-item block, such as opening the connection, still
                // reaches the outer catch chain and yields a 500.
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    // One command on one connection is reused for every item.
                    var cmd = new OdbcCommand { Connection = conn };
                    var result = new FacileJson<TableSync>();
                    foreach (var x in value.Data)
                    {
                        object xres = null;
                        var item = x;
                        var result1 = new TableSync();
                        // Each outcome is keyed by the incoming rae_id, taken before the write.
                        result1.codice = item.rae_id;
                        try
                        {
                            // DB_BULK_INS selects the operation that SqlWrite runs through
                            // RaeeDb.Write; no code or name checks are made here, unlike Post.
                            DbUtils.SqlWrite(ref cmd, RaeeDb.Write, DbMessage.DB_BULK_INS, ref item, ref xres);
                        }
                        catch (RsaException e1)
                        {
                            // A failing record is stored in ex and the loop moves on to the next
                            // one.
                            result1.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e1.GetError(), e1.Message, e1.GetStackTrace());
                        }
                        catch (OdbcException e2)
                        {
                            var code = 0;
                            if (e2.Errors.Count > 0) code = e2.Errors[0].NativeError;
                            result1.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e2.Message, e2.StackTrace);
                        }
                        catch (Exception e3)
                        {
                            result1.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e3.Message, e3.StackTrace);
                        }
                        finally
                        {
                            // The finally block appends the outcome whether or not the write
                            // threw, so the response has exactly one entry per input record, in
                            // input order; with 3 inputs where the second fails, Data holds 3
                            // entries and only the second has ex set.
                            if (result.Data == null) result.Data = new List<TableSync>();
                            result.Data.Add(result1);
                            result.RecordsTotal++;
                        }
                    }
                    conn.Close();
                    return result;
                }
            }
            catch (RsaException e1)
            {
                var e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e1.GetError(), e1.Message, e1.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException e2)
            {
                var code = 0;
                if (e2.Errors.Count > 0) code = e2.Errors[0].NativeError;
                var e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e2.Message, e2.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException er)
            {
                Log.Error("Generata HttpResponseException non gestita : " + er.GetType().FullName + ": " + er.Message + "\n" + er.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e3)
            {
                var e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e3.Message, e3.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Inserts one or more records with DB_INSERT and returns only those actually written.
        /// </summary>
        [HttpPost]
        [Route("api/rentri/raee/post")]
        public FacileJson<RaeeDb> Post([FromBody] FacileJson<RaeeDb> value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    var cmd = new OdbcCommand { Connection = conn };
                    var result = new FacileJson<RaeeDb>();
                    foreach (var x in value.Data)
                    {
                        object xres = null;
                        var item = x;
                        // Only the code is trimmed before checking; the name is checked as sent,
                        // so a whitespace-only name is rejected but surrounding spaces on a valid
                        // name are kept.
                        item.rae_code = item.rae_code?.Trim();
                        if (string.IsNullOrWhiteSpace(item.rae_code))
                        {
                            // A single-record request with an empty code fails with 400, while in
                            // a batch the record is skipped; 3 records with one blank code return
                            // 2 records and RecordsTotal 2.
                            if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(item.rae_name))
                        {
                            if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            continue;
                        }
                        // The item is passed by reference, so the record returned is the object as
                        // SqlWrite left it; an exception here ends the loop and the caller gets a
                        // 500 instead of the partial result list.
                        DbUtils.SqlWrite(ref cmd, RaeeDb.Write, DbMessage.DB_INSERT, ref item, ref xres);
                        if (result.Data == null) result.Data = new List<RaeeDb>();
                        result.Data.Add(item);
                        result.RecordsTotal++;
                    }
                    conn.Close();
                    return result;
                }
            }
            catch (RsaException e1)
            {
                var e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e1.GetError(), e1.Message, e1.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException e2)
            {
                var code = 0;
                if (e2.Errors.Count > 0) code = e2.Errors[0].NativeError;
                var e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e2.Message, e2.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException er)
            {
                Log.Error("Generata HttpResponseException non gestita : " + er.GetType().FullName + ": " + er.Message + "\n" + er.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e3)
            {
                var e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e3.Message, e3.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Replaces one record as a whole with DB_UPDATE; the path id must equal the body's rae_id.
        /// </summary>
        [HttpPut]
        [Route("api/rentri/raee/put/{id}")]
        public FacileJson<RaeeDb> Put(int id, [FromBody] FacileJson<RaeeDb> value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // Exactly one record is accepted, checked after the count agreement above.
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
                var result = new FacileJson<RaeeDb>();
                var item = value.Data[0];
                // An id mismatch is rejected before any write: put/5 with a body rae_id of 6 gives
                // 400.
                if (item.rae_id != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                // Both code and name are trimmed before the emptiness checks, and the trimmed
                // values are what get stored and returned.
                item.rae_code = item.rae_code?.Trim();
                item.rae_name = item.rae_name?.Trim();
                if (string.IsNullOrWhiteSpace(item.rae_code)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                if (string.IsNullOrWhiteSpace(item.rae_name)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                object xres = null;
                // This SqlWrite overload takes no command, so the action opens no connection of
                // its own, and no existence check comes before the update, unlike Patch.
                DbUtils.SqlWrite(RaeeDb.Write, DbMessage.DB_UPDATE, ref item, ref xres);
                if (result.Data == null) result.Data = new List<RaeeDb>();
                result.Data.Add(item);
                result.RecordsTotal++;
                return result;
            }
            catch (RsaException e1)
            {
                var e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e1.GetError(), e1.Message, e1.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException e2)
            {
                var code = 0;
                if (e2.Errors.Count > 0) code = e2.Errors[0].NativeError;
                var e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e2.Message, e2.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException er)
            {
                Log.Error("Generata HttpResponseException non gestita : " + er.GetType().FullName + ": " + er.Message + "\n" + er.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e3)
            {
                var e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e3.Message, e3.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Applies a partial update: the stored record is loaded, the sent data is mapped onto it,
        /// and the merged record is checked and written back.
        /// </summary>
        [HttpPatch]
        [Route("api/rentri/raee/patch/{id}")]
        public FacileJson<RaeeDb> Patch(int id, [FromBody] GenericJson value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    var cmd = new OdbcCommand { Connection = conn };
                    var result = new FacileJson<RaeeDb>();
                    var item = new RaeeDb();
                    // A missing id yields 404 before any mapping takes place.
                    if (!RaeeDb.Search(ref cmd, id, ref item)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    // MapField receives the loaded record by reference together with the sent
                    // data, so the checks below run on the result of that mapping rather than on
                    // the body alone.
                    DbUtils.MapField(ref item, value.Data[0]);
                    // Checked after mapping, so a body that sets rae_id to a different value is
                    // rejected with 400.
                    if (item.rae_id != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                    item.rae_code = item.rae_code?.Trim();
                    item.rae_name = item.rae_name?.Trim();
                    if (string.IsNullOrWhiteSpace(item.rae_code)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                    if (string.IsNullOrWhiteSpace(item.rae_name)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                    object xres = null;
                    // The same command and connection that served Search also perform the update.
                    DbUtils.SqlWrite(ref cmd, RaeeDb.Write, DbMessage.DB_UPDATE, ref item, ref xres);
                    if (result.Data == null) result.Data = new List<RaeeDb>();
                    result.Data.Add(item);
                    result.RecordsTotal++;
                    conn.Close();
                    return result;
                }
            }
            catch (RsaException e1)
            {
                var e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e1.GetError(), e1.Message, e1.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException e2)
            {
                var code = 0;
                if (e2.Errors.Count > 0) code = e2.Errors[0].NativeError;
                var e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e2.Message, e2.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException er)
            {
                Log.Error("Generata HttpResponseException non gestita : " + er.GetType().FullName + ": " + er.Message + "\n" + er.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e3)
            {
                var e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e3.Message, e3.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Deletes one record after confirming that it exists; because the action is void, a
        /// success returns Web API's empty 204 response.
        /// </summary>
        [HttpDelete]
        [Route("api/rentri/raee/delete/{id}")]
        public void Delete(int id)
        {
            try
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    var cmd = new OdbcCommand { Connection = conn };
                    var item = new RaeeDb();
                    // A missing id gives 404 rather than a silent success.
                    if (!RaeeDb.Search(ref cmd, id, ref item)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    object xres = null;
                    // DB_DELETE routes the removal through RaeeDb.Write.
                    DbUtils.SqlWrite(ref cmd, RaeeDb.Write, DbMessage.DB_DELETE, ref item, ref xres);
                }
            }
            catch (RsaException e1)
            {
                // An RsaException carrying CancelErr is answered with 403 Forbidden instead of
                // 500, with the same RsaResponse details; any other RsaException falls through to
                // a 500.
                if (e1.ErrorCode == RsaException.CancelErr)
                {
                    var e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e1.GetError(), e1.Message, e1.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, e);
                }
                var e4 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e1.GetError(), e1.Message, e1.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e4);
            }
            catch (OdbcException e2)
            {
                var code = 0;
                if (e2.Errors.Count > 0) code = e2.Errors[0].NativeError;
                var e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e2.Message, e2.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException er)
            {
                Log.Error("Generata HttpResponseException non gestita : " + er.GetType().FullName + ": " + er.Message + "\n" + er.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e3)
            {
                var e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e3.Message, e3.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }
    }
}
