/*
 * Exposes the admin.vettori1 table as a Web API controller that accepts cross-origin calls from
 * any origin, header and method. It covers reads (a blank record carrying the next free code, a
 * filtered and paged list, a single row and an incremental sync extract) and writes (bulk sync
 * insert, insert with server-assigned codes, full update, partial update and delete). Each action
 * either opens its own ODBC connection or delegates to VettoriDb.Search and DbUtils.SqlWrite. It
 * then fills a FacileJson envelope whose Data list is created on the first row and whose
 * RecordsTotal counts the rows added. Every action turns RsaException, OdbcException and other
 * exceptions into an RsaResponse wrapped by CreateHttpResponseException. An HttpResponseException
 * is logged and rethrown, so a status chosen inside the try, such as 400 or 404, reaches the
 * client unchanged.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using System.Text.Json;
using FacileWebApiService.Extensions;
using FacileWebApiService.Models;

namespace FacileWebApiService.Controller
{
    /* Normalmente la gestione della richiesta viene fatta con i metodi :
    *  
    * GET : restituisce dati ma non permette di transmettere dati nel corpo del messaggio
    * POST : permette di inviare dati statici nel corpo del messaggio 
    * PUT : permette di inviare dati statici nel corpo del messaggio (stessa funzionalità del POST)
    * PATCH : permette di inviare dati dinamici nel corpo del messaggio
    * DELETE : non è prevista la trasmissione dei dati 
    */

    [EnableCors("*", "*", "*")]
    public class VettoriController : RsaApiController
    {
        /// <summary>
        /// Dati di un oggetto vuoto con Autonumber impostato
        /// </summary>
        /// <returns></returns>
        [HttpGet] // Gestisce richieste di tipo GET
        public FacileJson<VettoriDb> Blank()
        {
            // Returns a proposal, not a stored row. An aggregate query without GROUP BY yields
            // exactly one row, so Data ends up with one element whose vet_codice is one past the
            // highest code: highest 41 gives 42, and an empty table gives 1 thanks to COALESCE.
            // Nothing is written, so two calls made before saving return the same code. Post
            // assigns its own codes regardless of what the client sends.
            try
            {
                // The using block disposes the connection even when a query throws before the
                // explicit Close further down.
                using (OdbcConnection myCon = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    /*
                     * Una connessione ODBC è globale e non va ridefinita in ogni Command.   
                     * Nel caso la tabella gestisca le query non è necessario aprire la connessione
                     * perchè viene aperta dal DataReader
                     */
                    myCon.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = myCon;

                    FacileJson<VettoriDb> resp = new FacileJson<VettoriDb>();

                    // QueryAdapt receives zero for both paging arguments. The alias codice is the
                    // name GetOrdinal looks up below.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(vet_codice),0) as codice FROM admin.vettori1", 0, 0);
                    OdbcDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // Trasferisce l'autonumber dal database
                        VettoriDb row = new VettoriDb();
                        // A new record starts with vet_pers set to "G"; every other field keeps
                        // the VettoriDb defaults.
                        row.vet_pers = "G";
                        // GetInt32 requires the MAX result to be readable as a 32-bit integer.
                        // Adding 1 turns the highest existing code into the proposed one.
                        row.vet_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice"));

                        // Data stays null until the first row arrives, so an empty result leaves
                        // Data null and RecordsTotal at 0. Every action here repeats this pattern.
                        if (resp.Data == null) { resp.Data = new List<VettoriDb>(); }
                        resp.Data.Add(row);

                        resp.RecordsTotal++;
                    }

                    // Chiude il DataReader e la connessione
                    reader.Close();
                    myCon.Close();

                    // Risultato
                    return resp;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                // An exception thrown inside a catch clause leaves the method directly; the
                // sibling catch clauses of the same try never see it.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException ex)
            {
                // The native code of the first ODBC error is reported, or 0 when the driver
                // supplied no error entries.
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;

                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException ex)
            {
                // Reached when CreateHttpResponseException was thrown inside the try. The
                // exception is only logged and rethrown, so its status is kept instead of being
                // turned into a 500 by the generic handler below.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a 500 with error code 0.
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// GetList è identico a Get nei parametri
        /// ma impone di utilizzare una routing esplicita in GET.
        /// Questo perchè C# indentifica le funzioni solo in base ai parametri, non al nome, 
        /// per cui esisterebbero due GET senza parametri e darebbe un errore di programmazione.  
        /// </summary>
        /// <param name="top"></param>
        /// <param name="skip"></param>
        /// <param name="orderby"></param>
        /// <param name="search"></param>
        /// <param name="filter"></param>
        /// <param name="inlinecount"></param>
        /// <returns></returns>
        [HttpGet] // Richiede esplicitamente il metodo GET
        [Route("api/vettori/get")] // Gestisce /api/vettori/get
        public FacileJson<VettoriDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            // Builds two statements from the same WHERE clause: an optional COUNT(*) when
            // inlinecount is true, and the paged SELECT. The count therefore covers every matching
            // row, while Data holds only the page produced by QueryAdapt. With 120 matches, top 20
            // and inlinecount true, RecordsTotal reports 120. With inlinecount false, RecordsTotal
            // equals the number of rows in Data.
            try
            {
                // filter is appended verbatim to both WHERE clauses below, so it goes through
                // SqlDangerCheck first. A true result aborts with an RsaException, which the
                // handler at the end reports as 500.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection myCon = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    FacileJson<VettoriDb> resp = new FacileJson<VettoriDb>();

                    /*
                     * Una connessione ODBC è globale e non va ridefinita in ogni Command.   
                     * Nel caso la tabella gestisca le query non è necessario aprire la connessione
                     * perchè viene aperta dal DataReader
                     */
                    myCon.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = myCon;

                    // Stringa ricerca
                    string srch_query = "";
                    // The search text is upper-cased and passed through SqlQuote before being
                    // placed after LIKE. An empty or whitespace-only search adds no condition at
                    // all.
                    if (!string.IsNullOrWhiteSpace(search))
                        srch_query = search.ToUpper().SqlQuote();

                    long totalCount = 0;
                    if (inlinecount)
                    {
                        // Estrae il numero di record complessivi
                        string dcnt_sql = "SELECT COUNT(*) FROM admin.vettori1";
                        // The vet_codice > 0 condition is always present, so rows with a code of
                        // zero or less never appear in the list or the count. A client filter is
                        // joined with AND inside parentheses, so an OR inside it cannot bypass
                        // that condition.
                        if (string.IsNullOrWhiteSpace(filter))
                            dcnt_sql += " WHERE vet_codice > 0";
                        else
                            dcnt_sql += " WHERE vet_codice > 0 AND (" + filter + ")";

                        // The search matches either vet_desc or the trimmed text form of
                        // vet_codice, so a numeric code can be searched like text.
                        if (!string.IsNullOrWhiteSpace(search))
                            dcnt_sql += " AND (vet_desc LIKE " + srch_query + " OR TRIM(CAST(vet_codice AS VARCHAR(15))) LIKE " + srch_query + ")";

                        // The count query is never paged, hence zero for top and skip.
                        cmd.CommandText = DbUtils.QueryAdapt(dcnt_sql, 0, 0);

                        // Memorizza il numero di record totali
                        totalCount = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    // Gestisce in estrazione
                    string sqltxt = "SELECT * FROM admin.vettori1";
                    // This clause must stay in step with the COUNT query above. A condition added
                    // to only one of them makes RecordsTotal disagree with the rows returned.
                    if (string.IsNullOrWhiteSpace(filter))
                        sqltxt += " WHERE vet_codice > 0";
                    else
                        sqltxt += " WHERE vet_codice > 0 AND (" + filter + ")";

                    if (!string.IsNullOrWhiteSpace(search))
                        sqltxt += " AND (vet_desc LIKE " + srch_query + " OR TRIM(CAST(vet_codice AS VARCHAR(15))) LIKE " + srch_query + ")";

                    // Without orderby, rows are sorted by vet_codice. Otherwise orderby is placed
                    // into the SQL only when it matches a comma-separated list of names (letters,
                    // digits, underscores, dots), each optionally followed by ASC or DESC in any
                    // case. "vet_desc desc, vet_codice" passes; "vet_desc + 1", or anything
                    // containing parentheses or quotes, is refused with 400.
                    if (string.IsNullOrWhiteSpace(orderby))
                        sqltxt += " ORDER BY vet_codice";
                    else if (Regex.IsMatch(orderby, @"^\s*[\w.]+(\s+(ASC|DESC))?(\s*,\s*[\w.]+(\s+(ASC|DESC))?)*\s*$", RegexOptions.IgnoreCase))
                        sqltxt += " ORDER BY " + orderby;
                    else
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");

                    // Only the data query receives top and skip.
                    cmd.CommandText = DbUtils.QueryAdapt(sqltxt, top, skip);
                    OdbcDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        VettoriDb row = new VettoriDb();
                        // The reader and row are passed by ref so that DbUtils.SqlRead can copy
                        // the current record into row.
                        DbUtils.SqlRead(ref reader, ref row, null);

                        if (resp.Data == null) { resp.Data = new List<VettoriDb>(); }
                        resp.Data.Add(row);

                        // This counts the rows on this page; the value is overwritten below when
                        // inlinecount asked for the full count.
                        resp.RecordsTotal++;
                    }

                    // Chiude il DataReader e la connessione
                    reader.Close();
                    myCon.Close();

                    // Restituisce numero reale di record
                    if (inlinecount)
                        resp.RecordsTotal = totalCount;

                    // Risultato
                    return resp;
                }
            }
            catch (RsaException ex)
            {
                // Also covers the SqlDangerCheck rejection raised at the start of the method.
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;

                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException ex)
            {
                // Carries the 400 raised for an invalid orderby, unchanged.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Get su Id (id == "codice") restituisce una riga 
        /// Come alternativa si usa GetList/{id} dove in base alla presenza di {id} viene identificato il metodo
        /// </summary>
        /// <param name="codice">Nome della risorsa intesa come Id univoco tecnico (modificabile in caso di problemi)</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/vettori/get/{codice}")] // Gestisce /Api/vettori/get/{id} = (es. /api/vettori/get/1)
        public FacileJson<VettoriDb> Get(int codice)
        {
            // Delegates the lookup to VettoriDb.Search, starting from a null command. When Search
            // returns false, the response goes back with status 200, Data null and RecordsTotal 0.
            // Patch and Delete answer 404 in the same situation.
            try
            {
                FacileJson<VettoriDb> resp = new FacileJson<VettoriDb>();
                
                VettoriDb row = new VettoriDb();
                OdbcCommand cmd = null;
                // row is passed by ref and is added to the response only when Search returns true.
                if (VettoriDb.Search(ref cmd, codice, ref row))
                {
                    if (resp.Data == null) { resp.Data = new List<VettoriDb>(); }
                    resp.Data.Add(row);

                    resp.RecordsTotal++;
                }

                // Risultato
                return resp;
            }
            catch (RsaException ex)
            {
                // An RsaException raised during the lookup is reported as 500 with its own error
                // code.
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;

                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Estrae i dati aggiornati dopo una certa data
        /// </summary>
        /// <returns></returns>
        [HttpGet] // Gestisce richieste di tipo GET
        [Route("api/vettori/getforsync")]
        [Route("api/vettori/getforsync/{limit}")]
        [Route("api/vettori/getforsync/{limit}/{offset}")]
        [Route("api/vettori/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<VettoriDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = default)
        {
            // Serves incremental sync. With a date, only rows whose vet_last_update is at or after
            // it are returned, oldest change first. Because the comparison is >=, rows stamped
            // exactly at that time are returned again on the next call with the same value.
            // Without a date, every row is returned ordered by code. Unlike GetList there is no
            // vet_codice > 0 condition and no count query.
            try
            {
                using (OdbcConnection myCon = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    /*
                     * Una connessione ODBC è globale e non va ridefinita in ogni Command.   
                     * Nel caso la tabella gestisca le query non è necessario aprire la connessione
                     * perchè viene aperta dal DataReader
                     */
                    myCon.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = myCon;

                    FacileJson<VettoriDb> resp = new FacileJson<VettoriDb>();

                    // data is null when neither the fourth route segment nor the query string
                    // supplies it, because the parameter defaults to null.
                    if (data != null)
                    {
                        // limit and offset reach QueryAdapt as the paging values. The ?
                        // placeholder is bound by position, as ODBC requires; the name "data"
                        // given to the parameter plays no part in the binding.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.vettori1 WHERE vet_last_update >= ? ORDER BY vet_last_update", limit, offset);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        // Without a date the full table is read, paged only by limit and offset.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.vettori1 ORDER BY vet_codice", limit, offset);
                        cmd.Parameters.Clear();
                    }

                    OdbcDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        VettoriDb row = new VettoriDb();
                        DbUtils.SqlRead(ref reader, ref row, null);

                        if (resp.Data == null) { resp.Data = new List<VettoriDb>(); }
                        resp.Data.Add(row);

                        // Here RecordsTotal is just the number of rows in this page; no overall
                        // count is computed.
                        resp.RecordsTotal++;
                    }

                    // Chiude il DataReader e la connessione
                    reader.Close();
                    myCon.Close();

                    // Risultato
                    return resp;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;

                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Inserisce tutte le righe inviate dal client e restituisece la risposta
        /// </summary>
        /// <param name="value">Lista di righe da registrare (anche una sola)</param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/vettori/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody]FacileJson<VettoriDb> value)
        {
            // Writes every received row with DB_BULK_INS and answers with one TableSync per input
            // row, in input order. Each entry holds the incoming vet_codice and, for a row that
            // failed, the error in ex. A failure on one row is recorded and the loop moves on, so
            // the call only fails as a whole when something outside the per-row try throws, such
            // as opening the connection. These checks sit before the try, so their 400 responses
            // skip the logging done by the HttpResponseException handler.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // For example, 3 rows announced with RecordsTotal 2 are refused before any database
            // work.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection myCon = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    /*
                     * Una connessione ODBC è globale e non va ridefinita in ogni Command.   
                     * Nel caso la tabella gestisca le query non è necessario aprire la connessione
                     * perchè viene aperta dal DataReader
                     */
                    myCon.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = myCon;

                    FacileJson<TableSync> resp = new FacileJson<TableSync>();

                    foreach (var vo in value.Data)
                    {
                        // A foreach iteration variable cannot be passed by ref, so the row is held
                        // in a local before SqlWrite takes it by reference.
                        VettoriDb val = vo;                         // Deve essere copiato per non perdere il riferimento all'oggetto

                        TableSync res = new TableSync();
                        // The code is taken before the write, so the entry is keyed even when the
                        // write throws.
                        res.codice = val.vet_codice;

                        try
                        {
                            object custom = null;
                            // The same command, bound to this method's connection, is reused for
                            // every row. Unlike Post, codes are kept as sent and no field checks
                            // are applied.
                            DbUtils.SqlWrite(ref cmd, FacileWebApiService.Models.VettoriDb.Write, DbMessage.DB_BULK_INS, ref val, ref custom);
                        }
                        catch (RsaException ex)
                        {
                            // Errors are stored on the row's entry instead of being thrown, using
                            // the same mapping as the outer handlers.
                            res.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                        }
                        catch (OdbcException ex)
                        {
                            int code = 0;
                            if (ex.Errors.Count > 0)
                                code = ex.Errors[0].NativeError;

                            // The native code of the first ODBC error, or 0 when none was
                            // supplied.
                            res.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            res.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // The finally block ensures that each input row yields exactly one
                            // entry, whether the write succeeded or not.
                            if (resp.Data == null) { resp.Data = new List<TableSync>(); }
                            resp.Data.Add(res);

                            resp.RecordsTotal++;
                        }
                    }

                    // Chiude la connessione
                    myCon.Close();

                    // Risultato
                    return resp;
                }
            }
            catch (RsaException ex)
            {
                // Reached only for failures outside the per-row try, such as opening the
                // connection.
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;

                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Inserisce tutte le righe inviate dal client e restituisece la risposta
        /// </summary>
        /// <param name="value">Lista di righe da registrare (anche una sola)</param>
        /// <returns></returns>
        public FacileJson<VettoriDb> Post([FromBody]FacileJson<VettoriDb> value)
        {
            // Inserts the rows with codes assigned on the server from the current maximum. In a
            // batch, invalid rows are skipped; when the request holds a single row, an invalid row
            // is refused with 400. The response lists only the rows actually written, with their
            // new codes, so it can be shorter than the request.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // Same consistency rule as PostFromSync: Data count and RecordsTotal must agree.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection myCon = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    /*
                     * Una connessione ODBC è globale e non va ridefinita in ogni Command.   
                     * Nel caso la tabella gestisca le query non è necessario aprire la connessione
                     * perchè viene aperta dal DataReader
                     */
                    myCon.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = myCon;

                    FacileJson<VettoriDb> resp = new FacileJson<VettoriDb>();

                    // The maximum is read once before the loop, and the counter then advances
                    // locally. With a highest code of 41 and three valid rows, the rows get 42, 43
                    // and 44.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(vet_codice),0) FROM admin.vettori1", 0, 0);
                    long newInternalId = Convert.ToInt64(cmd.ExecuteScalar());

                    foreach (var vo in value.Data)
                    {
                        object custom = null;

                        VettoriDb val = vo;                         // Deve essere copiato per non perdere il riferimento all'oggetto
                        // Any vet_codice sent by the client is replaced. The code is assigned
                        // before validation, but a skipped row does not advance the counter, so
                        // the next valid row takes the same number. Rows A, B with an empty name,
                        // and C give A 42 and C 43.
                        val.vet_codice = 1 + (int)newInternalId;    // Autonumber

                        #region Parsing

                        // A null name becomes empty, then the name is upper-cased and trimmed, so
                        // "  abc  " is stored as "ABC". A blank name fails the check that follows.
                        val.vet_rag_soc1 = (val.vet_rag_soc1 ?? string.Empty).ToUpper().Trim();

                        // Parsing  di esempio personalizzati
                        if (string.IsNullOrWhiteSpace(val.vet_rag_soc1))
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            else
                                continue;

                        // The registration code must be two uppercase letters, a slash and six
                        // digits, such as "AB/123456". The match is case-sensitive, so "ab/123456"
                        // fails. An empty value skips the check.
                        if (!string.IsNullOrWhiteSpace(val.vet_albo_gest_amb))
                        {
                            string pattern = @"^[A-Z]{2}/\d{6}$";
                            if (!Regex.IsMatch(vo.vet_albo_gest_amb, pattern))
                                if (value.Data.Count == 1)
                                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'albo gestori ambientali deve avere : 2 Lettere / 6 numeri");
                                else
                                    continue;
                        }

                        #endregion

                        // Inserts through the shared command. An exception here aborts the whole
                        // request, and this method does not remove rows already inserted earlier
                        // in the loop.
                        DbUtils.SqlWrite(ref cmd, FacileWebApiService.Models.VettoriDb.Write, DbMessage.DB_INSERT, ref val, ref custom);
                        // Reading the code back from val keeps the next row one higher than the
                        // code just written.
                        newInternalId = val.vet_codice;        // Aggiorna il contatore in caso di autonumber;

                        if (resp.Data == null) { resp.Data = new List<VettoriDb>(); }
                        resp.Data.Add(val);

                        resp.RecordsTotal++;
                    }

                    // Chiude la connessione
                    myCon.Close();

                    // Risultato
                    return resp;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;

                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException ex)
            {
                // Carries the 400 raised for a single invalid row.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Aggiorna una riga fornita dal client
        /// </summary>
        /// <param name="id">Nome della risorsa intesa come Id univoco tecnico (modificabile in caso di problemi)</param>
        /// <param name="value">Riga da aggiornare</param>
        /// <returns></returns>
        public FacileJson<VettoriDb> Put(int id, [FromBody]FacileJson<VettoriDb> value)
        {
            // Full update of exactly one row. The route id must equal the row's vet_codice, and
            // the same name and registration-code rules as Post apply, always as 400 since there
            // is no batch. Unlike Patch and Delete, no existence check is made here.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // Zero rows or more than one are refused. Together with the previous check, this means
            // RecordsTotal must also be 1.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                FacileJson<VettoriDb> resp = new FacileJson<VettoriDb>();

                VettoriDb val = value.Data[0];
                // Thrown inside the try, so it reaches the client as 400 through the
                // HttpResponseException handler.
                if (val.vet_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                #region Parsing

                // Same normalization as Post: null becomes empty, then the name is upper-cased and
                // trimmed before the emptiness check.
                val.vet_rag_soc1 = (val.vet_rag_soc1 ?? string.Empty).ToUpper().Trim();

                // Parsing  di esempio personalizzati
                if (string.IsNullOrWhiteSpace(val.vet_rag_soc1))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                if (!string.IsNullOrWhiteSpace(val.vet_albo_gest_amb))
                {
                    string pattern = @"^[A-Z]{2}/\d{6}$";
                    if (!Regex.IsMatch(val.vet_albo_gest_amb, pattern))
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'albo gestori ambientali deve avere : 2 Lettere / 6 numeri");
                }

                #endregion

                object custom = null;
                // This SqlWrite overload takes no command, and Put opens no connection of its own.
                DbUtils.SqlWrite(FacileWebApiService.Models.VettoriDb.Write, DbMessage.DB_UPDATE, ref val, ref custom);

                if (resp.Data == null) { resp.Data = new List<VettoriDb>(); }
                // The response echoes the normalized row, for example with the upper-cased name.
                resp.Data.Add(val);

                resp.RecordsTotal++;

                return resp;
            }
            catch (RsaException ex)
            {
                // RsaException raised by the write is reported as 500.
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;

                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }


        /// <summary>
        /// PUT esegue un aggiornamento completo della risorsa 
        /// PATCH permette invece di mantenere i valori inalterati dove il PUT li aggiorna a NULL.
        /// </summary>
        /// <param name="id">Id unico (Codice)</param>
        /// <param name="value">Dati modificati in formato dinamico</param>
        /// <returns></returns>
        public FacileJson<VettoriDb> Patch(int id, [FromBody]GenericJson value)
        {
            // Partial update. The stored row is loaded first, the received fields are laid over
            // it, and the merged row is checked and written as a full DB_UPDATE, so fields absent
            // from the body keep their stored values. A missing row answers 404.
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
                FacileJson<VettoriDb> resp = new FacileJson<VettoriDb>();

                // Copia il valore attuale
                VettoriDb val = new VettoriDb();
                // Search starts from a null command, as in Get.
                OdbcCommand cmd = null;

                if (!VettoriDb.Search(ref cmd, id, ref val))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                // Sovrascrive i campi ricevuti
                DbUtils.MapField(ref val, value.Data[0]);
                // Checked after the merge, so a body that carries a different vet_codice is
                // refused with 400.
                if (val.vet_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                #region Parsing

                // Only the name is normalized and checked here.
                val.vet_rag_soc1 = (val.vet_rag_soc1 ?? string.Empty).ToUpper().Trim();

                // Parsing  di esempio personalizzati
                if (string.IsNullOrWhiteSpace(val.vet_rag_soc1))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                #endregion

                object custom = null;
                // Same overload as Put, without a command.
                DbUtils.SqlWrite(FacileWebApiService.Models.VettoriDb.Write, DbMessage.DB_UPDATE, ref val, ref custom);

                if (resp.Data == null) { resp.Data = new List<VettoriDb>(); }
                resp.Data.Add(val);

                resp.RecordsTotal++;

                return resp;
            }
            catch (RsaException ex)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;

                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }


        /// <summary>
        /// Cancella una riga
        /// </summary>
        /// <param name="id">Nome della risorsa intesa come Id univoco tecnico (modificabile in caso di problemi)</param>
        public void Delete(int id)
        {
            // Checks existence with Search before deleting, so an unknown id answers 404. On
            // success nothing is returned, which Web API sends as 204 No Content.
            try
            {
                VettoriDb val = new VettoriDb();
                OdbcCommand cmd = null;

                if (!VettoriDb.Search(ref cmd, id, ref val))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                object custom = null;
                // DB_DELETE goes through the overload without a command, as Put and Patch do for
                // updates.
                DbUtils.SqlWrite(FacileWebApiService.Models.VettoriDb.Write, DbMessage.DB_DELETE, ref val, ref custom);
            }
            catch (RsaException ex)
            {
                // An RsaException whose ErrorCode equals CancelErr is reported as 403 Forbidden;
                // any other RsaException stays 500.
                if (ex.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, error);
                }
                else
                {
                    RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
                }
            }
            catch (OdbcException ex)
            {
                // The native code of the first ODBC error, or 0 when the driver supplied none.
                int code = 0;
                if (ex.Errors.Count > 0)
                    code = ex.Errors[0].NativeError;

                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException ex)
            {
                // Carries the 404 raised when the row was not found.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }
    }
}
