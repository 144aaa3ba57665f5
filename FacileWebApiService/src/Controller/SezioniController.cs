/*
 * Serves Web API endpoints over the admin.sezioni table through ODBC. They propose the next code,
 * list rows with search, filter, ordering and an optional total, fetch one row, export rows for
 * sync, bulk-import synced rows, insert, replace, merge-update and delete. Read paths open their
 * own OdbcConnection from DbUtils.GetConnectionString and fill a FacileJson envelope. Its Data
 * list is created on the first row and RecordsTotal is incremented per row. Single-row reads and
 * writes go through SezioniDb.Search and DbUtils.SqlWrite with SezioniDb.Write and a DbMessage
 * action. Each method turns RsaException, OdbcException and other exceptions into a 500 carrying
 * an RsaResponse, while an HttpResponseException is logged and rethrown with its own status.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// The CORS attribute sits on the class, so it covers every action below: any origin, header
    /// and verb.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")] 

    public class SezioniController : RsaApiController
    {
        /// <summary>
        /// Returns one template record whose sez_codice is one above the highest code in the table,
        /// so a client can show the code a new row would likely receive.
        /// </summary>
        [HttpGet]
        public FacileJson<SezioniDb> Blank()
		{
			try
			{
                string connectionString = DbUtils.GetConnectionString();
                using (OdbcConnection connection = new OdbcConnection(connectionString))
				{
					FacileJson<SezioniDb> datiRitorno = new FacileJson<SezioniDb>();

					connection.Open();

					OdbcCommand command = new OdbcCommand
					{
						Connection = connection,
						CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(sez_codice),0) as codice FROM admin.sezioni", 0, 0)
					};

					OdbcDataReader reader = command.ExecuteReader();

					while (reader.Read())
					{
						SezioniDb datoRow = new SezioniDb();
						// COALESCE turns the NULL of an empty table into 0, so the first code is
						// 1. With a current maximum of 41 the template gets 42.
						datoRow.sez_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice"));
						// An aggregate without GROUP BY yields exactly one row, so this branch
						// runs once and the envelope ends with one record and RecordsTotal 1.
						if (datiRitorno.Data == null)
						{
							datiRitorno.Data = new List<SezioniDb>();
						}
						datiRitorno.Data.Add(datoRow);
						datiRitorno.RecordsTotal++;
					}

					// The reader is closed before the connection; if anything throws earlier, the
					// using block still disposes the connection.
					reader.Close();
					connection.Close();
					return datiRitorno;
				}
			}
			catch (RsaException rsaex)
			{
				// Domain errors keep their own error code and stack trace but are always reported
				// as 500 here.
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException odbcex)
			{
				// Only the first ODBC error's native code is forwarded; it stays 0 when the driver
				// reports no error entries.
				int NativeError = 0;
				if (odbcex.Errors.Count > 0)
				{
					NativeError = odbcex.Errors[0].NativeError;
				}
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, NativeError, odbcex.Message, odbcex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException hrex)
			{
				// Placing this handler before the catch-all keeps responses built inside the try,
				// such as 400s, from being rewrapped as 500. They are logged and rethrown
				// unchanged.
				Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				// Any other failure becomes a 500 with error code 0 and the exception's own
				// message.
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
		}
		
		/*
		Prepare la lista di tutte le sezioni
		*/
		[HttpGet]
        [Route("api/sezioni/get")]
        public FacileJson<SezioniDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            // Builds up to two queries from the same WHERE clauses: an optional COUNT for the full
            // total and the page of rows. Both are assembled by hand, so any change to the
            // filtering must be made in both blocks to keep RecordsTotal consistent with the rows.
            try
            {
                // A filter flagged by SqlDangerCheck raises an RsaException, which the handler
                // below reports as 500, not 400.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                string connectionString = DbUtils.GetConnectionString();
                using (OdbcConnection connection = new OdbcConnection(connectionString))
                {
                    FacileJson<SezioniDb> datiRitorno = new FacileJson<SezioniDb>();

                    connection.Open();

                    OdbcCommand command = new OdbcCommand
                    {
                        Connection = connection
                    };

                    //Ricerca
                    string likesearch = search.ToUpper().SqlQuote(true, true, true);

                    // Stays 0 and is ignored unless inlinecount is true.
                    long recordstotal = 0;
                    string sqlQuery;

                    // The count query receives 0 and 0 for QueryAdapt's last two arguments, while
                    // the row query receives top and skip. The total is therefore computed over
                    // the whole filtered set.
                    if (inlinecount)
                    {
                        sqlQuery = "SELECT COUNT(*) FROM admin.sezioni";
                        if (String.IsNullOrWhiteSpace(filter))
                        {
                            // Rows with sez_codice 0 or below are never listed, with or without a
                            // filter.
                            sqlQuery += " WHERE sez_codice > 0";
                        }
                        else
                        {
                            // The filter is wrapped in parentheses so an OR inside it cannot
                            // bypass the sez_codice > 0 condition.
                            sqlQuery += " WHERE sez_codice > 0 AND (" + filter + ")";
                        }
                        if (!String.IsNullOrWhiteSpace(search))
                        {
                            // The search text was uppercased before quoting, so matching on
                            // sez_desc relies on descriptions being stored uppercase, which Post,
                            // Put and Patch enforce. The code is cast and trimmed so the same LIKE
                            // pattern can also match it as text.
                            sqlQuery += " AND (sez_desc LIKE " + likesearch + " OR TRIM(CAST(sez_codice AS VARCHAR(15))) LIKE " + likesearch + ")";
                        }
                        command.CommandText = DbUtils.QueryAdapt(sqlQuery, 0, 0);
                        recordstotal = Convert.ToInt64(command.ExecuteScalar());
                    }

                    // Same WHERE construction as the count query above.
                    sqlQuery = "SELECT * FROM admin.sezioni";
                    if (String.IsNullOrWhiteSpace(filter))
                    {
                        sqlQuery += " WHERE sez_codice > 0";
                    }
                    else
                    {
                        sqlQuery += " WHERE sez_codice > 0 AND (" + filter + ")";
                    }
                    if (!String.IsNullOrWhiteSpace(search))
                    {
                        sqlQuery += " AND (sez_desc LIKE " + likesearch + " OR TRIM(CAST(sez_codice AS VARCHAR(15))) LIKE " + likesearch + ")";
                    }
                    // Without orderby the rows come back by code. A supplied orderby must pass
                    // IsOrderByList or a 400 is thrown, which the HttpResponseException handler
                    // logs and passes on.
                    if (String.IsNullOrWhiteSpace(orderby))
                    {
                        sqlQuery += " ORDER BY sez_codice";
                    }
                    else
                    {
                        if (!orderby.IsOrderByList())
                        {
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                        }
                        sqlQuery += " ORDER BY " + orderby;
                    }

                    // top and skip reach only the row query.
                    command.CommandText = DbUtils.QueryAdapt(sqlQuery, top, skip);
                    OdbcDataReader reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        SezioniDb datoRow = new SezioniDb();
                        // SqlRead fills the fresh SezioniDb from the reader's current row.
                        DbUtils.SqlRead<SezioniDb>(ref reader, ref datoRow, null, false);

                        if (datiRitorno.Data == null)
                        {
                            datiRitorno.Data = new List<SezioniDb>();
                        }
                        datiRitorno.Data.Add(datoRow);
                        // At this point RecordsTotal is the number of rows actually returned.
                        datiRitorno.RecordsTotal++;
                    }

                    reader.Close();
                    connection.Close();
                    // With inlinecount the count query's result replaces the row count. If it
                    // returned 57, RecordsTotal is 57 no matter how many rows this page held.
                    if (inlinecount)
                    {
                        datiRitorno.RecordsTotal = recordstotal;
                    }
                    return datiRitorno;
                }
            }
            catch (RsaException rsaex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException odbcex)
            {
                int NativeError = 0;
                if (odbcex.Errors.Count > 0)
                {
                    NativeError = odbcex.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, NativeError, odbcex.Message, odbcex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException hrex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
        }

		/*
		Prepara l'elenco specificando il codice della sezioni
		*/
		[HttpGet]
        [Route("api/sezioni/get/{codice}")]
        public FacileJson<SezioniDb> Get(Int32 codice)
        {
            // Looks up one code via SezioniDb.Search. A miss returns an empty envelope (Data null,
            // RecordsTotal 0) rather than a 404, unlike Patch and Delete.
            try
            {
                FacileJson<SezioniDb> datiRitorno = new FacileJson<SezioniDb>();
                SezioniDb datoRow = new SezioniDb();

                OdbcCommand command = null;

                // Search fills datoRow by reference and returns whether the code was found.
                if (SezioniDb.Search(ref command, codice, ref datoRow, false))
                {
                    if (datiRitorno.Data == null)
                    {
                        datiRitorno.Data = new List<SezioniDb>();
                    }
                    datiRitorno.Data.Add(datoRow);
                    datiRitorno.RecordsTotal++;
                }
                return datiRitorno;

            }
              catch (RsaException rsaex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException odbcex)
            {
                int NativeError = 0;
                if (odbcex.Errors.Count > 0)
                {
                    NativeError = odbcex.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, NativeError, odbcex.Message, odbcex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException hrex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
        }

		/*
		metodo di servizio per fare il sync dei dati da portale 
		*/
		[HttpGet]
        [Route("api/sezioni/getforsync")]
        [Route("api/sezioni/getforsync/{limit}")]
        [Route("api/sezioni/getforsync/{limit}/{offset}")]
        [Route("api/sezioni/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<SezioniDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
		{
			// Exports rows for synchronisation, paged by limit and offset through QueryAdapt.
			// Unlike GetList it has no sez_codice > 0 condition, so every row is eligible.
			try
			{
                string connectionString = DbUtils.GetConnectionString();
                using (OdbcConnection connection = new OdbcConnection(connectionString))
				{
					connection.Open();

					OdbcCommand command = new OdbcCommand
					{
						Connection = connection
					};

					FacileJson<SezioniDb> datiRitorno = new FacileJson<SezioniDb>();

					// With a date, only rows whose sez_last_update is on or after it are returned,
					// oldest update first, so a caller can resume from the latest timestamp it
					// saw. Without one, the whole table is returned in code order.
					if (data != null)
					{
						command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.sezioni WHERE sez_last_update >= ? ORDER BY sez_last_update", limit, offset);
						command.Parameters.Clear();
						// ODBC binds ? markers by position, so this single parameter fills the
						// single marker and its name plays no part in matching.
						command.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
					}
					else
					{
						command.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.sezioni ORDER BY sez_codice", limit, offset);
						command.Parameters.Clear();
					}

					OdbcDataReader reader = command.ExecuteReader();

					while (reader.Read())
					{
						SezioniDb datoRow = new SezioniDb();
						// Each row is mapped the same way as in GetList.
						DbUtils.SqlRead<SezioniDb>(ref reader, ref datoRow, null, false);

						if (datiRitorno.Data == null)
						{
							datiRitorno.Data = new List<SezioniDb>();
						}
						datiRitorno.Data.Add(datoRow);
						datiRitorno.RecordsTotal++;
					}

					reader.Close();
					connection.Close();
					// Data stays null when no row qualifies.
					return datiRitorno;
				}
			}
			catch (RsaException rsaex)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException odbcex)
			{
				int NativeError = 0;
				if (odbcex.Errors.Count > 0)
				{
					NativeError = odbcex.Errors[0].NativeError;
				}
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, NativeError, odbcex.Message, odbcex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException hrex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
		}

		
		/*
		metodo di servizio per fare il sync dei dati tra un eventuale db locale e il db centrale
		*/
		[HttpPost]
        [Route("api/sezioni/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<SezioniDb> value)
		{
			// The envelope is checked before the try, so these 400s are thrown directly and not
			// logged by the handlers below.
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			// The declared RecordsTotal must equal the list length. For example, three items with
			// RecordsTotal 2 are rejected.
			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			try
			{
                string connectionString = DbUtils.GetConnectionString();
                using (OdbcConnection connection = new OdbcConnection(connectionString))
				{

					connection.Open();
					OdbcCommand command = new OdbcCommand
					{
						Connection = connection
					};

					// Receives one TableSync per input record, in input order, so a caller can
					// pair results with what it sent.
					FacileJson<TableSync> risultato = new FacileJson<TableSync>();
					foreach (SezioniDb d2w in value.Data)
					{
						// A foreach variable cannot be passed by ref, so the record is assigned to
						// a local first.
						SezioniDb datoWork = d2w;
						TableSync dt = new TableSync();
						// The result carries the code as sent, so a failure can be traced back to
						// its record.
						dt.codice = datoWork.sez_codice;
						try
						{
							Object infoAddizionali = null;
							// Bulk insert through the command created above; this overload
							// receives that command, unlike the writes in Post, Put, Patch and
							// Delete.
							DbUtils.SqlWrite<SezioniDb, Object>(ref command, SezioniDb.Write, DbMessage.DB_BULK_INS, ref datoWork, ref infoAddizionali, false, false);
						}
						catch (RsaException rsaex)
						{
							// A per-record failure is recorded in the result entry instead of
							// aborting the loop, so later records are still written.
							dt.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
						}
						catch (OdbcException odbcex)
						{
							int NativeError = 0;
							if (odbcex.Errors.Count > 0)
							{
								NativeError = odbcex.Errors[0].NativeError;
							}
							dt.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, NativeError, odbcex.Message, odbcex.StackTrace);
						}
						catch (Exception ex)
						{
							dt.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
						}
						finally
						{
							// Running in finally adds the entry whether the write succeeded or
							// failed. With three inputs where the second fails, the result has
							// three entries and only the second carries an error.
							if (risultato.Data == null)
							{
								risultato.Data = new List<TableSync>();
							}
							risultato.Data.Add(dt);
							risultato.RecordsTotal++;
						}
					}

					// Reaching here means the whole batch was attempted; only a connection-level
					// failure outside the loop produces a 500.
					connection.Close();
					return risultato;
				}
			}
			catch (RsaException rsaex)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException odbcex)
			{
				int NativeError = 0;
				if (odbcex.Errors.Count > 0)
				{
					NativeError = odbcex.Errors[0].NativeError;
				}
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, NativeError, odbcex.Message, odbcex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException hrex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
		}

		/*
		Post iniziale sulle sezioni
		*/
		// POST api/<controller>
		public FacileJson<SezioniDb> Post([FromBody] FacileJson<SezioniDb> value)
        {
            // Inserts new sections, assigning consecutive codes above the current maximum instead
            // of using any code sent by the client.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            // Same count consistency rule as PostFromSync.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                string connectionString = DbUtils.GetConnectionString();
                using (OdbcConnection connection = new OdbcConnection(connectionString))
                {


                    // This connection serves only the MAX query; the later SqlWrite calls receive
                    // neither it nor its command.
                    connection.Open();
                    OdbcCommand command = new OdbcCommand
                    {
                        Connection = connection,
                        CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(sez_codice),0) FROM admin.sezioni", 0, 0)
                    };
                    // The maximum is read once, before the loop; later codes are derived from the
                    // running value in codice.
                    Object maxObj = command.ExecuteScalar();
                    Int64 codice = Convert.ToInt64(maxObj);
  
                    FacileJson<SezioniDb> risultato = new FacileJson<SezioniDb>();
                    foreach (var dato in value.Data)
                    {
                        Object infoAddizionali = null;
                        SezioniDb datoWork = dato;
                        // Example: with a maximum of 41 and three records, they are given 42, 43
                        // and 44, each derived from the previous written code.
                        datoWork.sez_codice = 1 + (Int32)codice;                  //calcolo codice record
    
                        // A null description becomes empty; otherwise it is uppercased and
                        // trimmed, so " ab " is stored as "AB".
                        datoWork.sez_desc = (datoWork.sez_desc ?? "").ToUpper().Trim();           //normalizzazione case

                        if (String.IsNullOrWhiteSpace(datoWork.sez_desc))
                        {
                            // A blank description fails the request only when it is the sole
                            // record. In a batch it is skipped, and codice is not advanced.
                            if (value.Data.Count == 1)
                            {
                                // Thrown inside the try, so it reaches the HttpResponseException
                                // handler and keeps its 400.
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            }
                            // Because codice is unchanged, the next record takes the number the
                            // skipped one would have had. For example, "A", " ", "B" over 41 yield
                            // 42 and 43.
                            continue;
                        }

                        DbUtils.SqlWrite<SezioniDb, Object>(SezioniDb.Write, DbMessage.DB_INSERT, ref datoWork, ref infoAddizionali, false);
                        // The code is read back from the record after the write, since SqlWrite
                        // takes it by ref; the next record is numbered from this value.
                        codice = datoWork.sez_codice;
                        if (risultato.Data == null)
                        {
                            risultato.Data = new List<SezioniDb>();
                        }
                        risultato.Data.Add(datoWork);
                        // RecordsTotal counts only records actually inserted, so it can be lower
                        // than the input count.
                        risultato.RecordsTotal++;
                    }	
                    connection.Close();
                    return risultato;
                }
            }
            catch(RsaException rsaex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch(OdbcException odbcex)
            {
                int NativeError = 0;
                if (odbcex.Errors.Count > 0)
                {
                    NativeError = odbcex.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, NativeError, odbcex.Message, odbcex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch(HttpResponseException hrex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
        }

		/*
		put all'elemento in particolare
		*/
		// PUT api/<controller>/5
		public FacileJson<SezioniDb> Put(Int32 id, [FromBody] FacileJson<SezioniDb> value)
        {
            // Replaces one section with the record in the body after checking that it targets the
            // route id. No lookup is made first, so no 404 comes from this method.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            // Exactly one record is accepted; both an empty list and several records give 400.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                SezioniDb datoWork = value.Data[0];

                // For example, id 5 with a body code of 7 is rejected with 400 before anything is
                // written.
                if (datoWork.sez_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                // Same normalisation as Post, so stored descriptions stay uppercase and trimmed.
                datoWork.sez_desc = (datoWork.sez_desc ?? "").ToUpper().Trim();             //normalizzazione case
                if (String.IsNullOrWhiteSpace(datoWork.sez_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }


                FacileJson<SezioniDb> risultato = new FacileJson<SezioniDb>();

                Object infoAddizionali = null;

                // The record is written as received after normalisation and returned as the single
                // result.
                DbUtils.SqlWrite<SezioniDb, Object>(SezioniDb.Write, DbMessage.DB_UPDATE, ref datoWork, ref infoAddizionali, false);

                if (risultato.Data == null)
                {
                    risultato.Data = new List<SezioniDb>();
                }
                risultato.Data.Add(datoWork);
                risultato.RecordsTotal++;

                return risultato;
            }
            catch (RsaException rsaex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException odbcex)
            {
                int NativeError = 0;
                if (odbcex.Errors.Count > 0)
                {
                    NativeError = odbcex.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, NativeError, odbcex.Message, odbcex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException hrex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
        }

		/*
		patch all'elemento in particolare
		*/
		// PATCH api/<controller>/5
		public FacileJson<SezioniDb> Patch(Int32 id, [FromBody] GenericJson value)
		{
			// Loads the current row, overlays the body's values onto it, then applies the same
			// checks and update as Put.
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			// Exactly one body record is accepted.
			if (value.Data.Count != 1)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

			try
			{
				SezioniDb datoWork = new SezioniDb();

				OdbcCommand command = null;

				// A missing code yields 404 before any mapping or write.
				if (!SezioniDb.Search(ref command, id, ref datoWork, false))
				{
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
				}

				// MapField copies values from the body onto the record loaded from the database.
				DbUtils.MapField<SezioniDb>(ref datoWork, value.Data[0]);

				// The check runs after mapping, so a code in the body that differs from id is
				// rejected even though the row was found by id.
				if (datoWork.sez_codice != id)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                // Normalisation runs on the merged record, so an untouched stored description is
                // also re-checked.
                datoWork.sez_desc = (datoWork.sez_desc ?? "").ToUpper().Trim();             //normalizzazione case
                if (String.IsNullOrWhiteSpace(datoWork.sez_desc))
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
				}

				FacileJson<SezioniDb> risultato = new FacileJson<SezioniDb>();

				Object infoAddizionali = null;

				// The merged record is written with DB_UPDATE and returned.
				DbUtils.SqlWrite<SezioniDb, Object>(SezioniDb.Write, DbMessage.DB_UPDATE, ref datoWork, ref infoAddizionali, false);

				if (risultato.Data == null)
				{
					risultato.Data = new List<SezioniDb>();
				}
				risultato.Data.Add(datoWork);
				risultato.RecordsTotal++;

				return risultato;
			}
			catch (RsaException rsaex)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException odbcex)
			{
				int NativeError = 0;
				if (odbcex.Errors.Count > 0)
				{
					NativeError = odbcex.Errors[0].NativeError;
				}
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, NativeError, odbcex.Message, odbcex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException hrex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
		}

		/*
		delete di un elemento specifico 
		*/
		// DELETE api/<controller>/5
		public void Delete(Int32 id)
        {
            // Deletes one section after confirming it exists. The method returns void, so success
            // yields no body.
            try
            {
                SezioniDb datoWork = new SezioniDb();

                OdbcCommand command = null;

                // A missing code yields 404 before any write is attempted.
                if (!SezioniDb.Search(ref command, id, ref datoWork, false))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                Object infoAddizionali = null;

                // The record loaded by Search is the one handed to the delete.
                DbUtils.SqlWrite<SezioniDb, Object>(SezioniDb.Write, DbMessage.DB_DELETE, ref datoWork, ref infoAddizionali, false);
            }
            catch (RsaException rsaex)
            {
                // An RsaException carrying CancelErr is reported as 403. Any other domain error is
                // reported as 500, as in the other methods.
                if (rsaex.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, rsaResponse);
                }
                else
                {
                    RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
                }
            }
            catch (OdbcException odbcex)
            {
                // ODBC failures during delete are reported the same way as in the other methods.
                int NativeError = 0;
                if (odbcex.Errors.Count > 0)
                {
                    NativeError = odbcex.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, NativeError, odbcex.Message, odbcex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException hrex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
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
