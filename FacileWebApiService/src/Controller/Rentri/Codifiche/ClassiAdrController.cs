/*
 * Serves REST endpoints for the ADR classes table admin.classi_adr through ODBC, covering an empty
 * template, a filtered and paged list, a lookup by id, sync export and import, insert, full and
 * partial update, and delete. Each action builds its own connection from
 * DbUtils.GetConnectionString(0); nothing is shared between requests. Rows are read into
 * ClassiAdrDb through DbUtils.SqlRead and written through DbUtils.SqlWrite with ClassiAdrDb.Write
 * and a DbMessage mode (insert, bulk insert, update, delete). Requests and replies use the
 * FacileJson envelope, where Data holds the rows and RecordsTotal must match their count. Failures
 * become RsaResponse bodies sent with an HTTP status.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri.Codifiche;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller.Rentri.Codifiche
{
    /// <summary>
    /// Controller codifiche ADR (tab_classi_adr)
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class ClassiAdrController : RsaApiController
    {
        /// <summary>
        /// Blank
        /// </summary>
        /// <returns>Risposta JSON con richiesto</returns>
        [HttpGet]
        [Route("api/codifiche/classi-adr/blank")]
        public FacileJson<ClassiAdrDb> Blank()
        {
            try
            {
                FacileJson<ClassiAdrDb> response = new FacileJson<ClassiAdrDb>();
                ClassiAdrDb blank = new ClassiAdrDb();
                // Data is created only if the new envelope left it null. Every action that fills a
                // response repeats this check before its first Add.
                if (response.Data == null)
                    response.Data = new List<ClassiAdrDb>();
                response.Data.Add(blank);
                // RecordsTotal counts the rows added here, so it stays equal to Data.Count. The
                // POST and PUT actions require the same match on input.
                response.RecordsTotal++;
                return response;

            }
            catch (RsaException ex)
            {
                // RsaException carries its own error code and stack trace through GetError and
                // GetStackTrace, and both are passed on in the 500 body.
                RsaResponse e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException ex)
            {
                // Only the first ODBC error's native code is reported. If the exception lists no
                // errors, the code stays 0.
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                    nativeError = ex.Errors[0].NativeError;
                RsaResponse e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException ex)
            {
                // This clause must stay before the catch of Exception, because C# uses the first
                // clause that matches. A response exception raised inside the try, for example a
                // 400 or 404 built with its own status, is logged and rethrown unchanged rather
                // than being wrapped into a 500.
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a 500 with type GENERIC_EXCEPTION and error code 0.
                RsaResponse e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Ritorna tutti i tems (filtrati se values viene passato)
        /// </summary>
        /// <returns>Risposta JSON con richiesto</returns>
        [Route("api/codifiche/classi-adr/get")]
        public FacileJson<ClassiAdrDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                // The filter is checked before any connection is opened. If SqlDangerCheck returns
                // true, the RsaException thrown here is caught below and returned as a 500 with
                // the reserved-words error.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                // The using block disposes the connection even when an exception leaves early and
                // skips the explicit Close calls further down.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    FacileJson<ClassiAdrDb> response = new FacileJson<ClassiAdrDb>();
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };

                    // The search text is upper-cased here and compared against UPPER(adr_name) and
                    // UPPER(adr_code), so matching ignores case. A blank or whitespace search
                    // leaves patternLike empty, and no LIKE clause is added.
                    string patternLike = (string.IsNullOrWhiteSpace(search)) ? "" : search.ToUpper().SqlQuote(true, true, true);
                    long recordsTotal = 0;
                    string query;
                    // With inlinecount the same WHERE conditions are counted in a separate query.
                    // This total later replaces the per-page count, so a page of 50 rows taken
                    // from 250 matches reports RecordsTotal 250.
                    if (inlinecount)
                    {
                        // The count query and the row query below build their WHERE clauses the
                        // same way. A change to one must be made to the other, or the total will
                        // disagree with the rows.
                        query = $"SELECT COUNT(*) FROM admin.classi_adr";
                        if (string.IsNullOrWhiteSpace(filter))
                            query += $" WHERE adr_id <> 0";
                        else
                            query += $" WHERE adr_id <> 0 AND ({filter})";

                        // LIKE is added with AND after the id and filter conditions, so search
                        // narrows the filtered set and does not widen it.
                        if (!string.IsNullOrWhiteSpace(patternLike))
                            query += $" AND (UPPER(adr_name) LIKE {patternLike} OR UPPER(adr_code) LIKE {patternLike})";

                        cmd.CommandText = DbUtils.QueryAdapt(query); // in questo caso non tronco dimensioni
                        recordsTotal = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    // Like the count, this query excludes the row with adr_id 0. GetForSync does
                    // not exclude it.
                    query = $"SELECT * FROM admin.classi_adr";
                    if (string.IsNullOrWhiteSpace(filter))
                        query += $" WHERE adr_id <> 0";
                    else
                        query += $" WHERE adr_id <> 0 AND ({filter})";

                    if (!string.IsNullOrWhiteSpace(patternLike))
                        query += $" AND (UPPER(adr_name) LIKE {patternLike} OR UPPER(adr_code) LIKE {patternLike})";

                    // With no orderby given, rows come back sorted by adr_id, which gives paging a
                    // fixed order.
                    if (string.IsNullOrWhiteSpace(orderby))
                        query += $" ORDER BY adr_id";
                    else
                    {
                        // A caller-supplied orderby is used only if IsOrderByList accepts it.
                        // Otherwise a 400 is raised, which passes through the
                        // HttpResponseException handler with its status kept.
                        if (!orderby.IsOrderByList())
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Parametro orderby non valido");
                        query += $" ORDER BY {orderby}";
                    }
                    // Unlike the count query, this one receives top and skip, so any paging is
                    // applied to the rows only. With the default values of 0, both are passed on
                    // unchanged.
                    cmd.CommandText = DbUtils.QueryAdapt(query, top, skip);

                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        ClassiAdrDb r = new ClassiAdrDb();
                        // SqlRead fills the new record from the reader's current row. Both are
                        // passed by reference, and a fresh record is created for each row so that
                        // the list entries are distinct objects.
                        DbUtils.SqlRead(ref reader, ref r);
                        if (response.Data == null)
                            response.Data = new List<ClassiAdrDb>();
                        response.Data.Add(r);
                        response.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();

                    // Without inlinecount, RecordsTotal is just the number of rows returned on
                    // this page.
                    if (inlinecount)
                        response.RecordsTotal = recordsTotal;
                    return response;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                    nativeError = ex.Errors[0].NativeError;
                RsaResponse e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Ritorna l'item corrente
        /// </summary>
        /// <param name="codice">ID dell'adr</param>
        /// <returns>Risposta JSON</returns>
        [HttpGet]
        [Route("api/codifiche/classi-adr/get/{codice}")]
        public FacileJson<ClassiAdrDb> Get(int codice)
        {
            try
            {
                // No connection is opened in this action. The lookup is left entirely to
                // ClassiAdrDb.Search, given a null command by reference.
                FacileJson<ClassiAdrDb> response = new FacileJson<ClassiAdrDb>();
                ClassiAdrDb r = new ClassiAdrDb();
                OdbcCommand cmd = null;
                // If Search returns false, nothing is added and the response goes back with no
                // rows rather than as a 404. Patch and Delete handle a missing id with a 404
                // instead.
                if (ClassiAdrDb.Search(ref cmd, (int)codice, ref r))
                {
                    if (response.Data == null)
                        response.Data = new List<ClassiAdrDb>();
                    response.Data.Add(r);
                    response.RecordsTotal++;
                }
                // Callers tell found from not found by RecordsTotal or Data. Data may still be
                // null here if the envelope's constructor left it so.
                return response;
            }
            catch (RsaException ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                    nativeError = ex.Errors[0].NativeError;
                RsaResponse e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Ritorna tutti quelli forsyncronizzabili (filtrati per data di ultimo aggiornamento se viene passato)
        /// </summary>
        /// <returns>Risposta JSON con richiesto</returns>
        [HttpGet]
        [Route("api/codifiche/classi-adr/getforsync")]
        [Route("api/codifiche/classi-adr/getforsync/{limit}")]
        [Route("api/codifiche/classi-adr/getforsync/{limit}/{offset}")]
        [Route("api/codifiche/classi-adr/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<ClassiAdrDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    FacileJson<ClassiAdrDb> response = new FacileJson<ClassiAdrDb>();
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    // With a date, only rows updated at or after it are sent, in order of
                    // adr_last_update. Without one, every row is sent by adr_id, including adr_id
                    // 0. The date route segment can only be reached with limit and offset also
                    // present in the path.
                    if (data != null)
                    {
                        // limit and offset go to QueryAdapt in the same way top and skip do in
                        // GetList.
                        cmd.CommandText = DbUtils.QueryAdapt($"SELECT * FROM admin.classi_adr WHERE adr_last_update >= ? ORDER BY adr_last_update", limit, offset);
                        cmd.Parameters.Clear();
                        // The date is bound to the ODBC positional placeholder ? rather than
                        // pasted into the SQL. Clearing first leaves this as the only parameter on
                        // the command.
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        // The parameter collection is cleared here too, so this query runs with no
                        // bound values.
                        cmd.CommandText = DbUtils.QueryAdapt($"SELECT * FROM admin.classi_adr ORDER BY adr_id", limit, offset);
                        cmd.Parameters.Clear();
                    }
                    // Each row is mapped with SqlRead exactly as in GetList, and RecordsTotal ends
                    // equal to the number of rows read.
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        ClassiAdrDb r = new ClassiAdrDb();
                        DbUtils.SqlRead(ref reader, ref r);
                        if (response.Data == null)
                            response.Data = new List<ClassiAdrDb>();
                        response.Data.Add(r);
                        response.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                    return response;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                    nativeError = ex.Errors[0].NativeError;
                RsaResponse e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Chiamata di sincronizzazione
        /// </summary>
        /// <param name="value">bufferone dei dati da sincronizzare</param>
        /// <returns>Risposta JSON con esito</returns>
        [HttpPost]
        [Route("api/codifiche/classi-adr/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<ClassiAdrDb> value)
        {
            // These envelope checks run before the try, so their 400 responses skip the logging
            // done by the HttpResponseException handler.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // The declared RecordsTotal must equal the number of rows actually sent. For example,
            // a body with 3 rows and RecordsTotal 2 is refused before anything is written.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };

                    FacileJson<TableSync> response = new FacileJson<TableSync>();
                    // Unlike Post, items are neither trimmed nor checked for an empty code or name
                    // before being written.
                    foreach (ClassiAdrDb item in value.Data)
                    {
                        ClassiAdrDb r = item;
                        // Every input row gets a TableSync keyed by its adr_id, so the caller can
                        // match each outcome to the row it sent.
                        TableSync tableSync = new TableSync()
                        {
                            codice = r.adr_id
                        };
                        // Errors are caught for each item, so a failed row does not stop the
                        // batch. The failure is recorded in tableSync.ex and the loop goes on with
                        // the next item.
                        try
                        {
                            object key = null;
                            // The bulk-insert mode is used for each row, and all rows share the
                            // single command and connection opened above.
                            DbUtils.SqlWrite<ClassiAdrDb, object>(ref cmd, ClassiAdrDb.Write, DbMessage.DB_BULK_INS, ref r, ref key);
                        }
                        catch (RsaException ex)
                        {
                            tableSync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                        }
                        catch (OdbcException ex)
                        {
                            int nativeError = 0;
                            if (ex.Errors.Count > 0)
                                nativeError = ex.Errors[0].NativeError;
                            tableSync.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            tableSync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // Because this runs in finally, a TableSync is added whether the write
                            // succeeded or failed. With 3 input rows where the second fails with
                            // an ODBC error, the response holds 3 entries in input order, and only
                            // the middle one has ex set.
                            if (response.Data == null)
                                response.Data = new List<TableSync>();
                            response.Data.Add(tableSync);
                            response.RecordsTotal++;
                        }
                    }
                    // Only failures outside the per-item handling, such as opening the connection,
                    // reach the outer catches and turn the whole call into an error.
                    conn.Close();
                    return response;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                    nativeError = ex.Errors[0].NativeError;
                RsaResponse e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Inserimento nuovo item
        /// </summary>
        /// <param name="value">Richiesta</param>
        /// <returns>Risposta JSON con esito</returns>
        [HttpPost]
        [Route("api/codifiche/classi-adr/post")]
        public FacileJson<ClassiAdrDb> Post([FromBody] FacileJson<ClassiAdrDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };

                    FacileJson<ClassiAdrDb> response = new FacileJson<ClassiAdrDb>();
                    // All items are inserted one by one on one connection. An exception on any
                    // item leaves the loop, and the caller gets an error response instead of the
                    // rows written so far.
                    foreach (ClassiAdrDb item in value.Data)
                    {
                        object key = null;
                        ClassiAdrDb r = item;
                        // Null code and name become empty strings before trimming. A value of only
                        // spaces therefore counts as empty in the checks below.
                        r.adr_code = (r.adr_code ?? string.Empty).Trim();
                        r.adr_name = (r.adr_name ?? string.Empty).Trim();
                        // The code is checked before the name, so a row where both are blank
                        // reports "Codice vuoto".
                        if (string.IsNullOrWhiteSpace(r.adr_code))
                        {
                            // A single-item request with a blank field fails with a 400. In a
                            // batch the blank row is skipped without error and left out of the
                            // response. For example, 3 rows with one blank name give 2 inserts and
                            // RecordsTotal 2.
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                        }
                        else if (string.IsNullOrWhiteSpace(r.adr_name))
                        {
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                        }
                        else
                        {
                            // The record is passed by reference, so the response below returns it
                            // as SqlWrite leaves it after the insert.
                            DbUtils.SqlWrite<ClassiAdrDb, object>(ref cmd, ClassiAdrDb.Write, DbMessage.DB_INSERT, ref r, ref key);

                            if (response.Data == null)
                                response.Data = new List<ClassiAdrDb>();
                            response.Data.Add(r);
                            response.RecordsTotal++;
                        }
                    }
                    conn.Close();
                    return response;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                    nativeError = ex.Errors[0].NativeError;
                RsaResponse e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Modifica item esistente
        /// </summary>
        /// <param name="id">ID del ClassiAdr da modificare</param>
        /// <param name="value">Richiesta</param>
        /// <returns>Ritorna lo stesso item</returns>
        [HttpPut]
        [Route("api/codifiche/classi-adr/put/{id}")]
        public FacileJson<ClassiAdrDb> Put(int id, [FromBody] FacileJson<ClassiAdrDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // A full update handles exactly one record, so an empty list or more than one row is
            // refused.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                FacileJson<ClassiAdrDb> response = new FacileJson<ClassiAdrDb>();
                ClassiAdrDb r = value.Data[0];
                // The route id and the adr_id in the body must agree. This 400 is raised inside
                // the try and reaches the caller through the HttpResponseException handler.
                if (r.adr_id != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                // The trimming and blank-field rules are the same as in Post, but here a blank
                // field always fails, since only one row is allowed.
                r.adr_code = (r.adr_code ?? string.Empty).Trim();
                r.adr_name = (r.adr_name ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(r.adr_code))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                else if (string.IsNullOrWhiteSpace(r.adr_name))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                object key = null;
                // This overload of SqlWrite is given no command, and no connection is opened in
                // this action.
                DbUtils.SqlWrite<ClassiAdrDb, object>(ClassiAdrDb.Write, DbMessage.DB_UPDATE, ref r, ref key);

                if (response.Data == null)
                    response.Data = new List<ClassiAdrDb>();
                response.Data.Add(r);
                response.RecordsTotal++;
                return response;
            }
            catch (RsaException ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                    nativeError = ex.Errors[0].NativeError;
                RsaResponse e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Modifica parziale di un item esistente
        /// </summary>
        /// <param name="id">ID del ClassiAdr da modificare</param>
        /// <param name="value">Richiesta</param>
        /// <returns>Ritorna lo stesso item</returns>
        [HttpPatch]
        [Route("api/codifiche/classi-adr/patch/{id}")]
        public FacileJson<ClassiAdrDb> Patch(int id, [FromBody] GenericJson value)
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
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };

                    FacileJson<ClassiAdrDb> response = new FacileJson<ClassiAdrDb>();
                    ClassiAdrDb r = new ClassiAdrDb();
                    // Patch starts from the stored row, so a missing id gives a 404 before the
                    // body is looked at.
                    if (!ClassiAdrDb.Search(ref cmd, (int)id, ref r))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    // MapField applies the generic body's fields to the loaded record. The id
                    // check comes after it so that it tests the merged result, and a body that
                    // carries a different adr_id is refused.
                    DbUtils.MapField(ref r, value.Data[0]);
                    if (r.adr_id != id)
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                    // Validation runs on the merged record, so a patch that leaves code or name
                    // untouched still passes if the stored values are non-blank.
                    r.adr_code = (r.adr_code ?? string.Empty).Trim();
                    r.adr_name = (r.adr_name ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(r.adr_code))
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                    else if (string.IsNullOrWhiteSpace(r.adr_name))
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                    object key = null;
                    // The update reuses the command that loaded the row. The response returns the
                    // whole merged record, not only the fields that were sent.
                    DbUtils.SqlWrite<ClassiAdrDb, object>(ref cmd, ClassiAdrDb.Write, DbMessage.DB_UPDATE, ref r, ref key);

                    if (response.Data == null)
                        response.Data = new List<ClassiAdrDb>();
                    response.Data.Add(r);
                    response.RecordsTotal++;
                    conn.Close();
                    return response;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                    nativeError = ex.Errors[0].NativeError;
                RsaResponse e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }

        /// <summary>
        /// Eliminazione item attualmente non utilizzato
        /// </summary>
        /// <param name="id">ID del ClassiAdr da eliminare</param>
        [HttpDelete]
        [Route("api/codifiche/classi-adr/delete/{id}")]
        public void Delete(int id)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };

                    ClassiAdrDb r = new ClassiAdrDb();
                    // The row is loaded first so that a missing id gives a 404 and the delete runs
                    // on the stored record.
                    if (!ClassiAdrDb.Search(ref cmd, (int)id, ref r))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    object key = null;
                    // The action returns no body. Success is shown only by the absence of an error
                    // response.
                    DbUtils.SqlWrite<ClassiAdrDb, object>(ref cmd, ClassiAdrDb.Write, DbMessage.DB_DELETE, ref r, ref key);
                }
            }
            catch (RsaException ex)
            {
                RsaResponse e;
                // An RsaException with CancelErr is answered with 403 Forbidden instead of 500.
                // Every other RsaException still gives a 500 with the same body layout.
                if (ex.ErrorCode == RsaException.CancelErr)
                {
                    e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, e);
                }
                e = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                    nativeError = ex.Errors[0].NativeError;
                RsaResponse e = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException ex)
            {
                // As in the other actions, the 404 raised when the row is missing is logged here
                // and returned with its status kept.
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse e = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
        }
    }
}
