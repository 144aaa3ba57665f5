/*
 * Serves create, read, update and delete over HTTP for the SpedizioDb table, with every request
 * body and response wrapped in a FacileJson that carries a Data list and a RecordsTotal count.
 * Reads either open an ODBC connection themselves or go through SpedizioDb.Search, and writes go
 * through DbUtils.SqlWrite with SpedizioDb.Write and a DbMessage verb. Each action except Blank
 * has the same catch chain: RsaException, OdbcException and any other exception become an HTTP 500
 * carrying an RsaResponse, while an HttpResponseException is logged and rethrown unchanged. Writes
 * re-read the stored row so the response reflects what the database holds.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
	/// <summary>
	/// CreateHttpResponseException is called unqualified in every error path and is not defined in
	/// this class, so it comes from RsaApiController or one of its bases.
	/// </summary>
	public class SpedizioniController : RsaApiController
	{
        /// <summary>
        /// The CORS attribute applies to Blank only. Blank never touches the database and returns
        /// one default-constructed SpedizioDb with RecordsTotal set to 1. Unlike the rows built in
        /// Get, this record is not passed through DbUtils.Initialize.
        /// </summary>
        [EnableCors(origins: "*", headers: "*", methods: "GET,POST,PUT,DELETE")]
        [HttpGet]
        public FacileJson<SpedizioDb> Blank()
        {
            FacileJson<SpedizioDb> toReturn = new FacileJson<SpedizioDb>();
            SpedizioDb toAdd = new SpedizioDb();
            // The null check covers a FacileJson constructor that leaves Data null. It is repeated
            // before every Add in this controller.
            if (toReturn.Data == null) toReturn.Data = new List<SpedizioDb>();
            toReturn.Data.Add(toAdd);
            toReturn.RecordsTotal = 1;
            return toReturn;
        }
        // GET: api/Spedizioni
        public FacileJson<SpedizioDb> Get()
        {
            FacileJson<SpedizioDb> toReturn = new FacileJson<SpedizioDb>();
            try
            {
                // The using block disposes the connection even when reading throws and control
                // jumps to one of the catch clauses below.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    // The query keeps only rows with spd_codice greater than zero, so rows whose
                    // code is zero or negative are never returned by this listing.
                    OdbcCommand cmdLoad = new OdbcCommand()
                    {
                        Connection = conn,
                        CommandText = "SELECT * FROM "+SpedizioDb.GetTableName()+" WHERE spd_codice > 0"
                    };
                    OdbcDataReader reader = cmdLoad.ExecuteReader();
                    while (reader.Read())
                    {
                        SpedizioDb toAdd = new SpedizioDb();
                        // Initialize runs before SqlRead so that each record starts from the state
                        // DbUtils sets up and is then filled from the current reader row.
                        DbUtils.Initialize(ref toAdd);
                        DbUtils.SqlRead(ref reader, ref toAdd);

						// The list is created lazily. With no matching rows it is never created
						// here, and RecordsTotal keeps its initial value instead of reporting an
						// error.
						if (toReturn.Data == null) toReturn.Data = new List<SpedizioDb>();
                        toReturn.Data.Add(toAdd);
                        toReturn.RecordsTotal += 1;
                    }
                    reader.Close();
                    conn.Close();
                }
            }
            catch (RsaException ex)
            {
                // ex.GetError() supplies the numeric code placed in the RsaResponse, and the
                // client receives status 500 with that response.
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException oe)
            {
                int nativeErr = 0;
                // Only the first OdbcError is reported. When the Errors collection is empty, the
                // code sent to the client stays 0.
                if (oe.Errors.Count > 0) nativeErr = oe.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, oe.Message, oe.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException he)
            {
                // This clause must stay ahead of the catch on Exception; otherwise a deliberate
                // 400 or 404 thrown inside the try would be rewrapped as a 500. A bare throw keeps
                // the original response and stack.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + he.GetType().FullName + ": " + he.Message + "\n" + he.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Anything not caught above is reported as GENERIC_EXCEPTION with code 0.
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            return toReturn;
        }

        // GET: api/Spedizioni/5
        public FacileJson<SpedizioDb> Get(int id)
        {
            FacileJson<SpedizioDb> toReturn = new FacileJson<SpedizioDb>();
            try
            {
                SpedizioDb toLoad = new SpedizioDb();
                OdbcCommand cmdLoad = null;
                // Search receives a null command by reference together with the id, and a true
                // result means toLoad was filled from the stored row. A false result leaves Data
                // empty, which the check after the try turns into a 404.
                if (SpedizioDb.Search(ref cmdLoad, id, ref toLoad, false))
                {
                    if (toReturn.Data == null) toReturn.Data = new List<SpedizioDb>();
                    toReturn.Data.Add(toLoad);
                    toReturn.RecordsTotal += 1;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException oe)
            {
                int nativeErr = 0;
                if (oe.Errors.Count > 0) nativeErr = oe.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, oe.Message, oe.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException he)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + he.GetType().FullName + ": " + he.Message + "\n" + he.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            // This check sits after the try block, so a missing record yields 404 without going
            // through the HttpResponseException catch and its error log.
            if (toReturn.RecordsTotal == 0)
            {
                throw CreateHttpResponseException(HttpStatusCode.NotFound, "Record non trovato : " + id.ToString());
            }
            return toReturn;
        }

        // POST: api/Spedizioni
        public FacileJson<SpedizioDb> Post([FromBody] FacileJson<SpedizioDb> value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // RecordsTotal must equal the list length; for example, two items with RecordsTotal 3
            // are rejected with 400 before any database work.
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            FacileJson<SpedizioDb> toReturn = new FacileJson<SpedizioDb>();
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmdLoad = new OdbcCommand() { Connection = conn };
                    // COALESCE turns the MAX of an empty table into 0, so the first code handed
                    // out is 1.
                    cmdLoad.CommandText = "SELECT COALESCE(MAX(spd_codice),0) FROM "+SpedizioDb.GetTableName();
                    Int64 lastRead = Convert.ToInt64(cmdLoad.ExecuteScalar());
                    foreach (SpedizioDb toElab in value.Data) {
                        object dart = null;
						SpedizioDb spedizione2 = toElab;
						// Each record gets the highest known code plus one. Tracing it: with a
						// stored maximum of 7, the first record gets 8, lastRead becomes 8, and
						// the next record gets 9. Any spd_codice sent by the client is
						// overwritten.
						spedizione2.spd_codice = 1 + (int)lastRead;
						// A record without spd_data fails the whole request with 400 only when it
						// is the sole record. In a batch it is skipped silently, and because
						// lastRead is not advanced, its code goes to the next record.
						if (spedizione2.spd_data == null) {
							if (value.Data.Count == 1)
							{
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Obbligatoria");
							}
							else continue;
						}
						// The insert goes through the generic SqlWrite with SpedizioDb.Write as
						// the writer and DB_INSERT as the operation. The object dart is passed by
						// reference alongside the record.
						DbUtils.SqlWrite(SpedizioDb.Write, DbMessage.DB_INSERT, ref spedizione2, ref dart);
                        // Advancing lastRead to the code just written keeps the next record's code
                        // one higher without querying MAX again.
                        lastRead = spedizione2.spd_codice;
                        // The row is read back on the same open command, so the response carries
                        // the stored values. A record that Search does not find is left out, which
                        // can make the returned RecordsTotal smaller than the count sent.
                        if (SpedizioDb.Search(ref cmdLoad, spedizione2.spd_codice, ref spedizione2))
                        {
							if (toReturn.Data == null) toReturn.Data = new List<SpedizioDb>();
                            toReturn.Data.Add(spedizione2);
                            toReturn.RecordsTotal += 1;
                        }
                    }
                    conn.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException oe)
            {
                int nativeErr = 0;
                if (oe.Errors.Count > 0) nativeErr = oe.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, oe.Message, oe.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException he)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + he.GetType().FullName + ": " + he.Message + "\n" + he.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            return toReturn;
        }

        // PUT: api/Spedizioni/5
        public FacileJson<SpedizioDb> Put(int id, [FromBody] FacileJson<SpedizioDb> value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // Put accepts exactly one record, after the same null and count checks that Post
            // applies.
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            FacileJson<SpedizioDb> toReturn = new FacileJson<SpedizioDb>();
            try
            {
                SpedizioDb spedizione = value.Data[0];
                // The route id and the body's spd_codice must agree. For example, PUT
                // api/Spedizioni/5 with spd_codice 6 returns 400 and writes nothing.
                if (spedizione.spd_codice != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
				// spd_data is required on update just as on insert. This 400 is thrown inside the
				// try, so it is logged by the HttpResponseException clause before reaching the
				// client.
				if (spedizione.spd_data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Obbligatoria");
				object dart = null;
                DbUtils.SqlWrite(SpedizioDb.Write, DbMessage.DB_UPDATE, ref spedizione, ref dart);
                OdbcCommand cmdLoad = null;
                // The re-read happens after DB_UPDATE has already run, so a 404 here means the
                // updated row could not be found again.
                if (!SpedizioDb.Search(ref cmdLoad, spedizione.spd_codice, ref spedizione)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                if (toReturn.Data == null) toReturn.Data = new List<SpedizioDb>();
                toReturn.Data.Add(spedizione);
                toReturn.RecordsTotal += 1;
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException oe)
            {
                int nativeErr = 0;
                if (oe.Errors.Count > 0) nativeErr = oe.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, oe.Message, oe.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException he)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + he.GetType().FullName + ": " + he.Message + "\n" + he.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            return toReturn;
        }

        // PATCH: api/Spedizioni/5
        public FacileJson<SpedizioDb> Patch(int id, [FromBody] GenericJson value)
        {
            // Patch takes a GenericJson body rather than a typed SpedizioDb. This lets the client
            // send values that are merged into the stored record instead of replacing it.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            FacileJson<SpedizioDb> toReturn = new FacileJson<SpedizioDb>();
            try
            {
                SpedizioDb toLoad = new SpedizioDb();
                OdbcCommand cmdLoad = null;
                // The existing row is loaded first, so an unknown id returns 404 before any body
                // values are applied.
                if (!SpedizioDb.Search(ref cmdLoad, id, ref toLoad)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                // MapField copies the values of the single generic entry onto the loaded record.
                // Fields are merged onto stored data, and the merged record is what gets validated
                // and written.
                DbUtils.MapField(ref toLoad, value.Data[0]);
                SpedizioDb spedizione = toLoad;
                // The id and date checks run after mapping, so they test whatever spd_codice and
                // spd_data hold once the body values have been applied.
                if (spedizione.spd_codice != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                if (spedizione.spd_data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Obbligatoria");
                object dart = null;
                DbUtils.SqlWrite(SpedizioDb.Write, DbMessage.DB_UPDATE, ref spedizione, ref dart);
                // The command is reset to null so the second Search starts from the same null
                // command that the other single-record lookups pass.
                cmdLoad = null;
                if (!SpedizioDb.Search(ref cmdLoad, spedizione.spd_codice, ref spedizione)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                if (toReturn.Data == null) toReturn.Data = new List<SpedizioDb>();
                toReturn.Data.Add(spedizione);
                toReturn.RecordsTotal += 1;
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException oe)
            {
                int nativeErr = 0;
                if (oe.Errors.Count > 0) nativeErr = oe.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, oe.Message, oe.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException he)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + he.GetType().FullName + ": " + he.Message + "\n" + he.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            return toReturn;
        }

        // DELETE: api/Spedizioni/5
        public void Delete(int id)
        {
            try
            {
                // The row is loaded before deleting, so an unknown id returns 404. The loaded
                // record, rather than a bare id, is what DB_DELETE receives.
                OdbcCommand cmdLoad = null;
                SpedizioDb Spedizione = new SpedizioDb();
                if (!SpedizioDb.Search(ref cmdLoad, id, ref Spedizione)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                object dart = null;
                // Delete returns nothing, so a successful call produces no body. Failures reach
                // the client only through the exceptions thrown below.
                DbUtils.SqlWrite(SpedizioDb.Write, DbMessage.DB_DELETE, ref Spedizione, ref dart);
            }
            catch (RsaException ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException oe)
            {
                int nativeErr = 0;
                if (oe.Errors.Count > 0) nativeErr = oe.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, oe.Message, oe.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException he)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + he.GetType().FullName + ": " + he.Message + "\n" + he.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }
    }
}
