/*
 * Exposes the admin.trasport table over HTTP: a paged list, single-row and sync reads, batch and
 * sync inserts, full and partial updates, deletes, and a Blank call that proposes the next free
 * code. Most actions open their own ODBC connection from DbUtils.GetConnectionString, build SQL
 * through DbUtils.QueryAdapt, and read or write rows through DbUtils.SqlRead and DbUtils.SqlWrite
 * with the TrasportiDb.Write callback. Get leaves the work to TrasportiDb.Search, and Put uses the
 * SqlWrite overload that takes no command. Results travel in a FacileJson envelope whose Data list
 * is created on the first row and whose RecordsTotal counts the rows added. Failures become
 * RsaResponse payloads thrown as HTTP errors, with the same catch ladder in every action.
 */
using FacileWebApiService.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;
using System.Net;
using System.Text.RegularExpressions;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Allows any origin, any header and any method for cross-origin calls to every action of this
    /// controller.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class TrasportiController : RsaApiController
	{
        /// <summary>
        /// Returns a template record whose tra_codice is one above the highest code in the table,
        /// without inserting anything. The MAX aggregate yields a single row, so Data holds one
        /// item and RecordsTotal is 1. COALESCE turns an empty table into 0, giving code 1, and a
        /// maximum of 7 gives 8. The value is only a proposal, because Post reads the maximum again
        /// on its own when it inserts.
        /// </summary>
        [HttpGet]
        public FacileJson<TrasportiDb> Blank()
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    //qui allineo codice autoincrementante se serve
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(tra_codice),0) AS codice FROM admin.trasport");
                    FacileJson<TrasportiDb> ret = new FacileJson<TrasportiDb>();

                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        TrasportiDb item = new TrasportiDb();
                        // GetInt32 depends on the COALESCE above: on an empty table MAX alone
                        // would return NULL, and reading NULL as an integer throws.
                        item.tra_codice = 1+reader.GetInt32(reader.GetOrdinal("codice"));
                        if (ret.Data == null)
                            ret.Data = new List<TrasportiDb>();
                        ret.Data.Add(item);
                        ret.RecordsTotal++;
                    }
                    // The reader is closed before the connection, and the using block still
                    // disposes the connection if anything above throws.
                    reader.Close();
                    conn.Close();

                    return ret;
                }
            }
            catch (RsaException fe)
            {
                // An RsaException carries its own error code and stack text, and both go into the
                // response body with a 500 status.
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, fe.GetError(), fe.Message, fe.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbcEx)
            {
                int err = 0;
                // Takes the driver's native error number from the first ODBC error, and leaves 0
                // when the exception carries none.
                if (odbcEx.Errors.Count > 0) err = odbcEx.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException respEx)
            {
                // This catch comes before the general Exception catch. An HTTP error already built
                // inside the try is therefore logged and rethrown with its own status, instead of
                // being rewrapped as a 500.
                Log.Error("Generata HttpResponseException non gestita : " + respEx.GetType().FullName + ": " + respEx.Message + "\n" + respEx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is reported with error code 0 and a 500 status.
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }

        /// <summary>
        /// Returns a page of transport rows with code above 0, optionally narrowed by a raw SQL
        /// filter and a text search, and sorted by orderby. The same WHERE clause is built twice:
        /// once for a COUNT when inlinecount is set, and once for the row query. A change to one
        /// must be mirrored in the other, or the reported total will not match the rows. With
        /// inlinecount, 50 matching rows and top 10 give 10 items and RecordsTotal 50.
        /// </summary>
        [Route("api/trasporti/get")]
        public FacileJson<TrasportiDb> GetList(int top = 0, int skip = 0, string orderby = "",
                                                string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                // A filter that SqlDangerCheck flags is rejected with an RsaException, which the
                // catch below reports as a 500 rather than a 400.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<TrasportiDb> ret = new FacileJson<TrasportiDb>();
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    // The search text is uppercased and quoted once, then reused in all four LIKE
                    // tests. Each query matches it against the description and against the code
                    // rendered as trimmed text.
                    string ssearch = search.ToUpper().SqlQuote();
                    long totale = 0;
                    if (inlinecount == true)
                    {
                        string count = "SELECT COUNT(*) FROM admin.trasport";
                        // The tra_codice > 0 condition is always present, so rows with code 0 or
                        // below never appear in the list or the count. A caller's filter is
                        // wrapped in parentheses, so its OR terms cannot bypass that condition.
                        if (string.IsNullOrWhiteSpace(filter) == true)
                            count += " WHERE tra_codice > 0";
                        else
                            count += " WHERE tra_codice > 0 AND (" + filter + ")";
                        if (string.IsNullOrWhiteSpace(search) == false)
                            count += " AND (tra_desc LIKE " + ssearch +
                                     " OR TRIM(CAST(tra_codice AS VARCHAR(15))) LIKE " + ssearch + ")";
                        cmd.CommandText = DbUtils.QueryAdapt(count);
                        // Convert.ToInt64 accepts whichever numeric type the driver returns for
                        // COUNT(*).
                        totale = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    string query = "SELECT * FROM admin.trasport";
                    if (string.IsNullOrWhiteSpace(filter) == true)
                        query += " WHERE tra_codice > 0";
                    else
                        query += " WHERE tra_codice > 0 AND (" + filter + ")";
                    if (string.IsNullOrWhiteSpace(search) == false)
                        query += " AND (tra_desc LIKE " + ssearch +
                                 " OR TRIM(CAST(tra_codice As VARCHAR(15))) LIKE " + ssearch + ")";
                    // With no orderby the rows come back by code, which gives paging a stable
                    // order.
                    if (string.IsNullOrWhiteSpace(orderby))
                        query = query + " ORDER BY tra_codice";
                    else
                    {
                        // Only letters, digits, underscore, dot, comma and whitespace pass. For
                        // example, 'tra_desc DESC, tra_codice' is accepted, while anything with a
                        // quote, parenthesis or semicolon gets a 400 through the
                        // HttpResponseException catch.
                        if (!Regex.IsMatch(orderby, @"^[A-Za-z0-9_.,\s]+$"))
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                        query = query + " ORDER BY " + orderby;
                    }
                    // top and skip go to QueryAdapt together with the finished query, after the
                    // ORDER BY clause is already in place.
                    cmd.CommandText = DbUtils.QueryAdapt(query, top, skip);


                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        TrasportiDb item = new TrasportiDb();
                        // SqlRead fills the new item from the reader's current row.
                        DbUtils.SqlRead(ref reader, ref item);
                        if (ret.Data == null)
                            ret.Data = new List<TrasportiDb>();
                        ret.Data.Add(item);
                        ret.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();

                    // When a count was requested, the COUNT total replaces the per-row tally, so
                    // RecordsTotal describes all matches rather than this page.
                    if (inlinecount == true)
                        ret.RecordsTotal = totale;
                    return ret;
                }
            }
            catch (RsaException fe)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, fe.GetError(), fe.Message, fe.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbcEx)
            {
                int err = 0;
                if (odbcEx.Errors.Count > 0)
                    err = odbcEx.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException respEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + respEx.GetType().FullName + ": " + respEx.Message + "\n" + respEx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }


        /// <summary>
        /// Looks up one row by code through TrasportiDb.Search, passing it a null command; this
        /// method opens no connection itself. A match gives one item and RecordsTotal 1. No match
        /// returns an envelope with Data left null instead of a 404, unlike Patch and Delete.
        /// </summary>
        [HttpGet]
        [Route("api/trasporti/get/{codice}")]
        public FacileJson<TrasportiDb> Get(int codice)
        {
            try
            {
                FacileJson<TrasportiDb> ret = new FacileJson<TrasportiDb>();
                TrasportiDb item = new TrasportiDb();
                OdbcCommand cmd = null;
                // Search fills item by reference, and a true result is treated as a found row.
                if (TrasportiDb.Search(ref cmd, codice, ref item) == true)
                {
                    if (ret.Data == null)
                        ret.Data = new List<TrasportiDb>();
                    ret.Data.Add(item);
                    ret.RecordsTotal++;
                }
                return ret;
            }
            catch (RsaException fe)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, fe.GetError(), fe.Message, fe.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbcEx)
            {
                int err = 0;
                if (odbcEx.Errors.Count > 0)
                    err = odbcEx.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException respEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + respEx.GetType().FullName + ": " + respEx.Message + "\n" + respEx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }


        /// <summary>
        /// Returns rows for synchronisation, with limit and offset handed to QueryAdapt. With a
        /// date, only rows whose tra_last_update is at or after it come back, ordered by that
        /// column, so a client can resume from the newest date it saw. Without a date, every row
        /// comes back by code, including codes of 0 or below that GetList leaves out. The routes
        /// only carry the date after limit and offset, so sending a date in the path needs both.
        /// </summary>
        [HttpGet]
        [Route("api/trasporti/getforsync")]
        [Route("api/trasporti/getforsync/{limit}")]
        [Route("api/trasporti/getforsync/{limit}/{offset}")]
        [Route("api/trasporti/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<TrasportiDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    if (data != null)
                    {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.trasport WHERE tra_last_update >= ? ORDER BY tra_last_update", limit, offset);
                        // ODBC '?' placeholders are positional, so clearing first makes the date
                        // the only parameter, bound to the single placeholder.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = (DateTime)data;
                    }
                    else
                    {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.trasport ORDER BY tra_codice", limit, offset);
                        cmd.Parameters.Clear();
                    }
                    FacileJson<TrasportiDb> ret = new FacileJson<TrasportiDb>();


                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        TrasportiDb item = new TrasportiDb();
                        DbUtils.SqlRead(ref reader, ref item);
                        if (ret.Data == null)
                            ret.Data = new List<TrasportiDb>();
                        ret.Data.Add(item);
                        ret.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();

                    return ret;
                }
            }
            catch (RsaException fe)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, fe.GetError(), fe.Message, fe.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbcEx)
            {
                int err = 0;
                if (odbcEx.Errors.Count > 0)
                    err = odbcEx.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException respEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + respEx.GetType().FullName + ": " + respEx.Message + "\n" + respEx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }


        /// <summary>
        /// Writes a batch from a sync client with DB_BULK_INS, keeping the codes the client sent.
        /// Each record's failure is caught separately and stored in its TableSync, so one bad
        /// record does not stop the rest. The response holds one TableSync per input record, in
        /// input order, with its code and any error. Only failures outside the loop, such as
        /// opening the connection, end the request with a 500.
        /// </summary>
        [HttpPost]
        [Route("api/trasporti/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody]FacileJson<TrasportiDb> value)
        {
            // These checks run before the try, so their 400 responses skip the logging catch
            // below.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // RecordsTotal must equal the list length; for example, three records declared as 2
            // are rejected.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    FacileJson<TableSync> ret = new FacileJson<TableSync>();
                    foreach (TrasportiDb tb in value.Data)
                    {
                        TrasportiDb item = tb;
                        TableSync sync = new TableSync();
                        // The code is recorded before the write, so a record that fails can still
                        // be identified in the response.
                        sync.codice = item.tra_codice;
                        try
                        {
                            object att = null;
                            // A single command object is reused for every record in the batch.
                            DbUtils.SqlWrite<TrasportiDb, object>(ref cmd, TrasportiDb.Write, DbMessage.DB_BULK_INS, ref item, ref att);
                        }
                        catch (RsaException fe)
                        {
                            sync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, fe.GetError(), fe.Message, fe.GetStackTrace());
                        }
                        catch (OdbcException odbcEx)
                        {
                            int err = 0;
                            if (odbcEx.Errors.Count > 0)
                                err = odbcEx.Errors[0].NativeError;
                            sync.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcEx.Message, odbcEx.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            sync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            {
                                // This runs whether the write succeeded or not, which keeps the
                                // response aligned one-to-one with the input.
                                if (ret.Data == null)
                                    ret.Data = new List<TableSync>();
                                ret.Data.Add(sync);
                                ret.RecordsTotal++;
                            }
                        }
                    }
                    conn.Close();

                    return ret;
                }
            }
            catch (RsaException fe)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, fe.GetError(), fe.Message, fe.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbcEx)
            {
                int err = 0;
                if (odbcEx.Errors.Count > 0)
                    err = odbcEx.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException respEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + respEx.GetType().FullName + ": " + respEx.Message + "\n" + respEx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }


        // POST api/<controller>
        public FacileJson<TrasportiDb> Post([FromBody]FacileJson<TrasportiDb> value)
        {
            // Post ignores any tra_codice sent by the client and numbers the records itself,
            // starting from the current maximum. These input checks come before the try, like in
            // PostFromSync.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    //qui allineo codice autoincrementante se serve
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(tra_codice),0) FROM admin.trasport");
                    // The maximum is read once; each later code follows from what the previous
                    // insert leaves in item.tra_codice.
                    long codice = Convert.ToInt64(cmd.ExecuteScalar());

                    FacileJson<TrasportiDb> ret = new FacileJson<TrasportiDb>();

                    foreach (TrasportiDb tb in value.Data)
                    {
                        object pescere = null;

                        TrasportiDb item = tb;
                        // Each record gets one above the last assigned code, so with a maximum of
                        // 7, three records get 8, 9 and 10.
                        item.tra_codice = 1+(int)codice;
                        // A null description becomes empty, then is uppercased and trimmed, so '
                        // van ' is stored as 'VAN'.
                        item.tra_desc = (item.tra_desc ?? string.Empty).ToUpper().Trim();
                        // A blank description fails the whole request only when it is the sole
                        // record. In a batch it is skipped, codice does not advance, and the next
                        // record reuses that number. So after maximum 7, descriptions 'A', '', 'B'
                        // get 8, nothing, 9.
                        if (string.IsNullOrWhiteSpace(item.tra_desc)) {
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                        }
                        else
                        {
                            DbUtils.SqlWrite<TrasportiDb, object>(ref cmd, TrasportiDb.Write, DbMessage.DB_INSERT, ref item, ref pescere);
                            // Advancing from the written item lets the next record follow whatever
                            // code this insert ended with.
                            codice = item.tra_codice;
                            if (ret.Data == null)
                                ret.Data = new List<TrasportiDb>();
                            // Only written records enter the response, so RecordsTotal can be
                            // smaller than the number of records sent.
                            ret.Data.Add(item);
                            ret.RecordsTotal++;
                        }
                    }
                    conn.Close();

                    return ret;
                }
            }
            catch (RsaException fe)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, fe.GetError(), fe.Message, fe.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbcEx)
            {
                int err = 0;
                if (odbcEx.Errors.Count > 0)
                    err = odbcEx.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException respEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + respEx.GetType().FullName + ": " + respEx.Message + "\n" + respEx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }


        // PUT api/<controller>/5
        public FacileJson<TrasportiDb> Put(int id, [FromBody]FacileJson<TrasportiDb> value)
        {
            // Replaces one record in full. The body must hold exactly one record, declared as one,
            // whose tra_codice equals the id in the URL.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                FacileJson<TrasportiDb> ret = new FacileJson<TrasportiDb>();
                TrasportiDb item = value.Data[0];
                // Comparing with the URL id stops a body meant for one record from updating
                // another.
                if (item.tra_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                // Applies the same uppercase-and-trim normalisation as Post. Here a blank result
                // is always a 400, because only one record is allowed.
                item.tra_desc = (item.tra_desc ?? string.Empty).ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(item.tra_desc))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                object j = null;
                // This SqlWrite overload takes no command, and this action opens no connection.
                // Unlike Patch and Delete, no lookup comes before the write, and the record is
                // written as sent apart from the normalised description.
                DbUtils.SqlWrite<TrasportiDb, object>(TrasportiDb.Write, DbMessage.DB_UPDATE, ref item, ref j);
                if (ret.Data == null)
                    ret.Data = new List<TrasportiDb>();
                ret.Data.Add(item);
                ret.RecordsTotal++;

                return ret;
            }
            catch (RsaException fe)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, fe.GetError(), fe.Message, fe.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbcEx)
            {
                int err = 0;
                if (odbcEx.Errors.Count > 0)
                    err = odbcEx.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException respEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + respEx.GetType().FullName + ": " + respEx.Message + "\n" + respEx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }

		/// <summary>
		/// Applies a partial update to one record. The stored row is loaded first, with a 404 if it
		/// is absent, then passed with the single incoming record to DbUtils.MapField. The id and
		/// description checks run on the item after that call, so a result whose tra_codice differs
		/// from the URL id is rejected. The item is then written back with DB_UPDATE on the same
		/// command.
		/// </summary>
		public FacileJson<TrasportiDb> Patch(int id, [FromBody]GenericJson value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    FacileJson<TrasportiDb> ret = new FacileJson<TrasportiDb>();
                    TrasportiDb item = new TrasportiDb();
                    if (!TrasportiDb.Search(ref cmd, id, ref item))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    DbUtils.MapField(ref item, value.Data[0]);
                    if (item.tra_codice != id)
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                    // Normalisation runs after the merge, so a description the client did not send
                    // is still uppercased and trimmed before the write.
                    item.tra_desc = (item.tra_desc ?? string.Empty).ToUpper().Trim();
                    if (string.IsNullOrWhiteSpace(item.tra_desc))
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                    object k = null;
                    DbUtils.SqlWrite<TrasportiDb, object>(ref cmd, TrasportiDb.Write, DbMessage.DB_UPDATE, ref item, ref k);
                    if (ret.Data == null)
                        ret.Data = new List<TrasportiDb>();
                    ret.Data.Add(item);
                    ret.RecordsTotal++;

                    conn.Close();

                    return ret;
                }
            }
            catch (RsaException fe)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, fe.GetError(), fe.Message, fe.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbcEx)
            {
                int err = 0;
                if (odbcEx.Errors.Count > 0)
                    err = odbcEx.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException respEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + respEx.GetType().FullName + ": " + respEx.Message + "\n" + respEx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }

		// DELETE api/<controller>/5
        public void Delete(int id)
        {
            // Deletes by code after confirming the row exists, answering 404 otherwise. On success
            // it returns no body.
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    TrasportiDb item = new TrasportiDb();
                    if (!TrasportiDb.Search(ref cmd, id, ref item))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    object l = null;
                    // DB_DELETE goes through the same TrasportiDb.Write callback that inserts and
                    // updates use.
                    DbUtils.SqlWrite<TrasportiDb, object>(ref cmd, TrasportiDb.Write, DbMessage.DB_DELETE, ref item, ref l);

                    conn.Close();
                }
            }
            catch (RsaException e)
            {
                // An RsaException carrying CancelErr becomes a 403 instead of a 500. This is the
                // only action that handles that error code separately.
                if (e.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, ex);
                }
                else
                {
                    RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                }
            }
            catch (OdbcException odbcEx)
            {
                int err = 0;
                if (odbcEx.Errors.Count > 0)
                    err = odbcEx.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcEx.Message, odbcEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException respEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + respEx.GetType().FullName + ": " + respEx.Message + "\n" + respEx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }
    }
}
