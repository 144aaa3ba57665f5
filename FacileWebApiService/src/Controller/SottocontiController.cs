/*
 * Exposes HTTP endpoints over the admin.sotcon table, whose rows are keyed by the three fields
 * sot_mas, sot_con and sot_codice. Read actions open an ODBC connection, build SQL passed through
 * DbUtils.QueryAdapt, bind values by position and map each row into a SotconDb with
 * DbUtils.SqlRead, returning the rows in a FacileJson together with a RecordsTotal count. Write
 * actions first check the FacileJson envelope and normalise the description. They then write
 * through DbUtils.SqlWrite with SotconDb.Write and re-read the record with SotconDb.Search, so the
 * response carries the row as stored. Each action with its own body turns RsaException,
 * OdbcException and other exceptions into an HttpResponseException carrying an RsaResponse.
 * HttpResponseExceptions raised inside the try block are logged and passed on unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Data.SqlClient;

using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Allows calls from any origin, with any header and any HTTP method, on every action of this
    /// controller.
    /// </summary>
    [EnableCors(origins:"*", headers: "*", methods: "*")]
    public class SottocontiController : RsaApiController
    {
        /// <summary>
        ///  Sottoconti - GET BLANK RECORD
        /// </summary>
        /// <returns>Sottoconto blank</returns>
        [HttpGet]
        [Route("api/sottoconti/blank")]
        [Route("api/sottoconti/blank/{mas}/{con}")]
        public FacileJson<SotconDb> Blank(int mas = 0, int con = 0)
        {
            // Builds one template record for a new sottoconto. With both mas and con non-zero, the
            // template gets the next free sot_codice in that group. Otherwise it is a plain new
            // SotconDb, including the route with no segments.
            FacileJson<SotconDb> fjson = new FacileJson<SotconDb>();
            try
            {
                // Both keys are needed because the next code is counted per (sot_mas, sot_con)
                // pair; with mas 5 and con 0 the lookup is skipped and the else branch returns an
                // empty record.
                if(mas != 0 && con != 0)
                {
                    // Find MAX code
                    OdbcDataReader reader;
                    using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0)))
                    {
                        connection.Open();

                        // COALESCE turns the NULL that MAX yields for an empty group into 0, and
                        // an aggregate without GROUP BY returns exactly one row, so the loop below
                        // runs once.
                        OdbcCommand command = new OdbcCommand()
                        {
                            Connection = connection,
                            CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(sot_codice),0) as codice FROM admin.sotcon WHERE sot_mas = ? AND sot_con = ?")
                        };
                        command.Parameters.Clear();
                        // The ODBC driver binds ? placeholders by position, not by the names given
                        // here, so mas must be added before con to match the order in the query
                        // text.
                        command.Parameters.Add("@mas", OdbcType.Int).Value = mas;
                        command.Parameters.Add("@con", OdbcType.Int).Value = con;

                        reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            SotconDb data = new SotconDb();
                            data.sot_mas = mas;
                            data.sot_con = con;
                            // The next code is the group maximum plus one: if codes 1, 2 and 7
                            // exist for mas 3 and con 4, the template gets sot_codice 8, and an
                            // empty group gives 1.
                            data.sot_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice"));
                            if(fjson.Data == null)
                            {
                                fjson.Data = new List<SotconDb>();
                            }
                            fjson.Data.Add(data);
                            fjson.RecordsTotal += 1;
                        }
                    
                        reader.Close();
                        connection.Close();
                    }
                }
                else
                {
                    // The blank template goes through the same list and counter, so callers
                    // receive one record in Data in both branches.
                    SotconDb data = new SotconDb();
                    if (fjson.Data == null)
                    {
                        fjson.Data = new List<SotconDb>();
                    }
                    fjson.Data.Add(data);
                    fjson.RecordsTotal += 1;
                }
            }
            catch (RsaException ex)
            {
                // Application errors become a 500 response whose body carries the RsaException
                // code, message and stack trace.
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int native_err = 0;
                // An OdbcException may carry several driver errors; only the first one's native
                // code is reported, and 0 when the list is empty.
                if (ex.Errors.Count > 0)
                    native_err = ex.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                // HttpResponseExceptions already hold the intended status, such as a 400 built
                // inside the try, so they are only logged and rethrown; placing this clause before
                // the Exception clause keeps them from being rewrapped as 500.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Anything else is reported as a generic 500 with native code 0.
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            return fjson;
        }

        /// <summary>
        /// Sottoconti - GET LIST
        /// </summary>
        /// <param name="top">max numero record</param>
        /// <param name="skip">record da saltare (paging)</param>
        /// <param name="orderby">ordine di lettura</param>
        /// <param name="search">stringa ricerca</param>
        /// <param name="filter">filtri di ricerca</param>
        /// <param name="inlinecount">Se true, ritorna il numero totale di record (prima di top e skip)</param>
        /// <param name="joined">Se true, legge tabella joined</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/sottoconti/get")]
        public FacileJson<SotconDb> Get(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
        {
            // Builds the list query from fixed text plus caller input. The same WHERE clause is
            // assembled twice, once for the optional COUNT and once for the page, so the count
            // covers exactly the rows that paging is applied to.
            try
            {
                // A filter flagged by SqlDangerCheck raises an RsaException, which the matching
                // catch below turns into a 500 response.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    connection.Open();

                    string sqlq;

                    OdbcCommand command = new OdbcCommand()
                    {
                        Connection = connection
                    };

                    // Data is created up front here, so an empty result returns an empty list
                    // rather than a null one.
                    FacileJson<SotconDb> fjson = new FacileJson<SotconDb>();
                    fjson.Data = new List<SotconDb>();

                    // The search text is upper-cased and wrapped in wildcards for LIKE: 'cassa'
                    // becomes '%CASSA%'. A blank search leaves sch empty, which adds no clause and
                    // no parameters.
                    string sch = string.IsNullOrWhiteSpace(search) ? "" : "%" + search.ToUpper() + "%";

                    long counter = 0;
                    if (inlinecount)
                    {
                        // With joined, the count runs over the same join query as the joined list,
                        // so the filter applies to the same source in both queries.
                        if (joined)
                            sqlq = SotconDb.GetCountQuery();
                        else
                            sqlq = "SELECT COUNT(*) FROM admin.sotcon";
                        // Rows with sot_codice 0 or below are excluded; the caller's filter is put
                        // in parentheses so an OR inside it cannot escape the sot_codice
                        // condition.
                        if (string.IsNullOrWhiteSpace(filter))
                            sqlq += " WHERE sot_codice > 0";
                        else
                            sqlq += " WHERE sot_codice > 0 AND (" + filter + ")";
                        // The search matches either the description or the code read as text, so
                        // '%12%' finds code 120 as well as descriptions containing 12.
                        if (!string.IsNullOrWhiteSpace(sch))
                            sqlq += " AND (sot_desc1 LIKE ? OR TRIM(CAST(sot_codice AS VARCHAR(15))) LIKE ?)";

                        command.CommandText = DbUtils.QueryAdapt(sqlq);
                        command.Parameters.Clear();
                        // Two placeholders need two values even though both are the same string;
                        // they are added in the order the ? marks appear in the text.
                        if (!string.IsNullOrWhiteSpace(sch))
                        {
                            command.Parameters.Add("clip1", OdbcType.VarChar).Value = sch;
                            command.Parameters.Add("clip2", OdbcType.VarChar).Value = sch;
                        }
                        // ExecuteScalar returns the single COUNT value, converted to long for
                        // RecordsTotal.
                        counter = Convert.ToInt64(command.ExecuteScalar());
                    }

                    if (joined)
                        sqlq = SotconDb.GetJoinQuery();
                    else
                        sqlq = "SELECT * FROM admin.sotcon";
                    if (string.IsNullOrWhiteSpace(filter))
                        sqlq += " WHERE sot_codice > 0";
                    else
                        sqlq += " WHERE sot_codice > 0 AND (" + filter + ")";
                   if (!string.IsNullOrWhiteSpace(sch))
                        sqlq += " AND (sot_desc1 LIKE ? OR TRIM(CAST(sot_codice AS VARCHAR(15))) LIKE ?)";
                    // Without orderby the list is sorted by code. A supplied orderby is pasted
                    // into the SQL only if it consists of letters, digits, underscores, dots,
                    // commas and whitespace. So 'sot_mas, sot_codice DESC' passes, while
                    // 'sot_codice;' is refused with 400 through the HttpResponseException clause.
                    if (string.IsNullOrWhiteSpace(orderby))
                        sqlq += " ORDER BY sot_codice";
                    else if (Regex.IsMatch(orderby, @"^[A-Za-z0-9_.,\s]+$"))
                        sqlq += " ORDER BY " + orderby;
                    else
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");

                    // Only the page query receives top and skip for QueryAdapt; the count query
                    // above is built without them, so it counts every matching row.
                    command.CommandText = DbUtils.QueryAdapt(sqlq, top, skip);
                    // The parameters are cleared and added again because the same command may
                    // still hold the two search values from the count query.
                    command.Parameters.Clear();
                    if (!string.IsNullOrWhiteSpace(sch))
                    {
                        command.Parameters.Add("clip1", OdbcType.VarChar).Value = sch;
                        command.Parameters.Add("clip2", OdbcType.VarChar).Value = sch;
                    }

                    OdbcDataReader reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        SotconDb data = new SotconDb();
                        // Each record is initialised by DbUtils before SqlRead fills it from the
                        // current row. The plain table query passes
                        // SotconDb.GetJoinExcludeFields() as fields to leave out, while the joined
                        // query passes null.
                        DbUtils.Initialize(ref data);
                        DbUtils.SqlRead(ref reader, ref data, joined ? null : SotconDb.GetJoinExcludeFields());
                        fjson.Data.Add(data);
                        fjson.RecordsTotal += 1;
                    }

                    reader.Close();
                    connection.Close();

                    // RecordsTotal first counts the rows on this page. With inlinecount it is
                    // replaced by the COUNT result, so 250 matches read 50 at a time still report
                    // 250.
                    if (inlinecount)
                        fjson.RecordsTotal = counter;

                    return fjson;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int native_err = 0;
                if (ex.Errors.Count > 0)
                    native_err = ex.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }

        /// <summary>
        /// Sottoconti - GET JOINED LIST
        /// </summary>
        /// <param name="top">max numero record</param>
        /// <param name="skip">record da saltare (paging)</param>
        /// <param name="orderby">ordine di lettura</param>
        /// <param name="search">stringa ricerca</param>
        /// <param name="filter">filtri di ricerca</param>
        /// <param name="inlinecount">Se true, ritorna il numero totale di record (prima di top e skip)</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/sottoconti/getjoined")]
        public FacileJson<SotconDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            // Same as Get with joined forced to true, so it shares that method's filtering, paging
            // and error handling.
            return Get(top, skip, orderby, search, filter, inlinecount, true);
        }

        /// <summary>
        /// Sottoconti - GET RECORD or LIST
        /// </summary>
        /// <param name="mas">sot_mas</param>
        /// <param name="con">sot_con</param>
        /// <param name="id">sot_codice</param>
        /// <param name="joined">se true, legge la tabella joined</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/sottoconti/get/{mas}")]
        [Route("api/sottoconti/get/{mas}/{con}")]
        [Route("api/sottoconti/get/{mas}/{con}/{id}")]
        public FacileJson<SotconDb> Get(int mas, int con = 0, int id = 0, bool joined = false)
        {
            // Dispatches on the route. With an id it reads one record through SotconDb.Search;
            // otherwise it lists the rows of one mastro or of one conto. An empty result in either
            // case ends in 404.
            FacileJson<SotconDb> fjson = new FacileJson<SotconDb>();
            try
            {
                if (id != 0)
                {
                    // GET RECORD
                    SotconDb record = new SotconDb();
                    // Search is given a null command; its bool result says whether the record
                    // exists, and record is filled through the ref argument.
                    OdbcCommand command = null;
                    if (SotconDb.Search(ref command, mas, con, id, ref record, joined))
                    {
                        if (fjson.Data == null)
                        {
                            fjson.Data = new List<SotconDb>();
                        }
                        fjson.Data.Add(record);
                        fjson.RecordsTotal += 1;
                    }
                }
                else
                {
                    // GET LIST
                    using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0)))
                    {
                        connection.Open();

                        OdbcCommand command = new OdbcCommand()
                        {
                            Connection = connection
                        };
                        // con 0 means every conto of this mastro: the query uses sot_con > ? bound
                        // to 0, so all positive con values match; otherwise only the given con
                        // matches.
                        if (con == 0)
                        {
                            if (joined)
                                command.CommandText = DbUtils.QueryAdapt(SotconDb.GetJoinQuery() + " WHERE sot_mas = ? AND sot_con > ? AND sot_codice > 0");
                            else
                                command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.sotcon WHERE sot_mas = ? AND sot_con > ? AND sot_codice > 0");
                        }
                        else
                        {
                            if (joined)
                                command.CommandText = DbUtils.QueryAdapt(SotconDb.GetJoinQuery() + " WHERE sot_mas = ? AND sot_con = ? AND sot_codice > 0");
                            else
                                command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.sotcon WHERE sot_mas = ? AND sot_con = ? AND sot_codice > 0");
                        }
                        command.Parameters.Clear();
                        // Both branches have the same two placeholders in the same order, so one
                        // binding serves either query text.
                        command.Parameters.Add("@mas", OdbcType.Int).Value = mas;
                        command.Parameters.Add("@con", OdbcType.Int).Value = con;

                        OdbcDataReader reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            SotconDb data = new SotconDb();
                            DbUtils.Initialize(ref data);
                            DbUtils.SqlRead(ref reader, ref data, joined ? null : SotconDb.GetJoinExcludeFields());
                            if (fjson.Data == null)
                            {
                                fjson.Data = new List<SotconDb>();
                            }
                            fjson.Data.Add(data);
                            fjson.RecordsTotal += 1;
                        }

                        reader.Close();
                        connection.Close();
                    }
                }
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int native_err = 0;
                if (ex.Errors.Count > 0)
                    native_err = ex.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            // This check runs after the try block, so the 404 bypasses the catch clauses and is
            // not logged. In list mode id is 0, so the message ends with ': 0'.
            if (fjson.RecordsTotal == 0)
                throw CreateHttpResponseException(HttpStatusCode.NotFound, "Record non trovato : " + id.ToString());

            return fjson;
        }

        /// <summary>
        /// Sottoconti - GET RECORD or LIST
        /// </summary>
        /// <param name="mas">sot_mas</param>
        /// <param name="con">sot_con</param>
        /// <param name="id">sot_codice</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/sottoconti/getjoined/{mas}")]
        [Route("api/sottoconti/getjoined/{mas}/{con}")]
        [Route("api/sottoconti/getjoined/{mas}/{con}/{id}")]
        public FacileJson<SotconDb> GetJoined(int mas, int con = 0, int id = 0)
        {
            // Delegates to Get with joined true; the routes mirror those of Get under the
            // getjoined prefix.
            return Get(mas, con, id, true); 
        }

        /// <summary>
        /// Sottoconti - GET per SYNC
        /// </summary>
        /// <param name="limit">max numero record</param>
        /// <param name="offset">record da saltare (paging)</param>
        /// <param name="data">data (se valorizzata)</param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/sottoconti/getforsync")]
        [Route("api/sottoconti/getforsync/{limit}")]
        [Route("api/sottoconti/getforsync/{limit}/{offset}")]
        [Route("api/sottoconti/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<SotconDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            // Reads raw table rows for synchronisation, paged by limit and offset through
            // QueryAdapt. Unlike the list actions it keeps rows with sot_codice 0 or less, and it
            // never uses the join query.
            FacileJson<SotconDb> fjson = new FacileJson<SotconDb>();
            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    connection.Open();

                    OdbcCommand command = new OdbcCommand()
                    {
                        Connection = connection
                    };

                    // With a date, only rows whose sot_last_update is at or after it are returned,
                    // oldest update first; without one, the whole table is returned in key order.
                    if (data != null)
                    {
                        command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.sotcon WHERE sot_last_update >= ? ORDER BY sot_last_update", limit, offset);
                        command.Parameters.Clear();
                        // The nullable argument is unwrapped to a plain DateTime for the parameter
                        // value.
                        command.Parameters.Add("data", OdbcType.DateTime).Value = (DateTime)data;
                    }
                    else
                    {
                        command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.sotcon ORDER BY sot_mas, sot_con, sot_codice", limit, offset);
                        command.Parameters.Clear();
                    }

                    OdbcDataReader reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        SotconDb fdb = new SotconDb();
                        // Rows are mapped with the join field list excluded, as in the non-joined
                        // list, but without a DbUtils.Initialize call beforehand.
                        DbUtils.SqlRead(ref reader, ref fdb, SotconDb.GetJoinExcludeFields());
                        // Data stays null when no row matches; unlike Get by key, an empty sync
                        // page is not an error and returns RecordsTotal 0.
                        if (fjson.Data == null)
                        {
                            fjson.Data = new List<SotconDb>();
                        }
                        fjson.Data.Add(fdb);
                        fjson.RecordsTotal += 1;
                    }

                    reader.Close();
                    connection.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int native_err = 0;
                if (ex.Errors.Count > 0)
                    native_err = ex.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            return fjson;
        }
                
        /// <summary>
        /// Sottoconti - POST from SYNC
        /// </summary>
        /// <param name="value">Sottoconti data</param>
        [HttpPost]
        [Route("api/sottoconti/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<SotconDb> value)
        {
            // The envelope must be present, carry a list and declare a RecordsTotal equal to the
            // list length; otherwise a 400 is returned before any connection is opened.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            FacileJson<TableSync> fjson = new FacileJson<TableSync>();
            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    connection.Open();

                    // One command on one open connection is reused for every record through the
                    // ref overload of SqlWrite.
                    OdbcCommand command = new OdbcCommand()
                    {
                        Connection = connection
                    };

                    foreach (SotconDb data in value.Data)
                    {
                        SotconDb sotdata = data;
                        TableSync sync = new TableSync();
                        // Each result is labelled with the record key joined by dashes: mas 1, con
                        // 20 and codice 5 give '1-20-5'.
                        sync.codalpha = string.Format("{0}-{1}-{2}", sotdata.sot_mas, sotdata.sot_con, sotdata.sot_codice);

                        // Errors are caught per record and stored in sync.ex, so one failing row
                        // does not stop the rest of the batch.
                        try
                        {
                            object dummy = null;
                            // Rows are written with DB_BULK_INS and keep the sot_codice they
                            // arrive with, whereas Post assigns a new one.
                            DbUtils.SqlWrite(ref command, SotconDb.Write, DbMessage.DB_BULK_INS, ref sotdata, ref dummy, false, false);
                        }
                        catch (RsaException ex)
                        {
                            sync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                        }
                        catch (OdbcException ex)
                        {
                            int native_err = 0;
                            if (ex.Errors.Count > 0)
                                native_err = ex.Errors[0].NativeError;
                            sync.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_err, ex.Message, ex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            sync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // This runs in finally, so every input record gets exactly one
                            // TableSync entry, in input order, whether its write succeeded or not;
                            // ex is assigned only on failure.
                            if (fjson.Data == null)
                            {
                                fjson.Data = new List<TableSync>();
                            }
                            fjson.Data.Add(sync);
                            fjson.RecordsTotal += 1;
                        }
                    }

                    connection.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                // The outer handlers only see failures outside the per-record writes, such as
                // opening the connection.
                int native_err = 0;
                if (ex.Errors.Count > 0)
                    native_err = ex.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            return fjson;
        }

        /// <summary>
        /// Sottoconti - POST
        /// </summary>
        /// <param name="value">Sottoconto data</param>
        /// <returns></returns>
        public FacileJson<SotconDb> Post([FromBody] FacileJson<SotconDb> value)
        {
            // Runs the same envelope checks as PostFromSync before anything touches the database.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            FacileJson<SotconDb> fjson = new FacileJson<SotconDb>();
            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    connection.Open();

                    // Each record is inserted as a new row with a freshly computed code, and any
                    // sot_codice sent by the client is overwritten.
                    foreach (SotconDb data in value.Data)
                    {
                        object dummy = null;
                        SotconDb sotdata = data;

                        // Find MAX ID
                        OdbcCommand command = new OdbcCommand()
                        {
                            Connection = connection
                        };
                        // The code is MAX + 1 within the record's (sot_mas, sot_con) group,
                        // counted anew for each record on the shared connection. Two records for
                        // the same group in one request get consecutive codes when the first is
                        // written before the second is counted.
                        command.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(sot_codice),0) FROM admin.sotcon WHERE sot_mas = ? AND sot_con = ?");
                        command.Parameters.Clear();
                        command.Parameters.Clear();
                        command.Parameters.Add("@mas", OdbcType.Int).Value = sotdata.sot_mas;
                        command.Parameters.Add("@con", OdbcType.Int).Value = sotdata.sot_con;
                        Int64 maxid = Convert.ToInt64(command.ExecuteScalar());
                        // The long result is narrowed to int for sot_codice.
                        sotdata.sot_codice = (int)(maxid + 1);
                        // A null description becomes empty; otherwise it is upper-cased and
                        // trimmed, so ' Cassa ' is stored as 'CASSA'.
                        sotdata.sot_desc1 = (sotdata.sot_desc1 ?? string.Empty).ToUpper().Trim();
                        if (string.IsNullOrWhiteSpace(sotdata.sot_desc1))
                        {
                            // A blank description is an error only in a single-record request; in
                            // a batch that record is skipped without notice and does not appear in
                            // the response.
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                        }
                        else
                        {
                            // After the insert, the row is re-read with the joined flag set, and
                            // the response holds what Search returns rather than the posted
                            // values.
                            DbUtils.SqlWrite(SotconDb.Write, DbMessage.DB_INSERT, ref sotdata, ref dummy);
                            if (SotconDb.Search(ref command, sotdata.sot_mas, sotdata.sot_con, sotdata.sot_codice, ref sotdata, true))
                            {
                                if (fjson.Data == null)
                                {
                                    fjson.Data = new List<SotconDb>();
                                }
                                fjson.Data.Add(sotdata);
                                fjson.RecordsTotal += 1;
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int native_err = 0;
                if (ex.Errors.Count > 0)
                    native_err = ex.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            return fjson;
        }

        /// <summary>
        /// Sottoconti - PUT
        /// </summary>
        /// <param name="value">Sottoconto data</param>
        /// <returns></returns>
        [Route("api/sottoconti/put/{mas}/{con}/{id}")]
        public FacileJson<SotconDb> Put(int mas, int con, int id, [FromBody] FacileJson<SotconDb> value)
        {
            // Requires exactly one record whose three key fields equal the route values:
            // put/1/20/5 with a body carrying sot_codice 6 is refused with 400, so PUT cannot
            // change the key.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            FacileJson<SotconDb> fjson = new FacileJson<SotconDb>();
            try
            {
                // Data to modify
                SotconDb data = value.Data[0];
                if (data.sot_mas != mas || data.sot_con != con || data.sot_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                // The description is normalised as in Post, but here a blank one is always a 400.
                data.sot_desc1 = (data.sot_desc1 ?? string.Empty).ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(data.sot_desc1))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                object dummy = null;
                // The whole body record is written with DB_UPDATE. Search then reloads it with the
                // joined flag, and a row missing at that point gives 404.
                DbUtils.SqlWrite(SotconDb.Write, DbMessage.DB_UPDATE, ref data, ref dummy);

                OdbcCommand command = null;
                if (!SotconDb.Search(ref command, data.sot_mas, data.sot_con, data.sot_codice, ref data, true))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                if (fjson.Data == null)
                {
                    fjson.Data = new List<SotconDb>();
                }
                fjson.Data.Add(data);
                fjson.RecordsTotal += 1;
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int native_err = 0;
                if (ex.Errors.Count > 0)
                    native_err = ex.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            return fjson;
        }

        /// <summary>
        /// Sottoconti - PATCH
        /// </summary>
        /// <param name="mas"></param>
        /// <param name="con"></param>
        /// <param name="id"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        [Route("api/sottoconti/patch/{mas}/{con}/{id}")]
        public FacileJson<SotconDb> Patch(int mas, int con, int id, [FromBody] GenericJson value)
        {
            // The body is a GenericJson and, as with PUT, must hold exactly one item whose count
            // matches RecordsTotal.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            FacileJson<SotconDb> fjson = new FacileJson<SotconDb>();
            try
            {
                // Data from Db
                SotconDb data = new SotconDb();
                OdbcCommand command = null;
                // The stored record is read first, so a missing key gives 404 before the body is
                // used; this Search call omits the joined argument.
                if (!SotconDb.Search(ref command, mas, con, id, ref data))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                // Data to modify
                DbUtils.MapField(ref data, value.Data[0]);

                // The key is checked after DbUtils.MapField has applied the first body item to the
                // stored record, so a body that changes sot_mas, sot_con or sot_codice is refused
                // with 400.
                if (data.sot_mas != mas || data.sot_con != con || data.sot_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                data.sot_desc1 = (data.sot_desc1 ?? string.Empty).ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(data.sot_desc1))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                object dummy = null;
                // The merged record is written back with DB_UPDATE and then reloaded, as in Put.
                DbUtils.SqlWrite(SotconDb.Write, DbMessage.DB_UPDATE, ref data, ref dummy);

                // command is reset to null so the reload starts from the same state as the first
                // Search.
                command = null;
                if (!SotconDb.Search(ref command, data.sot_mas, data.sot_con, data.sot_codice, ref data, true))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                
                if (fjson.Data == null)
                {
                    fjson.Data = new List<SotconDb>();
                }
                fjson.Data.Add(data);
                fjson.RecordsTotal += 1;
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                int native_err = 0;
                if (ex.Errors.Count > 0)
                    native_err = ex.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            return fjson;
        }


        /// <summary>
        /// Sottoconti - DELETE
        /// </summary>
        /// <param name="mas">sot_mas</param>
        /// <param name="con">sot_con</param>
        /// <param name="id">sot_codice</param>
        [Route("api/sottoconti/delete/{mas}/{con}/{id}")]
        public void Delete(int mas, int con, int id)
        {

            // The record is read first, so a missing key is reported as 404 rather than sent to
            // the delete. On success nothing is returned, which Web API sends as 204 No Content.
            try
            {
                // Data from Db
                SotconDb data = new SotconDb();
                OdbcCommand command = null;
                if (!SotconDb.Search(ref command, mas, con, id, ref data))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                // Remove
                object dummy = null;
                // The record as read from the database, not any client data, is passed to the
                // DB_DELETE write.
                DbUtils.SqlWrite(SotconDb.Write, DbMessage.DB_DELETE, ref data, ref dummy);
            }
            catch (RsaException ex)
            {
                // An RsaException carrying CancelErr is returned as 403 Forbidden; every other
                // RsaException stays a 500.
                if (ex.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, response);
                }
                else
                {
                    RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                }
            }
            catch (OdbcException ex)
            {
                int native_err = 0;
                if (ex.Errors.Count > 0)
                    native_err = ex.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native_err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }
    }
}
