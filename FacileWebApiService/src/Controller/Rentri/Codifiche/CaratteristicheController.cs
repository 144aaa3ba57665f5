/*
 * Serves HTTP endpoints over the admin.caratter table: a blank template, a filtered and paged
 * list, a lookup by id, an export and import for synchronisation, and insert, full update, partial
 * update and delete. Every action returns rows in a FacileJson envelope whose Data list is created
 * on first use and whose RecordsTotal grows by one per added row. Reads build SQL text, pass it
 * through DbUtils.QueryAdapt and fill objects with DbUtils.SqlRead, while writes go through
 * DbUtils.SqlWrite with CaratteristicheDb.Write and a DbMessage that selects the operation. The
 * outer handlers of each action turn RsaException, OdbcException and other exceptions into an
 * error response carrying an RsaResponse, mostly InternalServerError, and log and rethrow any
 * HttpResponseException. The null and count checks on request bodies run before the try block, so
 * those BadRequest responses bypass these handlers.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller.Rentri.Codifiche
{
    /// <summary>
    /// Classe di gestione delle chiamate API e della comunicazione col database per la classe Caratteristiche
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class CaratteristicheController : RsaApiController
    {
        /// <summary>
        /// Recupera un oggetto vuoto da valorizzare sul client
        /// </summary>
        /// <returns>Object</returns>
        [HttpGet]
        [Route("api/rentri/caratteristiche/blank")]
        public FacileJson<CaratteristicheDb> Blank()
        {
            // Blank opens no connection; it only builds a template record for the client.
            try
            {
                FacileJson<CaratteristicheDb> jrc = new FacileJson<CaratteristicheDb>();
                CaratteristicheDb o = new CaratteristicheDb();
                // Data may be null in a new envelope, so it is created on first use; the same lazy
                // pattern recurs in every action.
                if (jrc.Data == null) jrc.Data = new List<CaratteristicheDb>();
                jrc.Data.Add(o);
                // RecordsTotal moves up once per added item, here by one for the single template.
                jrc.RecordsTotal++;

                return jrc;

            }
            catch (RsaException e)
            {
                // GetError supplies the RsaException's own error code, which travels to the client
                // with the message and stack trace inside the RsaResponse.
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException e)
            {
                // NativeError of the first ODBC error is the driver-specific code; it stays 0 when
                // the exception carries no error entries.
                int e1 = 0;
                if (e.Errors.Count > 0) e1 = e.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, e1, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException e)
            {
                // This handler has to come before catch (Exception), since HttpResponseException
                // derives from Exception; an HTTP error raised inside the try is logged and
                // rethrown as is instead of being rewrapped as InternalServerError.
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is reported with type GENERIC_EXCEPTION and code 0.
                RsaResponse rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Recupera i dati
        /// </summary>
        /// <returns>Lista delle caratteristiche</returns>
        [Route("api/rentri/caratteristiche/get")]
        public FacileJson<CaratteristicheDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                // The filter text is appended verbatim into the WHERE clause of both queries
                // below, so it is checked with SqlDangerCheck before any connection is opened; a
                // hit raises an RsaException that the handler below maps to InternalServerError.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                // The using block disposes the connection even when an exception leaves before the
                // explicit Close calls.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<CaratteristicheDb> jrc = new FacileJson<CaratteristicheDb>();

                    conn.Open();

                    // One command serves both the count and the data query; only its CommandText
                    // is replaced between them.
                    OdbcCommand cmd = new OdbcCommand() { Connection = conn };

                    // SEARCH
                    string search1 = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);

                    // INLINECOUNT
                    string txtSql;
                    // Holds the unpaged total so it can replace the loop's row count at the end.
                    long inlinecount1 = 0;
                    if (inlinecount)
                    {
                        // The count query repeats the WHERE clause of the data query, including
                        // the exclusion of cap_id 0, but has no ORDER BY.
                        txtSql = "SELECT COUNT(*) FROM admin.caratter";
                        if (string.IsNullOrWhiteSpace(filter))
                            txtSql += " WHERE cap_id <> 0";
                        else
                            txtSql += $" WHERE cap_id <> 0 AND ({filter})";
                        // The search text is upper-cased and quoted by SqlQuote, and both columns
                        // are upper-cased too, so the LIKE match ignores letter case; it is ORed
                        // across cap_name and cap_code and ANDed with the filter.
                        if (!string.IsNullOrWhiteSpace(search1))
                            txtSql += $" AND (UPPER(cap_name) LIKE {search1} OR UPPER(cap_code) LIKE {search1})";
                        // QueryAdapt gets 0 and 0 here instead of top and skip, so the count
                        // covers every matching row, not one page.
                        cmd.CommandText = DbUtils.QueryAdapt(txtSql, 0, 0);
                        // ExecuteScalar returns an object, converted to long for RecordsTotal.
                        inlinecount1 = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    // DATI

                    txtSql = "SELECT * FROM admin.caratter";
                    // This WHERE clause must stay identical to the count query's, or RecordsTotal
                    // would describe a different set of rows than Data.
                    if (string.IsNullOrWhiteSpace(filter))
                        txtSql += " WHERE cap_id <> 0";
                    else
                        txtSql += $" WHERE cap_id <> 0 AND ({filter})";
                    if (!string.IsNullOrWhiteSpace(search1))
                        txtSql += $" AND (UPPER(cap_name) LIKE {search1} OR UPPER(cap_code) LIKE {search1})";
                    // An empty orderby falls back to cap_id; otherwise the text is spliced in only
                    // if IsOrderByList accepts it, else a BadRequest is thrown, after the count
                    // query has already run.
                    if (string.IsNullOrWhiteSpace(orderby))
                        txtSql += " ORDER BY cap_id";
                    else if (!orderby.IsOrderByList())
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                    else
                        txtSql += $" ORDER BY {orderby}";

                    // top and skip are passed to QueryAdapt, which produces the final SQL text for
                    // the data query.
                    cmd.CommandText = DbUtils.QueryAdapt(txtSql, top, skip);

                    OdbcDataReader sdr = cmd.ExecuteReader();

                    while (sdr.Read())
                    {
                        CaratteristicheDb o = new CaratteristicheDb();
                        // SqlRead fills a fresh object from the current reader row, so each list
                        // entry is a distinct instance.
                        DbUtils.SqlRead(ref sdr, ref o);
                        if (jrc.Data == null) jrc.Data = new List<CaratteristicheDb>();
                        jrc.Data.Add(o);
                        jrc.RecordsTotal++;
                    }

                    // The reader is closed before its connection.
                    sdr.Close();
                    conn.Close();

                    // Example: with inlinecount true, a count of 57 and a page of 10 rows, the
                    // loop counts RecordsTotal up to 10 and this line overwrites it with 57; with
                    // inlinecount false it stays at 10.
                    if (inlinecount) jrc.RecordsTotal = inlinecount1;

                    return jrc;
                }
            }
            catch (RsaException e)
            {
                // The same four handlers as in Blank, with the same mapping of exception types to
                // responses.
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException e)
            {
                int e1 = 0;
                if (e.Errors.Count > 0) e1 = e.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, e1, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Recupera una caratteristica per codice
        /// </summary>
        /// <param name="codice">Codice in input</param>
        /// <returns>Lista delle caratteristiche</returns>
        [HttpGet]
        [Route("api/rentri/caratteristiche/get/{codice}")]
        public FacileJson<CaratteristicheDb> Get(int codice)
        {
            try
            {
                FacileJson<CaratteristicheDb> jrc = new FacileJson<CaratteristicheDb>();

                CaratteristicheDb o = new CaratteristicheDb();

                // cmd starts null and is passed by reference to Search; this method opens no
                // connection of its own.
                OdbcCommand cmd = null;

                // When no record matches, nothing is added and the envelope is returned as is,
                // rather than a NotFound as in Patch and Delete.
                if (CaratteristicheDb.Search(ref cmd, codice, ref o))
                {
                    if (jrc.Data == null) jrc.Data = new List<CaratteristicheDb>();
                    jrc.Data.Add(o);
                    jrc.RecordsTotal++;
                }

                return jrc;

            }
            catch (RsaException e)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException e)
            {
                int e1 = 0;
                if (e.Errors.Count > 0) e1 = e.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, e1, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Recupera i dati in formato compatibile al sync
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("api/rentri/caratteristiche/getforsync")]
        [Route("api/rentri/caratteristiche/getforsync/{limit}")]
        [Route("api/rentri/caratteristiche/getforsync/{limit}/{offset}")]
        [Route("api/rentri/caratteristiche/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<CaratteristicheDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                // The four routes let limit, offset and the date be given as path segments, each
                // defaulting when left out.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<CaratteristicheDb> jrc = new FacileJson<CaratteristicheDb>();

                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand() { Connection = conn };

                    // With a date, only rows whose cap_last_update is at or after it are returned,
                    // earliest change first; without one, every row comes back ordered by cap_id.
                    // Unlike GetList, neither branch excludes cap_id 0.
                    if (data != null)
                    {
                        // The ? is an ODBC positional placeholder, bound by the single parameter
                        // added below; limit and offset go to QueryAdapt.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.caratter WHERE cap_last_update >= ? ORDER BY cap_last_update", limit, offset);
                        cmd.Parameters.Clear();
                        // ODBC matches parameters by position, not by name; the date is bound as a
                        // DateTime value instead of being spliced into the SQL text.
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.caratter ORDER BY cap_id", limit, offset);
                        // Clearing leaves the command with no parameters for the query that has no
                        // placeholder.
                        cmd.Parameters.Clear();
                    }

                    OdbcDataReader sdr = cmd.ExecuteReader();

                    while (sdr.Read())
                    {
                        CaratteristicheDb o = new CaratteristicheDb();
                        // Rows are read the same way as in GetList.
                        DbUtils.SqlRead(ref sdr, ref o);
                        if (jrc.Data == null) jrc.Data = new List<CaratteristicheDb>();
                        jrc.Data.Add(o);
                        jrc.RecordsTotal++;
                    }

                    sdr.Close();
                    conn.Close();

                    // RecordsTotal here equals the number of rows read, as there is no separate
                    // count query.
                    return jrc;
                }
            }
            catch (RsaException e)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException e)
            {
                int e1 = 0;
                if (e.Errors.Count > 0) e1 = e.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, e1, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Effettua l'aggiornamento dei dati dalla funzionalità sync
        /// </summary>
        /// <param name="value">Lista oggetti da aggiornare</param>
        [HttpPost]
        [Route("api/rentri/caratteristiche/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<CaratteristicheDb> value)
        {
            // These checks run outside the try, so their BadRequest responses do not pass through
            // the logging handler.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            // Data.Count must equal the declared RecordsTotal; for example three items sent with
            // RecordsTotal 2 are rejected before any database work.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand() { Connection = conn };

                    FacileJson<TableSync> jrc = new FacileJson<TableSync>();

                    // Each item is written on its own; a failure is recorded in that item's
                    // TableSync entry and the loop goes on to the next item.
                    foreach (CaratteristicheDb item in value.Data)
                    {
                        CaratteristicheDb o = item;
                        // codice carries the item's cap_id so each result can be matched to the
                        // item it came from.
                        TableSync ts = new TableSync() { codice = o.cap_id };

                        try
                        {
                            // stub only fills the ref parameter that SqlWrite requires; its value
                            // afterwards is not read.
                            object stub = null;
                            // DB_BULK_INS selects the operation in CaratteristicheDb.Write; unlike
                            // Post, items are not trimmed, upper-cased or checked for empty code
                            // and name first.
                            DbUtils.SqlWrite(ref cmd, CaratteristicheDb.Write, DbMessage.DB_BULK_INS, ref o, ref stub, false);
                        }
                        catch (RsaException e)
                        {
                            // These inner catches do not rethrow, so per-item failures stay in the
                            // result; only failures outside the loop, such as opening the
                            // connection, reach the outer handlers.
                            ts.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                        }
                        catch (OdbcException e)
                        {
                            int e1 = 0;
                            if (e.Errors.Count > 0) e1 = e.Errors[0].NativeError;
                            ts.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, e1, e.Message, e.StackTrace);
                        }
                        catch (Exception e)
                        {
                            ts.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                        }

                        finally
                        {
                            // The finally adds the entry whether the write succeeded or not, so
                            // the response holds one TableSync per input item in input order, with
                            // ex assigned only when a failure was caught.
                            if (jrc.Data == null) jrc.Data = new List<TableSync>();
                            jrc.Data.Add(ts);
                            jrc.RecordsTotal++;
                        }
                    }

                    conn.Close();

                    return jrc;
                }
            }
            catch (RsaException e)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException e)
            {
                int e1 = 0;
                if (e.Errors.Count > 0) e1 = e.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, e1, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Crea una nuova caratteristica
        /// </summary>
        /// <param name="value">Il dato in input</param>
        [HttpPost]
        [Route("api/rentri/caratteristiche/post")]
        public FacileJson<CaratteristicheDb> Post([FromBody] FacileJson<CaratteristicheDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            // Same count check as PostFromSync; an empty Data list with RecordsTotal 0 passes and
            // yields an envelope with no rows.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand() { Connection = conn };

                    FacileJson<CaratteristicheDb> jrc = new FacileJson<CaratteristicheDb>();

                    // Items are validated and inserted one by one on the same command and
                    // connection.
                    foreach (CaratteristicheDb item in value.Data)
                    {
                        object stub = null;
                        CaratteristicheDb o = item;

                        // Code is upper-cased and trimmed and the name trimmed, with null treated
                        // as empty, so the checks and the insert see the normalised values; the
                        // changes are made on the request object itself.
                        o.cap_code = (o.cap_code ?? string.Empty).ToUpper().Trim();
                        o.cap_name = (o.cap_name ?? string.Empty).Trim();

                        // A blank code or name aborts the call with BadRequest only when the
                        // request holds a single item; in a batch the item is skipped and left out
                        // of the reply. Example: three items whose second has an empty name give
                        // two inserts and RecordsTotal 2.
                        if (string.IsNullOrWhiteSpace(o.cap_code))
                        {
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(o.cap_name))
                        {
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            continue;
                        }

                        // DB_INSERT selects the insert in CaratteristicheDb.Write; o is passed by
                        // reference, and the object added to the reply is the one SqlWrite leaves
                        // in it.
                        DbUtils.SqlWrite(ref cmd, CaratteristicheDb.Write, DbMessage.DB_INSERT, ref o, ref stub);
                        
                        if (jrc.Data == null) jrc.Data = new List<CaratteristicheDb>();
                        jrc.Data.Add(o);
                        jrc.RecordsTotal++;
                    }

                    // The reply lists only the items that reached SqlWrite, so its RecordsTotal
                    // can be lower than the request's.
                    conn.Close();

                    return jrc;
                }
            }
            catch (RsaException e)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException e)
            {
                int e1 = 0;
                if (e.Errors.Count > 0) e1 = e.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, e1, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Aggiorna una caratteristica
        /// </summary>
        /// <param name="id">Codice in input</param>
        /// <param name="value">Il dato in input</param>
        [HttpPut]
        [Route("api/rentri/caratteristiche/put/{id}")]
        public FacileJson<CaratteristicheDb> Put(int id, [FromBody] FacileJson<CaratteristicheDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            // Put writes exactly one record, so a batch is rejected even when its counts agree.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                FacileJson<CaratteristicheDb> jrc = new FacileJson<CaratteristicheDb>();

                // Il dato in input
                CaratteristicheDb o = value.Data[0];

                // The route id and the body's cap_id must match, so the URL names the record that
                // is written.
                if (o.cap_id != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                // Unlike Post, the code is only trimmed here, not upper-cased.
                o.cap_code = (o.cap_code ?? string.Empty).Trim();
                o.cap_name = (o.cap_name ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(o.cap_code))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                if (string.IsNullOrWhiteSpace(o.cap_name))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                object stub = null;
                
                // This SqlWrite overload takes no command, and this method opens no connection of
                // its own; DB_UPDATE selects the update in CaratteristicheDb.Write.
                DbUtils.SqlWrite(CaratteristicheDb.Write, DbMessage.DB_UPDATE, ref o, ref stub);

                if (jrc.Data == null) jrc.Data = new List<CaratteristicheDb>();

                // The reply carries the request object as left by SqlWrite.
                jrc.Data.Add(o);
                jrc.RecordsTotal++;

                return jrc;
            }
            catch (RsaException e)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException e)
            {
                int e1 = 0;
                if (e.Errors.Count > 0) e1 = e.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, e1, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Aggiornamento parziale
        /// </summary>
        /// <param name="id">Id del record</param>
        /// <param name="value">dati modificati su una riga</param>
        [HttpPatch]
        [Route("api/rentri/caratteristiche/patch/{id}")]
        public FacileJson<CaratteristicheDb> Patch(int id, [FromBody] GenericJson value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            // Patch changes one record, so a body with more or fewer rows is rejected.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand() { Connection = conn };

                    //Risultato
                    FacileJson<CaratteristicheDb> jrc = new FacileJson<CaratteristicheDb>();

                    // Dato su db
                    CaratteristicheDb o1 = new CaratteristicheDb();

                    // The stored record is loaded first so MapField applies the partial body over
                    // its current values; a missing record gives NotFound, and the id check after
                    // MapField rejects a body that sets a different cap_id.
                    if (!CaratteristicheDb.Search(ref cmd, id, ref o1))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    // Trasferisce tutti i dati dal json nell'oggetto, gestendo conversioni di dati etc.
                    DbUtils.MapField(ref o1, value.Data[0]);

                    // Il dato in input
                    if (o1.cap_id != id)
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                    // The merged values, including those kept from the database, go through the
                    // same trim and blank checks as in Put.
                    o1.cap_code = (o1.cap_code ?? string.Empty).Trim();
                    o1.cap_name = (o1.cap_name ?? string.Empty).Trim();

                    if (string.IsNullOrWhiteSpace(o1.cap_code))
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice  vuoto");
                    if (string.IsNullOrWhiteSpace(o1.cap_name))
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                    object stub = null;
                    // Search and SqlWrite receive the same command, bound to the connection opened
                    // above; DB_UPDATE selects the update in CaratteristicheDb.Write.
                    DbUtils.SqlWrite(ref cmd, CaratteristicheDb.Write, DbMessage.DB_UPDATE, ref o1, ref stub);

                    if (jrc.Data == null) jrc.Data = new List<CaratteristicheDb>();
                    jrc.Data.Add(o1);
                    jrc.RecordsTotal++;

                    conn.Close();

                    return jrc;
                }
            }
            catch (RsaException e)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException e)
            {
                int e1 = 0;
                if (e.Errors.Count > 0) e1 = e.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, e1, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Elimina una caratteristica
        /// </summary>
        /// <param name="id">Codice in input</param>
        [HttpDelete]
        [Route("api/rentri/caratteristiche/delete/{id}")]
        public void Delete(int id)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand() { Connection = conn };

                    CaratteristicheDb o = new CaratteristicheDb();

                    // The record must exist before deletion; a miss is reported as NotFound
                    // instead of running the delete.
                    if (!CaratteristicheDb.Search(ref cmd, id, ref o))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    object stub = null;
                    // DB_DELETE selects the delete in CaratteristicheDb.Write; there is no
                    // explicit Close, so the using block closes the connection, and the void
                    // action sends no body on success.
                    DbUtils.SqlWrite(ref cmd, CaratteristicheDb.Write, DbMessage.DB_DELETE, ref o, ref stub);
                }
            }
            catch (RsaException e)
            {
                // An RsaException whose ErrorCode is CancelErr is reported as Forbidden; every
                // other RsaException code still maps to InternalServerError.
                if (e.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse rry = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, rry);
                }

                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException e)
            {
                int e1 = 0;
                if (e.Errors.Count > 0) e1 = e.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, e1, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }
    }
}
