/*
 * Serves HTTP endpoints that read and write rows of admin.cencosto over ODBC, returning them in a
 * FacileJson envelope whose Data list is created on the first row and whose RecordsTotal is
 * incremented once per row added. Blank proposes the next free code, GetList pages, filters and
 * searches, Get fetches one code, and GetForSync returns all rows or only those updated since a
 * given time. Post, PostFromSync, Put, Patch and Delete write through DbUtils.SqlWrite with
 * CenCostoDb.Write and a DbMessage operation. No state is kept between calls: each action opens
 * its own connection or hands the work to CenCostoDb.Search and DbUtils. Errors inside the try
 * blocks are mapped to a 500 whose RsaResponse is typed RSA, ODBC or generic, except Delete's
 * cancel case, while an HttpResponseException raised inside is logged and rethrown unchanged.
 */
using FacileWebApiService.Models;
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using Serilog;
using FacileWebApiService.Extensions;
using System.Text.Json;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// The three wildcards are the origins, headers and methods arguments, so calls from any origin
    /// with any header and HTTP method pass the CORS check.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class CenCostoController : RsaApiController
    {

        /// <summary>
        /// Returns one unsaved record whose cco_codice is one above the current highest code, as a
        /// suggested code for a new entry; nothing is written to the table.
        /// </summary>
        [HttpGet]
        public FacileJson<CenCostoDb> Blank()
        {
            try
            {
                // The using block disposes the connection even when a catch below rethrows, so the
                // explicit Close calls are not what releases it.
                using (var cn = new System.Data.Odbc.OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    var ret = new FacileJson<CenCostoDb>();
                    // COALESCE turns the NULL that MAX gives on an empty table into 0, and an
                    // aggregate without GROUP BY yields exactly one row, so the loop below adds a
                    // single record.
                    var cm = new System.Data.Odbc.OdbcCommand()
                    {
                        Connection = cn,
                        CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(cco_codice),0) as codice FROM admin.cencosto")
                    };
                    var dr = cm.ExecuteReader();
                    while (dr.Read())
                    {
                        var obj = new CenCostoDb();
                        // Worked example: an empty table gives codice 0 and the record gets 1; a
                        // highest code of 41 gives 42.
                        obj.cco_codice = 1 + dr.GetInt32(dr.GetOrdinal("codice"));

                        ret.Data ??= new List<CenCostoDb>();
                        ret.Data.Add(obj);
                        ret.RecordsTotal++;
                    }
                    dr.Close();
                    cn.Close();
                    return ret;
                }
            }
            catch (RsaException ex1)
            {
                // RsaException is the application's own error type; its code and stack come from
                // GetError and GetStackTrace rather than the standard Exception members.
                var errInfo = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: ex1.GetError(), msg: ex1.Message, stack: ex1.GetStackTrace());  // Genera eccezione di tipo 0
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (System.Data.Odbc.OdbcException ex2)
            {
                // NativeError is the database's own error number for the first reported error; 0
                // is sent when the Errors collection is empty.
                var e = 0;
                if (ex2.Errors.Count > 0)
                    e = ex2.Errors[0].NativeError;
                var errInfo = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: e, msg: ex2.Message, stack: ex2.StackTrace); // Genera eccezione di tipo 1
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (HttpResponseException ex3)
            {
                // This catch must stay ahead of the generic Exception catch; otherwise an
                // HttpResponseException raised inside the try would be rewrapped as a 500 instead
                // of keeping its own status.
                Log.Error($"Generata HttpResponseException non gestita : {ex3.GetType().FullName}: {ex3.Message}\n{ex3.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex4)
            {
                // Any other failure gets error number 0, which marks it apart from the RSA and
                // ODBC cases by its type alone.
                var errInfo = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex4.Message, stack: ex4.StackTrace);       // Genera eccezione di tipo 2
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
        }
        /// <summary>
        /// Lists rows with optional paging (top, skip), free SQL filter, text search on description
        /// or code, and ordering; with inlinecount the total reflects every matching row rather
        /// than the page size.
        /// </summary>
        [HttpGet]
        [Route("api/cencosto/get")]
        public FacileJson<CenCostoDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                // The filter text is placed into the WHERE clause as written, so this check must
                // run before either query is built; a hit raises RsaException, which the catch
                // below turns into a 500.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (var cn = new System.Data.Odbc.OdbcConnection(DbUtils.GetConnectionString()))
                {
                    var ret = new FacileJson<CenCostoDb>();
                    cn.Open();
                    var cm = new System.Data.Odbc.OdbcCommand()
                    {
                        Connection = cn
                    };
                    // The search is uppercased and quoted once, then the same text is used in both
                    // LIKE tests of both queries.
                    var sSearch = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();

                    long cnt = 0;
                    // The count query must repeat exactly the WHERE clause of the select below, or
                    // the reported total would not match the rows being paged.
                    if (inlinecount)
                    {
                        var s = "SELECT COUNT(*) FROM admin.cencosto";
                        // cco_codice > 0 keeps rows with code zero or below out of every list;
                        // GetForSync without a date does not apply this condition.
                        if (string.IsNullOrWhiteSpace(filter))
                            s += $" WHERE cco_codice > 0";
                        else
                            s += $" WHERE cco_codice > 0 AND ({filter})";
                        // Casting the code to VARCHAR and trimming it lets the same search text
                        // match codes as well as descriptions, e.g. search "12" can hit code 12 as
                        // text.
                        if (!string.IsNullOrWhiteSpace(search))
                            s += $" AND (cco_desc LIKE {sSearch} OR TRIM(CAST(cco_codice AS VARCHAR(15))) LIKE {sSearch})";
                        cm.CommandText = DbUtils.QueryAdapt(s);
                        cnt = Convert.ToInt64(cm.ExecuteScalar());
                    }

                    // Example: filter "" and search "ab" give SELECT * FROM admin.cencosto WHERE
                    // cco_codice > 0 AND (cco_desc LIKE <quoted AB> OR TRIM(CAST(cco_codice AS
                    // VARCHAR(15))) LIKE <quoted AB>) ORDER BY cco_codice.
                    var sSelect = "SELECT * FROM admin.cencosto";
                    if (string.IsNullOrWhiteSpace(filter))
                        sSelect += $" WHERE cco_codice > 0";
                    else
                        sSelect += $" WHERE cco_codice > 0 AND ({filter})";
                    if (!string.IsNullOrWhiteSpace(search))
                        sSelect += $" AND (cco_desc LIKE {sSearch} OR TRIM(CAST(cco_codice AS VARCHAR(15))) LIKE {sSearch})";
                    // An empty orderby defaults to code order; anything else must pass
                    // IsOrderByList or the request ends with 400, which the HttpResponseException
                    // catch logs and rethrows.
                    if (string.IsNullOrWhiteSpace(orderby))
                        sSelect += " ORDER BY cco_codice";
                    else if (orderby.IsOrderByList())
                        sSelect += $" ORDER BY {orderby}";
                    else
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Parametro orderby non valido");
                    // top and skip go only to the select, never to the count query, so the count
                    // covers all matches while the data covers one page.
                    cm.CommandText = DbUtils.QueryAdapt(sSelect, top, skip);
                    var dr = cm.ExecuteReader();
                    while (dr.Read())
                    {
                        var obj = new CenCostoDb();
                        // SqlRead fills the object's fields from the current reader row.
                        DbUtils.SqlRead(ref dr, ref obj); // Init a singolo livello
                        ret.Data ??= new List<CenCostoDb>();
                        ret.Data.Add(obj);
                        ret.RecordsTotal++;
                    }
                    dr.Close();
                    cn.Close();
                    // Without inlinecount RecordsTotal stays equal to the number of rows in this
                    // page; with it, the full match count from the first query replaces that
                    // number.
                    if (inlinecount)
                        ret.RecordsTotal = cnt;
                    return ret;
                }
            }
            catch (RsaException ex1)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: ex1.GetError(), msg: ex1.Message, stack: ex1.GetStackTrace());  // Genera eccezione di tipo 0
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (System.Data.Odbc.OdbcException ex2)
            {
                var e = 0;
                if (ex2.Errors.Count > 0)
                    e = ex2.Errors[0].NativeError;
                var errInfo = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: e, msg: ex2.Message, stack: ex2.StackTrace); // Genera eccezione di tipo 1
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (HttpResponseException ex3)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex3.GetType().FullName}: {ex3.Message}\n{ex3.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex4)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex4.Message, stack: ex4.StackTrace);       // Genera eccezione di tipo 2
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
        }

        /// <summary>
        /// Fetches one record by code through CenCostoDb.Search, which is handed a null command to
        /// use.
        /// </summary>
        [HttpGet]
        [Route("api/cencosto/get/{codice}")]
        public FacileJson<CenCostoDb> Get(int codice)
        {
            try
            {
                var ret = new FacileJson<CenCostoDb>();
                var obj = new CenCostoDb();
                System.Data.Odbc.OdbcCommand cm = null;
                // When Search reports no match, Data stays unset and RecordsTotal is not
                // incremented, so a missing code yields an empty envelope rather than the 404 that
                // Patch and Delete return.
                if (CenCostoDb.Search(ref cm, codice, ref obj, false))
                {
                    ret.Data ??= new List<CenCostoDb>();
                    ret.Data.Add(obj);
                    ret.RecordsTotal++;
                }
                return ret;
            }
            catch (RsaException ex1)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: ex1.GetError(), msg: ex1.Message, stack: ex1.GetStackTrace());  // Genera eccezione di tipo 0
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (System.Data.Odbc.OdbcException ex2)
            {
                var e = 0;
                if (ex2.Errors.Count > 0)
                    e = ex2.Errors[0].NativeError;
                var errInfo = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: e, msg: ex2.Message, stack: ex2.StackTrace); // Genera eccezione di tipo 1
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (HttpResponseException ex3)
            {
                // Same pass-through as in the other actions: the status chosen where the exception
                // was raised is kept.
                Log.Error($"Generata HttpResponseException non gestita : {ex3.GetType().FullName}: {ex3.Message}\n{ex3.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex4)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex4.Message, stack: ex4.StackTrace);       // Genera eccezione di tipo 2
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
        }

        /// <summary>
        /// Returns rows for synchronisation, paged by limit and offset; the date segment, when
        /// present, limits the result to rows whose cco_last_update is at or after it.
        /// </summary>
        [HttpGet]
        [Route("api/cencosto/getforsync")]
        [Route("api/cencosto/getforsync/{limit}")]
        [Route("api/cencosto/getforsync/{limit}/{offset}")]
        [Route("api/cencosto/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<CenCostoDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (var cn = new System.Data.Odbc.OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    // With a date the rows come in update-time order, so successive pages follow
                    // the change sequence; without one every row comes in code order, with no
                    // cco_codice > 0 condition.
                    var cm = new System.Data.Odbc.OdbcCommand()
                    {
                        Connection = cn
                    };

                    // Se NON presente il parametro <data> si recuperano tutti i dati
                    if (data.HasValue)
                        cm.CommandText = DbUtils.QueryAdapt($"SELECT * FROM admin.cencosto WHERE cco_last_update >= ? ORDER BY cco_last_update", limit, offset);
                    else
                        cm.CommandText = DbUtils.QueryAdapt($"SELECT * FROM admin.cencosto ORDER BY cco_codice", limit, offset);
                    // Controllo parametri accessori
                    cm.Parameters.Clear();
                    // ODBC binds parameters by position, not by name, so this single parameter
                    // fills the one ? placeholder; it is added only when the query text contains
                    // that placeholder.
                    if (data.HasValue)
                        cm.Parameters.Add("data", System.Data.Odbc.OdbcType.DateTime).Value = data.Value;

                    // Esecuzione query
                    var ret = new FacileJson<CenCostoDb>();
                    // Each row becomes a record as in GetList; RecordsTotal here is always the
                    // number of rows in this page.
                    var dr = cm.ExecuteReader();
                    while (dr.Read())
                    {
                        var obj = new CenCostoDb();
                        DbUtils.SqlRead(ref dr, ref obj); // Init a singolo livello
                        ret.Data ??= new List<CenCostoDb>();
                        ret.Data.Add(obj);
                        ret.RecordsTotal++;
                    }
                    dr.Close();
                    cn.Close();
                    return ret;
                }
            }
            catch (RsaException ex1)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: ex1.GetError(), msg: ex1.Message, stack: ex1.GetStackTrace());  // Genera eccezione di tipo 0
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (System.Data.Odbc.OdbcException ex2)
            {
                var e = 0;
                if (ex2.Errors.Count > 0)
                    e = ex2.Errors[0].NativeError;
                var errInfo = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: e, msg: ex2.Message, stack: ex2.StackTrace); // Genera eccezione di tipo 1
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (HttpResponseException ex3)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex3.GetType().FullName}: {ex3.Message}\n{ex3.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex4)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex4.Message, stack: ex4.StackTrace);       // Genera eccezione di tipo 2
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
        }

        /// <summary>
        /// Bulk-inserts records received from a sync peer, keeping the codes they carry, and
        /// answers with one TableSync per input record so the caller can see which rows failed.
        /// </summary>
        [HttpPost]
        [Route("api/cencosto/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<CenCostoDb> value)
        {
            // These checks run before the try, so their 400 responses do not pass through the
            // logging catch below.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Null Data value");
            // RecordsTotal must match the list length exactly, e.g. three records with
            // RecordsTotal 2 are rejected before anything is written.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Il numero di record non corrispondente");
            try
            {
                using (var cn = new System.Data.Odbc.OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    // This one command, bound to the open connection, is passed to every SqlWrite
                    // call in the loop.
                    var cm = new System.Data.Odbc.OdbcCommand()
                    {
                        Connection = cn
                    };
                    var ret = new FacileJson<TableSync>();
                    foreach (var objc in value.Data)
                    {
                        // A foreach iteration variable is read-only and cannot be passed by ref,
                        // so it is copied into a local before SqlWrite.
                        var obj = objc;
                        var objR = new TableSync();
                        // The code is copied before the write, so a failed row is still identified
                        // by its code in the response.
                        objR.codice = obj.cco_codice; // Prepara comunque la struttura della risposta
                        try
                        {
                            object o = null;
                            // Errors from one record are caught below and stored on that record's
                            // result, so the loop goes on with the next record instead of failing
                            // the request.
                            DbUtils.SqlWrite(ref cm, CenCostoDb.Write, DbMessage.DB_BULK_INS, ref obj, ref o);
                        }
                        catch (RsaException ex)
                        {
                            objR.ex = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: ex.GetError(), msg: ex.Message, stack: ex.GetStackTrace());  // Genera eccezione di tipo 0
                        }
                        catch (System.Data.Odbc.OdbcException ex)
                        {
                            var e = 0;
                            if (ex.Errors.Count > 0)
                                e = ex.Errors[0].NativeError;
                            objR.ex = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: e, msg: ex.Message, stack: ex.StackTrace);        // Genera eccezione di tipo 1
                        }
                        catch (Exception ex)
                        {
                            objR.ex = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex.Message, stack: ex.StackTrace);        // Genera eccezione di tipo 2
                        }
                        finally
                        {
                            // Runs on success and failure alike, so the response holds exactly one
                            // entry per input record, in input order.
                            ret.Data ??= new List<TableSync>();
                            ret.Data.Add(objR);
                            ret.RecordsTotal++;
                        }
                    }
                    // Only errors outside the per-record handling, such as opening the connection,
                    // reach the outer catches and fail the whole request.
                    cn.Close();
                    return ret;
                }
            }
            catch (RsaException ex1)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: ex1.GetError(), msg: ex1.Message, stack: ex1.GetStackTrace());  // Genera eccezione di tipo 0
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (System.Data.Odbc.OdbcException ex2)
            {
                var e = 0;
                if (ex2.Errors.Count > 0)
                    e = ex2.Errors[0].NativeError;
                var errInfo = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: e, msg: ex2.Message, stack: ex2.StackTrace); // Genera eccezione di tipo 1
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (HttpResponseException ex3)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex3.GetType().FullName}: {ex3.Message}\n{ex3.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex4)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex4.Message, stack: ex4.StackTrace);       // Genera eccezione di tipo 2
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
        }

        /// <summary>
        /// Inserts new records, ignoring any codes the caller sent and numbering them on from the
        /// current highest code.
        /// </summary>
        [HttpPost]
        public FacileJson<CenCostoDb> Post([FromBody] FacileJson<CenCostoDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Il numero di record non corrispondente");
            try
            {
                using (var cn = new System.Data.Odbc.OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    var cm = new System.Data.Odbc.OdbcCommand()
                    {
                        Connection = cn,
                        CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(cco_codice),0) FROM admin.cencosto")
                    };
                    // The highest existing code, or 0 on an empty table, is read once; later codes
                    // advance from it in memory as each insert succeeds.
                    var codice = Convert.ToInt64(cm.ExecuteScalar()); // Lettura ultimo codice...
                    var ret = new FacileJson<CenCostoDb>();
                    foreach (var value2c in value.Data)
                    {
                        // Copied to a local for the same reason as in PostFromSync: an iteration
                        // variable cannot be passed by ref.
                        var value2 = value2c;
                        object o = null;
                        // Example: highest code 41 and descriptions "a", " ", "b": the first gets
                        // 42; the blank one is given 43 but skipped, so codice stays 42; the third
                        // then also gets 43. Two records come back.
                        value2.cco_codice = 1 + (int)codice;
                        value2.cco_desc = value2.cco_desc?.ToUpper().Trim();
                        if (string.IsNullOrWhiteSpace(value2.cco_desc))
                        {
                            // An empty description fails the request only when it is the sole
                            // record; in a batch that record is left out of the response without
                            // an error.
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                        }
                        else
                        {
                            // This SqlWrite overload is not given cm, so the open connection is
                            // used only for the MAX query; a failing insert ends the whole request
                            // with a 500 rather than a per-record error.
                            DbUtils.SqlWrite(CenCostoDb.Write, DbMessage.DB_INSERT, ref value2, ref o);
                            // The counter moves only after a successful insert, so skipped records
                            // do not consume a code.
                            codice = value2.cco_codice;
                            ret.Data ??= new List<CenCostoDb>();
                            ret.Data.Add(value2);
                            ret.RecordsTotal++;
                        }
                    }
                    cn.Close();
                    return ret;
                }
            }
            catch (RsaException ex1)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: ex1.GetError(), msg: ex1.Message, stack: ex1.GetStackTrace());  // Genera eccezione di tipo 0
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (System.Data.Odbc.OdbcException ex2)
            {
                var e = 0;
                if (ex2.Errors.Count > 0)
                    e = ex2.Errors[0].NativeError;
                var errInfo = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: e, msg: ex2.Message, stack: ex2.StackTrace); // Genera eccezione di tipo 1
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (HttpResponseException ex3)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex3.GetType().FullName}: {ex3.Message}\n{ex3.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex4)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex4.Message, stack: ex4.StackTrace);       // Genera eccezione di tipo 2
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
        }

        /// <summary>
        /// Updates one whole record; there is no route or verb attribute, so it is matched by Web
        /// API's name convention, and the id in the URL must equal the code in the body.
        /// </summary>
        public FacileJson<CenCostoDb> Put(int id, [FromBody] FacileJson<CenCostoDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Il numero di record non corrispondente");
            // Exactly one record is accepted; an empty list also ends here with 400.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Il numero di record non valido");
            try
            {
                var value2 = value.Data[0];

                // These validation throws sit inside the try, so unlike the checks above they are
                // logged by the HttpResponseException catch before being rethrown.
                if (value2.cco_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                // The description is stored uppercased and trimmed, e.g. " abc " becomes "ABC"; a
                // null or blank result is refused.
                value2.cco_desc = value2.cco_desc?.ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(value2.cco_desc))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                var ret = new FacileJson<CenCostoDb>();
                object o = null;
                // No existence check precedes this update, unlike Patch, which reads the row first
                // and answers 404 when it is missing.
                DbUtils.SqlWrite(CenCostoDb.Write, DbMessage.DB_UPDATE, ref value2, ref o);
                ret.Data ??= new List<CenCostoDb>();
                ret.Data.Add(value2);
                ret.RecordsTotal++;
                return ret;
            }
            catch (RsaException ex1)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: ex1.GetError(), msg: ex1.Message, stack: ex1.GetStackTrace());  // Genera eccezione di tipo 0
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (System.Data.Odbc.OdbcException ex2)
            {
                var e = 0;
                if (ex2.Errors.Count > 0)
                    e = ex2.Errors[0].NativeError;
                var errInfo = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: e, msg: ex2.Message, stack: ex2.StackTrace); // Genera eccezione di tipo 1
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (HttpResponseException ex3)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex3.GetType().FullName}: {ex3.Message}\n{ex3.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex4)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex4.Message, stack: ex4.StackTrace);       // Genera eccezione di tipo 2
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
        }

        /// <summary>
        /// Partially updates one record: the stored row is loaded, the fields present in the
        /// generic body are mapped onto it, and the merged record is saved.
        /// </summary>
        public FacileJson<CenCostoDb> Patch(int id, [FromBody] GenericJson value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, $"Il numero di record non valido");
            try
            {
                var value2 = new CenCostoDb();
                System.Data.Odbc.OdbcCommand cm = null;
                // Loading first means fields absent from the body keep their stored values, and a
                // missing code gives 404 before any mapping.
                if (!CenCostoDb.Search(ref cm, id, ref value2))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                // Only the first data item is mapped, which the count checks above have already
                // limited to exactly one.
                DbUtils.MapField(ref value2, value.Data[0]);

                // Checked after mapping, so a body that changes cco_codice, e.g. 6 on resource 5,
                // is refused with 400.
                if (value2.cco_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                // Same normalisation and emptiness rule as Put, applied to the merged description.
                value2.cco_desc = value2.cco_desc?.ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(value2.cco_desc))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                var ret = new FacileJson<CenCostoDb>();
                object o = null;
                // The response echoes the merged record, so the caller sees the full row, not just
                // the fields it sent.
                DbUtils.SqlWrite(CenCostoDb.Write, DbMessage.DB_UPDATE, ref value2, ref o);
                ret.Data ??= new List<CenCostoDb>();
                ret.Data.Add(value2);
                ret.RecordsTotal++;
                return ret;
            }
            catch (RsaException ex1)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: ex1.GetError(), msg: ex1.Message, stack: ex1.GetStackTrace());  // Genera eccezione di tipo 0
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (System.Data.Odbc.OdbcException ex2)
            {
                var e = 0;
                if (ex2.Errors.Count > 0)
                    e = ex2.Errors[0].NativeError;
                var errInfo = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: e, msg: ex2.Message, stack: ex2.StackTrace); // Genera eccezione di tipo 1
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (HttpResponseException ex3)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex3.GetType().FullName}: {ex3.Message}\n{ex3.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex4)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex4.Message, stack: ex4.StackTrace);       // Genera eccezione di tipo 2
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
        }

        /// <summary>
        /// Deletes the record with the given code after confirming it exists; on success nothing is
        /// returned.
        /// </summary>
        public void Delete(int id)
        {
            try
            {
                var value = new CenCostoDb();
                System.Data.Odbc.OdbcCommand cm = null;
                // A missing code gives 404 here rather than letting the delete run against no row.
                if (!CenCostoDb.Search(ref cm, id, ref value))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                object o = null;
                DbUtils.SqlWrite(CenCostoDb.Write, DbMessage.DB_DELETE, ref value, ref o);
            }
            catch (RsaException ex1)
            {
                // An RsaException carrying CancelErr, raised during the delete, is answered with
                // 403; every other RsaException error code keeps the 500 used elsewhere.
                if (ex1.ErrorCode == RsaException.CancelErr)
                {
                    var errInfo = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: ex1.GetError(), msg: ex1.Message, stack: ex1.GetStackTrace());  // Genera eccezione di tipo 0
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, errInfo);
                }
                else
                {
                    var errInfo = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: ex1.GetError(), msg: ex1.Message, stack: ex1.GetStackTrace());  // Genera eccezione di tipo 0
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
                }
            }
            catch (System.Data.Odbc.OdbcException ex2)
            {
                var e = 0;
                if (ex2.Errors.Count > 0)
                    e = ex2.Errors[0].NativeError;
                var errInfo = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: e, msg: ex2.Message, stack: ex2.StackTrace); // Genera eccezione di tipo 1
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
            catch (HttpResponseException ex3)
            {
                // As in the other actions, the 404 raised above passes through here with its
                // status intact.
                Log.Error($"Generata HttpResponseException non gestita : {ex3.GetType().FullName}: {ex3.Message}\n{ex3.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex4)
            {
                var errInfo = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex4.Message, stack: ex4.StackTrace);       // Genera eccezione di tipo 2
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errInfo);
            }
        }

    }
}
