/*
 * Serves the received FIR records of admin.firricevuti through Web API routes, and adds one route
 * that calls a remote Rentri service signed with a client certificate. The CRUD actions either
 * open their own ODBC connection or hand the work to FirRicevutiDb.Search and DbUtils.SqlWrite.
 * They return results wrapped in FacileJson, whose Data list is created when the first row is
 * added and whose RecordsTotal counts the rows added. Inside the try blocks, HttpResponseException
 * is logged and rethrown, so statuses such as 400 or 404 reach the caller unchanged, while
 * RsaException, OdbcException and other exceptions become 500 responses carrying an RsaResponse.
 * Blank and Post both take new ids from MAX(rfi_id) plus one, and Disponibili builds two JWTs from
 * the configured certificate and returns the remote JSON reply as indented text.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri;
using FacileWebApiService.Models.Rentri.Fir;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Serilog;

namespace FacileWebApiService.Controller.Rentri.Fir
{
    /// <summary>
    /// The CORS attribute lets any origin, header and method reach every action of this controller,
    /// and RsaApiController supplies the CreateHttpResponseException used throughout.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]	// N.B. la prima stringa indica origins -> http://localhost
    public class FirRicevutiController : RsaApiController
    {
        #region PDF post stampa offset
        /// <summary>
        /// Horizontal shift in millimetres, added before conversion; zero leaves x coordinates
        /// unchanged.
        /// </summary>
        const float Xoffset = 0;
        /// <summary>
        /// Vertical shift in millimetres; -2 lowers each y value by two millimetres before it is
        /// turned into points.
        /// </summary>
        const float Yoffset = -2;
        /// <summary>
        /// Converts millimetres to PDF points at 72 points per inch and 25.4 mm per inch, after
        /// adding Xoffset when x is true or Yoffset when it is false. For example, 10 mm with x =
        /// false becomes 8 mm and then 8 * 72 / 25.4 ≈ 22.68 points, while with x = true it gives
        /// about 28.35 points.
        /// </summary>
        public static float ConvertMmToPoints(float mm, bool x = true)
        {
            if (x)
            {
                mm = mm + Xoffset;
            }
            else
            {
                mm = mm + Yoffset;
            }
            // The arithmetic runs in double because 25.4 is a double literal, and the result is
            // narrowed back to float.
            return (float)(mm * 72 / 25.4);
        }
        #endregion PDF post stampa offset

        #region Standard CRUD WS API
        /// <summary>
        /// Builds an unsaved template record. It gets a proposed id, the current time as emission
        /// date, carrier and destination filled from the client whose fiscal code matches
        /// RentriCertIssuer, and default origin and physical-state lookups. Nothing is written to
        /// the database.
        /// </summary>
        [HttpGet]
        [Route("api/fir/fir-ricevuti/blank")]
        public FacileJson<FirRicevutiDb> Blank()
        {
            try
            {
                // The using block disposes the connection even when a query throws; the explicit
                // Close further down only runs on the success path.
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();

                    OdbcCommand cm = new OdbcCommand { Connection = cn };

                    FirRicevutiDb fir = new FirRicevutiDb();

                    fir.rfi_id = 1;
                    // DateTime.Now is the server's local time, not UTC.
                    fir.rfi_data_emissione = System.DateTime.Now;

                    // COALESCE turns the NULL maximum of an empty table into 0, so the proposed id
                    // starts at 1; with a highest id of 41 the template gets 42. Post computes its
                    // own id the same way and overwrites whatever rfi_id the client sends back.
                    cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(rfi_id),0) AS codice FROM admin.firricevuti ");
                    OdbcDataReader dr = cm.ExecuteReader();
                    while (dr.Read())
                    {
                        // The aggregate yields a single row, so the loop adds the maximum to the
                        // initial 1 exactly once.
                        fir.rfi_id = fir.rfi_id + dr.GetInt32(dr.GetOrdinal("codice"));
                    }
                    // The reader is closed before cm is reused, because an OdbcCommand with an
                    // open reader cannot run another ExecuteReader.
                    dr.Close();

                    ClientiDb cli = new ClientiDb();
                    // One client fills both the carrier (vet_) and the destination (dst_) fields.
                    // When SearchCodfis finds no match, those fields and the local-unit text keep
                    // their defaults.
                    if (ClientiDb.SearchCodfis(ref cm, DbUtils.GetStartupOptions().RentriCertIssuer, ref cli))
                    {
                        fir.rfi_vet = cli.cli_codice;
                        fir.vet_desc = cli.cli_desc;
                        fir.vet_codfis = cli.cli_codfis;
                        fir.vet_albo_gest_amb = cli.cli_albo_gest_amb;

                        fir.rfi_dst_cli = cli.cli_codice;
                        fir.dst_desc = cli.cli_desc;
                        fir.dst_codfis = cli.cli_codfis;
                        fir.dst_albo_gest_amb = cli.cli_albo_gest_amb;

                        // Clearing is needed because cm is reused and ODBC placeholders are
                        // positional: the two values added below bind in order to dst_rel and
                        // dst_cli_for.
                        cm.Parameters.Clear();
                        // The extra arguments 1 and 0 go to QueryAdapt with the SQL, in the same
                        // positions where GetList passes top and skip.
                        cm.CommandText = DbUtils.QueryAdapt("SELECT * from admin.destina1 WHERE dst_rel = ? AND dst_cli_for = ? ORDER BY dst_codice", 1, 0);
                        cm.Parameters.Add("@rel", OdbcType.Int).Value = 0;
                        cm.Parameters.Add("@cli_for", OdbcType.Int).Value = cli.cli_codice;
                        // Each row read overwrites rfi_dst_unita_locale, so when there are several
                        // destinations the text kept comes from the last row in dst_codice order.
                        dr = cm.ExecuteReader();
                        while (dr.Read())
                        {
                            DestinatariDb dest = new DestinatariDb();
                            DbUtils.SqlRead<DestinatariDb>(ref dr, ref dest);

                            // Produces text such as "DEPOSITO - VIA ROMA 1 MILANO(MI)": the
                            // description, a dash, then address and city, with the province in
                            // parentheses only when it is not blank.
                            fir.rfi_dst_unita_locale = dest.dst_desc + " - " + dest.dst_indirizzo + " " + dest.dst_citta;
                            if (!string.IsNullOrWhiteSpace(dest.dst_prov))
                            {
                                fir.rfi_dst_unita_locale += "(" + dest.dst_prov + ")";
                            }
                            // Trimming and upper-casing happen before the length check, so the
                            // 150-character cap applies to the final text; a 160-character result
                            // loses its last ten characters.
                            fir.rfi_dst_unita_locale = fir.rfi_dst_unita_locale.Trim().ToUpper();
                            if (fir.rfi_dst_unita_locale.Length > 150)
                            {
                                fir.rfi_dst_unita_locale = fir.rfi_dst_unita_locale.Substring(0, 150);
                            }
                        }
                        dr.Close();
                    }

                    //http://dati.ispraambiente.it/browser/seir%3AProvenienze/provenienze/code/2

                    ProvenienzeDb prv = new ProvenienzeDb();
                    // Looks up the origin entry with key 2 and copies its id, code and name. If
                    // the search fails, the template leaves the origin fields unset.
                    if (ProvenienzeDb.Search(ref cm, 2, ref prv))
                    {
                        fir.rfi_prv = prv.prv_id;
                        fir.prv_code = prv.prv_code;
                        fir.prv_name = prv.prv_name;
                    }

                    StatoFisicoDb stf = new StatoFisicoDb();
                    // Same pattern for the physical state, also searched with key 2.
                    if (StatoFisicoDb.Search(ref cm, 2, ref stf))
                    {
                        fir.rfi_stf = stf.stf_id;
                        fir.stf_code = stf.stf_code;
                        fir.stf_name = stf.stf_name;
                    }

                    cn.Close();

                    // This response always holds exactly one record, so RecordsTotal ends at 1.
                    FacileJson<FirRicevutiDb> H = new FacileJson<FirRicevutiDb>();
                    {
                        if (H.Data == null)
                        {
                            H.Data = new List<FirRicevutiDb>();
                        }
                        H.Data.Add(fir);
                        H.RecordsTotal++;
                    }
                    return H;
                }
            }
            catch (RsaException Excp)
            {
                // The exception's own error code, message and stack trace go into the 500 body.
                RsaResponse Rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Excp.GetError(), Excp.Message, Excp.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (OdbcException ex)
            {
                // Uses the driver's native code from the first ODBC error, or 0 when the error
                // list is empty.
                int sqlerr = 0;
                if (ex.Errors.Count > 0)
                {
                    sqlerr = ex.Errors[0].NativeError;
                }
                RsaResponse Rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlerr, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (HttpResponseException hex)
            {
                // Rethrowing unchanged lets statuses such as 400 or 404 created inside the try
                // reach the client as they are; without this arm the general catch below would
                // turn them into 500.
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a 500 with error code 0.
                RsaResponse Rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
        }

        /// <summary>
        /// Lists records with optional filter, free-text search, ordering, paging and a total
        /// count. filter and orderby are SQL fragments appended to the query text: filter must pass
        /// SqlDangerCheck and orderby must pass IsOrderByList before either is used.
        /// </summary>
        [HttpGet]
        [Route("api/fir/fir-ricevuti/get")]
        public FacileJson<FirRicevutiDb> GetList(int top = 0,
            int skip = 0,
            string orderby = "",
            string search = "",
            string filter = "",
            bool inlinecount = false,
            bool joined = false)
        {
            try
            {
                // A rejected filter raises RsaException, which the catch below reports as a 500,
                // not a 400.
                if (filter.SqlDangerCheck())
                {
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                }
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<FirRicevutiDb> H = new FacileJson<FirRicevutiDb>();
                    cn.Open();
                    OdbcDataReader dr;
                    OdbcCommand cm = new OdbcCommand { Connection = cn };

                    // The search text is upper-cased, quoted once and reused in every LIKE below.
                    // An empty or blank search leaves it empty and adds no condition.
                    string searchQuoted = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true);
                    string sql;
                    // Stays 0 unless inlinecount is true.
                    long rawCount = 0;
                    // The count query repeats the WHERE logic of the data query but has no ORDER
                    // BY or paging, so it counts every matching row, not just the returned page.
                    if (inlinecount)
                    {
                        if (joined)
                        {
                            // The joins let the search also match the client description and the
                            // EER code and name.
                            sql = @"
                                    SELECT COUNT(*) 
                                    FROM admin.firricevuti
                                    LEFT JOIN admin.clienti1 ON rfi_cli = cli_codice
                                    LEFT JOIN admin.codici_eer ON rfi_eer = eer_id";
                        }
                        else
                        {
                            sql = "SELECT COUNT(*) FROM admin.firricevuti";
                        }
                        if (string.IsNullOrWhiteSpace(filter))
                        {
                            // rfi_id > 0 gives every query a WHERE clause, so the filter and
                            // search conditions can always be appended with AND.
                            sql += " WHERE rfi_id > 0";
                        }
                        else
                        {
                            // The filter is wrapped in parentheses so that an OR inside it cannot
                            // escape the rfi_id > 0 condition.
                            sql += " WHERE rfi_id > 0 AND (" + filter + ")";
                        }
                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            if (joined)
                            {
                                // The search is ANDed with the filter, and inside it the columns
                                // are ORed, so a row matches when any one of them matches.
                                sql += " AND (rfi_numero LIKE " + searchQuoted + " OR rfi_identificativo LIKE " + searchQuoted +
                                    " OR cli_desc LIKE " + searchQuoted +
                                    " OR eer_code LIKE " + searchQuoted + " OR eer_name LIKE " + searchQuoted + ")";
                            }
                            else
                            {
                                sql += " AND (rfi_numero LIKE " + searchQuoted + " OR rfi_identificativo LIKE " + searchQuoted + ")";
                            }
                        }
                        cm.CommandText = DbUtils.QueryAdapt(sql);
                        // ExecuteScalar returns the single COUNT(*) value, and Convert.ToInt64
                        // accepts whichever numeric type the driver reports.
                        rawCount = System.Convert.ToInt64(cm.ExecuteScalar());
                    }

                    // Joined reads start from FirRicevutiDb.GetJoinQuery, while the plain read
                    // selects only from the firricevuti table.
                    sql = joined ? FirRicevutiDb.GetJoinQuery() : "SELECT * FROM admin.firricevuti";
                    if (string.IsNullOrWhiteSpace(filter))
                    {
                        sql += " WHERE rfi_id > 0";
                    }
                    else
                    {
                        sql += " WHERE rfi_id > 0 AND (" + filter + ")";
                    }
                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        if (joined)
                        {
                            // In the data query the client description is qualified as
                            // cli.cli_desc, unlike in the count query above.
                            sql += " AND (rfi_numero LIKE " + searchQuoted + " OR rfi_identificativo LIKE " + searchQuoted +
                                    " OR cli.cli_desc LIKE " + searchQuoted +
                                    " OR eer_code LIKE " + searchQuoted + " OR eer_name LIKE " + searchQuoted + ")";
                        }
                        else
                        {
                            sql += " AND (rfi_numero LIKE " + searchQuoted + " OR rfi_identificativo LIKE " + searchQuoted + ")";
                        }
                    }
                    if (string.IsNullOrWhiteSpace(orderby))
                    {
                        sql += " ORDER BY rfi_id DESC";
                    }
                    else
                    {
                        // An orderby that IsOrderByList rejects stops with 400, which passes
                        // through the HttpResponseException catch; an empty orderby falls back to
                        // newest id first.
                        if (!orderby.IsOrderByList())
                        {
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Parametro orderby non valido");
                        }
                        sql += " ORDER BY " + orderby;
                    }
                    // top and skip are handed to QueryAdapt with the finished SQL; the count query
                    // above gets neither.
                    cm.CommandText = DbUtils.QueryAdapt(sql, top, skip);

                    dr = cm.ExecuteReader();
                    while (dr.Read())
                    {
                        FirRicevutiDb fir = new FirRicevutiDb();
                        // The exclusion list from GetJoinExcludeFields is passed only for the
                        // plain table query; joined reads pass null.
                        DbUtils.SqlRead<FirRicevutiDb>(ref dr, ref fir, joined ? null : FirRicevutiDb.GetJoinExcludeFields());

                        if (H.Data == null)
                        {
                            H.Data = new List<FirRicevutiDb>();
                        }
                        H.Data.Add(fir);
                        // Without inlinecount, RecordsTotal is just the number of rows in this
                        // page.
                        H.RecordsTotal++;
                    }
                    dr.Close();

                    cn.Close();

                    if (inlinecount)
                    {
                        // For example, 250 matching rows read with top 50 give 50 items in Data
                        // but a RecordsTotal of 250.
                        H.RecordsTotal = rawCount; // quando faccio la join inlinecount è sempre 1 quindi ne forzo il il valore
                    }
                    return H;
                }
            }
            catch (RsaException Excp)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Excp.GetError(), Excp.Message, Excp.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (OdbcException ex)
            {
                int sqlerr = 0;
                if (ex.Errors.Count > 0)
                {
                    sqlerr = ex.Errors[0].NativeError;
                }
                RsaResponse Rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlerr, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
        }

        /// <summary>
        /// Same listing as GetList with joined defaulting to true; a caller can still send
        /// joined=false in the query string.
        /// </summary>
        [HttpGet]
        [Route("api/fir/fir-ricevuti/getjoined")]
        public FacileJson<FirRicevutiDb> GetJoinedList(int top = 0,
            int skip = 0,
            string orderby = "",
            string search = "",
            string filter = "",
            bool inlinecount = false,
            bool joined = true)
        {
            return GetList(top, skip, orderby, search, filter, inlinecount, joined);
        }

        /// <summary>
        /// Reads one record by rfi_id, optionally with the joined fields. A missing record gives an
        /// empty response with Data null and RecordsTotal 0, not a 404.
        /// </summary>
        [HttpGet]
        [Route("api/fir/fir-ricevuti/get/{numero}")]
        [Route("api/fir/fir-ricevuti/get/{numero}/{joined}")]
        public FacileJson<FirRicevutiDb> Get(int numero, bool joined = false)
        {
            try
            {
                FacileJson<FirRicevutiDb> H = new FacileJson<FirRicevutiDb>();
                FirRicevutiDb fir = new FirRicevutiDb();

                // No connection is opened in this action; the null command is passed by reference
                // to FirRicevutiDb.Search.
                OdbcCommand cm = null;
                if (FirRicevutiDb.Search(ref cm, numero, ref fir, joined))
                {
                    if (H.Data == null)
                    {
                        H.Data = new List<FirRicevutiDb>();
                    }
                    H.Data.Add(fir);
                    H.RecordsTotal++;
                }
                return H;
            }
            catch (RsaException Excp)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Excp.GetError(), Excp.Message, Excp.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (OdbcException ex)
            {
                int sqlerr = 0;
                if (ex.Errors.Count > 0)
                {
                    sqlerr = ex.Errors[0].NativeError;
                }
                RsaResponse Rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlerr, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
        }

        /// <summary>
        /// Shortcut route for Get with joined set to true.
        /// </summary>
        [HttpGet]
        [Route("api/fir/fir-ricevuti/getjoined/{numero}")]
        public FacileJson<FirRicevutiDb> GetJoined(int numero)
        {
            return Get(numero, true);
        }

        // -------------------------------------------------------------
        // UTILIZZATO DAL SINCRONIZZATORE DB
        //
        [HttpGet]
        [Route("api/fir/fir-ricevuti/getforsync")]
        [Route("api/fir/fir-ricevuti/getforsync/{limit}")]
        [Route("api/fir/fir-ricevuti/getforsync/{limit}/{offset}")]
        [Route("api/fir/fir-ricevuti/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<FirRicevutiDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            // Returns raw table rows for the database synchronizer, page by page through limit and
            // offset. With a date it returns the rows whose rfi_last_update is at or after that
            // instant, in update order; rows updated exactly at the given time are included
            // because the comparison is >=. Without a date it returns every row ordered by
            // rfi_numero.
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcDataReader dr;
                    OdbcCommand cm = new OdbcCommand { Connection = cn };

                    FacileJson<FirRicevutiDb> H = new FacileJson<FirRicevutiDb>();

                    if (data.HasValue)
                    {
                        cm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.firricevuti WHERE rfi_last_update >= ? ORDER BY rfi_last_update", limit, offset);
                        cm.Parameters.Clear();
                        // The parameter name plays no part in binding; the value fills the single
                        // ? placeholder by position.
                        cm.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        cm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.firricevuti ORDER BY rfi_numero", limit, offset);
                        cm.Parameters.Clear();
                    }
                    dr = cm.ExecuteReader();
                    while (dr.Read())
                    {
                        FirRicevutiDb fir = new FirRicevutiDb();
                        // The plain SELECT * has no joins, so the same exclusion list as the plain
                        // GetList read is applied.
                        DbUtils.SqlRead<FirRicevutiDb>(ref dr, ref fir, FirRicevutiDb.GetJoinExcludeFields() );

                        if (H.Data == null)
                        {
                            H.Data = new List<FirRicevutiDb>();
                        }
                        H.Data.Add(fir);
                        H.RecordsTotal++;
                    }
                    dr.Close();
                    cn.Close();

                    return H;
                }
            }
            catch (RsaException Excp)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Excp.GetError(), Excp.Message, Excp.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (OdbcException ex)
            {
                int sqlerr = 0;
                if (ex.Errors.Count > 0)
                {
                    sqlerr = ex.Errors[0].NativeError;
                }
                RsaResponse Rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlerr, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
        }

        // -------------------------------------------------------------
        // UTILIZZATO DAL SINCRONIZZATORE DB
        //
        [HttpPost]
        [Route("api/fir/fir-ricevuti/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<FirRicevutiDb> value)
        {
            // Bulk-inserts records sent by the synchronizer, keeping each record's own rfi_id, and
            // reports the outcome per record instead of failing the whole request. These input
            // checks run before the try, so their 400 responses are not logged.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            // RecordsTotal must equal the number of items actually sent; a body that declares 3
            // records but carries 2 is rejected with 400.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    // One command on one connection is reused for every record.
                    OdbcCommand cm = new OdbcCommand { Connection = cn };

                    FacileJson<TableSync> fjs = new FacileJson<TableSync>();

                    foreach (FirRicevutiDb v in value.Data)
                    {
                        FirRicevutiDb fir = v;
                        TableSync ts = new TableSync();
                        // Each result carries the rfi_id as sent, which lets the caller pair
                        // outcomes with its input rows.
                        ts.codice = fir.rfi_id;

                        try
                        {
                            object t = null;
                            // Uses DB_BULK_INS and leaves the id as received, unlike Post, which
                            // assigns a new one.
                            DbUtils.SqlWrite<FirRicevutiDb, object>(ref cm, FirRicevutiDb.Write, DbMessage.DB_BULK_INS, 
                                ref fir, ref t, false);
                        }
                        catch (RsaException Excp)
                        {
                            // A failing record only fills ts.ex; the loop then continues with the
                            // next record.
                            ts.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Excp.GetError(), Excp.Message, Excp.GetStackTrace());
                        }
                        catch (OdbcException ex)
                        {
                            int sqlerr = 0;
                            if (ex.Errors.Count > 0)
                            {
                                sqlerr = ex.Errors[0].NativeError;
                            }
                            ts.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlerr, ex.Message, ex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            ts.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // The finally adds one TableSync for every input record, whether it
                            // succeeded or not, in input order; ex is left unassigned for
                            // successes.
                            if (fjs.Data == null)
                            {
                                fjs.Data = new List<TableSync>();
                            }
                            fjs.Data.Add(ts);
                            fjs.RecordsTotal++;
                        }
                    }
                    cn.Close();

                    return fjs;
                }
            }
            catch (RsaException Excp)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Excp.GetError(), Excp.Message, Excp.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (OdbcException ex)
            {
                int sqlerr = 0;
                if (ex.Errors.Count > 0)
                {
                    sqlerr = ex.Errors[0].NativeError;
                }
                RsaResponse Rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlerr, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
        }


        /// <summary>
        /// Inserts one or more new records. It assigns consecutive ids after the current maximum,
        /// ignores any rfi_id in the body, and returns the stored records in input order.
        /// </summary>
        [HttpPost]
        [Route("api/fir/fir-ricevuti/post")]
        public FacileJson<FirRicevutiDb> Post([FromBody] FacileJson<FirRicevutiDb> value)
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

            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand { Connection = cn };

                    FacileJson<FirRicevutiDb> H = new FacileJson<FirRicevutiDb>();

                    int nextval = 0;

                    // Same MAX query as in Blank; an empty table starts from 0.
                    cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(rfi_id),0) AS codice FROM admin.firricevuti ");
                    OdbcDataReader dr = cm.ExecuteReader();
                    while (dr.Read())
                    {
                        nextval = nextval + dr.GetInt32(dr.GetOrdinal("codice"));
                    }
                    dr.Close();

                    foreach (FirRicevutiDb v in value.Data)
                    {
                        object t = null;
                        FirRicevutiDb fir = v;
                        // With a current maximum of 41 and three records in the body, the ids
                        // become 42, 43 and 44.
                        fir.rfi_id = 1 + nextval;
                        // An exception on any record ends the loop, and the request answers with
                        // an error instead of the list of records processed so far.
                        DbUtils.SqlWrite<FirRicevutiDb, object>(ref cm, FirRicevutiDb.Write, DbMessage.DB_INSERT,
                            ref fir, ref t, true);
                        // The id is read back from fir after the write, since SqlWrite receives
                        // the record by reference, and the next record continues from that value.
                        nextval = fir.rfi_id;

                        if (H.Data == null)
                        {
                            H.Data = new List<FirRicevutiDb>();
                        }
                        H.Data.Add(fir);
                        H.RecordsTotal++;
                    }
                    cn.Close();

                    return H;
                }
            }
            catch (RsaException Excp)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Excp.GetError(), Excp.Message, Excp.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (OdbcException ex)
            {
                int sqlerr = 0;
                if (ex.Errors.Count > 0)
                {
                    sqlerr = ex.Errors[0].NativeError;
                }
                RsaResponse Rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlerr, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
        }

        /// <summary>
        /// Replaces a whole record with the single record in the body and returns it as SqlWrite
        /// left it.
        /// </summary>
        [HttpPut]
        [Route("api/fir/fir-ricevuti/put/{numero}")]
        public FacileJson<FirRicevutiDb> Put(int numero, [FromBody] FacileJson<FirRicevutiDb> value)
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
            // Exactly one record is accepted, and its rfi_id must equal the route's numero.
            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            try
            {
                FacileJson<FirRicevutiDb> H = new FacileJson<FirRicevutiDb>();
                FirRicevutiDb fir = value.Data[0];

                if (fir.rfi_id != numero)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }

                object t = null;
                // This SqlWrite overload takes no command, and the action opens no connection
                // itself.
                DbUtils.SqlWrite<FirRicevutiDb, object>(FirRicevutiDb.Write, DbMessage.DB_UPDATE, 
                    ref fir, ref t, true);
                if (H.Data == null)
                {
                    H.Data = new List<FirRicevutiDb>();
                }
                H.Data.Add(fir);
                H.RecordsTotal++;

                return H;
            }
            catch (RsaException Excp)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Excp.GetError(), Excp.Message, Excp.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (OdbcException ex)
            {
                int sqlerr = 0;
                if (ex.Errors.Count > 0)
                {
                    sqlerr = ex.Errors[0].NativeError;
                }
                RsaResponse Rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlerr, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
        }

        /// <summary>
        /// Partially updates a record: the stored row is loaded first, the single body item is
        /// mapped onto it, and the merged record is written back and returned.
        /// </summary>
        [HttpPatch]
        [Route("api/fir/fir-ricevuti/patch/{numero}")]
        public FacileJson<FirRicevutiDb> Patch(int numero, [FromBody] GenericJson value)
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

            try
            {
                FacileJson<FirRicevutiDb> H = new FacileJson<FirRicevutiDb>();
                FirRicevutiDb fir = new FirRicevutiDb();

                OdbcCommand cm = null;
                // A missing record answers 404 before any field is mapped.
                if (!FirRicevutiDb.Search(ref cm, numero, ref fir))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                DbUtils.MapField(ref fir, value.Data[0]);
                // The id is checked after mapping, so a body that changes rfi_id is rejected with
                // 400 and nothing is written.
                if (fir.rfi_id != numero)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }

                object t = null;
                DbUtils.SqlWrite<FirRicevutiDb, object>(FirRicevutiDb.Write, DbMessage.DB_UPDATE, 
                    ref fir, ref t, true);
                if (H.Data == null)
                {
                    H.Data = new List<FirRicevutiDb>();
                }
                H.Data.Add(fir);
                H.RecordsTotal++;

                return H;
            }
            catch (RsaException Excp)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Excp.GetError(), Excp.Message, Excp.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (OdbcException ex)
            {
                int sqlerr = 0;
                if (ex.Errors.Count > 0)
                {
                    sqlerr = ex.Errors[0].NativeError;
                }
                RsaResponse Rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlerr, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
        }

        /// <summary>
        /// Deletes a record unless it carries a transaction id. The void return gives an empty 204
        /// response on success.
        /// </summary>
        [HttpDelete]
        [Route("api/fir/fir-ricevuti/delete/{numero}")]
        public void Delete(int numero)
        {
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand { Connection = cn };

                    FirRicevutiDb fir = new FirRicevutiDb();
                    // Search runs on the open command here, so the lookup and the delete share one
                    // connection.
                    if (!FirRicevutiDb.Search(ref cm, numero, ref fir))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    }

                    // As the message states, a record with a non-blank rfi_transaction_id has been
                    // sent for vidimazione, so deletion is refused with 400.
                    if (!string.IsNullOrWhiteSpace(fir.rfi_transaction_id))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il fir per cui è stata richiesta la vidimazione non può essere cancellato.");
                    }

                    object t = null;
                    DbUtils.SqlWrite<FirRicevutiDb, object>(ref cm, FirRicevutiDb.Write, DbMessage.DB_DELETE,
                        ref fir, ref t, false);
                    cn.Close();                    
                }
            }
            catch (RsaException Excp)
            {
                RsaResponse Rsp;
                // An RsaException carrying CancelErr becomes 403 and any other RsaException stays
                // 500; elsewhere in this controller every RsaException becomes 500.
                if (Excp.ErrorCode == RsaException.CancelErr)
                {
                    Rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Excp.GetError(), Excp.Message, Excp.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, Rsp);
                }
                else
                {
                    Rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Excp.GetError(), Excp.Message, Excp.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
                }
            }
            catch (OdbcException ex)
            {
                int sqlerr = 0;
                if (ex.Errors.Count > 0)
                {
                    sqlerr = ex.Errors[0].NativeError;
                }
                RsaResponse Rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlerr, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
        }
        #endregion Standard CRUD WS API

        /// <summary>
        /// Calls the Rentri copia-cartacea/conferma endpoint for the issuer named in the startup
        /// options and returns its JSON reply, pretty-printed, as one string. RentriSetupCheck and
        /// the blank-codice check run before the try, so whatever they throw is not wrapped by the
        /// catches below.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/fir-ricevuti/disponibili/{codice}")]
        public async Task<FacileJson<string>> Disponibili(string codice)
        {
            DbUtils.RentriSetupCheck(Request);
            if (string.IsNullOrWhiteSpace(codice))
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            
            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // Opening and closing a connection before any remote call means a database
                    // that cannot be reached fails here, reported as an ODBC 500.
                    connection.Open();
                    connection.Close();

                    // Loads the certificate and its private key from the configured file.
                    // EphemeralKeySet keeps the private key in memory instead of persisting it,
                    // and a bad password raises CryptographicException, which is logged and
                    // rethrown as is.
                    X509Certificate2 certificate = new X509Certificate2(
                        fileName: DbUtils.GetStartupOptions().RentriCertPath,
                        password: DbUtils.GetStartupOptions().RentriCertPassword,
                        keyStorageFlags: X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);

                    // Chooses the JWT algorithm from the key type: RSA keys sign with RS256 and
                    // ECC keys with ES256. Any other key type throws InvalidOperationException,
                    // reported as a generic 500.
                    string id_pubkey = certificate.PublicKey.Oid.FriendlyName == "RSA" ? "RS256" : certificate.PublicKey.Oid.FriendlyName == "ECC" ? "ES256" : throw new InvalidOperationException("Unsupported key algorithm");

                    // The target URL ends with RentriCertIssuer.
                    string api = DbUtils.GetStartupOptions().RentriUrl + "/vidimazione-formulari/v1.0/copia-cartacea/conferma/" + DbUtils.GetStartupOptions().RentriCertIssuer;

                    // A fresh GUID for each call serves as the jti claim of both tokens.
                    string value_jti = Guid.NewGuid().ToString();

                    // 3. Create the HttpContent object (StringContent) with the request body, and set the Content-Type header to application/json
                    var content = new StringContent("", Encoding.UTF8, mediaType: "application/json");

                    // 4. Create the Authorization JWT. jws_auth = id_token. Refer to API_WS_TO_CONFERMA_VIDIMAZIONE.html#header-authentication for how to create this JWT
                    var token_handler = new JsonWebTokenHandler();
                    // The descriptor puts the certificate itself in the x5c header as base64 DER
                    // without the private key, with audience RentriAud and issuer
                    // RentriCertIssuer; the signing key type follows id_pubkey.
                    var token_descriptor = new SecurityTokenDescriptor
                    {
                        AdditionalHeaderClaims = new Dictionary<string, object>() { { "x5c", new string[] { Convert.ToBase64String(certificate.Export(X509ContentType.Cert)) } } },
                        Audience = DbUtils.GetStartupOptions().RentriAud,
                        Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                        Claims = new Dictionary<string, object>() { { "jti", value_jti } },
                        SigningCredentials = id_pubkey == "RS256" ? new SigningCredentials(new RsaSecurityKey(certificate.GetRSAPrivateKey()), id_pubkey) : new SigningCredentials(new ECDsaSecurityKey(certificate.GetECDsaPrivateKey()), id_pubkey)
                    };
                    // This token is created before signed_headers is added to Claims, so the
                    // Authorization token lacks that claim while the signature token below has it.
                    string id_auth = token_handler.CreateToken(token_descriptor); // jws_auth = id_token

                    var hash = SHA256.Create();
                    // The body is empty, so the digest is SHA-256 over zero bytes, base64-encoded
                    // after the "SHA-256=" prefix. The GET below carries no body; content serves
                    // only for this digest and for the content type.
                    string digest = "SHA-256=" + Convert.ToBase64String(hash.ComputeHash(await content.ReadAsByteArrayAsync()));
                    // content-type is the header StringContent produced, including its UTF-8
                    // charset parameter. The same digest string is also sent as the Digest header,
                    // so the two must stay identical.
                    var signed_headers = new Dictionary<string, string>
                         { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
                    // Changes the descriptor's Claims dictionary in place, so sig_auth repeats the
                    // jti and other claims of id_auth and adds signed_headers.
                    token_descriptor.Claims.Add("signed_headers", signed_headers);
                    string sig_auth = token_handler.CreateToken(token_descriptor);   // jws_signature = sig_auth

                    // 5. Set the Authorization header, the Digest header, and the Agid-JWT-Signature header.
                    var client = new HttpClient()
                    {
                        DefaultRequestHeaders = {
                        { "Authorization", "Bearer " + id_auth},
                        { "Digest", digest},
                        { "Agid-JWT-Signature", sig_auth},
                        { "Accept", "application/json, application/problem+json"}}
                    };

                    // 6. Send the request
                    var response = await client.GetAsync(api);

                    // A non-success reply becomes an HttpResponseException with the remote status
                    // and reason phrase, and it reaches the caller with that status through the
                    // HttpResponseException catch.
                    if (!response.IsSuccessStatusCode)
                    {
                        // http errors
                        throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                    }
                    else
                    {
                        string sValue = await response.Content.ReadAsStringAsync();
                        Chilkat.JsonObject json = new Chilkat.JsonObject();
                        // Load returns false for text that is not valid JSON, which becomes an
                        // RsaException and then a 500.
                        if (!json.Load(sValue))
                        {
                            throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                        }
                        // With EmitCompact turned off, Emit returns indented JSON instead of a
                        // single line.
                        json.EmitCompact = false;

                        FacileJson<string> H = new FacileJson<string>();
                        {
                            if (H.Data == null)
                            {
                                H.Data = new List<string>();
                            }
                            H.Data.Add(json.Emit());
                            H.RecordsTotal++;
                        }
                        return H;
                    }
                }
            }
            catch (RsaException Excp)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Excp.GetError(), Excp.Message, Excp.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (OdbcException ex)
            {
                int sqlerr = 0;
                if (ex.Errors.Count > 0)
                {
                    sqlerr = ex.Errors[0].NativeError;
                }
                RsaResponse Rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, sqlerr, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (CryptographicException cex)
            {
                // Certificate and signing failures are logged and rethrown unwrapped, so Web API
                // reports them as a 500 without an RsaResponse body.
                Log.Error("Generata CryptographicException non gestita : " + cex.GetType().FullName + ": " + cex.Message + "\n" + cex.StackTrace + "\n\n");
                throw;
            }
            catch (HttpException httpex)
            {
                // This catches System.Web HttpException only; network failures from HttpClient are
                // HttpRequestException and end in the generic 500 below.
                Log.Error("Generata HttpException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
        }

    }
}
