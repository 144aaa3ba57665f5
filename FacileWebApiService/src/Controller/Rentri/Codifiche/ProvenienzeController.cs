/*
 * Serves HTTP endpoints over the admin.provenienze table. They cover a blank template, a filtered
 * and paged list, a lookup by key, an incremental export and a bulk import for synchronisation,
 * insert, full and partial update, and delete. Reads open an ODBC connection, pass the SQL text
 * through QueryAdapt and copy each row into a ProvenienzeDb with SqlRead; writes go through
 * SqlWrite with ProvenienzeDb.Write and a DbMessage operation code. Returned records travel in a
 * FacileJson envelope whose Data list is created on first use and whose RecordsTotal is raised as
 * items are added. Every action ends in the same catch ladder, which turns RSA, ODBC and
 * unexpected exceptions into 500 responses carrying an RsaResponse, with Delete adding a 403 case.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;
using Serilog;
using System.Data.Odbc;

using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;

using static FacileWebApiService.Helpers.DbUtils;

namespace FacileWebApiService.Controller.Rentri.Codifiche
{
    /// <summary>
    /// Cross-origin calls are allowed from any origin, with any header and any method, on every
    /// route of this controller.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class ProvenienzeController : RsaApiController
    {
        /// <summary>
        ///  Restituisce un record vuoto
        /// </summary>
        [HttpGet]
        [Route("api/rentri/provenienze/blank")]
        public FacileJson<ProvenienzeDb> Blank()
        {
            // Nothing is read from the database: the answer is a one-element envelope holding a
            // default-constructed ProvenienzeDb, which shows a client the record shape.
            try
            {
                var answer = new FacileJson<ProvenienzeDb>();
                var item = new ProvenienzeDb();
                // Data is created lazily here and wherever an envelope is filled in this
                // controller, so an envelope with no items keeps Data null.
                if (answer.Data == null) answer.Data = new List<ProvenienzeDb>();
                answer.Data.Add(item);
                // RecordsTotal is raised by one for the single template record, keeping it in step
                // with the item just added.
                answer.RecordsTotal++;
                return answer;
            }
            catch (RsaException rsaEx)
            {
                // RSA errors keep the code from GetError and the exception's own stack trace text,
                // and are reported as 500.
                var responseEx = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                    rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
            catch (OdbcException myEx)
            {
                // The native code of the first ODBC error is forwarded to the client; when the
                // Errors collection is empty the code stays 0.
                var code = 0;
                if (myEx.Errors.Count > 0)
                {
                    code = myEx.Errors[0].NativeError;
                }
                var sqlResponseEx = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code,
                    myEx.Message, myEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, sqlResponseEx);
            }
            catch (HttpResponseException throwEx)
            {
                // This branch must stay ahead of the generic Exception branch. Otherwise a
                // deliberate 400 or 404 thrown inside the try would be rewrapped as 500. Here it
                // is only logged and rethrown with a bare throw, so the original status and stack
                // trace are kept.
                Log.Error("Generata HttpResponseException non gestita : " +
                    $"{throwEx.GetType().FullName}: {throwEx.Message}\n" +
                    $"{throwEx.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception becomes GENERIC_EXCEPTION with code 0 and a 500 status.
                var responseEx = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
        }

        /// <summary>
        ///  Restituisce il registro delle provenienze
        /// </summary>
        [Route("api/rentri/provenienze/get")]
        public FacileJson<ProvenienzeDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "",
            string filter = "", bool inlinecount = false)
        {
            // The list is built from two independent inputs. top and skip are handed to QueryAdapt
            // for paging. When inlinecount is set, a separate COUNT query makes RecordsTotal
            // report every matching row instead of the size of the returned page.
            try
            {
                // filter is a raw SQL condition that is later pasted into the WHERE clause, so it
                // is screened with SqlDangerCheck first. A hit throws RsaException, which the
                // first catch below turns into a 500, not a 400.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (var conn = new OdbcConnection(GetConnectionString()))
                {
                    var answer = new FacileJson<ProvenienzeDb>();

                    /// query builder
                    conn.Open();
                    var cmd = new OdbcCommand { Connection = conn };
                    // The search term is upper-cased and passed through SqlQuote before it is
                    // placed after LIKE, which matches the UPPER() applied to prv_name and
                    // prv_code below. An empty or whitespace search adds no condition at all.
                    var querySearch = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);

                    var query = "";
                    var numRecords = 0L;
                    if (inlinecount)
                    {
                        // The count query must repeat exactly the WHERE conditions of the data
                        // query below. If the two drifted apart, the reported total would not
                        // match the rows a client can page through.
                        query = $"SELECT COUNT(*) FROM admin.provenienze";
                        if (string.IsNullOrWhiteSpace(filter))
                        {
                            // The row with prv_id 0 is excluded from the list whether or not a
                            // filter is given.
                            query += $" WHERE prv_id <> 0";
                        }
                        else
                        {
                            // The filter is wrapped in parentheses so that an OR inside it cannot
                            // escape the prv_id <> 0 condition.
                            query += $" WHERE prv_id <> 0 AND ({filter})";
                        }
                        if (!string.IsNullOrWhiteSpace(querySearch))
                        {
                            query += $" AND (UPPER(prv_name) LIKE {querySearch} OR UPPER(prv_code) LIKE {querySearch})";
                        }
                        // The count is adapted with top and skip both 0, the same values a caller
                        // gets by leaving paging out, because the total must cover all matching
                        // rows.
                        cmd.CommandText = QueryAdapt(query, 0, 0);
                        // Convert.ToInt64 accepts whatever numeric type the driver returns for
                        // COUNT(*).
                        numRecords = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    query = $"SELECT * FROM admin.provenienze";
                    if (string.IsNullOrWhiteSpace(filter))
                    {
                        query += $" WHERE prv_id <> 0";
                    }
                    else
                    {
                        query += $" WHERE prv_id <> 0 AND ({filter})";
                    }
                    if (!string.IsNullOrWhiteSpace(querySearch))
                    {
                        query += $" AND (UPPER(prv_name) LIKE {querySearch} OR UPPER(prv_code) LIKE {querySearch})";
                    }

                    // Without orderby, rows come back by prv_id, so consecutive pages follow a
                    // fixed order.
                    if (string.IsNullOrWhiteSpace(orderby))
                    {
                        query += $" ORDER BY prv_id";
                    }
                    else
                    {
                        // orderby is pasted into the SQL text, so it must pass IsOrderByList. A
                        // rejected value throws a 400, which the HttpResponseException branch logs
                        // and rethrows unchanged.
                        if (!orderby.IsOrderByList())
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                        query += $" ORDER BY {orderby}";
                    }
                    // Paging is applied only here, to the data query, with the caller's top and
                    // skip.
                    cmd.CommandText = QueryAdapt(query, top, skip);
                    var sqlReader = cmd.ExecuteReader();
                    // Each row is copied into a fresh ProvenienzeDb by SqlRead and counted. When
                    // no row matches, Data stays null.
                    while (sqlReader.Read())
                    {
                        var row = new ProvenienzeDb();
                        SqlRead(ref sqlReader, ref row);
                        if (answer.Data == null) answer.Data = new List<ProvenienzeDb>();
                        answer.Data.Add(row);
                        answer.RecordsTotal++;
                    }
                    // Reader and connection are closed explicitly before the envelope is finished.
                    // The using block still disposes the connection if an exception skips these
                    // lines.
                    sqlReader.Close();
                    conn.Close();

                    // Example: with inlinecount=true, 57 matching rows and a page of 10,
                    // RecordsTotal is raised by 10 while reading and then replaced by 57. With
                    // inlinecount=false it keeps the count of rows read for the page.
                    if (inlinecount)
                    {
                        answer.RecordsTotal = numRecords;
                    }

                    return answer;
                }
            }
            catch (RsaException rsaEx)
            {
                var responseEx = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                    rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
            catch (OdbcException myEx)
            {
                var code = 0;
                if (myEx.Errors.Count > 0)
                {
                    code = myEx.Errors[0].NativeError;
                }
                var sqlResponseEx = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code,
                    myEx.Message, myEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, sqlResponseEx);
            }
            catch (HttpResponseException throwEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " +
                    $"{throwEx.GetType().FullName}: {throwEx.Message}\n" +
                    $"{throwEx.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var responseEx = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
        }

        /// <summary>
        ///  Restituisce la provenienza
        /// </summary>
        [HttpGet]
        [Route("api/rentri/provenienze/get/{codice}")]
        public FacileJson<ProvenienzeDb> Get(int codice)
        {
            // The record is looked up by its numeric key through ProvenienzeDb.Search, which
            // receives a null command rather than one bound to a connection opened in this method.
            try
            {
                var answer = new FacileJson<ProvenienzeDb>();
                var item = new ProvenienzeDb();
                OdbcCommand cmd = null;
                var result = ProvenienzeDb.Search(ref cmd, codice, ref item);
                // A missing record is not an error here: the envelope comes back with Data unset.
                // Patch and Delete answer 404 for the same case.
                if (result == true)
                {
                    if (answer.Data == null) answer.Data = new List<ProvenienzeDb>();
                    answer.Data.Add(item);
                    answer.RecordsTotal++;
                }
                return answer;
            }
            catch (RsaException rsaEx)
            {
                var responseEx = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                    rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
            catch (OdbcException myEx)
            {
                var code = 0;
                if (myEx.Errors.Count > 0)
                {
                    code = myEx.Errors[0].NativeError;
                }
                var sqlResponseEx = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code,
                    myEx.Message, myEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, sqlResponseEx);
            }
            catch (HttpResponseException throwEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " +
                    $"{throwEx.GetType().FullName}: {throwEx.Message}\n" +
                    $"{throwEx.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var responseEx = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
        }

        /// <summary>
        ///  Restituisce un elenco di righe per sincronizzazione
        /// </summary>
        [HttpGet]
        [Route("api/rentri/provenienze/getforsync")]
        [Route("api/rentri/provenienze/getforsync/{limit}")]
        [Route("api/rentri/provenienze/getforsync/{limit}/{offset}")]
        [Route("api/rentri/provenienze/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<ProvenienzeDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            // Rows are exported for synchronisation and paged by limit and offset through
            // QueryAdapt. With a data timestamp, only rows whose prv_last_update is at or after it
            // are returned, oldest change first. Without one, every row is returned by prv_id,
            // with no prv_id <> 0 condition like the one GetList applies.
            try
            {
                using (var conn = new OdbcConnection(GetConnectionString()))
                {
                    var answer = new FacileJson<ProvenienzeDb>();
                    /// query builder
                    conn.Open();
                    var cmd = new OdbcCommand { Connection = conn };
                    if (data != null)
                    {
                        // The timestamp is bound to the ? placeholder as a parameter, not pasted
                        // into the text. Because of >=, a row updated exactly at the given instant
                        // is returned again.
                        cmd.CommandText = QueryAdapt("SELECT * FROM admin.provenienze " +
                            "WHERE prv_last_update >= ? ORDER BY prv_last_update", limit, offset);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        // The query text here has no placeholder, so the parameter collection is
                        // left empty.
                        cmd.CommandText = QueryAdapt("SELECT * FROM admin.provenienze ORDER BY prv_id", limit, offset);
                        cmd.Parameters.Clear();
                    }
                    // Rows are read and counted the same way as in GetList, but RecordsTotal is
                    // never replaced by a separate total.
                    var sqlReader = cmd.ExecuteReader();
                    while (sqlReader.Read())
                    {
                        var row = new ProvenienzeDb();
                        SqlRead(ref sqlReader, ref row);
                        if (answer.Data == null) answer.Data = new List<ProvenienzeDb>();
                        answer.Data.Add(row);
                        answer.RecordsTotal++;
                    }
                    sqlReader.Close();
                    conn.Close();
                    return answer;
                }
            }
            catch (RsaException rsaEx)
            {
                var responseEx = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                    rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
            catch (OdbcException myEx)
            {
                var code = 0;
                if (myEx.Errors.Count > 0)
                {
                    code = myEx.Errors[0].NativeError;
                }
                var sqlResponseEx = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code,
                    myEx.Message, myEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, sqlResponseEx);
            }
            catch (HttpResponseException throwEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " +
                    $"{throwEx.GetType().FullName}: {throwEx.Message}\n" +
                    $"{throwEx.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var responseEx = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
        }

        /// <summary>
        ///  Accetta un array di provenienze per la sincronizzazione
        /// </summary>
        [HttpPost]
        [Route("api/rentri/provenienze/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<ProvenienzeDb> value)
        {
            // These input checks run before the try, so their 400 responses leave without passing
            // through the logging branch below. RecordsTotal must equal the number of items sent;
            // for example, three items with RecordsTotal 2 are rejected.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                    "Il numero di record non corrispondente");
            try
            {
                // All incoming rows are written with DB_BULK_INS through one connection and one
                // command, reused for every row.
                using (var conn = new OdbcConnection(GetConnectionString()))
                {
                    conn.Open();
                    var cmd = new OdbcCommand { Connection = conn };
                    var answer = new FacileJson<TableSync>();
                    foreach (var riga in value.Data)
                    {
                        object oo = null;
                        var item = riga;
                        // Each outcome is keyed by the prv_id the row arrived with, so results can
                        // be matched to the rows sent.
                        var retVal = new TableSync
                        {
                            codice = item.prv_id
                        };
                        try
                        {
                            // A failure on one row is stored on its TableSync entry and does not
                            // stop the loop, so later rows are still attempted.
                            SqlWrite(ref cmd, ProvenienzeDb.Write, DbMessage.DB_BULK_INS, ref item, ref oo);
                        }
                        catch (RsaException rsaEx)
                        {
                            retVal.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
                        }
                        catch (OdbcException myEx)
                        {
                            var code = 0;
                            if (myEx.Errors.Count > 0)
                            {
                                code = myEx.Errors[0].NativeError;
                            }
                            retVal.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, myEx.Message, myEx.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            // There is no HttpResponseException branch at this level, so such an
                            // exception from a row lands here and is recorded as
                            // GENERIC_EXCEPTION.
                            retVal.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // The finally block adds the entry whether the write succeeded or not.
                            // The answer therefore has one TableSync per input row, in input
                            // order, and ex is not assigned for rows that were written.
                            if (answer.Data == null) answer.Data = new List<TableSync>();
                            answer.Data.Add(retVal);
                            answer.RecordsTotal++;
                        }
                    }
                    conn.Close();
                    return answer;
                }
            }
            catch (RsaException rsaEx)
            {
                // The outer catches only see failures outside the per-row try, such as opening the
                // connection.
                var responseEx = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
            catch (OdbcException myEx)
            {
                var code = 0;
                if (myEx.Errors.Count > 0)
                {
                    code = myEx.Errors[0].NativeError;
                }
                var sqlResponseEx = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, myEx.Message, myEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, sqlResponseEx);
            }
            catch (HttpResponseException throwEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " +
                    $"{throwEx.GetType().FullName}: {throwEx.Message}\n" +
                    $"{throwEx.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var responseEx = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
        }

        /// <summary>
        ///  Accetta un array di provenienze
        /// </summary>
        [HttpPost]
        [Route("api/rentri/provenienze/post")]
        public FacileJson<ProvenienzeDb> Post([FromBody] FacileJson<ProvenienzeDb> value)
        {
            // Envelope checks run before the try, with the same rules and effects as in
            // PostFromSync.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                    "Il numero di record non corrispondente");
            try
            {
                // Rows are inserted one by one with DB_INSERT on a shared connection, and only the
                // rows actually written are returned.
                using (var conn = new OdbcConnection(GetConnectionString()))
                {
                    conn.Open();
                    var cmd = new OdbcCommand { Connection = conn };
                    var answer = new FacileJson<ProvenienzeDb>();
                    foreach (var riga in value.Data)
                    {
                        object oo = null;
                        var item = riga;

                        // Code and name are trimmed before validation and before the write. A
                        // value made only of spaces therefore counts as empty, and stored values
                        // carry no surrounding blanks; a null stays null.
                        item.prv_code = item.prv_code?.Trim();
                        item.prv_name = item.prv_name?.Trim();
                        // A row with an empty code or name is skipped silently in a batch but
                        // fails the whole request with 400 when it is the only row. Example: three
                        // rows where the second has a blank name yield an answer with two rows and
                        // RecordsTotal 2.
                        if (string.IsNullOrWhiteSpace(item.prv_code))
                        {
                            // salta se il codice è vuoto
                            if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                            continue;
                        }
                        if (string.IsNullOrWhiteSpace(item.prv_name))
                        {
                            // salta se la descrizione è vuota
                            if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            continue;
                        }
                        // item is passed by ref, so whatever SqlWrite leaves in it is what goes
                        // back to the client. Unlike PostFromSync, an error here aborts the
                        // remaining rows and surfaces through the catches below.
                        SqlWrite(ref cmd, ProvenienzeDb.Write, DbMessage.DB_INSERT, ref item, ref oo);
                        if (answer.Data == null) answer.Data = new List<ProvenienzeDb>();
                        answer.Data.Add(item);
                        answer.RecordsTotal++;
                    }
                    conn.Close();
                    return answer;
                }
            }
            catch (RsaException rsaEx)
            {
                var responseEx = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
            catch (OdbcException myEx)
            {
                var code = 0;
                if (myEx.Errors.Count > 0)
                {
                    code = myEx.Errors[0].NativeError;
                }
                var sqlResponseEx = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, myEx.Message, myEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, sqlResponseEx);
            }
            catch (HttpResponseException throwEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " +
                    $"{throwEx.GetType().FullName}: {throwEx.Message}\n" +
                    $"{throwEx.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var responseEx = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
        }

        /// <summary>
        ///  Modifica una provenienza (senza confronto versione)
        /// </summary>
        [HttpPut]
        [Route("api/rentri/provenienze/put/{id}")]
        public FacileJson<ProvenienzeDb> Put(int id, [FromBody] FacileJson<ProvenienzeDb> value)
        {
            // The whole record is replaced. The envelope checks run before the try, and the body
            // must hold exactly one record.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                    "Il numero di record non corrispondente");
            // Only one record per request is accepted here, so the 400 for empty fields below
            // applies without the batch skipping used by Post.
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                "Il numero di record non valido");
            try
            {
                var answer = new FacileJson<ProvenienzeDb>();

                var item = value.Data[0];
                // The body must describe the resource in the route; for example, a PUT to put/7
                // carrying prv_id 8 is rejected with 400.
                if (item.prv_id != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                    "Id risorsa non corrisponde all'id dei dati");

                // Trimming and the empty-field rules are the same as in Post, but a violation
                // always fails the request.
                item.prv_code = item.prv_code?.Trim();
                item.prv_name = item.prv_name?.Trim();
                if (string.IsNullOrWhiteSpace(item.prv_code))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                if (string.IsNullOrWhiteSpace(item.prv_name))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                object oo = null;
                // This SqlWrite overload receives no command, and no connection is opened in this
                // method.
                SqlWrite(ProvenienzeDb.Write, DbMessage.DB_UPDATE, ref item, ref oo);

                if (answer.Data == null) answer.Data = new List<ProvenienzeDb>();
                answer.Data.Add(item);
                answer.RecordsTotal++;
                return answer;
            }
            catch (RsaException rsaEx)
            {
                var responseEx = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                    rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
            catch (OdbcException myEx)
            {
                var code = 0;
                if (myEx.Errors.Count > 0)
                {
                    code = myEx.Errors[0].NativeError;
                }
                var sqlResponseEx = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code,
                    myEx.Message, myEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, sqlResponseEx);
            }
            catch (HttpResponseException throwEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " +
                    $"{throwEx.GetType().FullName}: {throwEx.Message}\n" +
                    $"{throwEx.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var responseEx = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
        }

        /// <summary>
        ///  Modifica parzialmente una provenienza (valori parziali con confronto versione nel json o nella query string)
        /// </summary>
        [HttpPatch]
        [Route("api/rentri/provenienze/patch/{id}")]
        public FacileJson<ProvenienzeDb> Patch(int id, [FromBody] GenericJson value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                    "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                "Il numero di record non valido");
            try
            {
                // The stored record is loaded first, then MapField copies values from the loose
                // GenericJson row onto it. The merged record is validated and written with
                // DB_UPDATE on the same connection used for the lookup.
                using (var conn = new OdbcConnection(GetConnectionString()))
                {
                    conn.Open();
                    var cmd = new OdbcCommand { Connection = conn };
                    var answer = new FacileJson<ProvenienzeDb>();
                    var item = new ProvenienzeDb();
                    var result = ProvenienzeDb.Search(ref cmd, id, ref item);
                    // Unlike Get, a missing record is answered with 404 here.
                    if (result == false) throw CreateHttpResponseException(HttpStatusCode.NotFound,
                        "Risorsa non trovata");
                    MapField(ref item, value.Data[0]);
                    // The id check runs after MapField because values copied from the body land in
                    // item. A prv_id that no longer equals the route id is rejected with 400.
                    if (item.prv_id != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest,
                        "Id risorsa non corrisponde all'id dei dati");

                    // Trimming and empty checks apply to the merged record, not just to the fields
                    // present in the body.
                    item.prv_code = item.prv_code?.Trim();
                    item.prv_name = item.prv_name?.Trim();
                    if (string.IsNullOrWhiteSpace(item.prv_code))
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                    if (string.IsNullOrWhiteSpace(item.prv_name))
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                    object oo = null;
                    SqlWrite(ref cmd, ProvenienzeDb.Write, DbMessage.DB_UPDATE, ref item, ref oo);

                    if (answer.Data == null) answer.Data = new List<ProvenienzeDb>();
                    answer.Data.Add(item);
                    answer.RecordsTotal++;
                    conn.Close();
                    return answer;
                }
            }
            catch (RsaException rsaEx)
            {
                var responseEx = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                    rsaEx.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
            catch (OdbcException myEx)
            {
                var code = 0;
                if (myEx.Errors.Count > 0)
                {
                    code = myEx.Errors[0].NativeError;
                }
                var sqlResponseEx = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code,
                    myEx.Message, myEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, sqlResponseEx);
            }
            catch (HttpResponseException throwEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " +
                    $"{throwEx.GetType().FullName}: {throwEx.Message}\n" +
                    $"{throwEx.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var responseEx = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
        }

        /// <summary>
        ///  Cancella una provenienza
        /// </summary>
        [HttpDelete]
        [Route("api/rentri/provenienze/delete/{id}")]
        public void Delete(int id)
        {
            try
            {
                // The record must exist: Search is called first and answers 404 otherwise, then
                // the loaded record is removed with DB_DELETE. A void action gives an empty
                // success response in ASP.NET Web API, 204 No Content.
                using (var conn = new OdbcConnection(GetConnectionString()))
                {
                    conn.Open();
                    var cmd = new OdbcCommand { Connection = conn };
                    var item = new ProvenienzeDb();
                    var result = ProvenienzeDb.Search(ref cmd, id, ref item);
                    if (result == false) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    object oo = null;
                    SqlWrite(ref cmd, ProvenienzeDb.Write, DbMessage.DB_DELETE, ref item, ref oo);
                }
            }
            catch (RsaException rsaEx)
            {
                // An RsaException carrying CancelErr is reported as 403 Forbidden instead of 500,
                // so this case can be told apart from other failures. Every other RSA error still
                // maps to 500.
                if (rsaEx.ErrorCode == RsaException.CancelErr)
                {
                    var forwardEx = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                        rsaEx.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, forwardEx);
                }
                else
                {
                    var responseEx = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message,
                        rsaEx.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
                }
            }
            catch (OdbcException myEx)
            {
                var code = 0;
                if (myEx.Errors.Count > 0)
                {
                    code = myEx.Errors[0].NativeError;
                }
                var sqlResponseEx = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code,
                    myEx.Message, myEx.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, sqlResponseEx);
            }
            catch (HttpResponseException throwEx)
            {
                Log.Error("Generata HttpResponseException non gestita : " +
                    $"{throwEx.GetType().FullName}: {throwEx.Message}\n" +
                    $"{throwEx.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var responseEx = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseEx);
            }
        }
    }
}
