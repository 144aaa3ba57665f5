/*
 * Exposes HTTP endpoints over the admin.provvig1 table and returns records in a FacileJson
 * envelope, whose Data list and RecordsTotal counter are filled together. A record is identified
 * by year, type, invoice number and serial. The read endpoints are Blank, which proposes the next
 * serial for a document, GetList with its filtered, searched and paged join query, GetJoinedById,
 * and GetForSync. Post, PostFromSync, Put and Delete pass their SQL work to ProvvigioniDb.Write
 * through DbUtils.SqlWrite. Database, Rsa and other exceptions become HTTP errors carrying an
 * RsaResponse, while an HttpResponseException raised inside a try is logged and rethrown so its
 * own status is kept.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// CORS is open to any origin, header and method. CreateHttpResponseException, used by every
    /// endpoint to build its error response, comes from the RsaApiController base.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class ProvvigioniController : RsaApiController
    {
        /// <summary>
        /// Returns an unsaved template record for the given document, with its key fields already
        /// set and the next free serial. Nothing is written to the table.
        /// </summary>
        [HttpGet]
        [Route("api/provvigioni/blank/{anno}/{tipo}/{ndoc}")]
        public FacileJson<Models.ProvvigioniDb> Blank(int anno, short tipo, int ndoc)
        {
            // The using block disposes the connection even when a catch below turns the failure
            // into an HTTP error.
            try
            {
                // Collegamento al db
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {

                    // Data stays null until the reader yields a row.
                    FacileJson<Models.ProvvigioniDb> retValue = new FacileJson<Models.ProvvigioniDb>();

                    // open connection
                    conn.Open();

                    // esegue query
                    OdbcCommand conn_cmd = new OdbcCommand();
                    conn_cmd.Connection = conn;

                    // MAX over the rows for one document, wrapped in COALESCE, so the query
                    // returns a single row even when the document has no rows yet.
                    conn_cmd.CommandText = DbUtils.QueryAdapt(
                        "SELECT COALESCE(MAX(pro_serial),0) as codice FROM admin.provvig1 WHERE pro_anno = ? AND pro_tipo = ? AND pro_n_fattura = ?"
                    );
                    // ODBC binds '?' markers by position, not by name, so these Add calls must
                    // stay in the same order as the markers in the query text.
                    conn_cmd.Parameters.Clear();
                    conn_cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
                    conn_cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
                    conn_cmd.Parameters.Add("ndoc", OdbcType.Int).Value = ndoc;
                    // The result is read with GetInt32, so codice has to come back from the driver
                    // as a 32-bit integer.
                    OdbcDataReader r = conn_cmd.ExecuteReader();
                    // The aggregate yields exactly one row, so after this loop Data holds one
                    // record and RecordsTotal is 1.
                    while (r.Read())
                    {
                        Models.ProvvigioniDb value = new Models.ProvvigioniDb();
                        value.pro_anno = anno;
                        value.pro_tipo = tipo;
                        value.pro_n_fattura = ndoc;
                        // The next serial is one past the highest existing serial. With serials 1
                        // to 4 stored, MAX gives 4 and the result is 5. With no rows, COALESCE
                        // gives 0 and the first serial is 1.
                        value.pro_serial = (1 + r.GetInt32(r.GetOrdinal("codice")));

                        if (retValue.Data == null)
                        {
                            retValue.Data = new List<Models.ProvvigioniDb>();
                        }

                        retValue.Data.Add(value);
                        retValue.RecordsTotal++;
                    }
                    // The reader is closed before the connection, and nothing is read after this
                    // point.
                    r.Close();
                    // close connection
                    conn.Close();

                    // Restituzione risultato
                    return retValue;
                }
            }
            catch (RsaException ex)
            {
                // Errors raised by the application's own code keep their error code and stack
                // trace in the 500 response.
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                // Only the first ODBC error's native code is reported. It stays 0 when the driver
                // supplied no error entries.
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                {
                    nativeError = ex.Errors[0].NativeError;
                }

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                // This catch is what stops a deliberate HttpResponseException, such as a 400 or
                // 404 thrown in the try, from falling into the generic handler below and becoming
                // a 500. Exceptions thrown from the sibling catch blocks above are not caught
                // here.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Anything else is reported with error code 0 and status 500.
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        // GET: api/provvigioni/get
        [HttpGet]
        [Route("api/provvigioni/get")]
        public FacileJson<Models.ProvvigioniDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
        {
            // Json response
            FacileJson<Models.ProvvigioniDb> retValue = new FacileJson<Models.ProvvigioniDb>();
            // Data is created up front, so an empty result comes back as an empty list rather than
            // null.
            retValue.Data = new List<Models.ProvvigioniDb>();

            try
            {
                // The raw filter text is inserted directly into the WHERE clause below. This check
                // on reserved words runs before any connection is opened. A rejected filter raises
                // an RsaException, which the catch turns into a 500.
                if (filter.SqlDangerCheck())
                {
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                }
                // Collegamento al db
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // open connection
                    conn.Open();

                    // esegue query
                    OdbcCommand conn_cmd = new OdbcCommand();
                    conn_cmd.Connection = conn;

                    // Costruzione query
                    string queryString;
                    // The search term is upper-cased and quoted once, and the same literal is
                    // reused in the count query and in the data query.
                    string searchEx = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true);

                    // count is meaningful only when inlinecount is true. Otherwise RecordsTotal is
                    // left as the number of rows actually returned.
                    long count = 0;
                    // return the query count
                    if (inlinecount)
                    {
                        // The count query is sent as its own statement, before the paged data
                        // query, on the same command object.
                        queryString = Models.ProvvigioniDb.GetCountQuery();
                        // An empty or whitespace filter adds no extra condition. Otherwise the
                        // filter is wrapped in parentheses, so an OR inside it cannot escape the
                        // preceding condition.
                        if (string.IsNullOrWhiteSpace(filter))
                        {
                            queryString = $"{queryString} WHERE pro_serial >= 0";
                        }
                        else
                        {
                            queryString = $"{queryString} WHERE pro_serial >= 0 AND ({filter})";
                        }

                        // calcola anche ricerche
                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            // The search matches the record description, the two joined
                            // descriptions, or the serial rendered as text, so a search such as 12
                            // also matches serials like 120 or 312, depending on how searchEx is
                            // quoted.
                            queryString = $"{queryString} AND (pro_desc LIKE {searchEx} OR age_desc LIKE {searchEx} OR cpr_desc LIKE {searchEx} OR CAST(pro_serial AS VARCHAR) LIKE {searchEx})";
                        }

                        conn_cmd.CommandText = DbUtils.QueryAdapt(queryString);
                        // Convert.ToInt64 accepts whatever numeric type the driver returns for the
                        // count.
                        count = Convert.ToInt64(conn_cmd.ExecuteScalar());
                    }

                    // The data query is rebuilt from the join query, so the count query and the
                    // data query share only the filter and search fragments.
                    queryString = Models.ProvvigioniDb.GetJoinQuery();
                    if (string.IsNullOrWhiteSpace(filter))
                    {
                        queryString = $"{queryString} WHERE pro_serial >= 0";
                    }
                    else
                    {
                        // When a filter is given, the row condition here is pro_serial > 0, while
                        // the count query above uses pro_serial >= 0.
                        queryString = $"{queryString} WHERE pro_serial > 0 AND ({filter})";
                    }

                    if (!string.IsNullOrWhiteSpace(search))     // se c'è parametro ricerca
                    {
                        queryString = $"{queryString} AND (pro_desc LIKE {searchEx} OR age_desc LIKE {searchEx} OR cpr_desc LIKE {searchEx} OR CAST(pro_serial AS VARCHAR) LIKE {searchEx})";
                    }
                    // With no orderby, the newest records by pro_data come first.
                    if (string.IsNullOrWhiteSpace(orderby))
                    {
                        queryString = $"{queryString} ORDER BY pro_data DESC";
                    }
                    else
                    {
                        // orderby is inserted as raw SQL, so it must first pass IsOrderByList. A
                        // 400 thrown here goes to the HttpResponseException catch, where it is
                        // logged and rethrown.
                        if (!orderby.IsOrderByList())
                        {
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Parametro orderby non valido");
                        }
                        queryString = $"{queryString} ORDER BY {orderby}";
                    }

                    // Paging is applied by QueryAdapt, using top and skip. With both left at 0 the
                    // query is adapted without explicit paging values.
                    conn_cmd.CommandText = DbUtils.QueryAdapt(queryString, top, skip);
                    OdbcDataReader r = conn_cmd.ExecuteReader();
                    while (r.Read())
                    {
                        Models.ProvvigioniDb value = new Models.ProvvigioniDb();
                        // SqlRead fills the model from the current reader row. It takes both by
                        // ref.
                        DbUtils.SqlRead(ref r, ref value);

                        retValue.Data.Add(value);
                        // RecordsTotal counts the rows of this page.
                        retValue.RecordsTotal++;
                    }
                    r.Close();
                    // close connection
                    conn.Close();

                    // set inlinecount
                    if (inlinecount)
                    {
                        // With inlinecount, the page-size count is replaced by the total of all
                        // matching rows, which lets a client page through them. For example, 10
                        // rows shown out of 57 matching gives 57.
                        retValue.RecordsTotal = count;
                    }
                }
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                {
                    nativeError = ex.Errors[0].NativeError;
                }

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

            // Reached only when no exception escaped, so retValue holds the page that was read.
            return retValue;
        }

        // GET: api/provvigioni/getjoined
        [HttpGet]
        [Route("api/provvigioni/getjoined")]
        public FacileJson<Models.ProvvigioniDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = true)
        {
            // Passes every argument through to GetList unchanged, so both routes accept the same
            // filter, search, order and paging parameters.
            return GetList(top, skip, orderby, search, filter, inlinecount, joined);
        }

        // GET: api/provvigioni/getjoinedbyid/{anno}/{tipo}/{ndoc}/{serial}
        [HttpGet]
        [Route("api/provvigioni/getjoinedbyid/{anno}/{tipo}/{ndoc}/{serial}")]
        public FacileJson<Models.ProvvigioniDb> GetJoinedById(int anno, short tipo, int ndoc, int serial)
        {
            // Json response
            FacileJson<Models.ProvvigioniDb> retValue = new FacileJson<Models.ProvvigioniDb>();

            // No connection is opened here. ProvvigioniDb.Search receives a null command, and its
            // final argument is true.
            try
            {
                Models.ProvvigioniDb value = new Models.ProvvigioniDb();

                // Validazione query
                OdbcCommand db = null;
                // Search fills value through the ref argument and returns false when no record has
                // the four-part key.
                if (!Models.ProvvigioniDb.Search(ref db, anno, tipo, ndoc, serial, ref value, true))
                {
                    // A missing record is reported as an RsaException, so the client receives a
                    // 500 with the not-found error code rather than a 404.
                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                }

                if (retValue.Data == null)
                {
                    retValue.Data = new List<Models.ProvvigioniDb>();
                }

                // On success the envelope always holds exactly one record.
                retValue.Data.Add(value);
                retValue.RecordsTotal++;
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                {
                    nativeError = ex.Errors[0].NativeError;
                }

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

            return retValue;
        }

        /// <summary>
        /// Serves records for synchronisation, in pages. The optional route segments supply limit,
        /// offset and a date, and each missing segment takes the default of 0, 0 or null.
        /// </summary>
        [HttpGet]
        [Route("api/provvigioni/getforsync")]
        [Route("api/provvigioni/getforsync/{limit}")]
        [Route("api/provvigioni/getforsync/{limit}/{offset}")]
        [Route("api/provvigioni/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<Models.ProvvigioniDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            // Json response
            FacileJson<Models.ProvvigioniDb> retValue = new FacileJson<Models.ProvvigioniDb>();

            try
            {
                // Collegamento al db
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // open connection
                    conn.Open();

                    // esegue query
                    OdbcCommand conn_cmd = new OdbcCommand();
                    conn_cmd.Connection = conn;

                    // Without a date the whole table is returned in full key order, which keeps
                    // pages stable between calls. With a date, only rows whose pro_last_update is
                    // at or after that instant are returned, oldest change first.
                    if (data == null)
                    {
                        conn_cmd.CommandText = DbUtils.QueryAdapt(
                            "SELECT * FROM admin.provvig1 ORDER BY pro_anno, pro_tipo, pro_n_fattura, pro_serial",
                            limit, offset
                        );
                        // The parameter list is cleared even though this query has no '?' markers.
                        conn_cmd.Parameters.Clear();

                    }
                    else
                    {
                        conn_cmd.CommandText = DbUtils.QueryAdapt(
                            "SELECT * FROM admin.provvig1 WHERE pro_last_update >= ? ORDER BY pro_last_update",
                            limit, offset
                        );
                        conn_cmd.Parameters.Clear();
                        // The date is bound as an ODBC DateTime to the single marker in the query.
                        conn_cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }

                    OdbcDataReader r = conn_cmd.ExecuteReader();
                    while (r.Read())
                    {
                        Models.ProvvigioniDb value = new Models.ProvvigioniDb();
                        // Because the query reads the base table only, the fields that exist only
                        // in the join query are passed to SqlRead as excluded fields.
                        DbUtils.SqlRead(ref r, ref value, Models.ProvvigioniDb.GetJoinExcludeFields());

                        // Unlike GetList, Data is created lazily here, so an empty sync page comes
                        // back with Data set to null and RecordsTotal 0.
                        if (retValue.Data == null)
                        {
                            retValue.Data = new List<Models.ProvvigioniDb>();
                        }

                        retValue.Data.Add(value);
                        retValue.RecordsTotal++;
                    }
                    r.Close();
                    // close connection
                    conn.Close();
                }
            }

            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                {
                    nativeError = ex.Errors[0].NativeError;
                }

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

            return retValue;
        }

        /// <summary>
        /// Inserts a batch of records received from synchronisation. It reports a result for every
        /// record instead of stopping at the first failure.
        /// </summary>
        [HttpPost]
        [Route("api/provvigioni/postfromsync")]
        public FacileJson<Models.TableSync> PostFromSync([FromBody] FacileJson<Models.ProvvigioniDb> value)
        {
            // preliminari
            if (value == null)
            {
                // Input checks run before any connection is opened. Their 400 responses are thrown
                // outside the try, so they are not logged.
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            // RecordsTotal must equal the number of supplied records, so a body whose list and
            // counter disagree is rejected.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            // Json response
            FacileJson<Models.TableSync> retValue = new FacileJson<Models.TableSync>();

            try
            {
                // Collegamento al db
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // open connection
                    conn.Open();

                    // esegue insert
                    OdbcCommand conn_cmd = new OdbcCommand();
                    // One command object is reused for all records on the same connection.
                    conn_cmd.Connection = conn;

                    // scorre record da inserire
                    foreach (Models.ProvvigioniDb reg in value.Data)
                    {
                        // A local copy of the iteration variable is needed because a foreach
                        // variable cannot be passed by ref.
                        Models.ProvvigioniDb row = reg;
                        // Each result echoes the record's key in its fields anno, tipo, codice and
                        // cod_1, so the caller can match failures to its own rows.
                        Models.TableSync res = new Models.TableSync();

                        // dati sync
                        res.anno = row.pro_anno;
                        res.tipo = row.pro_tipo;
                        res.codice = row.pro_n_fattura;
                        res.cod_1 = row.pro_serial;

                        try
                        {
                            object aux = null;
                            // Each record is written in bulk-insert mode. A failure is stored on
                            // that record's result, and the loop moves on to the next record.
                            DbUtils.SqlWrite(ref conn_cmd, Models.ProvvigioniDb.Write, Helpers.DbMessage.DB_BULK_INS, ref row, ref aux);
                        }
                        catch (RsaException ex1)
                        {
                            // The inner handlers capture the error on the result instead of
                            // throwing, so one bad record does not abort the batch.
                            res.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex1.GetError(), ex1.Message, ex1.GetStackTrace());
                        }
                        catch (OdbcException ex2)
                        {
                            int nativeError = 0;
                            if (ex2.Errors.Count > 0)
                            {
                                nativeError = ex2.Errors[0].NativeError;
                            }

                            res.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex2.Message, ex2.StackTrace);
                        }
                        catch (Exception ex3)
                        {
                            res.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex3.Message, ex3.StackTrace);
                        }
                        finally
                        {
                            // add response
                            if (retValue.Data == null)
                            {
                                // The finally block adds a result whether the write succeeded or
                                // failed. Data therefore ends with one entry per input record, in
                                // input order, and ex is set only on those that failed.
                                retValue.Data = new List<Models.TableSync>();
                            }

                            retValue.Data.Add(res);
                            retValue.RecordsTotal++;
                        }
                    }
                    // close connection
                    conn.Close();
                }
            }
            catch (RsaException ex)
            {
                // Only failures outside the per-record writes reach these outer handlers, such as
                // the connection failing to open. They make the whole call a 500.
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                {
                    nativeError = ex.Errors[0].NativeError;
                }

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

            // A batch where every record failed still returns normally, with the errors inside
            // Data.
            return retValue;
        }

        // POST: api/provvigioni
        public FacileJson<Models.ProvvigioniDb> Post([FromBody] FacileJson<Models.ProvvigioniDb> value)
        {
            // preliminari
            if (value == null)
            {
                // The same three input checks as PostFromSync, applied before any database work.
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

            // Json response
            FacileJson<Models.ProvvigioniDb> retValue = new FacileJson<Models.ProvvigioniDb>();

            try
            {
                // Collegamento al db
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // open connection
                    conn.Open();

                    // esegue insert
                    OdbcCommand conn_cmd = new OdbcCommand();
                    // Records are inserted one after another on a single connection and command.
                    // Any exception stops the loop, and records already written before it are not
                    // undone here.
                    conn_cmd.Connection = conn;

                    // scorre record da inserire
                    foreach (Models.ProvvigioniDb reg in value.Data)
                    {
                        // SqlWrite takes the record by ref in insert mode with the final flag set.
                        // The record that is returned is the object as SqlWrite left it.
                        object aux = null;
                        Models.ProvvigioniDb row = reg;
                        DbUtils.SqlWrite(ref conn_cmd, Models.ProvvigioniDb.Write, Helpers.DbMessage.DB_INSERT, ref row, ref aux, true);

                        if (retValue.Data == null)
                        {
                            retValue.Data = new List<Models.ProvvigioniDb>();
                        }

                        // Each response entry is the record after the write, in input order.
                        retValue.Data.Add(row);
                        retValue.RecordsTotal++;
                    }

                    // close connection
                    conn.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                {
                    nativeError = ex.Errors[0].NativeError;
                }

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

            return retValue;
        }

        // PUT: api/provvigioni/put/{anno}/{tipo}/{ndoc}/{serial}
        [HttpPut]
        [Route("api/provvigioni/put/{anno}/{tipo}/{ndoc}/{serial}")]
        public FacileJson<Models.ProvvigioniDb> Put(int anno, short tipo, int ndoc, int serial, [FromBody] FacileJson<Models.ProvvigioniDb> value)
        {
            // preliminari
            if (value == null)
            {
                // These checks run before the try, so a rejection here is a plain 400 without
                // logging.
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
            // Put accepts exactly one record. For example, a body with two records and
            // RecordsTotal 2 passes the count check above but fails here.
            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            // Json response
            FacileJson<Models.ProvvigioniDb> retValue = new FacileJson<Models.ProvvigioniDb>();

            try
            {
                Models.ProvvigioniDb row = value.Data[0];
                // All four key parts in the URL must match the record body, so the route cannot be
                // used to update a different record than the one sent.
                if (row.pro_anno != anno || row.pro_tipo != tipo || row.pro_n_fattura != ndoc || row.pro_serial != serial)
                {
                    // This 400 is raised inside the try, so it passes through the
                    // HttpResponseException catch, where it is logged and rethrown.
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }

                object aux = null;
                // This overload takes no command and is passed no connection, so no connection is
                // opened in this method.
                DbUtils.SqlWrite(Models.ProvvigioniDb.Write, Helpers.DbMessage.DB_UPDATE, ref row, ref aux, true);

                if (retValue.Data == null)
                {
                    retValue.Data = new List<Models.ProvvigioniDb>();
                }

                // On success, the updated record as left by SqlWrite is returned as the only
                // entry.
                retValue.Data.Add(row);
                retValue.RecordsTotal++;
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                {
                    nativeError = ex.Errors[0].NativeError;
                }

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

            return retValue;
        }

        // DELETE: api/provvigioni/delete/{anno}/{tipo}/{ndoc}/{serial}
        [HttpDelete]
        [Route("api/provvigioni/delete/{anno}/{tipo}/{ndoc}/{serial}")]
        public void Delete(int anno, short tipo, int ndoc, int serial)
        {
            // A void action returns no body when the delete succeeds.
            try
            {
                // Collegamneto al db
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // open connection
                    conn.Open();

                    // esegue delete
                    OdbcCommand conn_cmd = new OdbcCommand();
                    conn_cmd.Connection = conn;

                    // recupera record da cancellare
                    Models.ProvvigioniDb row = new Models.ProvvigioniDb();
                    // The existing row is loaded first, using the same command, so that the delete
                    // works on the stored record and not on client data. Search's final argument
                    // here is false, unlike in GetJoinedById.
                    if (!Models.ProvvigioniDb.Search(ref conn_cmd, anno, tipo, ndoc, serial, ref row, false))
                    {
                        // A missing key gives a real 404 here, unlike GetJoinedById.
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    }

                    object aux = null;
                    // The loaded record is passed to Write in delete mode on the same command.
                    DbUtils.SqlWrite(ref conn_cmd, Models.ProvvigioniDb.Write, Helpers.DbMessage.DB_DELETE, ref row, ref aux, false);

                    // close connection
                    conn.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse response;
                // An RsaException carrying CancelErr becomes 403 Forbidden. Every other
                // RsaException becomes a 500.
                if (ex.ErrorCode == RsaException.CancelErr)     // CONFLICT
                {
                    response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, response);
                }
                else
                {
                    response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
                }
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                {
                    nativeError = ex.Errors[0].NativeError;
                }

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                // The 404 from the lookup above arrives here. It is logged, then rethrown with its
                // status unchanged.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }
    }
}
