/*
 * Serves HTTP endpoints that read and write rows of the admin.stfisico table: a paged, searched
 * and sorted list, a single row by id, an empty template, an export and import pair for
 * synchronisation, and insert, full update, partial update and delete. Every action wraps its rows
 * in a FacileJson whose Data list is created lazily and whose RecordsTotal is incremented per
 * added item. All writes go through DbUtils.SqlWrite with the StatoFisicoDb.Write callback and a
 * DbMessage code that picks insert, bulk insert, update or delete. Body shape and trimmed code and
 * name are checked before any write. Each action funnels exceptions through the same catch ladder,
 * which turns them into RsaResponse payloads via CreateHttpResponseException.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri;
using Newtonsoft.Json;
using Serilog;

namespace FacileWebApiService.Controller.Rentri.Codifiche
{
    /// <summary>
    /// Any origin, header and method may call the actions of this controller.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class StatoFisicoController : RsaApiController
    {
        /// <summary>
        /// Accepts a comma-separated list of column names made of letters, digits, underscores and
        /// dots, each optionally followed by ASC or DESC in any case. For example, "stf_code desc,
        /// stf_id" matches, while "stf_code;x" or "(stf_id)" do not, because ';' and parentheses
        /// are outside the allowed characters; GetList then falls back to its default order.
        /// </summary>
        private static readonly Regex OrderByPattern = new Regex(
            @"^\s*[A-Za-z0-9_.]+(\s+(ASC|DESC))?(\s*,\s*[A-Za-z0-9_.]+(\s+(ASC|DESC))?)*\s*$",
            RegexOptions.IgnoreCase);

        /// <summary>
        ///     Ritorna un elemento vuoto
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/rentri/stato_fisico/blank")]
        public FacileJson<StatoFisicoDb> Blank()
        {
            // Builds the response without touching the database: one StatoFisicoDb holding
            // whatever its constructor sets, with RecordsTotal raised to 1.
            try
            {
                FacileJson<StatoFisicoDb> ret = new FacileJson<StatoFisicoDb>();
                StatoFisicoDb record = new StatoFisicoDb();

                // The null check allows for a FacileJson whose Data list starts out null; every
                // action here repeats this before its first Add.
                if (ret.Data == null) ret.Data = new List<StatoFisicoDb>();
                ret.Data.Add(record);
                // RecordsTotal is kept equal to the number of items added, so Post, Put and Patch
                // can reject bodies where Data.Count and RecordsTotal differ.
                ret.RecordsTotal++;

                return ret;
            }
            catch (RsaException rex)
            {
                // An RsaException keeps its own error code, message and stack trace in the
                // payload, but is always answered with status 500 here.
                RsaResponse message = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message,
                    rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (OdbcException ex)
            {
                // Takes the driver's native code from the first ODBC error record; when the error
                // collection is empty the code stays 0.
                int err = 0;
                if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;
                RsaResponse message = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (HttpResponseException hrx)
            {
                // An HttpResponseException already carries its own status, such as the 400 and 404
                // responses thrown inside the try blocks, so it is only logged and rethrown
                // unchanged. This catch must stay ahead of catch (Exception), which would
                // otherwise rewrap it as a 500.
                Log.Error("Generata HttpResponseException non gestita : " + hrx.GetType().FullName + ": " +
                          hrx.Message + "\n" + hrx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Everything else becomes a generic error with code 0 and status 500.
                RsaResponse message = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
        }

        /// <summary>
        ///     Elenca le righe del file
        /// </summary>
        /// <param name="top">rows to return</param>
        /// <param name="skip">rows to skip</param>
        /// <param name="orderby">order rows</param>
        /// <param name="search">search for text</param>
        /// <param name="filter">filter for query</param>
        /// <param name="inlinecount">return total record number</param>
        /// <returns></returns>
        [Route("api/rentri/stato_fisico/get")]
        public FacileJson<StatoFisicoDb> GetList(
            int top = 0,
            int skip = 0,
            string orderby = "",
            string search = "",
            string filter = "",
            bool inlinecount = false
        )
        {
            try
            {
                // The filter text is appended verbatim inside the WHERE clause of both queries
                // below, so it is screened by SqlDangerCheck first. A hit raises an RsaException,
                // which the catch below turns into a 500 carrying the reserved-words error.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                // The using block disposes the connection even when a query throws before the
                // explicit Close further down.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<StatoFisicoDb> ret = new FacileJson<StatoFisicoDb>();

                    conn.Open();
                    OdbcCommand command = new OdbcCommand {Connection = conn};

                    // An empty or blank search yields "", which switches the LIKE clause off in
                    // both queries. Otherwise the text is upper-cased and passed through SqlQuote
                    // before it is concatenated.
                    string S = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();
                    string q;
                    // Stays 0 unless inlinecount is set; it is only read back under the same
                    // condition.
                    long total = 0;
                    // count
                    if (inlinecount)
                    {
                        // The count query uses exactly the same WHERE as the row query, including
                        // the stf_id <> 0 exclusion, so the total describes every matching row
                        // regardless of paging.
                        q = "SELECT COUNT(*) FROM admin.stfisico";
                        if (string.IsNullOrWhiteSpace(filter)) q += " WHERE stf_id <> 0";
                        else q += " WHERE stf_id <> 0 AND (" + filter + ")";

                        // Both columns are compared with UPPER and S was already upper-cased, so
                        // the match ignores case. The test is on S rather than on search, so a
                        // whitespace-only search adds no clause.
                        if (!string.IsNullOrWhiteSpace(S))
                            q += " AND (UPPER(stf_name) LIKE " + S + " OR UPPER(stf_code) LIKE " + S + ")";

                        // The count is adapted without top and skip, unlike the row query, so it
                        // is not cut down to one page.
                        command.CommandText = DbUtils.QueryAdapt(q);
                        // Convert.ToInt64 accepts whatever numeric type the driver returns for
                        // COUNT(*).
                        total = Convert.ToInt64(command.ExecuteScalar());
                    }

                    // Rebuilds the same WHERE for the rows. Any change here must be mirrored in
                    // the count query, or RecordsTotal will disagree with the rows actually
                    // filtered.
                    q = "SELECT * FROM admin.stfisico";
                    if (string.IsNullOrWhiteSpace(filter)) q += " WHERE stf_id <> 0";
                    else q += " WHERE stf_id <> 0 AND (" + filter + ")";

                    if (!string.IsNullOrWhiteSpace(S))
                        q += " AND (UPPER(stf_name) LIKE " + S + " OR UPPER(stf_code) LIKE " + S + ")";

                    // An empty orderby, or one the pattern rejects, silently falls back to ORDER
                    // BY stf_id without any error. For example, "stf_name desc" is used as given,
                    // while "stf_name; x" sorts by stf_id.
                    if (string.IsNullOrWhiteSpace(orderby) || !OrderByPattern.IsMatch(orderby)) q += " ORDER BY stf_id";
                    else q += " ORDER BY " + orderby;

                    // top and skip reach QueryAdapt only for this query; both default to 0 when
                    // the caller omits them.
                    command.CommandText = DbUtils.QueryAdapt(q, top, skip);
                    OdbcDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        StatoFisicoDb record = new StatoFisicoDb();
                        // Both arguments go by ref; SqlRead fills the new record from the row the
                        // reader is positioned on.
                        DbUtils.SqlRead(ref reader, ref record);
                        if (ret.Data == null) ret.Data = new List<StatoFisicoDb>();
                        ret.Data.Add(record);
                        // Without inlinecount, RecordsTotal ends up as the number of rows on this
                        // page.
                        ret.RecordsTotal++;
                    }

                    reader.Close();
                    conn.Close();

                    // With inlinecount, the page count is replaced by the full match count. For
                    // example, 45 matching rows with top=10 and skip=20 return 10 records and
                    // RecordsTotal 45.
                    if (inlinecount) ret.RecordsTotal = total;

                    return ret;
                }
            }
            catch (RsaException rex)
            {
                RsaResponse message = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message,
                    rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;
                RsaResponse message = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (HttpResponseException hrx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hrx.GetType().FullName + ": " +
                          hrx.Message + "\n" + hrx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse message = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
        }

        /// <summary>
        ///     Ritorna l'oggetto selezionato
        /// </summary>
        /// <param name="codice"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/rentri/stato_fisico/get/{codice}")]
        public FacileJson<StatoFisicoDb> Get(int codice)
        {
            // Looks up one row by its key through StatoFisicoDb.Search. When nothing is found, the
            // result carries no record and RecordsTotal stays at its initial value, with no error
            // status.
            try
            {
                FacileJson<StatoFisicoDb> ret = new FacileJson<StatoFisicoDb>();
                StatoFisicoDb record = new StatoFisicoDb();
                // Search receives a null command by ref here, whereas Patch and Delete hand it a
                // command bound to a connection they opened themselves.
                OdbcCommand command = null;

                if (StatoFisicoDb.Search(ref command, codice, ref record))
                {
                    if (ret.Data == null) ret.Data = new List<StatoFisicoDb>();
                    ret.Data.Add(record);
                    ret.RecordsTotal++;
                }

                return ret;
            }
            catch (RsaException rex)
            {
                RsaResponse message = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message,
                    rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;
                RsaResponse message = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (HttpResponseException hrx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hrx.GetType().FullName + ": " +
                          hrx.Message + "\n" + hrx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse message = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
        }

        /// <summary>
        ///     Sincronizza lista
        /// </summary>
        /// <param name="limit">numero di record da trasferire</param>
        /// <param name="offset">offset</param>
        /// <param name="data">data inizio estrazione</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/rentri/stato_fisico/getforsync")]
        [Route("api/rentri/stato_fisico/getforsync/{limit}")]
        [Route("api/rentri/stato_fisico/getforsync/{limit}/{offset}")]
        [Route("api/rentri/stato_fisico/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<StatoFisicoDb> GetForSync(
            int limit = 0,
            int offset = 0,
            DateTime? data = null
        )
        {
            // Returns rows in a stable order for paging with limit and offset, either all of them
            // or only those updated since a given moment.
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<StatoFisicoDb> ret = new FacileJson<StatoFisicoDb>();

                    conn.Open();
                    OdbcCommand command = new OdbcCommand {Connection = conn};

                    // With a date, only rows whose stf_last_update is at or after it are returned,
                    // ordered by that column. A later call can therefore pass the newest timestamp
                    // it has received.
                    if (data != null)
                    {
                        command.CommandText = DbUtils.QueryAdapt(
                            "SELECT * FROM admin.stfisico WHERE stf_last_update >= ? ORDER BY stf_last_update",
                            limit, offset);
                        // ODBC binds '?' placeholders by position, so the parameter name is only a
                        // label. Clearing first leaves exactly one parameter for the single
                        // placeholder.
                        command.Parameters.Clear();
                        // The cast from DateTime? cannot fail here because data was checked for
                        // null just above.
                        command.Parameters.Add("data", OdbcType.DateTime).Value = (DateTime) data;
                    }
                    else
                    {
                        // Without a date, the whole table is listed by stf_id. Unlike GetList,
                        // this includes the row with stf_id 0.
                        command.CommandText =
                            DbUtils.QueryAdapt("SELECT * FROM admin.stfisico ORDER BY stf_id", limit, offset);
                        command.Parameters.Clear();
                    }

                    // Each row is read into a fresh record, and RecordsTotal counts the rows of
                    // this page only.
                    OdbcDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        StatoFisicoDb record = new StatoFisicoDb();

                        DbUtils.SqlRead(ref reader, ref record);

                        if (ret.Data == null) ret.Data = new List<StatoFisicoDb>();
                        ret.Data.Add(record);
                        ret.RecordsTotal++;
                    }

                    reader.Close();
                    conn.Close();

                    return ret;
                }
            }
            catch (RsaException rex)
            {
                RsaResponse message = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message,
                    rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;
                RsaResponse message = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (HttpResponseException hrx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hrx.GetType().FullName + ": " +
                          hrx.Message + "\n" + hrx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse message = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
        }

        /// <summary>
        ///     Accetta i dati da sincronizzare
        /// </summary>
        /// <param name="value">Oggetto da inserire</param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/rentri/stato_fisico/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<StatoFisicoDb> value)
        {
            // Null body and null Data are rejected with 400 before any connection is opened. A
            // Data count that differs from RecordsTotal is rejected the same way.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            // verifica consistenza
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            // One connection and one command serve every record of the batch.
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand command = new OdbcCommand {Connection = conn};

                    FacileJson<TableSync> ret = new FacileJson<TableSync>();

                    // Each record is written independently: a failure is stored in its own
                    // TableSync and the loop moves on, so one bad row does not stop the rest.
                    foreach (StatoFisicoDb record in value.Data)
                    {
                        // A foreach iteration variable cannot be passed by ref, so it is copied
                        // into a local before the call to SqlWrite.
                        StatoFisicoDb record2 = record;
                        TableSync sinc = new TableSync();
                        // The incoming key is recorded before the write, so every result entry
                        // identifies its input row even when the write fails.
                        sinc.codice = record2.stf_id;
                        try
                        {
                            object codice = null;
                            // Uses the bulk-insert mode. Unlike Post, the record is neither
                            // trimmed nor checked for empty code or name before it is written.
                            DbUtils.SqlWrite(ref command, StatoFisicoDb.Write, DbMessage.DB_BULK_INS, ref record2, ref codice);
                        }
                        catch (RsaException rex)
                        {
                            // Per-record failures are captured in the same RsaResponse shape the
                            // outer handlers use, but nothing is thrown.
                            sinc.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message,
                                rex.GetStackTrace());
                        }
                        catch (OdbcException ex)
                        {
                            int err = 0;
                            if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;
                            sinc.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            sinc.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // The finally block guarantees exactly one TableSync per input record,
                            // in input order. For example, three records where the second fails
                            // give three entries, and only the second has ex set.
                            if (ret.Data == null) ret.Data = new List<TableSync>();
                            ret.Data.Add(sinc);
                            ret.RecordsTotal++;
                        }
                    }

                    // The catches that follow only see failures outside the per-record handling,
                    // such as opening the connection.
                    conn.Close();
                    return ret;
                }
            }
            catch (RsaException ex)
            {
                // Only errors raised outside the per-record try blocks arrive here; a single
                // failed record never does.
                RsaResponse message = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message,
                    ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;
                RsaResponse message = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (HttpResponseException hrx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hrx.GetType().FullName + ": " +
                          hrx.Message + "\n" + hrx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse message = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
        }

        /// <summary>
        ///     Accetta una lista già deserializzata
        /// </summary>
        /// <param name="value">Oggetto o Lista di oggetti da inserire</param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/rentri/stato_fisico/post")]
        public FacileJson<StatoFisicoDb> Post([FromBody] FacileJson<StatoFisicoDb> value)
        {
            // Same body checks as PostFromSync: null body, null Data, or a Data count unequal to
            // RecordsTotal gives 400.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            // verifica consistenza
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            // Records are inserted one by one on a shared command. Only the ones that pass
            // validation and reach SqlWrite are returned.
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand command = new OdbcCommand {Connection = conn};

                    FacileJson<StatoFisicoDb> ret = new FacileJson<StatoFisicoDb>();

                    // A record with a blank code or name fails the whole request only when it is
                    // the sole record; in a larger batch it is skipped silently. For example,
                    // three records with one blank name insert two and return RecordsTotal 2.
                    foreach (StatoFisicoDb record in value.Data)
                    {
                        object codice = null;
                        StatoFisicoDb record2 = record;

                        // Trimming comes before the checks, so a value made only of spaces counts
                        // as empty, and stored values carry no surrounding blanks.
                        record2.stf_code = record2.stf_code?.Trim();
                        record2.stf_name = record2.stf_name?.Trim();
                        if (string.IsNullOrWhiteSpace(record2.stf_code))
                        {
                            // This 400 is thrown inside the try, so it passes through the
                            // HttpResponseException catch, where it is logged and rethrown
                            // unchanged.
                            if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(record2.stf_name))
                        {
                            if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            continue;
                        }

                        // Unlike PostFromSync, an exception here is not caught per record. It ends
                        // the loop and the request with an error response, after any earlier
                        // records have already gone through SqlWrite.
                        DbUtils.SqlWrite(ref command, StatoFisicoDb.Write, DbMessage.DB_INSERT, ref record2, ref codice);

                        // ha successo
                        if (ret.Data == null) ret.Data = new List<StatoFisicoDb>();
                        // Adds record2 as SqlWrite left it; the record was passed by ref.
                        ret.Data.Add(record2);
                        ret.RecordsTotal++;
                    }

                    conn.Close();
                    return ret;
                }
            }
            catch (RsaException rex)
            {
                RsaResponse message = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message,
                    rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;
                RsaResponse message = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (HttpResponseException hrx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hrx.GetType().FullName + ": " +
                          hrx.Message + "\n" + hrx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse message = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
        }

        /// <summary>
        ///     Modifica un elemento
        /// </summary>
        /// <param name="id">id Dell'elemento</param>
        /// <param name="value">Singolo elemento da modificare</param>
        /// <returns>Lista delle modifiche e delle relative chiavi</returns>
        [HttpPut]
        [Route("api/rentri/stato_fisico/put/{id}")]
        public FacileJson<StatoFisicoDb> Put(int id, [FromBody] FacileJson<StatoFisicoDb> value)
        {
            // A full update of a single record: the body must hold exactly one item whose stf_id
            // equals the route id.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            // verifica consistenza
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            // Zero or several records are rejected, even when RecordsTotal agrees with the count.
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                FacileJson<StatoFisicoDb> ret = new FacileJson<StatoFisicoDb>();

                StatoFisicoDb record = value.Data[0];
                // A mismatch between the route id and the body's stf_id is a 400, raised before
                // any database access.
                if (record.stf_id != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                // Applies the same trim and non-empty rules as Post, but here a blank value always
                // fails the request.
                record.stf_code = record.stf_code?.Trim();
                record.stf_name = record.stf_name?.Trim();
                if (string.IsNullOrWhiteSpace(record.stf_code)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                if (string.IsNullOrWhiteSpace(record.stf_name)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                object codice = null;
                // This SqlWrite overload takes no command, so Put opens no connection of its own.
                // Every field of the body record is written as received, unlike Patch, which
                // starts from the stored row.
                DbUtils.SqlWrite(StatoFisicoDb.Write, DbMessage.DB_UPDATE, ref record, ref codice);

                if (ret.Data == null) ret.Data = new List<StatoFisicoDb>();
                ret.Data.Add(record);
                ret.RecordsTotal++;

                return ret;
            }
            catch (RsaException rex)
            {
                RsaResponse message = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message,
                    rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;
                RsaResponse message = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (HttpResponseException hrx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hrx.GetType().FullName + ": " +
                          hrx.Message + "\n" + hrx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse message = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
        }

        /// <summary>
        ///     Modifica un elemento
        /// </summary>
        /// <param name="value">Lista dei campi da modificare</param>
        /// <returns>Lista delle modifiche e delle relative chiavi</returns>
        [HttpPatch]
        [Route("api/rentri/stato_fisico/patch/{id}")]
        public FacileJson<StatoFisicoDb> Patch(int id, [FromBody] GenericJson value)
        {
            // A partial update: the stored row is loaded first, then the body's field data is
            // applied onto it before validation and writing.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            // verifica consistenza
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            // Exactly one field set is accepted per request.
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand command = new OdbcCommand {Connection = conn};
                    FacileJson<StatoFisicoDb> ret = new FacileJson<StatoFisicoDb>();

                    StatoFisicoDb record = new StatoFisicoDb();
                    // A missing row gives 404 before any field from the body is applied.
                    if (!StatoFisicoDb.Search(ref command, id, ref record))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    // DbUtils.MapField applies the first generic data item onto the loaded record,
                    // so the checks below run on the combined result.
                    DbUtils.MapField(ref record, value.Data[0]);
                    // The id is checked after mapping, so a body that changes stf_id to a
                    // different value is refused with 400.
                    if (record.stf_id != id)
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                    // Trimming and the non-empty rules apply to the merged record, so a code or
                    // name left untouched by the body must also be valid.
                    record.stf_code = record.stf_code?.Trim();
                    record.stf_name = record.stf_name?.Trim();
                    if (string.IsNullOrWhiteSpace(record.stf_code)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                    if (string.IsNullOrWhiteSpace(record.stf_name)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                    // execute
                    object codice = null;
                    // The same command that ran Search performs the update, on the connection
                    // opened above.
                    DbUtils.SqlWrite(ref command, StatoFisicoDb.Write, DbMessage.DB_UPDATE, ref record, ref codice);

                    // ha successo
                    if (ret.Data == null) ret.Data = new List<StatoFisicoDb>();
                    ret.Data.Add(record);
                    ret.RecordsTotal++;

                    conn.Close();
                    return ret;
                }
            }
            catch (RsaException rex)
            {
                RsaResponse message = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message,
                    rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;
                RsaResponse message = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (HttpResponseException hrx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hrx.GetType().FullName + ": " +
                          hrx.Message + "\n" + hrx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse message = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
        }

        /// <summary>
        ///     Cancella un elemento
        /// </summary>
        /// <param name="id">id dell'elemento</param>
        /// <returns></returns>
        [HttpDelete]
        [Route("api/rentri/stato_fisico/delete/{id}")]
        public void Delete(int id)
        {
            // Loads the row first so that a missing id gives 404 rather than a delete of nothing.
            // A void Web API action answers 204 No Content on success.
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand command = new OdbcCommand {Connection = conn};

                    StatoFisicoDb record = new StatoFisicoDb();
                    if (!StatoFisicoDb.Search(ref command, id, ref record))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    // exec
                    object codice = null;
                    // The record found by Search, not just the id, is handed to SqlWrite in delete
                    // mode.
                    DbUtils.SqlWrite(ref command, StatoFisicoDb.Write, DbMessage.DB_DELETE, ref record, ref codice);
                }
            }
            catch (RsaException rex)
            {
                RsaResponse message;
                // An RsaException carrying CancelErr is answered with 403 instead of 500. Every
                // other RsaException keeps the usual 500.
                if (rex.ErrorCode == RsaException.CancelErr)
                {
                    message = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message,
                        rex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, message);
                }

                message = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message,
                    rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (OdbcException ex)
            {
                // ODBC errors during the lookup or the delete end as 500 with the first native
                // error code, or 0 when none is present.
                int err = 0;
                if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;
                RsaResponse message = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
            catch (HttpResponseException hrx)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hrx.GetType().FullName + ": " +
                          hrx.Message + "\n" + hrx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure ends as a generic 500 with code 0, matching the other actions.
                RsaResponse message = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, message);
            }
        }
    }
}
