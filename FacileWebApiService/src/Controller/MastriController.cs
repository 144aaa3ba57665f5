/*
 * Exposes the admin.mastri table over HTTP through ODBC. It offers a listing, a single lookup, a
 * preview of the next code, an incremental export and a bulk import for synchronisation, and
 * insert, full update, partial update and delete. Reads open their own connection from
 * DbUtils.GetConnectionString or call MastriDb.Search, and writes go through DbUtils.SqlWrite with
 * a DbMessage that selects the operation. Results are wrapped in FacileJson, whose Data list is
 * created on the first row added and whose RecordsTotal counts those rows. Each action catches
 * RsaException, OdbcException and other exceptions and turns them into an RsaResponse sent with
 * status 500 (Delete answers 403 for a cancel error), while an HttpResponseException raised inside
 * the try is logged and rethrown so its own status survives.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net.Http;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Description;
using FacileWebApiService.Extensions;
using FacileWebApiService.Models;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Allows cross-origin calls from any origin, with any header and any HTTP method, to every
    /// action of this controller.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class MastriController : RsaApiController
    {
        /// <summary>
        /// Returns a one-row preview whose mas_codice is one above the current maximum. COALESCE
        /// turns the NULL of an empty table into 0, so an empty table yields 1 and a maximum of 41
        /// yields 42. Nothing is inserted. Post computes its first code with the same MAX plus one
        /// rule.
        /// </summary>
        [HttpGet]
        public FacileJson<MastriDb> Blank()
        {
            FacileJson<MastriDb> reply = new FacileJson<MastriDb>();

            try
            {
                using (OdbcConnection dbc = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    dbc.Open();

                    OdbcCommand dbCmdBlank = new OdbcCommand
                    {
                        Connection = dbc,
                        CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(mas_codice),0) as codice FROM admin.mastri")
                    };

                    OdbcDataReader dbRdr = dbCmdBlank.ExecuteReader();

                    // An aggregate query without GROUP BY returns exactly one row, so this loop
                    // runs once and the reply holds a single record with RecordsTotal 1.
                    while (dbRdr.Read())
                    {
                        MastriDb c = new MastriDb
                        {
                            mas_codice = 1 + dbRdr.GetInt32(dbRdr.GetOrdinal("codice"))
                        };

                        // Data stays null until the first row is added, so a reply with no rows
                        // carries a null list and RecordsTotal 0; the other actions that return
                        // rows build their reply the same way.
                        if (reply.Data == null) reply.Data = new List<MastriDb>();
                        reply.Data.Add(c);
                        reply.RecordsTotal++;
                    }
                    // The reader is closed before the connection, and the using block still
                    // disposes the connection if an exception leaves early, before these Close
                    // calls are reached.
                    dbRdr.Close();
                    dbc.Close();
                }
            }
            catch (RsaException ex)
            {
                // An application error keeps its own error code and stack trace from the
                // RsaException and is reported as 500 with an RSA_EXCEPTION body.
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), $"{ex.Message}", ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                // The native code of the first ODBC error is the number reported by the driver or
                // database; it stays 0 when the exception carries no error entries.
                int errore = 0;
                if (ex.Errors.Count > 0)
                {
                    errore = ex.Errors[0].NativeError;
                }
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                // Without this clause the generic handler below would catch HttpResponseException
                // and replace a deliberate status such as 400 or 404 with 500; here the exception
                // is only logged and rethrown unchanged.
                Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message }\n{ ex.StackTrace}\n\n" );
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a 500 with GENERIC_EXCEPTION and error code 0.
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return reply;
        }

        /// <summary>
        /// Returns a page of rows whose mas_codice is above zero. The rows can be narrowed by a raw
        /// SQL filter expression and a search text, are ordered by the given column list or by
        /// code, and are paged by QueryAdapt using top and skip. With inlinecount a separate COUNT
        /// query reports the number of matching rows instead of the page size, so 37 matches with
        /// top 10 give ten rows and RecordsTotal 37.
        /// </summary>
        [Route("api/mastri/get")]
        public FacileJson<MastriDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                // The filter is inserted into the WHERE clause as written, so it is screened by
                // SqlDangerCheck first; a hit raises an RsaException, which the handler below
                // reports as 500, not 400.
                if (filter.SqlDangerCheck()) throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection dbc = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<MastriDb> reply = new FacileJson<MastriDb>();

                    dbc.Open();

                    OdbcCommand dbCmd = new OdbcCommand
                    {
                        Connection = dbc
                    };

                    // The search text is upper-cased and passed through SqlQuote before it is
                    // inlined into both LIKE comparisons. Null, empty or whitespace-only text
                    // gives an empty pattern, and the search clause is then left out of both
                    // queries.
                    string pattern = (string.IsNullOrWhiteSpace(search)) ? "" : search.ToUpper().SqlQuote();
                    string querycounter;
                    long totalrecords = 0;

                    // The count query repeats the WHERE conditions of the data query built below,
                    // so RecordsTotal describes the same set of rows that is being paged; a change
                    // to one query must be made to the other.
                    if (inlinecount)
                    {
                        querycounter = "SELECT COUNT(*) FROM admin.mastri";

                        if (string.IsNullOrWhiteSpace(filter))
                        {
                            querycounter += " WHERE mas_codice > 0";
                        }
                        else
                        {
                            querycounter += $" WHERE mas_codice > 0 AND ({filter})";
                        }
                        if (!string.IsNullOrWhiteSpace(pattern))
                        {
                            // A row matches when its description or its code, cast to text and
                            // trimmed, matches the pattern, so a numeric search can also find
                            // codes.
                            querycounter += $" AND (mas_desc LIKE {pattern} OR TRIM(CAST(mas_codice AS VARCHAR(15))) LIKE {pattern})";
                        }

                        dbCmd.CommandText = DbUtils.QueryAdapt(querycounter);
                        // ExecuteScalar returns the single COUNT value, and Convert.ToInt64
                        // accepts whichever numeric type the driver returns for it.
                        totalrecords = Convert.ToInt64(dbCmd.ExecuteScalar());
                    }

                    // The data query gets the same mas_codice > 0, filter and search conditions as
                    // the count query, plus ordering and paging.
                    string query = "SELECT * FROM admin.mastri";

                    if (string.IsNullOrWhiteSpace(filter))
                    {
                        query += " WHERE mas_codice > 0";
                    }
                    else
                    {
                        query += $" WHERE mas_codice > 0 AND ({filter})";
                    }

                    if (!string.IsNullOrWhiteSpace(pattern))
                    {
                        query += $" AND (mas_desc LIKE {pattern} OR TRIM(CAST(mas_codice AS VARCHAR(15))) LIKE {pattern})";
                    }

                    if (string.IsNullOrWhiteSpace(orderby))
                    {
                        query += " ORDER BY mas_codice";
                    }
                    else
                    {
                        // A caller-supplied order is used only if IsOrderByList accepts it;
                        // otherwise the 400 raised here passes through the HttpResponseException
                        // handler and keeps its status.
                        if (!orderby.IsOrderByList())
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                        query += $" ORDER BY {orderby}";
                    }

                    // Paging is left to QueryAdapt, which receives top and skip after the ORDER BY
                    // has been appended, so pages follow the chosen order.
                    dbCmd.CommandText = DbUtils.QueryAdapt(query, top, skip);

                    OdbcDataReader dbRdr = dbCmd.ExecuteReader();

                    while (dbRdr.Read())
                    {
                        MastriDb c = new MastriDb();
                        DbUtils.SqlRead<MastriDb>(ref dbRdr, ref c);

                        if (reply.Data == null) reply.Data = new List<MastriDb>();
                        reply.Data.Add(c);
                        reply.RecordsTotal++;
                    }
                    dbRdr.Close();

                    dbc.Close();

                    // Up to here RecordsTotal counted the rows of this page; with inlinecount it
                    // is overwritten by the total from the COUNT query.
                    if (inlinecount)
                    {
                        reply.RecordsTotal = totalrecords;
                    }

                    return reply;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), $"{ex.Message}", ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int errore = 0;
                if (ex.Errors.Count > 0)
                {
                    errore = ex.Errors[0].NativeError;
                }
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message }\n{ ex.StackTrace}\n\n" );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }

        /// <summary>
        /// Looks up one row by code through MastriDb.Search, which starts from a null command. An
        /// unknown code is not an error: it returns an empty reply with null Data and RecordsTotal
        /// 0, whereas Put, Patch and Delete answer 404.
        /// </summary>
        [HttpGet,
        Route("api/mastri/get/{codice}")]
        public FacileJson<MastriDb> Get(int codice)
        {
            try
            {
                FacileJson<MastriDb> reply = new FacileJson<MastriDb>();

                MastriDb c = new MastriDb();

                OdbcCommand dbCmd = null;

                if (MastriDb.Search(ref dbCmd, codice, ref c))
                {
                    if (reply.Data == null) reply.Data = new List<MastriDb>();
                    reply.Data.Add(c);
                    reply.RecordsTotal++;
                }

                return reply;
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), $"{ex.Message}", ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int errore = 0;
                if (ex.Errors.Count > 0)
                {
                    errore = ex.Errors[0].NativeError;
                }
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message }\n{ ex.StackTrace}\n\n" );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }

        /// <summary>
        /// Exports rows for synchronisation, paged by limit and offset through QueryAdapt. With a
        /// date, only rows whose mas_last_update is at or after it are returned, oldest change
        /// first, so passing the time of the previous sync yields the rows changed since then.
        /// Without a date every row comes back ordered by code. Unlike GetList there is no
        /// mas_codice &gt; 0 condition, so rows with code 0 or below are included.
        /// </summary>
        [HttpGet,
        Route("api/mastri/getforsync"),
        Route("api/mastri/getforsync/{limit}"),
        Route("api/mastri/getforsync/{limit}/{offset}"),
        Route("api/mastri/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<MastriDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            FacileJson<MastriDb> reply = new FacileJson<MastriDb>();

            try
            {
                using (OdbcConnection dbc = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    dbc.Open();

                    OdbcCommand dbCmd = new OdbcCommand
                    {
                        Connection = dbc
                    };
                    if (data.HasValue)
                    {
                        // ODBC binds ? placeholders by position, not by name, so the single
                        // parameter added below fills the one placeholder and its name is not used
                        // for binding.
                        dbCmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.mastri WHERE mas_last_update >= ? ORDER BY mas_last_update", limit, offset);
                        dbCmd.Parameters.Clear();
                        dbCmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        dbCmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.mastri ORDER BY mas_codice", limit, offset);
                        dbCmd.Parameters.Clear();
                    }
                    OdbcDataReader dbRdr = dbCmd.ExecuteReader();

                    while (dbRdr.Read())
                    {
                        MastriDb c = new MastriDb();
                        DbUtils.SqlRead<MastriDb>(ref dbRdr, ref c);

                        if (reply.Data == null) reply.Data = new List<MastriDb>();
                        reply.Data.Add(c);
                        reply.RecordsTotal++;
                    }
                    dbRdr.Close();

                    dbc.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), $"{ex.Message}", ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int errore = 0;
                if (ex.Errors.Count > 0)
                {
                    errore = ex.Errors[0].NativeError;
                }
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message }\n{ ex.StackTrace}\n\n" );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return reply;
        }

        /// <summary>
        /// Bulk-inserts rows received from a sync client and keeps the codes they were sent with.
        /// The reply holds one TableSync entry per input record, carrying that record's code and
        /// any error, so one bad record does not fail the whole request.
        /// </summary>
        [HttpPost]
        [Route("api/mastri/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<MastriDb> value)
        {
            // These checks run outside the try, so their 400 responses are thrown directly and are
            // not logged. RecordsTotal must equal the number of records sent, so three records
            // sent with RecordsTotal 2 are rejected.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            FacileJson<TableSync> reply = new FacileJson<TableSync>();

            try
            {
                using (OdbcConnection dbc = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    dbc.Open();

                    OdbcCommand dbCmd = new OdbcCommand
                    {
                        Connection = dbc
                    };

                    // All records are written through one command bound to this connection, using
                    // the SqlWrite overload that takes the command and the DB_BULK_INS operation.
                    foreach (MastriDb mastri in value.Data)
                    {
                        MastriDb c = mastri;
                        TableSync ts = new TableSync()
                        {
                            codice = c.mas_codice
                        };
                        // Errors are caught for each record and stored in ts.ex, so the loop goes
                        // on to the next record; ts.ex is assigned only when the write fails.
                        try
                        {
                            object extra = null;
                            DbUtils.SqlWrite(ref dbCmd, MastriDb.Write, DbMessage.DB_BULK_INS, ref c, ref extra);
                        }
                        catch (RsaException ex)
                        {
                            ts.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), $"{ex.Message}", ex.GetStackTrace());
                        }
                        catch (OdbcException ex)
                        {
                            int errore = 0;
                            if (ex.Errors.Count > 0)
                            {
                                errore = ex.Errors[0].NativeError;
                            }
                            ts.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, $"{ex.Message}", ex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            ts.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, $"{ex.Message}", ex.StackTrace);
                        }
                        finally
                        {
                            // The finally block adds the entry whether or not the write failed, so
                            // the reply lists every input record in input order and its
                            // RecordsTotal equals the input count.
                            if (reply.Data == null) reply.Data = new List<TableSync>();
                            reply.Data.Add(ts);
                            reply.RecordsTotal++;
                        }
                    }
                    dbc.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), $"{ex.Message}", ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int errore = 0;
                if (ex.Errors.Count > 0)
                {
                    errore = ex.Errors[0].NativeError;
                }
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message }\n{ ex.StackTrace}\n\n" );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return reply;
        }

        // POST: api/Mastri
        public FacileJson<MastriDb> Post([FromBody] FacileJson<MastriDb> value)
        {
            // Inserts new rows and assigns their codes itself, overwriting any mas_codice sent by
            // the client. The input checks are the same as in PostFromSync.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            FacileJson<MastriDb> reply = new FacileJson<MastriDb>();

            try
            {
                using (OdbcConnection dbc = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    dbc.Open();

                    OdbcCommand dbCmd = new OdbcCommand
                    {
                        Connection = dbc
                    };

                    // The highest existing code is read once, and each accepted record takes the
                    // next value. With a maximum of 41 and records A, blank and B, A gets 42, the
                    // blank one is skipped without using up a number, and B gets 43.
                    dbCmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(mas_codice),0) FROM admin.mastri");
                    long prossimo = Convert.ToInt64(dbCmd.ExecuteScalar());

                    foreach (MastriDb mastri in value.Data)
                    {
                        object extra = null;

                        MastriDb c = mastri;
                        // prossimo is a long and mas_codice is an int, so the value is cast down
                        // before one is added.
                        c.mas_codice = 1 + (int)prossimo;
                        // Descriptions are stored upper-cased and trimmed; a null description
                        // becomes empty and is then caught by the check below.
                        c.mas_desc = (c.mas_desc ?? string.Empty).ToUpper().Trim();

                        if (string.IsNullOrWhiteSpace(c.mas_desc))
                        {
                            // A single-record request with an empty description is rejected with
                            // 400. In a batch, such records are dropped without an error and do
                            // not appear in the reply.
                            if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            continue;
                        }

                        // This SqlWrite overload is not given the command or dbc. prossimo then
                        // takes whatever code c carries after the write, so the next record is
                        // numbered from that code.
                        DbUtils.SqlWrite(MastriDb.Write, DbMessage.DB_INSERT, ref c, ref extra);
                        prossimo = c.mas_codice;

                        // The inserted row is read back through Search using this connection's
                        // command, and only rows found again are added, so the reply can hold
                        // fewer records than were sent.
                        if (MastriDb.Search(ref dbCmd, c.mas_codice, ref c))
                        {
                            if (reply.Data == null) reply.Data = new List<MastriDb>();
                            reply.Data.Add(c);
                            reply.RecordsTotal++;
                        }
                    }

                    dbc.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), $"{ex.Message}", ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int errore = 0;
                if (ex.Errors.Count > 0)
                {
                    errore = ex.Errors[0].NativeError;
                }
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message }\n{ ex.StackTrace}\n\n" );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return reply;
        }

        // PUT: api/Mastri/5
        public FacileJson<MastriDb> Put(int id, [FromBody] FacileJson<MastriDb> value)
        {
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            // An update accepts exactly one record, in addition to the count check above, so a
            // body with zero or two records gets 400.
            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            FacileJson<MastriDb> reply = new FacileJson<MastriDb>();

            try
            {
                MastriDb c = value.Data[0];

                // The record's mas_codice must equal the id in the route; a mismatch gives 400,
                // which reaches the client through the HttpResponseException handler.
                if (c.mas_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }

                c.mas_desc = (c.mas_desc ?? string.Empty).ToUpper().Trim();

                if (string.IsNullOrWhiteSpace(c.mas_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }

                object extra = null;
                // The record is written with DB_UPDATE exactly as sent, after the description has
                // been normalised. It is then read back with a fresh Search, and a code that
                // Search cannot find afterwards gives 404.
                DbUtils.SqlWrite(MastriDb.Write, DbMessage.DB_UPDATE, ref c, ref extra);

                OdbcCommand dbCmd = null;
                if (!MastriDb.Search(ref dbCmd, c.mas_codice, ref c))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                if (reply.Data == null) reply.Data = new List<MastriDb>();
                reply.Data.Add(c);
                reply.RecordsTotal++;
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), $"{ex.Message}", ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int errore = 0;
                if (ex.Errors.Count > 0)
                {
                    errore = ex.Errors[0].NativeError;
                }
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message }\n{ ex.StackTrace}\n\n" );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return reply;
        }

        // PATCH: api/Mastri/5
        public FacileJson<MastriDb> Patch(int id, [FromBody] GenericJson value)
        {
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            FacileJson<MastriDb> reply = new FacileJson<MastriDb>();

            try
            {
                // Unlike Put, the stored row is loaded first, so an unknown id gives 404 before
                // anything is written. DbUtils.MapField then applies the first GenericJson record
                // to that loaded row.
                MastriDb c = new MastriDb();
                OdbcCommand dbCmd = null;
                if (!MastriDb.Search(ref dbCmd, id, ref c))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                DbUtils.MapField(ref c, value.Data[0]);

                // The check runs after MapField, so a body that leads to a mas_codice other than
                // the route id is refused with 400 and nothing is written.
                if (c.mas_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }

                c.mas_desc = (c.mas_desc ?? string.Empty).ToUpper().Trim();

                if (string.IsNullOrWhiteSpace(c.mas_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }

                object extra = null;
                DbUtils.SqlWrite(MastriDb.Write, DbMessage.DB_UPDATE, ref c, ref extra);

                // dbCmd is reset so the second Search starts from a null command, as the first one
                // did, rather than from whatever the first call left in it.
                dbCmd = null;
                if (!MastriDb.Search(ref dbCmd, c.mas_codice, ref c))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                if (reply.Data == null) reply.Data = new List<MastriDb>();
                reply.Data.Add(c);
                reply.RecordsTotal++;
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), $"{ex.Message}", ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int errore = 0;
                if (ex.Errors.Count > 0)
                {
                    errore = ex.Errors[0].NativeError;
                }
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message }\n{ ex.StackTrace}\n\n" );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return reply;
        }

        // DELETE: api/Mastri/5
        public void Delete(int id)
        {
            try
            {
                // Deletes only an existing row: Search loads it first and gives 404 for an unknown
                // id, then the loaded record is passed to SqlWrite with DB_DELETE. Nothing is
                // returned on success.
                MastriDb c = new MastriDb();

                OdbcCommand dbCmd = null;
                if (!MastriDb.Search(ref dbCmd, id, ref c))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                object extra = null;
                DbUtils.SqlWrite(MastriDb.Write, DbMessage.DB_DELETE, ref c, ref extra);
            }
            catch (RsaException ex)
            {
                RsaResponse resp;
                // An RsaException carrying CancelErr is answered with 403 Forbidden instead of
                // 500, which gives clients a status distinct from other failures; RsaExceptions
                // with any other code still give 500.
                if (ex.ErrorCode == RsaException.CancelErr)
                {
                    resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), $"{ex.Message}", ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, resp);
                }
                resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), $"{ex.Message}", ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int errore = 0;
                if (ex.Errors.Count > 0)
                {
                    errore = ex.Errors[0].NativeError;
                }
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message }\n{ ex.StackTrace}\n\n" );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, $"{ex.Message}", ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }
    }
}
