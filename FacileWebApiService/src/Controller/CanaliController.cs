/*
 * Serves HTTP endpoints that read and write rows of the admin.canali table over ODBC, returning
 * them inside a FacileJson envelope whose RecordsTotal is raised once for each item added to Data.
 * Reads either open their own connection and build SQL here, or go through CanaliDb.Search. Writes
 * go through DbUtils.SqlWrite with CanaliDb.Write and a DbMessage code. Body checks run before
 * each action's try block. Every action then ends in the same catch chain, which turns
 * RsaException, OdbcException and any other exception into an RsaResponse sent as HTTP 500, and
 * logs and rethrows HttpResponseException unchanged.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System.Data.Odbc;
using System.Net;
using System.Text.RegularExpressions;
using FacileWebApiService.Extensions;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Every action of this controller accepts cross-origin calls from any origin, with any header
    /// and any method.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class CanaliController : RsaApiController
    {
        /// <summary>
        /// Riga vuota per inserimento
        /// </summary>
        /// <returns><see cref="CanaliDb"/></returns>
        [HttpGet]
        public FacileJson<CanaliDb> Blank()
        {
            // Proposes the code for a new row: one above the current maximum, so a table whose
            // highest can_codice is 41 yields 42, and an empty table yields 1 through COALESCE.
            // Only can_codice is set; the other fields keep whatever a new CanaliDb holds, since
            // no DbUtils.Initialize call is made here.
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();

                    OdbcCommand cmd = new OdbcCommand { Connection = cn };

                    FacileJson<CanaliDb> oRet = new FacileJson<CanaliDb>();

                    //cerco codice massimo
                    cmd.CommandText = DbUtils.QueryAdapt(@"SELECT COALESCE(MAX(can_codice),0) AS codice FROM admin.canali");
                    OdbcDataReader rdr = cmd.ExecuteReader();
                    // An aggregate query with no GROUP BY returns exactly one row, so this loop
                    // runs once and Data ends with a single item.
                    while (rdr.Read())
                    {
                        var o = new CanaliDb();
                        o.can_codice = 1 + (rdr.GetInt32(rdr.GetOrdinal("codice")));

                        if (oRet.Data == null)
                            oRet.Data = new List<CanaliDb>();
                        oRet.Data.Add(o);
                        oRet.RecordsTotal++;
                    }
                    rdr.Close();

                    cn.Close();

                    return oRet;
                }
            }
            catch (RsaException ex)
            {
                // The RsaException's own error code and stack trace are carried into the
                // RsaResponse, which CreateHttpResponseException sends as 500.
                var ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException ex)
            {
                // The native code of the first ODBC error becomes the response code; it stays 0
                // when the driver reported no error entries.
                var el = 0;
                if (ex.Errors.Count > 0)
                {
                    el = ex.Errors[0].NativeError;
                }
                var ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, (int)el, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException ex)
            {
                // Catches HttpResponseException thrown inside the try body so it is not rewrapped
                // by the generic catch below. Exceptions thrown from the sibling catch blocks
                // above are not caught here.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is reported with code 0 and the exception's own message.
                var ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
        }

        /// <summary>
        /// Optional query-string values: top and skip go to DbUtils.QueryAdapt, orderby picks the
        /// sort, search is matched on description and code, filter is appended as a raw condition,
        /// and inlinecount asks for a separate total.
        /// </summary>
        [HttpGet]
        [Route("api/canali/get")]
        public FacileJson<CanaliDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            // The same WHERE clause is built twice, once for COUNT and once for the rows. Any
            // change to the filter or search part must be made in both places, or the inline total
            // will disagree with the rows listed.
            try
            {
                // A filter that SqlDangerCheck flags raises an RsaException carrying the
                // reserved-words message, which the catch chain below returns as 500.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<CanaliDb> oRet = new FacileJson<CanaliDb>();

                    cn.Open();

                    OdbcCommand cmd = new OdbcCommand { Connection = cn };

                    // The search text is uppercased before quoting, so matches on can_desc rely on
                    // stored descriptions being uppercase, which Post, Put and Patch enforce.
                    // Wildcards are not added here; a caller wanting a partial match must send
                    // them.
                    var search_q = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();

                    //TotalRecords
                    int tot_el = 0;
                    string strquery;
                    if (inlinecount)
                    {
                        // The COUNT is taken only when inlinecount is true; otherwise tot_el stays
                        // 0 and is never used.
                        strquery = @"SELECT COUNT(*) FROM admin.canali";
                        // can_codice > 0 keeps code 0 and negative codes out of both the count and
                        // the list.
                        if (string.IsNullOrWhiteSpace(filter))
                            strquery += " WHERE can_codice > 0";
                        else
                            strquery += " WHERE can_codice > 0 AND (" + filter + ")";
                        // The code is cast to VARCHAR(15) and trimmed so the same search pattern
                        // can also match numeric codes.
                        if (!string.IsNullOrWhiteSpace(search))
                            strquery += " AND (can_desc LIKE " + search_q + " OR TRIM(CAST(can_codice AS VARCHAR(15))) LIKE " + search_q + ")";
                        cmd.CommandText = DbUtils.QueryAdapt(strquery);

                        // Convert.ToInt64 accepts whatever numeric type the driver returns for
                        // COUNT, and the result is then narrowed to int.
                        tot_el = (int)Convert.ToInt64(cmd.ExecuteScalar());

                    }


                    strquery = @"SELECT * FROM admin.canali";
                    if (string.IsNullOrWhiteSpace(filter))
                        strquery += " WHERE can_codice > 0";
                    else
                        strquery += " WHERE can_codice > 0 AND (" + filter + ")";

                    if (!string.IsNullOrWhiteSpace(search))
                        strquery += " AND (can_desc LIKE " + search_q + " OR TRIM(CAST(can_codice AS VARCHAR(15))) LIKE " + search_q + ")";
                    // orderby is used only if every character is a letter, digit, underscore, dot,
                    // comma or whitespace. For example, "can_desc DESC" is used as given, while
                    // "can_desc;--" fails the pattern and falls back to ORDER BY can_codice.
                    if (string.IsNullOrWhiteSpace(orderby) || !Regex.IsMatch(orderby, @"^[A-Za-z0-9_.,\s]+$"))
                        strquery += " ORDER BY can_codice";
                    else
                        strquery += " ORDER BY " + orderby;

                    // Unlike the COUNT query, this one is adapted together with top and skip; both
                    // default to 0.
                    cmd.CommandText = DbUtils.QueryAdapt(strquery, top, skip);

                    OdbcDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        CanaliDb obj = new CanaliDb();

                        // Each row object goes through DbUtils.Initialize and then DbUtils.SqlRead
                        // on the current reader row. GetForSync calls SqlRead alone.
                        DbUtils.Initialize<CanaliDb>(ref obj);
                        DbUtils.SqlRead<CanaliDb>(ref rdr, ref obj);

                        if (oRet.Data == null)
                            oRet.Data = new List<CanaliDb>();
                        oRet.Data.Add(obj);
                        oRet.RecordsTotal++;
                    }
                    rdr.Close();

                    cn.Close();

                    // RecordsTotal counts the rows read, but with inlinecount it is replaced by
                    // the COUNT result, so it can differ from Data.Count.
                    if (inlinecount) oRet.RecordsTotal = tot_el;

                    return oRet;
                }
            }
            catch (RsaException ex)
            {
                var ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException ex)
            {
                var el = 0;
                if (ex.Errors.Count > 0)
                {
                    el = ex.Errors[0].NativeError;
                }
                var ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, (int)el, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
        }

        [HttpGet]
        [Route("api/canali/get/{codice}")]
        public FacileJson<CanaliDb> Get(int codice)
        {
            // CanaliDb.Search fills obj and reports whether the code exists. A missing code
            // returns an envelope with Data null and RecordsTotal 0, not 404 as in Patch and
            // Delete.
            try
            {
                FacileJson<CanaliDb> oRet = new FacileJson<CanaliDb>();

                CanaliDb obj = new CanaliDb();

                OdbcCommand cmd = null;

                if (CanaliDb.Search(ref cmd, codice, ref obj))
                {
                    if (oRet.Data == null)
                        oRet.Data = new List<CanaliDb>();
                    oRet.Data.Add(obj);
                    oRet.RecordsTotal++;

                }
                return oRet;
            }
            catch (RsaException ex)
            {
                var ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException ex)
            {
                var el = 0;
                if (ex.Errors.Count > 0)
                {
                    el = ex.Errors[0].NativeError;
                }
                var ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, (int)el, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
        }


        /// <summary>
        /// The nested routes let limit, offset and data be given in the path in that order. A date
        /// therefore needs limit and offset before it, and 0 for both is the default.
        /// </summary>
        [HttpGet]
        [Route("api/canali/getforsync")]
        [Route("api/canali/getforsync/{limit}")]
        [Route("api/canali/getforsync/{limit}/{offset}")]
        [Route("api/canali/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<CanaliDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();

                    FacileJson<CanaliDb> oRet = new FacileJson<CanaliDb>();

                    OdbcCommand cmd = new OdbcCommand { Connection = cn };

                    // With a date, only rows whose can_last_update is at or after it are returned,
                    // oldest first, through a bound ? parameter. Without a date, every row is
                    // returned in code order. Unlike GetList, neither branch excludes codes of 0
                    // or below.
                    if (data.HasValue)
                    {
                        cmd.CommandText = DbUtils.QueryAdapt(@"SELECT * FROM admin.canali WHERE can_last_update >= ? ORDER BY can_last_update", limit, offset);
                        // The parameter collection is cleared before the single positional
                        // parameter is added, so only one value is bound to the single
                        // placeholder.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        cmd.CommandText = DbUtils.QueryAdapt(@"SELECT * FROM admin.canali ORDER BY can_codice", limit, offset);
                        cmd.Parameters.Clear();
                    }
                    OdbcDataReader rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        CanaliDb obj = new CanaliDb();

                        // No DbUtils.Initialize here: each new CanaliDb is filled by SqlRead
                        // alone.
                        DbUtils.SqlRead<CanaliDb>(ref rdr, ref obj);

                        if (oRet.Data == null)
                            oRet.Data = new List<CanaliDb>();
                        oRet.Data.Add(obj);
                        oRet.RecordsTotal++;
                    }
                    rdr.Close();

                    cn.Close();
                    return oRet;
                }
            }
            catch (RsaException ex)
            {
                var ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException ex)
            {
                var el = 0;
                if (ex.Errors.Count > 0)
                {
                    el = ex.Errors[0].NativeError;
                }
                var ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, (int)el, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
        }

        /// <summary>
        /// Applies a batch received from a sync, writing each record with its own incoming
        /// can_codice. Post, by contrast, renumbers the records.
        /// </summary>
        [HttpPost]
        [Route("api/canali/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<CanaliDb> value)
        {
            // These checks run before the try block, so their 400 responses skip the logging done
            // by the HttpResponseException catch.
            if (value == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");

            // The declared count must match the list size; for example, three items with
            // RecordsTotal 2 are rejected with 400.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();

                    OdbcCommand cmd = new OdbcCommand { Connection = cn };

                    FacileJson<TableSync> oRet = new FacileJson<TableSync>();

                    // Exactly one TableSync is returned per input record, in input order, with
                    // codice copied from the record, so the caller can match results to what it
                    // sent.
                    foreach (var o in value.Data)
                    {
                        var obj = o;

                        TableSync ts = new TableSync();
                        ts.codice = obj.can_codice;

                        // A per-record try keeps one failing record from stopping the batch. The
                        // failure is stored in ts.ex and the loop continues, so the call can
                        // return normally even when every record failed.
                        try
                        {
                            object other = null;

                            // This overload passes the command already bound to the open
                            // connection, so every record in the batch is written through the same
                            // connection.
                            DbUtils.SqlWrite<CanaliDb, object>(ref cmd, CanaliDb.Write, DbMessage.DB_BULK_INS, ref obj, ref other);
                        }
                        catch (RsaException ex)
                        {
                            ts.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                        }
                        catch (OdbcException ex)
                        {
                            var el = 0;
                            if (ex.Errors.Count > 0)
                            {
                                el = ex.Errors[0].NativeError;
                            }
                            ts.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, (int)el, ex.Message, ex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            ts.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }

                        if (oRet.Data == null)
                            oRet.Data = new List<TableSync>();
                        oRet.Data.Add(ts);
                        oRet.RecordsTotal++;

                    }
                    cn.Close();

                    return oRet;
                }
            }
            catch (RsaException ex)
            {
                var ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException ex)
            {
                var el = 0;
                if (ex.Errors.Count > 0)
                {
                    el = ex.Errors[0].NativeError;
                }
                var ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, (int)el, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
        }

        /// <summary>
        /// Inserts new rows, giving each a code above the current maximum. Records whose
        /// description is empty are left out of the result.
        /// </summary>
        public FacileJson<CanaliDb> Post([FromBody] FacileJson<CanaliDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non corrispondente");


            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();

                    OdbcCommand cmd = new OdbcCommand { Connection = cn };

                    FacileJson<CanaliDb> oRet = new FacileJson<CanaliDb>();

                    // cerco il codice max
                    cmd.CommandText = DbUtils.QueryAdapt(@"SELECT COALESCE(MAX(can_codice),0) FROM admin.canali");
                    // The maximum is read once, before the loop; later codes come from id, which
                    // advances only after a successful write.
                    long id = Convert.ToInt64(cmd.ExecuteScalar());


                    foreach (var o in value.Data)
                    {
                        object other = null;
                        var obj = o;

                        // Codes are assigned before the description check. With a maximum of 7 and
                        // descriptions "a", " ", "b", the first gets 8 and is written. The second
                        // is given 9 but is skipped, so id stays 8. The third then gets 9.
                        obj.can_codice = 1 + (int)id;
                        // A null description becomes empty; it is then uppercased and trimmed, the
                        // form GetList's uppercase search relies on.
                        obj.can_desc = (obj.can_desc ?? "").ToUpper().Trim();

                        if (string.IsNullOrWhiteSpace(obj.can_desc))
                        {
                            // An empty description fails the whole request only when it is the
                            // sole record; in a larger batch such a record is dropped without any
                            // error.
                            if (value.Data.Count == 1) throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Descrizione vuota");
                        }
                        else
                        {
                            DbUtils.SqlWrite<CanaliDb, object>(ref cmd, CanaliDb.Write, DbMessage.DB_INSERT, ref obj, ref other);

                            //aggiorno l'id
                            id = obj.can_codice;

                            // Only written records are returned, so RecordsTotal can be lower than
                            // the input count. If every record in a batch of several is skipped,
                            // Data stays null.
                            if (oRet.Data == null)
                                oRet.Data = new List<CanaliDb>();
                            oRet.Data.Add(obj);
                            oRet.RecordsTotal++;
                        }
                    }


                    cn.Close();

                    return oRet;
                }
            }
            catch (RsaException ex)
            {
                var ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException ex)
            {
                var el = 0;
                if (ex.Errors.Count > 0)
                {
                    el = ex.Errors[0].NativeError;
                }
                var ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, (int)el, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
        }

        /// <summary>
        /// Replaces one row with the single record in the body. The code in the route must equal
        /// the record's can_codice.
        /// </summary>
        public FacileJson<CanaliDb> Put(int id, [FromBody] FacileJson<CanaliDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            // Exactly one record is accepted; an empty list or several records get 400.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {

                FacileJson<CanaliDb> oRet = new FacileJson<CanaliDb>();

                object other = null;

                CanaliDb obj = value.Data[0];

                // This 400 is raised inside the try block, so it passes through the
                // HttpResponseException catch, which logs it before rethrowing.
                if (obj.can_codice != id) throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                // The description gets the same normalization as in Post before the empty check.
                obj.can_desc = (obj.can_desc ?? "").ToUpper().Trim();

                if (string.IsNullOrWhiteSpace(obj.can_desc)) throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Descrizione vuota");

                // This overload receives no command, and Put opens no connection of its own for
                // the update. The whole object as sent is written with DB_UPDATE.
                DbUtils.SqlWrite<CanaliDb, object>(CanaliDb.Write, DbMessage.DB_UPDATE, ref obj, ref other);

                if (oRet.Data == null)
                    oRet.Data = new List<CanaliDb>();
                oRet.Data.Add(obj);
                oRet.RecordsTotal++;

                return oRet;
            }
            catch (RsaException ex)
            {
                var ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException ex)
            {
                var el = 0;
                if (ex.Errors.Count > 0)
                {
                    el = ex.Errors[0].NativeError;
                }
                var ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, (int)el, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
        }

        /// <summary>
        /// Unlike Put, it starts from the stored row and overlays only what the body carries, so
        /// fields missing from the body keep their stored values.
        /// </summary>
        public FacileJson<CanaliDb> Patch(int id, [FromBody] GenericJson value)
        {
            if (value == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            if (value.Data.Count != 1)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                FacileJson<CanaliDb> oRet = new FacileJson<CanaliDb>();


                object other = null;

                CanaliDb obj = new CanaliDb();
                OdbcCommand cmd = null;

                // Search both confirms the row exists, answering 404 if it does not, and loads its
                // current values into obj.
                if (!CanaliDb.Search(ref cmd, id, ref obj)) throw CreateHttpResponseException(System.Net.HttpStatusCode.NotFound, "Risorsa non trovata");

                // DbUtils.MapField overlays the body's single item onto the loaded record.
                DbUtils.MapField<CanaliDb>(ref obj, value.Data[0]);

                // The code is checked after mapping, so a patch whose body carries a different
                // can_codice is rejected rather than written.
                if (obj.can_codice != id) throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                obj.can_desc = (obj.can_desc ?? "").ToUpper().Trim();

                if (string.IsNullOrWhiteSpace(obj.can_desc)) throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Descrizione vuota");

                // The merged record is normalized and checked like Put's, then written with
                // DB_UPDATE.
                DbUtils.SqlWrite<CanaliDb, object>(CanaliDb.Write, DbMessage.DB_UPDATE, ref obj, ref other);

                if (oRet.Data == null)
                    oRet.Data = new List<CanaliDb>();
                oRet.Data.Add(obj);
                oRet.RecordsTotal++;

                return oRet;
            }
            catch (RsaException ex)
            {
                var ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (OdbcException ex)
            {
                var el = 0;
                if (ex.Errors.Count > 0)
                {
                    el = ex.Errors[0].NativeError;
                }
                var ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, (int)el, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
        }

        /// <summary>
        /// Removes one row by code. It returns no body, and a missing code gives 404.
        /// </summary>
        public void Delete(int id)
        {
            try
            {
                CanaliDb obj = new CanaliDb();

                OdbcCommand cmd = null;

                // The record is loaded first, so DB_DELETE is given the full stored row, not only
                // its code.
                if (!CanaliDb.Search(ref cmd, id, ref obj)) throw CreateHttpResponseException(System.Net.HttpStatusCode.NotFound, "Risorsa non trovata");

                object other = null;

                DbUtils.SqlWrite<CanaliDb, object>(CanaliDb.Write, DbMessage.DB_DELETE, ref obj, ref other);
            }
            catch (RsaException ex)
            {
                // An RsaException carrying CancelErr is answered with 403 Forbidden; every other
                // RsaException becomes 500, as in the other actions.
                if (ex.ErrorCode == RsaException.CancelErr)
                {
                    var ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.Forbidden, ret);
                }
                else
                {
                    var ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
                }
            }
            catch (OdbcException ex)
            {
                var el = 0;
                if (ex.Errors.Count > 0)
                {
                    el = ex.Errors[0].NativeError;
                }
                var ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, (int)el, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ret);
            }
        }
    }
}
