/*
 * Serves two read-only endpoints over one data set through ODBC: a paged, filtered and searched
 * list, and a single record found by two key values together with its child rows. The list
 * endpoint builds SQL text from base queries supplied by DistintePagDb, appends a fixed key
 * condition, the caller's filter and a four-column text search, and lets DbUtils.QueryAdapt apply
 * paging; an optional count query runs first with the same conditions. The single-record endpoint
 * loads the header through DistintePagDb.Search, then reads rows from admin.scapagro into
 * dsr_list. Both map RsaException, OdbcException and other exceptions to 500 responses carrying an
 * RsaResponse, while HttpResponseException is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Extensions;

namespace FacileWebApiService.Controller
{
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class DistintePagController : RsaApiController
    {
        /// <summary>
        /// With inlinecount false, RecordsTotal is the number of rows in the returned page; with it
        /// true, it is the full match count. For example, 120 matches with top 20 give 20 rows and
        /// RecordsTotal 120, or 20 without inlinecount.
        /// </summary>
        [System.Web.Http.Route("api/distintepag/getjoined")]
        public FacileJson<DistintePagDb> GetJoinedList(
            int top = 0,
            int skip = 0,
            string orderby = "",
            string search = "",
            string filter = "",
            bool inlinecount = false)
        {
            var res = new FacileJson<DistintePagDb>
            {
                Data = new List<DistintePagDb>()
            };

            try
            {
                // filter is concatenated into the WHERE clause as text, so it is checked before
                // any connection is opened; a hit becomes an RsaException, which the catch below
                // returns as 500, not 400.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();

                    string sql_cmd;
                    var cmd = new OdbcCommand
                    {
                        Connection = conn
                    };

                    // For example, search "ros" becomes "%ROS%", and the same value fills all four
                    // LIKE placeholders.
                    string wild_search = "%" + search.ToUpper() + "%";
                    long cnt = 0;

                    if (inlinecount)
                    {
                        // The count query gets the same WHERE conditions as the data query below;
                        // if the two drift apart, RecordsTotal no longer matches the list.
                        sql_cmd = DistintePagDb.GetCountQuery();
                        if (string.IsNullOrWhiteSpace(filter))
                        {
                            // The fixed condition gives every query a WHERE clause, so the filter
                            // and search parts can always be appended with AND.
                            sql_cmd += " WHERE dsp_codice > 0";
                        }
                        else
                        {
                            sql_cmd += " WHERE dsp_codice > 0 AND (" + filter + ")";
                        }
                        if (!string.IsNullOrWhiteSpace(search))
                            sql_cmd += " AND (cli_desc LIKE ? OR dst_desc LIKE ? OR age_desc LIKE ? OR sez_desc LIKE ?)";

                        cmd.CommandText = DbUtils.QueryAdapt(sql_cmd, 0, 0);

                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            // ODBC binds ? placeholders by position, not by name, so exactly four
                            // parameters must be added in the order of the four LIKE terms.
                            cmd.Parameters.Add("clip1", OdbcType.VarChar).Value = wild_search;
                            cmd.Parameters.Add("clip2", OdbcType.VarChar).Value = wild_search;
                            cmd.Parameters.Add("clip3", OdbcType.VarChar).Value = wild_search;
                            cmd.Parameters.Add("clip4", OdbcType.VarChar).Value = wild_search;
                        }
                        cnt = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    sql_cmd = DistintePagDb.GetJoinQuery();

                    if (string.IsNullOrWhiteSpace(filter))
                    {
                        sql_cmd += " WHERE dsp_codice > 0";
                    }
                    else
                    {
                        sql_cmd += " WHERE dsp_codice > 0 AND (" + filter + ")";
                    }

                    if (!string.IsNullOrWhiteSpace(search))
                        sql_cmd += " AND (cli_desc LIKE ? OR dst_desc LIKE ? OR age_desc LIKE ? OR sez_desc LIKE ?)";

                    // Order both by and pagination here
                    if (string.IsNullOrWhiteSpace(orderby) || !Regex.IsMatch(orderby, @"^[A-Za-z0-9_.,\s]+$"))
                    {
                        // orderby is used only when it holds letters, digits, underscore, dot,
                        // comma and whitespace; "dsp_codice desc;" fails on the semicolon and
                        // falls back to dsp_codice.
                        sql_cmd += " ORDER BY dsp_codice";
                    }
                    else
                    {
                        sql_cmd += " ORDER BY " + orderby;
                    }

                    // Paging is applied after ORDER BY is appended, so top and skip act on the
                    // ordered result.
                    cmd.CommandText = DbUtils.QueryAdapt(sql_cmd, top, skip);
                    // The command is reused from the count query; without Clear it would carry
                    // eight parameters for four placeholders.
                    cmd.Parameters.Clear();

                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        cmd.Parameters.Add("clip1", OdbcType.VarChar).Value = wild_search;
                        cmd.Parameters.Add("clip2", OdbcType.VarChar).Value = wild_search;
                        cmd.Parameters.Add("clip3", OdbcType.VarChar).Value = wild_search;
                        cmd.Parameters.Add("clip4", OdbcType.VarChar).Value = wild_search;
                    }

                    var dr = cmd.ExecuteReader();

                    while (dr.Read())
                    {
                        // A fresh object per row keeps values of one row from carrying into the
                        // next.
                        var db = new DistintePagDb();
                        DbUtils.Initialize(ref db);
                        DbUtils.SqlRead(ref dr, ref db);

                        res.Data.Add(db);
                        // This per-row count is replaced by the count query result when
                        // inlinecount is set.
                        res.RecordsTotal++;
                    }

                    dr.Close();
                    conn.Close();

                    // The total is assigned only after the reader loop, so it overrides the page
                    // count.
                    if (inlinecount)
                        res.RecordsTotal = cnt;
                }
            }
            catch (RsaException e)
            {
                var error = new RsaResponse(
                    ExceptionsType.RSA_EXCEPTION,
                    e.GetError(),
                    e.Message,
                    e.GetStackTrace());

                // Every RsaException, the reserved-word check included, reaches the client as 500
                // with its own error number.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int native_error = 0;
                // The first ODBC error's NativeError is returned; 0 when the driver lists none.
                if (e.Errors.Count > 0) native_error = e.Errors[0].NativeError;
                var error = new RsaResponse(
                    ExceptionsType.ODBC_EXCEPTION,
                    native_error,
                    e.Message,
                    e.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException e)
            {
                // This catch must stay ahead of the general Exception catch, or an existing HTTP
                // response would be wrapped again as 500.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                var error = new RsaResponse(
                    ExceptionsType.GENERIC_EXCEPTION,
                    0,
                    e.Message,
                    e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }

            return res;
        }

        #region GetJoinedById
        /// <summary>
        /// Get document by its key
        /// </summary>
        /// <response code="200">Ok</response>
        /// <response code="404">Record not found</response>
        // GET api/distintepag/getjoinedbyid/1/5
        [HttpGet]
        [System.Web.Http.Route("api/distintepag/getjoinedbyid/{relaz}/{codice}")]
        public FacileJson<DistintePagDb> GetJoinedById(short relaz, int codice)
        {
            // Data stays null unless the header is found, and RecordsTotal 0 then leads to the 404
            // below.
            var res = new FacileJson<DistintePagDb>();

            try
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();

                    var cmd = new OdbcCommand
                    {
                        Connection = conn
                    };

                    var db = new DistintePagDb();
                    if (DistintePagDb.Search(ref cmd, relaz, codice, ref db, true, false))
                    {
                        // Child rows are matched on the same two key values as the header and
                        // ordered by dsr_idx.
                        cmd.CommandText = DbUtils.QueryAdapt(@"
						SELECT *
						FROM admin.scapagro
						WHERE dsr_relaz = ? AND dsr_codice = ?
						ORDER BY dsr_relaz, dsr_codice, dsr_idx
						");
                        // Clearing ensures only these two parameters are bound, whatever Search
                        // left on the shared command.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("relaz", OdbcType.SmallInt).Value = relaz;
                        cmd.Parameters.Add("codice", OdbcType.Int).Value = codice;

                        var dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            var child = new DistintePagRowsDb();
                            DbUtils.SqlRead(ref dr, ref child);

                            // dsr_list is only touched when at least one row matches.
                            if (db.dsr_list == null)
                                db.dsr_list = new List<DistintePagRowsDb>();

                            db.dsr_list.Add(child);
                        }
                        dr.Close();

                        if (res.Data == null)
                            res.Data = new List<DistintePagDb>();

                        res.Data.Add(db);
                        res.RecordsTotal++;
                    }

                    conn.Close();
                }
            }
            catch (RsaException e)
            {
                var error = new RsaResponse(
                    ExceptionsType.RSA_EXCEPTION,
                    e.GetError(),
                    e.Message,
                    e.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int native_error = 0;
                if (e.Errors.Count > 0) native_error = e.Errors[0].NativeError;
                var error = new RsaResponse(
                    ExceptionsType.ODBC_EXCEPTION,
                    native_error,
                    e.Message,
                    e.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException e)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                var error = new RsaResponse(
                    ExceptionsType.GENERIC_EXCEPTION,
                    0,
                    e.Message,
                    e.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }

            // The not-found check sits outside the try so the catch blocks cannot turn the 404
            // into a 500; for relaz 1 and codice 5 the message ends with "1 - 5".
            if (res.RecordsTotal == 0)
                throw CreateHttpResponseException(HttpStatusCode.NotFound, string.Format("Record non trovato : {0} - {1}", relaz, codice));

            return res;
        }
        #endregion
    }
}
