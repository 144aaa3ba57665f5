/*
 * Exposes read, write and sync endpoints over the admin.stagioni table through ODBC, returning
 * StagioniDb rows in a FacileJson envelope whose Data list and RecordsTotal count are filled
 * together. Read actions build SQL text, pass it through QueryAdapt together with paging values,
 * and copy each row into a new StagioniDb via SqlRead. Write actions first check the envelope,
 * then normalise sta_desc to trimmed upper case and hand each record to SqlWrite with an operation
 * constant. New codes come from the current maximum sta_codice plus one, both in Blank and in
 * Post. Every action converts RsaException, OdbcException and other exceptions into an HTTP error
 * carrying an RsaResponse, while an HttpResponseException raised inside the try is logged and
 * rethrown unchanged.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Extensions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;
using static FacileWebApiService.Helpers.DbMessage;
using static FacileWebApiService.Extensions.StringExtensions;
using static FacileWebApiService.Helpers.DbUtils;
using static FacileWebApiService.Helpers.ExceptionsType;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Allows cross-origin calls from any origin, with any header and any HTTP method, for every
    /// action of this controller.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class StagioniController : RsaApiController
    {
        /// <summary>
        /// Restituzione di un oggetto riga vuota
        /// </summary>
        [HttpGet]
        public FacileJson<StagioniDb> Blank()
        {
            // Returns a template row whose only set field is the next free code, so a client can
            // preview the code that an insert would get.
            try
            {
                // GetConnectionString(0) is used by every action here, so all of them work against
                // the same connection string.
                using (OdbcConnection con = new OdbcConnection(GetConnectionString(0)))
                {
                    con.Open();
                    // An aggregate with no GROUP BY yields exactly one row. COALESCE turns the
                    // NULL maximum of an empty table into 0.
                    OdbcCommand lc = new OdbcCommand
                    {
                        Connection = con,
                        CommandText = QueryAdapt(@"SELECT COALESCE(MAX(sta_codice),0) as codice FROM admin.stagioni", 0, 0)
                    };
                    // Data is created lazily on the first row, so an empty result keeps whatever
                    // Data the envelope starts with.
                    FacileJson<StagioniDb> l = new FacileJson<StagioniDb>();
                    OdbcDataReader dar = lc.ExecuteReader();
                    while (dar.Read())
                    {
                        StagioniDb d = new StagioniDb();
                        // Next code is max + 1. For example, an empty table gives 0 + 1 = 1, and a
                        // highest code of 7 gives 8.
                        d.sta_codice = 1 + dar.GetInt32(dar.GetOrdinal("codice"));
                        l.Data ??= new List<StagioniDb>();
                        l.Data.Add(d);
                        // RecordsTotal counts the rows actually added, here one.
                        l.RecordsTotal += 1;
                    }
                    dar.Close();
                    con.Close();
                    return l;
                }
            }
            catch (RsaException rex)
            {
                // Library errors keep their own error number and stack trace, but they still map
                // to HTTP 500.
                RsaResponse err = new RsaResponse(RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbcex)
            {
                // NativeError comes from the first entry in the ODBC error collection. If the
                // collection is empty, the code stays 0.
                int num = 0;
                if (odbcex.Errors.Count > 0)
                    num = odbcex.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ODBC_EXCEPTION, num, odbcex.Message, odbcex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpex)
            {
                // This clause comes before the general Exception clause. Because of that, a 400 or
                // 404 built inside the try keeps its status and is only logged, instead of being
                // wrapped into a 500.
                Log.Error($"Generata HttpResponseException non gestita : {httpex.GetType().FullName}: {httpex.Message}\n{httpex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is reported with error number 0 under the generic category.
                RsaResponse err = new RsaResponse(GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
        /// <summary>
        /// There is no verb attribute on this action, so Web API's naming convention treats it as a
        /// GET because its name starts with Get.
        /// </summary>
        [Route("api/stagioni/get")]
        public FacileJson<StagioniDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                // The filter text is placed into the WHERE clause verbatim, so it must pass
                // SqlDangerCheck first. On failure, the RsaException is caught below and becomes a
                // 500, not a 400.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection con = new OdbcConnection(GetConnectionString(0)))
                {
                    FacileJson<StagioniDb> j = new FacileJson<StagioniDb>();
                    con.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = con
                    };
                    // The search text is upper-cased and passed through SqlQuote once, and the
                    // result is reused in both the count query and the page query.
                    string search_s = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();
                    string str;
                    long rowsnum = 0;
                    // The count query uses exactly the same WHERE clause as the page query but
                    // takes no paging values. When inlinecount is set, RecordsTotal therefore
                    // reports every matching row, not just the page size.
                    if (inlinecount)
                    {
                        str = "SELECT COUNT(*) FROM admin.stagioni";
                        // The condition sta_codice > 0 is always applied, so rows with a code of
                        // zero or below never appear in the list or the count.
                        if (string.IsNullOrWhiteSpace(filter))
                            str += " WHERE sta_codice > 0";
                        else
                            str += $" WHERE sta_codice > 0 AND ({filter})";
                        // The search is compared against the description and against the code
                        // rendered as trimmed text. Both comparisons use LIKE with the value
                        // exactly as quoted.
                        if (!string.IsNullOrWhiteSpace(search))
                            str += $" AND (sta_desc LIKE {search_s} OR TRIM(CAST(sta_codice AS VARCHAR(15))) LIKE {search_s})";
                        cmd.CommandText = QueryAdapt(str, 0, 0);
                        // ExecuteScalar returns the single COUNT value, which Convert.ToInt64
                        // widens to long whatever numeric type the driver reports.
                        rowsnum = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                    // The page query's WHERE clause is rebuilt here and must stay in step with the
                    // count query above, or the totals will stop matching the pages.
                    str = "SELECT * FROM admin.stagioni";
                    if (string.IsNullOrWhiteSpace(filter))
                        str += " WHERE sta_codice > 0";
                    else
                        str += $" WHERE sta_codice > 0 AND ({filter})";
                    if (!string.IsNullOrWhiteSpace(search))
                        str += $" AND (sta_desc LIKE {search_s} OR TRIM(CAST(sta_codice AS VARCHAR(15))) LIKE {search_s})";
                    // An empty orderby sorts by code. A non-empty orderby is appended only if
                    // IsOrderByList accepts it. Otherwise the request fails with 400, which passes
                    // through the HttpResponseException clause.
                    if (string.IsNullOrWhiteSpace(orderby))
                        str += " ORDER BY sta_codice";
                    else if (orderby.IsOrderByList())
                        str += " ORDER BY " + orderby;
                    else
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                    // Only this page query receives top and skip. The count query was adapted with
                    // 0, 0.
                    cmd.CommandText = QueryAdapt(str, top, skip);
                    OdbcDataReader dar = cmd.ExecuteReader();
                    while (dar.Read())
                    {
                        StagioniDb s = new StagioniDb();
                        // SqlRead fills the new StagioniDb from the reader's current row.
                        SqlRead(ref dar, ref s);
                        j.Data ??= new List<StagioniDb>();
                        j.Data.Add(s);
                        j.RecordsTotal += 1;
                    }
                    dar.Close();
                    con.Close();
                    // The per-row tally is replaced by the full count only when inlinecount asked
                    // for it. Otherwise RecordsTotal equals the number of rows returned.
                    if (inlinecount)
                        j.RecordsTotal = rowsnum;
                    return j;
                }
            }
            catch (RsaException rex)
            {
                // Includes the RsaException from the SqlDangerCheck rejection above.
                RsaResponse err = new RsaResponse(RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbcex)
            {
                int num = 0;
                if (odbcex.Errors.Count > 0)
                    num = odbcex.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ODBC_EXCEPTION, num, odbcex.Message, odbcex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {httpex.GetType().FullName}: {httpex.Message}\n{httpex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse err = new RsaResponse(GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
        /// <summary>
        /// Looks up one season by code through StagioniDb.Search. No connection is opened here; the
        /// command starts as null.
        /// </summary>
        [HttpGet]
        [Route("api/stagioni/get/{codice}")]
        public FacileJson<StagioniDb> Get(int codice)
        {
            try
            {
                FacileJson<StagioniDb> l = new FacileJson<StagioniDb>();
                StagioniDb d = new StagioniDb();
                OdbcCommand? cmd = null;
                // A missing code does not raise 404 here, unlike Patch and Delete. The response is
                // simply an envelope with no rows added.
                if (StagioniDb.Search(ref cmd, codice, ref d))
                {
                    l.Data ??= new List<StagioniDb>();
                    l.Data.Add(d);
                    l.RecordsTotal += 1;
                }
                return l;
            }
            catch (RsaException rex)
            {
                // Same error mapping as the other actions.
                RsaResponse err = new RsaResponse(RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbcex)
            {
                // Only the first ODBC error's native code is kept.
                int num = 0;
                if (odbcex.Errors.Count > 0)
                    num = odbcex.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ODBC_EXCEPTION, num, odbcex.Message, odbcex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpex)
            {
                // Logged and rethrown so the original HTTP status reaches the caller.
                Log.Error($"Generata HttpResponseException non gestita : {httpex.GetType().FullName}: {httpex.Message}\n{httpex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Unexpected failures become 500 with error number 0.
                RsaResponse err = new RsaResponse(GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
        /// <summary>
        /// The four routes let limit, offset and the change date be given as path segments from
        /// left to right, so a date can only be given together with a limit and an offset.
        /// </summary>
        [HttpGet]
        [Route("api/stagioni/getforsync")]
        [Route("api/stagioni/getforsync/{limit}")]
        [Route("api/stagioni/getforsync/{limit}/{offset}")]
        [Route("api/stagioni/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<StagioniDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                // Returns rows for synchronisation. With a date, it returns rows changed at or
                // after that instant; without one, it returns the whole table.
                using (OdbcConnection con = new OdbcConnection(GetConnectionString(0)))
                {
                    con.Open();
                    OdbcCommand lc = new OdbcCommand
                    {
                        Connection = con
                    };
                    FacileJson<StagioniDb> j = new FacileJson<StagioniDb>();
                    // The date is bound as an ODBC positional parameter for the ? marker, not
                    // spliced into the text. Results are ordered by sta_last_update so a caller
                    // can page through changes in time order.
                    if (data != null)
                    {
                        lc.CommandText = QueryAdapt(@"SELECT * FROM admin.stagioni WHERE sta_last_update >= ? ORDER BY sta_last_update", limit, offset);
                        // The parameter collection is cleared before binding, so exactly one value
                        // matches the single marker.
                        lc.Parameters.Clear();
                        lc.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        // Unlike GetList, this query applies no sta_codice > 0 condition, so every
                        // row is included.
                        lc.CommandText = QueryAdapt(@"SELECT * FROM admin.stagioni ORDER BY sta_codice", limit, offset);
                        lc.Parameters.Clear();
                    }
                    // RecordsTotal here is always the number of rows in this page, because no
                    // count query is run.
                    OdbcDataReader dar = lc.ExecuteReader();
                    while (dar.Read())
                    {
                        StagioniDb s = new StagioniDb();
                        SqlRead(ref dar, ref s);
                        j.Data ??= new List<StagioniDb>();
                        j.Data.Add(s);
                        j.RecordsTotal += 1;
                    }
                    dar.Close();
                    con.Close();
                    return j;
                }
            }
            catch (RsaException rex)
            {
                // Library errors map to 500.
                RsaResponse err = new RsaResponse(RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbcex)
            {
                // First native ODBC code, or 0.
                int num = 0;
                if (odbcex.Errors.Count > 0)
                    num = odbcex.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ODBC_EXCEPTION, num, odbcex.Message, odbcex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpex)
            {
                // Preserves HTTP exceptions raised inside the try.
                Log.Error($"Generata HttpResponseException non gestita : {httpex.GetType().FullName}: {httpex.Message}\n{httpex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Generic failures map to 500.
                RsaResponse err = new RsaResponse(GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
        /// <summary>
        /// Writes a batch received from synchronisation and reports one result per input record.
        /// </summary>
        [HttpPost]
        [Route("api/stagioni/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<StagioniDb> value)
        {
            // These envelope checks sit outside the try, so their 400 responses are neither logged
            // nor caught. Data.Count must equal RecordsTotal, for example 3 records declared as 3.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                using (OdbcConnection con = new OdbcConnection(GetConnectionString(0)))
                {
                    con.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = con
                    };
                    FacileJson<TableSync> l = new FacileJson<TableSync>();
                    // A single command object is reused for every record in the batch, on the one
                    // open connection.
                    foreach (StagioniDb d in value.Data)
                    {
                        StagioniDb w = d;
                        TableSync s = new TableSync();
                        // The code is copied before the write so the result entry identifies the
                        // record even if the write fails.
                        s.codice = w.sta_codice;
                        try
                        {
                            object o = null;
                            // The record is written with DB_BULK_INS as it arrives: its code is
                            // not renumbered and its description is not normalised, unlike Post.
                            SqlWrite(ref cmd, StagioniDb.Write, DB_BULK_INS, ref w, ref o);
                        }
                        catch (RsaException rex)
                        {
                            // Per-record failures are stored on that record's result instead of
                            // aborting the batch, so later records are still attempted.
                            s.ex = new RsaResponse(RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace(), null, null, null);
                        }
                        catch (OdbcException odbcex)
                        {
                            // Uses the first native ODBC code, or 0 if there is none.
                            int num = 0;
                            if (odbcex.Errors.Count > 0)
                                num = odbcex.Errors[0].NativeError;
                            s.ex = new RsaResponse(ODBC_EXCEPTION, num, odbcex.Message, odbcex.StackTrace, null, null, null);
                        }
                        catch (Exception ex)
                        {
                            // Any other failure on this record is kept with error number 0.
                            s.ex = new RsaResponse(GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                        }
                        finally
                        {
                            // The finally block adds the result whether the write succeeded or
                            // failed. The output therefore has one entry per input record, in
                            // input order, and RecordsTotal equals the input count.
                            l.Data ??= new List<TableSync>();
                            l.Data.Add(s);
                            l.RecordsTotal += 1;
                        }
                    }
                    // Errors outside the loop, such as opening the connection, still fall through
                    // to the outer clauses and fail the whole request.
                    con.Close();
                    return l;
                }
            }
            catch (RsaException rex)
            {
                // Library errors outside the per-record loop map to 500.
                RsaResponse err = new RsaResponse(RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbcex)
            {
                // First native ODBC code, or 0.
                int num = 0;
                if (odbcex.Errors.Count > 0)
                    num = odbcex.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ODBC_EXCEPTION, num, odbcex.Message, odbcex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpex)
            {
                // Rethrown unchanged.
                Log.Error($"Generata HttpResponseException non gestita : {httpex.GetType().FullName}: {httpex.Message}\n{httpex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Generic failures map to 500.
                RsaResponse err = new RsaResponse(GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
        /// <summary>
        /// Inserts new seasons and assigns their codes on the server. Any sta_codice sent by the
        /// client is overwritten.
        /// </summary>
        public FacileJson<StagioniDb> Post([FromBody] FacileJson<StagioniDb> value)
        {
            // Checked outside the try, so these 400s are not logged.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                using (OdbcConnection con = new OdbcConnection(GetConnectionString(0)))
                {
                    con.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = con,
                        CommandText = QueryAdapt(@"SELECT COALESCE(MAX(sta_codice),0) FROM admin.stagioni", 0, 0)
                    };
                    // The current maximum is read once before the loop. Codes for the batch are
                    // then assigned consecutively from it.
                    long num = Convert.ToInt64(cmd.ExecuteScalar());
                    FacileJson<StagioniDb> l = new FacileJson<StagioniDb>();
                    foreach (StagioniDb d in value.Data)
                    {
                        object o = null;
                        StagioniDb w = d;
                        // Example: with a maximum of 5 and three valid records, the codes become
                        // 6, 7 and 8.
                        w.sta_codice = 1 + (int)num;
                        // A null description becomes empty, then is upper-cased and trimmed before
                        // the emptiness test.
                        w.sta_desc = (w.sta_desc ?? "").ToUpper().Trim();
                        if (string.IsNullOrWhiteSpace(w.sta_desc))
                        {
                            // A lone record with an empty description is rejected with 400. In a
                            // larger batch such records are skipped silently, are left out of the
                            // response, and do not use up a code.
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                        }
                        else
                        {
                            // DB_INSERT writes the record through the shared command.
                            SqlWrite(ref cmd, StagioniDb.Write, DB_INSERT, ref w, ref o);
                            // The next code is taken from the record after the write, so the
                            // following record continues from whatever code this one ended with.
                            num = w.sta_codice;
                            // Only records actually inserted are returned, so RecordsTotal may be
                            // less than the input count.
                            l.Data ??= new List<StagioniDb>();
                            l.Data.Add(w);
                            l.RecordsTotal += 1;
                        }
                    }
                    con.Close();
                    return l;
                }
            }
            catch (RsaException rex)
            {
                // Library errors map to 500.
                RsaResponse err = new RsaResponse(RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbcex)
            {
                // First native ODBC code, or 0.
                int num = 0;
                if (odbcex.Errors.Count > 0)
                    num = odbcex.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ODBC_EXCEPTION, num, odbcex.Message, odbcex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpex)
            {
                // Lets the empty-description 400 through with its status.
                Log.Error($"Generata HttpResponseException non gestita : {httpex.GetType().FullName}: {httpex.Message}\n{httpex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Generic failures map to 500.
                RsaResponse err = new RsaResponse(GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
        /// <summary>
        /// Replaces one season in full. No connection is opened here; SqlWrite is called without a
        /// command.
        /// </summary>
        public FacileJson<StagioniDb> Put(int id, [FromBody] FacileJson<StagioniDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // Exactly one record is accepted, and it must agree with the declared RecordsTotal.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
                FacileJson<StagioniDb> l = new FacileJson<StagioniDb>();
                StagioniDb s = value.Data[0];
                // The code in the body must equal the route id, so a code cannot be changed
                // through this route.
                if (s.sta_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                // The description is normalised in the same way as in Post, and an empty result is
                // rejected.
                s.sta_desc = (s.sta_desc ?? "").ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(s.sta_desc))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                object o = null;
                // Unlike Patch and Delete, there is no lookup first, so what happens when the code
                // does not exist depends on SqlWrite.
                SqlWrite(StagioniDb.Write, DB_UPDATE, ref s, ref o);
                l.Data ??= new List<StagioniDb>();
                l.Data.Add(s);
                l.RecordsTotal += 1;
                // Returns the record as written, with its normalised description.
                return l;
            }
            catch (RsaException rex)
            {
                // Library errors map to 500.
                RsaResponse err = new RsaResponse(RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbcex)
            {
                // First native ODBC code, or 0.
                int num = 0;
                if (odbcex.Errors.Count > 0)
                    num = odbcex.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ODBC_EXCEPTION, num, odbcex.Message, odbcex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpex)
            {
                // The id-mismatch and empty-description 400s pass through here.
                Log.Error($"Generata HttpResponseException non gestita : {httpex.GetType().FullName}: {httpex.Message}\n{httpex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Generic failures map to 500.
                RsaResponse err = new RsaResponse(GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
        /// <summary>
        /// Partially updates one season. The stored row is loaded first, and the submitted data is
        /// then applied to it.
        /// </summary>
        public FacileJson<StagioniDb> Patch(int id, [FromBody] GenericJson value)
        {
            // The same single-record envelope checks as Put, outside the try.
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
                using (OdbcConnection con = new OdbcConnection(GetConnectionString(0)))
                {
                    con.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = con
                    };
                    FacileJson<StagioniDb> l = new FacileJson<StagioniDb>();
                    StagioniDb db = new StagioniDb();
                    // An unknown id gives 404 before any data is applied.
                    if (!StagioniDb.Search(ref cmd, id, ref db))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    // MapField copies the submitted data onto the loaded record, so sta_codice is
                    // checked afterwards in case the body changed it.
                    MapField(ref db, value.Data[0]);
                    if (db.sta_codice != id)
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                    // The merged description is normalised, so a patch that leaves it empty is
                    // rejected with 400.
                    db.sta_desc = (db.sta_desc ?? "").ToUpper().Trim();
                    if (string.IsNullOrWhiteSpace(db.sta_desc))
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                    object o = null;
                    // The update goes through the same command that Search used.
                    SqlWrite(ref cmd, StagioniDb.Write, DB_UPDATE, ref db, ref o);
                    l.Data ??= new List<StagioniDb>();
                    l.Data.Add(db);
                    l.RecordsTotal += 1;
                    // Returns the merged, normalised record.
                    con.Close();
                    return l;
                }
            }
            catch (RsaException rex)
            {
                // Library errors map to 500.
                RsaResponse err = new RsaResponse(RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbcex)
            {
                // First native ODBC code, or 0.
                int num = 0;
                if (odbcex.Errors.Count > 0)
                    num = odbcex.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ODBC_EXCEPTION, num, odbcex.Message, odbcex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpex)
            {
                // The 404 and 400 responses raised above pass through here unchanged.
                Log.Error($"Generata HttpResponseException non gestita : {httpex.GetType().FullName}: {httpex.Message}\n{httpex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Generic failures map to 500.
                RsaResponse err = new RsaResponse(GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
        /// <summary>
        /// Deletes one season by code. It returns nothing on success, and 404 if the code is not
        /// found.
        /// </summary>
        public void Delete(int id)
        {
            try
            {
                using (OdbcConnection con = new OdbcConnection(GetConnectionString(0)))
                {
                    con.Open();
                    OdbcCommand l = new OdbcCommand
                    {
                        Connection = con
                    };
                    StagioniDb s = new StagioniDb();
                    // The row is loaded first, so the delete receives the full stored record and
                    // not just the id.
                    if (!StagioniDb.Search(ref l, id, ref s))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    object o = null;
                    // DB_DELETE runs through the same command that performed the lookup.
                    SqlWrite(ref l, StagioniDb.Write, DB_DELETE, ref s, ref o);
                    con.Close();
                }
            }
            catch (RsaException rex)
            {
                // Only for this action, an RsaException carrying CancelErr is reported as 403
                // Forbidden. Every other library error is reported as 500.
                if (rex.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse err1 = new RsaResponse(RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace(), null, null, null);
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, err1);
                }
                // Other library errors map to 500.
                RsaResponse err = new RsaResponse(RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbcex)
            {
                // First native ODBC code, or 0.
                int num = 0;
                if (odbcex.Errors.Count > 0)
                    num = odbcex.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ODBC_EXCEPTION, num, odbcex.Message, odbcex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpex)
            {
                // The 404 from the lookup keeps its status.
                Log.Error($"Generata HttpResponseException non gestita : {httpex.GetType().FullName}: {httpex.Message}\n{httpex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Generic failures map to 500.
                RsaResponse err = new RsaResponse(GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
    }
}
