/*
 * Serves HTTP endpoints that read, create, update, partially update and delete rows of the
 * admin.destina1 table over ODBC, each answered with a FacileJson envelope whose Data list and
 * RecordsTotal counter are filled together. Blank, Get, GetForSync, PostFromSync and Post open
 * their own OdbcConnection from DbUtils.GetConnectionString and reuse one OdbcCommand on it for
 * every statement in the request. GetById, Patch and Delete look records up through
 * DestinatariDb.Search, and Put, Patch and Delete write through the DbUtils.SqlWrite overload that
 * takes no command. New codes are computed as the current MAX(dst_codice) plus one, optionally
 * bounded by the client or supplier code range from DbUtils.GetImpoOptions. The outer handlers
 * turn RsaException, OdbcException and any other exception into a 500 carrying an RsaResponse, and
 * log and rethrow HttpResponseException unchanged; Delete alone maps RsaException.CancelErr to
 * 403.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Cross-origin requests are accepted from any origin, with any header and any method, on every
    /// action of this controller.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class DestinazioniController : RsaApiController
    {
        // GET: api/Destinazioni/blank/{rel}/{clifor}
        /// <summary>
        /// Ritorna una destinazione vuota.
        /// </summary>
        /// <param name="rel">Tipo (0=cliente,1=fornitore)</param>
        /// <param name="clifor">Codice Cliente/Fornitore</param>
        /// <returns>Destinazioni Facile</returns>
        /// <response code="200">OK</response>
        /// <response code="400">TNC valore passato non valido</response>
        /// <response code="500">Mappatura fallita: VEDI DESCRIZIONE</response>
        [HttpGet]
        [Route("api/destinazioni/blank/{rel}/{clifor}")]
        public FacileJson<DestinatariDb> Blank(short rel, int clifor)
        {
            // Builds, without inserting it, a DestinatariDb whose dst_codice is the next code for
            // the given relation; the only database work is the MAX(dst_codice) lookup, and the
            // envelope always holds exactly one record.
            try
            {
                // The using block disposes the connection even when a query throws, so the
                // explicit Close further down only runs on the success path.
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();

                    // One command serves whichever MAX query the branch below picks; it carries no
                    // parameters until a ranged branch adds them.
                    OdbcCommand cm = new OdbcCommand
                    {
                        Connection = cn,
                    };

                    FacileJson<DestinatariDb> ret = new FacileJson<DestinatariDb>();

                    // dst_codice starts at 1 and the MAX found below is added to it, so the result
                    // is MAX + 1; on an empty table COALESCE yields 0 and the code stays 1.
                    DestinatariDb record = new DestinatariDb();
                    record.dst_codice = 1;
                    record.dst_rel = rel;
                    record.dst_cli_for = clifor;

                    // rel 0 uses the client range and rel 1 the supplier range from
                    // GetImpoOptions; any other rel value takes the unbounded MAX over the whole
                    // table.
                    if (rel == 0)
                    {
                        // Cliente
                        if (DbUtils.GetImpoOptions().dit_cli_start == 0 && DbUtils.GetImpoOptions().dit_cli_stop == 0)
                        {
                            // A configured range of 0..0 means no range, so the MAX is taken over
                            // every row of admin.destina1, whatever its dst_rel or dst_cli_for.
                            cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(dst_codice),0) AS codice FROM admin.destina1");
                            // An aggregate without GROUP BY returns exactly one row, so the loop
                            // below runs once and adds MAX to the starting 1.
                            OdbcDataReader orColi = cm.ExecuteReader();
                            while (orColi.Read())
                            {
                                record.dst_codice += orColi.GetInt32(orColi.GetOrdinal("codice"));
                            }
                            // The reader is closed here so the same command and connection are
                            // free for the next statement.
                            orColi.Close();
                        }
                        else
                        {
                            // Ranged case: only codes between dit_cli_start and dit_cli_stop
                            // inclusive count, so codes issued outside the range do not push this
                            // one up; the filter is on the code alone, not on dst_rel.
                            cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(dst_codice),0) AS codice FROM admin.destina1"
                                + " WHERE dst_codice >= ? AND dst_codice <= ?");
                            // ODBC binds ? markers by position, so @start must be added before
                            // @stop; the parameter names are not matched against the SQL.
                            cm.Parameters.Clear();
                            cm.Parameters.Add("@start", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_cli_start;
                            cm.Parameters.Add("@stop", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_cli_stop;
                            OdbcDataReader orColi = cm.ExecuteReader();
                            while (orColi.Read())
                            {
                                record.dst_codice += orColi.GetInt32(orColi.GetOrdinal("codice"));
                            }
                            orColi.Close();
                            // Example: with range 1000..1999 and no codes yet inside it, MAX is 0
                            // and the code is 1, which is raised to the range start 1000; with
                            // 1000..1005 already used the result is 1006 and is left alone.
                            if (record.dst_codice < DbUtils.GetImpoOptions().dit_cli_start)
                            {
                                record.dst_codice = DbUtils.GetImpoOptions().dit_cli_start;
                            }
                            // Runs after the clamp, so even a range that starts at 0 cannot leave
                            // the code at 0.
                            if (record.dst_codice == 0)
                            {
                                record.dst_codice = 1;
                            }
                        }
                    }
                    else if (rel == 1)
                    {
                        // Fornitore
                        if (DbUtils.GetImpoOptions().dit_for_start == 0 && DbUtils.GetImpoOptions().dit_for_stop == 0)
                        {
                            // Supplier branch mirrors the client one, reading dit_for_start and
                            // dit_for_stop; with no supplier range the MAX covers the whole table.
                            cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(dst_codice),0) AS codice FROM admin.destina1");
                            OdbcDataReader orColi = cm.ExecuteReader();
                            while (orColi.Read())
                            {
                                record.dst_codice += orColi.GetInt32(orColi.GetOrdinal("codice"));
                            }
                            orColi.Close();
                        }
                        else
                        {
                            // Same ranged lookup as for clients, bounded by the supplier range
                            // instead.
                            cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(dst_codice),0) AS codice FROM admin.destina1"
                                + " WHERE dst_codice >= ? AND dst_codice <= ?");
                            cm.Parameters.Clear();
                            cm.Parameters.Add("@start", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_for_start;
                            cm.Parameters.Add("@stop", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_for_stop;
                            OdbcDataReader orColi = cm.ExecuteReader();
                            while (orColi.Read())
                            {
                                record.dst_codice += orColi.GetInt32(orColi.GetOrdinal("codice"));
                            }
                            orColi.Close();
                            // Lifts a code below the supplier range start up to that start, as in
                            // the client branch.
                            if (record.dst_codice < DbUtils.GetImpoOptions().dit_for_start)
                            {
                                record.dst_codice = DbUtils.GetImpoOptions().dit_for_start;
                            }
                            if (record.dst_codice == 0)
                            {
                                record.dst_codice = 1;
                            }
                        }
                    }
                    else
                    {
                        // Any rel other than 0 or 1 is accepted and gets the unbounded next code;
                        // rel itself is stored on the record as given.
                        cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(dst_codice),0) AS codice FROM admin.destina1");
                        OdbcDataReader orColi = cm.ExecuteReader();
                        while (orColi.Read())
                        {
                            record.dst_codice += orColi.GetInt32(orColi.GetOrdinal("codice"));
                        }
                        orColi.Close();
                    }

                    // Data is created on first use, so Blank never returns it null.
                    if (ret.Data == null)
                    {
                        ret.Data = new List<DestinatariDb>();
                    }
                    ret.Data.Add(record);
                    // RecordsTotal is kept equal to Data.Count, the same equality that
                    // PostFromSync, Post, Put and Patch require of their input.
                    ret.RecordsTotal++;

                    cn.Close();
                    return ret;
                }
            }
            catch (RsaException exr)
            {
                // RsaException carries its own error code and stack trace through GetError and
                // GetStackTrace and is reported as a 500.
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException exo)
            {
                // The native code of the first ODBC error is reported, or 0 when the exception
                // lists no errors.
                int code = 0;
                if (exo.Errors.Count > 0)
                {
                    code = exo.Errors[0].NativeError;
                }
                RsaResponse ro = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ro);
            }
            catch (HttpResponseException e)
            {
                // Exceptions thrown from the sibling catch blocks are not caught here; only an
                // HttpResponseException raised inside the try reaches this handler, which logs it
                // and rethrows it as is rather than letting the generic handler turn it into a
                // 500.
                Log.Error(
                    "Generata HttpResponseException non gestita : "
                    + e.GetType().FullName
                    + ": " + e.Message
                    + "\n" + e.StackTrace
                    + "\n\n"
                );
                throw;
            }
            catch (Exception ex)
            {
                // Anything else becomes a GENERIC_EXCEPTION with code 0 and a 500 status.
                RsaResponse rn = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rn);
            }
        }

        // GET: api/Destinazioni/get/{rel}/{clifor}
        /// <summary>
        /// Ritorna tutte le destinazioni di un Cliente/Fornitore.
        /// </summary>
        /// <param name="rel">Tipo di destinazioni</param>
        /// <param name="clifor">Cliente/Fornitore (0=tutte)</param>
        /// <returns>Destinazioni Facile</returns>
        /// <response code="200">OK</response>
        /// <response code="400">Record non trovati</response>
        /// <response code="500">Mappatura fallita: VEDI DESCRIZIONE</response>
        [HttpGet]
        [Route("api/destinazioni/get/{rel}/{clifor}")]
        public FacileJson<DestinatariDb> Get(
            short rel
            , int clifor = 0)
        {
            // Lists the destinations of one relation type ordered by dst_codice, optionally
            // narrowed to one client or supplier code; rows with dst_codice 0 or less are always
            // left out.
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();

                    OdbcCommand cm = new OdbcCommand
                    {
                        Connection = cn,
                    };

                    FacileJson<DestinatariDb> ret = new FacileJson<DestinatariDb>();

                    // clifor 0 selects every destination of the relation; the second statement has
                    // one extra ? marker for dst_cli_for.
                    cm.CommandText = DbUtils.QueryAdapt(
                        clifor == 0
                        ? "SELECT * FROM admin.destina1 WHERE dst_codice > 0 AND dst_rel = ? ORDER BY dst_codice"
                        : "SELECT * FROM admin.destina1 WHERE dst_codice > 0 AND dst_rel = ?  AND dst_cli_for = ? ORDER BY dst_codice");
                    cm.Parameters.Clear();
                    cm.Parameters.Add("@rel", OdbcType.SmallInt).Value = rel;
                    // The second parameter is added only when the statement carries its marker,
                    // keeping the parameter count equal to the number of markers.
                    if (clifor != 0)
                    {
                        cm.Parameters.Add("@clf", OdbcType.Int).Value = clifor;
                    }
                    OdbcDataReader or = cm.ExecuteReader();
                    while (or.Read())
                    {
                        // Each row gets a fresh record, passed through DbUtils.Initialize before
                        // DbUtils.SqlRead copies the row into it.
                        DestinatariDb record = new DestinatariDb();
                        DbUtils.Initialize(ref record);
                        DbUtils.SqlRead(ref or, ref record);

                        // With no matching rows Data stays null and RecordsTotal 0, not an empty
                        // list.
                        if (ret.Data == null)
                        {
                            ret.Data = new List<DestinatariDb>();
                        }
                        ret.Data.Add(record);
                        ret.RecordsTotal++;
                    }

                    // The reader is closed before the connection it runs on.
                    or.Close();
                    cn.Close();
                    return ret;
                }
            }
            catch (RsaException exr)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException exo)
            {
                int code = 0;
                if (exo.Errors.Count > 0)
                {
                    code = exo.Errors[0].NativeError;
                }
                RsaResponse ro = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ro);
            }
            catch (HttpResponseException e)
            {
                Log.Error(
                    "Generata HttpResponseException non gestita : "
                    + e.GetType().FullName
                    + ": " + e.Message
                    + "\n" + e.StackTrace
                    + "\n\n"
                );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rn = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rn);
            }
        }

        // GET: api/Destinazioni/23
        /// <summary>
        /// Ritorna i dati di una specifica destinazione.
        /// </summary>
        /// <param name="id">Codice univoco.</param>
        /// <returns>Destinazioni per Sync Facile</returns>
        /// <response code="200">OK</response>
        /// <response code="400">Record non trovato</response>
        /// <response code="500">Mappatura fallita: VEDI DESCRIZIONE</response>
        [HttpGet]
        public FacileJson<DestinatariDb> GetById(int id)
        {
            // Loads one destination by code; Search fills record and returns whether the code was
            // found, with cm starting as null and passed by reference.
            try
            {
                FacileJson<DestinatariDb> ret = new FacileJson<DestinatariDb>();

                DestinatariDb record = new DestinatariDb();

                OdbcCommand cm = null;
                // A missing code is not an error here: the answer is a 200 with Data null and
                // RecordsTotal 0, while Patch and Delete answer 404 for the same case.
                if (DestinatariDb.Search(ref cm, id, ref record))
                {
                    if (ret.Data == null)
                    {
                        ret.Data = new List<DestinatariDb>();
                    }
                    ret.Data.Add(record);
                    ret.RecordsTotal++;
                }
                return ret;
            }
            catch (RsaException exr)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException exo)
            {
                int code = 0;
                if (exo.Errors.Count > 0)
                {
                    code = exo.Errors[0].NativeError;
                }
                RsaResponse ro = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ro);
            }
            catch (HttpResponseException e)
            {
                Log.Error(
                    "Generata HttpResponseException non gestita : "
                    + e.GetType().FullName
                    + ": " + e.Message
                    + "\n" + e.StackTrace
                    + "\n\n"
                );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rn = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rn);
            }
        }

        // GET: api/Destinazioni/GetForSync
        // GET: api/Destinazioni/GetForSync/300
        // GET: api/Destinazioni/GetForSync/300/0
        // GET: api/Destinazioni/GetForSync/300/0/20180719180000
        /// <summary>
        /// Ritorna l'elenco delle destinazioni da sincronizzare con Facile.
        /// </summary>
        /// <param name="limit">Numero di record da tornare. 0=nessuna limite.</param>
        /// <param name="offset">Partenza dei record da ritornare.</param>
        /// <param name="data">Data di filtro data ultimo aggiornamento.</param>
        /// <returns>Destinazioni per Sync Facile</returns>
        /// <response code="200">OK</response>
        /// <response code="400">TNC valore passato non valido</response>
        /// <response code="500">Mappatura fallita: VEDI DESCRIZIONE</response>
        [HttpGet]
        [Route("api/destinazioni/getforsync")]
        [Route("api/destinazioni/getforsync/{limit}")]
        [Route("api/destinazioni/getforsync/{limit}/{offset}")]
        [Route("api/destinazioni/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<DestinatariDb> GetForSync(
            int limit = 0
            , int offset = 0
            , DateTime? data = null
        )
        {
            // Returns a page of destinations for synchronisation, either all rows by code or only
            // those updated at or after a given time.
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();

                    OdbcCommand cm = new OdbcCommand
                    {
                        Connection = cn,
                    };

                    FacileJson<DestinatariDb> ret = new FacileJson<DestinatariDb>();

                    // With a date, rows whose dst_last_update is at or after it are returned
                    // ordered by that column, so consecutive pages follow update time.
                    if (data != null)
                    {
                        // limit and offset go to QueryAdapt together with the statement instead of
                        // being bound as parameters; the date is the only bound value.
                        cm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.destina1"
                            + " WHERE dst_last_update >= ?"
                            + " ORDER BY dst_last_update", limit, offset);
                        cm.Parameters.Clear();
                        cm.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        // Without a date there is no WHERE clause, so rows with dst_codice 0,
                        // which Get excludes, are included here.
                        cm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.destina1"
                            + " ORDER BY dst_codice", limit, offset);
                        // The command is left with no parameters, matching a statement that has no
                        // markers.
                        cm.Parameters.Clear();
                    }
                    OdbcDataReader or = cm.ExecuteReader();
                    while (or.Read())
                    {
                        // Rows here go straight to DbUtils.SqlRead, without the DbUtils.Initialize
                        // call that Get makes first.
                        DestinatariDb record = new DestinatariDb();
                        DbUtils.SqlRead(ref or, ref record);

                        // As in Get, an empty result leaves Data null and RecordsTotal 0.
                        if (ret.Data == null)
                        {
                            ret.Data = new List<DestinatariDb>();
                        }
                        ret.Data.Add(record);
                        ret.RecordsTotal++;
                    }

                    or.Close();
                    cn.Close();
                    return ret;
                }
            }
            catch (RsaException exr)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException exo)
            {
                int code = 0;
                if (exo.Errors.Count > 0)
                {
                    code = exo.Errors[0].NativeError;
                }
                RsaResponse ro = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ro);
            }
            catch (HttpResponseException e)
            {
                Log.Error(
                    "Generata HttpResponseException non gestita : "
                    + e.GetType().FullName
                    + ": " + e.Message
                    + "\n" + e.StackTrace
                    + "\n\n"
                );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rn = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rn);
            }
        }

        // POST: api/Destinazioni/postfromsync
        /// <summary>
        /// Ritorna il risultato della scrittura dei dati di una destinazione da sincronizzazione Facile.
        /// </summary>
        /// <returns>TableSync</returns>
        /// <response code="200">OK</response>
        /// <response code="400">Passato null al server</response>
        /// <response code="500">Scrittura fallita: VEDI DESCRIZIONE</response>
        [HttpPost]
        [Route("api/destinazioni/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<DestinatariDb> value)
        {
            // These checks run before the try, so their 400 responses are thrown directly and are
            // not logged by the HttpResponseException handler.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            // RecordsTotal must equal Data.Count; three records sent with RecordsTotal 2 are
            // rejected, while an empty Data with RecordsTotal 0 passes.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            // Writes each incoming record as sent, keeping its own dst_codice, and reports the
            // outcome per record instead of failing the whole request.
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();

                    OdbcCommand cm = new OdbcCommand
                    {
                        Connection = cn,
                    };

                    FacileJson<TableSync> ret = new FacileJson<TableSync>();

                    // The result holds one TableSync per input record, in input order, including
                    // records whose write failed.
                    foreach (DestinatariDb item in value.Data)
                    {
                        DestinatariDb record = item;
                        TableSync res = new TableSync();
                        // The code is copied before the write so a failed record can still be
                        // identified in the result.
                        res.codice = record.dst_codice;
                        // These inner handlers store a failure in res.ex and let the loop go on;
                        // the outer handlers only see failures outside this block, such as opening
                        // the connection.
                        try
                        {
                            object obj = null;
                            // DB_BULK_INS runs on the command bound to this request's connection;
                            // no code is generated here, so the record keeps the dst_codice it
                            // arrived with.
                            DbUtils.SqlWrite(ref cm, DestinatariDb.Write, DbMessage.DB_BULK_INS, ref record, ref obj);
                        }
                        catch (RsaException exr)
                        {
                            res.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                        }
                        catch (OdbcException exo)
                        {
                            int code = 0;
                            if (exo.Errors.Count > 0)
                            {
                                code = exo.Errors[0].NativeError;
                            }
                            // Same native-code rule as the outer handler: the first ODBC error's
                            // code, or 0.
                            res.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, exo.Message, exo.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            res.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // finally runs after success or after any of the catches, so Data and
                            // RecordsTotal grow by one for every input record.
                            if (ret.Data == null)
                            {
                                ret.Data = new List<TableSync>();
                            }
                            ret.Data.Add(res);
                            ret.RecordsTotal++;
                        }
                    }

                    // With an empty input list the loop never runs and Data comes back null.
                    cn.Close();
                    return ret;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException exo)
            {
                int code = 0;
                if (exo.Errors.Count > 0)
                {
                    code = exo.Errors[0].NativeError;
                }
                RsaResponse ro = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ro);
            }
            catch (HttpResponseException e)
            {
                Log.Error(
                    "Generata HttpResponseException non gestita : "
                    + e.GetType().FullName
                    + ": " + e.Message
                    + "\n" + e.StackTrace
                    + "\n\n"
                );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rn = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rn);
            }
        }

        // POST: api/Destinazioni
        /// <summary>
        /// Scrive una destinazione.
        /// </summary>
        /// <param name="value">Destinazione.</param>
        /// <returns>Cliente/Fornitori per Facile</returns>
        /// <response code="200">OK</response>
        /// <response code="400">TNC: Passato null al server</response>
        /// <response code="500">Scrittura fallita: VEDI DESCRIZIONE</response>
        public FacileJson<DestinatariDb> Post([FromBody] FacileJson<DestinatariDb> value)
        {
            // Same input checks as PostFromSync, thrown before the try and therefore not logged.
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

            // Inserts new destinations, ignoring any dst_codice sent and assigning the next code
            // for the record's relation; only records actually written are returned, each with its
            // new code.
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();

                    OdbcCommand cm = new OdbcCommand
                    {
                        Connection = cn,
                    };

                    FacileJson<DestinatariDb> ret = new FacileJson<DestinatariDb>();

                    // The MAX lookup runs again for every record, each time after the previous
                    // record's insert, so a later record in the same batch sees an earlier one's
                    // code once that insert has stored it.
                    foreach (DestinatariDb record in value.Data)
                    {
                        object obj = null;
                        DestinatariDb valu = record;
                        if (valu.dst_rel == 0)
                        {
                            // Cliente
                            if (DbUtils.GetImpoOptions().dit_cli_start == 0 && DbUtils.GetImpoOptions().dit_cli_stop == 0)
                            {
                                // Unbounded lookup: the code is set to MAX + 1, for example 42
                                // after a MAX of 41, or 1 on an empty table.
                                cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(dst_codice),0) AS codice FROM admin.destina1");
                                OdbcDataReader orColi = cm.ExecuteReader();
                                while (orColi.Read())
                                {
                                    valu.dst_codice = orColi.GetInt32(orColi.GetOrdinal("codice")) + 1;
                                }
                                orColi.Close();
                            }
                            else
                            {
                                // Ranged lookup bounded by the client range, as in Blank.
                                cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(dst_codice),0) AS codice FROM admin.destina1"
                                    + " WHERE dst_codice >= ? AND dst_codice <= ?");
                                cm.Parameters.Clear();
                                cm.Parameters.Add("@start", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_cli_start;
                                cm.Parameters.Add("@stop", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_cli_stop;
                                OdbcDataReader orColi = cm.ExecuteReader();
                                while (orColi.Read())
                                {
                                    valu.dst_codice = orColi.GetInt32(orColi.GetOrdinal("codice")) + 1;
                                }
                                orColi.Close();
                                if (record.dst_codice < DbUtils.GetImpoOptions().dit_cli_start)
                                {
                                    record.dst_codice = DbUtils.GetImpoOptions().dit_cli_start;
                                }
                                if (record.dst_codice == 0)
                                {
                                    record.dst_codice = 1;
                                }
                            }
                        }
                        else if (valu.dst_rel == 1)
                        {
                            // Fornitore
                            if (DbUtils.GetImpoOptions().dit_for_start == 0 && DbUtils.GetImpoOptions().dit_for_stop == 0)
                            {
                                // Supplier branch, unbounded when no supplier range is configured.
                                cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(dst_codice),0) AS codice FROM admin.destina1");
                                OdbcDataReader orColi = cm.ExecuteReader();
                                while (orColi.Read())
                                {
                                    valu.dst_codice = orColi.GetInt32(orColi.GetOrdinal("codice")) + 1;
                                }
                                orColi.Close();
                            }
                            else
                            {
                                // Ranged lookup bounded by the supplier range, as in Blank.
                                cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(dst_codice),0) AS codice FROM admin.destina1"
                                    + " WHERE dst_codice >= ? AND dst_codice <= ?");
                                cm.Parameters.Clear();
                                cm.Parameters.Add("@start", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_for_start;
                                cm.Parameters.Add("@stop", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_for_stop;
                                OdbcDataReader orColi = cm.ExecuteReader();
                                while (orColi.Read())
                                {
                                    valu.dst_codice = orColi.GetInt32(orColi.GetOrdinal("codice")) + 1;
                                }
                                orColi.Close();
                                if (record.dst_codice < DbUtils.GetImpoOptions().dit_for_start)
                                {
                                    record.dst_codice = DbUtils.GetImpoOptions().dit_for_start;
                                }
                                if (record.dst_codice == 0)
                                {
                                    record.dst_codice = 1;
                                }
                            }
                        }
                        else
                        {
                            // Relations other than 0 and 1 take the unbounded MAX + 1 over the
                            // whole table.
                            cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(dst_codice),0) AS codice FROM admin.destina1");
                            OdbcDataReader orColi = cm.ExecuteReader();
                            while (orColi.Read())
                            {
                                valu.dst_codice = orColi.GetInt32(orColi.GetOrdinal("codice")) + 1;
                            }
                            orColi.Close();
                        }

                        // dst_rag_soc1 is upper-cased and trimmed before the check, with null
                        // treated as empty, and the normalised value is the one stored and
                        // returned.
                        valu.dst_rag_soc1 = (valu.dst_rag_soc1 ?? string.Empty).ToUpper().Trim();
                        if (String.IsNullOrWhiteSpace(valu.dst_rag_soc1))
                        {
                            // A blank name is a 400 only when it is the sole record; in a batch
                            // such a record is skipped, so the response can list fewer records
                            // than were sent.
                            if (value.Data.Count == 1)
                            {
                                // Thrown inside the try, so it reaches the HttpResponseException
                                // handler, is logged and keeps its 400 status.
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ragione Sociale 1 vuota");
                            }
                        }
                        else
                        {
                            // DB_INSERT uses the command bound to this connection; a failure here
                            // ends the loop and the outer handlers answer 500 for the whole
                            // request.
                            DbUtils.SqlWrite(ref cm, DestinatariDb.Write, DbMessage.DB_INSERT, ref valu, ref obj);
                            if (ret.Data == null)
                            {
                                ret.Data = new List<DestinatariDb>();
                            }
                            // The record returned carries the assigned code and normalised name.
                            ret.Data.Add(valu);
                            ret.RecordsTotal++;
                        }
                    }

                    cn.Close();
                    return ret;
                }
            }
            catch (RsaException exr)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException exo)
            {
                int code = 0;
                if (exo.Errors.Count > 0)
                {
                    code = exo.Errors[0].NativeError;
                }
                RsaResponse ro = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ro);
            }
            catch (HttpResponseException e)
            {
                Log.Error(
                    "Generata HttpResponseException non gestita : "
                    + e.GetType().FullName
                    + ": " + e.Message
                    + "\n" + e.StackTrace
                    + "\n\n"
                );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rn = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rn);
            }
        }

        // PUT: api/Destinazioni/20154
        /// <summary>
        /// Ritorna il risultato dell'aggiornamento di una destinazione.
        /// SOLO un record
        /// </summary>
        /// <param name="id">ID destinazione</param>
        /// <param name="value">Dati da aggiornare</param>
        /// <returns>Destinazioni Facile</returns>
        /// <response code="200">OK</response>
        /// <response code="400">Record non trovato</response>
        /// <response code="500">Scrittura fallita: VEDI DESCRIZIONE</response>
        public FacileJson<DestinatariDb> Put(int id, [FromBody] FacileJson<DestinatariDb> value)
        {
            // Same input checks as the POSTs, plus the rule that exactly one record is sent.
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

            // Replaces a whole destination: the body's record is written after the checks, with no
            // lookup of the stored row first.
            try
            {
                FacileJson<DestinatariDb> ret = new FacileJson<DestinatariDb>();

                DestinatariDb record = value.Data[0];
                // The URL id must match dst_codice in the body; the 400 is raised inside the try,
                // so it is logged and rethrown unchanged.
                if (record.dst_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }

                // Name normalised to trimmed upper case as in Post; a blank result is always a 400
                // here because there is only one record.
                record.dst_rag_soc1 = (record.dst_rag_soc1 ?? string.Empty).ToUpper().Trim();
                if (String.IsNullOrWhiteSpace(record.dst_rag_soc1))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }

                object obj = null;
                // This SqlWrite overload takes no command, and Put opens no connection of its own.
                DbUtils.SqlWrite(DestinatariDb.Write, DbMessage.DB_UPDATE, ref record, ref obj);

                if (ret.Data == null)
                {
                    ret.Data = new List<DestinatariDb>();
                }
                // The normalised record is echoed back as the single entry of the response.
                ret.Data.Add(record);
                ret.RecordsTotal++;

                return ret;
            }
            catch (RsaException exr)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException exo)
            {
                int code = 0;
                if (exo.Errors.Count > 0)
                {
                    code = exo.Errors[0].NativeError;
                }
                RsaResponse ro = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ro);
            }
            catch (HttpResponseException e)
            {
                Log.Error(
                    "Generata HttpResponseException non gestita : "
                    + e.GetType().FullName
                    + ": " + e.Message
                    + "\n" + e.StackTrace
                    + "\n\n"
                );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rn = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rn);
            }
        }

        // PATCH: api/destinazioni/353
        /// <summary>
        /// Effettua aggiornamento parziale dei dati di una destinazione.
        /// </summary>
        /// <param name="id">ID destinazione</param>
        /// <param name="value">Dati da aggiornare</param>
        /// <returns>Destinazioni Facile</returns>
        /// <response code="200">OK</response>
        /// <response code="400">Record non trovati</response>
        /// <response code="404">Risorsa non trovata</response>
        /// <response code="500">Scrittura fallita: VEDI DESCRIZIONE</response>
        public FacileJson<DestinatariDb> Patch(int id, [FromBody] GenericJson value)
        {
            // Same input checks as Put; the body is a GenericJson whose one Data entry is merged
            // onto the stored record.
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

            // Loads the stored destination, merges the body into it, validates the merged result
            // and writes it back.
            try
            {
                FacileJson<DestinatariDb> ret = new FacileJson<DestinatariDb>();

                DestinatariDb record = new DestinatariDb();

                OdbcCommand cm = null;
                // A code that Search does not find is a 404; thrown inside the try, so it is
                // logged and keeps that status.
                if (!DestinatariDb.Search(ref cm, id, ref record))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                // DbUtils.MapField merges value.Data[0] into the record loaded by Search; every
                // check below runs on the merged result.
                DbUtils.MapField(ref record, value.Data[0]);

                // The id check comes after the merge, so a merged dst_codice that differs from the
                // URL id is rejected with 400.
                if (record.dst_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }

                // The name check applies to the merged value, upper-cased and trimmed as in Put.
                record.dst_rag_soc1 = (record.dst_rag_soc1 ?? string.Empty).ToUpper().Trim();
                if (String.IsNullOrWhiteSpace(record.dst_rag_soc1))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }

                object obj = null;
                // Same command-less DB_UPDATE write as Put, given the merged record.
                DbUtils.SqlWrite(DestinatariDb.Write, DbMessage.DB_UPDATE, ref record, ref obj);

                if (ret.Data == null)
                {
                    ret.Data = new List<DestinatariDb>();
                }
                // The merged record, as written, is returned.
                ret.Data.Add(record);
                ret.RecordsTotal++;

                return ret;
            }
            catch (RsaException exr)
            {
                RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException exo)
            {
                int code = 0;
                if (exo.Errors.Count > 0)
                {
                    code = exo.Errors[0].NativeError;
                }
                RsaResponse ro = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ro);
            }
            catch (HttpResponseException e)
            {
                Log.Error(
                    "Generata HttpResponseException non gestita : "
                    + e.GetType().FullName
                    + ": " + e.Message
                    + "\n" + e.StackTrace
                    + "\n\n"
                );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rn = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rn);
            }
        }

        // DELETE: api/Destinazioni/20154
        /// <summary>
        /// Elimina una specifica destinazione.
        /// </summary>
        /// <response code="200">OK</response>
        /// <response code="403">Non è possibile eliminare l'articolo: VEDI DETTAGLIO</response>
        /// <response code="404">Risorsa non trovata</response>
        /// <response code="600">Cancellazione fallita: VEDI DESCRIZIONE</response>
        public void Delete(int id)
        {
            // Removes a destination after confirming it exists; the action returns no body.
            try
            {
                DestinatariDb record = new DestinatariDb();

                OdbcCommand cm = null;
                // A code that Search does not find is a 404, logged and rethrown by the
                // HttpResponseException handler.
                if (!DestinatariDb.Search(ref cm, id, ref record))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                object obj = null;
                // DB_DELETE goes through the command-less SqlWrite overload and is given the
                // record loaded by Search.
                DbUtils.SqlWrite(DestinatariDb.Write, DbMessage.DB_DELETE, ref record, ref obj);
            }
            catch (RsaException exr)
            {
                // An RsaException whose ErrorCode equals RsaException.CancelErr becomes 403,
                // setting a refused deletion apart from other RsaException failures, which stay
                // 500.
                if (exr.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse rrc = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, rrc);
                }
                else
                {
                    RsaResponse rr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
                }
            }
            catch (OdbcException exo)
            {
                int code = 0;
                if (exo.Errors.Count > 0)
                {
                    code = exo.Errors[0].NativeError;
                }
                RsaResponse ro = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, exo.Message, exo.StackTrace);
                // Database failures during lookup or deletion are reported as 500 with the first
                // ODBC native code.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ro);
            }
            catch (HttpResponseException e)
            {
                Log.Error(
                    "Generata HttpResponseException non gestita : "
                    + e.GetType().FullName
                    + ": " + e.Message
                    + "\n" + e.StackTrace
                    + "\n\n"
                );
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rn = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rn);
            }
        }
    }
}
