/*
 * Exposes REST actions over the admin.caucont1 table through ODBC and wraps every result in a
 * FacileJson envelope whose Data list and RecordsTotal counter are filled together. Reads cover a
 * next-code preview, a filtered and paged list with an optional total count, a single record, and
 * a change-driven export for synchronization. Writes cover insert with generated codes, full and
 * partial update, delete, and a bulk import that reports one outcome per row. Single-record
 * actions rely on CauContDb.Search to load rows and on DbUtils.SqlWrite to write them, while list
 * actions build their SQL here and pass it through DbUtils.QueryAdapt. New codes are derived from
 * MAX(cac_codice) plus one, read from the current table contents. RsaException, OdbcException and
 * other exceptions are turned into HTTP error responses carrying an RsaResponse, and
 * HttpResponseExceptions raised inside a try are logged and rethrown unchanged.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;


namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Controller for admin.caucont1 records; the attribute accepts cross-origin calls from any
    /// origin, with any header and any method, so browser clients served from other hosts can reach
    /// every action below.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class CaucontController : RsaApiController
    {
        // GET: api/caucont/blank
        // Estrae un record vuoto per la chiave indicata
        [HttpGet]
        public FacileJson<CauContDb> Blank()
        {
            // Data starts out null and is only created when the first row arrives, so an envelope
            // with no rows carries a null list rather than an empty one.
            FacileJson<CauContDb> ret = new FacileJson<CauContDb>();
            try
            {
                // Each call opens its own ODBC connection from DbUtils.GetConnectionString; the
                // using block disposes it even when an exception leaves the try.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    // COALESCE turns the MAX of an empty table into 0, so the proposed code is 1
                    // on an empty table; QueryAdapt gets 0 for both top and skip, which the list
                    // action documents as no limit.
                    OdbcCommand cmd = new OdbcCommand()
                    {
                        Connection = conn,
                        CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(cac_codice),0) as codice FROM admin.caucont1", 0, 0)
                    };

                    OdbcDataReader reader = cmd.ExecuteReader();
                    // An aggregate without GROUP BY yields exactly one row, so this loop runs once
                    // and the result holds a single record.
                    while (reader.Read())
                    {
                        CauContDb e = new CauContDb();

                        // Only the code is set: with a current maximum of 41 the blank record
                        // carries 42, and every other field keeps the value of a freshly
                        // constructed CauContDb.
                        e.cac_codice = reader.GetInt32(reader.GetOrdinal("codice")) + 1;

                        if (ret.Data == null)
                            ret.Data = new List<CauContDb>();

                        ret.Data.Add(e);

                        ret.RecordsTotal++;
                    }
                    // The reader is closed before the connection; if an exception skips these
                    // lines, the using block still disposes the connection.
                    reader.Close();

                    conn.Close();
                }
            }
            catch (RsaException rsaerr)
            {
                // Application errors keep their own code, message and stack trace in the
                // RsaResponse and are returned as HTTP 500.
                RsaResponse msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException sqle)
            {
                // The driver may report several errors; only the first native code is kept, and 0
                // is used when the collection is empty.
                int errcode = 0;
                if (sqle.Errors.Count > 0)
                    errcode = sqle.Errors[0].NativeError;

                RsaResponse msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, sqle.Message, sqle.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException httpe)
            {
                // Listed before the generic catch so that exceptions already shaped as HTTP
                // responses are only logged and rethrown as they are, instead of being turned into
                // a 500.
                Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n");
                throw;
            }
            catch (Exception generic)
            {
                // Anything else becomes a GENERIC_EXCEPTION response with error code 0 and status
                // 500.
                RsaResponse msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generic.Message, generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }

            return ret;
        }


        // GET: api/caucont/get?key1=value&key2=value&...
        // Estrae la lista di record della tabella richiesta.
        // Parametri di funzionamento:
        // top      quanti record      (0=tutti)
        // skip     salta i primi record non inseriti in pagina
        // orderby  ordinamento (vuoto=codice)
        // search   filtro di ricerca 
        // filter   filtro SQL su vari campi
        // inlinecount      count totale query (con filtri) senza limit e offset
        [HttpGet]
        [Route("api/caucont/get")]
        public FacileJson<CauContDb> GetList( int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
        {
            try
            {
                // The filter is raw SQL appended to the WHERE clause, so it is checked first by
                // SqlDangerCheck; a positive check raises an RsaException, which the catch below
                // reports as a 500, not a 400.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<CauContDb> ret = new FacileJson<CauContDb>();

                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand()
                    {
                        Connection = conn
                    };

                    // The search text is uppercased and passed through SqlQuote before being
                    // spliced into both LIKE clauses; no wildcard is added in this method, so a
                    // caller wanting partial matches includes them in the search text.
                    string safeSearch = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();

                    // Stays 0 unless inlinecount is set; it is only used to overwrite RecordsTotal
                    // at the end.
                    long totalcount = 0;

                    // The total costs one extra query, so it is computed only when the caller asks
                    // for it.
                    if (inlinecount == true)
                    {
                        // The count query repeats exactly the WHERE clause of the data query
                        // below, so the total reflects the same filter and search but ignores
                        // paging.
                        cmd.CommandText = "SELECT COUNT(*) FROM admin.caucont1";

                        // Rows with cac_codice 0 or below are always excluded, and the caller
                        // filter is parenthesised so an OR inside it cannot escape the cac_codice
                        // condition.
                        if (string.IsNullOrWhiteSpace(filter))
                            cmd.CommandText += " WHERE cac_codice > 0";
                        else
                            cmd.CommandText += " WHERE cac_codice > 0 AND (" + filter + ")";

                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            // The code is cast to text and trimmed so that a numeric search can
                            // match codes through the same pattern used for descriptions.
                            cmd.CommandText += " AND (cac_desc LIKE " + safeSearch + " OR TRIM(CAST(cac_codice AS VARCHAR(15))) LIKE " + safeSearch + ")";
                        }

                        // top and skip are passed as 0 here so the count covers every matching
                        // row, not just one page.
                        cmd.CommandText = DbUtils.QueryAdapt(cmd.CommandText, 0, 0);

                        // Convert.ToInt64 accepts whatever numeric type the driver returns for
                        // COUNT(*).
                        totalcount = Convert.ToInt64(cmd.ExecuteScalar());
                    }


                    // The same command object is reused; assigning CommandText replaces the count
                    // query entirely.
                    cmd.CommandText = "SELECT * FROM admin.caucont1";

                    // Same WHERE construction as the count query; the two must stay identical or
                    // the total stops matching the rows returned.
                    if (string.IsNullOrWhiteSpace(filter))
                        cmd.CommandText += " WHERE cac_codice > 0";
                    else
                        cmd.CommandText += " WHERE cac_codice > 0 AND (" + filter + ")";

                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        cmd.CommandText += " AND (cac_desc LIKE " + safeSearch + " OR TRIM(CAST(cac_codice AS VARCHAR(15))) LIKE " + safeSearch + ")";
                    }

                    // An empty orderby sorts by code; a supplied one is spliced verbatim after
                    // ORDER BY, so it has to pass IsValidOrderBy first.
                    if (string.IsNullOrWhiteSpace(orderby))
                        cmd.CommandText += " ORDER BY cac_codice";
                    else
                    {
                        // A rejected ordering raises a 400 inside the try, which goes through the
                        // HttpResponseException catch and keeps its status; if a count was
                        // requested, that query has already run by this point.
                        if (!IsValidOrderBy(orderby))
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                        cmd.CommandText += " ORDER BY " + orderby;
                    }

                    // Paging is applied last, after ORDER BY, so skip and top count rows in the
                    // requested order; with top 20 and skip 40 the caller gets the third page of
                    // twenty.
                    cmd.CommandText = DbUtils.QueryAdapt(cmd.CommandText, top, skip);

                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        CauContDb e = new CauContDb();

                        // SqlRead fills the entity from the current row, leaving out the fields
                        // returned by GetJoinExcludeFields.
                        DbUtils.SqlRead<CauContDb>(ref reader, ref e, CauContDb.GetJoinExcludeFields());

                        if (ret.Data == null)
                            ret.Data = new List<CauContDb>();

                        ret.Data.Add(e);

                        // Counts the rows on this page; when inlinecount is false, this is the
                        // total the caller sees.
                        ret.RecordsTotal++;
                    }
                    reader.Close();

                    conn.Close();

                    // With inlinecount the page size is replaced by the full count: 95 matching
                    // rows read with top 20 give 20 items in Data but RecordsTotal 95.
                    if (inlinecount == true)
                        ret.RecordsTotal = totalcount;

                    // Returning from inside the using block still disposes the connection.
                    return ret;
                }
            }
            catch (RsaException rsaerr)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException sqle)
            {
                int errcode = 0;
                if (sqle.Errors.Count > 0)
                    errcode = sqle.Errors[0].NativeError;

                RsaResponse msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, sqle.Message, sqle.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException httpe)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n");
                throw;
            }
            catch (Exception generic)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generic.Message, generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
        }

        // Ammette solo elenchi di colonne con ASC/DESC opzionale
        private static bool IsValidOrderBy(string orderby)
        {
            // Delegates to the IsOrderByList extension; a null or blank orderby never reaches here
            // because GetList tests IsNullOrWhiteSpace first.
            return orderby.IsOrderByList();
        }

        // GET: api/caucont/getjoined?key1=value&key2=value&...
        // Estrae la lista di record della tabella richiesta.
        // Parametri di funzionamento:
        // top      quanti record      (0=tutti)
        // skip     salta i primi record non inseriti in pagina
        // orderby  ordinamento (vuoto=codice)
        // search   filtro di ricerca 
        // filter   filtro SQL su vari campi
        // inlinecount      count totale query (con filtri) senza limit e offset
        [HttpGet]
        [Route("api/caucont/getjoined")]
        public FacileJson<CauContDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = true)
        {
            // Uses the same query path as GetList; only the default of joined differs, and every
            // argument is forwarded as given.
            return GetList(top, skip, orderby, search, filter, inlinecount, joined);
        }

        // GET: api/caucont/get/{id}
        // Estrae il record con la chiave richiesta
        [HttpGet]
        [Route("api/caucont/get/{id}")]
        public FacileJson<CauContDb> Get(int id)
        {
            // No connection is opened here; the lookup is left entirely to CauContDb.Search.
            FacileJson<CauContDb> ret = new FacileJson<CauContDb>();

            try
            {
                CauContDb e = new CauContDb();

                // Search receives the command by ref, so it may replace this null during the call.
                OdbcCommand cmd = null;   // Usa transazione corrente se != null

                // Search reports whether a row with this key was found, and fills the entity
                // through the ref parameter.
                if (CauContDb.Search(ref cmd, id, ref e))
                {
                    if (ret.Data == null)
                        ret.Data = new List<CauContDb>();

                    ret.Data.Add(e);

                    ret.RecordsTotal++;
                }
            }
            catch (RsaException rsaerr)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException sqle)
            {
                int errcode = 0;
                if (sqle.Errors.Count > 0)
                    errcode = sqle.Errors[0].NativeError;

                RsaResponse msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, sqle.Message, sqle.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException httpe)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n");
                throw;
            }
            catch (Exception generic)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generic.Message, generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }

            // The not-found check sits after the try, so a missing key gives a 404 without passing
            // through the logging catch; for id 999 the message reads "Record non trovato : 999".
            if (ret.RecordsTotal == 0)
                throw CreateHttpResponseException(HttpStatusCode.NotFound, "Record non trovato : " + id.ToString());

            return ret;
        }

        // Estrae il record con la chiave richiesta, compresi i dati collegati
        public FacileJson<CauContDb> GetJoined(int id)
        {
            // Follows the same flow as Get; the only difference is the extra true argument passed
            // to Search.
            FacileJson<CauContDb> ret = new FacileJson<CauContDb>();

            try
            {
                CauContDb e = new CauContDb();

                OdbcCommand cmd = null;   // Usa transazione corrente se != null

                if (CauContDb.Search(ref cmd, id, ref e, true))
                {
                    if (ret.Data == null)
                        ret.Data = new List<CauContDb>();

                    ret.Data.Add(e);

                    ret.RecordsTotal++;
                }
            }
            catch (RsaException rsaerr)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException sqle)
            {
                int errcode = 0;
                if (sqle.Errors.Count > 0)
                    errcode = sqle.Errors[0].NativeError;

                RsaResponse msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, sqle.Message, sqle.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException httpe)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n");
                throw;
            }
            catch (Exception generic)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generic.Message, generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }

            // As in Get, a missing key becomes a 404 raised outside the try.
            if (ret.RecordsTotal == 0)
                throw CreateHttpResponseException(HttpStatusCode.NotFound, "Record non trovato : " + id.ToString());

            return ret;
        }


        // GET api/caucont/getforsync/{limit}/{offset}/{data}
        // Estrae blocchi di risorse salvate sul db con la stessa struttura del modulo
        // Se viene indicata una data, vengono estratti i dati modificati o inseriti da quella data in poi
        // Se la data non è indicata viene ritornata tutta la tabella
        // joined non sarebbe da utilizzare perchè verrebbe replicato em master e slave
        // Ritorna una lista di CauContDb
        [HttpGet]
        [Route("api/caucont/getforsync")]
        [Route("api/caucont/getforsync/{limit}")]
        [Route("api/caucont/getforsync/{limit}/{offset}")]
        [Route("api/caucont/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<CauContDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            // Limit and offset come from optional route segments; the four routes let a caller
            // drop trailing segments, and omitted ones fall back to 0 and null.
            FacileJson<CauContDb> ret = new FacileJson<CauContDb>();

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand()
                    {
                        Connection = conn
                    };

                    // With a date, rows changed or inserted on or after it are returned ordered by
                    // cac_last_update, so successive offsets move forward in change order; the
                    // date is bound as a parameter to the ? placeholder, not spliced into the
                    // text.
                    if (data != null)
                    {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.caucont1 WHERE cac_last_update >= ? ORDER BY cac_last_update", limit, offset);

                        // ODBC parameters are positional, so the single entry added next binds to
                        // the one ? in the query and its name plays no part in the match.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        // Without a date the whole table is paged by code; unlike GetList there is
                        // no cac_codice > 0 condition, so rows with code 0 or below are included.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.caucont1 ORDER BY cac_codice", limit, offset);

                        cmd.Parameters.Clear();
                    }

                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        CauContDb e = new CauContDb();

                        // Rows are read with the same excluded-field list as GetList, so the
                        // exported shape matches the list action.
                        DbUtils.SqlRead<CauContDb>(ref reader, ref e, CauContDb.GetJoinExcludeFields());

                        if (ret.Data == null)
                            ret.Data = new List<CauContDb>();

                        ret.Data.Add(e);

                        ret.RecordsTotal++;
                    }
                    reader.Close();

                    conn.Close();
                }
            }
            catch (RsaException rsaerr)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException sqle)
            {
                int errcode = 0;
                if (sqle.Errors.Count > 0)
                    errcode = sqle.Errors[0].NativeError;

                RsaResponse msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, sqle.Message, sqle.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException httpe)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n");
                throw;
            }
            catch (Exception generic)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generic.Message, generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }

            return ret;
        }

        // POST  api/caucont/postfromsync
        // Inserisce oppure aggiorna il db allineato alle richieste formali di MySql
        [HttpPost]
        [Route("api/caucont/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<CauContDb> value)
        {
            // Input checks run before the try, so these 400 responses are returned without being
            // logged.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            // RecordsTotal must equal the number of items sent; a body with 3 items and
            // RecordsTotal 2 is refused.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            FacileJson<TableSync> ret = new FacileJson<TableSync>();

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand()
                    {
                        Connection = conn
                    };

                    // Each record is written on its own: a failure is stored in that record's
                    // TableSync and the loop moves on to the next one.
                    foreach (CauContDb col_e in value.Data)
                    {
                        CauContDb e = col_e;
                        // The outcome is keyed by the code the sender supplied; unlike Post, no
                        // new code is generated here.
                        TableSync ts = new TableSync() { codice = e.cac_codice };
                        try
                        {
                            object obj = null;
                            // This overload receives the connection's command by ref, together
                            // with the DB_BULK_INS message.
                            DbUtils.SqlWrite<CauContDb, object>(ref cmd, CauContDb.Write, DbMessage.DB_BULK_INS, ref e, ref obj);
                        }
                        catch (RsaException rsaerr)
                        {
                            ts.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
                        }
                        catch (OdbcException sqle)
                        {
                            int errcode = 0;
                            if (sqle.Errors.Count > 0)
                                errcode = sqle.Errors[0].NativeError;

                            ts.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, sqle.Message, sqle.StackTrace);
                        }
                        catch (Exception generic)
                        {
                            ts.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generic.Message, generic.StackTrace);
                        }
                        finally
                        {
                            // The finally block adds the outcome whether the write succeeded or
                            // failed, so the result holds one TableSync per input record, in input
                            // order, with ex left unset on success.
                            if (ret.Data == null)
                                ret.Data = new List<TableSync>();

                            ret.Data.Add(ts);

                            ret.RecordsTotal++;
                        }
                    }

                    conn.Close();
                }
            }
            catch (RsaException rsaerr)
            {
                // Only failures outside the per-record handling, such as opening the connection,
                // reach these catches, and they fail the whole request.
                RsaResponse msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException sqle)
            {
                int errcode = 0;
                if (sqle.Errors.Count > 0)
                    errcode = sqle.Errors[0].NativeError;

                RsaResponse msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, sqle.Message, sqle.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException httpe)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n");
                throw;
            }
            catch (Exception generic)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generic.Message, generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }

            return ret;
        }

        // POST  api/caucont/post
        // Inserisce un record nel db
        public FacileJson<CauContDb> Post([FromBody] FacileJson<CauContDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            // RecordsTotal has to match the item count, as in PostFromSync, before anything is
            // written.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            FacileJson<CauContDb> ret = new FacileJson<CauContDb>();

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand()
                    {
                        Connection = conn
                    };

                    // The highest existing code is read once, before the loop, and is then
                    // advanced locally for each inserted record.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(cac_codice),0) FROM admin.caucont1", 0, 0);

                    long maxval = Convert.ToInt64(cmd.ExecuteScalar());

                    foreach (CauContDb col_e in value.Data)
                    {
                        object obj = null;

                        CauContDb e = col_e;

                        // Any code sent by the client is overwritten; with a current maximum of
                        // 10, three records receive 11, 12 and 13.
                        e.cac_codice = (int)(1 + maxval);

                        // Descriptions are stored uppercase and trimmed, and a null description
                        // becomes empty before the check below.
                        e.cac_desc = (e.cac_desc ?? "").ToUpper().Trim();

                        // An empty description rejects a single-record request with 400, but in a
                        // batch that record is skipped and maxval is not advanced, so the next
                        // record takes its number: for A, empty, B after a maximum of 10, A gets
                        // 11 and B gets 12.
                        if (string.IsNullOrWhiteSpace(e.cac_desc))
                        {
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                        }
                        else
                        {
                            // This overload is not given the command, unlike the Search below,
                            // which reuses the command bound to the open connection.
                            DbUtils.SqlWrite<CauContDb, object>(CauContDb.Write, DbMessage.DB_INSERT, ref e, ref obj);

                            // maxval follows the code actually written, so the next record gets
                            // that value plus one.
                            maxval = e.cac_codice;

                            // The stored row is read back and returned; if Search finds nothing
                            // the record is left out, so RecordsTotal can end up lower than the
                            // number of records sent.
                            if (CauContDb.Search(ref cmd, e.cac_codice, ref e))
                            {
                                if (ret.Data == null)
                                    ret.Data = new List<CauContDb>();

                                ret.Data.Add(e);

                                ret.RecordsTotal++;
                            }
                        }
                    }

                    conn.Close();
                }
            }
            catch (RsaException rsaerr)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException sqle)
            {
                int errcode = 0;
                if (sqle.Errors.Count > 0)
                    errcode = sqle.Errors[0].NativeError;

                RsaResponse msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, sqle.Message, sqle.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException httpe)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n");
                throw;
            }
            catch (Exception generic)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generic.Message, generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }

            return ret;
        }

        // PUT  api/caucont/{id}
        // Modifica un record nel db
        public FacileJson<CauContDb> Put(int id, [FromBody] FacileJson<CauContDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            // PUT replaces exactly one record; an empty list or several records are refused with
            // 400.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            FacileJson<CauContDb> ret = new FacileJson<CauContDb>();

            try
            {
                CauContDb e = value.Data[0];

                // The key in the URL must match the code in the body; a mismatch is raised inside
                // the try and comes out as a 400 after being logged.
                if (e.cac_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                // Same normalization as Post: null becomes empty, then the text is uppercased and
                // trimmed, and an empty result is refused.
                e.cac_desc = (e.cac_desc ?? "").ToUpper().Trim();

                if (string.IsNullOrWhiteSpace(e.cac_desc))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                object obj = null;
                // The update is written first; the Search that follows confirms the row exists and
                // returns its stored values, so a missing row surfaces as 404 only after the
                // update call.
                DbUtils.SqlWrite<CauContDb, object>(CauContDb.Write, DbMessage.DB_UPDATE, ref e, ref obj);

                OdbcCommand cmd = null;
                if (!CauContDb.Search(ref cmd, e.cac_codice, ref e))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                if (ret.Data == null)
                    ret.Data = new List<CauContDb>();

                ret.Data.Add(e);

                ret.RecordsTotal++;
            }
            catch (RsaException rsaerr)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException sqle)
            {
                int errcode = 0;
                if (sqle.Errors.Count > 0)
                    errcode = sqle.Errors[0].NativeError;

                RsaResponse msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, sqle.Message, sqle.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException httpe)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n");
                throw;
            }
            catch (Exception generic)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generic.Message, generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }

            return ret;
        }

        // PATCH  api/caucont/{id}
        // Modifica parzialmente il record con la chiave indicata
        public FacileJson<CauContDb> Patch(int id, [FromBody] GenericJson value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            // Patch also takes exactly one item, here a generic set of received fields instead of
            // a full CauContDb.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            FacileJson<CauContDb> ret = new FacileJson<CauContDb>();

            try
            {
                CauContDb e = new CauContDb();

                OdbcCommand cmd = null;   // Usa transazione corrente se != null

                // The current row is loaded first so that fields absent from the body keep their
                // stored values.
                if (!CauContDb.Search(ref cmd, id, ref e))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                                
                DbUtils.MapField<CauContDb>(ref e, value.Data[0]);  // mappa i campi ricevuti

                // The code is checked after mapping, so a body that tries to change cac_codice to
                // another value is refused with 400.
                if (e.cac_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                // Normalization applies to the merged entity, so a patch without cac_desc still
                // uppercases and trims the stored description before writing it back.
                e.cac_desc = (e.cac_desc ?? "").ToUpper().Trim();

                if (string.IsNullOrWhiteSpace(e.cac_desc))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                object obj = null;
                DbUtils.SqlWrite<CauContDb, object>(CauContDb.Write, DbMessage.DB_UPDATE, ref e, ref obj);

                // Search took cmd by ref and may have set it during the first lookup, so it is
                // reset to give the reload a null command as well.
                cmd = null;     // Usa transazione corrente se != null
                if (!CauContDb.Search(ref cmd, e.cac_codice, ref e))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                if (ret.Data == null)
                    ret.Data = new List<CauContDb>();

                ret.Data.Add(e);

                ret.RecordsTotal++;
            }
            catch (RsaException rsaerr)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException sqle)
            {
                int errcode = 0;
                if (sqle.Errors.Count > 0)
                    errcode = sqle.Errors[0].NativeError;

                RsaResponse msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, sqle.Message, sqle.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException httpe)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n");
                throw;
            }
            catch (Exception generic)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generic.Message, generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }

            return ret;
        }


        // DELETE api/caucont/{id}
        // Cancella un record della tabella
        // id è la chiave
        public void Delete(int id)
        {
            try
            {
                CauContDb e = new CauContDb();
                OdbcCommand cmd = null;
                // The record is loaded before deleting, so an unknown id gives 404 and the delete
                // receives the full stored entity.
                if (!CauContDb.Search(ref cmd, id, ref e))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                object obj = null;
                // The action returns nothing, so on success Web API answers with 204 No Content.
                DbUtils.SqlWrite<CauContDb, object>(CauContDb.Write, DbMessage.DB_DELETE, ref e, ref obj);
            }
            catch (RsaException rsaerr)
            {
                // An RsaException carrying CancelErr becomes 403 Forbidden; every other
                // RsaException stays a 500.
                if (rsaerr.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse msg1 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, msg1);
                }

                RsaResponse msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException sqle)
            {
                int errcode = 0;
                if (sqle.Errors.Count > 0)
                    errcode = sqle.Errors[0].NativeError;

                RsaResponse msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, sqle.Message, sqle.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException httpe)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpe.GetType().FullName + ": " + httpe.Message + "\n" + httpe.StackTrace + "\n\n");
                throw;
            }
            catch (Exception generic)
            {
                RsaResponse msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generic.Message, generic.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
        }

    }
}
