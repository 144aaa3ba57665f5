/*
 * Exposes the RENTRI register movements stored in admin.regcarsca over HTTP: one endpoint reads
 * rows for synchronisation, and the others insert synced rows, insert new rows with a fresh code,
 * update one row, and duplicate a row. Each database endpoint opens its own ODBC connection from
 * DbUtils.GetConnectionString(0, false) and reuses one OdbcCommand for every statement it runs.
 * Every endpoint returns its rows in a FacileJson envelope whose RecordsTotal is raised once per
 * entry added to Data. The same catch chain in each endpoint turns RsaException, OdbcException and
 * other failures into a 500 response carrying an RsaResponse.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri.Registri;
using System;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller.Rentri.Registri
{
    public partial class RegistroCarScaDbController : RsaApiController
    {

        /// <summary>
        /// The four routes make limit, offset and data optional trailing segments, so a bare
        /// getforsync call runs with limit 0, offset 0 and no date filter.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/registri/movimenti/getforsync")]
        [Route("api/rentri/registri/movimenti/getforsync/{limit}")]
        [Route("api/rentri/registri/movimenti/getforsync/{limit}/{offset}")]
        [Route("api/rentri/registri/movimenti/getforsync/{limit}/{offset}/{data}")]

        public FacileJson<RegistroCarScaDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    cn.Open();
                    OdbcCommand cmd = new OdbcCommand()
                    {
                        Connection = cn,
                    };

                    var m = new FacileJson<RegistroCarScaDb>();

                    // With a date, only rows whose rcs_last_update is on or after it are read,
                    // oldest change first. Without one, the whole table is read in rcs_codice
                    // order. Either way, limit and offset go to DbUtils.QueryAdapt along with the
                    // query text.
                    if (data != null)
                    {
                        // Parameters are cleared before this query's single date parameter is
                        // bound, so the command starts from an empty parameter list.
                        cmd.Parameters.Clear();
                        cmd.CommandText = DbUtils.QueryAdapt($"SELECT * FROM admin.regcarsca WHERE rcs_last_update >= ? ORDER BY rcs_last_update", limit, offset);
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        cmd.Parameters.Clear();
                        cmd.CommandText = DbUtils.QueryAdapt($"SELECT * FROM admin.regcarsca ORDER BY rcs_codice", limit, offset);
                    }

                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {

                        RegistroCarScaDb x = new RegistroCarScaDb();

                        // SqlRead fills x from the current reader row, receiving the field list
                        // from RegistroCarScaDb.GetJoinExcludeFields.
                        DbUtils.SqlRead(ref reader, ref x, RegistroCarScaDb.GetJoinExcludeFields());

                        // Data is created only when the first row arrives, so a query with no
                        // matching rows returns an envelope whose Data is still null.
                        if (m.Data == null) m.Data = new System.Collections.Generic.List<RegistroCarScaDb>();
                        m.Data.Add(x);

                        // RecordsTotal counts only the rows returned by this call, not every row
                        // in the table.
                        m.RecordsTotal++;
                    }
                    reader.Close();

                    cn.Close();

                    return m;
                }
            }
            catch (RsaException rsa)
            {
                // An RsaException carries its own error code and stack trace, which are copied
                // into the response body.
                var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException ode)
            {
                int errCode = 0;
                // The first ODBC error's native code is reported, or 0 when the exception lists no
                // errors.
                if (ode.Errors.Count > 0) errCode = ode.Errors[0].NativeError;
                var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, ode.Message, ode.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException hre)
            {
                // An HttpResponseException raised inside the try is logged and rethrown unchanged,
                // so it keeps its own status instead of reaching the generic 500 handler below.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }

        }


        /// <summary>
        /// Inserts rows received from synchronisation using the codes they already carry, and
        /// reports success or failure for each row separately instead of failing the whole request.
        /// </summary>
        [HttpPost]
        [Route("api/rentri/registri/movimenti/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<RegistroCarScaDb> value)
        {
            // The envelope is checked before any connection opens. For example, three records with
            // RecordsTotal 2 are rejected with 400.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            else if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            else if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    cn.Open();
                    OdbcCommand cmd = new OdbcCommand()
                    {
                        Connection = cn,
                    };

                    var m = new FacileJson<TableSync>();

                    // A failed record does not stop the loop: its exception is caught inside the
                    // loop, and the remaining records are still written.
                    foreach (var d in value.Data)
                    {
                        RegistroCarScaDb x = d;
                        // anno, codice and codalpha copy the record's key (rcs_anno, rcs_codice,
                        // rcs_registro), so the caller can match each result to the record it
                        // sent.
                        TableSync ts = new TableSync();
                        ts.anno = x.rcs_anno;
                        ts.codice = x.rcs_codice;
                        ts.codalpha = x.rcs_registro;
                        try
                        {
                            object descriptor = null;
                            // The write uses DB_BULK_INS with a final false argument. Unlike Post,
                            // it keeps the incoming rcs_codice instead of computing a new one.
                            DbUtils.SqlWrite(ref cmd, RegistroCarScaDb.Write, DbMessage.DB_BULK_INS, ref x, ref descriptor, false);
                        }
                        catch (RsaException e)
                        {
                            // On failure the error is stored in ts.ex, and the request still
                            // returns normally with 200. On success ex is left unset.
                            ts.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                        }
                        catch (OdbcException e)
                        {
                            int errCode = 0;
                            if (e.Errors.Count > 0) errCode = e.Errors[0].NativeError;
                            ts.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                        }
                        catch (Exception e)
                        {
                            ts.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                        }
                        finally
                        {
                            // Because this runs in finally, each input record adds exactly one
                            // TableSync entry. Three records in always give three results, in
                            // input order.
                            if (m.Data == null) m.Data = new System.Collections.Generic.List<TableSync>();
                            m.Data.Add(ts);
                            m.RecordsTotal++;
                        }

                    }

                    cn.Close();

                    return m;
                }
            }
            catch (RsaException rsa)
            {
                var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException ode)
            {
                int errCode = 0;
                if (ode.Errors.Count > 0) errCode = ode.Errors[0].NativeError;
                var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, ode.Message, ode.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException hre)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
        }

        /// <summary>
        /// Inserts new rows. Each row is given the next free code within its register and year, and
        /// the returned rows carry the assigned values.
        /// </summary>
        [HttpPost]
        [Route("api/rentri/registri/movimenti/post")]
        public FacileJson<RegistroCarScaDb> Post([FromBody] FacileJson<RegistroCarScaDb> value)
        {
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            else if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            else if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    cn.Open();
                    OdbcCommand cmd = new OdbcCommand()
                    {
                        Connection = cn,
                    };

                    var m = new FacileJson<RegistroCarScaDb>();


                    foreach (var d in value.Data)
                    {

                        object descriptor = null;
                        RegistroCarScaDb x = d;

                        cmd.Parameters.Clear();
                        // The highest existing code for the register and year is read. COALESCE
                        // turns an empty register-year into 0, so its first row gets code 1.
                        cmd.CommandText = DbUtils.QueryAdapt($"SELECT COALESCE(MAX(rcs_codice),0) FROM admin.regcarsca WHERE rcs_registro = ? AND rcs_anno = ?");
                        cmd.Parameters.Add("@registro", OdbcType.VarChar).Value = x.rcs_registro;
                        // A year of 0 is replaced by dit_anno from DbUtils.GetImpoOptions, for
                        // both the lookup and the row that is stored.
                        cmd.Parameters.Add("@anno", OdbcType.Int).Value = (x.rcs_anno == 0) ? DbUtils.GetImpoOptions().dit_anno : x.rcs_anno;

                        Int64 codice = Convert.ToInt64(cmd.ExecuteScalar());
                        if (x.rcs_anno == 0)
                        {
                            x.rcs_anno = DbUtils.GetImpoOptions().dit_anno;
                        }
                        // New code is the maximum plus one. For example, if codes up to 7 exist,
                        // the row is stored as 8. Records in the same request are processed one
                        // after another, so a second record for the same register and year sees
                        // the first one's insert and gets 9.
                        x.rcs_codice = 1 + (int)codice;

                        // A failure here leaves earlier records in the loop already inserted and
                        // turns the whole request into a 500.
                        DbUtils.SqlWrite(ref cmd, RegistroCarScaDb.Write, DbMessage.DB_INSERT, ref x, ref descriptor);



                        if (m.Data == null) m.Data = new System.Collections.Generic.List<RegistroCarScaDb>();
                        m.Data.Add(x);

                        m.RecordsTotal++;
                    }
                    cn.Close();

                    return m;
                }
            }
            catch (RsaException rsa)
            {
                var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException ode)
            {
                int errCode = 0;
                if (ode.Errors.Count > 0) errCode = ode.Errors[0].NativeError;
                var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, ode.Message, ode.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException hre)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
        }



        /// <summary>
        /// Updates exactly one row, identified by register, year and code in the URL. The body must
        /// hold that same row.
        /// </summary>
        [HttpPut]
        [Route("api/rentri/registri/movimenti/put/{registro}/{anno}/{codice}")]
        public FacileJson<RegistroCarScaDb> Put(string registro, int anno, int codice, [FromBody] FacileJson<RegistroCarScaDb> value)
        {
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            else if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            else if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            else if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            }

            try
            {

                FacileJson<RegistroCarScaDb> m = new FacileJson<RegistroCarScaDb>();
                RegistroCarScaDb x = value.Data[0];

                // The key check is case-sensitive under the current culture. A body whose
                // register, year or code differs from the URL is rejected with 400 through the
                // HttpResponseException handler.
                if (String.Compare(x.rcs_registro, registro, StringComparison.CurrentCulture) != 0
                    || x.rcs_anno != anno || x.rcs_codice != codice)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }

                object descriptor = null;
                // This SqlWrite overload takes no command, and no connection is opened in this
                // method.
                DbUtils.SqlWrite(RegistroCarScaDb.Write, DbMessage.DB_UPDATE, ref x, ref descriptor, true);

                if (m.Data == null) m.Data = new System.Collections.Generic.List<RegistroCarScaDb>();
                m.Data.Add(x);
                m.RecordsTotal++;

                return m;
            }
            catch (RsaException rsa)
            {
                var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException ode)
            {
                int errCode = 0;
                if (ode.Errors.Count > 0) errCode = ode.Errors[0].NativeError;
                var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, ode.Message, ode.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException hre)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }

        }

        /// <summary>
        /// Copies an existing row into a new row in the same register and year, giving it the next
        /// free code and clearing its submission and archiving state.
        /// </summary>
        [HttpPost]
        [Route("api/rentri/registri/movimenti/duplica/{registro}/{anno}/{codice}")]
        public FacileJson<RegistroCarScaDb> Duplica(string registro, int anno, int codice)
        {
            try
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    cn.Open();
                    OdbcCommand cmd = new OdbcCommand()
                    {
                        Connection = cn,
                    };

                    RegistroCarScaDb x = new RegistroCarScaDb();

                    // A missing source row ends the request with 404. The HttpResponseException
                    // handler rethrows it without changing it to 500.
                    if (!RegistroCarScaDb.Search(ref cmd, registro, anno, codice, ref x, true, false))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    }

                    // recupero numero
                    cmd.Parameters.Clear();
                    // The highest code is looked up with the register value trimmed. If codes up
                    // to 12 exist in that register and year, the copy becomes 13.
                    cmd.CommandText = DbUtils.QueryAdapt($"SELECT COALESCE(MAX(rcs_codice),0) FROM admin.regcarsca WHERE rcs_registro = ? AND rcs_anno = ?");
                    cmd.Parameters.Add("@registro", OdbcType.VarChar).Value = x.rcs_registro.Trim();
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = x.rcs_anno;

                    Int64 codUlt = Convert.ToInt64(cmd.ExecuteScalar());
                    x.rcs_codice = 1 + (int)codUlt;
                    // The copy takes the current time as its date, is marked neither cancelled nor
                    // corrected, and loses its RENTRI code, send date, transaction id, outcome,
                    // identifier and archiving flags. The rest is copied from the source.
                    x.rcs_codice_rentri = 0;
                    x.rcs_data = DateTime.Now;
                    x.rcs_annullato = false;
                    x.rcs_rettificato = false;
                    x.rcs_data_invio_rentri = null;
                    x.rcs_transaction_id = "";
                    x.rcs_esito = 0;
                    x.rcs_identificativo = "";
                    x.rcs_conservazione_invio = false;
                    x.rcs_conservazione_ricevuta = false;

                    FacileJson<RegistroCarScaDb> m = new FacileJson<RegistroCarScaDb>();
                    object descriptor = null;
                    // The insert runs on the same connection as the lookup, and the returned
                    // envelope holds only the new row.
                    DbUtils.SqlWrite(ref cmd, RegistroCarScaDb.Write, DbMessage.DB_INSERT, ref x, ref descriptor);

                    if (m.Data == null) m.Data = new System.Collections.Generic.List<RegistroCarScaDb>();
                    m.Data.Add(x);

                    m.RecordsTotal++;

                    cn.Close();

                    return m;
                }
            }
            catch (RsaException rsa)
            {
                var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsa.GetError(), rsa.Message, rsa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException ode)
            {
                int errCode = 0;
                if (ode.Errors.Count > 0) errCode = ode.Errors[0].NativeError;
                var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, ode.Message, ode.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException hre)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
        }

    }
}
