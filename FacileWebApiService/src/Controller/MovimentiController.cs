/*
 * Exposes HTTP endpoints over the admin.movimen2 table through ODBC: a blank record, a paged and
 * filtered list in plain or joined form, a single record by year and serial, recent rows from
 * admin.storico1 for one item code, and insert, full update, partial update and delete. Most
 * actions open their own OdbcConnection from DbUtils, build SQL text that goes through
 * DbUtils.QueryAdapt, and collect MovimentiDb records into a FacileJson envelope whose Data list
 * is created on first use and whose RecordsTotal counts the rows. The write actions check the
 * envelope first, call DbUtils.SqlWrite with MovimentiDb.Write, then re-read the row through
 * MovimentiDb.Search with joined set, so the reply shows what was stored. Errors are mapped the
 * same way in every action: RsaException, OdbcException and other exceptions become RsaResponse
 * bodies with status 500, and an HttpResponseException raised inside a try is logged and rethrown
 * unchanged; Delete alone sends CancelErr as 403.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Text.Json;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Extensions;
using System.Data.Odbc;
using Newtonsoft.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// The CORS attribute admits every origin, header and method for all actions of this
    /// controller.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class MovimentiController : RsaApiController
    {
        /// <summary>
        /// Returns a one-element envelope that holds a new MovimentiDb prepared by
        /// MovimentiDb.Blank; no database connection is opened in this method.
        /// </summary>
        [HttpGet
        , Route("api/movimenti/blank")]
        public FacileJson<MovimentiDb> Blank()
        {
            FacileJson<MovimentiDb> jsonRet = new FacileJson<MovimentiDb>();

            try
            {
                OdbcCommand cmd = null;
                MovimentiDb mov = new MovimentiDb();

                // cmd is null here, so Blank gets no command from this method; the meaning of the
                // third argument, true, is decided inside Blank.
                MovimentiDb.Blank(ref cmd, ref mov, true);

                // Data may start out null in a new FacileJson, so it is created before the first
                // Add; the other actions use the same pattern.
                if (jsonRet.Data == null) jsonRet.Data = new List<MovimentiDb>();
                jsonRet.Data.Add(mov);
                // RecordsTotal is set by hand to 1 so it matches the single record added.
                jsonRet.RecordsTotal = 1;
            }
            catch (RsaException ex)
            {
                // The RsaException's own error code and stack trace go into the RsaResponse, and
                // the client receives status 500.
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (OdbcException ex)
            {
                // errNum stays 0 when the driver reports no error entries; otherwise the
                // NativeError of the first entry is taken.
                int errNum = 0;
                if (ex.Errors.Count > 0)
                    errNum = ex.Errors[0].NativeError;
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNum, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (HttpResponseException e)
            {
                // This catch must come before the generic Exception catch. Otherwise a deliberate
                // 400 or 404 thrown inside the try would be wrapped again as a 500. It is logged
                // and rethrown with its original status.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is reported with error number 0.
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }


            return jsonRet;
        }


        /// <summary>
        /// Runs up to two queries on one command: a count of all matching rows when inlinecount is
        /// set, then one page of rows through QueryAdapt with top and skip. The joined form uses
        /// MovimentiDb's join query, and the plain form reads admin.movimen2 directly.
        /// </summary>
        [HttpGet
        , Route("api/movimenti/get")]
        public FacileJson<MovimentiDb> Get(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
        {
            // A top of 0 (the default) becomes 2000 rows per page; negative values are passed
            // through unchanged.
            if (top == 0) top = 2000;

            try
            {
                // filter is later pasted word for word into the WHERE clause, so it goes through
                // SqlDangerCheck first. A hit throws RsaException, which the catch below reports
                // as 500, not 400.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    // 3600 seconds, that is one hour. The command object is reused, so this
                    // timeout covers both the count query and the page query.
                    cmd.CommandTimeout = 3600;

                    String strFind;
                    // The upper-cased and URI-decoded text is bound unchanged to every LIKE
                    // placeholder. No % is added here, so partial matches work only if the caller
                    // sends wildcards. The emptiness checks below test the raw search string.
                    String strSearch = search.ToUpper().DecodeUri();
                    // totCard stays 0 unless inlinecount is set, and it is only used in that case.
                    int totCard = 0;
                    // The count query has its own text: GetCountQuery(false) when joined, a plain
                    // COUNT over movimen2 otherwise.
                    if (inlinecount)
                    {
                        // calcolo il totale
                        // la query di conta è semplificata
                        if (joined)
                            strFind = MovimentiDb.GetCountQuery(false);
                        else
                            strFind = "SELECT COUNT(*) FROM admin.movimen2";

                        // mov_serial > 0 is always present, so later clauses can start with AND.
                        // filter is wrapped in parentheses so its ORs cannot escape. Example:
                        // filter "a=1 OR b=2" gives WHERE mov_serial > 0 AND (a=1 OR b=2).
                        if (!String.IsNullOrWhiteSpace(filter))
                            strFind += " WHERE mov_serial > 0 AND (" + filter + ")";
                        else
                            strFind += " WHERE mov_serial > 0";

                        // The joined count text has 12 placeholders and the plain one has 2; the
                        // parameter loop below must add exactly that many.
                        if (!String.IsNullOrWhiteSpace(search))
                        {
                            if (joined)
                                strFind += " AND (mov_note LIKE ? OR cli_desc LIKE ? OR for_desc LIKE ? OR age_desc LIKE ? OR dst_desc LIKE ? OR cau_desc LIKE ? OR tab_desc LIKE ? OR ana_desc1 LIKE ? OR dep_desc LIKE ? OR cms_desc LIKE ? OR cco_desc LIKE ? OR TRIM(CAST(mov_serial AS VARCHAR(15))) LIKE ?)";
                            else
                                strFind += " AND (mov_note LIKE ? OR TRIM(CAST(mov_serial AS VARCHAR(15))) LIKE ?)";
                        }

                        // No top or skip is passed, so the count covers every matching row, not
                        // just one page.
                        cmd.CommandText = DbUtils.QueryAdapt(strFind);

                        cmd.Parameters.Clear();
                        // ODBC placeholders are positional. The names clip1..clipN are labels
                        // only, and each one receives the same strSearch value.
                        if (!String.IsNullOrWhiteSpace(search))
                        {
                            // Example: joined with a search gives 12 parameters, and plain gives
                            // 2, one for each ? in the count text above.
                            int numParams = joined ? 12 : 2;
                            for (int n = 1; n <= numParams; n++)
                                cmd.Parameters.Add("clip" + n, OdbcType.VarChar).Value = strSearch;
                        }

                        // eseguo la query di conta
                        totCard = Convert.ToInt32(cmd.ExecuteScalar());
                    }


                    // The page query rebuilds strFind from the start, using the same filter and
                    // search rules as the count query.
                    if (joined)
                        strFind = MovimentiDb.GetJoinQuery();
                    else
                        strFind = "SELECT * FROM admin.movimen2";

                    if (!String.IsNullOrWhiteSpace(filter))
                        strFind += " WHERE mov_serial > 0 AND (" + filter + ")";
                    else
                        strFind += " WHERE mov_serial > 0";

                    // The joined page text has 11 placeholders, which differs from the count text;
                    // the second parameter loop uses 11 to match.
                    if (!String.IsNullOrWhiteSpace(search))
                    {
                        if (joined)
                            strFind += " AND (mov_note LIKE ? OR cli_for_desc LIKE ? OR age_desc LIKE ? OR dst_desc LIKE ? OR cau_desc LIKE ? OR ope_desc LIKE ? OR ana_desc1 LIKE ? OR dep_desc LIKE ? OR cms_desc LIKE ? OR cco_desc LIKE ? OR TRIM(CAST(mov_serial AS VARCHAR(15))) LIKE ?)";
                        else
                            strFind += " AND (mov_note LIKE ? OR TRIM(CAST(mov_serial AS VARCHAR(15))) LIKE ?)";
                    }

                    // The default order puts the newest date first and breaks ties by serial, so
                    // the rows keep a fixed order from page to page.
                    if (String.IsNullOrWhiteSpace(orderby))
                        strFind += " ORDER BY mov_data DESC, mov_serial DESC";
                    else
                    {
                        // orderby is appended word for word, so it must pass IsOrderByList. A
                        // failure throws a 400 HttpResponseException, which the matching catch
                        // logs and rethrows unchanged.
                        if (!orderby.IsOrderByList())
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                        strFind += " ORDER BY " + orderby;
                    }

                    FacileJson<MovimentiDb> jsonRet = new FacileJson<MovimentiDb>();

                    // Example: top 0 and skip 0 reach QueryAdapt as 2000 and 0; how the paging
                    // clause is written is decided there.
                    cmd.CommandText = DbUtils.QueryAdapt(strFind, top, skip);
                    // Parameters.Add appends. Without this Clear, the count query's parameters
                    // would stay bound ahead of the page query's and shift every position.
                    cmd.Parameters.Clear();
                    if (!String.IsNullOrWhiteSpace(search))
                    {
                        int numParams = joined ? 11 : 2;
                        for (int n = 1; n <= numParams; n++)
                            cmd.Parameters.Add("clip" + n, OdbcType.VarChar).Value = strSearch;
                    }
                    // The reader shares the command and connection; the using block disposes the
                    // connection even if reading throws.
                    OdbcDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        MovimentiDb rec = new MovimentiDb();
                        // The plain query passes MovimentiDb.GetJoinExcludeFields as SqlRead's
                        // third argument, and the joined query passes null.
                        DbUtils.SqlRead(ref reader, ref rec, joined ? null : MovimentiDb.GetJoinExcludeFields());
                        if (jsonRet.Data == null) jsonRet.Data = new List<MovimentiDb>();
                        jsonRet.Data.Add(rec);
                        // RecordsTotal counts the rows actually read and is overwritten below when
                        // inlinecount is set.
                        jsonRet.RecordsTotal++;
                    }

                    reader.Close();
                    conn.Close();

                    // Example: 5000 matching rows with top 2000 gives 2000 entries in Data and
                    // RecordsTotal 5000. Without inlinecount, RecordsTotal equals the page size.
                    if (inlinecount)
                        jsonRet.RecordsTotal = totCard;

                    return jsonRet;
                }
            }
            catch (RsaException ex)
            {
                // The catches below map errors as in Blank; a 400 for a bad orderby arrives
                // through the HttpResponseException catch, not the generic one.
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (OdbcException ex)
            {
                int errNum = 0;
                if (ex.Errors.Count > 0)
                    errNum = ex.Errors[0].NativeError;
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNum, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (HttpResponseException e)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
        }

        /// <summary>
        /// A separate route to the list query that always sets joined to true; every other
        /// parameter is passed through unchanged.
        /// </summary>
        [HttpGet
        , Route("api/movimenti/getjoined")]
        public FacileJson<MovimentiDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            return Get(top, skip, orderby, search, filter, inlinecount, true);
        }

        /// <summary>
        /// Both routes reach this method; with the shorter route, joined defaults to false. If no
        /// row is found the reply is an empty envelope (Data null, RecordsTotal 0), not a 404.
        /// </summary>
        [HttpGet
        , Route("api/movimenti/get/{anno}/{codice}")
        , Route("api/movimenti/get/{anno}/{codice}/{joined}")]
        public FacileJson<MovimentiDb> Get(int anno, int codice, bool joined = false)
        {
            try
            {
                // The connection string is chosen with the anno overload, unlike the list query,
                // which uses the parameterless one.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(anno)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    FacileJson<MovimentiDb> jsonRet = new FacileJson<MovimentiDb>();

                    MovimentiDb rec = new MovimentiDb();
                    // codice is passed to Search as the key within anno, in the same position
                    // where the write actions pass mov_serial.
                    if (MovimentiDb.Search(ref cmd, anno, codice, ref rec, joined))
                    {
                        if (jsonRet.Data == null) jsonRet.Data = new List<MovimentiDb>();
                        jsonRet.Data.Add(rec);
                        jsonRet.RecordsTotal++;
                    }

                    // The connection is closed explicitly; the using block also disposes it on any
                    // exception path.
                    conn.Close();

                    return jsonRet;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (OdbcException ex)
            {
                int errNum = 0;
                if (ex.Errors.Count > 0)
                    errNum = ex.Errors[0].NativeError;
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNum, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (HttpResponseException e)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
        }

        /// <summary>
        /// Has no Route attribute, so it is reached only through conventional routing. id is
        /// matched against mov_codice, id2 when non-zero adds a mov_cli_for match, and id3 when
        /// positive limits the row count.
        /// </summary>
        [HttpGet]
        public FacileJson<MovimentiDb> UltimeVendite(String id, int id2 = 0, int id3 = 0)
        {
            // The check runs before the try, so this 400 is not logged by the
            // HttpResponseException catch. Its body is an ErrorJson serialized to a string by
            // Newtonsoft.
            if (String.IsNullOrWhiteSpace(id))
            {
                ErrorJson<int> jsonErr = new ErrorJson<int>();
                jsonErr.Description = "Null input value";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(jsonErr));
            }

            String strFind;
            // The two texts differ only in the extra mov_cli_for = ? placeholder, and the
            // parameters added below follow the same choice.
            if (id2 != 0)
                strFind = "SELECT storico1.* FROM admin.storico1 INNER JOIN admin.caumaga1 ON mov_cau = cau_codice WHERE(cau_vvenduto_1 <> 0 OR cau_vvenduto_1 <> 0) AND mov_rel = 0 AND mov_codice = ? AND mov_cli_for = ? ORDER BY  mov_data DESC, mov_codice DESC ";
            else
                strFind = "SELECT storico1.* FROM admin.storico1 INNER JOIN admin.caumaga1 ON mov_cau = cau_codice WHERE(cau_vvenduto_1 <> 0 OR cau_vvenduto_1 <> 0) AND mov_rel = 0 AND mov_codice = ? ORDER BY  mov_data DESC, mov_codice DESC ";

            // Example: id3 = 10 turns "SELECT storico1.*" into "SELECT TOP 10 storico1.*". Replace
            // changes every occurrence, and the text contains SELECT only once.
            if (id3 > 0)
            {
                String strTop = String.Format("SELECT TOP {0}", id3);
                strFind = strFind.Replace("SELECT", strTop);

            }

            // The envelope is created outside the try so the final return can reach it.
            FacileJson<MovimentiDb> jsonRet = new FacileJson<MovimentiDb>();

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    // QueryAdapt gets no top or skip here, because any row limit is already
                    // written into the text as TOP.
                    cmd.CommandText = DbUtils.QueryAdapt(strFind);

                    cmd.Parameters.Clear();
                    // The order of parameters follows the placeholders: the item code first, then
                    // the mov_cli_for value only when id2 is non-zero.
                    cmd.Parameters.Add("@codart", OdbcType.Char).Value = id;
                    if (id2 != 0)
                    {
                        cmd.Parameters.Add("@clifo", OdbcType.Int).Value = id2;
                    }
                    OdbcDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        MovimentiDb rec = new MovimentiDb();
                        // Each record is initialized through DbUtils before SqlRead fills it; the
                        // list query above skips this step.
                        DbUtils.Initialize(ref rec, false);
                        // storico1 rows are read into MovimentiDb using the same join-exclusion
                        // list as the plain list query.
                        DbUtils.SqlRead(ref reader, ref rec, MovimentiDb.GetJoinExcludeFields());
                        if (jsonRet.Data == null) jsonRet.Data = new List<MovimentiDb>();
                        jsonRet.Data.Add(rec);
                        jsonRet.RecordsTotal++;
                    }

                    reader.Close();
                    conn.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (OdbcException ex)
            {
                int errNum = 0;
                if (ex.Errors.Count > 0)
                    errNum = ex.Errors[0].NativeError;
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNum, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (HttpResponseException e)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }

            return jsonRet;
        }

        /// <summary>
        /// Has no Route attribute. Inserts each record in the body, giving it a new serial that
        /// follows the highest mov_serial stored for the current dit_anno, and returns each
        /// inserted row as re-read in joined form.
        /// </summary>
        public FacileJson<MovimentiDb> Post([FromBody] FacileJson<MovimentiDb> value)
        {
            // All envelope checks run before the try, so these 400 replies are not logged.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            // RecordsTotal must equal the count of Data, so a payload whose declared count
            // disagrees with its contents is rejected.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            FacileJson<MovimentiDb> jsonRet = new FacileJson<MovimentiDb>();

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    // recupero il parametro del seriale
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(mov_serial),0) FROM admin.movimen2 WHERE mov_anno = ?");
                    cmd.Parameters.Clear();
                    // The year comes from DbUtils.GetImpoOptions().dit_anno, not from the incoming
                    // records.
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
                    // COALESCE turns an empty year into 0, so the first serial is 1. The direct
                    // (int) unboxing succeeds only if the driver returns an Int32.
                    int posMax = (int)cmd.ExecuteScalar();

                    foreach (MovimentiDb elem in value.Data)
                    {
                        SerialParam serial = null;
                        MovimentiDb rec = elem;

                        // Example: posMax 41 gives serial 42 for the first record, and 43 for the
                        // next one once posMax has advanced.
                        rec.mov_serial = 1 + posMax;
                        // A missing date defaults to now, and a coefficient within 0.000001 of
                        // zero defaults to 1.
                        if (!rec.mov_data.HasValue)
                            rec.mov_data = DateTime.Now;
                        if (Math.Abs(rec.mov_coef_mol) < 0.000001)
                            rec.mov_coef_mol = 1;

                        // Validation runs per record inside the loop, so a failure here comes
                        // after the SqlWrite calls for earlier records in the same request.
                        if (rec.mov_cau == 0)
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Causale Assente");
                        if (rec.mov_dep == 0)
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Deposito Assente");
                        if (Math.Abs(rec.mov_quantita) < 0.000001)
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Quantità uguale a zero");
                        // The code is trimmed before the emptiness check; a null code stays null
                        // and is rejected.
                        rec.mov_codice = rec.mov_codice?.Trim();
                        if (String.IsNullOrWhiteSpace(rec.mov_codice))
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Articolo Assente");

                        // The insert shares the open command and connection; the value SqlWrite
                        // may put in serial is not read afterwards.
                        DbUtils.SqlWrite(ref cmd, MovimentiDb.Write, DbMessage.DB_INSERT, ref rec, ref serial);
                        // The re-read uses rec.mov_anno and the new serial, in joined form, and
                        // overwrites rec with the stored row.
                        if (MovimentiDb.Search(ref cmd, rec.mov_anno, rec.mov_serial, ref rec, true))
                        {
                            if (jsonRet.Data == null) jsonRet.Data = new List<MovimentiDb>();
                            jsonRet.Data.Add(rec);
                            jsonRet.RecordsTotal++;

                            // posMax advances only inside this branch, that is, only after the
                            // re-read finds the row.
                            posMax++;
                        }
                    }

                    conn.Close();
                }

            }
            catch (RsaException ex)
            {
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (OdbcException ex)
            {
                int errNum = 0;
                if (ex.Errors.Count > 0)
                    errNum = ex.Errors[0].NativeError;
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNum, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (HttpResponseException e)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }

            return jsonRet;
        }

        /// <summary>
        /// Replaces one record in full. The year and serial in the route must match those in the
        /// single body record, and the stored row is returned in joined form.
        /// </summary>
        [HttpPut
        , Route("api/movimenti/put/{anno}/{serial}")]
        public FacileJson<MovimentiDb> Put(int anno, int serial, [FromBody] FacileJson<MovimentiDb> value)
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
            // Exactly one record is accepted, and it must also agree with RecordsTotal as checked
            // above.
            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            FacileJson<MovimentiDb> jsonRet = new FacileJson<MovimentiDb>();

            try
            {
                MovimentiDb rec = value.Data[0];

                // These checks throw inside the try, so the HttpResponseException catch logs them
                // and rethrows them as 400.
                if (rec.mov_anno != anno || rec.mov_serial != serial)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                if (rec.mov_dep == 0)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Manca codice deposito");
                if (!rec.mov_data.HasValue)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Manca la data del movimento");
                if (String.IsNullOrWhiteSpace(rec.mov_codice))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Manca il codice articolo");

                SerialParam serialPar = null;
                // This SqlWrite overload takes no command, and this method opens no connection;
                // connection handling is left to DbUtils.
                DbUtils.SqlWrite(MovimentiDb.Write, DbMessage.DB_UPDATE, ref rec, ref serialPar);

                OdbcCommand cmd = null;
                // Search gets a null command, as in Blank. If the updated row cannot be read back,
                // the reply is 404.
                if (!MovimentiDb.Search(ref cmd, rec.mov_anno, rec.mov_serial, ref rec, true))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                if (jsonRet.Data == null) jsonRet.Data = new List<MovimentiDb>();
                jsonRet.Data.Add(rec);
                jsonRet.RecordsTotal++;
            }
            catch (RsaException ex)
            {
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (OdbcException ex)
            {
                int errNum = 0;
                if (ex.Errors.Count > 0)
                    errNum = ex.Errors[0].NativeError;
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNum, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (HttpResponseException e)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }

            return jsonRet;
        }

        /// <summary>
        /// Updates one record in part. It loads the stored row, overlays the fields sent in the
        /// GenericJson, checks the merged result, writes it, and returns it re-read in joined form.
        /// </summary>
        [HttpPatch
        , Route("api/movimenti/patch/{anno}/{serial}")]
        public FacileJson<MovimentiDb> Patch(int anno, int serial, [FromBody] GenericJson value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            FacileJson<MovimentiDb> jsonRet = new FacileJson<MovimentiDb>();

            try
            {
                MovimentiDb rec = new MovimentiDb();

                OdbcCommand cmd = null;
                // A missing row gives a 404 before anything is written.
                if (!MovimentiDb.Search(ref cmd, anno, serial, ref rec, false))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                // The checks below run after the merge, so a patch that leaves out mov_dep still
                // passes if the stored row has one. Which fields are copied is decided by
                // MapField.
                DbUtils.MapField(ref rec, value.Data[0]);

                if (rec.mov_dep == 0)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Manca codice deposito");
                if (!rec.mov_data.HasValue)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Manca la data del movimento");
                if (String.IsNullOrWhiteSpace(rec.mov_codice))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Manca il codice articolo");

                SerialParam serialPar = null;
                DbUtils.SqlWrite(MovimentiDb.Write, DbMessage.DB_UPDATE, ref rec, ref serialPar);

                // cmd is reset to null so the second Search starts the same way the first one did.
                cmd = null;
                if (!MovimentiDb.Search(ref cmd, rec.mov_anno, rec.mov_serial, ref rec, true))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                if (jsonRet.Data == null) jsonRet.Data = new List<MovimentiDb>();
                jsonRet.Data.Add(rec);
                jsonRet.RecordsTotal++;
            }
            catch (RsaException ex)
            {
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (OdbcException ex)
            {
                int errNum = 0;
                if (ex.Errors.Count > 0)
                    errNum = ex.Errors[0].NativeError;
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNum, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (HttpResponseException e)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }

            return jsonRet;
        }


        /// <summary>
        /// Has no Route attribute. id is used as the year, both for the connection string and for
        /// Search, and id2 is the serial. The range checks run before the try, so their
        /// ArgumentOutOfRangeException is not mapped by these catches.
        /// </summary>
        public void Delete(int id, int id2)
        {
            if (id2 <= 0)
                throw new ArgumentOutOfRangeException("id2");
            if (id <= 0)
                throw new ArgumentOutOfRangeException("id");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(id)))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    MovimentiDb rec = new MovimentiDb();
                    // The row must exist before the delete; otherwise the reply is 404.
                    if (!MovimentiDb.Search(ref cmd, id, id2, ref rec, false))
                    {
                       throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");                       
                    }

                    SerialParam serial = null;
                    // Uses the shared command with DB_DELETE; the effect of the trailing false is
                    // decided inside SqlWrite.
                    DbUtils.SqlWrite(ref cmd, MovimentiDb.Write, DbMessage.DB_DELETE, ref rec, ref serial, false);

                    conn.Close();
                }
            }
            catch (RsaException ex)
            {
                // An RsaException carrying CancelErr becomes 403 Forbidden, and any other
                // RsaException stays 500.
                if (ex.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse evrerenEx = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, evrerenEx);
                }
                else
                {
                    RsaResponse evrerenRet = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
                }
            }
            catch (OdbcException ex)
            {
                int errNum = 0;
                if (ex.Errors.Count > 0)
                    errNum = ex.Errors[0].NativeError;
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errNum, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }
            catch (HttpResponseException e)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse evrerenRet = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenRet);
            }

        }
    }
}
