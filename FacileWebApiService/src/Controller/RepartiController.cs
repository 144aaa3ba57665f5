/*
 * Serves HTTP endpoints over the admin.reparti table. Each endpoint either opens its own ODBC
 * connection from DbUtils.GetConnectionString or hands the work to RepartiDb.Search or
 * DbUtils.SqlWrite, and wraps the rows in FacileJson<RepartiDb>, whose Data list is created only
 * when the first record is added and whose RecordsTotal counts the records added. Reads map each
 * row through DbUtils.SqlRead; writes go through DbUtils.SqlWrite with RepartiDb.Write and a
 * DbMessage operation; single-code lookups go through RepartiDb.Search. New codes come from
 * MAX(rep_codice) plus one, both for the Blank template and for Post. All endpoints end in the
 * same handler chain, which turns RsaException, OdbcException and any other exception into a 500
 * carrying an RsaResponse and logs and rethrows an HttpResponseException; Delete also maps one
 * RsaException code to 403.
 */
using FacileWebApiService.Models;
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Net;
using Serilog;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// RepartiController
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*") ]
    public class RepartiController : RsaApiController
    {
        #region IHtpp
        /// <summary>
        /// Blank
        /// </summary>
        [HttpGet]
        public FacileJson<RepartiDb> Blank()
        {
            // Builds a template record whose only set field is the next free code. Nothing is
            // written here, so the code is not reserved and only reflects the table at the moment
            // of the query.
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = conn };
                    FacileJson<RepartiDb> json = new FacileJson<RepartiDb>();
                    // COALESCE turns the NULL that MAX yields on an empty table into 0, so the
                    // first suggested code is 1; with a highest existing code of 41 the template
                    // carries 42.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(rep_codice),0) as codice FROM admin.reparti");
                    OdbcDataReader reader = cmd.ExecuteReader();

                    // An aggregate without GROUP BY returns exactly one row, so this loop runs
                    // once and the response ends with a single record and RecordsTotal 1.
                    while (reader.Read())
                    {
                        RepartiDb rec = new RepartiDb
                        {
                            rep_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice"))
                        };

                        if (json.Data == null)
                        {
                            json.Data = new List<RepartiDb>();
                        }
                        json.Data.Add(rec);
                        json.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                    return json;
                }
            }

            #region catch
            catch (RsaException e)
            {
                // The RsaException's own GetError and GetStackTrace values are sent back in the
                // RsaResponse with status 500.
                RsaResponse cr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (OdbcException e)
            {
                int errCode = 0;
                // errCode stays 0 when the driver reported no error records; otherwise the native
                // code of the first error record is returned.
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }
                RsaResponse cr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (HttpResponseException e)
            {
                // This handler sits before the Exception handler so that an HttpResponseException
                // raised in the try keeps its own status. It is only logged, and the bare throw
                // rethrows it with its original stack.
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Any other failure becomes a GENERIC_EXCEPTION with code 0 and status 500.
                RsaResponse cr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            #endregion catch
        }

        /// <summary>
        /// Metodo HTTP GET per ottenere l'elenco dei Reparti disponibili
        /// </summary>
        /// <param name="top">Numero massimo di elementi da restituire</param>
        /// <param name="skip">Numero di elementi da saltare</param>
        /// <param name="orderby">Campo di ordinamento</param>
        /// <param name="search">Stringa di ricerca</param>
        /// <param name="filter">Filtro aggiuntivo</param>
        /// <param name="inlinecount">Se true, restituisce il conteggio totale</param>
        /// <returns>
        /// Un oggetto JSON contenente l'elenco dei Reparti <see cref="FacileJson{RepartiDb}"/> oppure un errore HTTP.
        /// </returns>
        [Route("api/reparti/get")]
        public FacileJson<RepartiDb> GetList(int top = 0, int skip = 0, string orderby = "",
            string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                // The filter text is appended as it stands into the WHERE clauses below, so it is
                // screened first. A hit raises an RsaException inside the try, and the handler at
                // the end of this method reports it as 500, not 400.
                if (filter.SqlDangerCheck())
                {
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                }
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<RepartiDb> json = new FacileJson<RepartiDb>();

                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand { Connection = conn };
                    // The search term is upper-cased and passed through SqlQuote once, then reused
                    // in both LIKE comparisons of both queries. It stays empty when search is
                    // blank, and in that case no search clause is added.
                    string searchEsc = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);
                    string queryBase;

                    // recordCount is filled only when inlinecount is true. Otherwise RecordsTotal
                    // ends up as the number of rows in the returned page.
                    long recordCount = 0;
                    if (inlinecount)
                    {
                        // The count query repeats the WHERE conditions of the data query built
                        // below, so the total refers to the same rows. A change to one set of
                        // conditions must be copied to the other.
                        queryBase = "SELECT COUNT(*) FROM admin.reparti";
                        if (string.IsNullOrWhiteSpace(filter))
                        {
                            // rep_codice > 0 leaves out rows with code 0 or below, both in the
                            // count and in the list.
                            queryBase += " WHERE rep_codice > 0";
                        }
                        else
                        {
                            queryBase += " WHERE rep_codice > 0 AND (" + filter + ")";
                        }
                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            // A row matches when its description or its code, cast to text and
                            // trimmed, satisfies the pattern. Post, Put and Patch store
                            // descriptions upper-cased, and the term is upper-cased too, so both
                            // sides of the description comparison are in the same case.
                            queryBase += " AND (rep_desc LIKE " + searchEsc + " OR TRIM(CAST(rep_codice AS VARCHAR(15))) LIKE " + searchEsc + ")";
                        }

                        cmd.CommandText = DbUtils.QueryAdapt(queryBase);
                        // Convert.ToInt64 accepts whatever numeric type the driver returns for
                        // COUNT(*).
                        recordCount = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                    // The data query is rebuilt from scratch with the same conditions, then gets
                    // its ORDER BY clause.
                    queryBase = "SELECT * FROM admin.reparti";
                    if (string.IsNullOrWhiteSpace(filter)) 
                    {
                        queryBase += " WHERE rep_codice > 0";
                    }
                    else
                    {
                        queryBase += " WHERE rep_codice > 0 AND (" + filter + ")";
                    }
                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        queryBase += " AND (rep_desc LIKE " + searchEsc + " OR TRIM(CAST(rep_codice AS VARCHAR(15))) LIKE " + searchEsc + ")";
                    }
                    if (string.IsNullOrWhiteSpace(orderby))
                    {
                        // When the client gives no orderby, rows are sorted by code, so repeated
                        // calls with different skip values walk the same order.
                        queryBase += " ORDER BY rep_codice";
                    }
                    else
                    {
                        // orderby is appended as raw SQL, so it is accepted only when
                        // IsOrderByList approves it; otherwise the request is refused with 400.
                        if (!orderby.IsOrderByList())
                        {
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Campo di ordinamento non valido");
                        }
                        queryBase += " ORDER BY " + orderby;
                    }

                    // Only the data query gets top and skip; the count query above was adapted
                    // without them, so its total covers every matching row, not just one page.
                    cmd.CommandText = DbUtils.QueryAdapt(queryBase, top, skip);
                    OdbcDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        RepartiDb rec = new RepartiDb();

                        // SqlRead fills rec from the current reader row. A new instance is created
                        // for each row, so every list entry is a separate object.
                        DbUtils.SqlRead(ref reader, ref rec);

                        // Data is created lazily, so a query with no rows returns Data null and
                        // RecordsTotal 0, or the inline count when one was requested.
                        if (json.Data == null)
                        {
                            json.Data = new List<RepartiDb>();
                        }
                        json.Data.Add(rec);
                        json.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                    if (inlinecount)
                    {
                        // With inlinecount the page size counted in the loop is replaced by the
                        // full total; for example, 250 matching rows with top 20 return 20 records
                        // and RecordsTotal 250.
                        json.RecordsTotal = recordCount;
                    }
                    return json;
                }
            }

            #region catch
            catch (RsaException e)
            {
                // This handler also receives the reserved-words RsaException raised by the filter
                // check at the start of the try.
                RsaResponse cr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (OdbcException e)
            {
                int errCode = 0;
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }
                RsaResponse cr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse cr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            #endregion catch
        }


        /// <summary>
        /// Metodo HTTP GET per ottenere un oggetto RepartiDb specifico 
        /// </summary>
        /// <param name="codice">Il codice dell'oggetto da dare</param>
        /// <returns>
        /// Un oggetto JSON contenente un oggetto di tipo <see cref="FacileJson{RepartiDb}"/> oppure un errore HTTP.
        /// </returns>
        [HttpGet]
        [Route("api/reparti/get/{codice}")]
        public FacileJson<RepartiDb> Get(int codice)
        {

            try
            {
                FacileJson<RepartiDb> json = new FacileJson<RepartiDb>();
                RepartiDb rec = new RepartiDb();
                // No connection is opened in this method; cmd is passed to Search as null by
                // reference.
                OdbcCommand cmd = null;

                // A missing code is not an error here. The response simply has Data null and
                // RecordsTotal 0, unlike Patch and Delete, which answer 404.
                if (RepartiDb.Search(ref cmd, codice, ref rec))
                {
                    if (json.Data == null)
                    {
                        json.Data = new List<RepartiDb>();
                    }
                    json.Data.Add(rec);
                    json.RecordsTotal++;
                }
                return json;
            }

            #region catch
            catch (RsaException e)
            {
                RsaResponse cr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (OdbcException e)
            {
                int errCode = 0;
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }
                RsaResponse cr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse cr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            #endregion catch
        }

        /// <summary>
        /// Metodo HTTP GET per ottenere una lista di oggetti RepartiDb da sincronizzare
        /// </summary>
        /// <param name="limit">Numero massimo di records da dare</param>
        /// <param name="offset">Offset per i records da dare</param>
        /// <param name="data">I records con data di aggiornamento uguale o superiore saranno dati</param>
        /// <returns>
        /// Un oggetto JSON contenente una lista di oggetti di tipo <see cref="FacileJson{RepartiDb}"/> oppure un errore HTTP.
        /// </returns>
        [HttpGet]
        [Route("api/reparti/getforsync")]
        [Route("api/reparti/getforsync/{limit}")]
        [Route("api/reparti/getforsync/{limit}/{offset}")]
        [Route("api/reparti/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<RepartiDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {

            // In path form the routes take limit, offset and data in that order, so a date given
            // as a path segment needs limit and offset before it.
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand { Connection = conn };
                    FacileJson<RepartiDb> json = new FacileJson<RepartiDb>();

                    // With a date, only rows changed at or after it are returned, oldest change
                    // first, so a later call with the newest timestamp received picks up from
                    // there. Without a date the whole table comes back ordered by code. Unlike
                    // GetList, neither query leaves out code 0 or below.
                    if (data.HasValue)
                    {
                        // The date is bound as a parameter. ODBC binds ? markers by position, so
                        // the name given to Add plays no part in the match.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.reparti WHERE rep_last_update >= ? ORDER BY rep_last_update", limit, offset);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;

                    }
                    else
                    {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.reparti ORDER BY rep_codice", limit, offset);
                        cmd.Parameters.Clear();
                    }
                    OdbcDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        RepartiDb rec = new RepartiDb();

                        // Each row is mapped by SqlRead into a fresh record, as in GetList.
                        DbUtils.SqlRead(ref reader, ref rec);

                        if (json.Data == null)
                        {
                            json.Data = new List<RepartiDb>();
                        }
                        json.Data.Add(rec);
                        json.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();

                    return json;
                }
            }

            #region catch
            catch (RsaException e)
            {
                RsaResponse cr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (OdbcException e)
            {
                int errCode = 0;
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }
                RsaResponse cr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse cr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            #endregion catch
        }


        /// <summary>
        /// Metodo HTTP POST per sincronizzare una serie di oggetti RepartiDb
        /// </summary>
        /// <param name="value">Un oggetto JSON contenente una lista di oggetti di tipo <see cref="FacileJson{RepartiDb}"/></param>
        /// <returns>
        /// Un oggetto JSON contenente una lista di <see cref="FacileJson{TableSync}"/>
        /// o un messaggio di errore HTTP.
        /// </returns>
        [HttpPost]
        [Route("api/reparti/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<RepartiDb> value)
        {

            // These checks run before the try, so their responses do not pass through the handlers
            // at the end of the method.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            // RecordsTotal must equal the length of the list; for example, three items sent with
            // RecordsTotal 2 are refused with 400.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    // One connection and one command are shared by every write in the loop.
                    OdbcCommand cmd = new OdbcCommand { Connection = conn };
                    FacileJson<TableSync> json = new FacileJson<TableSync>();

                    foreach (var item in value.Data)
                    {
                        RepartiDb rec = item;
                        // Each input record gets a TableSync entry carrying the code the client
                        // sent, so results can be matched back to the input.
                        TableSync synRes = new TableSync
                        {
                            codice = rec.rep_codice
                        };

                        // The inner handlers keep a failure on one record in that record's ex and
                        // let the loop go on with the next, so one bad row does not stop the
                        // batch.
                        try
                        {
                            object extraSqlArgs = null;
                            // Records are written with DB_BULK_INS under the codes the client
                            // sent, and their descriptions are not normalized, unlike Post, which
                            // assigns new codes and upper-cases descriptions.
                            DbUtils.SqlWrite(ref cmd, RepartiDb.Write, DbMessage.DB_BULK_INS, ref rec, ref extraSqlArgs);
                        }

                        #region CatchSinc
                        catch (RsaException e)
                        {
                            synRes.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                        }
                        catch (OdbcException e)
                        {
                            int errCode = 0;
                            if (e.Errors.Count > 0)
                            {
                                errCode = e.Errors[0].NativeError;
                            }
                            synRes.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                        }
                        catch (Exception e)
                        {
                            synRes.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                        }
                        #endregion CatchSinc
                        finally
                        {
                            // finally adds the entry whether the write succeeded or not, so the
                            // response holds one TableSync per input record, in input order;
                            // entries whose ex was never assigned are the ones written without
                            // error.
                            if (json.Data == null)
                            {
                                json.Data = new List<TableSync>();
                            }
                            json.Data.Add(synRes);
                            json.RecordsTotal++;
                        }
                    }

                    conn.Close();
                    return json;
                }
            }

            #region catch
            catch (RsaException e)
            {
                // The handlers from here on only see failures outside the per-record writes, such
                // as opening the connection.
                RsaResponse cr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (OdbcException e)
            {
                int errCode = 0;
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }
                RsaResponse cr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse cr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            #endregion catch
        }
        #endregion IHtpp


        #region IHttpCrud

        /// <summary>
        /// Metodo Http POST per inserire un nuovo oggetto RepartiDb
        /// </summary>
        /// <param name="value">Un oggetto JSON contenente una lista di oggetti <see cref="FacileJson{RepartiDb}"/></param>
        /// <returns>
        /// Un oggetto JSON contenete una linsta di  <see cref="FacileJson{RepartiDb}"/>
        /// o un messaggio di errore http.
        /// </returns>
        public FacileJson<RepartiDb> Post([FromBody] FacileJson<RepartiDb> value)
        {

            // These checks run before the try, so their 400 responses do not pass through the
            // handlers at the end of the method.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            // The declared RecordsTotal must match the number of items sent.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand { Connection = conn };

                    //prende l'ID 
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(rep_codice),0) FROM admin.reparti");
                    // The highest existing code, 0 on an empty table, seeds the numbering.
                    // Whatever codes the client sent are overwritten below.
                    long lastRepCodice = Convert.ToInt64(cmd.ExecuteScalar());
                    FacileJson<RepartiDb> json = new FacileJson<RepartiDb>();

                    foreach (RepartiDb item in value.Data)
                    {
                        object extraSqlArgs = null;
                        RepartiDb rec = item;

                        // Codes are handed out in sequence: with a highest stored code of 7, the
                        // first written record gets 8 and the next one 9.
                        rec.rep_codice = 1 + (int)lastRepCodice;
                        // null becomes an empty string, and the description is upper-cased and
                        // trimmed before the emptiness check, so a description of only spaces
                        // counts as empty.
                        rec.rep_desc = (rec.rep_desc ?? "").ToUpper().Trim();

                        // An empty description refuses a one-record request with 400, but in a
                        // batch that record is only skipped. lastRepCodice is not advanced on a
                        // skip, so the next record takes the code the skipped one would have had
                        // and no gap appears.
                        if (string.IsNullOrWhiteSpace(rec.rep_desc))
                        {
                            if (value.Data.Count == 1)
                            {
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            }
                            continue;
                        }



                        // rec is passed by ref, so lastRepCodice is read back from rec after the
                        // write. An exception on any record ends the whole request with an error
                        // response, and this method does not undo the records already written.
                        DbUtils.SqlWrite(ref cmd, RepartiDb.Write, DbMessage.DB_INSERT, ref rec, ref extraSqlArgs);
                        lastRepCodice = rec.rep_codice;

                        if (json.Data == null)
                        {
                            json.Data = new List<RepartiDb>();
                        }
                        // Only records that were written are added, so the response can hold fewer
                        // entries than the request when blank descriptions were skipped.
                        json.Data.Add(item);
                        json.RecordsTotal++;
                    }

                    conn.Close();
                    return json;
                }
            }

            #region catch
            catch (RsaException e)
            {
                RsaResponse cr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (OdbcException e)
            {
                int errCode = 0;
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }
                RsaResponse cr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse cr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            #endregion catch
        }

        /// <summary>
        /// Metodo Http PUT per modificare un nuovo oggetto RepartiDb
        /// </summary>
        /// <param name="id">L'id dell'oggetto da modificare</param>
        /// <param name="value">Un oggetto JSON contenente una lista di oggetti <see cref="FacileJson{RepartiDb}"/></param>
        /// <returns>
        /// Un oggetto JSON contenete una linsta di  <see cref="FacileJson{RepartiDb}"/>
        /// o un messaggio di errore http.
        /// </returns>
        public FacileJson<RepartiDb> Put(int id, [FromBody] FacileJson<RepartiDb> value)
        {
            // Validation happens before the try, as in Post.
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

            // PUT handles exactly one record; any other count is refused with 400, after the
            // count-consistency check.
            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            try
            {
                FacileJson<RepartiDb> json = new FacileJson<RepartiDb>();
                RepartiDb rec = value.Data[0];

                // The code in the URL and the code in the body must agree, so a PUT cannot move a
                // record to another code.
                if (rec.rep_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                // The description is normalized as in Post, so a value of only spaces is refused
                // with 400.
                rec.rep_desc = (rec.rep_desc ?? "").ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(rec.rep_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }

                object extraSqlArgs = null;
                // This overload of SqlWrite takes no command, and no connection is opened in this
                // method. Unlike Patch and Delete, there is no lookup first, so this method gives
                // no 404 for a missing code; the outcome is left to SqlWrite.
                DbUtils.SqlWrite(RepartiDb.Write, DbMessage.DB_UPDATE, ref rec, ref extraSqlArgs);

                if (json.Data == null)
                {
                    json.Data = new List<RepartiDb>();
                }
                // The response echoes the record as written, including the normalized description.
                json.Data.Add(rec);
                json.RecordsTotal++;

                return json;
            }

            #region catch
            catch (RsaException e)
            {
                RsaResponse cr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (OdbcException e)
            {
                int errCode = 0;
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }
                RsaResponse cr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse cr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            #endregion catch
        }

        /// <summary>
        /// Metodo Http PATCH per fare l'update di attributi di un nuovo oggetto RepartiDb
        /// </summary>
        /// <param name="id">L'id dell'oggetto da modificare</param>
        /// <param name="value">Un oggetto JSON contenente una lista di attributi e valori
        /// in cui il singolo elemento Data è una lista contenente un attributo ed un valore:
        /// quindi è una lostra di liste.</param>
        /// <returns>
        /// Un oggetto JSON contenete una linsta di  <see cref="FacileJson{RepartiDb}"/>
        /// o un messaggio di errore http.
        /// </returns>
        public FacileJson<RepartiDb> Patch(int id, [FromBody] GenericJson value)
        {
            // Validation happens before the try, as in Post and Put.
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

            // Data must hold exactly one entry: the attribute/value list applied to the record.
            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand { Connection = conn };

                    FacileJson<RepartiDb> json = new FacileJson<RepartiDb>();
                    RepartiDb rec = new RepartiDb();

                    // The stored row is loaded first so that fields the patch does not name keep
                    // their stored values; a missing code answers 404.
                    if (!RepartiDb.Search(ref cmd, id, ref rec))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    }

                    // MapField lays the supplied attributes over the loaded record.
                    DbUtils.MapField(ref rec, value.Data[0]);
                    // The check comes after mapping, so a patch that tries to change rep_codice
                    // itself is refused; for example, a PATCH on id 5 that sets rep_codice to 6
                    // gets 400.
                    if (rec.rep_codice != id)
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                    }
                    // The description is normalized even when the patch did not touch it, so a
                    // stored value with lower-case letters or outer spaces is rewritten
                    // upper-cased and trimmed.
                    rec.rep_desc = (rec.rep_desc ?? "").ToUpper().Trim();
                    if (string.IsNullOrWhiteSpace(rec.rep_desc))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                    }

                    object extraSqlArgs = null;
                    // The lookup and the update share one command and one connection.
                    DbUtils.SqlWrite(ref cmd, RepartiDb.Write, DbMessage.DB_UPDATE, ref rec, ref extraSqlArgs);

                    if (json.Data == null)
                    {
                        json.Data = new List<RepartiDb>();
                    }
                    json.Data.Add(rec);
                    json.RecordsTotal++;

                    conn.Close();
                    return json;
                }
            }

            #region catch
            catch (RsaException e)
            {
                RsaResponse cr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (OdbcException e)
            {
                int errCode = 0;
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }
                RsaResponse cr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse cr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            #endregion catch
        }


        /// <summary>
        /// Metodo Http DELETE per cancellare un oggetto RepartiDb
        /// </summary>
        /// <param name="id">L'id dell'oggetto da modificare</param>
        /// <returns>
        /// Nessun risultato se va bene
        /// oppure un messaggio di errore http.
        /// </returns>
        public void Delete(int id)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand { Connection = conn };
                    RepartiDb rec = new RepartiDb();

                    // Existence is checked first, so a missing code answers 404 before any delete
                    // is tried.
                    if (!RepartiDb.Search(ref cmd, id, ref rec))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    }

                    object extraSqlArgs = null;
                    // The record loaded by Search, not just the id, is passed to the DB_DELETE
                    // write.
                    DbUtils.SqlWrite(ref cmd, RepartiDb.Write, DbMessage.DB_DELETE, ref rec, ref extraSqlArgs);

                    conn.Close();
                }
            }

            #region catch
            catch (RsaException e)
            {
                // An RsaException carrying CancelErr becomes 403 Forbidden with the same kind of
                // RsaResponse body; any other RsaException stays 500.
                if (e.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse crf = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, crf);
                }
                RsaResponse cr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (OdbcException e)
            {
                int errCode = 0;
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }
                RsaResponse cr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                // As in the other endpoints, any remaining failure becomes a GENERIC_EXCEPTION
                // with status 500.
                RsaResponse cr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, cr);
            }
            #endregion catch
        }

        #endregion IHttpCrud
    }
}
