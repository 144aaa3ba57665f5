/*
 * Exposes HTTP endpoints over the admin.materiali table: a next-id suggestion, a filtered and
 * paged list, a lookup by id, an export and a bulk import for synchronization, and insert, full
 * update, partial update and delete. Actions either open their own ODBC connection or delegate to
 * MaterialiDb.Search and DbUtils.SqlWrite. They wrap results in FacileJson, where Data is created
 * when the first row is added and RecordsTotal counts the rows added. Failures are mapped by
 * exception type into an RsaResponse holding a kind, an error code, the message and the stack
 * trace, and are thrown as HTTP 500. Some actions choose 400, 403 or 404 themselves.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Web;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Text.Json;
using System.Net.Http.Headers;
using Serilog;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri;

namespace FacileWebApiService.Controller.Rentri.Codifiche
{
    /// <summary>
    /// Allows any origin, header and method for every action in this controller, so browser clients
    /// served from other hosts can call these routes directly.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]

    public class MaterialiController : RsaApiController
    {
        /// <summary>
        /// Suggests an id for a new record: one more than the highest mat_id currently stored. The
        /// aggregate query yields a single row, so Data normally holds one record in which only
        /// mat_id is set.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/materiali/blank")]
        public FacileJson<MaterialiDb> Blank()
        {
            try
            {
                // The using block disposes the connection even when an exception leaves early. The
                // explicit Close calls below matter only on the normal return path.
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<MaterialiDb> json = new FacileJson<MaterialiDb>();
                    cn.Open();

                    OdbcDataReader rd;

                    OdbcCommand cm = new OdbcCommand();
                    cm.Connection = cn;
                    // COALESCE turns the NULL that MAX gives on an empty table into 0, so the
                    // first suggested id is 1.
                    cm.CommandText = DbUtils.QueryAdapt(
                        "SELECT COALESCE(MAX(mat_id),0) AS codice FROM admin.materiali");

                    rd = cm.ExecuteReader();

                    while (rd.Read())
                    {
                        MaterialiDb x = new MaterialiDb();

                        // Worked example: with a highest stored id of 41 the reply carries 42, and
                        // with no rows it carries 1.
                        x.mat_id = 1 + rd.GetInt32(rd.GetOrdinal("codice"));

                        if (json.Data == null)
                            json.Data = new List<MaterialiDb>();
                        json.Data.Add(x);
                        json.RecordsTotal++;
                    }

                    rd.Close();
                    cn.Close();
                    return (json);
                }
            }
            catch (RsaException ee)
            {
                // An RsaException becomes a 500 that carries the exception's own error code and
                // stack trace, read through GetError and GetStackTrace.
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                                    ee.GetError(), ee.Message, ee.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ee)
            { 
                // Reports the driver's native code from the first ODBC error. When the Errors
                // collection is empty, the code stays 0.
                int err = 0;
                if (ee.Errors.Count > 0)
                    err = ee.Errors[0].NativeError;
                RsaResponse errr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    err, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errr);
            }
            catch (HttpResponseException ee)
            {
                // An HttpResponseException reaching here is logged and rethrown unchanged, so its
                // status code survives. This catch must stay ahead of catch (Exception), which
                // would otherwise wrap it into a 500.
                Log.Error("Generata HttpResponseException non gestita : " + ee.GetType().FullName + ": " + ee.Message + "\n" + ee.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ee)
            {
                // Any other exception becomes a 500 of the generic kind, with error code 0.
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                                    0, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Lists records with mat_id above zero, narrowed by an optional SQL filter fragment and a
        /// search text, then sorted and paged. When inlinecount is set, a separate COUNT over the
        /// same conditions lets the client learn the full total.
        /// </summary>
        [Route("api/rentri/materiali/get")]
        public FacileJson<MaterialiDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                // The filter text is inserted verbatim into both WHERE clauses, so it is checked
                // first. When SqlDangerCheck returns true, the request fails with the
                // reserved-words RsaException, which the catch below turns into a 500.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<MaterialiDb> json = new FacileJson<MaterialiDb>();
                    cn.Open();

                    OdbcDataReader rd;
                    OdbcCommand cm = new OdbcCommand();
                    cm.Connection = cn;

                    // The search text is upper-cased before SqlQuote so it can be compared with
                    // UPPER(mat_name) and UPPER(mat_code). A null, empty or whitespace-only search
                    // leaves searchField empty and adds no condition.
                    String searchField = String.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();

                    long before = 0;
                    // The count runs before the page query and without top or skip, so it reflects
                    // every matching row. Example: with 250 matches and top=50, the page holds 50
                    // records but RecordsTotal is reported as 250.
                    if (inlinecount)
                    {
                        // This WHERE construction must stay identical to the one for the page
                        // query below. Otherwise the reported total would not describe the rows
                        // being paged.
                        String qqq = "SELECT COUNT(*) FROM admin.materiali";

                        if (String.IsNullOrWhiteSpace(filter))
                            qqq += " WHERE mat_id > 0";
                        else
                            qqq += " WHERE mat_id > 0 AND (" + filter + ")";

                        // A row matches when the search text is LIKE its upper-cased name, its
                        // upper-cased code, or its id. The id is cast to VARCHAR and trimmed so it
                        // can be compared as text.
                        if (!String.IsNullOrWhiteSpace(searchField))
                            qqq += " AND (UPPER(mat_name) LIKE " + searchField + " OR UPPER(mat_code) LIKE " + searchField + " OR TRIM(CAST(mat_id AS VARCHAR(15))) LIKE " + searchField + ")";

                        cm.CommandText = DbUtils.QueryAdapt(qqq);
                        // ExecuteScalar returns an object whose numeric type depends on the
                        // driver; Convert.ToInt64 accepts any of them.
                        before = Convert.ToInt64(cm.ExecuteScalar());
                    }

                    String qq = "SELECT * FROM admin.materiali";

                    if (String.IsNullOrWhiteSpace(filter))
                        qq += " WHERE mat_id > 0";
                    else
                        qq += " WHERE mat_id > 0 AND (" + filter + ")";

                    if (!String.IsNullOrWhiteSpace(searchField))
                        qq += " AND (UPPER(mat_name) LIKE " + searchField + "  OR UPPER(mat_code) LIKE " + searchField + " OR TRIM(CAST(mat_id AS VARCHAR(15))) LIKE " + searchField + ")";

                    // With no order given, rows come sorted by mat_id, which gives paging a stable
                    // sequence. A supplied order must pass IsOrderByList, or the request ends with
                    // 400, which passes through the HttpResponseException catch with its status
                    // kept.
                    if (String.IsNullOrWhiteSpace(orderby))
                        qq += " ORDER BY mat_id";
                    else if (orderby.IsOrderByList())
                        qq += " ORDER BY " + orderby;
                    else
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");

                    // Only this statement receives top and skip through QueryAdapt; the count
                    // query above is adapted without them.
                    cm.CommandText = DbUtils.QueryAdapt(qq, top, skip);

                    rd = cm.ExecuteReader();

                    while (rd.Read())
                    {
                        MaterialiDb x = new MaterialiDb();

                        // SqlRead fills a fresh MaterialiDb from the current reader row. A new
                        // instance per row keeps the list entries independent of one another.
                        DbUtils.SqlRead(ref rd, ref x);

                        if (json.Data == null)
                            json.Data = new List<MaterialiDb>();
                        json.Data.Add(x);
                        json.RecordsTotal++;
                    }

                    rd.Close();
                    cn.Close();

                    // Without inlinecount, RecordsTotal stays the number of rows read into this
                    // page. With it, the full count taken earlier replaces that figure.
                    if (inlinecount)
                        json.RecordsTotal = before;

                    return (json);
                }
            }
            catch (RsaException ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                                    ee.GetError(), ee.Message, ee.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ee)
            {
                int err = 0;
                if (ee.Errors.Count > 0)
                    err = ee.Errors[0].NativeError;
                RsaResponse errr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    err, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errr);
            }
            catch (HttpResponseException ee)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ee.GetType().FullName + ": " + ee.Message + "\n" + ee.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                                    0, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Returns the record whose id equals codice, found through MaterialiDb.Search with a null
        /// command and false as its last argument; this action opens no connection itself. When
        /// nothing matches, the reply simply has no record added, with no error and no 404.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/materiali/get/{codice}")]
        public FacileJson<MaterialiDb> Get(int codice)
        {
            try
            {
                FacileJson<MaterialiDb> json = new FacileJson<MaterialiDb>();

                MaterialiDb x = new MaterialiDb();

                OdbcCommand cm = null;
                if (MaterialiDb.Search(ref cm, codice, ref x, false))
                {
                    if (json.Data == null)
                        json.Data = new List<MaterialiDb>();
                    json.Data.Add(x);
                    json.RecordsTotal++;
                }

                return (json);
            }
            catch (RsaException ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                                    ee.GetError(), ee.Message, ee.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ee)
            { 
                int err = 0;
                if (ee.Errors.Count > 0)
                    err = ee.Errors[0].NativeError;
                RsaResponse errr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    err, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errr);
            }
            catch (HttpResponseException ee)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ee.GetType().FullName + ": " + ee.Message + "\n" + ee.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                                    0, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Exports rows for synchronization. The four routes fill limit, offset and the since-date
        /// in that order, so a date can be given only together with limit and offset. Unlike
        /// GetList, there is no mat_id &gt; 0 condition.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/materiali/getforsync")]
        [Route("api/rentri/materiali/getforsync/{limit}")]
        [Route("api/rentri/materiali/getforsync/{limit}/{offset}")]
        [Route("api/rentri/materiali/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<MaterialiDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<MaterialiDb> json = new FacileJson<MaterialiDb>();
                    cn.Open();

                    OdbcCommand cm = new OdbcCommand();
                    cm.Connection = cn;

                    // With a date, only rows whose mat_last_update is at or after it are returned,
                    // oldest change first, so a client can resume from the last timestamp it saw.
                    // The date is bound as an ODBC parameter to the ? placeholder rather than
                    // written into the text.
                    if (data != null)
                    {
                        cm.CommandText = DbUtils.QueryAdapt(
                            "SELECT * FROM admin.materiali WHERE mat_last_update >= ? ORDER BY mat_last_update", limit, offset);

                        cm.Parameters.Clear();
                        cm.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        // Without a date, rows come in id order. Limit and offset still go to
                        // QueryAdapt.
                        cm.CommandText = DbUtils.QueryAdapt(
                            "SELECT * FROM admin.materiali ORDER BY mat_id", limit, offset);

                        cm.Parameters.Clear();
                    }

                    OdbcDataReader rd = cm.ExecuteReader();

                    while (rd.Read())
                    {
                        MaterialiDb x = new MaterialiDb();

                        DbUtils.SqlRead(ref rd, ref x);

                        if (json.Data == null)
                            json.Data = new List<MaterialiDb>();
                        json.Data.Add(x);
                        json.RecordsTotal++;
                    }

                    rd.Close();
                    cn.Close();

                    return (json);
                }
            }
            catch (RsaException ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                                    ee.GetError(), ee.Message, ee.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ee)
            {
                int err = 0;
                if (ee.Errors.Count > 0)
                    err = ee.Errors[0].NativeError;
                RsaResponse errr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    err, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errr);
            }
            catch (HttpResponseException ee)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ee.GetType().FullName + ": " + ee.Message + "\n" + ee.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                                    0, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Bulk-imports rows received from a synchronization partner and reports the outcome per
        /// row instead of failing the whole request. The three checks reject a missing body, a
        /// missing list, or a RecordsTotal that disagrees with the list length. They throw outside
        /// the try, so these 400 replies bypass the logging catch below.
        /// </summary>
        [HttpPost]
        [Route("api/rentri/materiali/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<MaterialiDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand();
                    cm.Connection = cn;

                    FacileJson<TableSync> json = new FacileJson<TableSync>();

                    foreach (MaterialiDb v in value.Data)
                    {
                        MaterialiDb wrow = v;

                        TableSync rval = new TableSync();
                        // codice echoes the incoming mat_id, letting the caller pair each result
                        // with the row it sent.
                        rval.codice = wrow.mat_id;

                        try
                        {
                            Object obj = null;
                            // Each row is written with DB_BULK_INS on the one shared command and
                            // connection. A failure on one row is stored in rval.ex and the loop
                            // moves on to the next row.
                            DbUtils.SqlWrite<MaterialiDb, Object>(ref cm, MaterialiDb.Write, DbMessage.DB_BULK_INS, ref wrow, ref obj);
                        }
                        catch (RsaException ee)
                        {
                            rval.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                                                ee.GetError(), ee.Message, ee.GetStackTrace());
                        }
                        catch (OdbcException ee)
                        {
                            int err = 0;
                            if (ee.Errors.Count > 0)
                                err = ee.Errors[0].NativeError;
                            rval.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                                err, ee.Message, ee.StackTrace);
                        }
                        catch (Exception ee)
                        {
                            rval.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                                0, ee.Message, ee.StackTrace);
                        }
                        finally
                        {
                            // Runs both after success and after every caught failure, so the reply
                            // holds exactly one TableSync per input row, in input order. Example:
                            // for three rows where the second fails, there are three entries and
                            // only the second has ex set.
                            if (json.Data == null)
                                json.Data = new List<TableSync>();
                            json.Data.Add(rval);
                            json.RecordsTotal++;
                        }
                    }

                    cn.Close();
                    return (json);
                }
            }
            catch (RsaException ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                                    ee.GetError(), ee.Message, ee.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ee)
            {
                int err = 0;
                if (ee.Errors.Count > 0)
                    err = ee.Errors[0].NativeError;
                RsaResponse errr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    err, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errr);
            }
            catch (HttpResponseException ee)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ee.GetType().FullName + ": " + ee.Message + "\n" + ee.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                                    0, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Inserts new records one at a time with DB_INSERT and returns each row as it stands after
        /// SqlWrite, which receives it by ref. A row with an empty code or name aborts the request
        /// with 400 only when the body holds a single record. In a larger batch such rows are
        /// dropped silently, so the reply can list fewer rows than were sent.
        /// </summary>
        [HttpPost]
        [Route("api/rentri/materiali/post")]
        public FacileJson<MaterialiDb> Post([FromBody] FacileJson<MaterialiDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand();
                    cm.Connection = cn;

                    FacileJson<MaterialiDb> json = new FacileJson<MaterialiDb>();

                    foreach (MaterialiDb v in value.Data)
                    {
                        Object obj = null;
                        MaterialiDb wrow = v;

                        // correggo codice e nome
                        wrow.mat_code = (wrow.mat_code ?? string.Empty).Trim();
                        // A null value is treated as empty, so a missing code or name falls into
                        // the blank checks below instead of raising a null reference.
                        wrow.mat_name = (wrow.mat_name ?? string.Empty).Trim();

                        // se i valori non sono validi li tolgo alla prova
                        if (String.IsNullOrWhiteSpace(wrow.mat_code))
                        {
                            // The single-record test uses the size of the input list, not the
                            // number of rows still valid. In a batch of two rows that both have
                            // blank codes, both are skipped and the reply is empty.
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                            continue; // salta il record
                        }
                        if (String.IsNullOrWhiteSpace(wrow.mat_name))
                        {
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            continue; // salta il record
                        }

                        // A write failure is not caught per row as in PostFromSync: it leaves the
                        // loop and ends the whole request with a 500.
                        DbUtils.SqlWrite<MaterialiDb, Object>(ref cm, MaterialiDb.Write, DbMessage.DB_INSERT, ref wrow, ref obj);

                        if (json.Data == null)
                            json.Data = new List<MaterialiDb>();
                        json.Data.Add(wrow);
                        json.RecordsTotal++;
                    }

                    cn.Close();
                    return (json);
                }
            }
            catch (RsaException ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                                    ee.GetError(), ee.Message, ee.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ee)
            {
                int err = 0;
                if (ee.Errors.Count > 0)
                    err = ee.Errors[0].NativeError;
                RsaResponse errr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    err, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errr);
            }
            catch (HttpResponseException ee)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ee.GetType().FullName + ": " + ee.Message + "\n" + ee.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                                    0, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Replaces one record. The body must hold exactly one row, and its mat_id must equal the
        /// route id. Unlike Patch, no existing row is loaded first, and the write uses the SqlWrite
        /// overload that takes no command, so this action opens no connection of its own.
        /// </summary>
        [HttpPut]
        [Route("api/rentri/materiali/put/{id}")]
        public FacileJson<MaterialiDb> Put(int id, [FromBody] FacileJson<MaterialiDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // Put and Patch accept exactly one record; zero or several give 400.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                FacileJson<MaterialiDb> rval = new FacileJson<MaterialiDb>();

                MaterialiDb wrow = value.Data[0];

                // The route id and the body id must agree, so a PUT cannot aim at one id while
                // carrying another; a mismatch ends with 400.
                if (wrow.mat_id != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                // Same normalisation as Post: null becomes empty and surrounding spaces are
                // removed before the blank checks, so a code of only spaces is rejected.
                wrow.mat_code = (wrow.mat_code ?? string.Empty).Trim();
                wrow.mat_name = (wrow.mat_name ?? string.Empty).Trim();

                if (String.IsNullOrWhiteSpace(wrow.mat_code))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                }
                if (String.IsNullOrWhiteSpace(wrow.mat_name))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }
                Object obj = null;
                DbUtils.SqlWrite<MaterialiDb, Object>(MaterialiDb.Write, DbMessage.DB_UPDATE, ref wrow, ref obj);

                if (rval.Data == null)
                    rval.Data = new List<MaterialiDb>();
                rval.Data.Add(wrow);
                rval.RecordsTotal++;
                return (rval);
            }
            catch (RsaException ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                                    ee.GetError(), ee.Message, ee.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ee)
            {
                int err = 0;
                if (ee.Errors.Count > 0)
                    err = ee.Errors[0].NativeError;
                RsaResponse errr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    err, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errr);
            }
            catch (HttpResponseException ee)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ee.GetType().FullName + ": " + ee.Message + "\n" + ee.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                                    0, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Applies a partial update. The stored row is read, MapField copies the single GenericJson
        /// item onto it, and the merged row is validated and written with DB_UPDATE. A missing id
        /// gives 404 before any change is attempted.
        /// </summary>
        [HttpPatch]
        [Route("api/rentri/materiali/patch/{id}")]
        public FacileJson<MaterialiDb> Patch(int id, [FromBody] GenericJson value)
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
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand();
                    cm.Connection = cn;

                    FacileJson<MaterialiDb> rval = new FacileJson<MaterialiDb>();

                    MaterialiDb old = new MaterialiDb();

                    // Search uses this action's own command and connection, which the later write
                    // reuses.
                    bool found = MaterialiDb.Search(ref cm, id, ref old);

                    if (!found)
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    DbUtils.MapField(ref old, value.Data[0]);

                    // Checked after the merge, so a body whose fields change mat_id is refused
                    // with 400.
                    if (old.mat_id != id)
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                    // correggo valori esistenti
                    old.mat_code = (old.mat_code ?? string.Empty).Trim();
                    old.mat_name = (old.mat_name ?? string.Empty).Trim();

                    // A blank code or name after trimming blocks the update, whether the blank
                    // value came from the patch or was already stored.
                    if (String.IsNullOrWhiteSpace(old.mat_code))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Vuoto");
                    }
                    if (String.IsNullOrWhiteSpace(old.mat_name))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                    }
                    Object obj = null;
                    DbUtils.SqlWrite<MaterialiDb, Object>(ref cm, MaterialiDb.Write, DbMessage.DB_UPDATE, ref old, ref obj);

                    if (rval.Data == null)
                        rval.Data = new List<MaterialiDb>();
                    // The reply returns the whole merged row, not just the fields that were
                    // patched.
                    rval.Data.Add(old);
                    rval.RecordsTotal++;

                    cn.Close();
                    return (rval);
                }
            }
            catch (RsaException ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                                    ee.GetError(), ee.Message, ee.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ee)
            {
                int err = 0;
                if (ee.Errors.Count > 0)
                    err = ee.Errors[0].NativeError;
                RsaResponse errr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    err, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errr);
            }
            catch (HttpResponseException ee)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ee.GetType().FullName + ": " + ee.Message + "\n" + ee.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                                    0, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Removes one record after confirming it exists, and returns no body on success. A missing
        /// id gives 404.
        /// </summary>
        [HttpDelete]
        [Route("api/rentri/materiali/delete/{id}")]
        public void Delete(int id)
        {
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand();
                    cm.Connection = cn;

                    MaterialiDb old = new MaterialiDb();

                    bool found = MaterialiDb.Search(ref cm, id, ref old);

                    if (!found)
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    Object obj = null;
                    // The row handed to DB_DELETE is the one read by Search, not data from the
                    // request.
                    DbUtils.SqlWrite<MaterialiDb, Object>(ref cm, MaterialiDb.Write, DbMessage.DB_DELETE, ref old, ref obj);
                }
            }
            catch (RsaException ee)
            {
                // An RsaException carrying CancelErr is answered with 403 instead of 500, so the
                // client can tell this case apart from other failures.
                if (ee.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse aerr = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                                        ee.GetError(), ee.Message, ee.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, aerr);
                }

                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                                        ee.GetError(), ee.Message, ee.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ee)
            {
                int err = 0;
                if (ee.Errors.Count > 0)
                    err = ee.Errors[0].NativeError;
                RsaResponse errr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    err, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errr);
            }
            catch (HttpResponseException ee)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ee.GetType().FullName + ": " + ee.Message + "\n" + ee.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ee)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                                    0, ee.Message, ee.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
    }
}
