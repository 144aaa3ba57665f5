/*
 * Serves HTTP endpoints over the admin.fatinteg table, whose rows are keyed by year (itg_anno)
 * plus a per-year sequential code (itg_codice) and also carry a document year, type and number and
 * an optional insertion date and time. Blank and Post both derive a new code as one more than the
 * year's current maximum, but only Post writes. GetByDoc runs its own ODBC query; Get, Patch and
 * Delete locate a row through FatIntegrazioniDb.Search, and all writes go through DbUtils.SqlWrite
 * with FatIntegrazioniDb.Write. Each action except Delete returns a FacileJson whose RecordsTotal
 * is incremented once per record added to Data, and incoming bodies must show the same agreement.
 * Failures are turned into RsaResponse payloads inside HttpResponseException, while an
 * HttpResponseException raised inside a try is logged and rethrown so its own status survives.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Runtime.Remoting.Contexts;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Allows any origin, header and method on every action of this controller.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class DocIntegrazioniController : RsaApiController
    {

        /// <summary>
        /// Returns one unsaved record prefilled with the year, type and document number, the
        /// insertion date and time when both are given, and the code the next insert for that year
        /// would get. Nothing is written and nothing reserves the code; Post computes its own code
        /// again when the record is actually inserted. Example: if the largest itg_codice for the
        /// requested year is 41, the returned record has itg_codice 42.
        /// </summary>
        [HttpGet]
        [Route("api/docintegrazioni/blank/{anno}/{tipo}/{numero}")]
        [Route("api/docintegrazioni/blank/{anno}/{tipo}/{numero}/{dIns}/{tIns}")]
        public FacileJson<FatIntegrazioniDb> Blank(int anno, Int16 tipo, int numero, DateTime? dIns = null, TimeSpan? tIns = null)
        {
            FacileJson<FatIntegrazioniDb> response = new FacileJson<FatIntegrazioniDb>();

            try
            {
                using (OdbcConnection con = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    con.Open();

                    OdbcCommand sqlComm = new OdbcCommand()
                    {
                        Connection = con
                    };
                    FatIntegrazioniDb o = new FatIntegrazioniDb();

                    // The starting value 1 survives only if the reader yields no row; since
                    // COALESCE turns an empty year into 0, an empty year ends at 1 through the
                    // loop as well.
                    o.itg_codice = 1;
                    o.itg_anno = anno;
                    o.itg_tipo = tipo;

                    o.itg_n_doc = numero;

                    // Date and time are copied only as a pair; if just one of them is non-null,
                    // neither is set and both keep the values the new FatIntegrazioniDb starts
                    // with.
                    if (dIns != null && tIns != null)
                    {
                        o.itg_d_ins = dIns;
                        o.itg_t_ins = tIns;
                    }

                    // COALESCE makes the aggregate return 0 instead of NULL when the year has no
                    // rows, so GetInt32 below never reads a NULL and the result is 0 + 1 = 1.
                    sqlComm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(itg_codice),0) as codice FROM admin.fatinteg WHERE itg_anno = ?");
                    sqlComm.Parameters.Clear();
                    // OdbcCommand binds parameters by position, not by name, so each parameter's
                    // place in the collection must match the order of the ? markers in the text.
                    sqlComm.Parameters.Add("@anno", OdbcType.Int).Value = anno;

                    OdbcDataReader dr = sqlComm.ExecuteReader();

                    while (dr.Read())
                    {
                        // The aggregate query returns a single row, so this loop body runs once
                        // and overwrites the default code with the maximum plus one.
                        o.itg_codice = 1 + dr.GetInt32(dr.GetOrdinal("codice"));
                    }

                    dr.Close();

                    con.Close();

                    // Data is created when the first record is added, which is why every action
                    // repeats this check before calling Add.
                    if (response.Data == null)
                    {
                        response.Data = new List<FatIntegrazioniDb>();
                    }

                    response.Data.Add(o);
                    response.RecordsTotal++;




                }

            }
            catch (RsaException ex)
            {
                // Application errors become a 500 that carries the RsaException's own error code,
                // message and stack trace.
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException ex)
            {
                // The ODBC native error of the first error record is reported; it stays 0 when the
                // exception carries no error records.
                int hrErr = 0;
                if (ex.Errors.Count > 0)
                {
                    hrErr = ex.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, hrErr, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException ex)
            {
                // A deliberate 400 or 404 thrown inside the try arrives here and is logged and
                // rethrown as it is; this clause must stay before the general catch, which would
                // otherwise wrap it as a 500.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a 500 with error code 0.
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }

            return response;
        }

        /// <summary>
        /// Lists the rows for a document, ordered by year and code; the get and getbydoc prefixes
        /// reach the same action. Without both insertion date and time it returns only rows that
        /// have no insertion stamp, and with both it returns rows whose date and time match
        /// exactly.
        /// </summary>
        [HttpGet]
        [Route("api/docintegrazioni/get/{anno}/{tipo}/{numero}")]
        [Route("api/docintegrazioni/get/{anno}/{tipo}/{numero}/{dIns}/{tIns}")]
        [Route("api/docintegrazioni/getbydoc/{anno}/{tipo}/{numero}")]
        [Route("api/docintegrazioni/getbydoc/{anno}/{tipo}/{numero}/{dIns}/{tIns}")]
        public FacileJson<FatIntegrazioniDb> GetByDoc(int anno, Int16 tipo, int numero, DateTime? dIns = null, TimeSpan? tIns = null)
        {
            FacileJson<FatIntegrazioniDb> response = new FacileJson<FatIntegrazioniDb>();

            try
            {
                using (OdbcConnection con = new OdbcConnection(DbUtils.GetConnectionString()))
                {

                    con.Open();

                    OdbcCommand sqlComm = new OdbcCommand()
                    {
                        Connection = con
                    };

                    // Missing either value selects the search for rows without an insertion stamp,
                    // even if the other value was supplied.
                    if (dIns == null || tIns == null)
                    {
                        // On FairCom DB the SQL text tests the time for midnight rather than NULL
                        // and does not test the date at all; the date test for that case is done
                        // in the read loop below.
                        if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB)
                        {
                            sqlComm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.fatinteg WHERE itg_anno = ? AND itg_tipo = ? AND itg_n_doc = ? AND itg_t_ins = '00:00:00' ORDER BY itg_anno, itg_codice");
                        }
                        else
                        {
                            // Other database types exclude stamped rows in SQL by requiring both
                            // columns to be NULL.
                            sqlComm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.fatinteg WHERE itg_anno = ? AND itg_tipo = ? AND itg_n_doc = ? AND itg_t_ins IS NULL AND itg_d_ins IS NULL ORDER BY itg_anno, itg_codice");
                        }

                        // The three Add calls follow the order of the three ? markers, as
                        // positional ODBC binding requires.
                        sqlComm.Parameters.Add("@anno", OdbcType.Int).Value = anno;
                        sqlComm.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;
                        sqlComm.Parameters.Add("@numdoc", OdbcType.Int).Value = numero;
                    }
                    else
                    {
                        // With both values present the match is exact on document, insertion date
                        // and insertion time.
                        sqlComm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.fatinteg WHERE itg_anno = ? AND itg_tipo = ? AND itg_n_doc = ? AND itg_d_ins = ? AND itg_t_ins = ? ORDER BY itg_anno, itg_codice");

                        sqlComm.Parameters.Add("@anno", OdbcType.Int).Value = anno;
                        sqlComm.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;
                        sqlComm.Parameters.Add("@numdoc", OdbcType.Int).Value = numero;
                        // Reading .Value is only reached in this branch, where both nullable
                        // arguments were checked to be non-null.
                        sqlComm.Parameters.Add("@dins", OdbcType.DateTime).Value = dIns.Value;
                        sqlComm.Parameters.Add("@tins", OdbcType.Time).Value = tIns.Value;

                    }

                    if (response.Data == null)
                    {
                        response.Data = new List<FatIntegrazioniDb>();
                    }

                    OdbcDataReader dr = sqlComm.ExecuteReader();

                    while (dr.Read())
                    {
                        FatIntegrazioniDb o = new FatIntegrazioniDb();
                        // Each row gets a fresh record; DbUtils.Initialize runs on it before
                        // DbUtils.SqlRead copies the current reader row into it.
                        DbUtils.Initialize(ref o, false);
                        DbUtils.SqlRead(ref dr, ref o);

                        // In stamp-less mode a row with a non-null insertion date is skipped. On
                        // FairCom this removes, for example, a row stamped with a date and a
                        // midnight time that the SQL time test let through; on other databases the
                        // SQL has already excluded such rows.
                        if (dIns == null || tIns == null)
                        {
                            if (o.itg_d_ins != null)
                            {
                                continue;
                            }
                        }

                        response.Data.Add(o);
                        response.RecordsTotal++;

                    }

                    dr.Close();

                    con.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException ex)
            {
                int hrErr = 0;
                if (ex.Errors.Count > 0)
                {
                    hrErr = ex.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, hrErr, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            return response;
        }

        /// <summary>
        /// Fetches one row by year and code through FatIntegrazioniDb.Search and answers 404 when
        /// nothing is found.
        /// </summary>
        [HttpGet]
        [Route("api/docintegrazioni/get/{anno}/{codice}")]
        public FacileJson<FatIntegrazioniDb> Get(int anno, int codice)
        {
            FacileJson<FatIntegrazioniDb> response = new FacileJson<FatIntegrazioniDb>();

            try
            {
                FatIntegrazioniDb o = new FatIntegrazioniDb();
                OdbcCommand sqlComm = null;
                // Search receives a null command by reference; when it returns true, o holds the
                // row found for the year and code.
                if (FatIntegrazioniDb.Search(ref sqlComm, anno, codice, ref o, false))
                {
                    if (response.Data == null)
                    {
                        response.Data = new List<FatIntegrazioniDb>();
                    }

                    response.Data.Add(o);
                    response.RecordsTotal++;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException ex)
            {
                int hrErr = 0;
                if (ex.Errors.Count > 0)
                {
                    hrErr = ex.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, hrErr, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            // This check sits after the try block, so the 404 goes straight to the client instead
            // of passing through the logging catch. Example: a request for year 7, code 99 that
            // finds nothing gets the message with "7 - 99".
            if (response.RecordsTotal == 0)
            {
                throw CreateHttpResponseException(HttpStatusCode.NotFound, "Record non trovato : " + anno.ToString() + " - " + codice.ToString());
            }

            return response;
        }

        /// <summary>
        /// Inserts every record in the body and returns them with the codes they were assigned. No
        /// verb attribute is present, so Web API's naming convention binds this method to POST
        /// because its name starts with Post.
        /// </summary>
        public FacileJson<FatIntegrazioniDb> Post([FromBody] FacileJson<FatIntegrazioniDb> value)
        {
            // The body and its Data list are required, and RecordsTotal must equal Data.Count; for
            // example, two records with RecordsTotal 1 get a 400. An empty list with RecordsTotal
            // 0 passes and yields an empty response.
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

            FacileJson<FatIntegrazioniDb> response = new FacileJson<FatIntegrazioniDb>();

            try
            {
                using (OdbcConnection con = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    con.Open();

                    OdbcCommand sqlComm = new OdbcCommand()
                    {
                        Connection = con
                    };

                    foreach (FatIntegrazioniDb item in value.Data)
                    {
                        object o = null;
                        FatIntegrazioniDb rec = item;

                        // Any itg_codice sent by the client is discarded; the code is rebuilt as 1
                        // plus the year's current maximum.
                        rec.itg_codice = 1;
                        // A year of 0 stands for "not given" and is replaced by dit_anno from
                        // DbUtils.GetImpoOptions before the code is computed.
                        if (rec.itg_anno == 0)
                        {
                            rec.itg_anno = DbUtils.GetImpoOptions().dit_anno;
                        }
                        // The maximum is queried again for each item because items in the same
                        // body may belong to different years.
                        sqlComm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(itg_codice),0) FROM admin.fatinteg WHERE itg_anno = ?");
                        sqlComm.Parameters.Clear();
                        sqlComm.Parameters.Add("@anno", OdbcType.Int).Value = rec.itg_anno;
                        // Convert.ToInt64 accepts whatever integer type the driver returns for the
                        // aggregate before it is narrowed to int. Example: a maximum of 41 gives 1
                        // + 41 = 42.
                        rec.itg_codice += (int)Convert.ToInt64(sqlComm.ExecuteScalar());

                        // The insert runs through DbUtils.SqlWrite rather than through sqlComm;
                        // rec is passed by reference, so the response below carries rec as
                        // SqlWrite leaves it.
                        DbUtils.SqlWrite(FatIntegrazioniDb.Write, DbMessage.DB_INSERT, ref rec, ref o);

                        if (response.Data == null)
                        {
                            response.Data = new List<FatIntegrazioniDb>();
                        }

                        // Returning the inserted records is how the client learns the code
                        // assigned to each one.
                        response.Data.Add(rec);
                        response.RecordsTotal++;
                    }
                    con.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException ex)
            {
                int hrErr = 0;
                if (ex.Errors.Count > 0)
                {
                    hrErr = ex.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, hrErr, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }

            return response;
        }

        /// <summary>
        /// Replaces one existing record as a whole. The year and code in the URL must match those
        /// in the body: for example, a PUT to put/7/42 whose body has itg_codice 41 is rejected
        /// with 400, so this action cannot change a record's key.
        /// </summary>
        [HttpPut]
        [Route("api/docintegrazioni/put/{anno}/{codice}")]
        public FacileJson<FatIntegrazioniDb> Put(int anno, int codice, [FromBody] FacileJson<FatIntegrazioniDb> value)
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
            // Exactly one record is allowed, since the URL names a single resource.
            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            FacileJson<FatIntegrazioniDb> response = new FacileJson<FatIntegrazioniDb>();

            try
            {
                FatIntegrazioniDb rec = value.Data[0];

                // These 400 responses are thrown inside the try, and the HttpResponseException
                // catch rethrows them, so the client still sees 400 rather than 500.
                if (rec.itg_anno != anno)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Anno risorsa non corrisponde all'anno dei dati");
                }
                if (rec.itg_codice != codice)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice risorsa non corrisponde al codice dei dati");
                }

                object o = null;
                // Unlike Patch and Delete, no Search runs first; the body goes straight to
                // DbUtils.SqlWrite as a DB_UPDATE.
                DbUtils.SqlWrite(FatIntegrazioniDb.Write, DbMessage.DB_UPDATE, ref rec, ref o);

                if (response.Data == null)
                {
                    response.Data = new List<FatIntegrazioniDb>();
                }

                response.Data.Add(rec);
                response.RecordsTotal++;
            }
            catch (RsaException ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException ex)
            {
                int hrErr = 0;
                if (ex.Errors.Count > 0)
                {
                    hrErr = ex.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, hrErr, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }



            return response;

        }

        /// <summary>
        /// Partial update: the stored row is loaded through Search, the single entry of a
        /// GenericJson body is mapped onto it, the key is checked against the URL, and the result
        /// is written as a DB_UPDATE.
        /// </summary>
        [HttpPatch]
        [Route("api/docintegrazioni/patch/{anno}/{codice}")]
        public FacileJson<FatIntegrazioniDb> Patch(int anno, int codice, [FromBody] GenericJson value)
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

            FacileJson<FatIntegrazioniDb> response = new FacileJson<FatIntegrazioniDb>();

            try
            {
                FatIntegrazioniDb rec = new FatIntegrazioniDb();
                OdbcCommand sqlComm = null;
                // A missing row gives 404 from inside the try; the HttpResponseException catch
                // lets it through unchanged.
                if (!FatIntegrazioniDb.Search(ref sqlComm, anno, codice, ref rec, false))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }


                // The key checks below run on the record as it stands after this mapping. Example:
                // a PATCH to patch/7/42 whose body sets itg_codice to 43 makes the mapped code 43,
                // which fails the check, so a patch cannot move a record to another key.
                DbUtils.MapField(ref rec, value.Data[0]);

                if (rec.itg_anno != anno)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Anno risorsa non corrisponde all'anno dei dati");
                }
                if (rec.itg_codice != codice)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice risorsa non corrisponde al codice dei dati");
                }

                object o = null;
                // The merged record is written back as an update and returned as the only record
                // in the response.
                DbUtils.SqlWrite(FatIntegrazioniDb.Write, DbMessage.DB_UPDATE, ref rec, ref o);

                if (response.Data == null)
                {
                    response.Data = new List<FatIntegrazioniDb>();
                }

                response.Data.Add(rec);
                response.RecordsTotal++;
            }
            catch (RsaException ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException ex)
            {
                int hrErr = 0;
                if (ex.Errors.Count > 0)
                {
                    hrErr = ex.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, hrErr, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }



            return response;

        }


        /// <summary>
        /// Deletes the row for the year and code after confirming through Search that it exists,
        /// answering 404 otherwise. The method returns void, so Web API sends 204 No Content on
        /// success.
        /// </summary>
        [HttpDelete]
        [Route("api/docintegrazioni/delete/{anno}/{codice}")]
        public void Delete(int anno, int codice)
        {
            try
            {
                FatIntegrazioniDb rec = new FatIntegrazioniDb();
                OdbcCommand sqlComm = null;
                if (!FatIntegrazioniDb.Search(ref sqlComm, anno, codice, ref rec, false))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                object o = null;
                // DB_DELETE passes the record loaded by Search to FatIntegrazioniDb.Write through
                // DbUtils.SqlWrite.
                DbUtils.SqlWrite(FatIntegrazioniDb.Write, DbMessage.DB_DELETE, ref rec, ref o);

            }
            catch (RsaException ex)
            {
                // An RsaException whose ErrorCode equals RsaException.CancelErr is reported as 403
                // Forbidden; every other RsaException becomes a 500.
                if (ex.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse rsaResponse1 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, rsaResponse1);
                }

                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, (int)ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException ex)
            {
                int hrErr = 0;
                if (ex.Errors.Count > 0)
                {
                    hrErr = ex.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, hrErr, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }



        }


    }
}
