/*
 * Serves the sales endpoints under vendite/ over ODBC. Search looks up one article by code or
 * barcode and builds a ready-to-use sales row from it. The row combines the article record, its
 * price-list entry, the costs of the five most recent matching movements, and the depot's stock
 * figures. The two widget methods each run a single aggregate query on the movement history. Both
 * return current revenue, comparison revenue and percentage deviations. Every method opens its own
 * connection and maps failures to HTTP 500 responses built from RsaResponse.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;

namespace FacileWebApiService.Controller
{
	/// <summary>
	/// Endpoint to deal with: vendite/...
	/// </summary>
	[EnableCors(origins: "*", headers: "*", methods: "*")]
	public class VenditeController : RsaApiController
	{
		#region SEARCH LINES

		/// <summary>
		/// Recupera informazioni per un articolo nell'ambito di una vendita/visualizzazione sospeso
		/// </summary>
		/// <param name="coddep">Deposito di riferimento</param>
		/// <param name="codlis">Listino da utilizzare per i prezzi</param>
		/// <param name="codart">Ana_codice oppure barcode da ricercare</param>
		/// <param name="codcli">Codice cliente selezionato</param>
		/// <param name="tipoven">Tipologia di documento</param>
		/// <returns></returns>
		[HttpGet]
		[Route("api/vendite/search/{coddep}/{codlis}/{codart}/{codcli}")]
		[Route("api/vendite/search/{coddep}/{codlis}/{codart}/{codcli}/{tipoven}")]
		public FacileJson<FatRowDb> Search(int coddep, int codlis, string codart, int codcli, int tipoven = 0)
		{
			#region Definizioni

			// This check runs before the try block, so its BadRequest response reaches the client
			// directly and is not logged by the HttpResponseException handler below.
			if (string.IsNullOrWhiteSpace(codart))
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}

			#endregion

			#region Init

			try
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					// One command object is passed by ref to every helper, so all lookups in this
					// request share the same connection and command.
					OdbcCommand cmd = new OdbcCommand { Connection = conn };

					FacileJson<FatRowDb> json = new FacileJson<FatRowDb>();

					ArtAnagDb anagArt = new ArtAnagDb();
					// When no article matches, the method skips the block below and returns the
					// json with no rows added and RecordsTotal unchanged.
					bool result = ArtAnagDb.Search(ref cmd, codart, ref anagArt, true, false);
					if (result)
					{
						ListiniDb listino = new ListiniDb();
						// The return value is not checked, so the price and discount fields take
						// whatever listino holds after Search.
						ListiniDb.Search(ref cmd, anagArt.ana_codice, codlis, ref listino);

						FatRowDb row = new FatRowDb();

						#region Campi

						row.rig_dep = coddep;
						row.rig_art = anagArt.ana_codice;
						row.rig_newdes = anagArt.ana_desc1;
						// A second description line is appended after a CRLF only when it has
						// visible text. An article with an empty ana_desc2 keeps a single-line
						// description.
						if (!string.IsNullOrWhiteSpace(anagArt.ana_desc2))
						{
							row.rig_newdes += "\r\n" + anagArt.ana_desc2;
						}
						row.rig_iva = anagArt.ana_iva;
						row.iva_desc = anagArt.iva_desc;

						row.rig_mis = anagArt.ana_mis;
						row.mis_desc = anagArt.mis_desc;

						row.rig_prezzo = listino.lis_prezzo;
						row.rig_sconto1 = listino.lis_sco1;
						row.rig_sconto2 = listino.lis_sco2;
						row.rig_sconto3 = listino.lis_sco3;
						row.rig_sconto4 = listino.lis_sco4;
						row.rig_sconto5 = listino.lis_sco5;
						row.rig_sconto6 = listino.lis_sco6;
						row.rig_sconto7 = listino.lis_sco7;

						row.rig_iva_inclusa = anagArt.ana_iva_inclusa;

						// The row starts as one unit with both coefficients at 1, ready for the
						// client to edit.
						row.rig_qta = 1;

						row.rig_peso = anagArt.ana_peso;
						row.rig_peso_mis = anagArt.ana_peso_mis;

						row.rig_coef_mol = 1;
						row.rig_coef_mol2 = 1;

						#endregion

						#region Storico

						// Counts the history rows read. Only positions 0 to 4 are copied into the
						// row, so with the date-descending order these are the five newest
						// movements.
						int indice = 0;

						string sqlStorico = @"
						SELECT *
						FROM admin.storico1
						WHERE mov_codice = :codart AND mov_dep = :coddep AND mov_tipo = :tipo AND mov_rel = :rel AND mov_cli_for = :codcli
						ORDER BY mov_data DESC";

						// A zero customer code turns the equality into mov_cli_for >= 0, so the
						// history covers movements for any customer code of zero or above instead
						// of one customer.
						if (codcli == 0)
						{
							sqlStorico = sqlStorico.Replace("mov_cli_for = :codcli", "mov_cli_for >= :codcli");
						}

						cmd.CommandText = DbUtils.QueryAdapt(sqlStorico, 5, 0);
						// The helper lookups above received the same command, so old parameters
						// are cleared first. The new ones are then added in the order their
						// placeholders appear in the query text.
						cmd.Parameters.Clear();
						// A null article code is sent as DBNull rather than as a CLR null.
						// mov_tipo and mov_rel are fixed at 1 and 0 for this lookup.
						cmd.Parameters.Add("codart", OdbcType.VarChar).Value = (object)anagArt.ana_codice ?? DBNull.Value;
						cmd.Parameters.Add("coddep", OdbcType.Int).Value = coddep;
						cmd.Parameters.Add("tipo", OdbcType.Int).Value = 1;
						cmd.Parameters.Add("rel", OdbcType.Int).Value = 0;
						cmd.Parameters.Add("codcli", OdbcType.Int).Value = codcli;

						OdbcDataReader rs = cmd.ExecuteReader();
						// Every matching row is read and recalculated, but any row after the fifth
						// only increments indice.
						while (rs.Read())
						{
							MovimentiDb movimenti = new MovimentiDb();
							DbUtils.SqlRead(ref rs, ref movimenti, MovimentiDb.GetJoinExcludeFields());
							// Recalc turns the movement into the unit cost stored in the price_N
							// slot next to its date.
							double costo = MovimentiDb.Recalc(ref movimenti, true);

							switch (indice)
							{
								case 0:
									row.data_0 = movimenti.mov_data;
									row.price_0 = costo;
									break;
								case 1:
									row.data_1 = movimenti.mov_data;
									row.price_1 = costo;
									break;
								case 2:
									row.data_2 = movimenti.mov_data;
									row.price_2 = costo;
									break;
								case 3:
									row.data_3 = movimenti.mov_data;
									row.price_3 = costo;
									break;
								case 4:
									row.data_4 = movimenti.mov_data;
									row.price_4 = costo;
									break;
							}

							indice++;
						}
						// The reader is closed before the shared command is reused for the stock
						// lookups.
						rs.Close();

						#endregion

						#region Giacenze

						// Stock is counted for the requested depot only, across the sections that
						// LoadSezArray puts into sezs, for the fiscal year set in the company
						// options.
						List<int> deps = new List<int> {coddep};
						List<int> sezs = new List<int>();
						SezioniDb.LoadSezArray(ref cmd, ref sezs);
						ArtCounterDb g = ArtCounterDb.GetArtCounter(ref cmd, anagArt.ana_codice, DbUtils.GetImpoOptions().dit_anno, deps, sezs, 0, 0);

						row.esistenza = g.aco_esist_attuale;
						// Availability is stock minus customer orders minus committed quantity.
						// For example, 10 in stock, 3 ordered and 2 committed give 5. The result
						// can go negative.
						row.disponibilita = g.aco_esist_attuale - g.aco_qta_ord_cli - g.aco_qta_impegnata;

						#endregion

						#region Response

						if (json.Data == null)
						{
							json.Data = new List<FatRowDb>();
						}
						// At most one row is added, because one article is looked up per call.
						json.Data.Add(row);
						json.RecordsTotal++;

						#endregion
					}

					conn.Close();

					return json;
				}
			}
			catch (RsaException rsaEx)
			{
				#region RsaException

				RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);

				#endregion
			}
			catch (OdbcException dbEx)
			{
				#region OdbcException

				int errorCode = 0;
				// The first ODBC error supplies the native error code. When the error list is
				// empty, the response carries 0.
				if (dbEx.Errors.Count > 0)
					errorCode = dbEx.Errors[0].NativeError;

				RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errorCode, dbEx.Message, dbEx.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);

				#endregion
			}
			catch (HttpResponseException httpEx)
			{
				#region HttpResponseException

				// An HttpResponseException already carries its status and body, so it is only
				// logged and rethrown unchanged, not wrapped into a 500.
				Log.Error("Generata HttpResponseException non gestita : " + httpEx.GetType().FullName + ": " + httpEx.Message + "\n" + httpEx.StackTrace + "\n\n");
				throw;

				#endregion
			}
			catch (Exception ex)
			{
				#region Exception

				// Any other failure becomes a generic 500 with code 0 and the exception's message
				// and stack trace.
				RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);

				#endregion
			}

			#endregion
		}
		#endregion


		#region METODI PER I WIDGET SULLA HOMEPAGE

		/// <summary>
		/// Recupera per la homepage: fatturato corrente, fatturato dello stesso periodo nell'anno precedente. Restituisce anche la %
		/// di scostamento per il mese precedente
		/// /// </summary>
		[HttpGet]
		public FacileJson<FatturatoMensileWidget> FatturatoMensileWidget()
		{
			FacileJson<FatturatoMensileWidget> json = new FacileJson<FatturatoMensileWidget>();

			DateTime adesso = DateTime.Now;
			// The three windows are: the current month from day 1 to now; the same month a year
			// back, up to today's day (pdp2 to pdp3); and that whole month a year back (pdp2 to
			// temp). On day 15 of month 3, temp goes from day 1 of month 4 a year back to day 31
			// of month 3. For December it goes from 1 January of this year back to 31 December.
			DateTime pdp1 = new DateTime(adesso.Year, adesso.Month, 1, 0, 0, 0);
			DateTime pdp2 = new DateTime(adesso.Year - 1, adesso.Month, 1, 0, 0, 0);
			DateTime pdp3 = adesso.Date.AddYears(-1);

			// primo giorno del mese successivo, nell'anno precedente
			DateTime temp = adesso.Month != 12 ? new DateTime(adesso.Year - 1, adesso.Month + 1, 1, 0, 0, 0) : new DateTime(adesso.Year, 1, 1, 0, 0, 0);

			// ultimo giorno del mese corrente, nell'anno precedente
			temp = temp.AddDays(-1);

			try
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();

					OdbcCommand cmd = new OdbcCommand
					{
						Connection = conn,
						CommandText = @"
					SELECT 
					SUM(CASE 
						WHEN mov_data >= ? AND mov_data <= ? THEN (cau_vvenduto_1 - cau_vvenduto_2) * mov_totale
						ELSE 0.0
					END) AS tot_periodo_cor,
					SUM(CASE 
						WHEN mov_data >= ? AND mov_data <= ? THEN (cau_vvenduto_1 -cau_vvenduto_2) *mov_totale
						ELSE 0.0
					END) AS tot_periodo_pre,
					SUM(CASE
						WHEN mov_data >= ? AND mov_data <= ? THEN (cau_vvenduto_1 -cau_vvenduto_2) *mov_totale
						ELSE 0.0
					END) AS tot_mese_pre
					FROM admin.storico1
					JOIN admin.caumaga1 ON mov_cau = cau_codice AND cau_ven_flag <> 0
					LEFT JOIN admin.artanag ON mov_codice = ana_codice
					LEFT JOIN admin.clienti1 ON mov_cli_for = cli_codice AND mov_rel = 0
					WHERE (mov_data BETWEEN ? AND ? OR mov_data BETWEEN ? AND ?) AND ana_esc_statistiche = ? AND (cli_codice = 0 OR cli_codice IS NULL OR cli_esc_fat = 0)"
					};
					// The placeholders are plain question marks, so values bind by position and
					// the names given here are not used for matching. The list must follow the
					// order of the ? marks in the SQL.
					cmd.Parameters.Clear();
					// p0–p1 bound the current period, p2–p3 the same period a year back, and p4–p5
					// the whole month a year back. p6–p9 repeat the current and year-back windows
					// for the WHERE filter.
					cmd.Parameters.Add("@p0", OdbcType.Date).Value = pdp1;
					cmd.Parameters.Add("@p1", OdbcType.Date).Value = adesso;
					cmd.Parameters.Add("@p2", OdbcType.Date).Value = pdp2;
					cmd.Parameters.Add("@p3", OdbcType.Date).Value = pdp3;
					cmd.Parameters.Add("@p4", OdbcType.Date).Value = pdp2;
					cmd.Parameters.Add("@p5", OdbcType.Date).Value = temp;
					cmd.Parameters.Add("@p6", OdbcType.Date).Value = pdp1;
					cmd.Parameters.Add("@p7", OdbcType.Date).Value = adesso;
					cmd.Parameters.Add("@p8", OdbcType.Date).Value = pdp2;
					cmd.Parameters.Add("@p9", OdbcType.Date).Value = temp;
					// The article filter compares a left-joined column with false. A movement
					// without a matching article therefore has NULL there and is excluded from all
					// three totals.
					cmd.Parameters.Add("@esc", OdbcType.Bit).Value = false;

					OdbcDataReader rs = cmd.ExecuteReader();
					// An aggregate query without GROUP BY yields exactly one row, so the loop adds
					// a single widget row.
					while (rs.Read())
					{
						FatturatoMensileWidget row = new FatturatoMensileWidget();
						// A SUM is NULL when no movement falls in the filtered windows. The
						// matching field is then left as the model initialises it.
						if (!rs.IsDBNull(rs.GetOrdinal("tot_periodo_cor")))
						{
							row.tot_periodo_cor = Math.Round(rs.GetDouble(rs.GetOrdinal("tot_periodo_cor")), 2, MidpointRounding.AwayFromZero);
						}
						if (!rs.IsDBNull(rs.GetOrdinal("tot_periodo_pre")))
						{
							row.tot_periodo_pre = Math.Round(rs.GetDouble(rs.GetOrdinal("tot_periodo_pre")), 2, MidpointRounding.AwayFromZero);
						}
						if (!rs.IsDBNull(rs.GetOrdinal("tot_mese_pre")))
						{
							row.tot_mese_pre = Math.Round(rs.GetDouble(rs.GetOrdinal("tot_mese_pre")), 2, MidpointRounding.AwayFromZero);
						}

						// A near-zero base would make the division meaningless, so the deviation
						// is reported as a flat 100 instead. With a current total of 1100 against
						// 1000, perc_per is 10.
						if (Math.Abs(row.tot_periodo_pre) > 0.00001)
						{
							row.perc_per = Math.Round(((100.0 * (row.tot_periodo_cor - row.tot_periodo_pre)) / row.tot_periodo_pre), 2, MidpointRounding.AwayFromZero);
						}
						else
						{
							row.perc_per = 100.0;
						}

						if (Math.Abs(row.tot_mese_pre) > 0.00001)
						{
							// Unlike perc_per, this value is offset by 100, so it reads as the
							// current total expressed as a percentage of the base. For example,
							// 1100 against 1000 gives 110, and 900 against 1000 gives 90.
							row.perc_mese = 100 + Math.Round(((100.0 * (row.tot_periodo_cor - row.tot_mese_pre)) / row.tot_mese_pre), 2, MidpointRounding.AwayFromZero);
						}
						else
						{
							row.perc_mese = 100.0;
						}

						if (json.Data == null)
						{
							json.Data = new List<FatturatoMensileWidget>();
						}
						json.Data.Add(row);
						json.RecordsTotal++;
					}
					rs.Close();

					conn.Close();
				}
			}
			catch (RsaException rsaEx)
			{
				#region RsaException

				RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);

				#endregion
			}
			catch (OdbcException dbEx)
			{
				#region OdbcException

				int errorCode = 0;
				if (dbEx.Errors.Count > 0)
					errorCode = dbEx.Errors[0].NativeError;

				RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errorCode, dbEx.Message, dbEx.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);

				#endregion
			}
			catch (HttpResponseException httpEx)
			{
				#region HttpResponseException

				Log.Error("Generata HttpResponseException non gestita : " + httpEx.GetType().FullName + ": " + httpEx.Message + "\n" + httpEx.StackTrace + "\n\n");
				throw;

				#endregion
			}
			catch (Exception ex)
			{
				#region Exception

				RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);

				#endregion
			}

			// Reached only when no exception was thrown. The json then holds the single aggregate
			// row built above.
			return json;
		}

		/// <summary>
		/// Recupera per la homepage: fatturato dall'inizio dell'anno corrente, fatturato dello stesso periodo nell'anno precedente. Restituisce anche la %
		/// di scostamento per il mese precedente
		/// /// </summary>
		[HttpGet]
		public FacileJson<FatturatoMensileWidget> FatturatoAnnualeWidget()
		{
			FacileJson<FatturatoMensileWidget> json = new FacileJson<FatturatoMensileWidget>();

			DateTime adesso = DateTime.Now;
			// The windows here are year-to-date: from 1 January of this year to now, and from 1
			// January of last year to the same day of last year. The third runs from 1 January of
			// last year to the end of the current month a year back.
			DateTime pdp1 = new DateTime(adesso.Year, 1, 1, 0, 0, 0);
			DateTime pdp2 = new DateTime(adesso.Year - 1, 1, 1, 0, 0, 0);
			DateTime pdp3 = adesso.Date.AddYears(-1);

			// primo giorno del mese successivo, nell'anno precedente
			DateTime temp = adesso.Month != 12 ? new DateTime(adesso.Year - 1, adesso.Month + 1, 1, 0, 0, 0) : new DateTime(adesso.Year, 1, 1, 0, 0, 0);

			// ultimo giorno del mese corrente, nell'anno precedente
			temp = temp.AddDays(-1);

			try
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();

					OdbcCommand cmd = new OdbcCommand
					{
						Connection = conn,
						CommandText = @"
					SELECT 
					SUM(CASE 
						WHEN mov_data >= ? AND mov_data <= ? THEN (cau_vvenduto_1 - cau_vvenduto_2) * mov_totale
						ELSE 0.0
					END) AS tot_periodo_cor,
					SUM(CASE 
						WHEN mov_data >= ? AND mov_data <= ? THEN (cau_vvenduto_1 -cau_vvenduto_2) *mov_totale
						ELSE 0.0
					END) AS tot_periodo_pre,
					SUM(CASE
						WHEN mov_data >= ? AND mov_data <= ? THEN (cau_vvenduto_1 -cau_vvenduto_2) *mov_totale
						ELSE 0.0
					END) AS tot_mese_pre
					FROM admin.storico1
					JOIN admin.caumaga1 ON mov_cau = cau_codice AND cau_ven_flag <> 0
					LEFT JOIN admin.artanag ON mov_codice = ana_codice
					LEFT JOIN admin.clienti1 ON mov_cli_for = cli_codice AND mov_rel = 0
					WHERE (mov_data BETWEEN ? AND ? OR mov_data BETWEEN ? AND ?) AND ana_esc_statistiche = ? AND (cli_codice = 0 OR cli_codice IS NULL OR cli_esc_fat = 0)"
					};
					cmd.Parameters.Clear();
					// Same positional order as in the monthly widget: current window, year-back
					// window, wider year-back window, then the two WHERE ranges and the exclusion
					// flag.
					cmd.Parameters.Add("@p0", OdbcType.Date).Value = pdp1;
					cmd.Parameters.Add("@p1", OdbcType.Date).Value = adesso;
					cmd.Parameters.Add("@p2", OdbcType.Date).Value = pdp2;
					cmd.Parameters.Add("@p3", OdbcType.Date).Value = pdp3;
					cmd.Parameters.Add("@p4", OdbcType.Date).Value = pdp2;
					cmd.Parameters.Add("@p5", OdbcType.Date).Value = temp;
					cmd.Parameters.Add("@p6", OdbcType.Date).Value = pdp1;
					cmd.Parameters.Add("@p7", OdbcType.Date).Value = adesso;
					cmd.Parameters.Add("@p8", OdbcType.Date).Value = pdp2;
					cmd.Parameters.Add("@p9", OdbcType.Date).Value = temp;
					cmd.Parameters.Add("@esc", OdbcType.Bit).Value = false;

					OdbcDataReader rs = cmd.ExecuteReader();
					while (rs.Read())
					{
						FatturatoMensileWidget row = new FatturatoMensileWidget();
						if (!rs.IsDBNull(rs.GetOrdinal("tot_periodo_cor")))
						{
							row.tot_periodo_cor = Math.Round(rs.GetDouble(rs.GetOrdinal("tot_periodo_cor")), 2, MidpointRounding.AwayFromZero);
						}
						if (!rs.IsDBNull(rs.GetOrdinal("tot_periodo_pre")))
						{
							row.tot_periodo_pre = Math.Round(rs.GetDouble(rs.GetOrdinal("tot_periodo_pre")), 2, MidpointRounding.AwayFromZero);
						}
						if (!rs.IsDBNull(rs.GetOrdinal("tot_mese_pre")))
						{
							row.tot_mese_pre = Math.Round(rs.GetDouble(rs.GetOrdinal("tot_mese_pre")), 2, MidpointRounding.AwayFromZero);
						}

						if (Math.Abs(row.tot_periodo_pre) > 0.00001)
						{
							// The deviation is the percentage change of year-to-date revenue over
							// last year's matching stretch. A base of 0 gives a flat 100.
							row.perc_per = Math.Round(((100.0 * (row.tot_periodo_cor - row.tot_periodo_pre)) / row.tot_periodo_pre), 2, MidpointRounding.AwayFromZero);
						}
						else
						{
							row.perc_per = 100.0;
						}

						if (Math.Abs(row.tot_mese_pre) > 0.00001)
						{
							// Compares year-to-date revenue with last year's total from January
							// through the end of the current month. The offset of 100 works the
							// same way as in the monthly widget.
							row.perc_mese = 100 + Math.Round(((100.0 * (row.tot_periodo_cor - row.tot_mese_pre)) / row.tot_mese_pre), 2, MidpointRounding.AwayFromZero);
						}
						else
						{
							row.perc_mese = 100.0;
						}

						if (json.Data == null)
						{
							json.Data = new List<FatturatoMensileWidget>();
						}
						json.Data.Add(row);
						json.RecordsTotal++;
					}
					rs.Close();

					conn.Close();
				}
			}
			catch (RsaException rsaEx)
			{
				#region RsaException

				RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);

				#endregion
			}
			catch (OdbcException dbEx)
			{
				#region OdbcException

				int errorCode = 0;
				if (dbEx.Errors.Count > 0)
					errorCode = dbEx.Errors[0].NativeError;

				RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errorCode, dbEx.Message, dbEx.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);

				#endregion
			}
			catch (HttpResponseException httpEx)
			{
				#region HttpResponseException

				Log.Error("Generata HttpResponseException non gestita : " + httpEx.GetType().FullName + ": " + httpEx.Message + "\n" + httpEx.StackTrace + "\n\n");
				throw;

				#endregion
			}
			catch (Exception ex)
			{
				#region Exception

				RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);

				#endregion
			}

			// Returned only after the query succeeded. Any failure has already been turned into an
			// HTTP response exception.
			return json;
		}
		#endregion
	}
}
