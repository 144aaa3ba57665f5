/*
 * Serves the supplier table admin.fornito1 over HTTP. It offers list and single-record reads, a
 * prefilled blank record, an export and a bulk import for synchronization, and insert, full
 * update, partial update and delete. Reads open an ODBC connection, build SQL through
 * DbUtils.QueryAdapt and map each row into a FornitoriDb, which is appended to a FacileJson
 * envelope whose RecordsTotal counts the rows added. Writes go through DbUtils.SqlWrite with
 * FornitoriDb.Write and a DbMessage verb, and FornitoriDb.Search then reads the stored record back
 * so the caller gets the joined view. New codes come from the highest existing code, limited to
 * dit_for_start..dit_for_stop when either bound is nonzero, and each action with its own try block
 * maps failures to a 500 carrying an RsaResponse, except HttpResponseException, which is logged
 * and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Data.Odbc;

using Serilog;
using FacileWebApiService.Models;
using FacileWebApiService.Helpers;
using System.Web.Http.Cors;
using System.Text;
using System.Text.RegularExpressions;
using FacileWebApiService.Extensions;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Cross-origin calls are accepted from any origin, with any header and any HTTP method, for
    /// every action of this controller.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class FornitoriController : RsaApiController
    {
        /// <summary>
        /// Returns a one-record template for a new supplier, which is not saved: the payment code
        /// and description from payment record 1, listino 0, for_pers "G" and the next free
        /// supplier code.
        /// </summary>
        [HttpGet]
        public FacileJson<FornitoriDb> Blank()
        {
            FacileJson<FornitoriDb> x = new FacileJson<FornitoriDb>();
            try
            {
                // One connection per request; the using block disposes it even when an exception
                // skips the explicit Close below.
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();

                    // The same command object is passed to the payment lookup and then reused for
                    // the code query, with its CommandText replaced.
                    OdbcCommand cm = new OdbcCommand() { Connection = cn };
                    // Modello di pagamento
                    var pag_res = new PagamentiDb();
                    // The boolean result of the lookup is not checked, so the template copies
                    // whatever pag_res holds after the call.
                    PagamentiDb.Search(ref cm, 1, ref pag_res, false);

                    // Calcolo del prossimo id per il fornitore
                    if (DbUtils.GetImpoOptions().dit_for_start != 0 || DbUtils.GetImpoOptions().dit_for_stop != 0)
                    {
                        // With a configured range, the maximum is taken only among codes in
                        // [start, stop), so codes outside it do not move the counter; COALESCE
                        // turns a range with no suppliers into 0.
                        cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(for_codice),0) as codice FROM admin.fornito1 WHERE for_codice >= ? AND for_codice < ?");
                        cm.Parameters.Clear();
                        // ODBC binds ? placeholders by position, so the names are not used; start
                        // must be added before stop to match the order of the two placeholders.
                        cm.Parameters.Add("@start", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_for_start;
                        cm.Parameters.Add("@atop", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_for_stop;
                    }
                    else
                    {
                        // Only when both bounds are 0 is the maximum taken over the whole table.
                        cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(for_codice),0) as codice FROM admin.fornito1");
                    }
                    // An aggregate with no GROUP BY returns exactly one row, so this loop builds a
                    // single template record.
                    OdbcDataReader dr = cm.ExecuteReader();
                    while (dr.Read())
                    {
                        FornitoriDb a = new FornitoriDb();
                        a.for_pag = pag_res.pag_codice;
                        a.pag_desc = pag_res.pag_desc;
                        a.for_listino = 0;
                        a.for_pers = "G";
                        // Next code is maximum plus one; e.g. with range 1000..2000 and no
                        // supplier in it, COALESCE gives 0, this line gives 1, and the check below
                        // raises it to 1000.
                        a.for_codice = 1 + dr.GetInt32(dr.GetOrdinal("codice"));
                        // Raising to dit_for_start makes the first code of an empty range equal to
                        // its start instead of 1; with no range configured, start is 0 and this
                        // never applies.
                        if (a.for_codice < DbUtils.GetImpoOptions().dit_for_start)
                            a.for_codice = DbUtils.GetImpoOptions().dit_for_start;
                        if (x.Data == null)
                            x.Data = new List<FornitoriDb>();
                        x.Data.Add(a);
                        x.RecordsTotal += 1;
                    }
                    dr.Close();
                    cn.Close();
                }
            }
            catch (RsaException rsaex)
            {
                // The RsaException's own error code, message and stack text are copied into the
                // response body sent with status 500.
                RsaResponse r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException dbex)
            {
                // Reports the native database code of the first ODBC error, or 0 when the
                // exception lists none.
                int sqlError = 0;
                if (dbex.Errors.Count > 0)
                {
                    sqlError = dbex.Errors[0].NativeError;
                }
                RsaResponse r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlError, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException httpex)
            {
                // This handler sits before the general Exception handler so that BadRequest or
                // NotFound responses raised inside the try keep their status: they are logged and
                // rethrown unchanged rather than wrapped as a 500.
                Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a generic 500 with error code 0.
                RsaResponse r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            // Data stays null if the reader produced no row.
            return x;
        }

        /// <summary>
        /// Paged, filtered and searched supplier list. filter is SQL text appended inside
        /// parentheses once SqlDangerCheck accepts it; search is matched with LIKE against nine
        /// columns; orderby is used only if it matches a narrow character set; top and skip are
        /// applied by QueryAdapt. When inlinecount is true, a separate COUNT(*) with the same
        /// conditions but no paging supplies RecordsTotal.
        /// </summary>
        [HttpGet]
        [Route("api/fornitori/get")]
        public FacileJson<FornitoriDb> Get(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
        {
            try
            {
                // A filter flagged by SqlDangerCheck raises an RsaException with the
                // reserved-words message and error, which the RsaException handler below turns
                // into a 500.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand() { Connection = cn };
                    // A search of "abc" becomes "%ABC%"; an empty or blank search leaves
                    // quoted_query empty, and then no LIKE clause or parameter is added.
                    string quoted_query = string.IsNullOrWhiteSpace(search) ? "" : "%" + search.ToUpper() + "%";
                    long cnt_res = 0;
                    if (inlinecount)
                    {
                        // The count must repeat the same WHERE conditions as the data query
                        // further down, so that the total matches the rows a client can page
                        // through.
                        StringBuilder sb = new StringBuilder("SELECT COUNT(*) FROM admin.fornito1");
                        // for_codice > 0 is always required, so rows with code 0 or less never
                        // appear in the list or in the count.
                        if (string.IsNullOrWhiteSpace(filter))
                            sb.Append(" WHERE for_codice > 0");
                        else
                            sb.Append(" WHERE for_codice > 0 AND (" + filter + ")");

                        // The ninth LIKE matches the code cast to text, so a search of "12" also
                        // finds codes such as 120 or 312.
                        if (!string.IsNullOrWhiteSpace(quoted_query))
                            sb.Append(" AND (for_desc LIKE ? OR for_indirizzo LIKE ? OR for_citta LIKE ? OR for_piva LIKE ? OR for_codfis LIKE ? OR for_tel LIKE ? OR for_cel LIKE ? OR for_email LIKE ? OR TRIM(CAST(for_codice AS VARCHAR(15))) LIKE ?)");

                        cm.CommandText = DbUtils.QueryAdapt(sb.ToString());
                        cm.Parameters.Clear();

                        if (!string.IsNullOrWhiteSpace(quoted_query))
                        {
                            // One value for each ? in the clause above, in the same order; adding
                            // or removing a searched column means changing the clause and this
                            // list, and the copy used for the data query, by the same count.
                            cm.Parameters.Add("forp1", OdbcType.VarChar).Value = quoted_query;
                            cm.Parameters.Add("forp2", OdbcType.VarChar).Value = quoted_query;
                            cm.Parameters.Add("forp3", OdbcType.VarChar).Value = quoted_query;
                            cm.Parameters.Add("forp4", OdbcType.VarChar).Value = quoted_query;
                            cm.Parameters.Add("forp5", OdbcType.VarChar).Value = quoted_query;
                            cm.Parameters.Add("forp6", OdbcType.VarChar).Value = quoted_query;
                            cm.Parameters.Add("forp7", OdbcType.VarChar).Value = quoted_query;
                            cm.Parameters.Add("forp8", OdbcType.VarChar).Value = quoted_query;
                            cm.Parameters.Add("forp9", OdbcType.VarChar).Value = quoted_query;
                        }

                        // Convert.ToInt64 accepts whatever numeric type the driver returns for
                        // COUNT(*).
                        cnt_res = Convert.ToInt64(cm.ExecuteScalar());
                    }

                    //Modifico la SQL per prendere i dati, escludendo appunto i dati che mi servono per calcolare 
                    //il numero esatto di recordsnell'inline count
                    string sqlstr = "";
                    // The WHERE clause appended below names for_codice and the searched columns
                    // without a table prefix, so the joined query must expose them under those
                    // names.
                    if (joined)
                        sqlstr = FornitoriDb.GetJoinQuery();
                    else
                        sqlstr = @"SELECT * FROM admin.fornito1";

                    if (string.IsNullOrWhiteSpace(filter))
                        sqlstr = sqlstr + " WHERE for_codice > 0";
                    else
                        sqlstr = sqlstr + " WHERE for_codice > 0 AND (" + filter + ")";

                    if (!string.IsNullOrWhiteSpace(quoted_query))
                        sqlstr += " AND (for_desc LIKE ? OR for_indirizzo LIKE ? OR for_citta LIKE ? OR for_piva LIKE ? OR for_codfis LIKE ? OR for_tel LIKE ? OR for_cel LIKE ?  OR for_email LIKE ? OR TRIM(CAST(for_codice AS VARCHAR(15))) LIKE ?)";

                    // orderby is used only if it contains nothing but letters, digits, underscore,
                    // dot, comma and whitespace, e.g. "for_desc DESC, for_codice"; anything else,
                    // such as text with parentheses or quotes, silently falls back to ORDER BY
                    // for_codice.
                    if (string.IsNullOrWhiteSpace(orderby) || !Regex.IsMatch(orderby, @"^[A-Za-z0-9_.,\s]+$"))
                        sqlstr = sqlstr + " ORDER BY for_codice";
                    else
                        sqlstr = sqlstr + " ORDER BY " + orderby;

                    // Unlike the count query, top and skip are passed here, so the loop's
                    // RecordsTotal counts only the returned page.
                    cm.CommandText = DbUtils.QueryAdapt(sqlstr, top, skip);
                    // Clearing removes the nine parameters the count query may have left on this
                    // same command before they are added again for this text.
                    cm.Parameters.Clear();
                    if (!string.IsNullOrWhiteSpace(quoted_query))
                    {
                        cm.Parameters.Add("forp1", OdbcType.VarChar).Value = quoted_query;
                        cm.Parameters.Add("forp2", OdbcType.VarChar).Value = quoted_query;
                        cm.Parameters.Add("forp3", OdbcType.VarChar).Value = quoted_query;
                        cm.Parameters.Add("forp4", OdbcType.VarChar).Value = quoted_query;
                        cm.Parameters.Add("forp5", OdbcType.VarChar).Value = quoted_query;
                        cm.Parameters.Add("forp6", OdbcType.VarChar).Value = quoted_query;
                        cm.Parameters.Add("forp7", OdbcType.VarChar).Value = quoted_query;
                        cm.Parameters.Add("forp8", OdbcType.VarChar).Value = quoted_query;
                        cm.Parameters.Add("forp9", OdbcType.VarChar).Value = quoted_query;
                    }

                    FacileJson<FornitoriDb> x = new FacileJson<FornitoriDb>();
                    OdbcDataReader dr = cm.ExecuteReader();
                    while (dr.Read())
                    {
                        FornitoriDb a = new FornitoriDb();
                        DbUtils.Initialize<FornitoriDb>(ref a);
                        // With a plain SELECT * the fields that only the joined query returns are
                        // passed as an exclusion list, so SqlRead does not look for them; with
                        // joined true nothing is excluded.
                        DbUtils.SqlRead<FornitoriDb>(ref dr, ref a, joined ? null : FornitoriDb.GetJoinExcludeFields());
                        if (x.Data == null)
                            x.Data = new List<FornitoriDb>();
                        x.Data.Add(a);
                        x.RecordsTotal += 1;
                    }
                    dr.Close();
                    cn.Close();

                    //Se era richiesto di mostrare il numero di record dobbiamo sovrascrivere
                    //il valore anche se la query è stata troncata ed 
                    //avevo già calcolato il numero reale dei record attesi
                    if (inlinecount) x.RecordsTotal = cnt_res;

                    // E.g. 250 matching suppliers with top=50 return 50 rows with RecordsTotal 250
                    // when inlinecount is set, and RecordsTotal 50 otherwise.
                    return x;
                }
            }
            catch (RsaException rsaex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException dbex)
            {
                int sqlError = 0;
                if (dbex.Errors.Count > 0)
                {
                    sqlError = dbex.Errors[0].NativeError;
                }
                RsaResponse r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlError, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException httpex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
        }

        // Get dati joined
        // http://<ip>:<port>/api/fornitori/getjoined?top=0&skip=0&orderby=&search=&filter=&inlinecount=false
        [HttpGet]
        [Route("api/fornitori/getjoined")]
        public FacileJson<FornitoriDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
        {
            // The incoming joined argument is ignored; the joined query is always requested.
            return Get(top, skip, orderby, search, filter, inlinecount, true);
        }

        /// <summary>
        /// Returns the supplier with the given code in a one-element envelope. When Search finds
        /// nothing, the envelope comes back with Data still null, not as a 404.
        /// </summary>
        [HttpGet]
        [Route("api/fornitori/get/{codice}")]
        [Route("api/fornitori/get/{codice}/{joined}")]
        [Route("api/fornitori/getbyid/{codice}")]
        public FacileJson<FornitoriDb> Get(int codice, bool joined = false)
        {
            try
            {
                FacileJson<FornitoriDb> x = new FacileJson<FornitoriDb>();
                FornitoriDb a = new FornitoriDb();
                // cm starts null and this method opens no connection of its own; the lookup runs
                // entirely through Search.
                OdbcCommand cm = null;
                if (FornitoriDb.Search(ref cm, codice, ref a, joined))
                {
                    if (x.Data == null)
                        x.Data = new List<FornitoriDb>();
                    x.Data.Add(a);
                    x.RecordsTotal += 1;
                }
                return x;
            }
            catch (RsaException rsaex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException dbex)
            {
                int sqlError = 0;
                if (dbex.Errors.Count > 0)
                {
                    sqlError = dbex.Errors[0].NativeError;
                }
                RsaResponse r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlError, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException httpex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
        }

        [HttpGet]
        public FacileJson<FornitoriDb> GetJoinedById(int id)
        {
            // Always requests the joined record for the given code.
            return Get(id, true);
        }

        /// <summary>
        /// Export for synchronization. With a date it returns rows whose for_last_update is at or
        /// after it, ordered by that timestamp; without one it returns all rows ordered by code.
        /// limit and offset go to QueryAdapt, and unlike the list read there is no for_codice &gt;
        /// 0 condition.
        /// </summary>
        [HttpGet]
        [Route("api/fornitori/getforsync")]
        [Route("api/fornitori/getforsync/{limit}")]
        [Route("api/fornitori/getforsync/{limit}/{offset}")]
        [Route("api/fornitori/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<FornitoriDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            FacileJson<FornitoriDb> x = new FacileJson<FornitoriDb>();
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();

                    OdbcCommand cm = new OdbcCommand() { Connection = cn };
                    if (data.HasValue)
                    {
                        // The >= comparison includes rows updated exactly at the given instant, so
                        // reusing the last timestamp received returns that row again.
                        cm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.fornito1 WHERE for_last_update >= ? ORDER BY for_last_update", limit, offset);
                        cm.Parameters.Clear();
                        cm.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        cm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.fornito1 ORDER BY for_codice", limit, offset);
                        cm.Parameters.Clear();
                    }

                    OdbcDataReader dr = cm.ExecuteReader();
                    while (dr.Read())
                    {
                        FornitoriDb a = new FornitoriDb();
                        // No Initialize call precedes SqlRead here, unlike the list read;
                        // join-only fields are excluded because the query is a plain SELECT *.
                        DbUtils.SqlRead<FornitoriDb>(ref dr, ref a, FornitoriDb.GetJoinExcludeFields());
                        if (x.Data == null)
                            x.Data = new List<FornitoriDb>();
                        x.Data.Add(a);
                        x.RecordsTotal += 1;
                    }
                    dr.Close();
                    cn.Close();
                }

            }
            catch (RsaException rsaex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException dbex)
            {
                int sqlError = 0;
                if (dbex.Errors.Count > 0)
                {
                    sqlError = dbex.Errors[0].NativeError;
                }
                RsaResponse r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlError, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException httpex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            return x;
        }

        // Import dati da sincronizza

        [HttpPost]
        [Route("api/fornitori/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody]FacileJson<FornitoriDb> value)
        {
            // Bulk import from sync. Each incoming supplier is written with DB_BULK_INS using its
            // own for_codice, and one TableSync entry per record reports its code and, on failure,
            // the error, so one bad record does not stop the rest.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            // The declared RecordsTotal must equal the number of records sent; e.g. RecordsTotal 3
            // with 2 records is rejected with 400 before any database work. These checks sit
            // outside the try, so such rejections are not logged.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            FacileJson<TableSync> x = new FacileJson<TableSync>();
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();

                    OdbcCommand cm = new OdbcCommand() { Connection = cn };
                    foreach (FornitoriDb forn in value.Data)
                    {
                        FornitoriDb a = forn;

                        TableSync r = new TableSync();
                        // The result entry carries the incoming code, so the caller can match
                        // outcomes to the records it sent.
                        r.codice = a.for_codice;
                        try
                        {
                            object res = null;
                            // All records share one command on the open connection; this SqlWrite
                            // overload takes cm, unlike the ones used by Post, Put, Patch and
                            // Delete.
                            DbUtils.SqlWrite<FornitoriDb, object>(ref cm, FornitoriDb.Write, DbMessage.DB_BULK_INS, ref a, ref res);
                        }
                        catch (RsaException rsaex)
                        {
                            // The error is stored on this record's result instead of being
                            // rethrown, so the loop moves on to the next supplier.
                            r.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                        }
                        catch (OdbcException dbex)
                        {
                            int sqlError = 0;
                            if (dbex.Errors.Count > 0)
                            {
                                sqlError = dbex.Errors[0].NativeError;
                            }
                            r.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlError, dbex.Message, dbex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            r.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // finally adds the entry whether the write succeeded or failed, giving
                            // exactly one TableSync per input record, in input order.
                            if (x.Data == null)
                                x.Data = new List<TableSync>();
                            x.Data.Add(r);
                            x.RecordsTotal += 1;
                        }
                    }
                    cn.Close();
                }
            }
            catch (RsaException rsaex)
            {
                // Only failures outside the per-record handling, such as opening the connection,
                // reach these handlers and fail the whole request.
                RsaResponse r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException dbex)
            {
                int sqlError = 0;
                if (dbex.Errors.Count > 0)
                {
                    sqlError = dbex.Errors[0].NativeError;
                }
                RsaResponse r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlError, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException httpex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            return x;
        }

        /// <summary>
        /// Inserts new suppliers and ignores any for_codice sent. Codes are assigned consecutively
        /// from the current maximum, within the configured range if one is set, names are
        /// upper-cased and trimmed, and each inserted row is read back joined into the response.
        /// </summary>
        public FacileJson<FornitoriDb> Post([FromBody]FacileJson<FornitoriDb> value)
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

            FacileJson<FornitoriDb> x = new FacileJson<FornitoriDb>();
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand() { Connection = cn };

                    // Calcolo del prossimo id per il fornitore
                    if (DbUtils.GetImpoOptions().dit_for_start != 0 || DbUtils.GetImpoOptions().dit_for_stop != 0)
                    {
                        // Same range-limited maximum as in Blank.
                        cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(for_codice),0) as codice FROM admin.fornito1 WHERE for_codice >= ? AND for_codice < ?");
                        cm.Parameters.Clear();
                        cm.Parameters.Add("@start", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_for_start;
                        cm.Parameters.Add("@atop", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_for_stop;
                    }
                    else
                    {
                        cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(for_codice),0) as codice FROM admin.fornito1");
                    }
                    // The maximum is read once before the loop; codes for later records are
                    // derived in memory, not queried again.
                    long nextCodiceFornitore = Convert.ToInt64(cm.ExecuteScalar());
                    // A range with no suppliers yields 0, which becomes start minus 1 so that the
                    // first insert gets start; e.g. start 1000 gives 999 here and 1000 for the
                    // first record.
                    if (nextCodiceFornitore < DbUtils.GetImpoOptions().dit_for_start)
                        nextCodiceFornitore = DbUtils.GetImpoOptions().dit_for_start - 1;
                    foreach (FornitoriDb forn in value.Data)
                    {
                        object res = null;
                        FornitoriDb a = forn;

                        // E.g. an existing maximum of 120 and three valid records gives codes 121,
                        // 122 and 123.
                        a.for_codice = (int)(nextCodiceFornitore + 1);
                        // Names are stored upper-case and trimmed, e.g. " alfa spa " becomes "ALFA
                        // SPA"; a null rag_soc1 is first turned into an empty string.
                        a.for_rag_soc1 = (a.for_rag_soc1 ?? string.Empty).ToUpper().Trim();
                        a.for_rag_soc2 = a.for_rag_soc2.ToUpper().Trim();
                        // For a blank rag_soc1, a single-record request fails with 400 through the
                        // HttpResponseException handler. In a batch the record is skipped, and
                        // since the counter has not advanced, the next record takes the code this
                        // one would have had.
                        if (string.IsNullOrWhiteSpace(a.for_rag_soc1))
                        {
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ragione Sociale 1");
                            else
                                continue;
                        }

                        // The counter advances only after this insert returns; any exception from
                        // it ends the whole request through the handlers below.
                        DbUtils.SqlWrite<FornitoriDb, object>(FornitoriDb.Write, DbMessage.DB_INSERT, ref a, ref res);
                        nextCodiceFornitore = a.for_codice;

                        // Search reuses cm and overwrites a with the joined stored record, so the
                        // response shows what the database holds rather than the request body.
                        if (FornitoriDb.Search(ref cm, a.for_codice, ref a, true))
                        {
                            if (x.Data == null)
                                x.Data = new List<FornitoriDb>();
                            x.Data.Add(a);
                            x.RecordsTotal += 1;
                        }
                    }
                    cn.Close();
                }
            }
            catch (RsaException rsaex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException dbex)
            {
                int sqlError = 0;
                if (dbex.Errors.Count > 0)
                {
                    sqlError = dbex.Errors[0].NativeError;
                }
                RsaResponse r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlError, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException httpex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            return x;
        }

        /// <summary>
        /// Full update of one supplier. Exactly one record is required, its for_codice must equal
        /// the id in the URL, and names are normalized before the row is written with DB_UPDATE and
        /// read back joined; a read-back miss yields 404.
        /// </summary>
        public FacileJson<FornitoriDb> Put(int id, [FromBody]FacileJson<FornitoriDb> value)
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
            // After the count check this enforces exactly one record: an empty list or several
            // records fail with 400.
            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }
            FacileJson<FornitoriDb> x = new FacileJson<FornitoriDb>();
            try
            {
                FornitoriDb a = value.Data[0];
                // The body cannot change the row's key: a mismatch such as id 5 with for_codice 6
                // is a 400.
                if (a.for_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }

                a.for_rag_soc1 = (a.for_rag_soc1 ?? string.Empty).ToUpper().Trim();
                a.for_rag_soc2 = a.for_rag_soc2.ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(a.for_rag_soc1))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ragione Sociale 1 vuota");
                }

                #region PROCESSAMENTO DATI SINGOLO RECORD
                object res = null;
                // The update runs before any existence check, so a missing id is only detected by
                // the read-back below.
                DbUtils.SqlWrite<FornitoriDb, object>(FornitoriDb.Write, DbMessage.DB_UPDATE, ref a, ref res);
                OdbcCommand cm = null;
                if (FornitoriDb.Search(ref cm, a.for_codice, ref a, true))
                {
                    if (x.Data == null)
                        x.Data = new List<FornitoriDb>();
                    x.Data.Add(a);
                    x.RecordsTotal += 1;
                }
                else
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                #endregion
            }
            catch (RsaException rsaex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException dbex)
            {
                int sqlError = 0;
                if (dbex.Errors.Count > 0)
                {
                    sqlError = dbex.Errors[0].NativeError;
                }
                RsaResponse r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlError, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException httpex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            return x;
        }

        /// <summary>
        /// Partial update. The stored record is loaded first (404 if absent), MapField copies
        /// fields from the single GenericJson item onto it, and the merged record is then
        /// validated, written with DB_UPDATE and returned joined.
        /// </summary>
        public FacileJson<FornitoriDb> Patch(int id, [FromBody]GenericJson value)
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

            FacileJson<FornitoriDb> x = new FacileJson<FornitoriDb>();
            try
            {
                FornitoriDb a = new FornitoriDb();
                OdbcCommand cm = null;
                // The record is loaded without the join and serves as the base onto which MapField
                // copies the patch fields.
                if (!FornitoriDb.Search(ref cm, id, ref a, false))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                DbUtils.MapField<FornitoriDb>(ref a, value.Data[0]);
                // The code is checked after mapping, so a patch carrying a different for_codice is
                // refused with 400.
                if (a.for_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }

                // Only rag_soc1 is normalized here; rag_soc2 is written as mapped.
                a.for_rag_soc1 = (a.for_rag_soc1 ?? string.Empty).ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(a.for_rag_soc1))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ragione Sociale 1 vuota");
                }

                #region PROCESSAMENTO DATI SINGOLO RECORD
                object res = null;
                DbUtils.SqlWrite<FornitoriDb, object>(FornitoriDb.Write, DbMessage.DB_UPDATE, ref a, ref res);
                // The command left by the first Search is dropped; the read-back starts from null,
                // as in Put.
                cm = null;
                if (FornitoriDb.Search(ref cm, a.for_codice, ref a, true))
                {
                    if (x.Data == null)
                        x.Data = new List<FornitoriDb>();
                    x.Data.Add(a);
                    x.RecordsTotal += 1;
                }
                else
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                #endregion
            }
            catch (RsaException rsaex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException dbex)
            {
                int sqlError = 0;
                if (dbex.Errors.Count > 0)
                {
                    sqlError = dbex.Errors[0].NativeError;
                }
                RsaResponse r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlError, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException httpex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            return x;
        }

        /// <summary>
        /// Deletes a supplier after loading it, so an unknown id returns 404 and the delete
        /// receives the full stored record rather than just the key.
        /// </summary>
        public void Delete(int id)
        {
            try
            {
                FornitoriDb a = new FornitoriDb();
                OdbcCommand cm = null;
                if (!FornitoriDb.Search(ref cm, id, ref a, false))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                object res = null;
                // A void Web API action answers 204 No Content when this returns without an
                // exception.
                DbUtils.SqlWrite<FornitoriDb, object>(FornitoriDb.Write, DbMessage.DB_DELETE, ref a, ref res);

            }
            catch (RsaException rsaex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException dbex)
            {
                int sqlError = 0;
                if (dbex.Errors.Count > 0)
                {
                    sqlError = dbex.Errors[0].NativeError;
                }
                RsaResponse r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlError, dbex.Message, dbex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (HttpResponseException httpex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
        }
    }
}
