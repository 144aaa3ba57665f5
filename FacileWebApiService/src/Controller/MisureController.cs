/*
 * Serves the admin.misure table over HTTP through ODBC. It returns a blank record carrying the
 * next free code, a filtered and paged list, a single record and a sync extract, and it handles
 * inserts, single and batch sync inserts, full and partial updates and deletes. Most actions open
 * their own connection from DbUtils.GetConnectionString(0, false), build SQL through
 * DbUtils.QueryAdapt, read rows into MisureDb with DbUtils.SqlRead, or write them with
 * DbUtils.SqlWrite and MisureDb.Write. Requests and results travel in a FacileJson envelope whose
 * Data count and RecordsTotal must agree on input. Failures become an RsaResponse sent with status
 * 500, except the cases handled on their own in Delete.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class MisureController : RsaApiController
    {
        // Prepara records vuoto
        [HttpGet]
        public FacileJson<MisureDb> Blank()
        {
            // Builds one MisureDb with only mis_codice assigned, set one above the highest code in
            // the table, so a client can prefill a new record; nothing is written here.
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    // Ricava il nuovo codice disponibile
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(mis_codice),0) as codice FROM admin.misure", 0, 0);

                    FacileJson<MisureDb> fj = new FacileJson<MisureDb>();
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        MisureDb _MisureDb = new MisureDb();
                        // The aggregate query yields exactly one row, so Data holds one item. With
                        // codes up to 7 the new code is 8; on an empty table COALESCE turns the
                        // NULL maximum into 0, giving 1.
                        _MisureDb.mis_codice = (1 + reader.GetInt32(reader.GetOrdinal("codice")));
                        // Aggiunge oggetto di output
                        if (fj.Data == null) fj.Data = new List<MisureDb>();
                        fj.Data.Add(_MisureDb);
                        fj.RecordsTotal += 1;
                    };
                    reader.Close();

                    conn.Close();
                    return fj;
                }
            }
            catch (RsaException ex)
            {
                // Application errors become an RsaResponse carrying their own error code and
                // trace, sent with status 500.
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                // Reports the native error of the first ODBC error, or 0 when the exception lists
                // none.
                int codice = 0;
                if (ex.Errors.Count > 0)
                {
                    codice = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                // An HttpResponseException raised inside the try is logged and rethrown unchanged,
                // keeping its own status instead of being wrapped as a 500. This catch must stay
                // ahead of the Exception catch.
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is reported with code 0 and status 500.
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        // Ricerca
        [Route("api/misure/get")]
        public FacileJson<MisureDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            // The filter check, the orderby check and the queries all run inside this try, so
            // their failures go through the same catches below.
            try
            {
                // The filter text is appended as is to both WHERE clauses further down, so it is
                // screened first. A hit raises RsaException, which the first catch turns into a
                // 500 response.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    FacileJson<MisureDb> fj = new FacileJson<MisureDb>();
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    // Post, Put and Patch store descriptions uppercased, so the search term is
                    // uppercased to match. squery is the literal built once by SqlQuote and is
                    // reused by both the count and the read query.
                    var squery = String.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);

                    string sqlc;

                    // Totale da inlinecount se richiesto
                    long totale = 0;
                    // With inlinecount the same conditions run first as COUNT(*). For example, 45
                    // matching rows read with top 10 return 10 items but RecordsTotal 45.
                    if (inlinecount)
                    {
                        sqlc = "SELECT COUNT(*) FROM admin.misure";
                        // mis_codice > 0 keeps rows with code 0 or below out of every listing. The
                        // filter is wrapped in parentheses so any OR inside it cannot escape the
                        // code condition.
                        if (String.IsNullOrWhiteSpace(filter))
                            sqlc += " WHERE mis_codice > 0";
                        else
                            sqlc += " WHERE mis_codice > 0 AND (" + filter + ")";

                        // The term is matched against the description or against the code turned
                        // into trimmed text, so a search can find a record by its number.
                        if (!String.IsNullOrWhiteSpace(search))
                            sqlc += " AND (mis_desc LIKE " + squery + " OR TRIM(CAST(mis_codice AS VARCHAR(15))) LIKE " + squery + ")";

                        cmd.CommandText = DbUtils.QueryAdapt(sqlc, 0, 0);
                        // The count query gets 0,0 as paging values, so the total covers every
                        // matching row, not one page.
                        totale = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                    // Query di lettura
                    sqlc = "SELECT * FROM admin.misure";
                    // Repeats the count query's conditions exactly; the two must change together
                    // or RecordsTotal will not describe the rows returned.
                    if (String.IsNullOrWhiteSpace(filter))
                        sqlc += " WHERE mis_codice > 0";
                    else
                        sqlc += " WHERE mis_codice > 0 AND (" + filter + ")";

                    if (!String.IsNullOrWhiteSpace(search))
                        sqlc += " AND (mis_desc LIKE " + squery + " OR TRIM(CAST(mis_codice AS VARCHAR(15))) LIKE " + squery + ")";

                    // With no orderby, rows come in code order. A supplied list is used only when
                    // IsOrderByList accepts it; otherwise a BadRequest response is raised before
                    // any query runs.
                    if (String.IsNullOrWhiteSpace(orderby))
                        sqlc += " ORDER BY mis_codice";
                    else if (orderby.IsOrderByList())
                        sqlc += " ORDER BY " + orderby;
                    else
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");

                    // top and skip reach QueryAdapt only for this read query.
                    cmd.CommandText = DbUtils.QueryAdapt(sqlc, top, skip);

                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        MisureDb _MisureDb = new MisureDb();
                        // SqlRead fills the MisureDb from the current reader row. RecordsTotal
                        // first counts just the rows on this page.
                        DbUtils.SqlRead(ref reader, ref _MisureDb);

                        // Aggiunge oggetto di output
                        if (fj.Data == null) fj.Data = new List<MisureDb>();
                        fj.Data.Add(_MisureDb);
                        fj.RecordsTotal += 1;
                    }
                    reader.Close();
                    conn.Close();

                    // Inlinecount : Sovrascrive numero record totali
                    if (inlinecount)
                    {
                        // Replaces the page count with the full count taken before the read.
                        fj.RecordsTotal = totale;
                    }
                    return fj;
                }

            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int codice = 0;
                if (ex.Errors.Count > 0)
                {
                    codice = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        // Lettura della risorsa
        [HttpGet]
        [Route("api/misure/get/{codice}")]
        public FacileJson<MisureDb> Get(int codice)
        {
            try
            {
                // No connection is opened here; MisureDb.Search receives a null command by
                // reference. An unknown code is not an error: the response has Data null and
                // RecordsTotal 0.
                FacileJson<MisureDb> fj = new FacileJson<MisureDb>();
                MisureDb _MisureDb = new MisureDb();
                OdbcCommand _cmdorig = null;
                if (MisureDb.Search(ref _cmdorig, codice, ref _MisureDb))
                {
                    // Aggiunge oggetto di output
                    if (fj.Data == null) fj.Data = new List<MisureDb>();
                    fj.Data.Add(_MisureDb);
                    fj.RecordsTotal += 1;
                }
                return fj;
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                // Named codice1 because codice is already the route parameter.
                int codice1 = 0;
                if (ex.Errors.Count > 0)
                {
                    codice1 = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice1, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

        }

        // Records da sync
        [HttpGet]
        [Route("api/misure/getforsync")]
        [Route("api/misure/getforsync/{limit}")]
        [Route("api/misure/getforsync/{limit}/{offset}")]
        [Route("api/misure/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<MisureDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    // With a date, returns rows whose mis_last_update is on or after it, in order
                    // of change time. Without one it returns the whole table in code order. Unlike
                    // GetList, rows with code 0 or below are not excluded.
                    if (data != null)
                    {
                        // limit and offset default to 0 and are passed to QueryAdapt as the paging
                        // values. The longer routes fill them in order, so a date needs both
                        // numbers in the path.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.misure WHERE mis_last_update >= ? ORDER BY mis_last_update", limit, offset);
                        cmd.Parameters.Clear();
                        // The date is bound to the positional ? marker rather than written into
                        // the SQL text.
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.misure ORDER BY mis_codice", limit, offset);
                        cmd.Parameters.Clear();
                    }

                    FacileJson<MisureDb> fj = new FacileJson<MisureDb>();
                    OdbcDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        MisureDb _MisureDb = new MisureDb();
                        DbUtils.SqlRead(ref reader, ref _MisureDb);
                        if (fj.Data == null) fj.Data = new List<MisureDb>();

                        // Aggiunge oggetto di output
                        fj.Data.Add(_MisureDb);
                        fj.RecordsTotal += 1;

                    }
                    reader.Close();
                    conn.Close();
                    return fj;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int codice = 0;
                if (ex.Errors.Count > 0)
                {
                    codice = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        // Metodo Post per Sincronizzazione
        [HttpPost]
        [Route("api/misure/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<MisureDb> value)
        {
            // These checks run before the try, so their responses skip the logging catch.
            // Data.Count must equal RecordsTotal, so an envelope claiming 3 records but carrying 2
            // is refused.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                // Ritorno
                FacileJson<TableSync> fjr = new FacileJson<TableSync>();

                // One connection and one command serve the whole batch.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    // Each record is bulk-inserted with the code it arrives with, unlike Post,
                    // which renumbers.
                    foreach (var item in value.Data)
                    {
                        var _MisureDb = item;
                        // Risultato
                        TableSync r = new TableSync();
                        // The result echoes the incoming code so the caller can match outcomes to
                        // its records. Results come back one per input record, in input order.
                        r.codice = _MisureDb.mis_codice;
                        // An error on one record is stored in that record's TableSync.ex and the
                        // loop goes on, so one bad record does not stop the rest. A result whose
                        // ex stays unset had no exception.
                        try
                        {
                            object _cmdorig = null;
                            DbUtils.SqlWrite(ref cmd, MisureDb.Write, DbMessage.DB_BULK_INS, ref _MisureDb, ref _cmdorig);
                        }
                        catch (RsaException ex)
                        {
                            r.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                        }
                        catch (OdbcException ex)
                        {
                            int codice = 0;
                            if (ex.Errors.Count > 0)
                            {
                                codice = ex.Errors[0].NativeError;
                            }
                            r.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, ex.Message, ex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            r.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }

                        // Aggiunge record di ritorno
                        if (fjr.Data == null) fjr.Data = new List<TableSync>();
                        fjr.Data.Add(r);
                        // Skipped records do not exist here, so the returned RecordsTotal always
                        // equals the number of records sent.
                        fjr.RecordsTotal += 1;
                    }
                    conn.Close();
                    return fjr;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int codice = 0;
                if (ex.Errors.Count > 0)
                {
                    codice = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        // Post - Nuovo
        public FacileJson<MisureDb> Post([FromBody] FacileJson<MisureDb> value)
        {
            // Same envelope checks as the sync post, run before the try.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    // Prepara codice
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(mis_codice),0) FROM admin.misure", 0, 0);
                    // id starts at the current highest code, or 0 on an empty table. Each accepted
                    // record takes the next code: with a maximum of 12, three records become 13,
                    // 14 and 15. Any code sent by the client is overwritten.
                    long id = Convert.ToInt64(cmd.ExecuteScalar());

                    // An empty Data list passes validation and returns Data null with RecordsTotal
                    // 0.
                    FacileJson<MisureDb> fjr = new FacileJson<MisureDb>();

                    foreach (var item in value.Data)
                    {
                        object _cmdorig = null;
                        var _MisureDb = item;

                        // The long maximum is narrowed to int before adding 1.
                        _MisureDb.mis_codice = (1 + (int)id);
                        // Descriptions are stored uppercased and trimmed, and a null one becomes
                        // empty so the check below rejects it.
                        _MisureDb.mis_desc = (_MisureDb.mis_desc ?? string.Empty).ToUpper().Trim();
                        if (String.IsNullOrWhiteSpace(_MisureDb.mis_desc))
                        {
                            // A blank description fails the whole request only when a single
                            // record was sent. In a batch that record is skipped and left out of
                            // the result, and the next record reuses its code because id has not
                            // moved. For A, blank, B after a maximum of 12, A gets 13 and B gets
                            // 14.
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            else
                                continue;
                        }

                        // DB_INSERT goes through MisureDb.Write on the shared command. Unlike
                        // PostFromSync, an error on any record ends the whole request through the
                        // outer catches.
                        DbUtils.SqlWrite(ref cmd, MisureDb.Write, DbMessage.DB_INSERT, ref _MisureDb, ref _cmdorig);

                        // Incrementa record inseriti
                        id = _MisureDb.mis_codice;

                        if (fjr.Data == null) fjr.Data = new List<MisureDb>();
                        fjr.Data.Add(_MisureDb);
                        // Counts only the records actually inserted, so it can be lower than the
                        // number sent when blanks were skipped.
                        fjr.RecordsTotal += 1;
                    }
                    conn.Close();
                    return fjr;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int codice = 0;
                if (ex.Errors.Count > 0)
                {
                    codice = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        // Put - Modifica
        public FacileJson<MisureDb> Put(int id, [FromBody]FacileJson<MisureDb> value)
        {
            // Same envelope checks as Post, run before the try.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // Put accepts exactly one record, and its code must match the route id.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                FacileJson<MisureDb> fjr = new FacileJson<MisureDb>();

                MisureDb _MisureDb = value.Data[0];
                if (_MisureDb.mis_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                // Normalizes the description as Post does, and rejects one that is empty after
                // trimming.
                _MisureDb.mis_desc = (_MisureDb.mis_desc ?? string.Empty).ToUpper().Trim();
                if (String.IsNullOrWhiteSpace(_MisureDb.mis_desc))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                object _cmdorig = null;
                // This SqlWrite overload takes no command, and this method opens no connection. No
                // Search call is made before the update, unlike Patch and Delete.
                DbUtils.SqlWrite(MisureDb.Write, DbMessage.DB_UPDATE, ref _MisureDb, ref _cmdorig);

                if (fjr.Data == null)
                    fjr.Data = new List<MisureDb>();
                fjr.Data.Add(_MisureDb);
                fjr.RecordsTotal += 1;
                return fjr;
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int codice = 0;
                if (ex.Errors.Count > 0)
                {
                    codice = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        // Patch - Modifica parziale
        public FacileJson<MisureDb> Patch(int id, [FromBody]GenericJson value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // Patch also takes exactly one record, sent as a GenericJson item rather than a
            // MisureDb.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    FacileJson<MisureDb> fjr = new FacileJson<MisureDb>();

                    // Ricerca e verifica
                    MisureDb _MisureDb = new MisureDb();
                    // Loads the stored record first; an unknown id gives a NotFound response
                    // before anything is merged or written.
                    if (!MisureDb.Search(ref cmd, id, ref _MisureDb))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    // Esegue modifica
                    DbUtils.MapField(ref _MisureDb, value.Data[0]);

                    // MapField received the loaded record and the single incoming item, so these
                    // checks run on the merged record. A body that carries a different mis_codice
                    // is refused, and the description is normalized and required as in Put.
                    if (_MisureDb.mis_codice != id)
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                    _MisureDb.mis_desc = (_MisureDb.mis_desc ?? string.Empty).ToUpper().Trim();
                    if (String.IsNullOrWhiteSpace(_MisureDb.mis_desc))
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                    object _cmdorig = null;
                    // The update reuses the command and connection of the lookup.
                    DbUtils.SqlWrite(ref cmd, MisureDb.Write, DbMessage.DB_UPDATE, ref _MisureDb, ref _cmdorig);

                    if (fjr.Data == null) fjr.Data = new List<MisureDb>();
                    fjr.Data.Add(_MisureDb);
                    fjr.RecordsTotal += 1;
                    conn.Close();
                    return fjr;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int codice = 0;
                if (ex.Errors.Count > 0)
                {
                    codice = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        // Delete - cancella
        public void Delete(int id)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    MisureDb _MisureDb = new MisureDb();
                    // Looks the record up first, so an unknown id gives NotFound instead of a
                    // delete that matches nothing.
                    if (!MisureDb.Search(ref cmd, id, ref _MisureDb))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    object _cmdorig = null;
                    // Nothing is returned; Web API answers a void action with an empty 204 No
                    // Content response.
                    DbUtils.SqlWrite(ref cmd, MisureDb.Write, DbMessage.DB_DELETE, ref _MisureDb, ref _cmdorig);
                    conn.Close();
                }
            }
            catch (RsaException ex)
            {
                // Ritorna messaggio o generica cancellazione non consentita
                if (ex.ErrorCode == RsaException.CancelErr)
                {
                    // An RsaException whose ErrorCode equals RsaException.CancelErr is answered
                    // with 403 Forbidden, so a client can tell a refused deletion from a failure.
                    RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, response);
                }
                else
                {
                    // Any other RsaException still gives 500.
                    RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
                }
            }
            catch (OdbcException ex)
            {
                // Reports the first ODBC native error, or 0, as the other actions do.
                int codice = 0;
                if (ex.Errors.Count > 0)
                {
                    codice = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }
    }
}
