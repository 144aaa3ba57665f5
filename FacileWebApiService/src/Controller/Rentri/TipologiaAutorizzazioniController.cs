/*
 * Exposes HTTP endpoints for reading, creating, syncing, updating and deleting rows of the
 * admin.tipautor table, each shaped as a TipologiaAutorizzazioniDb record and returned inside a
 * FacileJson envelope of Data plus RecordsTotal. Reads either build SQL text and map each result
 * row through DbUtils.SqlRead, or look up a single record with TipologiaAutorizzazioniDb.Search.
 * Writes pass a record to DbUtils.SqlWrite with the model's Write routine and a DbMessage verb for
 * insert, bulk insert, update or delete. Every endpoint follows the same error path: RsaException,
 * OdbcException and any other exception become an RsaResponse wrapped in a 500 response, while
 * HttpResponseException is logged and rethrown unchanged.
 */
using FacileWebApiService.Models;
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Collections.Concurrent;
using FacileWebApiService.Extensions;
using Serilog;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace FacileWebApiService.Controller.Rentri
{
    /// <summary>
    /// Every route lives under api/rentri/tipologie_autorizzazioni and accepts cross-origin calls
    /// from any origin, header and method. Each endpoint that opens its own connection uses
    /// DbUtils.GetConnectionString(0).
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class TipologiaAutorizzazioniController : RsaApiController
    {
        public TipologiaAutorizzazioniController() : base()
        {
        }

        /// <summary>
        /// Returns one default-constructed record and increments RecordsTotal once, so callers can
        /// get the field layout and initial values of a new row without touching the database.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/tipologie_autorizzazioni/blank")]
        public FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> Blank()
        {
            // Nothing inside this try reads the database, but the same four catch blocks as the
            // other endpoints are kept, so any failure is still reported in the shared RsaResponse
            // format.
            try
            {
                FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> ret = new FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb>();
                FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb row = new FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb();

                // Data is created lazily here and in every other method that fills an envelope, so
                // an envelope that never receives a row keeps Data as it was constructed.
                if (ret.Data == null)
                    ret.Data = new List<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb>();

                ret.Data.Add(row);
                ret.RecordsTotal++;

                return ret;
            }
            catch (RsaException rsaex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (OdbcException ex)
            {
                // The native code comes from the first entry of the ODBC error collection; when
                // the collection is empty, the response carries 0.
                int err = 0;
                if (ex.Errors.Count > 0)
                    err = ex.Errors[0].NativeError;

                RsaResponse rsa = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (HttpResponseException exh)
            {
                // Sits before the generic Exception catch so that responses already built with a
                // status code, such as the 400 and 404 errors thrown in other methods, are logged
                // and passed on as they are instead of being rewrapped as a 500.
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
        }

        /// <summary>
        /// Paged, filtered and searched list. It has no HttpGet attribute; Web API's naming
        /// convention maps methods whose names start with Get to the GET verb. top and skip are
        /// handed to DbUtils.QueryAdapt with the final query text; filter is appended as a raw SQL
        /// condition, search matches name, code or id, and inlinecount asks for the total count of
        /// matching rows.
        /// </summary>
        [Route("api/rentri/tipologie_autorizzazioni/get")]
        public FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                // The filter goes into the WHERE clause as SQL text, so it is checked first; when
                // SqlDangerCheck reports a match, the RsaException is caught below and returned as
                // a 500.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> ret = new FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb>();

                    cn.Open();
                    OdbcCommand cm = new OdbcCommand { Connection = cn };

                    // The search text is upper-cased, and each column is wrapped in UPPER in the
                    // LIKE clauses below, so matching ignores case. The SqlQuote arguments request
                    // leading and trailing wildcards and escaping of any wildcard characters the
                    // user typed.
                    string searchquery = string.IsNullOrWhiteSpace(search) ?
                        "" :
                        search.ToUpper().SqlQuote(percentBefore: true, percentAfter: true, escapeWildcards: true);

                    long recordsTotal = 0;

                    // The count query repeats the WHERE clause of the data query exactly, but
                    // without ORDER BY and paging. Any change to the filter or search conditions
                    // must be made in both places, or the total will not match the listed rows.
                    if (inlinecount)
                    {
                        string querycount = $"SELECT COUNT(*) FROM admin.tipautor";

                        // tau_id > 0 is always present, which lets the optional filter and search
                        // parts be added with AND; rows with an id of zero or below are never
                        // listed.
                        if (string.IsNullOrWhiteSpace(filter))
                            querycount = $"{querycount} WHERE tau_id > 0";
                        else
                            querycount = $"{querycount} WHERE tau_id > 0 AND ({filter})";

                        if (!string.IsNullOrWhiteSpace(searchquery))
                        {

                            // The id is cast to text and trimmed so a search such as "12" also
                            // matches ids 12, 112 or 1205 through LIKE.
                            querycount = $"{querycount} AND (UPPER(tau_name) LIKE {searchquery} OR UPPER(tau_code) LIKE {searchquery} OR TRIM(CAST(tau_id AS VARCHAR(15))) LIKE {searchquery})";
                        }

                        // Called without top and skip, so the count covers every matching row
                        // rather than just one page.
                        cm.CommandText = DbUtils.QueryAdapt(querycount);
                        recordsTotal = Convert.ToInt64(cm.ExecuteScalar());
                    }

                    string query = $"SELECT * FROM admin.tipautor";
                    if (string.IsNullOrWhiteSpace(filter))
                        query = $"{query} WHERE tau_id > 0";
                    else
                        query = $"{query} WHERE tau_id > 0 AND ({filter})";

                    if (!string.IsNullOrWhiteSpace(searchquery))
                    {
                        query = $"{query} AND (UPPER(tau_name) LIKE {searchquery} OR UPPER(tau_code) LIKE {searchquery} OR TRIM(CAST(tau_id AS VARCHAR(15))) LIKE {searchquery})";
                    }

                    // With no orderby, rows come back sorted by tau_id. Otherwise the value must
                    // be a comma-separated list of names made of letters, digits, underscores or
                    // dots, each optionally followed by ASC or DESC in any case. For example,
                    // "tau_code desc, tau_id" passes, while "UPPER(tau_name)" fails because of the
                    // parentheses and gets a 400.
                    if (string.IsNullOrWhiteSpace(orderby))
                        query = $"{query} ORDER BY tau_id";
                    else if (!Regex.IsMatch(orderby, @"^\s*[A-Za-z0-9_\.]+(\s+(ASC|DESC))?\s*(,\s*[A-Za-z0-9_\.]+(\s+(ASC|DESC))?\s*)*$", RegexOptions.IgnoreCase))
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                    else
                        query = $"{query} ORDER BY {orderby}";

                    // Paging is applied only here, on the data query, through the top and skip
                    // values passed to QueryAdapt.
                    cm.CommandText = DbUtils.QueryAdapt(query, top, skip);

                    // Each reader row is copied into a fresh record by SqlRead, and RecordsTotal
                    // counts the rows actually returned.
                    OdbcDataReader rd = cm.ExecuteReader();

                    while (rd.Read())
                    {
                        var row = new FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb();
                        DbUtils.SqlRead(ref rd, ref row, null);

                        if (ret.Data == null)
                            ret.Data = new List<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb>();

                        ret.Data.Add(row);
                        ret.RecordsTotal++;
                    }

                    // The reader is closed before the connection; the using block would dispose
                    // the connection anyway if anything threw earlier.
                    rd.Close();
                    cn.Close();

                    // With inlinecount, the row count is replaced by the full count. For example,
                    // if the reader yields 10 rows while the count query finds 25, RecordsTotal is
                    // 25; without inlinecount it stays 10.
                    if (inlinecount)
                    {
                        ret.RecordsTotal = recordsTotal;
                    }

                    return ret;
                }
            }
            catch (RsaException rsaex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0)
                    err = ex.Errors[0].NativeError;

                RsaResponse rsa = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (HttpResponseException exh)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
        }

        /// <summary>
        /// Single record lookup by tau_id. Search receives a null command here, unlike Patch and
        /// Delete, which pass a command bound to their own open connection.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/tipologie_autorizzazioni/get/{codice}")]
        public FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> Get(int codice)
        {
            try
            {
                FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> ret = new FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb>();
                FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb row = new FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb();

                OdbcCommand cm = null;
                // When Search finds nothing, the method still succeeds and returns an envelope
                // with no rows, whereas Patch and Delete answer 404 for the same case.
                if (FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb.Search(ref cm, codice, ref row))
                {
                    if (ret.Data == null)
                        ret.Data = new List<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb>();

                    ret.Data.Add(row);
                    ret.RecordsTotal++;
                }

                return ret;
            }
            catch (RsaException rsaex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0)
                    err = ex.Errors[0].NativeError;

                RsaResponse rsa = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (HttpResponseException exh)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
        }

        /// <summary>
        /// Export used for synchronisation. The four routes let limit, offset and a starting date
        /// be given as path segments; any omitted ones keep their defaults, and Web API model
        /// binding parses the date segment.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/tipologie_autorizzazioni/getforsync")]
        [Route("api/rentri/tipologie_autorizzazioni/getforsync/{limit}")]
        [Route("api/rentri/tipologie_autorizzazioni/getforsync/{limit}/{offset}")]
        [Route("api/rentri/tipologie_autorizzazioni/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> ret = new FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb>();

                    cn.Open();
                    OdbcCommand cm = new OdbcCommand { Connection = cn };

                    // With a date, only rows whose tau_last_update is on or after it are returned,
                    // oldest change first, so a caller can continue from the latest change it has
                    // seen. Without a date, every row is returned in tau_id order.
                    if (data != null)
                    {
                        // Unlike GetList, there is no tau_id > 0 condition here, so rows of every
                        // id are exported.
                        cm.CommandText = DbUtils.QueryAdapt($"SELECT * FROM admin.tipautor WHERE tau_last_update >= ? ORDER BY tau_last_update", limit, offset);
                        cm.Parameters.Clear();
                        // The date is bound to the single ? placeholder as an ODBC DateTime
                        // parameter rather than written into the SQL text.
                        cm.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        cm.CommandText = DbUtils.QueryAdapt($"SELECT * FROM admin.tipautor ORDER BY tau_id", limit, offset);
                        cm.Parameters.Clear();
                    }

                    // RecordsTotal is never replaced by a separate count here, so it always equals
                    // the number of rows in this page.
                    OdbcDataReader rd = cm.ExecuteReader();

                    while (rd.Read())
                    {
                        var row = new FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb();
                        DbUtils.SqlRead(ref rd, ref row, null);

                        if (ret.Data == null)
                            ret.Data = new List<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb>();

                        ret.Data.Add(row);
                        ret.RecordsTotal++;
                    }

                    rd.Close();
                    cn.Close();

                    return ret;
                }
            }
            catch (RsaException rsaex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0)
                    err = ex.Errors[0].NativeError;

                RsaResponse rsa = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (HttpResponseException exh)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
        }



        /// <summary>
        /// Bulk insert from a sync source that reports its result row by row: one TableSync entry
        /// per input record, in input order, each carrying the record's tau_id and, if its write
        /// failed, the error.
        /// </summary>
        [HttpPost]
        [Route("api/rentri/tipologie_autorizzazioni/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody]FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> value)
        {
            // These checks run before the try, so their 400 responses are thrown directly rather
            // than passing through the catch blocks below.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            // RecordsTotal must equal the number of rows sent. For example, 3 rows with
            // RecordsTotal 2 are rejected before anything is written.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand { Connection = cn };

                    FacileJson<TableSync> ret = new FacileJson<TableSync>();

                    // All records share one connection and one command, which SqlWrite receives by
                    // ref.
                    foreach (var entity in value.Data)
                    {
                        var row = entity;
                        var res = new TableSync();

                        // codice is set before the write, so even a failed row can be matched to
                        // its input record by id.
                        res.codice = row.tau_id;

                        try
                        {
                            object extra = null;
                            // Errors from a single record are caught here and stored in that
                            // record's result, so one failing record does not stop the others. For
                            // example, if the second of three records hits an ODBC error, all
                            // three still get results and only the second has ex set.
                            DbUtils.SqlWrite(ref cm, FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb.Write, DbMessage.DB_BULK_INS, ref row, ref extra, false, false);
                        }
                        catch (RsaException rsaex)
                        {
                            res.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                        }
                        catch (OdbcException ex)
                        {
                            int err = 0;
                            if (ex.Errors.Count > 0)
                                err = ex.Errors[0].NativeError;

                            res.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            res.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // The finally block always adds the result, whether the write
                            // succeeded or failed, which keeps the response aligned one-to-one
                            // with the input.
                            if (ret.Data == null)
                                ret.Data = new List<TableSync>();

                            ret.Data.Add(res);
                            ret.RecordsTotal++;
                        }
                    }

                    cn.Close();
                    return ret;
                }
            }
            catch (RsaException rsaex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0)
                    err = ex.Errors[0].NativeError;

                RsaResponse rsa = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (HttpResponseException exh)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
        }

        /// <summary>
        /// Inserts new records. It validates and trims code and name on each input record and
        /// returns only the records actually written.
        /// </summary>
        [HttpPost]
        [Route("api/rentri/tipologie_autorizzazioni/post")]
        public FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> Post([FromBody] FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            // The same count rule as PostFromSync applies: the declared RecordsTotal must equal
            // Data.Count.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand();
                    cm.Connection = cn;

                    FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> ret = new FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb>();
                    // The connection and command opened above are not handed to this SqlWrite
                    // overload; each insert goes through DbUtils.SqlWrite without them.
                    foreach (FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb item in value.Data)
                    {
                        object extra = null;
                        FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb row = item;

                        //Controllo campi obbligatori.
                        row.tau_code = (row.tau_code ?? string.Empty).Trim();

                        // Code and name are trimmed in place, with null becoming an empty string,
                        // so the stored and returned values carry no surrounding spaces.
                        row.tau_name = (row.tau_name ?? string.Empty).Trim();

                        // A blank code or name rejects the request only when exactly one record
                        // was sent. With several records, the invalid one is skipped with no error
                        // and is missing from the response. For example, 3 records with one blank
                        // name return 2 records and RecordsTotal 2.
                        if (string.IsNullOrWhiteSpace(row.tau_code))
                        {
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                        }
                        else if (string.IsNullOrWhiteSpace(row.tau_name))
                        {
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                        }
                        else
                        {
                            // The record is passed by ref, so the response holds the instance as
                            // SqlWrite left it after the insert.
                            DbUtils.SqlWrite(FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb.Write, DbMessage.DB_INSERT, ref row, ref extra, false);

                            if (ret.Data == null)
                                ret.Data = new List<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb>();

                            ret.Data.Add(row);
                            ret.RecordsTotal++;
                        }
                    }

                    cn.Close();
                    return ret;
                }
            }
            catch (RsaException rsaex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0)
                    err = ex.Errors[0].NativeError;

                RsaResponse rsa = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (HttpResponseException exh)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
        }

        /// <summary>
        /// Replaces a single record. The body must hold exactly one record whose tau_id equals the
        /// id in the route.
        /// </summary>
        [HttpPut]
        [Route("api/rentri/tipologie_autorizzazioni/put/{id}")]
        public FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> Put(int id, [FromBody]FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            // Checked after the count-match rule, so a body with 2 rows and RecordsTotal 2 passes
            // the first check and fails here.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> ret = new FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb>();
                FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb newValue = value.Data[0];

                // The id check runs before the code and name validation, so a mismatched id is
                // reported even when the fields are also blank.
                if (newValue.tau_id != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                //Controllo campi obbligatori.
                newValue.tau_code = (newValue.tau_code ?? string.Empty).Trim();

                newValue.tau_name = (newValue.tau_name ?? string.Empty).Trim();

                // The same trimming rules as Post apply, but here a blank code or name always
                // produces a 400, since only one record is allowed.
                if (string.IsNullOrWhiteSpace(newValue.tau_code))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                else if (string.IsNullOrWhiteSpace(newValue.tau_name))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                object extra = null;
                // The update goes through the SqlWrite overload that takes no command; the method
                // opens no connection of its own and does not check beforehand that the id exists.
                DbUtils.SqlWrite(FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb.Write, DbMessage.DB_UPDATE, ref newValue, ref extra, false);

                if (ret.Data == null)
                    ret.Data = new List<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb>();

                ret.Data.Add(newValue);
                ret.RecordsTotal++;

                return ret;
            }
            catch (RsaException rsaex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0)
                    err = ex.Errors[0].NativeError;

                RsaResponse rsa = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (HttpResponseException exh)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
        }

        /// <summary>
        /// Partial update. The stored record is loaded first, and the submitted fields from a
        /// GenericJson body are merged onto it through DbUtils.MapField; the merged record is then
        /// validated and written back.
        /// </summary>
        [HttpPatch]
        [Route("api/rentri/tipologie_autorizzazioni/patch/{id}")]
        public FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> Patch(int id, [FromBody]GenericJson value)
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
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand { Connection = cn };
                    FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb> ret = new FacileJson<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb>();

                    FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb item = new FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb();
                    // A missing record produces a 404 before any of the submitted data is looked
                    // at.
                    if (!FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb.Search(ref cm, id, ref item))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    // The id check comes after the merge, so it fails only if the submitted fields
                    // change tau_id to a value other than the route id.
                    DbUtils.MapField(ref item, value.Data[0]);

                    if (item.tau_id != id)
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                    //Controllo campi obbligatori.
                    item.tau_code = (item.tau_code ?? string.Empty).Trim();

                    item.tau_name = (item.tau_name ?? string.Empty).Trim();

                    if (string.IsNullOrWhiteSpace(item.tau_code))
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                    else if (string.IsNullOrWhiteSpace(item.tau_name))
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                    object extra = null;
                    // The update reuses the command bound to this connection, the same one Search
                    // used to load the record.
                    DbUtils.SqlWrite(ref cm, FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb.Write, DbMessage.DB_UPDATE, ref item, ref extra, false, false);


                    if (ret.Data == null)
                        ret.Data = new List<FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb>();

                    ret.Data.Add(item);
                    ret.RecordsTotal++;


                    cn.Close();

                    return ret;
                }
            }
            catch (RsaException rsaex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0)
                    err = ex.Errors[0].NativeError;

                RsaResponse rsa = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (HttpResponseException exh)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
        }

        /// <summary>
        /// Deletes one record by id. The record is loaded first, so a missing id gives 404. A void
        /// action returns no body, which Web API sends as 204 on success.
        /// </summary>
        [HttpDelete]
        [Route("api/rentri/tipologie_autorizzazioni/delete/{id}")]
        public void Delete(int id)
        {
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand { Connection = cn };

                    FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb item = new FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb();
                    // Search fills item with the stored values, and that loaded record is what
                    // SqlWrite receives for the delete.
                    if (!FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb.Search(ref cm, id, ref item))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    object extra = null;
                    DbUtils.SqlWrite(ref cm, FacileWebApiService.Models.Rentri.Codifiche.TipologiaAutorizzazioniDb.Write, DbMessage.DB_DELETE, ref item, ref extra, false, false);

                }

            }
            catch (RsaException rsaex)
            {

                // An RsaException carrying CancelErr becomes 403 Forbidden instead of 500, so
                // callers can tell a refused delete apart from a server failure; the response body
                // has the same RsaResponse shape in both cases.
                if (rsaex.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse rsa1 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, rsa1);
                }

                RsaResponse rsa = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0)
                    err = ex.Errors[0].NativeError;

                RsaResponse rsa = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
            catch (HttpResponseException exh)
            {
                // The 404 thrown above for a missing record reaches the caller through this catch
                // with its status unchanged.
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsa = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsa);
            }
        }


    }
}
