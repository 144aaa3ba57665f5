/*
 * Serves receipts from admin.scontri1, together with their rows from admin.movimen2 (mov_tipo =
 * 1), over HTTP, reaching the database through ODBC with query text passed through
 * DbUtils.QueryAdapt, which receives the limit and offset. The sync methods work as a pair across
 * two servers. Sincronizza reads receipts that are due locally and posts each one to a remote
 * PostFromSync, which bulk-inserts it and answers with a TableSync status. Sincronizza then stamps
 * the receipts that were accepted. GetForSync and UpdateAfterSync serve the same exchange for a
 * peer that pulls receipts and reports back. The remaining methods list, read, insert, update and
 * delete receipts. Every action maps RsaException, OdbcException and other exceptions to
 * RsaResponse bodies with status 500, and logs and rethrows HttpResponseException unchanged;
 * Delete is the one exception, answering 403 for a cancelled delete.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Dynamic;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Cross-origin calls are accepted for every action of this controller from any origin, with
    /// any header and any method.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class ScontriniController : RsaApiController
    {
        #region ------------------------------------ SYNC ------------------------------------

        // GET: api/scontrini/getforsync?limit=n&offset=m&data=aammgg
        [HttpGet]
        [Route("api/scontrini/getforsync")]
        [Route("api/scontrini/getforsync/{limit}")]
        [Route("api/scontrini/getforsync/{limit}/{offset}")]
        [Route("api/scontrini/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<ScontriniDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            // A limit of 0, which is also the value when the caller omits it, means a page of 1000
            // receipts.
            if (limit == 0)
            {
                limit = 1000;
            }

            // Data stays null until the first row is read, so an empty result comes back with Data
            // null and RecordsTotal 0, not an empty list.
            FacileJson<ScontriniDb> conn = new FacileJson<ScontriniDb>();
            try
            {
                // The using declaration disposes the connection when the method exits, including
                // when one of the catch blocks throws; the explicit Close further down is only
                // reached on success.
                using var connection = new OdbcConnection(DbUtils.GetConnectionString());
                connection.Open();
                // One command object serves every query of this method, which is why the parameter
                // collection is cleared before each new CommandText.
                OdbcCommand command = new OdbcCommand() { Connection = connection };

                // With a date, the query returns two kinds of receipts: fully stored receipts
                // (sco_not_full_stored = 0) changed on or after that date, and incomplete receipts
                // whose last update falls between three days and 120 minutes ago. The results are
                // ordered by sco_last_update. Without a date, every fully stored receipt is
                // returned, plus the same window of incomplete ones, ordered by year and number,
                // so limit and offset page through a stable order.
                if (data is not null) {
                    command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.scontri1 WHERE (sco_last_update >= ? AND sco_not_full_stored = 0) OR (sco_last_update >= DATEADD(day, -3, Now()) AND sco_last_update <= DATEADD(minute, -120, Now()) AND sco_not_full_stored <> 0) ORDER BY sco_last_update", limit, offset);
                    command.Parameters.Clear();
                    // ODBC binds the single ? placeholder by position; the name "data" does not
                    // take part in matching.
                    command.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                }
                else {
                    command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.scontri1 WHERE sco_not_full_stored = 0 OR (sco_last_update >= DATEADD(day, -3, Now()) AND sco_last_update <= DATEADD(minute, -120, Now()) AND sco_not_full_stored <> 0) ORDER BY sco_anno, sco_num", limit, offset);
                    command.Parameters.Clear();
                }

                // The headers are all read into memory and the reader is closed before any row
                // query runs, because the row queries reuse this same command and connection.
                OdbcDataReader reader = command.ExecuteReader();
                while (reader.Read()) {
                    ScontriniDb scont = new ScontriniDb();
                    // The ScontriniDb exclude list is passed because this is a plain SELECT * with
                    // no joins, so the columns on that list are not mapped from this reader.
                    DbUtils.SqlRead<ScontriniDb>(ref reader, ref scont, ScontriniDb.GetJoinExcludeFields());
                    if (conn.Data is null)
                        conn.Data = new List<ScontriniDb>();
                    conn.Data.Add(scont);
                    // RecordsTotal counts exactly the receipts in Data, which keeps the Data.Count
                    // == RecordsTotal check that PostFromSync applies to incoming batches
                    // satisfied.
                    conn.RecordsTotal++;
                }
                reader.Close();

                // Rows are loaded with one extra query per receipt, matching mov_anno and
                // mov_num_car to the receipt's year and number. A page of 1000 receipts therefore
                // costs 1001 queries.
                if (conn.Data is not null) {
                    foreach (ScontriniDb scont in conn.Data) {
                        // Zero is passed for limit and offset here, as in every single-receipt
                        // query of this controller, while only the paged list queries pass real
                        // values.
                        command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.movimen2 WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 1 ORDER BY mov_anno, mov_num_car, mov_tipo, mov_row, mov_serial", 0, 0);
                        command.Parameters.Clear();
                        command.Parameters.Add("anno", OdbcType.Int).Value = scont.sco_anno;
                        command.Parameters.Add("numsco", OdbcType.Int).Value = scont.sco_num;

                        // The reader variable is reused, and each row reader is closed before the
                        // next receipt's query runs on the shared command.
                        reader = command.ExecuteReader();
                        while (reader.Read()) {
                            MovimentiDb mov = new MovimentiDb();
                            DbUtils.SqlRead<MovimentiDb>(ref reader, ref mov, MovimentiDb.GetJoinExcludeFields());
                            if (scont.rows is null)
                                scont.rows = new List<MovimentiDb>();
                            scont.rows.Add(mov);
                        }
                        reader.Close();
                    }
                }

                // Close runs only on the success path; the using declaration covers every other
                // exit.
                connection.Close();
            }
            catch (RsaException d) {
                // RsaException becomes a 500 response whose body carries the error code returned
                // by GetError together with the exception's own stack-trace text.
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, d.GetError(), d.Message, d.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException d) {
                // The native error of the first ODBC error record is reported, and 0 when the
                // exception carries no error records.
                int errore = 0;
                if (d.Errors.Count > 0)
                    errore = d.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, d.Message, d.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException e) {
                // This catch sits ahead of the general Exception catch so that an
                // HttpResponseException raised in the try, such as a 400 or 404, is logged and
                // rethrown with its status intact instead of being wrapped as a 500.
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e) {
                // Any other failure becomes a 500 with error code 0 and the exception's message
                // and stack trace.
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            // With no matching receipts this returns an object with Data null and RecordsTotal 0;
            // no 404 is raised.
            return conn;
        }

        // POST: api/scontrini/postfromsync
        [HttpPost]
        [Route("api/scontrini/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<ScontriniDb> value)
        {
            // The three checks all answer 400, and each assumes the previous one passed: the body,
            // then its Data list, then agreement between Data.Count and RecordsTotal.
            if (value is null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value!.Data is null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            // A batch whose declared RecordsTotal differs from the number of receipts actually
            // sent is rejected whole, before any database work starts.
            if (value!.Data.Count != value!.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            // The response holds one TableSync per incoming receipt, in input order, whether that
            // receipt was written, skipped or failed.
            FacileJson<TableSync> conn = new FacileJson<TableSync>();
            try {
                using var connection = new OdbcConnection(DbUtils.GetConnectionString());
                connection.Open();
                OdbcCommand command = new OdbcCommand() { Connection = connection };

                foreach (ScontriniDb rec in value!.Data) {
                    ScontriniDb scon = rec;
                    // Each status entry is keyed by the receipt's year (anno) and number (codice),
                    // so the caller can match it back to its own record.
                    TableSync sync = new TableSync();

                    // These keys are set before any write is attempted, so even a failed entry
                    // identifies its receipt.
                    sync.anno = scon.sco_anno;
                    sync.codice = scon.sco_num;
                    // il web ha escluso l'aggiornamento
                    if (DbUtils.GetStartupOptions().UpdateScontrini == false) {
                        // When the UpdateScontrini startup option is false, a receipt is left
                        // untouched if the stored copy has the same sco_not_full_stored value and
                        // a strictly later sco_last_update. The skipped receipt is still reported,
                        // with no error. For example, a stored receipt updated at 10:05 beats an
                        // incoming copy stamped 10:00, while equal timestamps or a null timestamp
                        // on either side let the write go ahead.
                        ScontriniDb item_remote = new ScontriniDb();
                        // The two false flags passed to Search are the same ones UpdateAfterSync
                        // uses, and a receipt that is not found here always proceeds to the write.
                        if (ScontriniDb.Search(ref command, scon.sco_anno, scon.sco_num, ref item_remote, false, false) == true &&
                            item_remote.sco_not_full_stored == scon.sco_not_full_stored) {
                            // se lo scontrino da sync è più vecchio non faccio niente
                            // se hanno uguale valore di store_not_full e remote(WEB)-modified_record > synch-in modified_record
                            if (item_remote.sco_last_update is not null &&
                                scon.sco_last_update is not null &&
                                item_remote.sco_last_update > scon.sco_last_update) {
                                // A skipped receipt goes into the response with ex null, so the
                                // caller counts it as synchronised just like a written one.
                                if (conn.Data is null)
                                    conn.Data = new List<TableSync>();
                                conn.Data.Add(sync);
                                conn.RecordsTotal++;
                                // The continue comes before the inner try, so the finally block
                                // below does not add this entry a second time.
                                continue;
                            }
                        }
                    }
                    // Each write has its own try, so one receipt that fails is recorded in its
                    // status entry while the rest of the batch still runs on the same connection.
                    try {
                        object? obj = null;
                        // DB_BULK_INS writes through the shared command by reference; the two
                        // flags differ from the true, false that Post passes with DB_INSERT.
                        DbUtils.SqlWrite(ref command, ScontriniDb.Write, DbMessage.DB_BULK_INS, ref scon, ref obj, false, true);
                    }
                    catch (RsaException d) {
                        // RsaException details go into the entry's ex field and are not thrown, so
                        // the HTTP response is still 200.
                        sync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, d.GetError(), d.Message, d.GetStackTrace());
                    }
                    catch (OdbcException d) {
                        int errore = 0;
                        if (d.Errors.Count > 0)
                            errore = d.Errors[0].NativeError;
                        // The ODBC message is followed directly, with no separator, by the
                        // receipt's year, its number as formatted by GetShowedNumDoc, and its
                        // register, so the failing receipt can be identified from the message
                        // alone.
                        sync.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, d.Message + $"Scontrino : {scon.sco_anno}-{DbUtils.GetShowedNumDoc(scon.sco_num)}/{scon.sco_registro}", d.StackTrace);
                    }
                    catch (Exception e) {
                        // Any other exception is also kept on the entry with code 0 instead of
                        // aborting the batch.
                        sync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                    }
                    finally {
                        // The finally block runs after success and after each caught error alike,
                        // so every receipt that reaches the write gets exactly one status entry.
                        if (conn.Data is null)
                            conn.Data = new List<TableSync>();
                        conn.Data.Add(sync);
                        conn.RecordsTotal++;
                    }
                }
                // Errors outside the per-receipt try, such as opening the connection or calling
                // Search, reach the outer catches below and fail the whole request with 500.
                connection.Close();
            }
            catch (RsaException e) {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException e) {
                int errore = 0;
                if (e.Errors.Count > 0)
                    errore = e.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException e) {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            // The caller gets back the per-receipt statuses, not the receipts themselves.
            return conn;
        }

        // PUT: api/scontrini/sincronizza
        /// <param name="value">Oggetto con le info per collegarsi al web-server</param>
        ///<remarks>chiude anche gli scontrini in sospeso.</remarks>
        [HttpPut]
        [Route("api/scontrini/sincronizza")]
        public async Task<FacileJson<TableSync>> Sincronizza([FromBody] FacileJson<RemoteApi> value)
        {
            // The body must hold exactly one RemoteApi record, giving the remote base path, the
            // credentials and an optional batch size; every other shape is rejected with 400.
            if (value is null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value!.Data is null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            if (value!.Data.Count != value!.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            if (value!.Data.Count != 1) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record deve essere pari ad uno");
            }

            FacileJson<TableSync> json = new FacileJson<TableSync>();
            try {
                // The path and credentials are trimmed, and trailing slashes are removed from the
                // path, so a value such as " base/api/ " becomes "base/api" before the fixed
                // resource "scontrini/postfromsync" is appended. A null field throws here and ends
                // up as a 500 through the general catch.
                RemoteApi api = value!.Data[0];
                api.api_path = api.api_path.Trim();
                api.api_path = api.api_path.TrimEnd('/');
                api.user = api.user.Trim();
                api.password = api.password.Trim();

                // A batch size of 0 means 1000. It caps each of the two selects separately, so a
                // single run can send up to twice that many receipts.
                if (api.num_records == 0)
                    api.num_records = 1000;

                // This connection is used, closed and reopened several times within the block; the
                // using statement still disposes it at the end.
                using (var connection = new OdbcConnection(DbUtils.GetConnectionString())) {
                    connection.Open();
                    OdbcCommand command = new OdbcCommand() { Connection = connection };

                    // Only the way the first query measures the 30-minute age depends on the
                    // configured DbType.
                    string sql;
                    // spedire solo gli scontrini che non sono stati bloccati
                    if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB)
                    {
                        // Incomplete receipts (sco_not_full_stored non-zero) are picked up only
                        // when their last update is at least 30 minutes old, they were never
                        // synced or were synced fewer than 3 times, and their sco_data is on or
                        // after a fixed starting date. This query has no ORDER BY.
                        sql = @"
						SELECT *
						FROM admin.scontri1
						WHERE sco_not_full_stored <> 0
						AND DATEDIFF(minute, sco_last_update, GETDATE()) >= 30
						AND (sco_sync_time IS NULL OR sco_sync_num < 3) AND sco_data >= '2025-11-28'
						"; 
                    }
                    else if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.POSTGRESQL_DB)
                    {
                        // Same conditions as the branch above, with the age written as a
                        // PostgreSQL interval comparison.
                        sql = @"
						SELECT *
						FROM admin.scontri1
						WHERE sco_not_full_stored <> 0
						AND (NOW() - sco_last_update) >= INTERVAL '30 minutes'
						AND (sco_sync_time IS NULL OR sco_sync_num < 3) AND sco_data >= '2025-11-28'
						";
                    }
                    else
                    {
                        // Same conditions again, with the age taken from TIMESTAMPDIFF in minutes.
                        sql = @"
						SELECT *
						FROM admin.scontri1
						WHERE sco_not_full_stored <> 0
						AND TIMESTAMPDIFF(MINUTE, sco_last_update, NOW()) >= 30
						AND (sco_sync_time IS NULL OR sco_sync_num < 3) AND sco_data >= '2025-11-28'
						";
                    }

                    // A single list collects both selections, incomplete receipts first and closed
                    // receipts after, and that order is kept for the remote calls and in the
                    // response.
                    List<ScontriniDb> li = new List<ScontriniDb>();
                    // No parameters are bound, since the select has no placeholders and the
                    // command is new.
                    command.CommandText = DbUtils.QueryAdapt(sql, api.num_records, 0);

                    // Every header is read before the second select replaces CommandText, because
                    // the command can run only one query at a time here.
                    OdbcDataReader reader = command.ExecuteReader();
                    while (reader.Read()) {
                        ScontriniDb scont = new ScontriniDb();
                        DbUtils.SqlRead(ref reader, ref scont, ScontriniDb.GetJoinExcludeFields());
                        li.Add(scont);
                    }
                    reader.Close();

                    // solo gli scontrini chiusi
                    sql = @"
					SELECT *
					FROM admin.scontri1
					WHERE sco_not_full_stored = 0 AND (sco_sync_time IS NULL OR sco_sync_num < 3) AND sco_data >= '2025-11-28'
					ORDER BY sco_data DESC, sco_time, sco_anno, sco_num
					";

                    // The closed receipts (sco_not_full_stored = 0) use the same sync counters and
                    // the same date floor, newest sco_data first. A receipt drops out once
                    // sco_sync_num reaches 3 with sco_sync_time set. For example, a receipt at
                    // count 2 is sent, the stamp below raises it to 3, and no later run selects
                    // it.
                    command.CommandText = DbUtils.QueryAdapt(sql, api.num_records, 0);

                    reader = command.ExecuteReader();
                    while (reader.Read()) {
                        ScontriniDb scont = new ScontriniDb();
                        DbUtils.SqlRead(ref reader, ref scont, ScontriniDb.GetJoinExcludeFields());
                        li.Add(scont);
                    }
                    reader.Close();

                    // The rows are attached to each receipt before the HTTP calls, so each receipt
                    // travels to the remote server together with its movimen2 rows.
                    foreach (ScontriniDb scont in li) {
                        command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.movimen2 WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 1 ORDER BY mov_anno, mov_num_car, mov_tipo, mov_row, mov_serial", 0, 0);
                        command.Parameters.Clear();
                        command.Parameters.Add("anno", OdbcType.Int).Value = scont.sco_anno;
                        command.Parameters.Add("numsco", OdbcType.Int).Value = scont.sco_num;

                        reader = command.ExecuteReader();
                        while (reader.Read()) {
                            MovimentiDb mov = new MovimentiDb();
                            DbUtils.SqlRead(ref reader, ref mov, MovimentiDb.GetJoinExcludeFields());
                            if (scont.rows is null)
                                scont.rows = new List<MovimentiDb>();
                            scont.rows.Add(mov);
                        }
                        reader.Close();
                    }
                    // The connection is closed before any HTTP request, so no database connection
                    // is held open while the remote calls are awaited; it is reopened for the
                    // stamping step.
                    connection.Close();

                    // json receives a status for every receipt that was sent, while sync_arr keeps
                    // only the entries whose remote reply passed the checks below; only sync_arr
                    // entries are candidates for stamping.
                    List<TableSync> sync_arr = new List<TableSync>();
                    foreach (ScontriniDb scont in li) {
                        TableSync sync = new TableSync();
                        sync.anno = scont.sco_anno;
                        sync.codice = scont.sco_num;

                        // Each receipt has its own try, so an unreachable server or a bad reply is
                        // recorded on that receipt's entry and the loop moves on to the next one.
                        try {
                            // call web api
                            var options = new RestClientOptions(api.api_path) {
                                Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(api.user, api.password),
                            };
                            // A new client is built for every receipt, each with HTTP basic
                            // authentication from the trimmed user and password.
                            var client = new RestClient(options);

                            // Each receipt is wrapped alone in a FacileJson with RecordsTotal 1,
                            // which satisfies the count check at the start of the remote
                            // PostFromSync.
                            FacileJson<ScontriniDb> dataReq = new FacileJson<ScontriniDb>();
                            if (dataReq.Data is null)
                                dataReq.Data = new List<ScontriniDb>();
                            dataReq.Data.Add(scont);
                            dataReq.RecordsTotal++;

                            // The request is created as GET and switched to POST on the next line,
                            // so the actual call is a POST of the JSON body to the remote base
                            // path plus "scontrini/postfromsync".
                            var request = new RestRequest("scontrini/postfromsync", Method.Get);
                            request.Method = Method.Post;
                            request.AddJsonBody(dataReq);

                            var response = await client.ExecuteAsync(request);

                            // A reply counts only when it is successful, has status 200, and
                            // carries a non-null Data with RecordsTotal above 0. Any other reply
                            // leaves the entry without an error and outside sync_arr, so it is
                            // reported in the response but not stamped.
                            Response<FacileJson<TableSync>> res = response.GetResponse<FacileJson<TableSync>>();
                            if (res.IsSuccessful && response.StatusCode == System.Net.HttpStatusCode.OK && res.json.Data is not null && res.json.RecordsTotal > 0) {
                                // The remote status replaces the local entry, so an ex set by the
                                // remote write is kept, and so are the year and number the remote
                                // sent back.
                                sync = res.json.Data[0]; // contiene la gestione di eventuali errori restituiti dal web
                                sync_arr.Add(sync);
                            }
                        }
                        catch (RsaException e) {
                            // Local failures of the call are prefixed with "REMOTE : ", which sets
                            // them apart from errors returned inside the remote status.
                            sync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), "REMOTE : " + e.Message, e.GetStackTrace());
                        }
                        catch (Exception e) {
                            sync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "REMOTE : " + e.Message, e.StackTrace);
                        }
                        finally {
                            // The finally block adds the current entry, whether it is the remote
                            // reply or the local one carrying the error, so the response has one
                            // status per receipt sent.
                            if (json.Data is null)
                                json.Data = new List<TableSync>();
                            json.Data.Add(sync);
                            json.RecordsTotal++;
                        }
                    }

                    // The same connection object, closed earlier, is opened again, and a fresh
                    // command is built for the updates.
                    connection.Open();
                    command = new OdbcCommand() { Connection = connection };
                    foreach (TableSync sync in sync_arr) {
                        // Only receipts the remote server accepted without error are stamped;
                        // entries that carry a remote ex are skipped, so they stay eligible for
                        // the next run.
                        if (sync.ex is null) {
                            command.Parameters.Clear();
                            // Stamping sets sco_sync_time and also sco_last_update to now and
                            // raises sco_sync_num by one. The refreshed sco_last_update restarts
                            // the 30-minute wait that the first select applies to incomplete
                            // receipts.
                            command.CommandText = DbUtils.QueryAdapt("UPDATE admin.scontri1 SET sco_sync_time = Now(), sco_last_update = Now(), sco_sync_num = sco_sync_num + 1 WHERE sco_anno = ? AND sco_num = ?", 0, 0);
                            command.Parameters.Add("anno", OdbcType.Int).Value = sync.anno;
                            command.Parameters.Add("num", OdbcType.Int).Value = sync.codice;
                            command.ExecuteNonQuery();
                        }
                    }
                    connection.Close();
                }
            }
            catch (RsaException e) {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException e) {
                int errore = 0;
                if (e.Errors.Count > 0)
                    errore = e.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException e) {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            // The statuses are returned in the same order as the receipts were selected.
            return json;
        }

        /// <summary>
        /// This method takes back TableSync statuses. For each entry without an error it looks up
        /// the receipt and writes it with DB_CHIUDI; each entry with an error is written to the
        /// Windows event log instead. The input is returned unchanged.
        /// </summary>
        [HttpPut]
        [Route("api/scontrini/updateaftersync")]
        public FacileJson<TableSync> UpdateAfterSync([FromBody] FacileJson<TableSync> value)
        {
            if (value is null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value!.Data is null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            if (value!.Data.Count != value!.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            try {
                using (var connection = new OdbcConnection(DbUtils.GetConnectionString())) {
                    connection.Open();
                    OdbcCommand command = new OdbcCommand() { Connection = connection };

                    foreach (TableSync sync in value!.Data) {
                        // An entry with ex null counts as success and leads to a database write;
                        // an entry with an error produces only a log entry.
                        if (sync.ex is null) {
                            ScontriniDb scont = new ScontriniDb();
                            // A status whose receipt cannot be found is skipped silently, without
                            // any error or log entry.
                            if (ScontriniDb.Search(ref command, sync.anno, sync.codice, ref scont, false, false) == true) {
                                object? obj = null;
                                // This SqlWrite overload receives no command, unlike the writes in
                                // PostFromSync and Post, which pass the open one.
                                DbUtils.SqlWrite(ScontriniDb.Write, DbMessage.DB_CHIUDI, ref scont, ref obj, false);
                            }
                        }
                        else {
                            // log su log-sistema
                            // { type: "ODBC", error: 0, message: "CRTQuery : CRT-00167: The variable Cod was not declared.", stackTrace: "" }
                            string msg = $"Errore\t\t: {sync.ex.error}\nTipo\t\t: {sync.ex.type_desc}\nDescrizione\t: {sync.ex.message}\nStackTrace\t: {sync.ex.stackTrace}";
                            // The error fields are joined into tab-aligned lines and written as an
                            // Error entry to the Windows event log, using the configured AppName
                            // as the source; nothing is written to the database for these entries.
                            System.Diagnostics.EventLog.WriteEntry(DbUtils.GetStartupOptions().AppName, msg, System.Diagnostics.EventLogEntryType.Error);
                        }
                    }
                    connection.Close();
                }
            }
            catch (RsaException e) {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException e) {
                int errore = 0;
                if (e.Errors.Count > 0)
                    errore = e.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException e) {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            // The response echoes the request body as received and gives no per-entry result of
            // the DB_CHIUDI writes.
            return value!;
        }
        #endregion

        // GET: api/Scontrini/GetByIdFullJoin
        [Route("api/scontrini/getbyidfulljoin/{anno}/{codice}")]
        public FacileJson<ScontriniDb> GetByIdFullJoin(int anno, int codice)
        {
            // Data stays null unless Search finds the receipt, and the 404 check after the try
            // depends on that.
            FacileJson<ScontriniDb> conn = new FacileJson<ScontriniDb>();
            try
            {
                using var connection = new OdbcConnection(DbUtils.GetConnectionString());
                connection.Open();
                OdbcCommand command = new OdbcCommand() { Connection = connection };

                ScontriniDb ana = new ScontriniDb();
                // Passing true as the last argument makes Search use its joined form. The rows
                // come from the MovimentiDb join query, which has no ORDER BY here, so their order
                // is whatever the database returns.
                if (ScontriniDb.Search(ref command, anno, codice, ref ana, true))
                {
                    string sql = MovimentiDb.GetJoinQuery() + " WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 1";

                    command.CommandText = DbUtils.QueryAdapt(sql, 0, 0);
                    command.Parameters.Clear();
                    command.Parameters.Add("anno", OdbcType.Int).Value = ana.sco_anno;
                    command.Parameters.Add("numsco", OdbcType.Int).Value = ana.sco_num;

                    OdbcDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        MovimentiDb mov = new MovimentiDb();
                        // Each row is initialised before it is read, and no exclude list is
                        // passed, because the join query supplies the joined columns too.
                        DbUtils.Initialize(ref mov);
                        DbUtils.SqlRead(ref reader, ref mov);
                        if (ana.rows is null)
                            ana.rows = new List<MovimentiDb>();
                        ana.rows.Add(mov);
                    }
                    reader.Close();

                    // At most one receipt is ever added, so RecordsTotal ends at 1 or 0.
                    if (conn.Data is null)
                        conn.Data = new List<ScontriniDb>();
                    conn.Data.Add(ana);
                    conn.RecordsTotal++;
                }
                connection.Close();
            }
            catch (RsaException e)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException e)
            {
                int errore = 0;
                if (e.Errors.Count > 0)
                    errore = e.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }

            // The 404 is thrown after the try, so it does not pass through the catches that would
            // otherwise log it or turn it into a 500. The message names only the number, not the
            // year.
            if (conn.RecordsTotal == 0)
            {
                throw CreateHttpResponseException(HttpStatusCode.NotFound, "Record non trovato : " + codice.ToString());
            }
            return conn;
        }

        // GET: api/Scontrini/Get?top=n&skip=m
        [HttpGet]
        [Route("api/scontrini/get")]
        public FacileJson<ScontriniDb> Get(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
        {
            // A top of 0 means a page of 2000 receipts.
            if (top == 0)
            {
                top = 2000;
            }

            FacileJson<ScontriniDb> conn = new FacileJson<ScontriniDb>();
            try
            {
                // filter is a raw SQL fragment that is appended to the WHERE clause, so
                // SqlDangerCheck runs first. A rejected filter raises RsaException, which the
                // catch below reports as 500, not 400.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using var connection = new OdbcConnection(DbUtils.GetConnectionString());
                connection.Open();
                OdbcCommand command = new OdbcCommand() { Connection = connection };
                // CommandTimeout is in seconds, so 3600 allows each query up to an hour.
                command.CommandTimeout = 3600; // prima di andare in timeout aspetta 1 ora

                string sql;
                long TotalRecords = 0;
                     
                // The search text is uppercased, passed through DecodeUri and wrapped in %
                // wildcards for LIKE, so "abc" becomes "%ABC%".
                string search_clip = "%" + search.ToUpper().DecodeUri() + "%"; // bound as a parameter, so not quoted

                // per info sulla query usata per le righe con 2 parametri che restituiscono 0 usata con lingua=appoggio per ottere il rowcount di una select per paginazione
                // https://stackoverflow.com/questions/1552050/is-there-an-alternative-to-count-for-mysql
                if (inlinecount) {
                    // With a count requested, the count query is built first with the same WHERE
                    // clause as the data query; in joined mode the count query from ScontriniDb is
                    // used, so the joined description columns in the search clause exist.
                    if (joined) {
                        // con join
                        sql = ScontriniDb.GetCountQuery();
                    }
                    else
                        sql = @"SELECT COUNT(*) FROM admin.scontri1";

                    // add filters if any
                    if (!string.IsNullOrWhiteSpace(filter))
                        sql += " WHERE sco_num > 0 AND (" + filter + ")";
                    else
                        sql += " WHERE sco_num > 0";

                    // Joined mode searches 9 columns, including the client, agent, table and
                    // causal descriptions and the number as text; plain mode searches 5. The
                    // number of ? placeholders must match the parameters bound for each mode.
                    if (!string.IsNullOrWhiteSpace(search)) {
                        if (joined)
                            sql += " AND (sco_matricola LIKE ? OR sco_tessera LIKE ? OR sco_note LIKE ? OR sco_codfisc LIKE ? OR cli_desc LIKE ? OR age_desc LIKE ? OR tab_desc LIKE ? OR cau_desc LIKE ? OR TRIM(CAST(sco_num AS VARCHAR(15))) LIKE ?)";
                        else
                            sql += " AND (sco_matricola LIKE ? OR sco_tessera LIKE ? OR sco_note LIKE ? OR sco_codfisc LIKE ? OR TRIM(CAST(sco_num AS VARCHAR(15))) LIKE ?)";
                    }
                    // Passing 0, 0 keeps the count unpaged, so it covers every match and not only
                    // the requested page.
                    command.CommandText = DbUtils.QueryAdapt(sql, 0, 0);
                    command.Parameters.Clear();

                    // All placeholders take the same pattern and ODBC binds them by position, so
                    // the names clip1 to clip9 matter only for their order.
                    if (!string.IsNullOrWhiteSpace(search)) {
                        if (joined) {
                            command.Parameters.Add("clip1", OdbcType.VarChar).Value = search_clip;
                            command.Parameters.Add("clip2", OdbcType.VarChar).Value = search_clip;
                            command.Parameters.Add("clip3", OdbcType.VarChar).Value = search_clip;
                            command.Parameters.Add("clip4", OdbcType.VarChar).Value = search_clip;
                            command.Parameters.Add("clip5", OdbcType.VarChar).Value = search_clip;
                            command.Parameters.Add("clip6", OdbcType.VarChar).Value = search_clip;
                            command.Parameters.Add("clip7", OdbcType.VarChar).Value = search_clip;
                            command.Parameters.Add("clip8", OdbcType.VarChar).Value = search_clip;
                            command.Parameters.Add("clip9", OdbcType.VarChar).Value = search_clip;
                        }
                        else {
                            command.Parameters.Add("clip1", OdbcType.VarChar).Value = search_clip;
                            command.Parameters.Add("clip2", OdbcType.VarChar).Value = search_clip;
                            command.Parameters.Add("clip3", OdbcType.VarChar).Value = search_clip;
                            command.Parameters.Add("clip4", OdbcType.VarChar).Value = search_clip;
                            command.Parameters.Add("clip5", OdbcType.VarChar).Value = search_clip;
                        }
                    }
                    // The count is converted to Int64 whatever numeric type the driver returns.
                    TotalRecords = Convert.ToInt64(command.ExecuteScalar());
                }

                // The filter goes inside parentheses after "sco_num > 0", so an OR inside it
                // cannot widen the result. For example, "a = 1 OR b = 2" becomes "WHERE sco_num >
                // 0 AND (a = 1 OR b = 2)".
                if (joined) {
                    sql = ScontriniDb.GetJoinQuery();
                }
                else {
                    sql = @"SELECT * FROM admin.scontri1";
                }
				// se non è valorizzato il filtro scarto quelli non chiusi
				if (!string.IsNullOrWhiteSpace(filter))
					sql += " WHERE sco_num > 0 AND (" + filter + ")";
				else
					sql += " WHERE sco_num > 0";

				// The search clause here repeats the one in the count query, so both queries apply
				// the same conditions.
				if (!string.IsNullOrWhiteSpace(search)) {
                    if (joined)
                        sql += " AND (sco_matricola LIKE ? OR sco_tessera LIKE ? OR sco_note LIKE ? OR sco_codfisc LIKE ? OR cli_desc LIKE ? OR age_desc LIKE ? OR tab_desc LIKE ? OR cau_desc LIKE ? OR TRIM(CAST(sco_num AS VARCHAR(15))) LIKE ?)";
                    else
                        sql += " AND (sco_matricola LIKE ? OR sco_tessera LIKE ? OR sco_note LIKE ? OR sco_codfisc LIKE ? OR TRIM(CAST(sco_num AS VARCHAR(15))) LIKE ?)";
                }

                // An empty orderby gives newest date, then highest number, first. Any other value
                // must pass IsOrderByList, and a failure is a 400 that the HttpResponseException
                // catch rethrows unchanged.
                if (string.IsNullOrWhiteSpace(orderby))
				    sql += " ORDER BY sco_data DESC, sco_num DESC";
                else if (!orderby.IsOrderByList())
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                else
                    sql += " ORDER BY " + orderby;

                // The parameters are cleared and bound again because the count query left its own
                // parameters on the command; the loop binds clip1 to clip9 in joined mode and
                // clip1 to clip5 otherwise.
                command.Parameters.Clear();
                if (!string.IsNullOrWhiteSpace(search)) {
                    for (int k = 1; k <= (joined ? 9 : 5); k++)
                        command.Parameters.Add("clip" + k, OdbcType.VarChar).Value = search_clip;
                }

				// Only this query passes top and skip to QueryAdapt, which makes this the only
				// paged query of the method.
				command.CommandText = DbUtils.QueryAdapt(sql, top, skip);

                OdbcDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    ScontriniDb ana = new ScontriniDb();
                    DbUtils.Initialize(ref ana);
                    // Joined mode maps every column with no exclude list, while plain mode
                    // excludes the columns on the ScontriniDb list.
                    DbUtils.SqlRead(ref reader, ref ana, joined ? null : ScontriniDb.GetJoinExcludeFields());
                    if (conn.Data is null)
                        conn.Data = new List<ScontriniDb>();
                    conn.Data.Add(ana);
                    // Without inlinecount, RecordsTotal is simply the number of rows on this page.
                    conn.RecordsTotal++;
                }
                reader.Close();

                // After the connection closes, inlinecount replaces the page count with the full
                // count. For example, with top 2000 and 5000 matches, Data holds 2000 receipts and
                // RecordsTotal is 5000.
                connection.Close();

                // restituisco il valore letto dal command
                if (inlinecount)
                    conn.RecordsTotal = TotalRecords;
            }
            catch (RsaException e)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException e)
            {
                int errore = 0;
                if (e.Errors.Count > 0)
                    errore = e.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            return conn;
        }
        // GET: api/scontrini/getjoined
        [HttpGet]
        [Route("api/scontrini/getjoined")]
        public FacileJson<ScontriniDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            // This is the same listing forced into joined mode; a count is still returned only
            // when inlinecount is requested.
            return Get(top, skip, orderby, search, filter, inlinecount, true);
        }

        // GET: api/Scontrini/Get/5
        [HttpGet]
        [Route("api/scontrini/get/{anno}/{codice}")]
        [Route("api/scontrini/get/{anno}/{codice}/{joined}")]
        public FacileJson<ScontriniDb> Get(int anno, int codice, bool joined = false)
        {
            // connessione
            try
            {
                // The connection string comes from the overload that takes the year, unlike the
                // other actions, which call it without arguments.
                using var connection = new OdbcConnection(DbUtils.GetConnectionString(anno));
                connection.Open();
                OdbcCommand command = new OdbcCommand() { Connection = connection };

                // A receipt that is not found returns an empty result with status 200, not the 404
                // that GetByIdFullJoin raises.
                FacileJson<ScontriniDb> conn = new FacileJson<ScontriniDb>();
                ScontriniDb ana = new ScontriniDb();
                // The joined flag decides both the form of the header search and whether the rows
                // are loaded; without it, rows stays null.
                if (ScontriniDb.Search(ref command, anno, codice, ref ana, joined))
                {
                    if (joined) {
                        // Rows are ordered by year, number, type, row and serial, so their order
                        // matches the sync methods.
                        string sql = MovimentiDb.GetJoinQuery() + " WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 1 ORDER BY mov_anno, mov_num_car, mov_tipo, mov_row, mov_serial";
                        command.CommandText = DbUtils.QueryAdapt(sql, 0, 0);
                        command.Parameters.Clear();
                        command.Parameters.Add("anno", OdbcType.Int).Value = ana.sco_anno;
                        command.Parameters.Add("numsco", OdbcType.Int).Value = ana.sco_num;

                        OdbcDataReader reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            MovimentiDb mov = new MovimentiDb();
                            DbUtils.Initialize(ref mov);
                            DbUtils.SqlRead(ref reader, ref mov);
                            if (ana.rows is null)
                                ana.rows = new List<MovimentiDb>();
                            ana.rows.Add(mov);
                        }
                        reader.Close();
                    }

                    if (conn.Data is null)
                        conn.Data = new List<ScontriniDb>();
                    conn.Data.Add(ana);
                    conn.RecordsTotal++;
                }
                connection.Close();
                // The result is returned from inside the try, so errors raised while building it
                // still go through the catches below.
                return conn;
            }
            catch (RsaException e)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException e)
            {
                int errore = 0;
                if (e.Errors.Count > 0)
                    errore = e.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// This action has no Route attribute. It looks up an article with FullSearch and lists the
        /// receipts that contain its code in a date range, optionally limited to one deposit. Each
        /// receipt comes back as a dynamic object of trimmed columns.
        /// </summary>
        [HttpGet]
        public GenericJson GetJoinedByArt(string art, int dep = 0, DateTime? start = null, DateTime? stop = null, string orderby = "", int limit = 0, int offset = 0, bool inlinecount = false)
        {
            GenericJson conn = new GenericJson();
            try {
                // The connection is opened before art is checked. A blank art then gives a 400
                // that the HttpResponseException catch logs and rethrows.
                using var connection = new OdbcConnection(DbUtils.GetConnectionString());
                connection.Open();
                OdbcCommand command = new OdbcCommand() { Connection = connection };

                if (string.IsNullOrWhiteSpace(art)) {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
                }

                ArtAnagDb ana = new ArtAnagDb();
                // An article that is not found skips the whole query, leaves Data empty and ends
                // in the 404 below; the count returned in cnt is not used.
                if (ArtAnagDb.FullSearch(ref command, art, ref ana, out double cnt) is true) {
                    // Missing dates default to a window from 365 days ago to now.
                    if (start is null)
                        start = DateTime.Now.AddDays(-365);

                    if (stop is null)
                        stop = DateTime.Now;

                    string condizione;
                    // dep is an int placed straight into the SQL text, so only a number can appear
                    // there. 0 means any deposit. The subquery selects the receipt numbers that
                    // have mov_tipo 1 rows for the article code in the date range.
                    if (dep != 0)
                        condizione = $"sco_num IN (SELECT DISTINCT mov_num_car FROM admin.movimen2 WHERE mov_data BETWEEN ? AND ? AND mov_num_car <> 0 AND mov_tipo = 1 AND mov_dep = {dep} AND mov_codice = ?)";
                    else
                        condizione = "sco_num IN(SELECT DISTINCT mov_num_car FROM admin.movimen2 WHERE mov_data BETWEEN ? AND ? AND mov_num_car <> 0 AND mov_tipo = 1 AND mov_codice = ?)";

                    string sql;
                    int TotalRecords = 0;

                    // se inlinecount uso la stessa select per avere i record di paginazione
                    if (inlinecount) {
                        sql = @"SELECT COUNT(*) FROM admin.scontri1";
                        // condizione is always set above, so the WHERE clause is always added.
                        if (!string.IsNullOrWhiteSpace(condizione))
                            sql += " WHERE (" + condizione + ")";

                        command.CommandText = DbUtils.QueryAdapt(sql, 0, 0);
                        command.Parameters.Clear();
                        // The three parameters are bound by position in the order of the ?
                        // placeholders: start and stop for BETWEEN, then the article code. The @
                        // names are not used for matching.
                        command.Parameters.Add("@start", OdbcType.Date).Value = start.Value;
                        command.Parameters.Add("@stop", OdbcType.Date).Value = stop.Value;
                        command.Parameters.Add("@codice", OdbcType.VarChar).Value = ana.ana_codice;
                        // This count is converted to Int32, unlike the Int64 count in the list
                        // method.
                        TotalRecords = Convert.ToInt32(command.ExecuteScalar());
                    }

                    // non carico il parziale
                    sql = @"
					SELECT sco_num, sco_anno, sco_registro, sco_data, sco_time, sco_totale_fisc, sco_totale_nonfisc, sco_matricola, sco_tessera, sco_lotteria, sco_numsf, sco_numazz, sco_cli, sco_cod_ope, cli_desc, tab_desc
					FROM admin.scontri1
					LEFT JOIN admin.clienti1 ON sco_cli = cli_codice
					LEFT JOIN admin.tabelle ON (sco_tab_ope = tab_tipo AND sco_cod_ope = tab_codice)
					";

                    // A fixed column list with LEFT JOINs on clients and tables keeps receipts
                    // that have no matching client or operator, with null descriptions.
                    if (!string.IsNullOrWhiteSpace(condizione))
                        sql += " WHERE (" + condizione + ")";

                    // The orderby rules are the same as in the list method: a default order when
                    // empty, otherwise a list validated by IsOrderByList, and a 400 when it fails.
                    if (string.IsNullOrWhiteSpace(orderby))
                        sql += " ORDER BY sco_data DESC, sco_time DESC, sco_num DESC";
                    else if (!orderby.IsOrderByList())
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                    else
                        sql += " ORDER BY " + orderby;

                    // limit and offset go to QueryAdapt unchanged; unlike the other list actions,
                    // no default is applied when they are 0.
                    command.CommandText = DbUtils.QueryAdapt(sql, limit, offset);

                    // The parameters are bound again in the same order, since the count query may
                    // have left its own set on the command.
                    command.Parameters.Clear();
                    command.Parameters.Add("@start", OdbcType.Date).Value = start.Value;
                    command.Parameters.Add("@stop", OdbcType.Date).Value = stop.Value;
                    command.Parameters.Add("@codice", OdbcType.VarChar).Value = ana.ana_codice;

                    OdbcDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // Each row becomes an ExpandoObject keyed by column name. String values
                        // are trimmed, and every other value, including database nulls, is stored
                        // as the reader returns it.
                        IDictionary<string, object> expando = new ExpandoObject();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var val = reader.GetValue(i);
                            if (val is string s)
                            {
                                // clear all strings
                                expando.Add(reader.GetName(i), s.Trim());
                            }
                            else
                            {
                                expando.Add(reader.GetName(i), val);
                            }
                        }
                        
                        if (conn.Data is null)
                            conn.Data = new List<ExpandoObject>();
                        conn.Data.Add((ExpandoObject)expando);
                        conn.RecordsTotal++;
                    }
                    reader.Close();
                    // With inlinecount, RecordsTotal is set to the full count after the rows are
                    // read, in place of the page size.
                    connection.Close();

                    // restituisco il valore letto dal command
                    if (inlinecount)
                        conn.RecordsTotal = TotalRecords;
                }
            }
            catch (RsaException e) {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException e) {
                int errore = 0;
                if (e.Errors.Count > 0)
                    errore = e.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException e) {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }

            // The 404 check reads RecordsTotal, so with inlinecount it follows the full count, not
            // the page. For example, an offset past the end with 10 matches returns 200 with Data
            // null, while a count of 0 returns 404.
            if (conn.RecordsTotal == 0) {
                throw CreateHttpResponseException(HttpStatusCode.NotFound, "Record non trovato : " + art);
            }
            return conn;
        }



        // POST: api/Scontrini
        /// <remarks>
        /// Post restituisce il valore dell'Id di base e l'ID-DOC, 
        /// </remarks>
        public FacileJson<ScontriniDb> Post([FromBody] FacileJson<ScontriniDb> value)
        {
            // The checks require a body and a Data list, a RecordsTotal that agrees with the list,
            // and exactly one receipt.
            if (value is null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value!.Data is null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            if (value!.Data.Count != value!.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            if (value!.Data.Count != 1) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "E' possibile inserire un solo scontrino per volta");
            }

            try {
                using var connection = new OdbcConnection(DbUtils.GetConnectionString());
                connection.Open();
                OdbcCommand command = new OdbcCommand() { Connection = connection };
                // The response is built inside the try, and the receipt is returned with its
                // assigned number and the rows as stored.
                FacileJson<ScontriniDb> conn = new FacileJson<ScontriniDb>();

                foreach (ScontriniDb rec in value!.Data) {
                    object? data = null;
                    // anno and rec refer to the same object, since members of the foreach variable
                    // are assigned below, which only a reference type allows. The defaults and the
                    // number set on rec are therefore what gets written and returned.
                    ScontriniDb anno = rec;

                    // annno di sistema in seguito alla vendita
                    if (rec.sco_anno == 0)
                        rec.sco_anno = DbUtils.GetImpoOptions().dit_anno;

                    // Missing values are filled from the company options. A year of 0 takes
                    // dit_anno, a missing time takes the current time of day, a causal of 0 takes
                    // dit_mag_vendite and a section of 0 becomes 1. The register number,
                    // sco_numecr, is always overwritten with dit_num_ecr.
                    if (rec.sco_time is null)
                        rec.sco_time = DateTime.Now.TimeOfDay;

					// AUTO BUG RE-preassegna il valore di cassa
					rec.sco_numecr = DbUtils.GetImpoOptions().dit_num_ecr;

                    if (rec.sco_cau == 0)
                        rec.sco_cau = DbUtils.GetImpoOptions().dit_mag_vendite;

                    if (rec.sco_sez == 0)
                        rec.sco_sez = 1;

                    // An invalid register falls back to the dit_reg_sco option. If that one is
                    // also invalid, "A" is used.
                    if (DbUtils.IsRegistroValid(rec.sco_registro) == false)
                        rec.sco_registro = DbUtils.GetImpoOptions().dit_reg_sco;
                    if (DbUtils.IsRegistroValid(rec.sco_registro) == false)
                        rec.sco_registro = "A";

                    // Each register owns a number range, and the new number is searched only
                    // within the range of the chosen register.
                    int reg_max = DbUtils.GetLastRegNumber(rec.sco_registro);
                    int reg_min = DbUtils.GetFirstRegNumber(rec.sco_registro);

                    // calcolo numero
					command.Parameters.Clear();
					// The next number is the highest existing number in that year and range, plus
					// one. When there is none, COALESCE gives 0 and the number becomes reg_min +
					// 1. For example, with range 1000 to 1999 and 1042 already used, the new
					// number is 1043; in an empty year it is 1001.
					command.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(sco_num),0) as codice FROM admin.scontri1 WHERE sco_anno = ? AND sco_num BETWEEN ? AND ?", 0, 0);
					command.Parameters.Add("anno", OdbcType.Int).Value = rec.sco_anno;
					command.Parameters.Add("min", OdbcType.Int).Value = reg_min;
					command.Parameters.Add("max", OdbcType.Int).Value = reg_max;
					rec.sco_num = (int)Convert.ToInt64(command.ExecuteScalar()); // il max è già maggiore di 0.
					if (rec.sco_num != 0)
						rec.sco_num++;
					else
						rec.sco_num = reg_min + 1;

                    // DB_INSERT writes the header through the shared command with the flags true,
                    // false, after the number has been assigned.
                    DbUtils.SqlWrite(ref command, ScontriniDb.Write, DbMessage.DB_INSERT, ref anno, ref data, true, false);

                    // leggo le righe del documento appena creato per il calcolo dei totali
                    rec.rows = null; // the stored rows replace the posted ones
                    // Once the insert is done, the rows are read back from movimen2 by year and
                    // number, and the stored rows replace the posted ones.
                    string sql = MovimentiDb.GetJoinQuery() + " WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 1";
                    command.CommandText = DbUtils.QueryAdapt(sql, 0, 0);
                    command.Parameters.Clear();
                    command.Parameters.Add("anno", OdbcType.Int).Value = rec.sco_anno;
                    command.Parameters.Add("numsco", OdbcType.Int).Value = rec.sco_num;
                    OdbcDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        MovimentiDb mov = new MovimentiDb();
                        DbUtils.Initialize(ref mov);
                        DbUtils.SqlRead(ref reader, ref mov);
                        if (rec.rows is null)
                            rec.rows = new List<MovimentiDb>();
                        rec.rows.Add(mov);
                    }
                    reader.Close();

                    if (conn.Data is null)
                        conn.Data = new List<ScontriniDb>();
                    // anno is the same object as rec, so the response carries the defaults, the
                    // new number and the reloaded rows.
                    conn.Data.Add(anno);
                    conn.RecordsTotal++;
                }
                connection.Close();
                return conn;
            }
            catch (RsaException e) {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException e) {
                int errore = 0;
                if (e.Errors.Count > 0)
                    errore = e.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException e) {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        // PUT: api/Scontrini/Put/
        [HttpPut]
        [Route("api/scontrini/put/{anno}/{id}")]
        public FacileJson<ScontriniDb> Put(int anno, int id, [FromBody] FacileJson<ScontriniDb> value)
        {
            // The same four checks as in Post apply; a body that does not hold exactly one receipt
            // is rejected with 400.
            if (value is null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value!.Data is null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            if (value!.Data.Count != value!.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            if (value!.Data.Count != 1) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            try {
                FacileJson<ScontriniDb> conn = new FacileJson<ScontriniDb>();

                ScontriniDb recano = value!.Data[0];
                // The year and number inside the body must match the route. A mismatch is a 400
                // that passes through the HttpResponseException catch unchanged.
                if (recano.sco_anno != anno || recano.sco_num != id) {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }

                object? data = null;

                // This method opens no connection of its own; the update goes through the SqlWrite
                // overload that takes no command.
                DbUtils.SqlWrite(ScontriniDb.Write, DbMessage.DB_UPDATE, ref recano, ref data, true);

                if (conn.Data is null)
                    conn.Data = new List<ScontriniDb>();
                conn.Data.Add(recano);
                conn.RecordsTotal++;

                // The response echoes the receipt exactly as it was sent, after the write.
                return conn;
            }
            catch (RsaException e) {
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException e) {
                int errore = 0;
                if (e.Errors.Count > 0)
                    errore = e.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException e) {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        // DELETE: api/Scontrini/Delete/5
        [HttpDelete]
        [Route("api/scontrini/delete/{anno}/{id}")]
        public void Delete(int anno, int id)
        {
            try
            {
                ScontriniDb ana = new ScontriniDb();
                // Search receives a null command here, while the other callers pass one bound to
                // an open connection.
                OdbcCommand? command = null;
                // A missing receipt gives 404; the HttpResponseException catch logs it and
                // rethrows it unchanged.
                if (ScontriniDb.Search(ref command, anno, id, ref ana) == false)
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                object data = null;
                // The record found by Search, not anything sent by the client, is passed to the
                // DB_DELETE write.
                DbUtils.SqlWrite(ScontriniDb.Write, DbMessage.DB_DELETE, ref ana, ref data, false);
            }
            catch (RsaException e)
            {
                // A cancelled delete, signalled by the CancelErr code, becomes 403 Forbidden;
                // every other RsaException becomes 500.
                if (e.ErrorCode == RsaException.CancelErr) {
                    RsaResponse err1 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, err1);
                }
                RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException e)
            {
                int errore = 0;
                if (e.Errors.Count > 0)
                    errore = e.Errors[0].NativeError;
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
    }
}
