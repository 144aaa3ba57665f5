/*
 * Exposes read, create, update, delete and sync endpoints for the rows of the admin.cateco table,
 * each wrapped in a FacileJson envelope that carries a Data list and a RecordsTotal count. The
 * list, sync and insert actions open their own ODBC connection and build SQL text with
 * DbUtils.QueryAdapt. Single-record lookups go through CatEcoDb.Search, and writes go through
 * DbUtils.SqlWrite with CatEcoDb.Write and a DbMessage operation code. New codes are
 * MAX(eco_codice)+1, read when the request runs. Every action turns RsaException, OdbcException
 * and other exceptions into a 500 response carrying an RsaResponse, and logs then rethrows
 * HttpResponseException unchanged.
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
    /// Cross-origin calls are accepted from any origin, with any header and any HTTP method, for
    /// every action in this controller.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class CatEcoController : RsaApiController
    {

        /// <summary>
        /// Returns one template record whose eco_codice is the next free code, for a client to
        /// prefill a new entry; nothing is written to the table.
        /// </summary>
        [HttpGet]
        public FacileJson<CatEcoDb> Blank()
        {
            try
            {
                // Each action that opens a connection disposes it through using, so it is released
                // even when an exception leaves the block.
                using (OdbcConnection oConn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    FacileJson<CatEcoDb> retVal = new FacileJson<CatEcoDb>();

                    oConn.Open();

                    // COALESCE turns the NULL that MAX gives on an empty table into 0, so the
                    // proposed code starts at 1.
                    OdbcCommand oCmd = new OdbcCommand
                    {
                        Connection = oConn,
                        CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(eco_codice),0) as codice FROM admin.cateco", 0, 0)
                    };

                    // The aggregate yields exactly one row, so the loop body runs once: for a
                    // table whose highest code is 17 the template gets eco_codice 18.
                    OdbcDataReader dr = oCmd.ExecuteReader();

                    while (dr.Read())
                    {
                        CatEcoDb item = new CatEcoDb
                        {
                            eco_codice = 1 + dr.GetInt32(dr.GetOrdinal("codice"))
                        };

                        if (retVal.Data == null) retVal.Data = new List<CatEcoDb>();

                        retVal.Data.Add(item);
                        retVal.RecordsTotal++;
                    }
                    dr.Close();

                    oConn.Close();

                    return retVal;
                }
            }
            catch (RsaException exrsa)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exrsa.GetError(), exrsa.Message, exrsa.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (OdbcException exodbc)
            {
                int nativeCode = 0;

                // Only the native code of the first ODBC error is kept; with no errors in the
                // collection the code stays 0.
                if (exodbc.Errors.Count > 0) nativeCode = exodbc.Errors[0].NativeError;

                RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeCode, exodbc.Message, exodbc.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (HttpResponseException exhttp)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exhttp.GetType().FullName + ": " + exhttp.Message + "\n" + exhttp.StackTrace + "\n\n");

                throw;
            }
            catch (Exception ex)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
        }



        /// <summary>
        /// Paged, searchable list. top and skip go to QueryAdapt for paging, filter is a raw SQL
        /// condition, search is a text match on description or code, and inlinecount asks for the
        /// full match count.
        /// </summary>
        [HttpGet]
        [Route("api/cateco/get")]
        public FacileJson<CatEcoDb> GetList(int top = 0,
                                            int skip = 0,
                                            string orderby = "",
                                            string search = "",
                                            string filter = "",
                                            bool inlinecount = false)
        {
            try
            {
                // The filter text is appended to the WHERE clause as is, so SqlDangerCheck screens
                // it for reserved words first and fails the request with an RsaException, which
                // becomes a 500 below.
                if (filter.SqlDangerCheck()) throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection oConn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    FacileJson<CatEcoDb> retVal = new FacileJson<CatEcoDb>();

                    oConn.Open();

                    OdbcCommand oCmd = new OdbcCommand
                    {
                        Connection = oConn
                    };

                    // search is upper-cased before quoting, which makes the LIKE match
                    // descriptions stored in upper case, as Post, Put and Patch store them.
                    string SearchVal = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);

                    string ConditionStr;
                    long total = 0;
                    // The count query repeats the exact WHERE clause of the data query but without
                    // ORDER BY or paging. Any change to the conditions must be made in both
                    // places, or the count will stop matching the list.
                    if (inlinecount)
                    {
                        ConditionStr = "SELECT COUNT(*) FROM admin.cateco";
                        // eco_codice > 0 leaves out rows with a zero or negative code from both
                        // the count and the list.
                        ConditionStr = string.IsNullOrWhiteSpace(filter) ? ConditionStr + " WHERE eco_codice > 0" : ConditionStr + " WHERE eco_codice > 0 AND (" + filter + ")";
                        if (!string.IsNullOrWhiteSpace(search)) ConditionStr += " AND (eco_desc LIKE " + SearchVal + " OR TRIM(CAST(eco_codice AS VARCHAR(15))) LIKE " + SearchVal + ")";
                        oCmd.CommandText = DbUtils.QueryAdapt(ConditionStr, 0, 0);
                        total = Convert.ToInt64(oCmd.ExecuteScalar());
                    }

                    ConditionStr = "SELECT * FROM admin.cateco";
                    ConditionStr = string.IsNullOrWhiteSpace(filter) ? ConditionStr + " WHERE eco_codice > 0" : ConditionStr + " WHERE eco_codice > 0 AND (" + filter + ")";
                    if (!string.IsNullOrWhiteSpace(search)) ConditionStr += " AND (eco_desc LIKE " + SearchVal + " OR TRIM(CAST(eco_codice AS VARCHAR(15))) LIKE " + SearchVal + ")";

                    // Sort text is spliced into the SQL, so only letters, digits, underscore, dot,
                    // comma and whitespace are allowed: "eco_desc DESC, eco_codice" passes,
                    // "eco_desc;--" is rejected with 400. This check runs after the count query
                    // has already executed.
                    if (!string.IsNullOrWhiteSpace(orderby) && !Regex.IsMatch(orderby, @"^[A-Za-z0-9_\.,\s]+$")) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                    ConditionStr = string.IsNullOrWhiteSpace(orderby) ? ConditionStr + " ORDER BY eco_codice" : ConditionStr + " ORDER BY " + orderby;
                    // Paging is applied only here, through QueryAdapt, so the count above still
                    // covers every matching row.
                    oCmd.CommandText = DbUtils.QueryAdapt(ConditionStr, top, skip);

                    OdbcDataReader dr = oCmd.ExecuteReader();

                    while (dr.Read())
                    {
                        CatEcoDb item = new CatEcoDb();

                        // Each new item is reset through DbUtils.Initialize before SqlRead copies
                        // the current row's columns into it.
                        DbUtils.Initialize(ref item);
                        DbUtils.SqlRead(ref dr, ref item, null);

                        if (retVal.Data == null) retVal.Data = new List<CatEcoDb>();

                        retVal.Data.Add(item);
                        // RecordsTotal counts the returned rows here and is replaced below by the
                        // full count when inlinecount is set. For example, with top=10 and 35
                        // matches, Data holds 10 items and RecordsTotal becomes 35.
                        retVal.RecordsTotal++;
                    }
                    dr.Close();

                    oConn.Close();

                    if (inlinecount) retVal.RecordsTotal = total;

                    return retVal;
                }
            }
            catch (RsaException exrsa)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exrsa.GetError(), exrsa.Message, exrsa.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (OdbcException exodbc)
            {
                int nativeCode = 0;

                if (exodbc.Errors.Count > 0) nativeCode = exodbc.Errors[0].NativeError;

                RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeCode, exodbc.Message, exodbc.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (HttpResponseException exhttp)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exhttp.GetType().FullName + ": " + exhttp.Message + "\n" + exhttp.StackTrace + "\n\n");

                throw;
            }
            catch (Exception ex)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
        }


        /// <summary>
        /// Looks up one record by code. A missing code yields an envelope with null Data and
        /// RecordsTotal 0 rather than a 404, unlike Patch and Delete.
        /// </summary>
        [Route("api/cateco/get/{codice}")]
        public FacileJson<CatEcoDb> Get(int codice)
        {
            try
            {
                FacileJson<CatEcoDb> retVal = new FacileJson<CatEcoDb>();

                CatEcoDb item = new CatEcoDb();
                OdbcCommand oCmd = null;

                // Search receives a null command and fills item by reference, returning whether
                // the code was found.
                if (CatEcoDb.Search(ref oCmd, codice, ref item))
                {
                    if (retVal.Data == null) retVal.Data = new List<CatEcoDb>();

                    retVal.Data.Add(item);
                    retVal.RecordsTotal++;
                }

                return retVal;
            }
            catch (RsaException exrsa)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exrsa.GetError(), exrsa.Message, exrsa.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (OdbcException exodbc)
            {
                int nativeCode = 0;

                if (exodbc.Errors.Count > 0) nativeCode = exodbc.Errors[0].NativeError;

                RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeCode, exodbc.Message, exodbc.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (HttpResponseException exhttp)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exhttp.GetType().FullName + ": " + exhttp.Message + "\n" + exhttp.StackTrace + "\n\n");

                throw;
            }
            catch (Exception ex)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
        }


        #region Sync

        /// <summary>
        /// Feeds a sync client. With a date it returns rows whose eco_last_update is at or after
        /// that moment, oldest first; without one it returns the whole table by code. limit and
        /// offset page through either result.
        /// </summary>
        [HttpGet]
        [Route("api/cateco/getforsync")]
        [Route("api/cateco/getforsync/{limit}")]
        [Route("api/cateco/getforsync/{limit}/{offset}")]
        [Route("api/cateco/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<CatEcoDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (OdbcConnection oConn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    FacileJson<CatEcoDb> retVal = new FacileJson<CatEcoDb>();

                    oConn.Open();

                    OdbcCommand oCmd = new OdbcCommand
                    {
                        Connection = oConn
                    };

                    // Neither query has the eco_codice > 0 condition used by GetList, so sync also
                    // returns rows with a zero or negative code.
                    if (data.HasValue)
                    {
                        oCmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.cateco WHERE eco_last_update >= ? ORDER BY eco_last_update", limit, offset);
                        oCmd.Parameters.Clear();
                        // ODBC binds parameters by position to the ? marker, so the name "data"
                        // does not matter; the order of Add calls does.
                        oCmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        // Clearing leaves no stale parameter bound to a query that has no ?
                        // marker.
                        oCmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.cateco ORDER BY eco_codice", limit, offset);
                        oCmd.Parameters.Clear();
                    }


                    OdbcDataReader dr = oCmd.ExecuteReader();

                    while (dr.Read())
                    {
                        CatEcoDb item = new CatEcoDb();

                        DbUtils.SqlRead(ref dr, ref item, null);

                        if (retVal.Data == null) retVal.Data = new List<CatEcoDb>();

                        retVal.Data.Add(item);
                        retVal.RecordsTotal++;
                    }
                    dr.Close();

                    oConn.Close();

                    return retVal;
                }
            }
            catch (RsaException exrsa)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exrsa.GetError(), exrsa.Message, exrsa.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (OdbcException exodbc)
            {
                int nativeCode = 0;

                if (exodbc.Errors.Count > 0) nativeCode = exodbc.Errors[0].NativeError;

                RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeCode, exodbc.Message, exodbc.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (HttpResponseException exhttp)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exhttp.GetType().FullName + ": " + exhttp.Message + "\n" + exhttp.StackTrace + "\n\n");

                throw;
            }
            catch (Exception ex)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
        }

        /// <summary>
        /// Receives rows from a sync client and inserts each one as DB_BULK_INS, keeping the codes
        /// it was sent. It returns one TableSync per input row, in input order, carrying that row's
        /// code and, on failure, its error.
        /// </summary>
        [HttpPost]
        [Route("api/cateco/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody]FacileJson<CatEcoDb> value)
        {
            // These checks run before the try, so their 400 responses bypass the logging catch.
            // The envelope's RecordsTotal must equal the number of rows actually sent.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection oConn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    FacileJson<TableSync> retVal = new FacileJson<TableSync>();

                    oConn.Open();

                    OdbcCommand oCmd = new OdbcCommand
                    {
                        Connection = oConn
                    };

                    foreach (CatEcoDb value2 in value.Data)
                    {
                        CatEcoDb item = value2;

                        TableSync Risp = new TableSync();

                        Risp.codice = item.eco_codice;

                        // Failures are caught per row and stored in Risp.ex, so one bad row does
                        // not stop the rest. The finally block records a result for every row,
                        // successful or not.
                        try
                        {
                            object o = null;

                            // This overload is given the shared oCmd, which is tied to the open
                            // connection of this request.
                            DbUtils.SqlWrite<CatEcoDb, object>(ref oCmd, CatEcoDb.Write, DbMessage.DB_BULK_INS, ref item, ref o);
                        }
                        catch (RsaException exrsa)
                        {
                            Risp.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exrsa.GetError(), exrsa.Message, exrsa.GetStackTrace());
                        }
                        catch (OdbcException exodbc)
                        {
                            int nativeCode = 0;

                            if (exodbc.Errors.Count > 0) nativeCode = exodbc.Errors[0].NativeError;

                            Risp.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeCode, exodbc.Message, exodbc.StackTrace);
                        }
                        catch (Exception ex2)
                        {
                            Risp.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex2.Message, ex2.StackTrace);
                        }
                        finally
                        {
                            if (retVal.Data == null) retVal.Data = new List<TableSync>();

                            retVal.Data.Add(Risp);
                            retVal.RecordsTotal++;
                        }
                    }
                    oConn.Close();

                    return retVal;
                }
            }
            catch (RsaException exrsa)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exrsa.GetError(), exrsa.Message, exrsa.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (OdbcException exodbc)
            {
                int nativeCode = 0;

                if (exodbc.Errors.Count > 0) nativeCode = exodbc.Errors[0].NativeError;

                RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeCode, exodbc.Message, exodbc.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (HttpResponseException exhttp)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exhttp.GetType().FullName + ": " + exhttp.Message + "\n" + exhttp.StackTrace + "\n\n");

                throw;
            }
            catch (Exception ex)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
        }
        #endregion End sync


        // POST api/<controller>
        public FacileJson<CatEcoDb> Post([FromBody]FacileJson<CatEcoDb> value)
        {
            // RecordsTotal in the request must match the count of Data, as in the other write
            // actions.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            
            try
            {
                using (OdbcConnection oConn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    FacileJson<CatEcoDb> retVal = new FacileJson<CatEcoDb>();

                    oConn.Open();

                    OdbcCommand oCmd = new OdbcCommand
                    {
                        Connection = oConn,
                        CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(eco_codice),0) FROM admin.cateco", 0, 0)
                    };

                    // candidato holds the highest code in use; each inserted row takes the next
                    // one.
                    long candidato = Convert.ToInt64(oCmd.ExecuteScalar());

                    foreach (CatEcoDb value2 in value.Data)
                    {
                        object o = null;

                        CatEcoDb item = value2;
                        // The code is assigned before the description check, so a skipped blank
                        // row still has its object's code set. Example: highest code 41 and
                        // descriptions "a", " ", "b": "a" gets 42, the blank row is skipped, "b"
                        // gets 43.
                        item.eco_codice = 1 + (int)candidato;
                        item.eco_desc = (item.eco_desc ?? "").ToUpper().Trim();

                        if (string.IsNullOrWhiteSpace(item.eco_desc))
                        {
                            // A blank description fails the request with 400 only when it is the
                            // sole row; in a batch, blank rows are silently left out of both the
                            // insert and the response.
                            if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                        }
                        else
                        {
                            // This overload is not given oCmd. After the write, candidato is taken
                            // from item.eco_codice as SqlWrite leaves it, so the next row's code
                            // follows it.
                            DbUtils.SqlWrite(CatEcoDb.Write, DbMessage.DB_INSERT, ref item, ref o);
                            candidato = item.eco_codice;

                            if (retVal.Data == null) retVal.Data = new List<CatEcoDb>();

                            retVal.Data.Add(item);
                            retVal.RecordsTotal++;
                        }
                    }
                    oConn.Close();

                    return retVal;
                }
            }
            catch (RsaException exrsa)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exrsa.GetError(), exrsa.Message, exrsa.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (OdbcException exodbc)
            {
                int nativeCode = 0;

                if (exodbc.Errors.Count > 0) nativeCode = exodbc.Errors[0].NativeError;

                RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeCode, exodbc.Message, exodbc.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (HttpResponseException exhttp)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exhttp.GetType().FullName + ": " + exhttp.Message + "\n" + exhttp.StackTrace + "\n\n");

                throw;
            }
            catch (Exception ex)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
        }

        // PUT <controller>/5
        public FacileJson<CatEcoDb> Put(int id, [FromBody]FacileJson<CatEcoDb> value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // Exactly one row is accepted, after the count has been checked against RecordsTotal.
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                FacileJson<CatEcoDb> retVal = new FacileJson<CatEcoDb>();

                object o = null;

                CatEcoDb item = value.Data[0];
                // These 400 responses are thrown inside the try and pass through the
                // HttpResponseException catch, which logs them and keeps their status.
                if (item.eco_codice != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                item.eco_desc = (item.eco_desc ?? "").ToUpper().Trim();

                if (string.IsNullOrWhiteSpace(item.eco_desc)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                // No existence check is made before this DB_UPDATE; the row is returned as it
                // stands after SqlWrite.
                DbUtils.SqlWrite(CatEcoDb.Write, DbMessage.DB_UPDATE, ref item, ref o);

                if (retVal.Data == null) retVal.Data = new List<CatEcoDb>();

                retVal.Data.Add(item);
                retVal.RecordsTotal++;

                return retVal;
            }
            catch (RsaException exrsa)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exrsa.GetError(), exrsa.Message, exrsa.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (OdbcException exodbc)
            {
                int nativeCode = 0;

                if (exodbc.Errors.Count > 0) nativeCode = exodbc.Errors[0].NativeError;

                RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeCode, exodbc.Message, exodbc.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (HttpResponseException exhttp)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exhttp.GetType().FullName + ": " + exhttp.Message + "\n" + exhttp.StackTrace + "\n\n");

                throw;
            }
            catch (Exception ex)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
        }

        // PATCH <controller>/5
        public FacileJson<CatEcoDb> Patch(int id, [FromBody]GenericJson value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                FacileJson<CatEcoDb> retVal = new FacileJson<CatEcoDb>();

                object o = null;

                CatEcoDb item = new CatEcoDb();
                OdbcCommand oCmd = null;

                // A missing code gives 404 here, before any field from the body is applied.
                if (!CatEcoDb.Search(ref oCmd, id, ref item)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                DbUtils.MapField(ref item, value.Data[0]);
                // The id check runs after the merge, so a body that sets eco_codice to another
                // value is rejected with 400, while a body without that field keeps the stored
                // code.
                if (item.eco_codice != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                item.eco_desc = (item.eco_desc ?? "").ToUpper().Trim();

                // A body that sets eco_desc to blank text fails here; a body without eco_desc
                // keeps the stored description in upper case.
                if (string.IsNullOrWhiteSpace(item.eco_desc)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                DbUtils.SqlWrite(CatEcoDb.Write, DbMessage.DB_UPDATE, ref item, ref o);

                if (retVal.Data == null) retVal.Data = new List<CatEcoDb>();

                retVal.Data.Add(item);
                retVal.RecordsTotal++;

                return retVal;
            }
            catch (RsaException exrsa)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exrsa.GetError(), exrsa.Message, exrsa.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (OdbcException exodbc)
            {
                int nativeCode = 0;

                if (exodbc.Errors.Count > 0) nativeCode = exodbc.Errors[0].NativeError;

                RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeCode, exodbc.Message, exodbc.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (HttpResponseException exhttp)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exhttp.GetType().FullName + ": " + exhttp.Message + "\n" + exhttp.StackTrace + "\n\n");

                throw;
            }
            catch (Exception ex)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
        }

        // DELETE <controller>/5
        public void Delete(int id)
        {
            try
            {
                object o = null;
                CatEcoDb item = new CatEcoDb();
                OdbcCommand oCmd = null;

                // The lookup gives a 404 for a missing code and loads the full record that the
                // DB_DELETE write receives.
                if (!CatEcoDb.Search(ref oCmd, id, ref item)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                DbUtils.SqlWrite(CatEcoDb.Write, DbMessage.DB_DELETE, ref item, ref o);
            }
            catch (RsaException exrsa)
            {
                RsaResponse res;
                // An RsaException whose ErrorCode equals RsaException.CancelErr is answered with
                // 403 instead of 500; every other RsaException still becomes 500.
                if (exrsa.ErrorCode == RsaException.CancelErr)
                {
                    res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exrsa.GetError(), exrsa.Message, exrsa.GetStackTrace());

                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, res);
                }

                res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exrsa.GetError(), exrsa.Message, exrsa.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (OdbcException exodbc)
            {
                int nativeCode = 0;

                if (exodbc.Errors.Count > 0) nativeCode = exodbc.Errors[0].NativeError;

                RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeCode, exodbc.Message, exodbc.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (HttpResponseException exhttp)
            {
                Log.Error("Generata HttpResponseException non gestita : " + exhttp.GetType().FullName + ": " + exhttp.Message + "\n" + exhttp.StackTrace + "\n\n");

                throw;
            }
            catch (Exception ex)
            {
                RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            
        }




    }
}
