/*
 * Serves REST access to the admin.commesse table over ODBC: it lists records, fetches one,
 * proposes the next code, pages batches for synchronisation, and inserts, replaces, patches and
 * deletes records. Reads build SQL here and page it through DbUtils.QueryAdapt; when joined they
 * pull client fields from admin.clienti1 through CommesseDb.GetJoinQuery. Writes go through
 * DbUtils.SqlWrite with CommesseDb.Write, and single-record lookups go through CommesseDb.Search.
 * Every action maps failures alike: RsaException, OdbcException and any other exception become a
 * 500 carrying an RsaResponse. An HttpResponseException already built inside the try, such as a
 * 400 or 404, is logged and rethrown with its own status. Delete alone turns a cancel error into
 * 403.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;


namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Any origin, header and method may call these actions across origins.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class CommesseController : RsaApiController
    {
        /// <summary>
        /// Proposes the next code without reserving it: the single row of MAX(cms_codice) plus one,
        /// so an empty table gives 1 and a table whose top code is 41 gives 42. Nothing is written,
        /// so two calls before an insert return the same number; Post assigns its own codes
        /// regardless.
        /// </summary>
        [HttpGet]
        public FacileJson<CommesseDb> Blank()
        {
            FacileJson<CommesseDb> resp = new FacileJson<CommesseDb>();
            try
            {
                // Each call opens its own ODBC connection from DbUtils.GetConnectionString, and
                // the using block disposes it even when a query throws before the explicit Close.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand command = new OdbcCommand();
                    command.Connection = conn;
                    // COALESCE turns the NULL that MAX returns on an empty table into 0, so
                    // GetInt32 below never meets a null.
                    command.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(cms_codice),0) as codice FROM admin.commesse");
                    OdbcDataReader reader = command.ExecuteReader();
                    // The aggregate yields exactly one row, so Data ends with a single record.
                    while (reader.Read())
                    {
                        CommesseDb toReturn = new()
                        {
                            cms_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice"))
                        };

                        if (resp.Data == null) { resp.Data = new List<CommesseDb>(); }
                        resp.Data.Add(toReturn);
                        resp.RecordsTotal++;

                    }
                    reader.Close();
                    conn.Close();
                }
            }
            catch (RsaException rex)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbce)
            {
                int error = 0;
                // Only the first ODBC error's native code is reported; when the exception lists no
                // errors the code stays 0.
                if (odbce.Errors.Count > 0) error = odbce.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException hc)
            {
                // Responses built with CreateHttpResponseException inside the try land here rather
                // than in the generic branch below, so their own status reaches the client. This
                // branch must stay before catch (Exception) or they would be rewrapped as a 500.
                Log.Error("Generata HttpResponseException non gestita : " + hc.GetType().FullName + ": " + hc.Message + "\n" + hc.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            return resp;
        }
        /// <summary>
        /// Lists records with code above 0, optionally joined to clients, filtered, searched,
        /// ordered and paged. With inlinecount the unpaged total replaces RecordsTotal so a client
        /// can page. The count query and the data query repeat the same WHERE rules and must be
        /// changed together, or the total will disagree with the rows.
        /// </summary>
        [HttpGet]
        [Route("api/commesse/get")]
        public FacileJson<CommesseDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
        {
            try
            {
                // filter is raw SQL appended into both WHERE clauses, so it is screened by
                // SqlDangerCheck first. A rejected filter throws RsaException, which the handler
                // below reports as a 500 carrying ReservedWordsErr.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<CommesseDb> resp = new FacileJson<CommesseDb>();
                    conn.Open();
                    OdbcCommand command = new OdbcCommand();
                    command.Connection = conn;

                    // The search text is upper-cased and turned into one literal by SqlQuote. That
                    // same literal is then compared with LIKE against the description, the code as
                    // text and, when joined, the client description.
                    string oSearch = (string.IsNullOrWhiteSpace(search)) ? "" : search.ToUpper().SqlQuote(true, true, true);
                    //la prima query conta gli elementi cui si applica search e (eventuale) filter : 
                    string countQuery;
                    long count = 0;
                    if (inlinecount)
                    {
                        if (joined)
                        {
                            // The join in the count exists so the search can reach cli_desc. Being
                            // a LEFT JOIN, it keeps jobs whose cms_cli has no matching client.
                            countQuery = @"
							SELECT COUNT(*) 
							FROM admin.commesse
							LEFT JOIN admin.clienti1 ON cms_cli = cli_codice";
                        } else
                        {
                            countQuery = @"SELECT COUNT(*) FROM admin.commesse";
                        }
                        if (string.IsNullOrWhiteSpace(filter))
                        {
                            countQuery += " WHERE cms_codice > 0";
                        } else
                        {
                            // The filter is wrapped in parentheses so an OR inside it cannot
                            // escape the cms_codice > 0 condition; records with code 0 or below
                            // are never counted or returned.
                            countQuery += " WHERE cms_codice > 0 AND (" + filter + ")";
                        }
                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            if (!joined)
                            {
                                // Casting the code to text lets the same LIKE literal that matches
                                // descriptions also match codes, so searching 12 can find code 12.
                                countQuery += " AND (cms_desc LIKE " + oSearch + " OR TRIM(CAST(cms_codice AS VARCHAR(15))) LIKE " + oSearch + ")";
                            } else
                            {
                                countQuery += " AND (cms_desc LIKE " + oSearch + " OR TRIM(CAST(cms_codice AS VARCHAR(15))) LIKE " + oSearch + " OR cli_desc LIKE " + oSearch + ")";
                            }

                        }
                        command.CommandText = DbUtils.QueryAdapt(countQuery);
                        // The count ignores top and skip, so with 57 matches and top=10 it still
                        // returns 57.
                        count = Convert.ToInt64(command.ExecuteScalar());

                    }

                    //la seconda query recupera i dati veri e propri : 
                    string dataQuery = (joined) ?  CommesseDb.GetJoinQuery() : "SELECT * FROM admin.commesse";
                    // The WHERE rules below repeat the count query's exactly. Joined reads start
                    // from CommesseDb.GetJoinQuery, which has to expose cli_desc because the
                    // joined search refers to it.
                    if (string.IsNullOrWhiteSpace(filter))
                    {
                        dataQuery += " WHERE cms_codice > 0";
                    } else
                    {
                        dataQuery += " WHERE cms_codice > 0 AND (" + filter + ")";
                    }
                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        if (!joined)
                        {
                            dataQuery += " AND (cms_desc LIKE " + oSearch + " OR TRIM(CAST(cms_codice AS VARCHAR(15))) LIKE " + oSearch + ")";
                        } else
                        {
							dataQuery += " AND (cms_desc LIKE " + oSearch + " OR TRIM(CAST(cms_codice AS VARCHAR(15))) LIKE " + oSearch + " OR cli_desc LIKE " + oSearch + ")";
						}
                    }
                    if (string.IsNullOrWhiteSpace(orderby))
                    {
                        // Without orderby the list is ordered by code, giving a fixed order for
                        // skip-based paging.
                        dataQuery += " ORDER BY cms_codice";
                    } else
                    {
                        // orderby is appended as SQL, so it must be a comma list of names made of
                        // letters, digits, underscores and dots, each with optional ASC or DESC.
                        // For example, 'cms_desc DESC, cms_codice' passes, while 'cms_desc + 1'
                        // fails and yields a 400 that goes out through the HttpResponseException
                        // branch.
                        if (!Regex.IsMatch(orderby, @"^\s*\w[\w.]*(\s+(ASC|DESC))?(\s*,\s*\w[\w.]*(\s+(ASC|DESC))?)*\s*$", RegexOptions.IgnoreCase)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                        dataQuery += " ORDER BY " + orderby;
                    }
                    // Only the data query gets top and skip through QueryAdapt; the count stays
                    // unpaged.
                    command.CommandText = DbUtils.QueryAdapt(dataQuery, top, skip);
                    OdbcDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        CommesseDb toReturn = new();
                        // The plain query reads admin.commesse alone, so the fields named by
                        // GetJoinExcludeFields are passed for exclusion. A joined read passes null
                        // instead.
                        DbUtils.SqlRead<CommesseDb>(ref reader,ref toReturn, joined?null: CommesseDb.GetJoinExcludeFields());
                        // Data stays null when no row matches, and RecordsTotal then stays 0.
                        if (resp.Data == null) { resp.Data = new List<CommesseDb>(); }
                        resp.Data.Add(toReturn);
                        resp.RecordsTotal++;

                    }
                    reader.Close();
                    conn.Close();
                    if (inlinecount)
                    {
                        // With inlinecount the per-row tally is replaced by the unpaged count.
                        // Without it, RecordsTotal is just the number of rows on this page.
                        resp.RecordsTotal = count;
                    }
                    return resp;
                }
            }
            catch (RsaException rex)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbce)
            {
                int error = 0;
                if (odbce.Errors.Count > 0) error = odbce.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException hc)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hc.GetType().FullName + ": " + hc.Message + "\n" + hc.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
        }

		/// <summary>
		/// Same list with joined defaulting to true; a caller can still pass joined=false and get
		/// the plain list.
		/// </summary>
		[HttpGet]
		[Route("api/commesse/getjoined")]
		public FacileJson<CommesseDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = true)
        {
            return GetList(top, skip, orderby, search, filter, inlinecount, joined);
        }


        /// <summary>
        /// Fetches one record by code through CommesseDb.Search, joined when asked. A missing code
        /// is not an error here: the reply comes back with Data null and RecordsTotal 0, unlike
        /// Patch and Delete, which answer 404.
        /// </summary>
        [HttpGet]
        [Route("api/commesse/get/{codice}")]
        [Route("api/commesse/get/{codice}/{joined}")]
        public FacileJson<CommesseDb> Get(int codice, bool joined = false)
        {
            try
            {
                FacileJson<CommesseDb> resp = new FacileJson<CommesseDb>();
                CommesseDb toReturn = new CommesseDb();
                OdbcCommand cmd = null;
                if (CommesseDb.Search(ref cmd, codice, ref toReturn, joined))
                {
                    if (resp.Data == null) { resp.Data = new List<CommesseDb>(); }
                    resp.Data.Add(toReturn);
                    resp.RecordsTotal++;
                }
                return resp;

            }
            catch (RsaException rex)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbce)
            {
                int error = 0;
                if (odbce.Errors.Count > 0) error = odbce.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException hc)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hc.GetType().FullName + ": " + hc.Message + "\n" + hc.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
        }

        [HttpGet]
        [Route("api/commesse/getjoined/{codice}")]
        public FacileJson<CommesseDb> GetJoined(int codice)
        {
            return Get(codice, true);
        }

        /// <summary>
        /// Pages records for synchronisation, always through the join query. With a date, only rows
        /// whose cms_last_update is on or after it are read, ordered by that column so successive
        /// limit/offset pages move forward in time. Without a date, every row is read in code
        /// order. Unlike GetList, there is no cms_codice &gt; 0 condition here.
        /// </summary>
        [HttpGet]
        [Route("api/commesse/getforsync")]
        [Route("api/commesse/getforsync/{limit}")]
        [Route("api/commesse/getforsync/{limit}/{offset}")]
        [Route("api/commesse/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<CommesseDb> GetForSync(int limit = 0, int offset = 0, DateTime? data=null)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    FacileJson<CommesseDb> toReturn = new FacileJson<CommesseDb>();
                    if (data.HasValue)
                    {
                        // The date is bound as an ODBC positional parameter matched to the ? by
                        // position. Clearing first leaves exactly one parameter on the command.
                        cmd.CommandText = DbUtils.QueryAdapt(CommesseDb.GetJoinQuery()+@" WHERE cms_last_update >= ? ORDER BY cms_last_update", limit, offset);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    } else
                    {
                        cmd.CommandText = DbUtils.QueryAdapt(CommesseDb.GetJoinQuery() + @" ORDER BY cms_codice", limit, offset);
						cmd.Parameters.Clear();
					}

                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
						CommesseDb resp = new CommesseDb();
						// No exclusion list is passed, since the join query is the source in both
						// branches.
						DbUtils.SqlRead<CommesseDb>(ref reader, ref resp);
						if (toReturn.Data == null) { toReturn.Data = new List<CommesseDb>(); }
                        toReturn.Data.Add(resp);
                        toReturn.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                    return toReturn;
                }
            }
            catch (RsaException rex)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbce)
            {
                int error = 0;
                if (odbce.Errors.Count > 0) error = odbce.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException hc)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hc.GetType().FullName + ": " + hc.Message + "\n" + hc.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
        }

        /// <summary>
        /// Writes a batch from a sync run with DB_BULK_INS under the codes it carries, unlike Post,
        /// which numbers records itself. Each record gets its own TableSync in the reply, in input
        /// order, with codice set and ex filled only when that record failed, so one bad record
        /// does not stop the rest.
        /// </summary>
        [HttpPost]
        [Route("api/commesse/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<CommesseDb> value)
        {
            // prima verifica : controllo null del data oggetto input :
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            // RecordsTotal must equal the number of records sent: a body claiming 3 with 2 in Data
            // is refused with 400 before any connection opens. These checks sit outside the try,
            // so they are not logged by the HttpResponseException branch.
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    FacileJson<TableSync> retValue = new FacileJson<TableSync>();
                    foreach (var iter in value.Data)
                    {
                        CommesseDb oIter = iter;
                        TableSync jResp = new TableSync();

                        jResp.codice = oIter.cms_codice;

                        try
                        {
                            object rId=null;
                            // This write is handed the command bound to the connection opened
                            // above, unlike the writes in Post, Put, Patch and Delete, which
                            // receive no command.
                            DbUtils.SqlWrite<CommesseDb, object>(ref cmd, CommesseDb.Write, DbMessage.DB_BULK_INS, ref oIter, ref rId);
                        }
                        catch (RsaException rex)
                        {
                            jResp.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
                        }
                        catch (OdbcException odbce)
                        {
                            int error = 0;
                            if (odbce.Errors.Count > 0) error = odbce.Errors[0].NativeError;
                            jResp.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbce.Message, odbce.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            jResp.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // finally adds the reply entry whether the write succeeded or not,
                            // keeping one entry for each input record.
                            if (retValue.Data == null) retValue.Data = new List<TableSync>();
                            retValue.Data.Add(jResp);
                            retValue.RecordsTotal++;
                        }
                    }
                    conn.Close();
                    return retValue;
                }
            }
            catch (RsaException rex)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbce)
            {
                int error = 0;
                if (odbce.Errors.Count > 0) error = odbce.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException hc)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hc.GetType().FullName + ": " + hc.Message + "\n" + hc.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }

        }

        /// <summary>
        /// Inserts new records and numbers them itself: the highest existing code is read once, and
        /// each written record takes the next number, whatever cms_codice the caller sent. A record
        /// whose description is blank after trimming is refused with 400 when it is the only one.
        /// In a larger batch such a record is skipped, so the reply may hold fewer records than
        /// were sent.
        /// </summary>
        public FacileJson<CommesseDb> Post([FromBody] FacileJson<CommesseDb> value)
        {
            // prima verifica : controllo null del data oggetto input :
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;


                    // Codes for the whole batch derive from this single MAX read; on an empty
                    // table it gives 0, and the first record becomes 1.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(cms_codice),0) FROM admin.commesse");

                    long lastCode = Convert.ToInt64(cmd.ExecuteScalar());
                    FacileJson<CommesseDb> retValue = new FacileJson<CommesseDb>();
                    foreach (var iter in value.Data)
                    {
						object rId = null;
						CommesseDb toWrite = iter;
                        // Example: the highest code is 7 and three records arrive, the second with
                        // a blank description. The first is written as 8. The second is given 9
                        // but skipped. Since lastCode only moves after a write, the third is also
                        // given 9 and written.
                        toWrite.cms_codice = (int)(lastCode + 1);
                        // Descriptions are stored upper-cased and trimmed; a null description
                        // stays null and counts as blank.
                        toWrite.cms_desc = toWrite.cms_desc?.ToUpper().Trim();
                        if (string.IsNullOrWhiteSpace(toWrite.cms_desc))
                        {
                            if (value.Data.Count == 1)
                            {
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            }
                        }else
                        {
                            // This write receives no command, so the connection opened above
                            // serves only the MAX read.
                            DbUtils.SqlWrite<CommesseDb, object>(CommesseDb.Write, DbMessage.DB_INSERT, ref toWrite, ref rId, true);
                            // lastCode follows the code just written, so the next record continues
                            // from it.
                            lastCode = toWrite.cms_codice;
                            if (retValue.Data == null) { retValue.Data = new List<CommesseDb>(); }
                            retValue.Data.Add(toWrite);
                            retValue.RecordsTotal++;
                        }
                        
                        
                    }
                    conn.Close();
                    return retValue;

                }
            }
            catch (RsaException rex)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbce)
            {
                int error = 0;
                if (odbce.Errors.Count > 0) error = odbce.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException hc)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hc.GetType().FullName + ": " + hc.Message + "\n" + hc.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
        }

        /// <summary>
        /// Replaces one record as sent. Exactly one record is accepted, its cms_codice must equal
        /// the id in the route, and its description must not be blank after trimming. The 400s
        /// raised inside the try are HttpResponseExceptions, so they are logged and keep their
        /// status. No lookup precedes the update.
        /// </summary>
        public FacileJson<CommesseDb> Put(int id, [FromBody] FacileJson<CommesseDb> value)
        {
            // prima verifica : controllo null del data oggetto input :
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // A body with two records and RecordsTotal 2 passes the previous check but is refused
            // here.
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
				object rId = null;
				CommesseDb oToWrite = value.Data[0];
                if (oToWrite.cms_codice!=id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                oToWrite.cms_desc = oToWrite.cms_desc?.ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(oToWrite.cms_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }else
                {
                    FacileJson<CommesseDb> toReturn = new FacileJson<CommesseDb>();
                    DbUtils.SqlWrite<CommesseDb, object>(CommesseDb.Write, DbMessage.DB_UPDATE, ref oToWrite, ref rId, true);
                    if (toReturn.Data == null) { toReturn.Data = new List<CommesseDb>(); }
                    toReturn.Data.Add(oToWrite);
                    toReturn.RecordsTotal++;
                    return toReturn;
                }
                
                
            }
            catch (RsaException rex)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbce)
            {
                int error = 0;
                if (odbce.Errors.Count > 0) error = odbce.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException hc)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hc.GetType().FullName + ": " + hc.Message + "\n" + hc.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
        }

        /// <summary>
        /// Updates part of a record: the stored record is loaded first, and a missing code answers
        /// 404. DbUtils.MapField then maps the body's first GenericJson record onto it, and the
        /// merged record is written back with DB_UPDATE.
        /// </summary>
        public FacileJson<CommesseDb> Patch(int id, [FromBody] GenericJson value)
        {
            // prima verifica : controllo null del data oggetto input :
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
                CommesseDb oToWrite = new CommesseDb();
                OdbcCommand cmd = null;
                if (!CommesseDb.Search(ref cmd, id, ref oToWrite))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                DbUtils.MapField<CommesseDb>(ref oToWrite, value.Data[0]);
                // The id is checked after mapping, so a body that sets cms_codice to another value
                // is refused with 400.
                if (oToWrite.cms_codice != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                oToWrite.cms_desc = oToWrite.cms_desc?.ToUpper().Trim();
                // The description rule applies to the merged record, not only to what the body
                // sent.
                if (string.IsNullOrWhiteSpace(oToWrite.cms_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }else
                {
                    FacileJson<CommesseDb> toReturn = new FacileJson<CommesseDb>();

                    object rId = null;
					DbUtils.SqlWrite<CommesseDb, object>(CommesseDb.Write, DbMessage.DB_UPDATE, ref oToWrite, ref rId, true);
					if (toReturn.Data == null) { toReturn.Data = new List<CommesseDb>(); }
                    toReturn.Data.Add(oToWrite);
                    toReturn.RecordsTotal++;
                    return toReturn;
                }
                
                
            }
            catch (RsaException rex)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (OdbcException odbce)
            {
                int error = 0;
                if (odbce.Errors.Count > 0) error = odbce.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException hc)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hc.GetType().FullName + ": " + hc.Message + "\n" + hc.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
        }

        /// <summary>
        /// Deletes one record after confirming it exists, and a missing code answers 404. The
        /// record loaded by Search is the one handed to the delete, and nothing is returned on
        /// success.
        /// </summary>
        public void Delete(int id)
        {
            try
            {
                CommesseDb oToDel = new CommesseDb();
                OdbcCommand cmd = null;
                if (!CommesseDb.Search(ref cmd, id, ref oToDel))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }else
                {
					object rId = null;
					DbUtils.SqlWrite<CommesseDb, object>(CommesseDb.Write, DbMessage.DB_DELETE, ref oToDel, ref rId);

				}
                
            }
            catch (RsaException rex)
            {
                RsaResponse ex;
                // An RsaException carrying CancelErr becomes 403 Forbidden; every other
                // RsaException stays a 500.
                if (rex.ErrorCode == RsaException.CancelErr)
                {
                    ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, ex);
                }
                ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);

            }
            catch (OdbcException odbce)
            {
                int error = 0;
                if (odbce.Errors.Count > 0) error = odbce.Errors[0].NativeError;
                RsaResponse ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbce.Message, odbce.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }
            catch (HttpResponseException hc)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hc.GetType().FullName + ": " + hc.Message + "\n" + hc.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex);
            }

        }
    }
}
