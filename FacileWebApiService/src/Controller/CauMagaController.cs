using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;

using System.Diagnostics;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Extensions;
using static FacileWebApiService.Helpers.DbUtils;

namespace FacileWebApiService.Controller
{
    ///<remarks>
    ///  <list type="bullet">
    ///   <listheader>
    ///     <term>Methods</term>
    ///   </listheader>
    ///   <item> 
    ///     <term>
    ///       <see cref="CauMagaController.Blank()"/>
    ///     </term>
    ///   </item>
    ///   <item> 
    ///     <term>
    ///       <see cref="CauMagaController.GetList(int, int, string, string, string, bool, bool)"/>
    ///     </term>
    ///   </item>
    ///   <item> 
    ///     <term>
    ///       <see cref="CauMagaController.Get(int, bool)"/>
    ///     </term>
    ///   </item>
    ///   <item> 
    ///     <term>
    ///       <see cref="CauMagaController.GetForSync(int, int, Nullable{DateTime})"/>
    ///     </term>
    ///   </item>
    ///   <item>
    ///     <term>
    ///       <see cref="CauMagaController.PostFromSync(FacileJson{CauMagaDb})"/>
    ///     </term>
    ///   </item>
    ///   <item> 
    ///     <term>
    ///       <see cref="CauMagaController.Post(FacileJson{CauMagaDb})"/>
    ///     </term>
    ///   </item>
    ///   <item>
    ///     <term>
    ///       <see cref="CauMagaController.Put(int, FacileJson{CauMagaDb})"/>
    ///     </term>
    ///   </item>
    ///   <item>
    ///     <term>
    ///       <see cref="CauMagaController.Patch(int, GenericJson)"/>
    ///     </term>
    ///   </item>
    ///   <item>
    ///     <term>
    ///       <see cref="CauMagaController.Delete(int)"/>
    ///     </term>
    ///   </item>
    ///  </list>
    ///</remarks>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class CauMagaController : RsaApiController
    {

        #region Public methods

        /// <summary>
        /// Creates a new (blank) instance of Causali di magazzino record for view rendering in document library.
        /// </summary>
        /// 
        /// <returns>
        /// JSON containing a new Causali di magazzino record.
        /// </returns>
        [HttpGet()]
        public FacileJson<CauMagaDb> Blank()
        {
            try
            {
                // codice connessione
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<CauMagaDb> json = new FacileJson<CauMagaDb>();
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn,
                        CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(cau_codice),0) as codice FROM admin.caumaga1")
                    };
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        CauMagaDb instance = new CauMagaDb();
                        instance.cau_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice"));
                        if (json.Data == null) { json.Data = new List<CauMagaDb>(); }
                        json.Data.Add(instance);
                        json.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                    return json;
                }
            }
            #region Eccezioni
            catch (RsaException rsa_expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rsa_expt.GetError(), msg: rsa_expt.Message, stack: rsa_expt.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbc_expt)
            {
                int icode = 0;
                if (odbc_expt.Errors.Count > 0)
                {
                    icode = odbc_expt.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: icode, msg: odbc_expt.Message, stack: odbc_expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException expt)
            {
#                 if LOCALTRACE
                Serilog.Log.Error(string.Format("Generata HttpResponseException non gestita : {0}: {1}\n{2}\n\n", expt.GetType().FullName, expt.Message, expt.StackTrace));
#                 endif
                throw;
            }
            catch (Exception expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: expt.Message, stack: expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            #endregion // Eccezioni
        }


        /// <summary>
        /// Service method for listing Causali di magazzino.
        /// </summary>
        /// 
        /// <param name="top">
        /// Maximum number of records to be returned. Default value 0 indicates to return all matching records.
        /// </param>
        /// 
        /// <param name="skip">
        /// Number of records to be skipped for paging. Default value 0 indicates no paging is needed.
        /// </param>
        /// 
        /// <param name="orderby">
        /// Order by clause. If missing, results will be ordered by primary key field(s) ascending.
        /// </param>
        /// 
        /// <param name="search">
        /// Search value for restricting results (acts locally on table fields only: does not
        /// take into account any other table).
        /// </param>
        /// 
        /// <param name="filter">
        /// Filter clause for extracting results (acts locally on table fields only: does not
        /// take into account any other table).
        /// </param>
        /// 
        /// <param name="inlinecount">
        /// If equal to 'false' record total will not be calculated: RecordsTotal will be initialized 
        /// to the number of records per page instead. If equal to 'true' total record count will be 
        /// calculated (this may be time consuming loading on the database).
        /// </param>
        /// 
        /// <param name="joined">
        /// If equal to 'true' then nested joined tables will be loaded also.
        /// </param>
        /// 
        /// <returns>
        /// JSON containing a list of Causali di magazzino records.
        /// </returns>
        [HttpGet()]
        [Route("api/caumaga/get")]
        public FacileJson<CauMagaDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "",
                                               string filter = "", bool inlinecount = false, bool joined = false)
        {
            try
            {
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                // codice connessione
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<CauMagaDb> json = new FacileJson<CauMagaDb>();
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    // search sql string
                    string sqlsrc = string.IsNullOrWhiteSpace(search) ? "" : FacileWebApiService.Extensions.StringExtensions.SqlQuote(s: search.ToUpper(), percentBefore: true, percentAfter: true, escapeWildcards: true);
                    String count_query, var_query;
                    // Count query (to be optionally used later)
                    long count_res = 0;
                    if (inlinecount == true)
                    {
                        // Simple COUNT
                        count_query = "SELECT COUNT(*) FROM admin.caumaga1";
                        if (String.IsNullOrWhiteSpace(filter)) { count_query += " WHERE cau_codice > 0"; }
                        else { count_query += " WHERE cau_codice > 0 AND (" + filter + ")"; }
                        // ricerca testuale
                        if (!String.IsNullOrWhiteSpace(search))
                        {
                            // text columns only
                            count_query += @" AND (cau_desc LIKE " + sqlsrc +
                                @" OR TRIM(CAST(cau_codice AS VARCHAR(15))) LIKE " + sqlsrc + ")";
                        }
                        cmd.CommandText = DbUtils.QueryAdapt(sql: count_query);
                        count_res = Convert.ToInt64(cmd.ExecuteScalar());
                    }
                    // Query building
                    // uso il join
                    var_query = joined ? CauMagaDb.GetJoinQuery() : "SELECT * FROM admin.caumaga1";
                    if (String.IsNullOrWhiteSpace(filter)) { var_query += " WHERE cau_codice > 0"; }
                    else { var_query += " WHERE cau_codice > 0 AND (" + filter + ")"; }
                    // ricerca testuale
                    if (!String.IsNullOrWhiteSpace(search))
                    {
                        // text columns only
                        var_query += @" AND (cau_desc LIKE " + sqlsrc +
                            @" OR TRIM(CAST(cau_codice AS VARCHAR(15))) LIKE " + sqlsrc + ")";
                    }
                    // ordinamento
                    if (String.IsNullOrWhiteSpace(orderby)) { var_query += " ORDER BY cau_codice"; }
                    else if (!orderby.IsOrderByList()) { throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido"); }
                    else { var_query += " ORDER BY " + orderby; }
                    cmd.CommandText = DbUtils.QueryAdapt(sql: var_query, top: top, skip: skip);
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        CauMagaDb instance = new CauMagaDb();
                        // leggo gli eventuali campi di join
                        SqlRead(reader: ref reader, obj: ref instance, exclude: (joined == true) ? null : CauMagaDb.GetJoinExcludeFields());
                        if (json.Data == null) { json.Data = new List<CauMagaDb>(); }
                        json.Data.Add(instance);
                        json.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                    if (inlinecount == true)
                    {
                        // Total row count computed without limit and offset
                        json.RecordsTotal = count_res;
                    }
                    return json;
                }
            }
            #region Eccezioni
            catch (RsaException rsa_expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rsa_expt.GetError(), msg: rsa_expt.Message, stack: rsa_expt.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbc_expt)
            {
                int icode = 0;
                if (odbc_expt.Errors.Count > 0)
                {
                    icode = odbc_expt.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: icode, msg: odbc_expt.Message, stack: odbc_expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException expt)
            {
#                 if LOCALTRACE
                Serilog.Log.Error(string.Format("Generata HttpResponseException non gestita : {0}: {1}\n{2}\n\n", expt.GetType().FullName, expt.Message, expt.StackTrace));
#                 endif
                throw;
            }
            catch (Exception expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: expt.Message, stack: expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            #endregion // Eccezioni
        }


        /// <summary>
        /// Service method for listing Causali di magazzino.
        /// </summary>
        /// 
        /// <param name="top">
        /// Maximum number of records to be returned. Default value 0 indicates to return all matching records.
        /// </param>
        /// 
        /// <param name="skip">
        /// Number of records to be skipped for paging. Default value 0 indicates no paging is needed.
        /// </param>
        /// 
        /// <param name="orderby">
        /// Order by clause. If missing, results will be ordered by primary key field(s) ascending.
        /// </param>
        /// 
        /// <param name="search">
        /// Search value for restricting results (acts locally on table fields only: does not
        /// take into account any other table).
        /// </param>
        /// 
        /// <param name="filter">
        /// Filter clause for extracting results (acts locally on table fields only: does not
        /// take into account any other table).
        /// </param>
        /// 
        /// <param name="inlinecount">
        /// If equal to 'false' record total will not be calculated: RecordsTotal will be initialized 
        /// to the number of records per page instead. If equal to 'true' total record count will be 
        /// calculated (this may be time consuming loading on the database).
        /// </param>
        /// 
        /// <param name="joined">
        /// If equal to 'true' (the default) then nested joined tables will be loaded also.
        /// </param>
        /// 
        /// <returns>
        /// JSON containing a list of Causali di magazzino records.
        /// </returns>
        [HttpGet()]
        [Route("api/caumaga/getjoined")]
        public FacileJson<CauMagaDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "",
                                               string filter = "", bool inlinecount = false, bool joined = true)
        {
            return GetList(top, skip, orderby, search, filter, inlinecount, joined);
        }


        /// <summary>
        /// Service method for reading a single Causali di magazzino.
        /// </summary>
        /// 
        /// <param name="codice">
        /// Value for primary key identifier field.
        /// </param>
        /// 
        /// <param name="joined">
        /// If equal to 'true' then nested joined tables will be loaded also.
        /// </param>
        /// 
        /// <returns>
        /// JSON containing the requested Causali di magazzino record.
        /// </returns>
        [HttpGet()]
        [Route("api/caumaga/get/{codice}")]
        [Route("api/caumaga/get/{codice}/{joined}")]
        public FacileJson<CauMagaDb> Get(int codice, bool joined = false)
        {
            try
            {
                FacileJson<CauMagaDb> json = new FacileJson<CauMagaDb>();
                CauMagaDb instance = new CauMagaDb();
                OdbcCommand cmd = null;
                if (CauMagaDb.Search(ref cmd, codice: codice, cau: ref instance, joined: joined) == true)
                {
                    if (json.Data == null) { json.Data = new List<CauMagaDb>(); }
                    json.Data.Add(instance);
                    json.RecordsTotal++;
                }
                return json;
            }
            #region Eccezioni
            catch (RsaException rsa_expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rsa_expt.GetError(), msg: rsa_expt.Message, stack: rsa_expt.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbc_expt)
            {
                int icode = 0;
                if (odbc_expt.Errors.Count > 0)
                {
                    icode = odbc_expt.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: icode, msg: odbc_expt.Message, stack: odbc_expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException expt)
            {
#                 if LOCALTRACE
                Serilog.Log.Error(string.Format("Generata HttpResponseException non gestita : {0}: {1}\n{2}\n\n", expt.GetType().FullName, expt.Message, expt.StackTrace));
#                 endif
                throw;
            }
            catch (Exception expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: expt.Message, stack: expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            #endregion // Eccezioni
        }


        /// <summary>
        /// Service method for reading a single Causali di magazzino.
        /// </summary>
        /// 
        /// <param name="codice">
        /// Value for primary key identifier field.
        /// </param>
        /// 
        /// <returns>
        /// JSON containing the requested Causali di magazzino record.
        /// </returns>
        [HttpGet()]
        [Route("api/caumaga/getjoined/{codice}")]
        public FacileJson<CauMagaDb> GetJoined(int codice)
        {
            return Get(codice: codice, joined: true);
        }


        /// <summary>
        /// Service method listing updated Causali di magazzino records' id for
        /// syncronization purposes.
        /// </summary>
        ///         
        /// <param name="limit">
        /// Maximum number of records to be returned. Default value 0 indicates to return all matching records.
        /// </param>
        /// 
        /// <param name="offset">
        /// Number of records to be skipped for paging. Default value 0 indicates no paging is needed.
        /// </param>
        /// 
        /// <param name="data">
        /// Base data: only records updated on or after this moment will be positively returned by
        /// this service method.
        /// </param>
        ///             
        /// <returns>
        /// JSON containing a list of Causali di magazzino.
        /// </returns>
        [HttpGet()]
        [Route("api/caumaga/getforsync")]
        [Route("api/caumaga/getforsync/{limit}")]
        [Route("api/caumaga/getforsync/{limit}/{offset}")]
        [Route("api/caumaga/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<CauMagaDb> GetForSync(int limit = 0, int offset = 0, Nullable<DateTime> data = null)
        {
            try
            {
                // codice connessione
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<CauMagaDb> json = new FacileJson<CauMagaDb>();
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    if (data.HasValue)
                    {
                        cmd.CommandText = DbUtils.QueryAdapt(sql: "SELECT * FROM admin.caumaga1 WHERE cau_last_update >= ? ORDER BY cau_last_update",
                                                             top: limit, skip: offset);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        cmd.CommandText = DbUtils.QueryAdapt(sql: "SELECT * FROM admin.caumaga1 ORDER BY cau_codice", top: limit, skip: offset);
                        cmd.Parameters.Clear();
                    }
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        CauMagaDb instance = new CauMagaDb();
                        SqlRead(reader: ref reader, obj: ref instance, exclude: CauMagaDb.GetJoinExcludeFields());
                        if (json.Data == null) { json.Data = new List<CauMagaDb>(); }
                        json.Data.Add(instance);
                        json.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                    return json;
                }
            }
            #region Eccezioni
            catch (RsaException rsa_expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rsa_expt.GetError(), msg: rsa_expt.Message, stack: rsa_expt.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbc_expt)
            {
                int icode = 0;
                if (odbc_expt.Errors.Count > 0)
                {
                    icode = odbc_expt.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: icode, msg: odbc_expt.Message, stack: odbc_expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException expt)
            {
#                 if LOCALTRACE
                Serilog.Log.Error(string.Format("Generata HttpResponseException non gestita : {0}: {1}\n{2}\n\n", expt.GetType().FullName, expt.Message, expt.StackTrace));
#                 endif
                throw;
            }
            catch (Exception expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: expt.Message, stack: expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            #endregion // Eccezioni
        }


        /// <summary> 
        /// Service method to be used in reverse syncronization between local and remote Causali di magazzino databases.
        /// Bulk insertion is executed: each record is written with a synchronization create message and
        /// the outcome of every single record is reported separately.
        /// </summary>
        /// 
        /// <param name="value">
        /// Data being sent.
        /// </param>
        /// 
        /// <returns>
        /// Element by element processing result (codes array).
        /// </returns>
        [HttpPost()]
        [Route("api/caumaga/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody]FacileJson<CauMagaDb> value)
        {
            // Biz rules
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    FacileJson<TableSync> results = new FacileJson<TableSync>();
                    foreach (var item in value.Data)
                    {
                        CauMagaDb instance = item;
                        // Results filling
                        TableSync curr = new TableSync();
                        curr.codice = instance.cau_codice;
                        try
                        {
                            object conflitto = null;
                            SqlWrite(ref cmd, CauMagaDb.Write, DbMessage.DB_BULK_INS, ref instance, ref conflitto, false, false);
                        }
                        #region Eccezioni
                        catch (RsaException rsa_expt)
                        {
                            curr.ex = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rsa_expt.GetError(), msg: rsa_expt.Message, stack: rsa_expt.GetStackTrace());
                        }
                        catch (OdbcException odbc_expt)
                        {
                            int icode = 0;
                            if (odbc_expt.Errors.Count > 0)
                            {
                                icode = odbc_expt.Errors[0].NativeError;
                            }
                            curr.ex = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: icode, msg: odbc_expt.Message, stack: odbc_expt.StackTrace);
                        }
                        catch (Exception expt)
                        {
                            curr.ex = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: expt.Message, stack: expt.StackTrace);
                        }
                        finally
                        {
                            if (results.Data == null) { results.Data = new List<TableSync>(); }
                            results.Data.Add(curr);
                            results.RecordsTotal++;
                        }
                        #endregion // Eccezioni
                    }
                    conn.Close();
                    return results;
                }
            }
            #region Eccezioni
            catch (RsaException rsa_expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rsa_expt.GetError(), msg: rsa_expt.Message, stack: rsa_expt.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbc_expt)
            {
                int icode = 0;
                if (odbc_expt.Errors.Count > 0)
                {
                    icode = odbc_expt.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: icode, msg: odbc_expt.Message, stack: odbc_expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException expt)
            {
#                 if LOCALTRACE
                Serilog.Log.Error(string.Format("Generata HttpResponseException non gestita : {0}: {1}\n{2}\n\n", expt.GetType().FullName, expt.Message, expt.StackTrace));
#                 endif
                throw; // let it flow
            }
            catch (Exception expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: expt.Message, stack: expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            #endregion // Eccezioni
        }


        /// <summary>
        /// Adds a new Causali di magazzino.
        /// </summary>
        /// 
        /// <param name="value">
        /// New Causali di magazzino record to be added.
        /// </param>
        /// 
        /// <returns>
        /// Newly add Causali di magazzino record (always one record only).
        /// </returns>
        // POST: api/caumaga/
        public FacileJson<CauMagaDb> Post([FromBody]FacileJson<CauMagaDb> value)
        {
            // Biz rules
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<CauMagaDb> json = new FacileJson<CauMagaDb>();
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    // Getting next avalaible codice
                    cmd.CommandText = DbUtils.QueryAdapt(sql: "SELECT COALESCE(MAX(cau_codice),0) FROM admin.caumaga1");
                    long codice = Convert.ToInt64(cmd.ExecuteScalar());
                    foreach (var item in value.Data)
                    {
                        object conf = null;
                        CauMagaDb instance = item;

                        // Record changes
                        instance.cau_codice = (int)(1 + codice);
                        instance.cau_desc = (instance.cau_desc ?? string.Empty).ToUpper().Trim();
                        if (String.IsNullOrWhiteSpace(instance.cau_desc))
                        {
                            if (value.Data.Count == 1)
                            {
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            }
                            else
                            {
                                // Record will be simply ignored
                                continue;
                            }
                        }
                        SqlWrite(ref cmd, CauMagaDb.Write, DbMessage.DB_INSERT, ref instance, ref conf, true, false);
                        // Primary key must be set
                        codice = instance.cau_codice;
                        if (json.Data == null) { json.Data = new List<CauMagaDb>(); }
                        json.Data.Add(instance);
                        json.RecordsTotal++;
                    }
                    conn.Close();
                    return json;
                }
            }
            #region Eccezioni
            catch (RsaException rsa_expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rsa_expt.GetError(), msg: rsa_expt.Message, stack: rsa_expt.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbc_expt)
            {
                int icode = 0;
                if (odbc_expt.Errors.Count > 0)
                {
                    icode = odbc_expt.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: icode, msg: odbc_expt.Message, stack: odbc_expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException expt)
            {
#                 if LOCALTRACE
                Serilog.Log.Error(string.Format("Generata HttpResponseException non gestita : {0}: {1}\n{2}\n\n", expt.GetType().FullName, expt.Message, expt.StackTrace));
#                 endif
                throw; // let it flow
            }
            catch (Exception expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: expt.Message, stack: expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            #endregion // Eccezioni
        }


        /// <summary>
        /// Updates a Causali di magazzino.
        /// </summary>
        /// 
        /// <param name="id">
        /// Value for primary key identifier (read from route).
        /// </param>
        /// 
        /// <param name="value">
        /// Modified Causali di magazzino record.
        /// </param>
        /// 
        /// <returns>
        /// Edited Causali di magazzino record (only one).
        /// </returns>
        // PUT: api/caumaga/5
        public FacileJson<CauMagaDb> Put(int id, [FromBody]FacileJson<CauMagaDb> value)
        {
            // Biz rules
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
                FacileJson<CauMagaDb> json = new FacileJson<CauMagaDb>();
                CauMagaDb instance = value.Data[0];
                if (instance.cau_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                // Record changes
                instance.cau_desc = (instance.cau_desc ?? string.Empty).ToUpper().Trim();
                if (String.IsNullOrWhiteSpace(instance.cau_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }
                object conf = null;
                SqlWrite(CauMagaDb.Write, DbMessage.DB_UPDATE, ref instance, ref conf, true);
                if (json.Data == null) { json.Data = new List<CauMagaDb>(); }
                json.Data.Add(instance);
                json.RecordsTotal++;
                return json;
            }
            #region Eccezioni
            catch (RsaException rsa_expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rsa_expt.GetError(), msg: rsa_expt.Message, stack: rsa_expt.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbc_expt)
            {
                int icode = 0;
                if (odbc_expt.Errors.Count > 0)
                {
                    icode = odbc_expt.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: icode, msg: odbc_expt.Message, stack: odbc_expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException expt)
            {
#                 if LOCALTRACE
                Serilog.Log.Error(string.Format("Generata HttpResponseException non gestita : {0}: {1}\n{2}\n\n", expt.GetType().FullName, expt.Message, expt.StackTrace));
#                 endif
                throw; // let it flow
            }
            catch (Exception expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: expt.Message, stack: expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            #endregion // Eccezioni
        }


        /// <summary>
        /// Executes the partial update of a Causali di magazzino.
        /// </summary>
        /// 
        /// <param name="id">
        /// Value for primary key identifier (read from route).
        /// </param>
        /// 
        /// <param name="value">
        /// The record containing one or more changed fields.
        /// </param>
        /// 
        /// <returns>
        /// Edited Causali di magazzino record (only one).
        /// </returns>
        // PATCH: api/caumaga/5
        public FacileJson<CauMagaDb> Patch(int id, [FromBody]GenericJson value)
        {
            // Biz rules
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    FacileJson<CauMagaDb> json = new FacileJson<CauMagaDb>();
                    CauMagaDb instance = new CauMagaDb();
                    if (CauMagaDb.Search(cmd: ref cmd, codice: id, cau: ref instance, writeLock: false, joined: false) == false)
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    }
                    // Reading partial changes
                    MapField(obj: ref instance, source: value.Data[0]);

                    if (instance.cau_codice != id)
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                    }
                    // Record changes
                    instance.cau_desc = (instance.cau_desc ?? string.Empty).ToUpper().Trim();
                    if (String.IsNullOrWhiteSpace(instance.cau_desc))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                    }
                    object conf = null;
                    SqlWrite(ref cmd, CauMagaDb.Write, DbMessage.DB_UPDATE, ref instance, ref conf, true, false);
                    if (json.Data == null) { json.Data = new List<CauMagaDb>(); }
                    json.Data.Add(instance);
                    json.RecordsTotal++;
                    conn.Close();
                    return json;
                }
            }
            #region Eccezioni
            catch (RsaException rsa_expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rsa_expt.GetError(), msg: rsa_expt.Message, stack: rsa_expt.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException odbc_expt)
            {
                int icode = 0;
                if (odbc_expt.Errors.Count > 0)
                {
                    icode = odbc_expt.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: icode, msg: odbc_expt.Message, stack: odbc_expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException expt)
            {
#                 if LOCALTRACE
                Serilog.Log.Error(string.Format("Generata HttpResponseException non gestita : {0}: {1}\n{2}\n\n", expt.GetType().FullName, expt.Message, expt.StackTrace));
#                 endif
                throw; // let it flow
            }
            catch (Exception expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: expt.Message, stack: expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            #endregion // Eccezioni
        }


        /// <summary>
        /// Deletes a Causali di magazzino.
        /// </summary>
        /// 
        /// <param name="id">
        /// Value for primary key identifier (read from route).
        /// </param>
        // DELETE: api/caumaga/5
        public void Delete(int id)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    CauMagaDb instance = new CauMagaDb();
                    if (CauMagaDb.Search(cmd: ref cmd, codice: id, cau: ref instance, writeLock: false, joined: false) == false)
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    }
                    object conf = null;
                    SqlWrite(ref cmd, CauMagaDb.Write, DbMessage.DB_DELETE, ref instance, ref conf, false, false);
                    conn.Close();
                }
            }
            #region Eccezioni
            catch (RsaException rsa_expt)
            {
                if (rsa_expt.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse err = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rsa_expt.GetError(), msg: rsa_expt.Message, stack: rsa_expt.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, err);
                }
                else 
                {
                    RsaResponse err = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rsa_expt.GetError(), msg: rsa_expt.Message, stack: rsa_expt.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
                }
            }
            catch (OdbcException odbc_expt)
            {
                int icode = 0;
                if (odbc_expt.Errors.Count > 0)
                {
                    icode = odbc_expt.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: icode, msg: odbc_expt.Message, stack: odbc_expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException expt)
            {
#                 if LOCALTRACE
                Serilog.Log.Error(string.Format("Generata HttpResponseException non gestita : {0}: {1}\n{2}\n\n", expt.GetType().FullName, expt.Message, expt.StackTrace));
#                 endif
                throw; // let it flow
            }
            catch (Exception expt)
            {
                RsaResponse err = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: expt.Message, stack: expt.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            #endregion // Eccezioni
        }
        #endregion // Public methods
    }
}
