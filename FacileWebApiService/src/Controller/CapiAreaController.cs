/*
 * Serves the admin.capiarea table over HTTP through ODBC: blank-record and list/detail reads, sync
 * export and import, and insert, full update, partial update and delete. Actions that run SQL
 * directly open their own connection with DbUtils.GetConnectionString(0, false) and pass query
 * text through DbUtils.QueryAdapt along with paging counts. Get, Put, Patch and Delete instead
 * call CapiAreaDb.Search or the DbUtils.SqlWrite overload that takes no command. Results go back
 * in a FacileJson whose Data list is created on the first row, so a response with no rows has null
 * Data and RecordsTotal 0. Every action turns RsaException, OdbcException and other exceptions
 * into an HttpResponseException carrying an RsaResponse, while an HttpResponseException already
 * raised is logged and rethrown with its status intact.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Lets any origin call every action in this controller, with any header and any HTTP method.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class CapiAreaController : RsaApiController
	{
        #region Read data

        /// <summary>
        /// GetList calls this before it appends the caller's orderby text verbatim after ORDER BY;
        /// a false result there becomes a 400 response.
        /// </summary>
        private static bool IsValidOrderBy(string orderby)
        {
            return orderby.IsOrderByList();
        }

        /// <summary>
        /// Blank Area corrispondenza
        /// </summary>
        /// <returns>Blank dati</returns>
        [HttpGet]
        public FacileJson<CapiAreaDb> Blank()
        {
            // The try covers opening the connection and reading the rows, so every failure reaches
            // one of the catch blocks below.
            try
            {
                // This is the same connection-string call used by every action here that opens its
                // own connection.
                var connection = DbUtils.GetConnectionString(0, false);
                using (var conn = new OdbcConnection(connection))
                {
                    conn.Open();
                    var cmd = new OdbcCommand
                    {
                        Connection = conn
                    };

                    var fj = new FacileJson<CapiAreaDb>();

                    // COALESCE turns the NULL that MAX returns on an empty table into 0, so the
                    // proposed code is 1 for an empty table; if the highest stored code is 7, the
                    // blank record carries 8.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(cpr_codice),0) as codice FROM admin.capiarea", 0, 0);

                    // An aggregate with no GROUP BY yields exactly one row, so the loop runs once
                    // and the response holds one record with RecordsTotal 1.
                    var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // Only the code is filled in; every other field keeps the default set by
                        // CapiAreaDb's constructor.
                        CapiAreaDb record = new CapiAreaDb
                        {
                            cpr_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice"))
                        };
                        // The list is created on the first row, so Data would stay null if nothing
                        // were read.
                        if (fj.Data == null)
                        {
                            fj.Data = new List<CapiAreaDb>();
                        }
                        fj.Data.Add(record);
                        fj.RecordsTotal += 1;
                    }
                    // The reader is closed before the connection; the using block still disposes
                    // the connection when an exception skips these lines.
                    reader.Close();
                    conn.Close();
                    return fj;
                }
            }
            catch (RsaException dbex)
            {
                // The RsaException's own error code and stack trace go into the payload, and the
                // client receives status 500.
                var response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, dbex.GetError(), dbex.Message, dbex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException dbex)
            {
                // The native error comes from the first ODBC error only and stays 0 when the
                // driver reports none.
                int npgErr = 0;
                if (dbex.Errors.Count > 0)
                {
                    npgErr = dbex.Errors[0].NativeError;
                }
                var response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, npgErr, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                // A response exception created inside the try is logged and rethrown unchanged so
                // it keeps its own status code; this catch must come before catch (Exception),
                // otherwise the compiler rejects the unreachable handler.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure maps to status 500 with error code 0 and the exception's
                // message and stack trace.
                var response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Legge l'elenco degli Area corrispondenza, è possibile effettuare filtri, ricerche, ordinamenti e paginazioni
        /// </summary>
        /// <param name="top">numero di elementi da visualizzare</param>
        /// <param name="skip">numero di elementi da saltare</param>
        /// <param name="orderby">campi di ordinamento, separati da virgola, nel formato campo1 {asc|desc},campo2 {asc|desc},...</param>
        /// <param name="search">parole separate da spazio da ricercare nel contenuto dei campi</param>
        /// <param name="filter">filtri di ricerca "in & out", applicabili ai campi del modello</param>
        /// <param name="inlinecount">richiesta di ritorno del numero totale di record ritornabili senza impaginazione</param>
        /// <returns>Lista Area corrispondenza</returns>
        [HttpGet]
        [Route("api/capiarea/get")]
        public FacileJson<CapiAreaDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            // The whole action runs inside one try, so validation failures raised inside it pass
            // through the same catch chain as database errors.
            try
            {
                // The filter is checked before any connection is opened; a hit raises an
                // RsaException that the catch below turns into a 500 response, not a 400.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                var connection = DbUtils.GetConnectionString(0, false);
                using (var conn = new OdbcConnection(connection))
                {
                    var fj = new FacileJson<CapiAreaDb>();
                    conn.Open();
                    var cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    // The search text is upper-cased and quoted once, and that same literal goes
                    // into both the count query and the data query so they match the same rows;
                    // blank search leaves it empty and the search clause is dropped.
                    var sqlSearch = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);
                    var count = "";
                    // This stays 0 when inlinecount is false, and in that case it is never used.
                    long iccount = 0;
                    // The count query repeats the WHERE clause of the data query but has no ORDER
                    // BY or paging, so it reports every matching row regardless of top and skip.
                    if (inlinecount)
                    {
                        /* query di count record */
                        count = "SELECT COUNT(*) FROM admin.capiarea";
                        // The fixed condition cpr_codice > 0 lets the filter and search be
                        // appended with AND, and it hides rows with a zero or negative code; the
                        // parentheses keep an OR inside the filter from escaping, as in WHERE
                        // cpr_codice > 0 AND (a=1 OR b=2).
                        if (string.IsNullOrWhiteSpace(filter))
                            count += " WHERE cpr_codice > 0";
                        else
                            count += $" WHERE cpr_codice > 0 AND ({filter})";
                        // Casting the numeric code to VARCHAR(15) and trimming it lets the same
                        // LIKE pattern match either the description or the code text.
                        if (!string.IsNullOrWhiteSpace(search))
                            count += $" AND (cpr_desc LIKE {sqlSearch} OR TRIM(CAST(cpr_codice AS VARCHAR(15))) LIKE {sqlSearch})";
                        cmd.CommandText = DbUtils.QueryAdapt(count, 0, 0);
                        // ExecuteScalar returns the single COUNT value, and Convert.ToInt64
                        // accepts whatever numeric type the driver reports for it.
                        iccount = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    /* query da parametri */
                    var query = "SELECT * FROM admin.capiarea";
                    // This WHERE clause must stay identical to the one in the count query, or the
                    // RecordsTotal returned with inlinecount would disagree with the rows that can
                    // be paged.
                    if (string.IsNullOrWhiteSpace(filter))
                        query += " WHERE cpr_codice > 0";
                    else
                        query += $" WHERE cpr_codice > 0 AND ({filter})";
                    if (!string.IsNullOrWhiteSpace(search))
                        query += $" AND (cpr_desc LIKE {sqlSearch} OR TRIM(CAST(cpr_codice AS VARCHAR(15))) LIKE {sqlSearch})";
                    // Without an orderby the rows are sorted by code, which gives paging a fixed
                    // order; an invalid orderby throws a 400 from inside the try, and that
                    // exception is logged and rethrown by the HttpResponseException catch after
                    // the count query has already run.
                    if (string.IsNullOrWhiteSpace(orderby))
                        query += " ORDER BY cpr_codice";
                    else if (!IsValidOrderBy(orderby))
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                    else
                        query += $" ORDER BY {orderby}";
                    // The paging values top and skip are handed to QueryAdapt together with the
                    // finished query text, which is the only place they are used.
                    cmd.CommandText = DbUtils.QueryAdapt(query, top, skip);
                    var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var record = new CapiAreaDb();
                        // SqlRead fills the new record from the reader's current row; both are
                        // passed by ref.
                        DbUtils.SqlRead(ref reader, ref record);
                        if (fj.Data == null)
                            fj.Data = new List<CapiAreaDb>();
                        fj.Data.Add(record);
                        // Until the check below, RecordsTotal counts only the rows on this page.
                        fj.RecordsTotal += 1;
                    }
                    reader.Close();
                    conn.Close();
                    // With inlinecount the page size is replaced by the full match count; with 45
                    // matching rows, top 10 and skip 20, Data holds 10 items and RecordsTotal
                    // becomes 45, or 10 without inlinecount.
                    if (inlinecount)
                        fj.RecordsTotal = iccount;
                    return fj;
                }
            }
            catch (RsaException dbex)
            {
                var response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, dbex.GetError(), dbex.Message, dbex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException dbex)
            {
                int npgErr = 0;
                if (dbex.Errors.Count > 0)
                {
                    npgErr = dbex.Errors[0].NativeError;
                }
                var response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, npgErr, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Legge il dettaglio Area corrispondenza
        /// </summary>
        /// <param name="codice">Codice Area corrispondenza</param>
        /// <returns>Area corrispondenza</returns>
        [HttpGet]
        [Route("api/capiarea/get/{codice}")]
        public FacileJson<CapiAreaDb> Get(int codice)
        {
            try
            {
                // Search receives a null command by ref and fills record when it returns true; on
                // false the response has null Data and RecordsTotal 0 with a normal success
                // status, unlike Patch and Delete, which answer 404.
                var fj = new FacileJson<CapiAreaDb>();
                var record = new CapiAreaDb();
                OdbcCommand cmd = null;
                if (CapiAreaDb.Search(ref cmd, codice, ref record))
                {
                    if (fj.Data == null)
                        fj.Data = new List<CapiAreaDb>();
                    fj.Data.Add(record);
                    fj.RecordsTotal += 1;
                }
                return fj;
            }
            catch (RsaException dbex)
            {
                var response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, dbex.GetError(), dbex.Message, dbex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException dbex)
            {
                int npgErr = 0;
                if (dbex.Errors.Count > 0)
                {
                    npgErr = dbex.Errors[0].NativeError;
                }
                var response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, npgErr, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        #endregion Read data

        #region Table Sync

        /// <summary>
        /// Elenco Area corrispondenza modificati dopo una certa data per sincronizzazione (SELECT NON PAGINATO E SENZA FILTRI)
        /// </summary>
        /// <param name="limit">numero di elementi da visualizzare</param>
        /// <param name="offset">numero di elementi da saltare</param>
        /// <param name="data">data di riferimento</param>
        /// <returns>Lista record in formato JSON</returns>
        [HttpGet]
        [Route("api/capiarea/getforsync")]
        [Route("api/capiarea/getforsync/{limit}")]
        [Route("api/capiarea/getforsync/{limit}/{offset}")]
        [Route("api/capiarea/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<CapiAreaDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            // The four routes let limit, offset and the reference date come from the path; any
            // part left out takes its default of 0, 0 or null, and a null date selects the
            // full-table branch.
            try
            {
                var connection = DbUtils.GetConnectionString(0, false);
                using (var conn = new OdbcConnection(connection))
                {
                    conn.Open();
                    var cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    var fj = new FacileJson<CapiAreaDb>();

                    // query da parametri
                    if (data != null)
                    {
                        // The ? is a positional ODBC marker, so the parameter name "data" is not
                        // used for binding; only the order in which parameters are added counts.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.capiarea WHERE cpr_last_update >= ? ORDER BY cpr_last_update", limit, offset);
                        // Clearing first ensures the command carries exactly the one parameter
                        // that the marker expects.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        // Without a date the whole table is returned ordered by code; unlike
                        // GetList, there is no cpr_codice > 0 condition here, so rows with any
                        // code are included.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.capiarea ORDER BY cpr_codice", limit, offset);
                        cmd.Parameters.Clear();
                    }

                    // read
                    var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var record = new CapiAreaDb();
                        DbUtils.SqlRead(ref reader, ref record);
                        if (fj.Data == null)
                            fj.Data = new List<CapiAreaDb>();
                        fj.Data.Add(record);
                        // No separate count is run, so RecordsTotal is the number of rows in this
                        // page only.
                        fj.RecordsTotal += 1;
                    }
                    reader.Close();
                    conn.Close();
                    return fj;
                }
            }
            catch (RsaException dbex)
            {
                var response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, dbex.GetError(), dbex.Message, dbex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException dbex)
            {
                int npgErr = 0;
                if (dbex.Errors.Count > 0)
                {
                    npgErr = dbex.Errors[0].NativeError;
                }
                var response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, npgErr, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Sincronizza elementi Area corrispondenza da client a server (INSERT/UPDATE)
        /// </summary>
        /// <param name="value">Area corrispondenza</param>
        /// <returns>Valore con l'esito per ciascun elemento inviato</returns>
        [HttpPost]
        [Route("api/capiarea/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<CapiAreaDb> value)
        {
            // controlli
            if (value == null)
            {
                // These checks run before the try, so their 400 responses leave the action
                // directly without passing through the logging catch.
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            // The declared RecordsTotal must equal the list length; for example, three items sent
            // with RecordsTotal 2 are rejected with 400.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                var connection = DbUtils.GetConnectionString(0, false);
                using (var conn = new OdbcConnection(connection))
                {
                    conn.Open();
                    var cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    // The result holds one TableSync per input record, in input order, whether
                    // that record was written or not.
                    var fj = new FacileJson<TableSync>();
                    foreach (var temp in value.Data)
                    {
                        var record = temp;
                        // The code is copied before the write so the result entry still identifies
                        // the record if the write throws.
                        TableSync sync = new Models.TableSync
                        {
                            codice = record.cpr_codice,
                        };
                        try
                        {
                            // write
                            object wr = null;
                            // Each record is written through the shared command as DB_BULK_INS,
                            // keeping the code the client sent, unlike Post, which renumbers
                            // records; a failure is stored in sync.ex and the loop goes on to the
                            // next record.
                            DbUtils.SqlWrite(ref cmd, CapiAreaDb.Write, DbMessage.DB_BULK_INS, ref record, ref wr);
                        }
                        catch (RsaException dbex)
                        {
                            // An RsaException from one record's write is recorded in that record's
                            // result, and the request continues.
                            sync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, dbex.GetError(), dbex.Message, dbex.GetStackTrace());
                        }
                        catch (OdbcException dbex)
                        {
                            int npgErr = 0;
                            if (dbex.Errors.Count > 0)
                            {
                                npgErr = dbex.Errors[0].NativeError;
                            }
                            // ODBC failures per record keep the first native error, or 0 when none
                            // is reported, exactly like the outer handler.
                            sync.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, npgErr, dbex.Message, dbex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            // Any other exception, including an HttpResponseException thrown
                            // during the write, is captured here as a generic error for this
                            // record only.
                            sync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // The finally block adds the entry on success and on every caught
                            // failure, so the output count equals the input count.
                            if (fj.Data == null)
                                fj.Data = new List<TableSync>();
                            fj.Data.Add(sync);
                            fj.RecordsTotal += 1;
                        }
                    }
                    // Only failures outside the per-record try, such as opening the connection,
                    // reach the outer catch blocks and fail the whole request.
                    conn.Close();
                    return fj;
                }
            }
            catch (RsaException ex)
            {
                var response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int npgErr = 0;
                if (ex.Errors.Count > 0)
                {
                    npgErr = ex.Errors[0].NativeError;
                }
                var response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, npgErr, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        #endregion Table Sync

        #region Write data

        /// <summary>
        /// Aggiunge un oggetto Area corrispondenza
        /// </summary>
        /// <param name="value">Area corrispondenza</param>
        /// <returns>Area corrispondenza con autoincrement valorizzato</returns>
        public FacileJson<CapiAreaDb> Post([FromBody] FacileJson<CapiAreaDb> value)
        {
            // controlli
            if (value == null)
            {
                // These are the same three checks as in PostFromSync, and they also run before the
                // try.
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                var connection = DbUtils.GetConnectionString(0, false);
                using (var conn = new OdbcConnection(connection))
                {
                    conn.Open();
                    var cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    var fj = new FacileJson<CapiAreaDb>();

                    // The highest existing code is read once before the loop; each record then
                    // takes lid + 1, so a batch written after a stored maximum of 7 gets 8, 9 and
                    // 10.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(cpr_codice),0) FROM admin.capiarea", 0, 0);
                    // COALESCE makes lid 0 on an empty table, so the first inserted record gets
                    // code 1.
                    var lid = Convert.ToInt64(cmd.ExecuteScalar());

                    foreach (var temp in value.Data)
                    {
                        // write
                        object wr = null;
                        var record = temp;

                        // normalizzazioni e controlli fk
                        record.cpr_codice = 1 + (int)lid;
                        // A null description becomes empty, then the value is upper-cased and
                        // trimmed, so " nord " is stored as "NORD".
                        record.cpr_desc = (record.cpr_desc ?? string.Empty).ToUpper().Trim();
                        if (string.IsNullOrWhiteSpace(record.cpr_desc))
                        {
                            // A blank description fails with 400 only when the request holds a
                            // single record; in a larger batch the record is skipped and left out
                            // of the response, so a batch of blank records returns null Data and
                            // RecordsTotal 0.
                            if (value.Data.Count == 1)
                            {
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            }
                            // else continua su altri elementi
                            continue;
                        }

                        // write
                        DbUtils.SqlWrite(ref cmd, CapiAreaDb.Write, DbMessage.DB_INSERT, ref record, ref wr);

                        // The next code is taken from the record after SqlWrite, which receives it
                        // by ref; for records A, blank and B after a maximum of 7, A gets 8 and B
                        // gets 9.
                        lid = record.cpr_codice;

                        // response
                        if (fj.Data == null)
                            fj.Data = new List<CapiAreaDb>();
                        // The response returns each inserted record with its assigned code, in
                        // input order, leaving out the skipped ones.
                        fj.Data.Add(record);
                        fj.RecordsTotal += 1;
                    }
                    conn.Close();
                    return fj;
                }
            }
            catch (RsaException dbex)
            {
                var response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, dbex.GetError(), dbex.Message, dbex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException dbex)
            {
                int npgErr = 0;
                if (dbex.Errors.Count > 0)
                {
                    npgErr = dbex.Errors[0].NativeError;
                }
                var response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, npgErr, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Aggiorna un oggetto CapiAreaDb
        /// </summary>
        /// <param name="id">Codice risorsa di riferimento nell'URI</param>
        /// <param name="value">Area corrispondenza</param>
        /// <returns>Area corrispondenza modificato</returns>
        public FacileJson<CapiAreaDb> Put(int id, [FromBody] FacileJson<CapiAreaDb> value)
        {
            // controlli
            if (value == null)
            {
                // These checks run before the try, so their 400 responses are returned without
                // logging.
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // A full update accepts exactly one record; an empty list or several records are
            // rejected with 400.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                var fj = new FacileJson<CapiAreaDb>();

                // normalizzazioni e controlli
                var record = value.Data[0];
                // The code in the body must equal the id in the URI; this 400 is thrown inside the
                // try and is logged and rethrown by the HttpResponseException catch.
                if (record.cpr_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                // The description is normalized the same way as in Post before the blank check, so
                // a description of only spaces is rejected.
                record.cpr_desc = (record.cpr_desc ?? string.Empty).ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(record.cpr_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }

                // write
                object wr = null;
                // This SqlWrite overload takes no command, and this action opens no connection of
                // its own.
                DbUtils.SqlWrite(CapiAreaDb.Write, DbMessage.DB_UPDATE, ref record, ref wr);

                // The response echoes the normalized record that was sent, not a copy read back
                // from the database.
                if (fj.Data == null)
                {
                    fj.Data = new List<CapiAreaDb>();
                }
                fj.Data.Add(record);
                fj.RecordsTotal += 1;
                return fj;
            }
            catch (RsaException dbex)
            {
                var response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, dbex.GetError(), dbex.Message, dbex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException dbex)
            {
                int npgErr = 0;
                if (dbex.Errors.Count > 0)
                {
                    npgErr = dbex.Errors[0].NativeError;
                }
                var response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, npgErr, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Aggiorna parzialmente un oggetto CapiAreaDb
        /// </summary>
        /// <param name="id">Codice risorsa di riferimento nell'URI</param>
        /// <param name="value">Patch dati da applicare rispetto all'originale</param>
        /// <returns>Area corrispondenza modificato</returns>
        public FacileJson<CapiAreaDb> Patch(int id, [FromBody] GenericJson value)
        {
            // controlli
            if (value == null)
            {
                // These are the same input checks as in Put, applied to the GenericJson envelope;
                // they run before the try.
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                var fj = new FacileJson<CapiAreaDb>();

                // leggo record salvato
                var sv = new CapiAreaDb();
                OdbcCommand cmd = null;
                // The stored record is loaded first, and a missing id is answered with 404 before
                // anything is merged.
                if (!CapiAreaDb.Search(ref cmd, id, ref sv))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                // update campi ricevuti
                DbUtils.MapField(ref sv, value.Data[0]);

                // normalizzazioni e controlli
                if (sv.cpr_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                // Normalization applies to the merged value, so a patch with cpr_desc " sud "
                // stores "SUD".
                sv.cpr_desc = (sv.cpr_desc ?? string.Empty).ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(sv.cpr_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }

                // write
                object wr = null;
                // The merged record is written as a full DB_UPDATE and then returned as it stands
                // after normalization.
                DbUtils.SqlWrite(CapiAreaDb.Write, DbMessage.DB_UPDATE, ref sv, ref wr);

                if (fj.Data == null)
                {
                    fj.Data = new List<CapiAreaDb>();
                }
                fj.Data.Add(sv);
                fj.RecordsTotal += 1;
                return fj;
            }
            catch (RsaException dbex)
            {
                var response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, dbex.GetError(), dbex.Message, dbex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException dbex)
            {
                int npgErr = 0;
                if (dbex.Errors.Count > 0)
                {
                    npgErr = dbex.Errors[0].NativeError;
                }
                var response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, npgErr, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Cancella un oggetto CapiAreaDb dal DB, sebbene avvenga un controllo delle tabelle collegate prima della cancellazione, è consigliabile utilizzare il Delete logico
        /// </summary>
        /// <param name="id">Codice risorsa di riferimento nell'URI</param>
        public void Delete(int id)
        {
            try
            {
                var record = new CapiAreaDb();
                OdbcCommand cmd = null;
                // A missing id is answered with 404 before any delete is tried.
                if (!CapiAreaDb.Search(ref cmd, id, ref record))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                // write
                object wr = null;
                // On success the action returns nothing, and Web API answers a void action with
                // 204 No Content.
                DbUtils.SqlWrite(CapiAreaDb.Write, DbMessage.DB_DELETE, ref record, ref wr);
            }
            catch (RsaException rsaex)
            {
                RsaResponse response;
                // An RsaException whose ErrorCode equals CancelErr becomes 403 Forbidden; the
                // payload is built the same way as for the 500 below, so only the status differs.
                if (rsaex.ErrorCode == RsaException.CancelErr)
                {
                    response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, response);
                }
                // else
                response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException dbex)
            {
                // ODBC errors during the lookup or the delete map to 500 with the first native
                // error code, or 0 when none is reported.
                int npgErr = 0;
                if (dbex.Errors.Count > 0)
                {
                    npgErr = dbex.Errors[0].NativeError;
                }
                var response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, npgErr, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                // The 404 thrown above passes through here and is logged before being rethrown
                // with its status unchanged.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure during the lookup or the delete maps to 500 with error code 0.
                var response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        #endregion Write data
    }
}
