#region snippet_1
using FacileWebApiService.Helpers;
using FacileWebApiService.ViewModel;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
	/// <summary>
	/// Gestione dei gruppi di varianti
	/// </summary>
	[EnableCors("*", "*", "GET,POST,PUT,DELETE")]
	public class VariantiGroupController : RsaApiController
	{

        /// <summary>
		/// Restituisce il record per la creazione di nuovi dati
		/// </summary>
		/// <returns></returns>
		[HttpGet]
        public FacileJson<VariantiGroup> Blank()
        {
            FacileJson<VariantiGroup> objReturn = new FacileJson<VariantiGroup>();

            try
            {
                using (OdbcConnection odbConnection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // Connessione al database
                    odbConnection.Open();

                    // Creazione dei comandi
                    OdbcDataReader odrgen;

                    OdbcCommand odcgen = new OdbcCommand
                    {
                        Connection = odbConnection,
                        CommandText = @"SELECT COALESCE(MAX(vag_codice),0) as codice FROM admin.vargroup"
                    };
                    // Imposta un nuovo campo
                    odrgen = odcgen.ExecuteReader();
                    // An aggregate without GROUP BY yields exactly one row, so a single blank
                    // record is returned with RecordsTotal 1.
                    while (odrgen.Read())
                    {
                        VariantiGroup newRec = new VariantiGroup();

                        // Proposes one above the highest stored code: with codes up to 12 it
                        // offers 13, and on an empty table it offers 1.
                        newRec.group.vag_codice = 1 + odrgen.GetInt32(odrgen.GetOrdinal("codice"));

                        if (objReturn.Data == null)
                        {
                            objReturn.Data = new List<VariantiGroup>();
                        }
                        objReturn.Data.Add(newRec);

                        objReturn.RecordsTotal++;
                    }
                    odrgen.Close();

                    // Chiusura del database
                    odbConnection.Close();
                }

            }
            catch (RsaException rsaex)
            {
                // Messaggio di "errore" gestito
                RsaResponse objError = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                // Errors raised by the application layer are returned as 500 with their localized
                // code and message.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
            }
            catch (OdbcException odbcex)
            {
                // Messaggio di "errore" database
                int odbcErrorCode = 0;
                if (odbcex.Errors.Count > 0)
                {
                    // Only the first ODBC error's native code is reported, and 0 when the
                    // exception carries none.
                    odbcErrorCode = odbcex.Errors[0].NativeError;
                }
                RsaResponse objError = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcErrorCode, odbcex.Message, odbcex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
            }
            catch (HttpResponseException httpex)
            {
                // Altri messaggi di "eccezione" o di "errori"
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                // Rethrown unchanged so that the 400 or 404 built inside the try keeps its status.
                // This catch must stay ahead of the general Exception catch, which would otherwise
                // turn it into a 500. These intended responses are also logged here as errors.
                throw;
            }
            catch (Exception generalex)
            {
                // Messaggio di "errore" generico
                RsaResponse objError = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generalex.Message, generalex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
            }

            // Restituisce il valore trovato
            return objReturn;
        }

        /// <summary>
		/// Recupero di tutti gli elementi
		/// </summary>
		public FacileJson<VariantiGroup> Get()
        {
            // Variabili locali
            FacileJson<VariantiGroup> objReturn = new FacileJson<VariantiGroup>();

            try
            {
                using (OdbcConnection odbConnection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // Connessione al database
                    odbConnection.Open();

					// Variabili
					OdbcCommand odcgen = new OdbcCommand
					{
						Connection = odbConnection
                    };

                    // Lettura gruppi
                    odcgen.CommandText = @"SELECT * FROM admin.vargroup WHERE vag_codice > 0";
                    // Rows with code 0 or below are left out of the list.
                    OdbcDataReader odrgen = odcgen.ExecuteReader();
                    while (odrgen.Read())
                    {
                        VariantiGroup newRec = new VariantiGroup();
                        DbUtils.Initialize(ref newRec.group);

                        DbUtils.SqlRead(ref odrgen, ref newRec.group);

                        if (objReturn.Data == null)
                        {
                            objReturn.Data = new List<VariantiGroup>();
                        }
                        objReturn.Data.Add(newRec);

                        objReturn.RecordsTotal++;
                    }
                    // The group reader is closed before the same command and connection run the
                    // per-group type queries.
                    odrgen.Close();

                    // Data stays null when no group exists, and the response then carries
                    // RecordsTotal 0.
                    if (objReturn.Data != null)
                    {
                        foreach (VariantiGroup item in objReturn.Data)
                        {
                            odcgen.CommandText = @"SELECT vargrty.*, vat_desc FROM admin.vargrty LEFT JOIN admin.vartype ON vgt_tipo = vat_codice WHERE vgt_gruppo = ?";

                            // The same command runs once per group, so the previous parameter is
                            // cleared first. ODBC binds the ? by position, so the @codice name is
                            // not what matches it.
                            odcgen.Parameters.Clear();
                            odcgen.Parameters.Add("@codice", OdbcType.Int).Value = item.group.vag_codice;

                            odrgen = odcgen.ExecuteReader();
                            while (odrgen.Read())
                            {
                                Models.VariantiGroupTipoDb newElement = new Models.VariantiGroupTipoDb();
                                DbUtils.SqlRead(ref odrgen, ref newElement);

                                // The type description comes from the joined vartype table and is
                                // trimmed of padding.
                                newElement.vat_desc = odrgen.IsDBNull(odrgen.GetOrdinal("vat_desc")) ? "" : odrgen.GetString(odrgen.GetOrdinal("vat_desc")).Trim();

                                // grtipo stays null for a group that has no type rows.
                                if (item.grtipo == null)
                                {
                                    item.grtipo = new List<Models.VariantiGroupTipoDb>();
                                }
                                item.grtipo.Add(newElement);
                            }
                            odrgen.Close();
                        }
                    }

                    // Chiusura del database
                    odbConnection.Close();
                }
            }
            catch (RsaException rsaex)
            {
                // Messaggio di "errore" gestito
                RsaResponse objError = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
            }
            catch (OdbcException odbcex)
            {
                // Messaggio di "errore" database
                int odbcErrorCode = 0;
                if (odbcex.Errors.Count > 0)
                {
                    odbcErrorCode = odbcex.Errors[0].NativeError;
                }
                RsaResponse objError = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcErrorCode, odbcex.Message, odbcex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
            }
            catch (HttpResponseException httpex)
            {
                // Altri messaggi di "eccezione" o di "errori"
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception generalex)
            {
                // Messaggio di "errore" generico
                RsaResponse objError = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generalex.Message, generalex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
            }

            // Restituisce il valore trovato
            return objReturn;
        }

        /// <summary>
        /// Recupero di un elemento con uno specificato codice ID
        /// </summary>
        /// <param name="id">Codice da cercare</param>
        public FacileJson<VariantiGroup> Get(int id)
		{
			// Valori di ritorno
			FacileJson<VariantiGroup> objReturn = new FacileJson<VariantiGroup>();

			// Validazione dati
			try
			{
				// Creazione della query
				VariantiGroup result = new VariantiGroup();
				OdbcCommand odcWrite = null;
				if (VariantiGroup.Search(ref odcWrite, id, ref result))
				{
					// Il gruppo esiste
					if (objReturn.Data == null)
					{
						objReturn.Data = new List<VariantiGroup>();
					}
					objReturn.Data.Add(result);

					// Messaggio di ritorno
					objReturn.RecordsTotal++;
				}
			}
			catch (RsaException rsaex)
			{
				// Messaggio di "errore" gestito
				RsaResponse objError = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
			}
			catch (OdbcException odbcex)
			{
				// Messaggio di "errore" database
				int odbcErrorCode = 0;
				if (odbcex.Errors.Count > 0)
				{
					odbcErrorCode = odbcex.Errors[0].NativeError;
				}
				RsaResponse objError = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcErrorCode, odbcex.Message, odbcex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
			}
			catch (HttpResponseException httpex)
			{
				// Altri messaggi di "eccezione" o di "errori"
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception generalex)
			{
				// Messaggio di "errore" generico
				RsaResponse objError = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generalex.Message, generalex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
			}

			// Eventuale messaggio di non trovato
			if (objReturn.RecordsTotal == 0)
			{
				// Thrown after the try, so a not-found id is not caught and logged as an unhandled
				// HttpResponseException.
				throw CreateHttpResponseException(HttpStatusCode.NotFound, "Record non trovato : " + id.ToString());
			}

			// Restituisce il valore trovato
			return objReturn;
		}

		/// <summary>
		/// Immissione di un nuovo record
		/// </summary>
		/// <param name="value">Parametri di ricerca</param>
		public FacileJson<VariantiGroup> Post([FromBody] FacileJson<VariantiGroup> value)
		{
			// Variabili locali
			if (value == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}
			if (value.Data == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			}
			// RecordsTotal must equal the number of records sent, so a body that omits or
			// miscounts it is refused.
			if (value.Data.Count != value.RecordsTotal)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			}

			// Valori di ritorno
			FacileJson<VariantiGroup> objReturn = new FacileJson<VariantiGroup>();

			// Validazione dati
			try
			{
				using (OdbcConnection odbConnection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					// Connessione al database
					odbConnection.Open();

					// Variabili
					OdbcCommand odcgen = new OdbcCommand
					{
						Connection = odbConnection
					};

					// Cerca l'elemento con codice massimo
					odcgen.CommandText = @"SELECT COALESCE(MAX(vag_codice),0) FROM admin.vargroup";
					// COALESCE makes an empty table count as 0, so the first group ever created
					// gets code 1.
					long codice = Convert.ToInt64(odcgen.ExecuteScalar());

					// Inserimento dei dati e ridefinizione dell'oggetto 'value'
					VariantiGroup field;
					// The records of the request body are modified in place, taking their new code
					// and normalised description, before each one is written.
					for (int index = 0; index < value.Data.Count; index++)
					{
						// Salva la descrizione in maiuscole e controlla non sia vuota
						object objDummy = null;
						field = value.Data[index];

						// Aggiorna il codice
						field.group.vag_codice = 1 + (int)codice;

						// Storicizza il record
						field.group.vag_desc = (field.group.vag_desc ?? string.Empty).ToUpper().Trim();
						// The description is tested after upper-casing and trimming, so a
						// spaces-only value counts as empty and is never written.
						if (String.IsNullOrWhiteSpace(field.group.vag_desc))
						{
							// Errore campo vuoto
							if (value.Data.Count == 1)
							{
								// Only a single-record request fails on an empty description. In a
								// batch, that record is silently left out and the others are still
								// inserted.
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
							}
						}
						else
						{
							// Inserimento dei dati
							DbUtils.SqlWrite<VariantiGroup, object>(VariantiGroup.Write, DbMessage.DB_INSERT, ref field, ref objDummy);
							// Carrying the written code forward makes each following record one
							// higher. With a stored maximum of 7, three records get 8, 9 and 10. A
							// skipped record does not advance the counter, so the next valid one
							// takes the code it would have had.
							codice = field.group.vag_codice;

							// Ricerca il dato appena aggiunto
							if (VariantiGroup.Search(ref odcgen, (int)codice, ref field))
							{
								// Il dato esiste nel database
								if (objReturn.Data == null)
								{
									objReturn.Data = new List<VariantiGroup>();
								}
								// Only records read back after the write are returned, so the
								// response RecordsTotal can be lower than the number of records
								// sent.
								objReturn.Data.Add(field);

								// Messaggio di ritorno
								objReturn.RecordsTotal++;
							}
						}

					} // Chiude il ciclo di lettura dell'oggetto

					// Chiusura del database
					odbConnection.Close();
				}
			}
			catch (RsaException rsaex)
			{
				// Messaggio di "errore" gestito
				RsaResponse objError = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
			}
			catch (OdbcException odbcex)
			{
				// Messaggio di "errore" database
				int odbcErrorCode = 0;
				if (odbcex.Errors.Count > 0)
				{
					odbcErrorCode = odbcex.Errors[0].NativeError;
				}
				RsaResponse objError = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcErrorCode, odbcex.Message, odbcex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
			}
			catch (HttpResponseException httpex)
			{
				// Altri messaggi di "eccezione" o di "errori"
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception generalex)
			{
				// Messaggio di "errore" generico
				RsaResponse objError = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generalex.Message, generalex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
			}

			// Restituisce il valore trovato
			return objReturn;
		}

		/// <summary>
		/// Aggiornamento di un record specificato
		/// </summary>
		/// <param name="id">Id del record da modificare</param>
		/// <param name="value">Nuovi valori del record</param>
		public FacileJson<VariantiGroup> Put(int id, [FromBody] FacileJson<VariantiGroup> value)
		{
			// Gestione degli errori di validazione nel modelBind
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
			// Exactly one record is accepted per full update.
			if (value.Data.Count != 1)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
			}

			// Valori di ritorno
			FacileJson<VariantiGroup> objReturn = new FacileJson<VariantiGroup>();

			// Validazione dati
			try
			{

				// Validazione singola
				VariantiGroup field = value.Data[0];
				// The code in the body must match the route id, so the update cannot be aimed at a
				// group other than the one in the URL.
				if (field.group.vag_codice != id)
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
				}

				// Controlla la descrizione
				field.group.vag_desc = (field.group.vag_desc ?? string.Empty).ToUpper().Trim();
				// A blank or spaces-only description is refused after normalisation. A null
				// description throws in ToUpper and ends as a 500 through the general catch.
				if (String.IsNullOrWhiteSpace(field.group.vag_desc))
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
				}

				// Aggiorna il dato e lo ricerca
				object objDummy = null;
				DbUtils.SqlWrite<VariantiGroup, object>(VariantiGroup.Write, DbMessage.DB_UPDATE, ref field, ref objDummy);
				OdbcCommand odcDummy = null;
				// Reading the row back returns what the database now holds. A row missing after
				// the write gives 404.
				if (!VariantiGroup.Search(ref odcDummy, field.group.vag_codice, ref field))
				{
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
				}

				// Il gruppo è stato aggiornato
				if (objReturn.Data == null)
				{
					objReturn.Data = new List<VariantiGroup>();
				}
				objReturn.Data.Add(field);

				// Messaggio di ritorno
				objReturn.RecordsTotal++;

			}
			catch (RsaException rsaex)
			{
				// Messaggio di "errore" gestito
				RsaResponse objError = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
			}
			catch (OdbcException odbcex)
			{
				// Messaggio di "errore" database
				int odbcErrorCode = 0;
				if (odbcex.Errors.Count > 0)
				{
					odbcErrorCode = odbcex.Errors[0].NativeError;
				}
				RsaResponse objError = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcErrorCode, odbcex.Message, odbcex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
			}
			catch (HttpResponseException httpex)
			{
				// Altri messaggi di "eccezione" o di "errori"
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception generalex)
			{
				// Messaggio di "errore" generico
				RsaResponse objError = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generalex.Message, generalex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
			}

			// Restituisce il valore
			return objReturn;
		}

		/// <summary>
		/// Aggiornamento di un record specificato
		/// </summary>
		/// <param name="id">Id del record da modificare</param>
		/// <param name="value">Nuovi valori del record</param>
		public FacileJson<VariantiGroup> Patch(int id, [FromBody] GenericJson value)
		{
			// Gestione degli errori di validazione nel modelBind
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
				// A partial update also takes exactly one record.
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
			}


			// Valori di ritorno
			FacileJson<VariantiGroup> objReturn = new FacileJson<VariantiGroup>();

			// Validazione dati
			try
			{
				// Sostituisce i campi nella query di ricerca
				VariantiGroup field = new VariantiGroup();
				OdbcCommand odc = null;
				// The stored record is loaded first so that fields absent from the body keep their
				// current values when MapField overlays the submitted ones.
				if (!VariantiGroup.Search(ref odc, id, ref field))
				{
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
				}
				DbUtils.MapField(ref field.group, value.Data[0]);
				// Checked after mapping, because the body may carry its own vag_codice, which
				// would retarget the update to another group.
				if (field.group.vag_codice != id)
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
				}

				// Controlla la descrizione
				field.group.vag_desc = (field.group.vag_desc ?? string.Empty).ToUpper().Trim();
				// Re-applied because the mapped description may arrive in any case or with
				// padding.
				if (String.IsNullOrWhiteSpace(field.group.vag_desc))
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
				}

				// Aggiorna il dato e lo ricerca
				object objDummy = null;
				DbUtils.SqlWrite<VariantiGroup, object>(VariantiGroup.Write, DbMessage.DB_UPDATE, ref field, ref objDummy);
				odc = null;
				if (!VariantiGroup.Search(ref odc, field.group.vag_codice, ref field))
				{
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
				}

				// Il gruppo è stato aggiornato
				if (objReturn.Data == null)
				{
					objReturn.Data = new List<VariantiGroup>();
				}
				objReturn.Data.Add(field);

				// Messaggio di ritorno
				objReturn.RecordsTotal++;

			}
			catch (RsaException rsaex)
			{
				// Messaggio di "errore" gestito
				RsaResponse objError = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
			}
			catch (OdbcException odbcex)
			{
				// Messaggio di "errore" database
				int odbcErrorCode = 0;
				if (odbcex.Errors.Count > 0)
				{
					odbcErrorCode = odbcex.Errors[0].NativeError;
				}
				RsaResponse objError = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcErrorCode, odbcex.Message, odbcex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
			}
			catch (HttpResponseException httpex)
			{
				// Altri messaggi di "eccezione" o di "errori"
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception generalex)
			{
				// Messaggio di "errore" generico
				RsaResponse objError = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generalex.Message, generalex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
			}

			// Restituisce il valore
			return objReturn;
		}

		/// <summary>
		/// Cancellazione di un record specificato
		/// </summary>
		/// <param name="id">Id del record da cancellare</param>
		public void Delete(int id)
		{
			// Variabili locali
			try
			{
				// Lettura del campo
				VariantiGroup field = new VariantiGroup();
				OdbcCommand odcWrite = null;
				// Looking the id up first turns a missing group into a 404 before any delete is
				// attempted. It also supplies the full record the delete write receives.
				if (!VariantiGroup.Search(ref odcWrite, id, ref field))
				{
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
				}

				// Cancella il record
				object objDummy = null;
				DbUtils.SqlWrite<VariantiGroup, object>(VariantiGroup.Write, DbMessage.DB_DELETE, ref field, ref objDummy);
			}
			catch (RsaException rsaex)
			{
				// CancelErr becomes 403. Every other RsaException stays a 500.
				if (rsaex.ErrorCode == RsaException.CancelErr)
				{
					RsaResponse objError = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
					throw CreateHttpResponseException(HttpStatusCode.Forbidden, objError);

                }
                else
                {
					RsaResponse objError = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace());
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
				}
			}
			catch (OdbcException odbcex)
			{
				// Messaggio di "errore" database
				int odbcErrorCode = 0;
				if (odbcex.Errors.Count > 0)
				{
					odbcErrorCode = odbcex.Errors[0].NativeError;
				}
				RsaResponse objError = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcErrorCode, odbcex.Message, odbcex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
			}
			catch (HttpResponseException httpex)
			{
				// Altri messaggi di "eccezione" o di "errori"
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception generalex)
			{
				// Messaggio di "errore" generico
				RsaResponse objError = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, generalex.Message, generalex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, objError);
			}
		}
	}
	#endregion snippet_1

}
