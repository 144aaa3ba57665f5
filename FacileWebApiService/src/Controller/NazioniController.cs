/*
 * Exposes the admin.nazioni1 table over Web API as JSON: reads with paging, search, filter and
 * sync deltas, plus single and bulk inserts, full and partial updates, and deletes. Every action
 * returns its rows in a FacileJson envelope whose Data list is created on the first row added and
 * whose RecordsTotal is incremented once per row added. The read and bulk actions open one ODBC
 * connection, reuse one OdbcCommand for all their statements, and close it at the end. Get, Put,
 * Patch and Delete instead go through NazioniDb.Search and the DbUtils.SqlWrite overload that
 * takes no command. Each action turns errors into an HttpResponseException through the same catch
 * chain.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Dynamic;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Definizione dell'Api manager per la classe NazioniController.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class NazioniController : RsaApiController
    {

        /// <summary>
        /// Restituisce un JSON di un record vuoto
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public FacileJson<NazioniDb> Blank()
        {
            // Builds an envelope holding one default-constructed NazioniDb, so a client can get
            // the record's shape and default values before filling in a new entry.
            FacileJson<NazioniDb> resp = new FacileJson<NazioniDb>();
            try
            {
                // No database access happens here, so the only exceptions the catch chain below
                // can see come from these constructors and the list.
                NazioniDb rec = new NazioniDb();
                if (resp.Data == null) resp.Data = new List<NazioniDb>();
                resp.Data.Add(rec);
                // After this line Data holds one record and RecordsTotal has gone up by one,
                // matching the single blank record.
                resp.RecordsTotal++;
            }
            catch (RsaException rsa)
            {
                // An RsaException keeps its own error code and stack trace in the RsaResponse and
                // is sent back as a 500, like every other failure in this catch chain.
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbce)
            {
                int errNo = 0;
                // ODBC can report several errors, but only the native code of the first one is
                // kept; errNo stays 0 when the Errors collection is empty.
                if (odbce.Errors.Count > 0) errNo = odbce.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNo, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpe)
            {
                // This catch must come before the generic Exception catch. Otherwise a 400 or 404
                // thrown inside the try block would be caught there and rewritten as a 500. Here
                // it is only logged and rethrown unchanged.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n"); //-V3061
                throw;
            }
            catch (Exception e)
            {
                // Any other exception becomes a GENERIC_EXCEPTION with error number 0 and a 500
                // status.
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            return resp;
        }

        /// <summary>
        /// Restituisce un FacileJson&lt;NazioniDb&gt; contenente la lista dei record della tabella admin.nazioni1.
        /// </summary>
        /// <param name="top">Numero massimo di record ritornati da FacileJson&lt;NazioniDb&gt;.</param>
        /// <param name="skip">Numero di records da saltare prima di prendere la prima pagina.</param>
        /// <param name="orderby">Campo su cui effettuare l'ordinamento. Se vuoto l'ordinamento è per naz_codice.</param>
        /// <param name="search">Stringa di ricerca, cerca i record che contengono la stringa.</param>
        /// <param name="filter">Filtro eesteso.</param>
        /// <param name="inlinecount">Se la valorizzaziomne a true restituisce nel campo RecordsTotal di FacileJson&lt;NazioniDb&gt; il numero 
        /// totale di records trovati dal comando ignorando i parametri di ritorno "top" e "skip". Utile nella paginazione. Se la valorizzazione è true e
        /// non viene trovato nessun record RecordsTotal = 0.</param>
        /// <returns>FacileJson&lt;NazioniDb&gt; contenente i record ottenuti dal comando al database.</returns>
        [HttpGet]
        [Route("api/nazioni/get")]
        public FacileJson<NazioniDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                // The filter text is checked with SqlDangerCheck before any connection is opened.
                // A true result stops the request with RsaException.ReservedWordsErr, which the
                // catch below returns as a 500.
                if (filter.SqlDangerCheck()) throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                // The count query and the page query share this one connection and command. The
                // using block disposes the connection even when a query throws before conn.Close
                // is reached.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, traceMode: false)))
                {
                    FacileJson<NazioniDb> resp = new FacileJson<NazioniDb>();

                    conn.Open();
                    OdbcCommand command = new OdbcCommand { Connection = conn };
                    // The search text is uppercased and passed through SqlQuote. Its result is
                    // appended directly after LIKE with no quotes of its own, so it has to come
                    // out as a complete SQL literal. A blank or whitespace search leaves srch
                    // empty, and the search clause is then left out.
                    String srch = String.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);
                    String query;
                    Int64 inlineCountValue = 0;
                    // The count runs only when inlinecount is set. It is built from the same WHERE
                    // and search clauses as the page query below, so both cover the same set of
                    // rows.
                    if (inlinecount)
                    {
                        query = "SELECT COUNT(*) FROM admin.nazioni1";
                        // Rows whose naz_codice is the empty string are always excluded. A
                        // caller-supplied filter is wrapped in parentheses and ANDed after that
                        // condition, so an OR inside the filter cannot drop it.
                        if (String.IsNullOrWhiteSpace(filter)) query += " WHERE naz_codice <> ''";
                        else query += " WHERE naz_codice <> '' AND (" + filter + ")";
                        // A row matches the search when either the description or the code, cast
                        // to VARCHAR(15) and trimmed, satisfies the LIKE.
                        if (!String.IsNullOrWhiteSpace(srch)) query += " AND (naz_desc LIKE " + srch + " OR TRIM(CAST(naz_codice AS VARCHAR(15))) LIKE " + srch + ")";
                        // Here QueryAdapt gets 0, 0 instead of top and skip, so the count covers
                        // every matching row rather than one page.
                        command.CommandText = DbUtils.QueryAdapt(query, 0, 0);
                        // Convert.ToInt64 accepts whatever numeric type the driver returns for
                        // COUNT(*), so the value fits the long held in inlineCountValue.
                        inlineCountValue = Convert.ToInt64(command.ExecuteScalar());
                    }
                    // The same command object is reused, and its CommandText is simply replaced
                    // once the count has been read.
                    query = "SELECT * FROM admin.nazioni1";
                    if (String.IsNullOrWhiteSpace(filter)) query += " WHERE naz_codice <> ''";
                    else query += " WHERE naz_codice <> '' AND (" + filter + ")";
                    if (!String.IsNullOrWhiteSpace(srch)) query += " AND (naz_desc LIKE " + srch + " OR TRIM(CAST(naz_codice AS VARCHAR(15))) LIKE " + srch + ")";
                    // orderby is used only when every character is a word character, whitespace, a
                    // dot or a comma. For example, "naz_desc DESC" passes and is appended as
                    // given, while "naz_desc;" fails and falls back to ORDER BY naz_codice, as
                    // does an empty value.
                    if (String.IsNullOrWhiteSpace(orderby) || !Regex.IsMatch(orderby, @"^[\w\s.,]+$")) query += " ORDER BY naz_codice";
                    else query += " ORDER BY " + orderby;
                    // top and skip are handed to QueryAdapt together with the finished query, so
                    // the page is applied after filtering and ordering.
                    command.CommandText = DbUtils.QueryAdapt(query, top, skip);
                    OdbcDataReader dr = command.ExecuteReader();
                    while (dr.Read())
                    {
                        NazioniDb record = new NazioniDb();
                        // SqlRead fills the fresh record from the current reader row. A new
                        // NazioniDb is created for every row, so no values carry over from one row
                        // to the next.
                        DbUtils.SqlRead<NazioniDb>(ref dr, ref record, null, false);
                        if (resp.Data == null) resp.Data = new List<NazioniDb>();
                        resp.Data.Add(record);
                        resp.RecordsTotal++;
                    }
                    // The reader is closed before the connection is closed.
                    dr.Close();
                    conn.Close();
                    // With inlinecount set, the total from the count query replaces the number of
                    // rows read. For example, 35 matching rows returned as a page of 10 report
                    // RecordsTotal 35 with 10 items in Data. With no matches the count gives 0.
                    if (inlinecount) resp.RecordsTotal = inlineCountValue;
                    return resp;
                }
            }
            catch (RsaException rsa)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbce)
            {
                int errNo = 0;
                if (odbce.Errors.Count > 0) errNo = odbce.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNo, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpe)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n"); //-V3061
                throw;
            }
            catch (Exception e)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
        }
        /// <summary>
        /// Get di singolo record.
        /// </summary>
        /// <param name="codice">Valore univoco di NazioniDb.naz_codice.</param>
        /// <returns>JSON con il singolo valore trovato.</returns>
        [HttpGet]
        [Route("api/nazioni/get/{codice}")]
        public FacileJson<NazioniDb> Get(string codice)
        {
            try
            {
                FacileJson<NazioniDb> resp = new FacileJson<NazioniDb>();
                NazioniDb record = new NazioniDb();
                OdbcCommand? command = null;
                // Search looks up the record by codice and fills record through its ref parameter.
                // The command is passed by reference and starts out as null.
                if (NazioniDb.Search(ref command, codice, ref record, false)) // Cerca il primo record corrispondente ai valori delle chiavi forniti;
                {
                    if (resp.Data == null) resp.Data = new List<NazioniDb>();
                    resp.Data.Add(record);
                    resp.RecordsTotal++;
                }
                // When the code is not found, the envelope comes back with no rows and a success
                // status rather than a 404, unlike Patch and Delete.
                return resp;
            }
            catch (RsaException rsa)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbce)
            {
                int errNo = 0;
                if (odbce.Errors.Count > 0) errNo = odbce.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNo, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpe)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n"); //-V3061
                throw;
            }
            catch (Exception e)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
        }    /// <summary>
             /// Restituisce un FacileJson&lt;NazioniDb&gt; contenente la lista dei record della tabella admin.nazioni1 per syncronizzazzione.
             /// </summary>
             /// <param name="limit">Numero massimo di record ritornati da FacileJson&lt;NazioniDb&gt;.</param>
             /// <param name="offset">Numero di records da saltare prima di prendere la prima pagina.</param>
             /// <param name="data">Se valorizzata restituisce solo i record aggiornati da questa data in poi.</param>
             /// <returns>FacileJson&lt;NazioniDb&gt; contenente i record ottenuti dal comando al database.</returns>
        [HttpGet]
        [Route("api/nazioni/getforsync")]
        [Route("api/nazioni/getforsync/{limit}")]
        [Route("api/nazioni/getforsync/{limit}/{offset}")]
        [Route("api/nazioni/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<NazioniDb> GetForSync(Int32 limit = 0, Int32 offset = 0, DateTime? data = null)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, traceMode: false)))
                {
                    conn.Open();
                    OdbcCommand command = new OdbcCommand { Connection = conn };
                    FacileJson<NazioniDb> resp = new FacileJson<NazioniDb>();
                    // With a date, only rows whose naz_last_update is at or after it are returned,
                    // ordered by that column. Without one, the whole table is returned ordered by
                    // code. Neither branch excludes empty codes, unlike GetList.
                    if (data != null)
                    {
                        // limit and offset are passed to QueryAdapt just as top and skip are in
                        // GetList.
                        command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.nazioni1 WHERE naz_last_update >= ? ORDER BY naz_last_update", limit, offset);
                        command.Parameters.Clear();
                        // ODBC binds parameters by their position against each ? placeholder, not
                        // by name, so this single parameter fills the only ? in the query.
                        command.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.nazioni1 ORDER BY naz_codice", limit, offset);
                        command.Parameters.Clear();
                    }
                    // Every row read is added, so RecordsTotal here equals the number of rows in
                    // this page. There is no separate count query.
                    OdbcDataReader dr = command.ExecuteReader();
                    while (dr.Read())
                    {
                        NazioniDb record = new NazioniDb();
                        DbUtils.SqlRead<NazioniDb>(ref dr, ref record, null, false);
                        if (resp.Data == null) resp.Data = new List<NazioniDb>();
                        resp.Data.Add(record);
                        resp.RecordsTotal++;
                    }
                    dr.Close();
                    conn.Close();
                    return resp;
                }
            }
            catch (RsaException rsa)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbce)
            {
                int errNo = 0;
                if (odbce.Errors.Count > 0) errNo = odbce.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNo, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpe)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n"); //-V3061
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Crea nuovi records, come JSON FacileJson&lt;NazioniDb&gt; in ingresso, per la sincronizzazione.
        /// </summary>
        /// <param name="value">FacileJson&lt;NazioniDb&gt; input.</param>
        /// <returns>FacileJson&lt;TableSync&gt; di ritorno con l'esito di ogni singolo record processato.</returns>
        [HttpPost]
        [Route("api/nazioni/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<NazioniDb> value)
        {
            // These checks run before the try block. A bad body therefore leaves as a 400
            // directly, without going through the logging catch.
            if (value == null) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");
            // The declared RecordsTotal must equal the actual number of items. For example, 3
            // items with RecordsTotal 2 is rejected before any write.
            if (value.Data.Count != value.RecordsTotal) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, traceMode: false)))
                {
                    conn.Open();
                    OdbcCommand command = new OdbcCommand { Connection = conn };
                    FacileJson<TableSync> resp = new FacileJson<TableSync>();
                    // Records are written one by one on the same command, in input order. One
                    // result entry is produced for each input record.
                    foreach (var rec in value.Data)
                    {
                        // The foreach variable cannot be passed by ref, so it is copied into a
                        // local before being handed to SqlWrite.
                        var record = rec;
                        var res = new TableSync();
                        // codalpha is set before the write, so the result entry still identifies
                        // its record when the write fails.
                        res.codalpha = record.naz_codice;
                        try
                        {
                            object? output = null;
                            // Sync inserts use DB_BULK_INS and apply none of the uppercasing,
                            // trimming or empty checks that Post performs.
                            DbUtils.SqlWrite<NazioniDb, object?>(ref command, new WriteDel<NazioniDb, object?>(NazioniDb.Write), DbMessage.DB_BULK_INS, ref record, ref output, false, false);
                        }
                        catch (RsaException rsa)
                        {
                            // Per-record failures are stored in res.ex instead of being rethrown,
                            // so one bad record does not stop the remaining ones.
                            res.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                        }
                        catch (OdbcException odbce)
                        {
                            int errNo = 0;
                            if (odbce.Errors.Count > 0) errNo = odbce.Errors[0].NativeError;
                            res.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNo, odbce.Message, odbce.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            res.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // The finally block adds the entry whether the write succeeded or
                            // failed. For example, 3 records whose second fails yield 3 entries
                            // with ex set only on the second.
                            if (resp.Data == null) resp.Data = new List<TableSync>();
                            resp.Data.Add(res);
                            resp.RecordsTotal++;
                        }
                    }
                    // Only failures outside the per-record try, such as opening the connection,
                    // reach the outer catch chain.
                    conn.Close();
                    return resp;
                }
            }
            catch (RsaException rsa)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbce)
            {
                int errNo = 0;
                if (odbce.Errors.Count > 0) errNo = odbce.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNo, odbce.Message, odbce.StackTrace);
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpe)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n"); //-V3061
                throw;
            }
            catch (Exception e)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
        }
        /// <summary>
        /// Crea nuovi records.
        /// </summary>
        /// <param name="value">JSON input.</param>
        /// <returns>FacileJson final.</returns>
        public FacileJson<NazioniDb> Post([FromBody] FacileJson<NazioniDb> value)
        {
            if (value == null) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");
            // An empty Data list with RecordsTotal 0 passes these checks and produces an empty
            // response without any write.
            if (value.Data.Count != value.RecordsTotal) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, traceMode: false)))
                {
                    conn.Open();
                    OdbcCommand command = new OdbcCommand { Connection = conn };
                    FacileJson<NazioniDb> resp = new FacileJson<NazioniDb>();
                    // Any exception thrown by SqlWrite ends the loop and turns the whole request
                    // into a 500. Records written earlier in the loop are not undone by this
                    // method.
                    foreach (var rec in value.Data)
                    {
                        object? output = null;
                        var record = rec;
                        // Code and description are normalised before validation and storage. A
                        // null becomes empty, and " it " becomes "IT".
                        record.naz_codice = (record.naz_codice ?? string.Empty).ToUpper().Trim();
                        record.naz_desc = (record.naz_desc ?? string.Empty).ToUpper().Trim();
                        if (String.IsNullOrWhiteSpace(record.naz_codice))
                        {
                            // An empty code fails the request with a 400 only when it is the sole
                            // record. In a batch the record is skipped and left out of the
                            // response, so 3 inputs with one blank code return 2 records.
                            if (value.Data.Count == 1) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Codice vuoto");
                            continue;
                        }
                        if (String.IsNullOrWhiteSpace(record.naz_desc))
                        {
                            // A blank description follows the same rule as a blank code: a 400
                            // when it is the only record, a silent skip in a batch.
                            if (value.Data.Count == 1) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Descrizione vuota");
                            continue;
                        }
                        // The normalised record is inserted with DB_INSERT and then echoed back in
                        // the response.
                        DbUtils.SqlWrite<NazioniDb, object?>(ref command, new WriteDel<NazioniDb, object?>(NazioniDb.Write), DbMessage.DB_INSERT, ref record, ref output, false, false);
                        if (resp.Data == null) resp.Data = new List<NazioniDb>();
                        resp.Data.Add(record);
                        resp.RecordsTotal++;
                    }
                    conn.Close();
                    return resp;
                }
            }
            catch (RsaException rsa)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbce)
            {
                int errNo = 0;
                if (odbce.Errors.Count > 0) errNo = odbce.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNo, odbce.Message, odbce.StackTrace);
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpe)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n"); //-V3061
                throw;
            }
            catch (Exception e)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
        }
        /// <summary>
        /// Modifica dell' entità univokamente individuata dalla chiave primaria codice.
        /// </summary>
        /// <param name="id">Id corrente dei dati da modificare.</param>
        /// <param name="value">FacileJson con i dati da assegnare all'entità.</param>
        /// <returns>FacileJson finale.</returns>
        public FacileJson<NazioniDb> Put(string id, [FromBody] FacileJson<NazioniDb> value)
        {
            if (value == null) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // A full update accepts exactly one record. An empty list and a list of several
            // records are both rejected.
            if (value.Data.Count != 1) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
                FacileJson<NazioniDb> resp = new FacileJson<NazioniDb>();
                var record = value.Data[0];
                // The path id and naz_codice are compared exactly, with no trimming or
                // uppercasing. For example, id "IT" with a body code "it" is rejected even though
                // Post would have stored "IT".
                if (record.naz_codice != id) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                record.naz_desc = (record.naz_desc ?? string.Empty).ToUpper().Trim();
                // Only the description is normalised and checked. The whole record, including
                // fields the client left out, is written as received.
                if (String.IsNullOrWhiteSpace(record.naz_desc)) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Descrizione vuota");
                object? output = null;
                // This SqlWrite overload takes no command or connection. The record is not looked
                // up first, unlike in Patch.
                DbUtils.SqlWrite<NazioniDb, object?>(NazioniDb.Write, DbMessage.DB_UPDATE, ref record, ref output, false);
                if (resp.Data == null) resp.Data = new List<NazioniDb>();
                resp.Data.Add(record);
                resp.RecordsTotal++;
                return resp;
            }
            catch (RsaException rsa)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbce)
            {
                int errNo = 0;
                if (odbce.Errors.Count > 0) errNo = odbce.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNo, odbce.Message, odbce.StackTrace);
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpe)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n"); //-V3061
                throw;
            }
            catch (Exception e)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
        }
        /// <summary>
        /// Aggiorna uno o più campi dell' entità univokamente individuata dalla chiave primaria codice.
        /// </summary>
        /// <param name="id">Id corrente dei dati da modificare.</param>
        /// <param name="value">GenericJson con i dati da assegnare all'entità.</param>
        /// <returns>FacileJson finale.</returns>
        public FacileJson<NazioniDb> Patch(string id, [FromBody] GenericJson value)
        {
            if (value == null) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
                FacileJson<NazioniDb> resp = new FacileJson<NazioniDb>();
                NazioniDb record = new NazioniDb();
                OdbcCommand command = null;
                // The stored record is loaded first, and an unknown id gives a 404.
                if (!NazioniDb.Search(ref command, id, ref record, false)) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.NotFound, "Risorsa non trovata");
                // MapField copies into the loaded record the fields present in the single
                // GenericJson item, so fields the client did not send keep their stored values.
                DbUtils.MapField(ref record, value.Data[0]);
                // The id check runs after mapping, so a patch body that tries to change naz_codice
                // is rejected with a 400.
                if (record.naz_codice != id) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                record.naz_desc = (record.naz_desc ?? string.Empty).ToUpper().Trim();
                if (String.IsNullOrWhiteSpace(record.naz_desc)) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Descrizione vuota");
                object? output = null;
                DbUtils.SqlWrite<NazioniDb, object?>(NazioniDb.Write, DbMessage.DB_UPDATE, ref record, ref output, false);
                if (resp.Data == null) resp.Data = new List<NazioniDb>();
                resp.Data.Add(record);
                resp.RecordsTotal++;
                return resp;
            }
            catch (RsaException rsa)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbce)
            {
                int errNo = 0;
                if (odbce.Errors.Count > 0) errNo = odbce.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNo, odbce.Message, odbce.StackTrace);
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpe)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n"); //-V3061
                throw;
            }
            catch (Exception e)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
        }
        /// <summary>
        /// Cancella record specifico.
        /// </summary>
        /// <param name="id">Id del record da cancellare.</param>
        public void Delete(string id)
        {
            // As a void action, a successful delete returns no body.
            try
            {
                NazioniDb record = new NazioniDb();
                OdbcCommand command = null;
                // A missing record gives a 404 before any delete is attempted.
                if (!NazioniDb.Search(ref command, id, ref record, false)) throw this.CreateHttpResponseException(System.Net.HttpStatusCode.NotFound, "Risorsa non trovata");
                object? output = null;
                // The record found by Search is the one handed to the DB_DELETE write.
                DbUtils.SqlWrite<NazioniDb, object?>(NazioniDb.Write, DbMessage.DB_DELETE, ref record, ref output, false);
            }
            catch (RsaException rsa)
            {
                // An RsaException carrying CancelErr is returned as 403 Forbidden, while every
                // other RsaException stays a 500, so clients can tell a refused delete from a
                // failure.
                if (rsa.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse frbd = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                    throw this.CreateHttpResponseException(System.Net.HttpStatusCode.Forbidden, frbd);
                }
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbce)
            {
                int errNo = 0;
                if (odbce.Errors.Count > 0) errNo = odbce.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNo, odbce.Message, odbce.StackTrace);
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException httpe)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n"); //-V3061
                throw;
            }
            catch (Exception e)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, err);
            }
        }
    }
}
