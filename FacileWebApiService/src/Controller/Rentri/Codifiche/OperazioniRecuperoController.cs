/*
 * Serves the admin.recupero table over HTTP through ODBC: listing with filter, search, ordering
 * and paging, lookup by id, incremental export and bulk import for synchronisation, and insert,
 * replace, partial update and delete of single records. Every response except delete's is a
 * FacileJson envelope whose Data list and RecordsTotal count are filled together, and every
 * endpoint that takes a body refuses one whose Data.Count differs from its RecordsTotal. Reads go
 * through DbUtils.QueryAdapt and DbUtils.SqlRead, lookups by id through
 * OperazioniRecuperoDb.Search, and writes through DbUtils.SqlWrite with OperazioniRecuperoDb.Write
 * and a DbMessage naming the operation. Failures become HTTP errors carrying an RsaResponse, while
 * HttpResponseExceptions raised inside a try are logged and passed on with their own status. The
 * class has no fields, so requests share nothing but the database.
 */
#region Using directives
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Remoting.Messaging;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.UI;
using static System.Collections.Specialized.BitVector32;
using static System.Net.Mime.MediaTypeNames;
#endregion

namespace FacileWebApiService.Controller.Rentri.Codifiche
{
    /// <summary>
    /// Allows cross-origin calls from any origin, with any header and any method, to every action
    /// here; CreateHttpResponseException, used throughout, comes from the RsaApiController base.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class OperazioniRecuperoController : RsaApiController
    {
        /// <summary>
        /// Create a blank element
        /// </summary>
        /// <returns><see cref="FacileJson{OperazioniRecuperoDb}"/> object</returns>
        [HttpGet]
        [Route("api/rentri/operazioni-recupero/blank")]
        public FacileJson<OperazioniRecuperoDb> Blank()
        {
            try
            {
                // Nothing is read from the database; the default-constructed element gives a
                // client the shape and default values of a new record before it fills it in and
                // sends it to post.
                FacileJson<OperazioniRecuperoDb> Out = new FacileJson<OperazioniRecuperoDb>();
                OperazioniRecuperoDb data = new OperazioniRecuperoDb();

                // Data is created on demand wherever it is filled here, and RecordsTotal is
                // incremented with each Add so the count stays in step with the list, the same
                // match the body-taking endpoints demand of incoming envelopes.
                if (Out.Data == null) Out.Data = new List<OperazioniRecuperoDb>();
                Out.Data.Add(data);
                Out.RecordsTotal++;

                return Out;
            }
            catch (RsaException err)
            {
                // RsaException supplies its own error code and stack trace through GetError and
                // GetStackTrace, and both go into the RsaResponse sent with status 500.
                RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException err)
            {
                // The native code of the first ODBC error is reported; when the Errors collection
                // is empty the code stays 0.
                int i = 0;
                if (err.Errors.Count > 0) i = err.Errors[0].NativeError;
                RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException err)
            {
                // Exceptions already shaped for HTTP, such as the 400 and 404 responses thrown
                // inside the try blocks of other actions, are logged and rethrown unchanged so
                // their status reaches the client; this clause must stay above catch (Exception),
                // which would otherwise turn them into a 500.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                // Any other exception becomes a 500 with code 0.
                RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
        }

        /// <summary>
        /// Retrieve a list of elements
        /// </summary>
        /// <param name="top">Maximum number of record requested</param>
        /// <param name="skip">Record ehere we need to start</param>
        /// <param name="orderby">Order by column</param>
        /// <param name="search">Search the text below in the interest fields</param>
        /// <param name="filter">A string filter, empty = none</param>
        /// <param name="inlinecount">Return the total number of records, the response field are <code>RecordsTotal</code> and <code>RecordsFiltered</code> </param>
        /// <returns>A list if <see cref="OperazioniRecuperoDb"/> object</returns>
        [Route("api/rentri/operazioni-recupero/get")]
        public FacileJson<OperazioniRecuperoDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                // The filter is refused before any connection is opened whenever SqlDangerCheck
                // reports true; the RsaException thrown here is caught below and answered with
                // status 500, not 400.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                // The using block disposes the connection also when a query throws; the explicit
                // Close calls near the end run only on success.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<OperazioniRecuperoDb> Out = new FacileJson<OperazioniRecuperoDb>();

                    conn.Open();
                    OdbcCommand cmm = new OdbcCommand();
                    cmm.Connection = conn;

                    // The search text is upper-cased and compared against UPPER(opr_name) and
                    // UPPER(opr_code), which makes the match case-insensitive; SqlQuote turns it
                    // into the literal placed after LIKE, and a blank search adds no condition at
                    // all.
                    string ss = String.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);
                    string sq = "SELECT COUNT(*) FROM admin.recupero";
                    long count = 0;

                    // The count query repeats exactly the WHERE clause of the data query below but
                    // has no ordering or paging, so it measures the whole filtered set; a change
                    // to one WHERE clause must be made to both or the total will disagree with the
                    // rows.
                    if(inlinecount)
                    {
                        // opr_id <> 0 is always part of the condition, so a row with id 0 is never
                        // listed or counted, and the caller's filter is wrapped in parentheses so
                        // an OR inside it cannot escape the AND.
                        if (String.IsNullOrWhiteSpace(filter)) sq += " WHERE opr_id <> 0";
                        else sq += " WHERE opr_id <> 0 AND (" + filter + ")";
                        if (!String.IsNullOrWhiteSpace(ss)) sq += " AND (UPPER(opr_name) LIKE " + ss + " OR UPPER(opr_code) LIKE " + ss + ")";
                        cmm.CommandText = DbUtils.QueryAdapt(sq);
                        // ExecuteScalar returns the single COUNT(*) value, whose CLR type depends
                        // on the driver; Convert.ToInt64 brings it to long.
                        count = Convert.ToInt64(cmm.ExecuteScalar());
                    }

                    sq = "SELECT * FROM admin.recupero";
                    if (String.IsNullOrWhiteSpace(filter)) sq += " WHERE opr_id <> 0";
                    else sq += " WHERE opr_id <> 0 AND (" + filter + ")";
                    if (!String.IsNullOrWhiteSpace(ss)) sq += " AND (UPPER(opr_name) LIKE " + ss + " OR UPPER(opr_code) LIKE " + ss + ")";
                    // Without orderby the list is sorted by opr_code, giving a stable order for
                    // paging. Otherwise the pattern accepts only comma-separated column names,
                    // each optionally prefixed by one qualifier and followed by ASC or DESC in any
                    // case: "opr_code desc, r.opr_name" passes, while "LEN(opr_code)" fails and is
                    // answered with 400.
                    if (String.IsNullOrWhiteSpace(orderby)) sq += " ORDER BY opr_code";
                    else if (!Regex.IsMatch(orderby, @"^\s*\w+(\.\w+)?(\s+(ASC|DESC))?(\s*,\s*\w+(\.\w+)?(\s+(ASC|DESC))?)*\s*$", RegexOptions.IgnoreCase)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                    else sq += " ORDER BY " + orderby;

                    // Top and skip reach the query only through QueryAdapt here; the count query
                    // above was adapted without them.
                    cmm.CommandText = DbUtils.QueryAdapt(sq, top, skip);
                    // Each row is copied into a fresh element by SqlRead, which takes both the
                    // reader and the element by ref.
                    OdbcDataReader dr = cmm.ExecuteReader();

                    while (dr.Read())
                    {
                        OperazioniRecuperoDb el = new OperazioniRecuperoDb();
                        DbUtils.SqlRead<OperazioniRecuperoDb>(ref dr, ref el);
                        if (Out.Data == null) Out.Data = new List<OperazioniRecuperoDb>();
                        Out.Data.Add(el);
                        // RecordsTotal counts the rows of this page as they are read.
                        Out.RecordsTotal++;
                    }
                    dr.Close();
                    conn.Close();

                    // With inlinecount the page size is replaced by the full filtered count: with
                    // 45 matching rows, top=10 and skip=40 the response holds 5 elements and
                    // RecordsTotal becomes 45, while without inlinecount it stays 5. When no row
                    // is read, Data is left as the envelope was constructed.
                    if (inlinecount) Out.RecordsTotal = count;

                    return Out;
                }
            }
            catch (RsaException err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException err)
            {
                int i = 0;
                if (err.Errors.Count > 0) i = err.Errors[0].NativeError;
                RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException err)
            {
                // The 400 for an invalid orderby arrives here and keeps its status.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
        }

        /// <summary>
        /// Return the element identified by the provided parameters
        /// </summary>
        /// <param name="codice">Element code</param>
        /// <returns>An <see cref="OperazioniRecuperoDb"/> object</returns>
        [HttpGet]
        [Route("api/rentri/operazioni-recupero/get/{codice}")]
        public FacileJson<OperazioniRecuperoDb> Get(int codice)
        {
            try
            {
                // Unlike patch and delete, an unknown id is not an error here: Search returning
                // false leaves the envelope without elements, so the client has to check
                // RecordsTotal or Data.
                FacileJson<OperazioniRecuperoDb> Out = new FacileJson<OperazioniRecuperoDb>();
                OperazioniRecuperoDb data = new OperazioniRecuperoDb();

                // No connection is opened in this method; Search is handed a null command by ref.
                OdbcCommand cmm = null;
                // Search fills data by ref and returns whether the id was found.
                if (OperazioniRecuperoDb.Search(ref cmm, codice, ref data))
                {
                    if (Out.Data == null) Out.Data = new List<OperazioniRecuperoDb>();
                    Out.Data.Add(data);
                    Out.RecordsTotal++;
                }

                return Out;
            }
            catch (RsaException err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException err)
            {
                int i = 0;
                if (err.Errors.Count > 0) i = err.Errors[0].NativeError;
                RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException err)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
        }

        /// <summary>
        /// Retrieve a list of elements for sync
        /// </summary>
        /// <param name="limit">Maximum number of record requested</param>
        /// <param name="offset">Record here we need to start</param>
        /// <param name="data">Minimum date of last update</param>
        /// <returns>A list if <see cref="OperazioniRecuperoDb"/> object</returns>
        [HttpGet]
        [Route("api/rentri/operazioni-recupero/getforsync")]
        [Route("api/rentri/operazioni-recupero/getforsync/{limit}")]
        [Route("api/rentri/operazioni-recupero/getforsync/{limit}/{offset}")]
        [Route("api/rentri/operazioni-recupero/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<OperazioniRecuperoDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            // The route segments are positional, so a date can be given in the path only after
            // limit and offset.
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<OperazioniRecuperoDb> Out = new FacileJson<OperazioniRecuperoDb>();

                    conn.Open();
                    OdbcCommand cmm = new OdbcCommand();
                    cmm.Connection = conn;

                    // Without a date the whole table is returned ordered by opr_id, and unlike
                    // GetList a row with id 0 is included.
                    if(data == null)
                    {
                        // limit and offset are applied by QueryAdapt, as top and skip are in
                        // GetList.
                        cmm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.recupero ORDER BY opr_id", limit, offset);
                        cmm.Parameters.Clear();
                    }
                    else
                    {
                        // With a date only rows whose opr_last_update is at or after it are
                        // returned, ordered by that timestamp, so a client can resume from the
                        // latest timestamp it has seen; because the comparison is >=, rows
                        // carrying exactly that timestamp come back again and should be matched by
                        // id.
                        cmm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.recupero WHERE opr_last_update >= ? ORDER BY opr_last_update", limit, offset);
                        cmm.Parameters.Clear();
                        // ODBC binds the ? placeholder by position, not by name, so the name
                        // "data" has no effect; one parameter has to be added for each
                        // placeholder, in the same order.
                        cmm.Parameters.Add("data", OdbcType.DateTime).Value = data;
                    }
                    
                    OdbcDataReader dr = cmm.ExecuteReader();

                    while (dr.Read())
                    {
                        OperazioniRecuperoDb el = new OperazioniRecuperoDb();
                        DbUtils.SqlRead<OperazioniRecuperoDb>(ref dr, ref el);
                        if (Out.Data == null) Out.Data = new List<OperazioniRecuperoDb>();
                        Out.Data.Add(el);
                        // In this method RecordsTotal always equals the number of rows returned;
                        // no separate total is counted.
                        Out.RecordsTotal++;
                    }
                    dr.Close();
                    conn.Close();

                    return Out;
                }
            }
            catch (RsaException err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException err)
            {
                int i = 0;
                if (err.Errors.Count > 0) i = err.Errors[0].NativeError;
                RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException err)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
        }

        /// <summary>
        /// Import the element 
        /// </summary>
        /// <param name="value">The element data</param>
        /// <remarks>
        /// The unique key is the code field:<br/>
        /// If the key value is new then a new element is created<br/>
        /// If the key value is present then the element data is updated<br/>
        /// The backup synchronization data fields are set to current time and SYNC deveice
        /// </remarks>
        /// <returns>a <see cref="FacileJson{TableSync}"/> object with the operations results, these are the <see cref="TableSync"/> fields in the Detail field of the original object</returns>
        [HttpPost]
        [Route("api/rentri/operazioni-recupero/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<OperazioniRecuperoDb> value)
        {
            // These checks run before the try, so their 400 responses are neither logged nor
            // rewrapped; an envelope with three elements and RecordsTotal 2 is refused before
            // anything is written.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmm = new OdbcCommand();
                    cmm.Connection = conn;

                    FacileJson<TableSync> Out = new FacileJson<TableSync>();

                    // One connection and command are reused for every record, and each record is
                    // written inside its own try so that a failure affects only its own result.
                    foreach (OperazioniRecuperoDb dd in value.Data)
                    {
                        OperazioniRecuperoDb data = dd;
                        TableSync res = new TableSync();
                        // The result is keyed by the incoming opr_id, read before the write.
                        res.codice = data.opr_id;

                        try
                        {
                            object op = null;
                            // DB_BULK_INS selects the operation OperazioniRecuperoDb.Write
                            // performs for sync imports; unlike post, code and name are neither
                            // trimmed nor checked here.
                            DbUtils.SqlWrite<OperazioniRecuperoDb, object>(ref cmm, OperazioniRecuperoDb.Write, DbMessage.DB_BULK_INS, ref data, ref op);
                        }
                        catch (RsaException err)
                        {
                            // Errors are stored on the record's result instead of being thrown, so
                            // the request still returns normally with per-record outcomes.
                            res.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
                        }
                        catch (OdbcException err)
                        {
                            int i = 0;
                            if (err.Errors.Count > 0) i = err.Errors[0].NativeError;
                            res.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, err.Message, err.StackTrace);
                        }
                        catch (Exception err)
                        {
                            res.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
                        }
                        finally
                        {
                            // The finally block adds a result for every input record, success or
                            // failure, so the output has as many elements as the input and in the
                            // same order; a result whose ex was not set means the write raised no
                            // exception.
                            if (Out.Data == null) Out.Data = new List<TableSync>();
                            Out.Data.Add(res);
                            Out.RecordsTotal++;
                        }
                    }
                    // Only failures outside the per-record handlers, such as opening the
                    // connection, reach the outer catches and fail the whole request.
                    conn.Close();
                    return Out;
                }
            }
            catch (RsaException err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException err)
            {
                int i = 0;
                if (err.Errors.Count > 0) i = err.Errors[0].NativeError;
                RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException err)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
        }

        /// <summary>
        /// Post an element
        /// </summary>
        /// <param name="value">The element data</param>
        /// <remarks>
        /// The unique key is the code field:<br/>
        /// If the key value is not already present then a new element is created, otherwise an error is returned<br/>
        /// The backup synchronization data fields are ignored and set to current time and WebServiceApi device
        /// </remarks>
        /// <returns>The element with the current, updated data</returns>
        [HttpPost]
        [Route("api/rentri/operazioni-recupero/post")]
        public FacileJson<OperazioniRecuperoDb> Post([FromBody] FacileJson<OperazioniRecuperoDb> value)
        {
            // The same envelope checks as in the sync import run before any connection is opened.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmm = new OdbcCommand();
                    cmm.Connection = conn;

                    FacileJson<OperazioniRecuperoDb> Out = new FacileJson<OperazioniRecuperoDb>();

                    foreach (OperazioniRecuperoDb el in value.Data)
                    {
                        object op = null;
                        OperazioniRecuperoDb data = el;
                        // A null code or name becomes empty and surrounding blanks are removed
                        // before validating and storing, so "  R1 " is saved as "R1".
                        data.opr_code = (data.opr_code ?? string.Empty).Trim();
                        data.opr_name = (data.opr_name ?? string.Empty).Trim();
                        // A blank code or name is an error only when the payload has a single
                        // element; in a larger batch the element is skipped silently and left out
                        // of the response, so three elements where the second has a blank code
                        // yield two elements and RecordsTotal 2. The code is checked first, so
                        // with both blank the message names the code.
                        if(String.IsNullOrWhiteSpace(data.opr_code)) { if(value.Data.Count == 1)  throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto"); }
                        else if(String.IsNullOrWhiteSpace(data.opr_name)) { if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota"); }
                        else
                        {
                            // data is passed by ref, so whatever SqlWrite sets on it is what goes
                            // back to the client. Any exception here ends the loop and the whole
                            // request answers 500, with no results for elements already written.
                            DbUtils.SqlWrite<OperazioniRecuperoDb, object>(ref cmm, OperazioniRecuperoDb.Write, DbMessage.DB_INSERT, ref data, ref op);

                            if (Out.Data == null) Out.Data = new List<OperazioniRecuperoDb>();
                            Out.Data.Add(data);
                            Out.RecordsTotal++;
                        }
                    }
                    conn.Close();
                    return Out;
                }
            }
            catch (RsaException err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException err)
            {
                int i = 0;
                if (err.Errors.Count > 0) i = err.Errors[0].NativeError;
                RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException err)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
        }

        /// <summary>
        /// Update the element identified by the provided parameters
        /// </summary>
        /// <param name="id">Id of the element to be updated</param>
        /// <param name="value">A <see cref="FacileJson{OperazioniRecuperoDb}"/> with one data element to be updated</param>
        /// <returns>The element with the current, updated data</returns>
        [HttpPut]
        [Route("api/rentri/operazioni-recupero/put/{id}")]
        public FacileJson<OperazioniRecuperoDb> Put(int id, [FromBody] FacileJson<OperazioniRecuperoDb> value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // Put replaces exactly one record, so a payload with zero or several elements is
            // refused even when its count matches.
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                FacileJson<OperazioniRecuperoDb> Out = new FacileJson<OperazioniRecuperoDb>();
                OperazioniRecuperoDb data = value.Data[0];
                // The id in the route must equal opr_id in the body: put/5 with opr_id 6 is
                // answered with 400 and nothing is written.
                if (data.opr_id != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                data.opr_code = (data.opr_code ?? string.Empty).Trim();
                data.opr_name = (data.opr_name ?? string.Empty).Trim();
                // Unlike post, a blank code or name is always a 400 here, because exactly one
                // element is sent.
                if (String.IsNullOrWhiteSpace(data.opr_code)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                if (String.IsNullOrWhiteSpace(data.opr_name)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                object op = null;
                // The SqlWrite overload without a command is used, so this method opens no
                // connection; the element is written as sent, not merged with the stored row as
                // patch does.
                DbUtils.SqlWrite<OperazioniRecuperoDb, object>(OperazioniRecuperoDb.Write, DbMessage.DB_UPDATE, ref data, ref op);

                if (Out.Data == null) Out.Data = new List<OperazioniRecuperoDb>();
                Out.Data.Add(data);
                Out.RecordsTotal++;


                return Out;
            }
            catch (RsaException err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException err)
            {
                int i = 0;
                if (err.Errors.Count > 0) i = err.Errors[0].NativeError;
                RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException err)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
        }

        /// <summary>
        /// Patch the element identified by the provided parameters
        /// </summary>
        /// <param name="id">Id of the element to be updated</param>
        /// <param name="value">A <see cref="FacileJson{OperazioniRecuperoDb}"/> with one data element as a JSON object of fields to be updated</param>
        /// <returns>The element with the current, updated data</returns>
        [HttpPatch]
        [Route("api/rentri/operazioni-recupero/patch/{id}")]
        public FacileJson<OperazioniRecuperoDb> Patch(int id, [FromBody] GenericJson value)
        {
            // GenericJson carries the fields to change as a generic object, and is checked like
            // the other bodies for a matching count and exactly one element.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmm = new OdbcCommand();
                    cmm.Connection = conn;

                    FacileJson<OperazioniRecuperoDb> Out = new FacileJson<OperazioniRecuperoDb>();
                    OperazioniRecuperoDb data = new OperazioniRecuperoDb();
                    // The stored row is loaded first and an unknown id becomes 404, so the sent
                    // fields are applied over current values instead of replacing the whole
                    // record.
                    if (!OperazioniRecuperoDb.Search(ref cmm, id, ref data)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    // MapField receives the loaded row by ref together with the sent object; the
                    // id check comes after it, so a body that sets opr_id to another value is
                    // refused, for example patch/7 with opr_id 8 gives 400.
                    DbUtils.MapField<OperazioniRecuperoDb>(ref data, value.Data[0]);
                    if (data.opr_id != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                    // Code and name are trimmed and checked after the merge, so they are validated
                    // even when the patch did not send them.
                    data.opr_code = (data.opr_code ?? string.Empty).Trim();
                    data.opr_name = (data.opr_name ?? string.Empty).Trim();
                    if (String.IsNullOrWhiteSpace(data.opr_code)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                    if (String.IsNullOrWhiteSpace(data.opr_name)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                    object op = null;
                    // The merged row is written on the same connection and command used for the
                    // lookup.
                    DbUtils.SqlWrite<OperazioniRecuperoDb, object>(ref cmm, OperazioniRecuperoDb.Write, DbMessage.DB_UPDATE, ref data, ref op);

                    if (Out.Data == null) Out.Data = new List<OperazioniRecuperoDb>();
                    Out.Data.Add(data);
                    Out.RecordsTotal++;

                    conn.Close();
                    return Out;
                }
            }
            catch (RsaException err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException err)
            {
                int i = 0;
                if (err.Errors.Count > 0) i = err.Errors[0].NativeError;
                RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException err)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }

        }

        /// <summary>
        /// Delete the element identified by the provided parameters
        /// </summary>
        /// <param name="id">Id of the element to be updated</param>
        [HttpDelete]
        [Route("api/rentri/operazioni-recupero/delete/{id}")]
        public void Delete(int id)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmm = new OdbcCommand();
                    cmm.Connection = conn;

                    OperazioniRecuperoDb data = new OperazioniRecuperoDb();
                    // Deleting an unknown id gives 404 rather than succeeding silently.
                    if (!OperazioniRecuperoDb.Search(ref cmm, id, ref data)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    object op = null;
                    // The loaded row, not just the id, is handed to Write with DB_DELETE. On
                    // success the action returns nothing, which Web API sends as 204 No Content.
                    DbUtils.SqlWrite<OperazioniRecuperoDb, object>(ref cmm, OperazioniRecuperoDb.Write, DbMessage.DB_DELETE, ref data, ref op);
                }
            }
            catch (RsaException err)
            {
                // An RsaException whose code equals RsaException.CancelErr means the delete was
                // refused and is answered with 403; every other RsaException stays a 500.
                if (err.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse ret1 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, ret1);
                }
                RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException err)
            {
                int i = 0;
                if (err.Errors.Count > 0) i = err.Errors[0].NativeError;
                RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException err)
            {
                // The 404 for an unknown id arrives here and keeps its status.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
            }
        }
    }
}
