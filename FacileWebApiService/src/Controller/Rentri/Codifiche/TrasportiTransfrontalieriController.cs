/*
 * Exposes the rows of admin.trasp_transf over HTTP. The actions cover a blank template, a filtered
 * and paged list, a lookup by id, a batch export and a batch import for sync, insert, full update,
 * partial update and delete. Reads go through DbUtils.SqlRead or
 * TrasportiTransfrontalieriDb.Search, and writes go through DbUtils.SqlWrite with
 * TrasportiTransfrontalieriDb.Write and a DbMessage operation. Each reply is a FacileJson whose
 * Data list is created on first add and whose RecordsTotal counts the items. Each action ends with
 * the same catch chain: RsaException, OdbcException and other exceptions become an RsaResponse
 * sent as HTTP 500, and HttpResponseException is logged and rethrown unchanged, with Delete
 * mapping one RsaException code to 403.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri;
using OdbcConnection = System.Data.Odbc.OdbcConnection;
using OdbcException = System.Data.Odbc.OdbcException;

namespace FacileWebApiService.Controller.Rentri.Codifiche
{
    /// <summary>
    /// Cross-origin calls are accepted from any origin, with any header and any method, for every
    /// action here. CreateHttpResponseException, used by each catch clause and each validation, is
    /// called unqualified and so comes from RsaApiController or one of its ancestors.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class TrasportiTransfrontalieriController : RsaApiController
    {
        /// <summary>
        /// Returns a reply holding one default-constructed item with RecordsTotal 1, so a client
        /// gets a template record. No query is run in this method.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/trasporti-transfrontalieri/blank")]
        public FacileJson<TrasportiTransfrontalieriDb> Blank()
        {
            try
            {
                var fj = new FacileJson<TrasportiTransfrontalieriDb>();
                var item = new TrasportiTransfrontalieriDb();
                // The Data list is created only when missing, so this works whether or not the
                // FacileJson constructor sets it. The same guard appears before every Add in this
                // class.
                if (fj.Data == null) fj.Data = new List<TrasportiTransfrontalieriDb>();
                fj.Data.Add(item);
                // RecordsTotal is raised together with each Add so it stays equal to Data.Count.
                // The write actions reject input where the two differ.
                fj.RecordsTotal++;
                return fj;
            }
            catch (RsaException rsaEx)
            {
                var rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                    rsaEx.GetStackTrace());
                // A domain error keeps its own error code, message and stack trace in the
                // RsaResponse, but the HTTP status is always 500 here.
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException odbce)
            {
                var code = 0;
                // The ODBC native error of the first reported error becomes the response code, and
                // 0 is used when the driver reported no error records.
                if (odbce.Errors.Count > 0) code = odbce.Errors[0].NativeError;
                var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException httpex)
            {
                // This clause must stay before catch (Exception). Without it, a deliberate 400 or
                // 404 thrown inside the try would be rewrapped as a 500. Here it is only logged
                // and rethrown with its original status.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " +
                                  httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                var rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Carries no verb attribute, so Web API picks the verb from the Get name prefix. top and
        /// skip page the rows, orderby sorts them, search matches code or name, filter adds raw SQL
        /// conditions, and inlinecount asks for the total number of matches.
        /// </summary>
        [Route("api/rentri/trasporti-transfrontalieri/get")]
        public FacileJson<TrasportiTransfrontalieriDb> GetList(int top = 0, int skip = 0, string orderby = "",
            string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                // filter is put into the WHERE clause as SQL text. When SqlDangerCheck returns
                // true the request stops with an RsaException, which the catch chain turns into a
                // 500 rather than a 400.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (var conDb = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    var fj = new FacileJson<TrasportiTransfrontalieriDb>();
                    conDb.Open();
                    var cmd = new OdbcCommand {Connection = conDb};
                    // An empty s means no search clause is added. Otherwise the uppercased, quoted
                    // term is compared with UPPER(ttt_name) and UPPER(ttt_code), so the match
                    // ignores case.
                    var s = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);
                    // count stays 0 unless inlinecount is set, and it is only used when
                    // inlinecount is set.
                    long count = 0;
                    string sqlCount;
                    // The count query repeats the exact WHERE conditions of the row query but
                    // without ORDER BY or paging. It therefore gives the number of all matches,
                    // not the size of the page.
                    if (inlinecount)
                    {
                        sqlCount = "SELECT COUNT(*) FROM admin.trasp_transf";
                        // The ttt_id <> 0 condition is always present. The row with id 0 is never
                        // listed, and every later condition can simply start with AND.
                        if (string.IsNullOrWhiteSpace(filter)) sqlCount += " WHERE ttt_id <> 0";
                        else sqlCount += " WHERE ttt_id <> 0 AND (" + filter + ")";
                        if (!string.IsNullOrWhiteSpace(s))
                            sqlCount += " AND (UPPER(ttt_name) LIKE " + s + " OR UPPER(ttt_code) LIKE " + s + ")";
                        cmd.CommandText = DbUtils.QueryAdapt(sqlCount);
                        // QueryAdapt gets no paging values here, and the scalar result is
                        // converted to a long.
                        count = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    // Any condition added or changed here must also be added to the count query
                    // above. Otherwise RecordsTotal and the listed rows would disagree.
                    var sql = "SELECT * FROM admin.trasp_transf";
                    if (string.IsNullOrWhiteSpace(filter)) sql += " WHERE ttt_id <> 0";
                    else sql += " WHERE ttt_id <> 0 AND (" + filter + ")";
                    if (!string.IsNullOrWhiteSpace(s))
                        sql += " AND (UPPER(ttt_name) LIKE " + s + " OR UPPER(ttt_code) LIKE " + s + ")";
                    // Without orderby, rows are sorted by ttt_id. A custom orderby must be a
                    // comma-separated list of word or dotted names, each with an optional ASC or
                    // DESC in any case. For example, "ttt_code desc, ttt_id" passes, while
                    // "LOWER(ttt_name)" fails because parentheses aren't allowed. A failure gives
                    // a 400 that passes through the HttpResponseException clause.
                    if (string.IsNullOrWhiteSpace(orderby)) sql += " ORDER BY ttt_id";
                    else if (!Regex.IsMatch(orderby,
                                 @"^\s*[\w.]+(\s+(ASC|DESC))?(\s*,\s*[\w.]+(\s+(ASC|DESC))?)*\s*$",
                                 RegexOptions.IgnoreCase))
                        throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Ordinamento non valido");
                    else sql += " ORDER BY " + orderby;
                    // Paging is handed to QueryAdapt only for the row query. How a 0 top or skip
                    // is treated is decided there.
                    cmd.CommandText = DbUtils.QueryAdapt(sql, top, skip);
                    var dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        var item = new TrasportiTransfrontalieriDb();
                        // The reader and a fresh item are passed by reference so SqlRead can fill
                        // the item from the current row.
                        DbUtils.SqlRead(ref dr, ref item);
                        if (fj.Data == null) fj.Data = new List<TrasportiTransfrontalieriDb>();
                        fj.Data.Add(item);
                        // While reading, RecordsTotal counts the returned rows. With inlinecount
                        // it is replaced below by the total number of matches.
                        fj.RecordsTotal++;
                    }

                    dr.Close();
                    conDb.Close();
                    // For example, with 250 matching rows and top 20, Data holds 20 items but
                    // RecordsTotal reports 250. Without inlinecount it would report 20.
                    if (inlinecount)
                        fj.RecordsTotal = count;
                    return fj;
                }
            }
            catch (RsaException rsaEx)
            {
                var rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                    rsaEx.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException odbce)
            {
                var code = 0;
                if (odbce.Errors.Count > 0) code = odbce.Errors[0].NativeError;
                var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException httpex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " +
                                  httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                var rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Looks up one record by id. Search gets a null command by reference, so no connection is
        /// opened in this method. When nothing is found the reply is empty with status 200, not the
        /// 404 that Patch and Delete return.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/trasporti-transfrontalieri/get/{codice}")]
        public FacileJson<TrasportiTransfrontalieriDb> Get(int codice)
        {
            try
            {
                var fj = new FacileJson<TrasportiTransfrontalieriDb>();
                var item = new TrasportiTransfrontalieriDb();
                OdbcCommand cmd = null;
                // Only a true result adds the item. On false, Data may stay null and RecordsTotal
                // stays unchanged.
                if (TrasportiTransfrontalieriDb.Search(ref cmd, codice, ref item))
                {
                    if (fj.Data == null) fj.Data = new List<TrasportiTransfrontalieriDb>();
                    fj.Data.Add(item);
                    fj.RecordsTotal++;
                }

                return fj;
            }
            catch (RsaException rsaEx)
            {
                var rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                    rsaEx.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException odbce)
            {
                var code = 0;
                if (odbce.Errors.Count > 0) code = odbce.Errors[0].NativeError;
                var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException httpex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " +
                                  httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                var rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// The four routes make limit, offset and data optional trailing path segments, for example
        /// getforsync/100/200. Unlike GetList, there is no ttt_id &lt;&gt; 0 condition, so the row
        /// with id 0 is included.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/trasporti-transfrontalieri/getforsync")]
        [Route("api/rentri/trasporti-transfrontalieri/getforsync/{limit}")]
        [Route("api/rentri/trasporti-transfrontalieri/getforsync/{limit}/{offset}")]
        [Route("api/rentri/trasporti-transfrontalieri/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<TrasportiTransfrontalieriDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (var conDb = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    var fj = new FacileJson<TrasportiTransfrontalieriDb>();
                    conDb.Open();
                    var cmd = new OdbcCommand {Connection = conDb};
                    // With a date, only rows with ttt_last_update at or after it are returned,
                    // ordered by that column. Without one, all rows are returned by ttt_id. Both
                    // orders keep limit and offset paging stable.
                    if (data != null)
                    {
                        cmd.CommandText = DbUtils.QueryAdapt(
                            "SELECT * FROM admin.trasp_transf WHERE ttt_last_update >= ? ORDER BY ttt_last_update",
                            limit, offset);
                        // ODBC binds ? placeholders by position, so the collection must hold
                        // exactly one value for the single placeholder. The name "data" plays no
                        // part in the binding.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data;
                    }
                    else
                    {
                        cmd.CommandText =
                            DbUtils.QueryAdapt("SELECT * FROM admin.trasp_transf ORDER BY ttt_id", limit, offset);
                        // The query without a date has no placeholder, so no parameter may remain
                        // bound.
                        cmd.Parameters.Clear();
                    }

                    var dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        var item = new TrasportiTransfrontalieriDb();
                        DbUtils.SqlRead(ref dr, ref item);
                        if (fj.Data == null) fj.Data = new List<TrasportiTransfrontalieriDb>();
                        fj.Data.Add(item);
                        fj.RecordsTotal++;
                    }

                    dr.Close();
                    conDb.Close();
                    // No count query runs, so RecordsTotal is the number of rows in this batch
                    // only.
                    return fj;
                }
            }
            catch (RsaException rsaEx)
            {
                var rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                    rsaEx.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException odbce)
            {
                var code = 0;
                if (odbce.Errors.Count > 0) code = odbce.Errors[0].NativeError;
                var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException httpex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " +
                                  httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Bulk-inserts the received records with DB_BULK_INS. A failure on one record is recorded
        /// in its TableSync entry instead of ending the request. The reply has one entry per input
        /// record, in input order, with codice set to its ttt_id.
        /// </summary>
        [HttpPost]
        [Route("api/rentri/trasporti-transfrontalieri/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<TrasportiTransfrontalieriDb> value)
        {
            // These checks run before the try, so their 400 responses skip the logging in the
            // HttpResponseException clause.
            if (value == null) throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");
            // The declared count must match the list. For example, 3 items with RecordsTotal 2
            // give a 400.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest,
                    "Il numero di record non corrispondente");
            try
            {
                using (var conDb = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conDb.Open();
                    // One open connection and one command are reused for every record in the loop.
                    var cmd = new OdbcCommand {Connection = conDb};
                    var fj = new FacileJson<TableSync>();
                    foreach (var item in value.Data)
                    {
                        // A foreach iteration variable cannot be passed by ref, so the item is
                        // copied into a local for SqlWrite.
                        var x = item;
                        // codice is set before the write so that a record that fails can still be
                        // identified in the reply.
                        var ts = new TableSync {codice = x.ttt_id};
                        try
                        {
                            // wBefore starts as null and is passed by reference together with the
                            // two false flags. This is the same call shape that Post and Patch use
                            // with their own DbMessage.
                            object wBefore = null;
                            DbUtils.SqlWrite(ref cmd, TrasportiTransfrontalieriDb.Write, DbMessage.DB_BULK_INS,
                                ref x, ref wBefore, false, false);
                        }
                        catch (RsaException rsaEx)
                        {
                            // Each catch stores the error in ts.ex and lets the loop continue with
                            // the next record.
                            ts.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                                rsaEx.GetStackTrace());
                        }
                        catch (OdbcException odbce)
                        {
                            var code = 0;
                            if (odbce.Errors.Count > 0) code = odbce.Errors[0].NativeError;
                            ts.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, odbce.Message, odbce.StackTrace);
                        }
                        catch (Exception e)
                        {
                            ts.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                        }
                        finally
                        {
                            // Running in finally, this adds ts whether the write succeeded or
                            // failed, so the reply count always equals the input count. ts.ex is
                            // left unset for records written without error.
                            if (fj.Data == null) fj.Data = new List<TableSync>();
                            fj.Data.Add(ts);
                            fj.RecordsTotal++;
                        }
                    }
                    conDb.Close();
                    return fj;
                }
            }
            catch (RsaException rsaEx)
            {
                var rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                    rsaEx.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException odbce)
            {
                var code = 0;
                if (odbce.Errors.Count > 0) code = odbce.Errors[0].NativeError;
                var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException httpex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " +
                                  httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                var rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Inserts each received record with DB_INSERT after trimming its code and name. A record
        /// with a blank code or name is skipped in a batch but rejected with 400 when it is the
        /// only one. For example, 3 records where the second has a blank name give a reply of 2
        /// records with RecordsTotal 2.
        /// </summary>
        [HttpPost]
        [Route("api/rentri/trasporti-transfrontalieri/post")]
        public FacileJson<TrasportiTransfrontalieriDb> Post([FromBody] FacileJson<TrasportiTransfrontalieriDb> value)
        {
            if (value == null) throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest,
                    "Il numero di record non corrispondente");
            try
            {
                using (var conDb = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conDb.Open();
                    var cmd = new OdbcCommand {Connection = conDb};
                    var fj = new FacileJson<TrasportiTransfrontalieriDb>();
                    foreach (var item in value.Data)
                    {
                        object wBefore = null;
                        var x = item;
                        // A null value becomes empty before trimming, so "  AB " is stored as "AB"
                        // and a value made only of spaces becomes blank and fails the check below.
                        x.ttt_code = (x.ttt_code ?? string.Empty).Trim();
                        x.ttt_name = (x.ttt_name ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(x.ttt_code))
                        {
                            // Only a single-record request reports the blank code as a 400
                            // ("Codice vuoto"). In a batch the record is dropped without any
                            // notice in the reply.
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Codice vuoto");
                            continue;
                        }

                        if (string.IsNullOrWhiteSpace(x.ttt_name))
                        {
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest,
                                    "Descrizione vuota");
                            continue;
                        }

                        // Unlike PostFromSync, an error from SqlWrite is not caught per record. It
                        // ends the whole request with a 500 response.
                        DbUtils.SqlWrite(ref cmd, TrasportiTransfrontalieriDb.Write, DbMessage.DB_INSERT, ref x, ref wBefore, false, false);
                        // The reply holds x after the write, so any value SqlWrite sets on x by
                        // ref is returned to the client.
                        if (fj.Data == null) fj.Data = new List<TrasportiTransfrontalieriDb>();
                        fj.Data.Add(x);
                        fj.RecordsTotal++;
                    }
                    conDb.Close();
                    return fj;
                }
            }
            catch (RsaException rsaEx)
            {
                var rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                    rsaEx.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException odbce)
            {
                var code = 0;
                if (odbce.Errors.Count > 0) code = odbce.Errors[0].NativeError;
                var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException httpex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " +
                                  httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                var rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Replaces one whole record. The body must hold exactly one record whose ttt_id equals the
        /// id in the route. No Search runs first, so the case of an id that isn't stored is left to
        /// SqlWrite.
        /// </summary>
        [HttpPut]
        [Route("api/rentri/trasporti-transfrontalieri/put/{id}")]
        public FacileJson<TrasportiTransfrontalieriDb> Put(int id, [FromBody] FacileJson<TrasportiTransfrontalieriDb> value)
        {
            if (value == null) throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest,
                    "Il numero di record non corrispondente");
            // Checked after the count match, so an empty list with RecordsTotal 0 reaches this
            // line and is rejected here.
            if (value.Data.Count != 1) throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
                var fj = new FacileJson<TrasportiTransfrontalieriDb>();
                var x = value.Data[0];
                // This is thrown inside the try, so unlike the checks above, this 400 is logged by
                // the HttpResponseException clause.
                if (x.ttt_id != id)
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest,
                        "Id risorsa non corrisponde all'id dei dati");
                // Same trimming and blank checks as Post, but any blank value fails the request,
                // since only one record is allowed.
                x.ttt_code = (x.ttt_code ?? string.Empty).Trim();
                x.ttt_name = (x.ttt_name ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(x.ttt_code))
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Codice vuoto");
                if (string.IsNullOrWhiteSpace(x.ttt_name))
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Descrizione vuota");
                object wBefore = null;
                // This overload gets no command, so no connection is opened in this method.
                DbUtils.SqlWrite(TrasportiTransfrontalieriDb.Write, DbMessage.DB_UPDATE, ref x, ref wBefore);
                if (fj.Data == null) fj.Data = new List<TrasportiTransfrontalieriDb>();
                fj.Data.Add(x);
                fj.RecordsTotal++;
                return fj;
            }
            catch (RsaException rsaEx)
            {
                var rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException odbce)
            {
                var code = 0;
                if (odbce.Errors.Count > 0) code = odbce.Errors[0].NativeError;
                var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException httpex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " +
                                  httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                var rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Changes part of one stored record. The record is loaded by id and the body's single
        /// entry is passed with it to MapField. The merged record is then checked and written back
        /// with DB_UPDATE on the same open command.
        /// </summary>
        [HttpPatch]
        [Route("api/rentri/trasporti-transfrontalieri/patch/{id}")]
        public FacileJson<TrasportiTransfrontalieriDb> Patch(int id, [FromBody] GenericJson value)
        {
            if (value == null) throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest,
                    "Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest,
                    "Il numero di record non valido");
            try
            {
                using (var conDb = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conDb.Open();
                    var cmd = new OdbcCommand {Connection = conDb};
                    var fj = new FacileJson<TrasportiTransfrontalieriDb>();
                    var item = new TrasportiTransfrontalieriDb();
                    // The lookup uses the open command. A missing record gives 404 before any
                    // field of the body is applied.
                    var search = TrasportiTransfrontalieriDb.Search(ref cmd, id, ref item);
                    if (!search)
                        throw CreateHttpResponseException(System.Net.HttpStatusCode.NotFound, "Risorsa non trovata");
                    // The id check comes after this step, so an id carried in the body that
                    // differs from the route is still caught.
                    DbUtils.MapField(ref item, value.Data[0]);
                    if (item.ttt_id != id)
                        throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest,
                            "Id risorsa non corrisponde all'id dei dati");
                    // Trimming and the blank checks run on the merged record, so a body that sets
                    // code or name to spaces is rejected with 400.
                    item.ttt_code = (item.ttt_code ?? string.Empty).Trim();
                    item.ttt_name = (item.ttt_name ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(item.ttt_code))
                        throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Codice vuoto");
                    if (string.IsNullOrWhiteSpace(item.ttt_name))
                        throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Descrizione vuota");
                    object wBefore = null;
                    DbUtils.SqlWrite(ref cmd, TrasportiTransfrontalieriDb.Write, DbMessage.DB_UPDATE, ref item, ref wBefore, false, false);
                    if (fj.Data == null) fj.Data = new List<TrasportiTransfrontalieriDb>();
                    fj.Data.Add(item);
                    fj.RecordsTotal++;
                    conDb.Close();
                    return fj;
                }
            }
            catch (RsaException rsaEx)
            {
                var rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                    rsaEx.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException odbce)
            {
                var code = 0;
                if (odbce.Errors.Count > 0) code = odbce.Errors[0].NativeError;
                var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException httpex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " +
                                  httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                var rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Deletes one record after loading it by id, and gives 404 when no record is found. The
        /// method returns void, so a success returns an empty response.
        /// </summary>
        [HttpDelete]
        [Route("api/rentri/trasporti-transfrontalieri/delete/{id}")]
        public void Delete(int id)
        {
            try
            {
                using (var conDb = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conDb.Open();
                    var cmd = new OdbcCommand {Connection = conDb};
                    var item = new TrasportiTransfrontalieriDb();
                    var search = TrasportiTransfrontalieriDb.Search(ref cmd, id, ref item);
                    if (!search)
                        throw CreateHttpResponseException(System.Net.HttpStatusCode.NotFound, "Risorsa non trovata");
                    object wBefore = null;
                    // The record loaded by Search, not only its id, is passed to the delete write
                    // on the same command.
                    DbUtils.SqlWrite(ref cmd, TrasportiTransfrontalieriDb.Write, DbMessage.DB_DELETE, ref item, ref wBefore);
                }
            }
            catch (RsaException rsaEx)
            {
                RsaResponse rr;
                // An RsaException carrying CancelErr is answered with 403 Forbidden. Any other
                // RsaException still gives 500.
                if (rsaEx.ErrorCode == RsaException.CancelErr)
                {
                    rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                        rsaEx.GetStackTrace());
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.Forbidden, rr);
                }
                rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                    rsaEx.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException odbce)
            {
                var code = 0;
                if (odbce.Errors.Count > 0) code = odbce.Errors[0].NativeError;
                var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException httpex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " +
                                  httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                var rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rr);
            }
        }
    }
}
