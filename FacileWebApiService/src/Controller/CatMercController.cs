/*
 * Serves the product category rows of admin.catmerc1 over HTTP through ODBC: a next-code template,
 * a paged and filtered list, a single read, sync export and import, insert, full and partial
 * update, and delete. List, sync and insert actions open their own connection from
 * DbUtils.GetConnectionString(0). Single-row reads and updates go through CatMercDb.Search and the
 * command-less DbUtils.SqlWrite overload instead. Results go back in a FacileJson envelope: Data
 * is created on the first added row, and RecordsTotal counts the rows added. Every action maps
 * RsaException, OdbcException and other exceptions to an RsaResponse inside an
 * HttpResponseException, and passes HttpResponseExceptions already raised through after logging
 * them.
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
    /// The wildcard origins, headers and methods let a browser page from any origin call every
    /// action of this controller.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class CatMercController : RsaApiController
    {
        /// <summary>
        /// Crea una nuova riga
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public FacileJson<CatMercDb> Blank()
        {
            // Inserts nothing. It returns a single template row whose mer_codice is the next free
            // code, for example 42 when the highest stored code is 41, or 1 on an empty table.
            try
            {
                using (var dbConn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    dbConn.Open();

                    OdbcCommand sqlCmd = new OdbcCommand
                    {
                        Connection = dbConn
                    };

                    var ret = new FacileJson<CatMercDb>();

                    // The MAX runs over the whole table, including rows with non-positive codes
                    // that GetList hides, and COALESCE turns the NULL of an empty table into 0.
                    sqlCmd.CommandText = DbUtils.QueryAdapt(@"SELECT COALESCE(MAX(mer_codice),0) as codice FROM admin.catmerc1");
                    OdbcDataReader dr = sqlCmd.ExecuteReader();
                    // An aggregate with no GROUP BY always yields one row, so the loop runs once
                    // and the envelope ends with one row and RecordsTotal 1.
                    while (dr.Read())
                    {
                        CatMercDb newRow = new CatMercDb();
                        newRow.mer_codice = (int)dr.GetInt32((dr.GetOrdinal("codice"))) + 1;
                        if (ret.Data == null) ret.Data = new List<CatMercDb>();
                        ret.Data.Add(newRow);
                        ret.RecordsTotal++;
                    }
                    dr.Close();
                    dbConn.Close();

                    return ret;
                }
            }
            catch (RsaException ex)
            {
                // Application errors become a 500 carrying the RsaException's own error code and
                // the stack trace it exposes through GetStackTrace.
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                // NativeError of the first ODBC error is the driver's code. When the error
                // collection is empty the code stays 0.
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex)
            {
                // This handler must stay before the generic Exception handler, or a response built
                // on purpose would be rewrapped as a 500. Here it is only logged through Serilog
                // and rethrown unchanged.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is reported as GENERIC_EXCEPTION with code 0.
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }

        }

        /// <summary>
        /// List filtered data 
        /// </summary>
        /// <param name="top">TakeFirst</param>
        /// <param name="skip">TakeSkip</param>
        /// <param name="orderby">orderby</param>
        /// <param name="search">searchTerm</param>
        /// <param name="filter">filter</param>
        /// <param name="inlinecount">inlinecount</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/catmerc/get")]
        public FacileJson<CatMercDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            // Builds the SQL as text, runs an optional COUNT first, then fetches the page. The
            // WHERE clause is built the same way twice, so both builders must be changed together.
            try
            {
                // The filter goes verbatim into the WHERE clause below. When SqlDangerCheck
                // returns true, the request is refused with ReservedWordsErr, which the
                // RsaException handler turns into a 500.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (var dbConn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    var ret = new FacileJson<CatMercDb>();

                    dbConn.Open();

                    OdbcCommand sqlCmd = new OdbcCommand
                    {
                        Connection = dbConn
                    };

                    // The search text is uppercased and passed through SqlQuote before being
                    // inlined after LIKE. No wildcards are added here, so "%vite%" matches as
                    // "%VITE%", while "vite" alone needs an exact match.
                    var search_s = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();
                    //Prendo il numero effettivo di records (senza LIMIT !!!)
                    string sqlCmdS;
                    long total_records = 0;
                    // With inlinecount set, a COUNT(*) with the same WHERE but no ORDER BY and no
                    // top/skip gives the number of matching rows across all pages.
                    if (inlinecount)
                    {
                        sqlCmdS = "SELECT COUNT(*) FROM admin.catmerc1";
                        // mer_codice > 0 is always applied, so rows with code 0 or below are never
                        // listed. The caller filter sits in parentheses so an OR inside it stays
                        // bound to that condition.
                        if (string.IsNullOrWhiteSpace(filter))
                            sqlCmdS += " WHERE mer_codice > 0";
                        else
                            sqlCmdS += " WHERE mer_codice > 0 AND (" + filter + ")";
                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            // The search is tested against the description and against the trimmed
                            // text form of the code, so a pattern like "4%" also matches codes 4,
                            // 40 and 41.
                            sqlCmdS += " AND (" +
                                " mer_desc LIKE " + search_s +
                                " OR " +
                                " TRIM(CAST(mer_codice AS VARCHAR(15))) LIKE " + search_s + ")";
                        }
                        // The count query goes through QueryAdapt without top and skip, unlike the
                        // page query.
                        sqlCmd.CommandText = DbUtils.QueryAdapt(sqlCmdS);
                        total_records = Convert.ToInt64(sqlCmd.ExecuteScalar());
                    }
                    sqlCmdS = "SELECT * FROM admin.catmerc1";
                    if (string.IsNullOrWhiteSpace(filter))
                        sqlCmdS += " WHERE mer_codice > 0";
                    else
                        sqlCmdS += " WHERE mer_codice > 0 AND (" + filter + ")";
                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        sqlCmdS += " AND (" +
                            " mer_desc LIKE " + search_s +
                            " OR " +
                            " TRIM(CAST(mer_codice AS VARCHAR(15))) LIKE " + search_s + ")";
                    }
                    // A caller ordering is used only if it holds nothing but word characters,
                    // whitespace, dots and commas. For example "mer_desc desc, mer_codice" is
                    // kept, while "mer_desc;" or "len(mer_desc)" falls back to ORDER BY
                    // mer_codice.
                    if (string.IsNullOrWhiteSpace(orderby) || !Regex.IsMatch(orderby, @"^[\w\s.,]+$"))
                        sqlCmdS += " ORDER BY mer_codice";
                    else
                        sqlCmdS += " ORDER BY " + orderby;
                    // top and skip are handed to QueryAdapt together with the finished statement,
                    // with their default of 0 when the caller omits them.
                    sqlCmd.CommandText = DbUtils.QueryAdapt(sqlCmdS, top, skip);
                    OdbcDataReader dr = sqlCmd.ExecuteReader();
                    while (dr.Read())
                    {
                        CatMercDb row = new CatMercDb();
                        // SqlRead fills the new row from the reader's current record. Both are
                        // passed by reference.
                        DbUtils.SqlRead(ref dr, ref row);
                        if (ret.Data == null) ret.Data = new List<CatMercDb>();
                        ret.Data.Add(row);
                        ret.RecordsTotal++;
                    }
                    dr.Close();

                    dbConn.Close();
                    // Without inlinecount, RecordsTotal is the size of this page. With it, the
                    // count replaces it: 250 matching rows with top=20 give 20 rows in Data and
                    // RecordsTotal 250.
                    if (inlinecount)
                        ret.RecordsTotal = total_records;

                    return ret;
                }
            }
            catch (RsaException ex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Read
        /// </summary>
        /// <param name="codice">codice</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/catmerc/get/{codice}")]
        public FacileJson<CatMercDb> Get(int codice)
        {
            // Delegates the lookup to CatMercDb.Search with a null command. A missing code still
            // answers 200 with no row added and RecordsTotal unchanged, unlike Patch and Delete,
            // which answer 404.
            try
            {
                var ret = new FacileJson<CatMercDb>();
                CatMercDb row = new CatMercDb();
                OdbcCommand sqlCmd = null;
                if (CatMercDb.Search(ref sqlCmd, codice, ref row))
                {
                    if (ret.Data == null) ret.Data = new List<CatMercDb>();
                    ret.Data.Add(row);
                    ret.RecordsTotal++;
                }
                return ret;
            }
            catch (RsaException ex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// list for Sync
        /// 
        /// </summary>
        /// <param name="limit">maxrecords</param>
        /// <param name="offset">lastexisting</param>
        /// <param name="data">update after</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/catmerc/getforsync")]
        [Route("api/catmerc/getforsync/{limit}")]
        [Route("api/catmerc/getforsync/{limit}/{offset}")]
        [Route("api/catmerc/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<CatMercDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            // The routes let limit, offset and data arrive as path segments, and any segment left
            // out keeps its default of 0 or null.
            try
            {
                using (var dbConn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    dbConn.Open();

                    OdbcCommand sqlCmd = new OdbcCommand
                    {
                        Connection = dbConn
                    };

                    var ret = new FacileJson<CatMercDb>();

                    // With a date, only rows whose mer_last_update is at or after it are returned,
                    // oldest first. ODBC binds the ? marker by position, so the parameter name
                    // does not matter.
                    if (data.HasValue)
                    {
                        // limit and offset go to QueryAdapt together with the statement, as top
                        // and skip do in GetList.
                        sqlCmd.CommandText = DbUtils.QueryAdapt(@"SELECT * FROM admin.catmerc1 WHERE mer_last_update >= ? ORDER BY mer_last_update", limit, offset);
                        sqlCmd.Parameters.Clear();
                        sqlCmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        // Without a date, every row is returned in code order. Unlike GetList
                        // there is no mer_codice > 0 condition, so non-positive codes are
                        // included.
                        sqlCmd.CommandText = DbUtils.QueryAdapt(@"SELECT * FROM admin.catmerc1 ORDER BY mer_codice", limit, offset);
                        sqlCmd.Parameters.Clear();
                    }
                    OdbcDataReader dr = sqlCmd.ExecuteReader();
                    while (dr.Read())
                    {
                        CatMercDb row = new CatMercDb();
                        DbUtils.SqlRead(ref dr, ref row);
                        if (ret.Data == null) ret.Data = new List<CatMercDb>();
                        ret.Data.Add(row);
                        ret.RecordsTotal++;
                    }
                    dr.Close();

                    dbConn.Close();

                    return ret;
                }
            }
            catch (RsaException ex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// PostFromSync
        /// </summary>
        /// <param name="value">new data</param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/catmerc/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<CatMercDb> value)
        {
            // These checks run before the try, so their BadRequest responses are neither logged
            // nor rewrapped.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // The declared RecordsTotal must equal the number of rows sent, so a truncated or
            // padded body is refused before any write.
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                using (var dbConn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    dbConn.Open();
                    // One command on one connection serves every row. It is passed by reference,
                    // so SqlWrite can change it between rows.
                    OdbcCommand sqlCmd = new OdbcCommand
                    {
                        Connection = dbConn
                    };
                    var ret = new FacileJson<TableSync>();
                    // Rows are written with DB_BULK_INS and keep the mer_codice the client sent,
                    // unlike Post, which assigns codes.
                    foreach (var item in value.Data)
                    {
                        CatMercDb row = item;
                        TableSync rSync = new TableSync();
                        rSync.codice = row.mer_codice;
                        // Each row's failure is caught here and stored on its TableSync entry, so
                        // one bad row does not stop the rest of the batch.
                        try
                        {
                            object dummy = null;
                            DbUtils.SqlWrite(ref sqlCmd, CatMercDb.Write, DbMessage.DB_BULK_INS, ref row, ref dummy);
                        }
                        catch (RsaException ex)
                        {
                            rSync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());
                        }
                        catch (OdbcException ex)
                        {
                            int code = 0;
                            if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;
                            rSync.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            rSync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // The finally block adds one TableSync per input row in input order,
                            // whether the write succeeded or not. ex is set only when the write
                            // failed.
                            if (ret.Data == null) ret.Data = new List<TableSync>();
                            ret.Data.Add(rSync);
                            ret.RecordsTotal++;
                        }
                    }
                    // Only failures outside the per-row catch, such as opening the connection,
                    // reach the outer handlers and fail the whole request.
                    dbConn.Close();
                    return ret;
                }
            }
            catch (RsaException ex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Write
        /// </summary>
        /// <param name="value">new data</param>
        /// <returns></returns>
        public FacileJson<CatMercDb> Post([FromBody] FacileJson<CatMercDb> value)
        {
            // Same envelope checks as PostFromSync: a null body, null Data or a count mismatch
            // gives 400 before the database is opened.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                using (var dbConn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    dbConn.Open();
                    OdbcCommand sqlCmd = new OdbcCommand
                    {
                        Connection = dbConn
                    };
                    var ret = new FacileJson<CatMercDb>();
                    // The highest code is read once. Later codes follow from the last inserted
                    // row, so three valid rows after a maximum of 41 get 42, 43 and 44.
                    sqlCmd.CommandText = DbUtils.QueryAdapt(@"SELECT COALESCE(MAX(mer_codice),0) FROM admin.catmerc1");
                    long new_codice = Convert.ToInt64(sqlCmd.ExecuteScalar());
                    foreach (var item in value.Data)
                    {
                        object dummy = null;
                        CatMercDb row = item;
                        // Any mer_codice sent by the client is overwritten with the next code.
                        row.mer_codice = (int)new_codice + 1;
                        // The description is stored trimmed and uppercased, and a null description
                        // counts as empty.
                        row.mer_desc = (row.mer_desc ?? "").ToUpper().Trim();
                        // A blank description fails the request with 400 only when it is the only
                        // row. In a batch it is skipped silently, does not use up a code, and is
                        // left out of the response.
                        if (string.IsNullOrWhiteSpace(row.mer_desc))
                        {
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                        }
                        else
                        {
                            // Uses the command-taking overload with this connection's command and
                            // DB_INSERT.
                            DbUtils.SqlWrite(ref sqlCmd, CatMercDb.Write, DbMessage.DB_INSERT, ref row, ref dummy);
                            // The counter follows whatever code the row holds after SqlWrite, so
                            // the next row is numbered from that.
                            new_codice = row.mer_codice;

                            if (ret.Data == null) ret.Data = new List<CatMercDb>();
                            ret.Data.Add(row);
                            ret.RecordsTotal++;
                        }
                    }
                    dbConn.Close();
                    return ret;
                }
            }
            catch (RsaException ex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Update
        /// </summary>
        /// <param name="id">current codice</param>
        /// <param name="value">new data</param>
        /// <returns></returns>
        public FacileJson<CatMercDb> Put(int id, [FromBody] FacileJson<CatMercDb> value)
        {
            // Requires a consistent envelope holding exactly one row.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                var ret = new FacileJson<CatMercDb>();
                CatMercDb row = value.Data[0];
                // The row's code must equal the id in the route, so the code cannot be changed
                // through Put. This BadRequest is raised inside the try, so it is logged and
                // rethrown.
                if (row.mer_codice != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                // The description is normalized as in Post, and an empty one is refused with 400.
                row.mer_desc = (row.mer_desc ?? "").ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(row.mer_desc)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                object dummy = null;
                // The command-less SqlWrite overload is used with DB_UPDATE, so no connection is
                // opened in this action. The row comes from the body and is not first loaded from
                // the database.
                DbUtils.SqlWrite(CatMercDb.Write, DbMessage.DB_UPDATE, ref row, ref dummy);
                if (ret.Data == null) ret.Data = new List<CatMercDb>();
                ret.Data.Add(row);
                ret.RecordsTotal++;
                return ret;
            }
            catch (RsaException ex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Partial Update
        /// </summary>
        /// <param name="id">current codice</param>
        /// <param name="value">new data</param>
        /// <returns></returns>
        public FacileJson<CatMercDb> Patch(int id, [FromBody] GenericJson value)
        {
            // Takes a GenericJson body, not a typed row. The same envelope rules as Put apply:
            // consistent counts and exactly one item.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                var ret = new FacileJson<CatMercDb>();
                CatMercDb row = new CatMercDb();
                OdbcCommand sqlCmd = null;
                // The stored row is loaded first, and a missing id answers 404 before the body is
                // applied.
                if (!CatMercDb.Search(ref sqlCmd, id, ref row)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                // MapField applies the single body item onto the row loaded from the database.
                DbUtils.MapField(ref row, value.Data[0]);
                // The id check runs after mapping, so a body that tries to change mer_codice is
                // refused with 400.
                if (row.mer_codice != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                row.mer_desc = (row.mer_desc ?? "").ToUpper().Trim();
                // The mapped description is normalized and checked as in Put, so the final row
                // must still have a non-blank description.
                if (string.IsNullOrWhiteSpace(row.mer_desc)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                object dummy = null;
                // The merged row is written with DB_UPDATE through the command-less overload, and
                // the response returns the merged row.
                DbUtils.SqlWrite(CatMercDb.Write, DbMessage.DB_UPDATE, ref row, ref dummy);
                if (ret.Data == null) ret.Data = new List<CatMercDb>();
                ret.Data.Add(row);
                ret.RecordsTotal++;
                return ret;
            }
            catch (RsaException ex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Delete
        /// </summary>
        /// <param name="id">current codice</param>
        public void Delete(int id)
        {
            // Loads the row before deleting it and answers 404 when it is missing. Because the
            // action returns void, ASP.NET Web API answers a successful delete with 204 and no
            // body.
            try
            {
                CatMercDb row = new CatMercDb();
                OdbcCommand sqlCmd = null;
                if (!CatMercDb.Search(ref sqlCmd, id, ref row)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                object dummy = null;
                // The loaded row, not just the id, is passed to SqlWrite with DB_DELETE.
                DbUtils.SqlWrite(CatMercDb.Write, DbMessage.DB_DELETE, ref row, ref dummy);
            }
            catch (RsaException ex)
            {
                // An RsaException with CancelErr becomes 403 Forbidden, and every other
                // RsaException becomes 500. Both carry the same RsaResponse details.
                if (ex.ErrorCode == RsaException.CancelErr)
                {
                    var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, err);
                }
                else
                {
                    var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
                }
            }
            catch (OdbcException ex)
            {
                int code = 0;
                if (ex.Errors.Count > 0) code = ex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
    }
}
