using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Net;
using System.Web;
using System.Web.Http;
using System.Web.SessionState;
using System.Web.Http.Cors;
using FacileWebApiService.Extensions;

namespace FacileWebApiService.Controller
{
	// Controller manuale per la tabella agenti con autenticazione RSA

	[EnableCors("*", "*", "*")]
	public class AgentiController : Helpers.RsaApiController
	{
        [HttpGet]
		public Helpers.FacileJson<Models.AgentiDb> Blank()
		{
			// Prepara uno oggetto JSON ed un comando SQL vuoti

			try
			{
				using (OdbcConnection conn = new OdbcConnection(Helpers.DbUtils.GetConnectionString()))
				{
					conn.Open();

					OdbcCommand cmd = new OdbcCommand { Connection = conn };

					// Imposta l'oggetto di reply all'invoker.

					Helpers.FacileJson<Models.AgentiDb> reply = new Helpers.FacileJson<Models.AgentiDb>();

					// Prelevo il miglior Id disponibile (alla fine sempre gestito dal DataBase)

					cmd.CommandText = Helpers.DbUtils.QueryAdapt("SELECT COALESCE(MAX(age_codice),0) as codice FROM admin.agenti1");

					OdbcDataReader rdr = cmd.ExecuteReader();

					while (rdr.Read())
					{
						Models.AgentiDb item = new Models.AgentiDb();

						// read data from correct table
						
						item.age_codice = 1 + rdr.GetInt32(rdr.GetOrdinal("codice"));

						// insert in the reply stream

						if (reply.Data == null)
							reply.Data = new List<Models.AgentiDb>();
						reply.Data.Add(item);
						reply.RecordsTotal++;
					}

					rdr.Close();
					conn.Close();

					return reply;
				}
			}
			catch (Helpers.RsaException e)
			{
				Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
			}
			catch (OdbcException myerr)
			{
				int errorCode = 0;
				if (myerr.Errors.Count > 0)
					errorCode = myerr.Errors[0].NativeError;
				Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, errorCode, myerr.Message, myerr.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
			}
			catch (HttpResponseException hre)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
			}
		}

		// GET api/Agenti/get
		// Esegue una query semplice sulla tabella Agenti e ritorna un insieme di records
		// Parametri:
		//		top = massimo numero records da leggere, zero per tutti
		//		skip = numero records da saltare iniziali, zero per nessuno
		//		orderby = ordinamento nella forma definita in OData
		//		search = stringa di ricerca inclusa nei SELECT
		//		filter = filtro di ricerca esposto direttamente verso il database
		//		joined = legge i dati come join di tabelle collegate

		[HttpGet, Route("api/agenti/get")]
		public Helpers.FacileJson<Models.AgentiDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
		{
			try
			{
				if (filter.SqlDangerCheck())
					throw new Helpers.RsaException(Helpers.RsaException.ReservedWordsMsg, Helpers.RsaException.ReservedWordsErr);
				using (OdbcConnection conn = new OdbcConnection(Helpers.DbUtils.GetConnectionString()))
				{
					// Prepara uno oggetto JSON ed un comando SQL vuoti

					Helpers.FacileJson<Models.AgentiDb> reply = new Helpers.FacileJson<Models.AgentiDb>();
					conn.Open();
					OdbcCommand cmd = new OdbcCommand() { Connection = conn };

					// Crea gli users a partire dalle tabelle del database

					string sparm = (string.IsNullOrWhiteSpace(search)) ? "" : search.ToUpper().SqlQuote();
					long countResult = 0;

					// Prima query inlinecount

					if (inlinecount)
					{
						string cmdc = "SELECT COUNT(*) FROM admin.agenti1";

						if (string.IsNullOrWhiteSpace(filter))
							cmdc += " WHERE age_codice > 0";
						else
							cmdc += " WHERE age_codice > 0 AND (" + filter + ")";

						if (!string.IsNullOrWhiteSpace(search))
							cmdc += " AND (age_desc LIKE " + sparm + " OR TRIM(CAST(age_codice AS VARCHAR(15))) LIKE " + sparm + ")";

						// Chiede il numero totale di records restituibili

						cmd.CommandText = Helpers.DbUtils.QueryAdapt(cmdc);

						countResult = Convert.ToInt64(cmd.ExecuteScalar());
					}

					// Seconda query effettiva di estrazione

					string cmds = joined ? Models.AgentiDb.GetJoinQuery() : "SELECT * FROM admin.agenti1";

					if (string.IsNullOrWhiteSpace(filter))
						cmds += " WHERE age_codice > 0";
					else
						cmds += " WHERE age_codice > 0 AND (" + filter + ")";

					if (!string.IsNullOrWhiteSpace(search))
						cmds += " AND (age_desc LIKE " + sparm + " OR TRIM(CAST(age_codice AS VARCHAR(15))) LIKE " + sparm + ")";

					if (string.IsNullOrWhiteSpace(orderby))
						cmds += " ORDER BY age_codice";
					else if (orderby.IsOrderByList())
						cmds += " ORDER BY " + orderby;
					else
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
					
					// Limita numero di records da restituire in funzione del paging richiesto

					cmd.CommandText = Helpers.DbUtils.QueryAdapt(cmds, top, skip);

					// Esegue la lettura dei records ed il loro inserimento nell'oggetto reply

					OdbcDataReader rdr = cmd.ExecuteReader();

					while (rdr.Read())
					{
						Models.AgentiDb item = new Models.AgentiDb();

						// read data from correct table
						
						Helpers.DbUtils.SqlRead<Models.AgentiDb>(ref rdr, ref item, joined ? null : Models.AgentiDb.GetJoinExcludeFields());

						// insert in the reply stream

						if (reply.Data == null)
							reply.Data = new List<Models.AgentiDb>();
						reply.Data.Add(item);
						reply.RecordsTotal++;
					}

					rdr.Close();
					conn.Close();

					if (inlinecount) // ritocca il valore di ritorno se prelevato prima
						reply.RecordsTotal = countResult;

					return reply;
				}
			}
			catch (Helpers.RsaException e)
			{
				Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
			}
			catch (OdbcException myerr)
			{
				int errorCode = 0;
				if (myerr.Errors.Count > 0)
					errorCode = myerr.Errors[0].NativeError;
				Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, errorCode, myerr.Message, myerr.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
			}
			catch (HttpResponseException hre)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
			}
		}
        
        [HttpGet, Route("api/agenti/getjoined")]
		public Helpers.FacileJson<Models.AgentiDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = true)
        {
            return GetList(top, skip, orderby, search, filter, inlinecount, joined);
        }

		// GET api/Agenti/get/5
		// Ricarica i dati dello elemento corrente dal database ed aggiorna l'oggetto locale

		[HttpGet, Route("api/agenti/get/{codice}")]
		[Route("api/agenti/get/{codice}/{joined}")]
		public Helpers.FacileJson<Models.AgentiDb> Get(int codice, bool joined = false)
		{
			try
			{
				Helpers.FacileJson<Models.AgentiDb> reply = new Helpers.FacileJson<Models.AgentiDb>();
				Models.AgentiDb current = new Models.AgentiDb();
				OdbcCommand cmd = null;

				// Crea oggetto a partire dalle tabelle del database

				if (Models.AgentiDb.Search(ref cmd, codice, ref current, joined))
				{
					if (reply.Data == null)
						reply.Data = new List<Models.AgentiDb>();
					reply.Data.Add(current);
					reply.RecordsTotal++;
				}

				// Ritorna l'oggetto richiesto...

				return reply;
			}
			catch (Helpers.RsaException e)
			{
				Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
			}
			catch (OdbcException myerr)
			{
				int errorCode = 0;
				if (myerr.Errors.Count > 0)
					errorCode = myerr.Errors[0].NativeError;
				Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, errorCode, myerr.Message, myerr.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
			}
			catch (HttpResponseException hre)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
			}
		}
        
        [HttpGet, Route("api/agenti/getjoined/{codice}")]
		public Helpers.FacileJson<Models.AgentiDb> GetJoined(int codice)
        {
			return Get(codice, true);
        }

		// GetForSync api/Agenti/GetForSync
		// Esegue una query semplice sulla tabella Agenti e ritorna un insieme di records
		// Parametri:
		//		limit = massimo numero records da leggere, zero per tutti
		//		offset = numero records da saltare iniziali, zero per nessuno
		//		data = data di partenza per record da aggiornare, null = tutti

		[HttpGet, Route("api/agenti/getforsync")]
		[Route("api/agenti/getforsync/{limit}")]
		[Route("api/agenti/getforsync/{limit}/{offset}")]
		[Route("api/agenti/getforsync/{limit}/{offset}/{data}")]
		public Helpers.FacileJson<Models.AgentiDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
		{
			try
			{
				using (OdbcConnection conn = new OdbcConnection(Helpers.DbUtils.GetConnectionString()))
				{
					conn.Open();

					OdbcCommand cmd = new OdbcCommand { Connection = conn };

					// Imposta il blocco dei dati ricevuti con l'indice di Replica

					Helpers.FacileJson<Models.AgentiDb> reply = new Helpers.FacileJson<Models.AgentiDb>();

					// imposta la query da eseguire
					if (data == null)
					{
						cmd.CommandText = Helpers.DbUtils.QueryAdapt("SELECT * FROM admin.agenti1 ORDER BY age_codice", limit, offset);
						cmd.Parameters.Clear();
					}
					else
					{
						cmd.CommandText = Helpers.DbUtils.QueryAdapt("SELECT * FROM admin.agenti1 WHERE age_last_update >= ? ORDER BY age_last_update", limit, offset);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
					}
					OdbcDataReader rdr = cmd.ExecuteReader();

					while (rdr.Read())
					{
						Models.AgentiDb item = new Models.AgentiDb();

						// read data from correct table
						
						Helpers.DbUtils.SqlRead<Models.AgentiDb>(ref rdr, ref item, Models.AgentiDb.GetJoinExcludeFields());

						// insert in the reply stream

						if (reply.Data == null)
							reply.Data = new List<Models.AgentiDb>();
						reply.Data.Add(item);
						reply.RecordsTotal++;
					}
					rdr.Close();
					conn.Close();
					return reply;
				}
			}
			catch (Helpers.RsaException e)
			{
				Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
			}
			catch (OdbcException myerr)
			{
				int errorCode = 0;
				if (myerr.Errors.Count > 0)
					errorCode = myerr.Errors[0].NativeError;
				Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, errorCode, myerr.Message, myerr.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
			}
			catch (HttpResponseException hre)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
			}
		}

        // POST api/Agenti/PostFromSync
        // Effettua l'insert di una lista di oggetti sul database ignorando eventuali duplicati
        // Non utilizza nessun ID esistente ma ne calcola uno pulito alla partenza

        [HttpPost, Route("api/agenti/postfromsync")]
        public Helpers.FacileJson<Models.TableSync> PostFromSync([FromBody]Helpers.FacileJson<Models.AgentiDb> value)
        {
            // Controlla validità del blocco ricevuto

			Helpers.FacileJson<Models.TableSync> reply = new Helpers.FacileJson<Models.TableSync>();
            
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(Helpers.DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand { Connection = conn };

                    // Scandisce i record da processare

					foreach (Models.AgentiDb dbrec in value.Data)
					{
						Models.TableSync sync = new Models.TableSync();
						Models.AgentiDb copy = dbrec;

						// Aggiorna il record dell'oggetto con la connessione appena aperta

						sync.codice = copy.age_codice;

						// Tenta l'inserimento dell'oggetto ignorando eventuali duplicati

						object res = null;

						try
						{
							Helpers.DbUtils.SqlWrite<Models.AgentiDb, object>(ref cmd, Models.AgentiDb.Write, Helpers.DbMessage.DB_BULK_INS, ref copy, ref res, false, false);
						}
						catch (Helpers.RsaException e)
						{
							sync.ex = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace(), null, null, null);
                        }
						catch (OdbcException myerr)
                        {
							int errorCode = 0;
							if (myerr.Errors.Count > 0)
								errorCode = myerr.Errors[0].NativeError;
							sync.ex = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, errorCode, myerr.Message, myerr.StackTrace, null, null, null);
                        }
						catch (Exception err)
						{
							sync.ex = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace, null, null, null);
						}
						finally
						{
							if (reply.Data == null)
								reply.Data = new List<Models.TableSync>();
							reply.Data.Add(sync);
							reply.RecordsTotal++;
						}
					}

					// Ritorna l'elenco con i risultati ottenuti

                    conn.Close();
					return reply;
                }
            }
            catch (Helpers.RsaException e)
            {
                Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
            }
            catch (OdbcException myerr)
            {
                int errorCode = 0;
                if (myerr.Errors.Count > 0)
                    errorCode = myerr.Errors[0].NativeError;
                Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, errorCode, myerr.Message, myerr.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
            }
            catch (HttpResponseException hre)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw; // fa passare direttamente l'eccezione http
            }
            catch (Exception err)
            {
                Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
            }
        }

        // POST api/Agenti/Post
        // Inserisce una lista di elementi nel database gestendo automaticamente l'ID

        public Helpers.FacileJson<Models.AgentiDb> Post([FromBody]Helpers.FacileJson<Models.AgentiDb> value)
        {
            // Controlla validità del blocco ricevuto

            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(Helpers.DbUtils.GetConnectionString()))
                {
					// Ritorna l'oggetto JSON modificabile

					Helpers.FacileJson<Models.AgentiDb> reply = new Helpers.FacileJson<Models.AgentiDb>();

					conn.Open();

					OdbcCommand cmd = new OdbcCommand { Connection = conn };

                    // Prelevo l'ultimo Id utilizzabile...

                    cmd.CommandText = Helpers.DbUtils.QueryAdapt("SELECT COALESCE(MAX(age_codice),0) FROM admin.agenti1");
                    long lastId = Convert.ToInt64(cmd.ExecuteScalar());

                    // Scandisce i record da processare

                    foreach (Models.AgentiDb newItem in value.Data)
					{
						object res = null;
						Models.AgentiDb insertItem = newItem;

						// Quell'ID non esiste, quindi aggiorna e inserisce i dati

						insertItem.age_codice = 1 + (int)lastId;

						// applica eventuali trim/merge/case ai dati da inserire

						insertItem.age_desc = (insertItem.age_desc ?? "").ToUpper().Trim();

						// controlla che i dati che servono siano pieni...
						// Salta la richiesta se il motivo è vuoto, restituisce solo lo zero
						// Se è un oggetto singolo restituisce anche l'errore

						if (string.IsNullOrWhiteSpace(insertItem.age_desc))
                        {
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            else
                                continue;
                        }

                        // Aggiorna il record dell'oggetto con la connessione appena aperta

                        Helpers.DbUtils.SqlWrite<Models.AgentiDb, object>(ref cmd, Models.AgentiDb.Write, Helpers.DbMessage.DB_INSERT, ref insertItem, ref res, true, false);
                        
                        // Salva l'ultimo id ottenuto per le prossime insert...

                        lastId = insertItem.age_codice;
                        
                        // Ritorna quello scritto nella tabella

						if (reply.Data == null)
							reply.Data = new List<Models.AgentiDb>();
						reply.Data.Add(insertItem);
						reply.RecordsTotal++;
                    }
                    conn.Close();
					return reply;
                }
            }
            catch (Helpers.RsaException e)
            {
                Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
            }
            catch (OdbcException myerr)
            {
                int errorCode = 0;
                if (myerr.Errors.Count > 0)
                    errorCode = myerr.Errors[0].NativeError;
                Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, errorCode, myerr.Message, myerr.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
            }
            catch (HttpResponseException hre)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw; // fa passare direttamente l'eccezione http
            }
            catch (Exception err)
            {
                Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
            }
        }

        // PUT api/Agenti/Put
        // Effettua l'aggiornamento dei dati esistenti, tuti dati devono comunque esistere

        public Helpers.FacileJson<Models.AgentiDb> Put(int id, [FromBody]Helpers.FacileJson<Models.AgentiDb> value)
        {
            // Controlla validità del blocco ricevuto

            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
				// Ritorna l'oggetto JSON modificabile

				Helpers.FacileJson<Models.AgentiDb> reply = new Helpers.FacileJson<Models.AgentiDb>();

				// Aggiorna il record del database

				Models.AgentiDb updateItem = value.Data[0];

                if (updateItem.age_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                // applica eventuali trim/merge/case ai dati da scrivere

                updateItem.age_desc = (updateItem.age_desc ?? "").ToUpper().Trim();
                
                // controlla che i dati che servono siano pieni...

                if (string.IsNullOrWhiteSpace(updateItem.age_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }

                object res = null;

	            // perform the real update on the database (allocate itself the connection)

	            Helpers.DbUtils.SqlWrite<Models.AgentiDb, object>(Models.AgentiDb.Write, Helpers.DbMessage.DB_UPDATE, ref updateItem, ref res, true);

                // Restituisce l'oggetto aggiornato sullo stream di risposta

				if (reply.Data == null)
					reply.Data = new List<Models.AgentiDb>();
				reply.Data.Add(updateItem);
				reply.RecordsTotal++;
				return reply;
            }
            catch (Helpers.RsaException e)
            {
                Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
            }
            catch (OdbcException myerr)
            {
                int errorCode = 0;
                if (myerr.Errors.Count > 0)
                    errorCode = myerr.Errors[0].NativeError;
                Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, errorCode, myerr.Message, myerr.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
            }
            catch (HttpResponseException hre)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw; // fa passare direttamente l'eccezione http
			}
			catch (Exception err)
			{
				Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
			}
		}

        // PATCH api/Agenti/Patch
        // Effettua l'aggiornamento dei dati esistenti, tuti dati devono comunque esistere

        public Helpers.FacileJson<Models.AgentiDb> Patch(int id, [FromBody]Helpers.GenericJson value)
        {
            // Controlla validità del blocco ricevuto

            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
	            // Ritorna l'oggetto JSON modificabile

	            Helpers.FacileJson<Models.AgentiDb> reply = new Helpers.FacileJson<Models.AgentiDb>();

	            Models.AgentiDb updateItem = new Models.AgentiDb();
                OdbcCommand cmd = null;
                
                // Verifica se la riga da modificare esiste nella tabella => update

                if (!Models.AgentiDb.Search(ref cmd, id, ref updateItem))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                // Modificare gli attributi del record pescato in base ai nuovi valori
                
                Helpers.DbUtils.MapField<Models.AgentiDb>(ref updateItem, value.Data[0]);
                
                // Aggiorna il record del database

                if (updateItem.age_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                // applica eventuali trim/merge/case ai dati da scrivere

                updateItem.age_desc = (updateItem.age_desc ?? "").ToUpper().Trim();

                // controlla che i dati che servono siano pieni...

                if (string.IsNullOrWhiteSpace(updateItem.age_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }

                object res = null;

	            // perform the real update on the database (allocate itself the connection)

	            Helpers.DbUtils.SqlWrite<Models.AgentiDb, object>(Models.AgentiDb.Write, Helpers.DbMessage.DB_UPDATE, ref updateItem, ref res, true);

                // Restituisce l'oggetto aggiornato sullo stream di risposta

				if (reply.Data == null)
					reply.Data = new List<Models.AgentiDb>();
				reply.Data.Add(updateItem);
				reply.RecordsTotal++;
				return reply;
            }
            catch (Helpers.RsaException e)
            {
                Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
            }
            catch (OdbcException myerr)
			{
				int errorCode = 0;
				if (myerr.Errors.Count > 0)
					errorCode = myerr.Errors[0].NativeError;
				Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, errorCode, myerr.Message, myerr.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
            }
            catch (HttpResponseException hre)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw; // fa passare direttamente l'eccezione http
            }
            catch (Exception err)
            {
                Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
            }
        }

        // DELETE api/Agenti/Delete/5
        // Cancella i dati del database associati al codice indicato se esiste

        public void Delete(int id)
        {
            try
            {
                // codice alfanumerico from url-params

                Models.AgentiDb deleted = new Models.AgentiDb();
                OdbcCommand cmd = null;

                // Verifica se la riga da modificare esiste nella tabella => delete

                if (!Models.AgentiDb.Search(ref cmd, id, ref deleted))
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

				// Effettua la cancellazione nel database

				object res = null;

				Helpers.DbUtils.SqlWrite<Models.AgentiDb, object>(Models.AgentiDb.Write, Helpers.DbMessage.DB_DELETE, ref deleted, ref res);
            }
            catch (Helpers.RsaException e)
            {
                if (e.ErrorCode == Helpers.RsaException.CancelErr)
                {
                    Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace(), null, null, null);
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, m);
                }
                else
                {
                    Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace(), null, null, null);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
                }
            }
            catch (OdbcException myerr)
            {
                int errorCode = 0;
                if (myerr.Errors.Count > 0)
                    errorCode = myerr.Errors[0].NativeError;
                Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, errorCode, myerr.Message, myerr.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
            }
            catch (HttpResponseException hre)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw; // fa passare direttamente l'eccezione http
            }
            catch (Exception err)
            {
                Helpers.RsaResponse m = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, m);
            }
        }
    }
}
