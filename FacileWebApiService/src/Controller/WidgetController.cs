/*
 * Serves read-only HTTP GET endpoints that run aggregate SQL over ODBC and return the results as
 * FacileJson or GenericJson envelopes. Each endpoint opens its own OdbcConnection from
 * DbUtils.GetConnectionString, builds one OdbcCommand, and reuses it for every query it runs. Each
 * reader is closed before the next ExecuteReader on that connection. Settings such as the working
 * year, deposit and price list come from DbUtils.GetImpoOptions on each use, and some SQL text
 * varies with the database type from DbUtils.GetStartupOptions. Failures go through the same four
 * catch blocks, which turn them into HTTP 500 responses carrying an RsaResponse.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Dynamic;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
	/// <summary>
	/// API Extension widget class
	/// </summary>
	[EnableCors("*", "*", "*")]
	public class WidgetController : RsaApiController
	{
		/// <summary>
		/// Returns one record per register with movement counts for the working year (dit_anno),
		/// then a second pass attaches to each register its quantities per EER code plus a final
		/// "TOTALE" row. Rectified and cancelled movements (rcs_rettificato, rcs_annullato) are
		/// left out of both passes.
		/// </summary>
		[HttpGet] // api/widget/movimenti-registri
		[Route("api/widget/movimenti-registri")]
		public FacileJson<MovimentiRegistri> MovimentiRegistri()
		{
			try
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(DbUtils.FREE_ARCH_ID)))
				{
					FacileJson<MovimentiRegistri> instance = new FacileJson<MovimentiRegistri>();

					string query;
					// The two query texts compute the same columns; only the non-FairCom text adds
					// ::INTEGER casts, so the counts come back as integers there. COUNT(CASE WHEN
					// cond THEN 1 END) counts only rows where cond holds, because the CASE yields
					// NULL otherwise and COUNT skips NULLs. Example: three rows with transaction
					// ids '', 'X', 'Y' and esito 0, 0, 2 give mov_tot 3, mov_non_inviati 1,
					// mov_inviati 2, mov_in_attesa 1 and mov_accettati 1. A row with a NULL
					// transaction id is in mov_tot but in neither the sent nor the unsent count.
					if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB)
						query = @"
						SELECT rre_identificativo, rre_descrizione, COUNT(*) AS mov_tot ,
								COUNT(CASE WHEN rcs_transaction_id = '' THEN 1 END) AS mov_non_inviati,
								COUNT(CASE WHEN rcs_transaction_id <> '' THEN 1 END) AS mov_inviati,
								COUNT(CASE WHEN rcs_transaction_id <> '' AND rcs_esito = 0 THEN 1 END) AS mov_in_attesa,
								COUNT(CASE WHEN rcs_esito = 2 THEN 1 END) AS mov_accettati,
								COUNT(CASE WHEN rcs_esito = 1 THEN 1 END) AS mov_respinti
						FROM admin.regcarsca
						INNER JOIN admin.registri_rentri ON rcs_registro = rre_identificativo
						WHERE rcs_anno = ? AND rcs_rettificato = 0 AND rcs_annullato = 0
						GROUP BY rre_identificativo, rre_descrizione
						ORDER BY rre_identificativo, rre_descrizione";
					else
						query = @"
						SELECT rre_identificativo, rre_descrizione, COUNT(*)::INTEGER AS mov_tot,
								COUNT(CASE WHEN rcs_transaction_id = '' THEN 1 END)::INTEGER AS mov_non_inviati,
								COUNT(CASE WHEN rcs_transaction_id <> '' THEN 1 END)::INTEGER AS mov_inviati,
								COUNT(CASE WHEN rcs_transaction_id <> '' AND rcs_esito = 0 THEN 1 END)::INTEGER AS mov_in_attesa,
								COUNT(CASE WHEN rcs_esito = 2 THEN 1 END)::INTEGER AS mov_accettati,
								COUNT(CASE WHEN rcs_esito = 1 THEN 1 END)::INTEGER AS mov_respinti
						FROM admin.regcarsca
						INNER JOIN admin.registri_rentri ON rcs_registro = rre_identificativo
						WHERE rcs_anno = ? AND rcs_rettificato = 0 AND rcs_annullato = 0
						GROUP BY rre_identificativo, rre_descrizione
						ORDER BY rre_identificativo, rre_descrizione";

					// Recupero movimenti per registro
					conn.Open();

					// The detail queries below reuse this command. CommandTimeout is in seconds,
					// so 3600 allows one hour per query.
					OdbcCommand cmd = new OdbcCommand { Connection = conn };
					cmd.CommandTimeout = 3600;
					cmd.CommandText = DbUtils.QueryAdapt(query);
					cmd.Parameters.Clear();
					// ODBC binds '?' markers by position, so the parameter name is ignored and
					// only the order of Add calls matters.
					cmd.Parameters.Add("anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;

					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						// details_list is not a column of this result; it is filled by the second
						// pass, so SqlRead is told to skip it.
						List<string> exclude_fields = new List<string>() { "details_list" };
						MovimentiRegistri rec = new MovimentiRegistri();
						DbUtils.SqlRead(ref reader, ref rec, exclude_fields);
						// Data stays null when the year has no movements. The detail pass is then
						// skipped and the caller receives a null Data.
						if (instance.Data == null)
							instance.Data = new List<MovimentiRegistri>();
						instance.Data.Add(rec);
					}
					// The reader must be closed before the same connection can execute the next
					// command.
					reader.Close();

					// Recupero dettaglio per registro
					if (instance.Data != null)
					{
						// Runs one detail query per register. The cost grows with the number of
						// registers returned above.
						foreach (var mr in instance.Data)
						{
							// qta_car sums quantities for cop_id up to 4 and for 8 and 9, qta_sca
							// sums them for cop_id above 4, and qta_dst sums rcs_peso_verificato
							// for 6 and 9. COALESCE turns an empty sum into 0. Example: a single
							// cop_id 9 row with quantity 10 and verified weight 9.5 adds 10 to
							// qta_car, 10 to qta_sca and 9.5 to qta_dst.
							query = @"
							SELECT rcs_eer AS eer_id, eer_code,
								COALESCE(SUM(CASE WHEN cop_id <= 4 OR cop_id = 8 OR cop_id = 9 THEN rcs_quantita END), 0) AS qta_car,
								COALESCE(SUM(CASE WHEN cop_id > 4 THEN rcs_quantita END), 0) AS qta_sca,
								COALESCE(SUM(CASE WHEN cop_id = 6 OR cop_id = 9 THEN rcs_peso_verificato END), 0) AS qta_dst
							FROM admin.regcarsca
							INNER JOIN admin.codici_eer ON rcs_eer = eer_id
							INNER JOIN admin.cauoperaz ON rcs_cop = cop_id
							WHERE rcs_rettificato = 0 AND rcs_annullato = 0 AND rcs_anno = ? AND rcs_registro = ?
							GROUP BY rcs_eer, eer_code";
							cmd.CommandText = DbUtils.QueryAdapt(query);
							cmd.Parameters.Clear();
							cmd.Parameters.Add("anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
							// A null register id is sent as DBNull. In SQL, rcs_registro = NULL
							// matches nothing, so such a register gets no detail rows.
							cmd.Parameters.Add("registro", OdbcType.VarChar).Value = (object)mr.rre_identificativo ?? DBNull.Value;

							// Aggiunge il dettaglio totale
							MovimentiRegistroDetails det_totals = new MovimentiRegistroDetails();
							// A synthetic row with eer_id 0 and code "TOTALE" accumulates the sums
							// of every detail row read for this register.
							det_totals.eer_id = 0;
							det_totals.eer_code = "TOTALE";
							det_totals.qta_car = 0.0;
							det_totals.qta_sca = 0.0;
							det_totals.qta_dst = 0.0;

							reader = cmd.ExecuteReader();
							while (reader.Read())
							{
								MovimentiRegistroDetails det = new MovimentiRegistroDetails();
								DbUtils.SqlRead(ref reader, ref det);
								// Running totals. Example: EER rows with qta_car 5.0 and 3.5 leave
								// 8.5 in the TOTALE row.
								det_totals.qta_car += det.qta_car;
								det_totals.qta_sca += det.qta_sca;
								det_totals.qta_dst += det.qta_dst;
								if (mr.details_list == null)
									mr.details_list = new List<MovimentiRegistroDetails>();
								mr.details_list.Add(det);
							}
							reader.Close();
							// The total is appended after the loop, so it is always the last
							// element of the register's details_list.
							mr.details_list.Add(det_totals);
						}
					}
					conn.Close();

					// Returning inside the using block still disposes the connection.
					return instance;
				}
			}
			catch (RsaException ex)
			{
				// Only exceptions from the try body reach these handlers; an exception thrown
				// inside one catch is not caught by the sibling catches. An RsaException carries
				// its own error code and stack trace into the RsaResponse.
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
					ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				// The native code of the first ODBC error is reported; 0 is used when the
				// exception lists no errors.
				int errCode = 0;
				if (ex.Errors.Count > 0)
					errCode = ex.Errors[0].NativeError;

				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
					errCode, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				// An HttpResponseException from the body already carries an HTTP response, so it
				// is only logged and rethrown unchanged.
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				// Any other exception becomes a generic error with code 0.
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
					0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
		}

		/// <summary>
		/// Returns counts of paper forms per block for forms whose emission year equals dit_anno.
		/// fir_annullati is counted separately, so a cancelled form also appears in whichever of
		/// the first three counts its transaction id and number put it in. A form with an empty
		/// transaction id but a non-empty number falls into none of those three.
		/// </summary>
		[HttpGet] // api/widget/fir-cartacei
		[Route("api/widget/fir-cartacei")]
		public FacileJson<FirCartaceiEmessi> FirCartacei()
		{
			try
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(DbUtils.FREE_ARCH_ID)))
				{
					FacileJson<FirCartaceiEmessi> instance = new FacileJson<FirCartaceiEmessi>();

					string query;
					// The dialects differ in how they take the year of fir_data_emissione (YEAR
					// versus DATE_PART) and in the ::INTEGER casts on the counts.
					if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB)
						query = @"
						SELECT fir_blocco, blo_descrizione, COUNT(*) AS fir_totali,
							COUNT(CASE WHEN fir_transaction_id = '' AND fir_numero = '' THEN 1 END) AS fir_da_vidimare,
							COUNT(CASE WHEN fir_transaction_id <> '' AND fir_numero = '' THEN 1 END) AS fir_in_attesa_vidimazione,
							COUNT(CASE WHEN fir_transaction_id <> '' AND fir_numero <> '' THEN 1 END) AS fir_vidimati,
							COUNT(CASE WHEN fir_annullato <> 0 THEN 1 END) AS fir_annullati
						FROM admin.fircartaceo
						INNER JOIN admin.firblocchi ON fir_blocco = blo_blocco
						WHERE YEAR(fir_data_emissione)  = ?
						GROUP BY fir_blocco, blo_descrizione
						ORDER BY fir_blocco, blo_descrizione";
					else
						query = @"
						SELECT fir_blocco, blo_descrizione, COUNT(*)::INTEGER AS fir_totali,
							COUNT(CASE WHEN fir_transaction_id = '' AND fir_numero = '' THEN 1 END)::INTEGER AS fir_da_vidimare,
							COUNT(CASE WHEN fir_transaction_id <> '' AND fir_numero = '' THEN 1 END)::INTEGER AS fir_in_attesa_vidimazione,
							COUNT(CASE WHEN fir_transaction_id <> '' AND fir_numero <> '' THEN 1 END)::INTEGER AS fir_vidimati,
							COUNT(CASE WHEN fir_annullato <> 0 THEN 1 END)::INTEGER AS fir_annullati
						FROM admin.fircartaceo
						INNER JOIN admin.firblocchi ON fir_blocco = blo_blocco
						WHERE DATE_PART('year', fir_data_emissione)  = ?
						GROUP BY fir_blocco, blo_descrizione
						ORDER BY fir_blocco, blo_descrizione";

					conn.Open();

					OdbcCommand cmd = new OdbcCommand { Connection = conn };
					cmd.CommandTimeout = 3600;
					cmd.CommandText = DbUtils.QueryAdapt(query);
					cmd.Parameters.Clear();
					// Binds the year compared with the year of fir_data_emissione, the only '?' in
					// either query text.
					cmd.Parameters.Add("anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;

					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						FirCartaceiEmessi rec = new FirCartaceiEmessi();
						DbUtils.SqlRead(ref reader, ref rec);
						if (instance.Data == null)
							instance.Data = new List<FirCartaceiEmessi>();
						instance.Data.Add(rec);
					}
					// Both the reader and the connection are closed before returning; the using
					// block would also dispose the connection.
					reader.Close();
					conn.Close();

					return instance;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
					ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int errCode = 0;
				if (ex.Errors.Count > 0)
					errCode = ex.Errors[0].NativeError;

				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
					errCode, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
					0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
		}

		/// <summary>
		/// Returns a single row with the count (num) and the sum of man_importo (totale) for
		/// enabled recurring-invoice maintenance entries with man_mese = 1 that are not yet
		/// invoiced in the current month. An aggregate with no GROUP BY always yields one row, so
		/// with no matches Data holds num 0 and a DBNull totale.
		/// </summary>
		[HttpGet]
		public GenericJson FattureRicorrenti()
		{
			GenericJson instance = new GenericJson();

			try
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(DbUtils.FREE_ARCH_ID)))
				{
					string query;
					// When dit_piva equals a fixed literal (compared by the current culture),
					// man_anno must equal the working year exactly; otherwise entries with
					// man_anno 0 also match. In both texts an entry is excluded only if
					// man_last_fat_data falls in the working year and in the server clock's
					// current month. Example: last invoiced in month 3 of the working year while
					// the clock is in month 4 means the entry is included.
					if (string.Compare(DbUtils.GetImpoOptions().dit_piva, "01674480833", StringComparison.CurrentCulture) == 0)
						query = @"
						SELECT COUNT(*) AS num, SUM(man_importo) AS totale
						FROM admin.manutenz
						JOIN admin.fatricor ON man_lic = fri_codice AND fri_enabled = 1
						WHERE man_mese = 1
						AND man_anno = ?
						AND(man_last_fat_data IS NULL OR(YEAR(man_last_fat_data) <> ? OR MONTH(man_last_fat_data) <> MONTH(Now())))";
					else
						query = @"
						SELECT COUNT(*) AS num, SUM(man_importo) AS totale
						FROM admin.manutenz
						JOIN admin.fatricor ON man_lic = fri_codice AND fri_enabled = 1
						WHERE man_mese = 1
						AND man_anno IN(0, ?)
						AND(man_last_fat_data IS NULL OR(YEAR(man_last_fat_data) <> ? OR MONTH(man_last_fat_data) <> MONTH(Now())))";

					conn.Open();

					OdbcCommand cmd = new OdbcCommand { Connection = conn };
					cmd.CommandTimeout = 3600;
					cmd.CommandText = DbUtils.QueryAdapt(query);
					cmd.Parameters.Clear();
					// Two markers need two values; the first feeds the man_anno test and the
					// second the YEAR(man_last_fat_data) test, bound in that order.
					cmd.Parameters.Add("anno_0", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
					cmd.Parameters.Add("anno_1", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;

					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						// Each row becomes an ExpandoObject keyed by column name. String values
						// are trimmed; other values, including DBNull, are stored as read.
						IDictionary<string, object> expando = new ExpandoObject();

						for (int nC = 0; nC < reader.FieldCount; nC++)
						{
							object val = reader.GetValue(nC);
							string? s_val = val as string;
							if (s_val != null)
								expando.Add(reader.GetName(nC), s_val.Trim());
							else
								expando.Add(reader.GetName(nC), val);
						}

						if (instance.Data == null)
							instance.Data = new List<ExpandoObject>();
						instance.Data.Add((ExpandoObject)expando);
						// RecordsTotal counts the rows appended to Data.
						instance.RecordsTotal++;
					}
					reader.Close();
					conn.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
					ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int errCode = 0;
				if (ex.Errors.Count > 0)
					errCode = ex.Errors[0].NativeError;

				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
					errCode, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
					0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}

			// All the catch blocks throw, so this return is reached only when the queries succeed.
			return instance;
		}

		/// <summary>
		/// Sums the unpaid deadlines of one relation, given by id: totale covers all of them,
		/// scaduto those dated before now, and scadere those from now up to a week ahead. Grouping
		/// by the same sca_relaz that the WHERE fixes yields at most one row; with no unpaid
		/// deadlines Data stays null and RecordsTotal 0.
		/// </summary>
		[HttpGet]
		public GenericJson Scadenze(short id)
		{
			GenericJson instance = new GenericJson();

			try
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(DbUtils.FREE_ARCH_ID)))
				{
					conn.Open();

					OdbcCommand cmd = new OdbcCommand { Connection = conn };
					cmd.CommandTimeout = 3600; // 1 ora
					cmd.CommandText = DbUtils.QueryAdapt(@"
						SELECT sca_relaz, 
						SUM(sca_importo) AS totale,
						SUM (CASE
							WHEN sca_data < ? THEN sca_importo
							ELSE 0.0
						END) AS scaduto,
						SUM (CASE
							WHEN sca_data >= ? AND sca_data <= ? THEN sca_importo
							ELSE 0.0
						END) AS scadere
							FROM admin.scadenze
						WHERE sca_relaz = ? AND sca_pagato = 0
						GROUP BY sca_relaz");
					cmd.Parameters.Clear();
					// The start values carry the current time of day, while the stop is midnight
					// seven days after today. If sca_data holds no time part, a deadline dated
					// today counts as overdue, and one dated on the seventh day is included in
					// scadere.
					cmd.Parameters.Add("@start0", OdbcType.DateTime).Value = DateTime.Now;
					cmd.Parameters.Add("@start1", OdbcType.DateTime).Value = DateTime.Now;
					cmd.Parameters.Add("@stop", OdbcType.DateTime).Value = DateTime.Today.AddDays(7);
					// Named markers are still bound by position: now, now, stop and relation
					// follow the order of the four '?' in the text.
					cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = id;

					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						IDictionary<string, object> expando = new ExpandoObject();

						for (int nC = 0; nC < reader.FieldCount; nC++)
						{
							object val = reader.GetValue(nC);
							string? s_val = val as string;
							if (s_val != null)
								expando.Add(reader.GetName(nC), s_val.Trim());
							else
								expando.Add(reader.GetName(nC), val);
						}

						if (instance.Data == null)
							instance.Data = new List<ExpandoObject>();
						instance.Data.Add((ExpandoObject)expando);
						instance.RecordsTotal++;
					}
					reader.Close();
					conn.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
					ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int errCode = 0;
				if (ex.Errors.Count > 0)
					errCode = ex.Errors[0].NativeError;

				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
					errCode, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
					0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}

			return instance;
		}

		/// <summary>
		/// Builds exactly one StatoNoleggio from three queries: resource totals, resources
		/// currently rented, and resources whose last rental ended without a return. All three run
		/// on one command, each after the previous reader is closed.
		/// </summary>
		[HttpGet]
		public FacileJson<StatoNoleggio> Noleggi()
		{
			FacileJson<StatoNoleggio> instance = new FacileJson<StatoNoleggio>();

			try
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(DbUtils.FREE_ARCH_ID)))
				{
					conn.Open();

					OdbcCommand cmd = new OdbcCommand { Connection = conn };
					cmd.CommandTimeout = 3600; // 1 ora

					// recupero totali delle risorse
					string query = @"
					SELECT ris_dep, dep_desc, ris_flotta, ris_tipologia, ris_stato, COUNT(*) AS ris_totale_risorse, SUM(ris_valore) AS ris_valore
					FROM admin.risorse
					LEFT JOIN admin.depositi ON ris_dep = dep_codice
					WHERE ris_locked = 0 AND (Now() >= ris_d_start OR ris_d_start IS NULL) AND (Now() <= ris_d_stop OR ris_d_stop IS NULL)
					GROUP BY ris_dep, dep_desc, ris_flotta, ris_tipologia, ris_stato
					";

					StatoNoleggio? data = new StatoNoleggio();

					cmd.CommandText = DbUtils.QueryAdapt(query);
					cmd.Parameters.Clear();

					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						RisorseNoleggi readedData = new RisorseNoleggi();
						DbUtils.SqlRead(ref reader, ref readedData);
						data.risorse.Add(readedData);
					}
					// The next query is built into the same command, so this reader has to be
					// closed first.
					reader.Close();

					// risorse noleggiate
					query = String.Format(@"
					SELECT nol_tipo_nolo, ris_flotta, ris_tipologia, COUNT(*) AS ris_risorse_noleggiate
					FROM admin.risnolo
					JOIN admin.risorse ON (nol_tipo_ris = ris_tipo AND nol_cod_ris = ris_codice AND ris_locked = 0)
					WHERE (MOD(nol_n_ddt_in, {0}) = 0 OR MOD(nol_n_ddt_in, {1}) = 0) AND nol_d_ddt_in IS NULL AND nol_stop >= Now()
					GROUP BY nol_tipo_nolo, ris_flotta, ris_tipologia
					", DbUtils.GetGapRegistro(), DbUtils.GetGapInterno());

					cmd.CommandText = DbUtils.QueryAdapt(query);
					cmd.Parameters.Clear();

					reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						RisorseNoleggiate readedData = new RisorseNoleggiate();
						DbUtils.SqlRead(ref reader, ref readedData);
						data.noleggiate.Add(readedData);
					}
					reader.Close();

					// mancati rientri
					if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB)
						query = String.Format(@"
						SELECT ris_flotta, ris_tipologia, COUNT(*) AS ris_mancati_rientri
						FROM admin.risorse r
						WHERE ris_codice IN (
							SELECT DISTINCT(nol_cod_ris)
							FROM admin.risnolo
							WHERE nol_tipo_ris = r.ris_tipo AND nol_cod_ris = r.ris_codice AND nol_stop < Now() 
							AND (MOD(nol_n_ddt_in, {0}) = 0 OR MOD(nol_n_ddt_in, {1}) = 0)
							AND (Mod(nol_n_ddt_out, {2}) <> 0 OR Mod(nol_n_ddt_out, {3}) <> 0)  AND nol_d_ddt_out IS NOT NULL
							AND nol_codice = (
								SELECT TOP 1 nol_codice
								FROM admin.risnolo
								WHERE nol_tipo_ris = r.ris_tipo AND nol_cod_ris = r.ris_codice
								ORDER BY nol_stop DESC
							)
						    AND nol_anno = (
								SELECT TOP 1 nol_anno
								FROM admin.risnolo
								WHERE nol_tipo_ris = r.ris_tipo AND nol_cod_ris = r.ris_codice
								ORDER BY nol_stop DESC
							)
							) AND ris_locked = 0
						GROUP BY ris_flotta, ris_tipologia
						", DbUtils.GetGapRegistro(), DbUtils.GetGapInterno(), DbUtils.GetGapRegistro(), DbUtils.GetGapInterno());
					else
						query = String.Format(@"
						SELECT ris_flotta, ris_tipologia, COUNT(*) AS ris_mancati_rientri
						FROM admin.risorse r
						WHERE ris_codice IN (
							SELECT DISTINCT(nol_cod_ris)
							FROM admin.risnolo
							WHERE nol_tipo_ris = r.ris_tipo AND nol_cod_ris = r.ris_codice AND nol_stop < Now() 
							AND (MOD(nol_n_ddt_in, {0}) = 0 OR MOD(nol_n_ddt_in, {1}) = 0)
							AND (Mod(nol_n_ddt_out, {2}) <> 0 OR Mod(nol_n_ddt_out, {3}) <> 0)  AND nol_d_ddt_out IS NOT NULL
							AND nol_codice = (
								SELECT nol_codice
								FROM admin.risnolo
								WHERE nol_tipo_ris = r.ris_tipo AND nol_cod_ris = r.ris_codice
								ORDER BY nol_stop DESC
								LIMIT 1
							)
						    AND nol_anno = (
								SELECT nol_anno
								FROM admin.risnolo
								WHERE nol_tipo_ris = r.ris_tipo AND nol_cod_ris = r.ris_codice
								ORDER BY nol_stop DESC
								LIMIT 1
							)
							) AND ris_locked = 0
						GROUP BY ris_flotta, ris_tipologia
						", DbUtils.GetGapRegistro(), DbUtils.GetGapInterno(), DbUtils.GetGapRegistro(), DbUtils.GetGapInterno());

					cmd.CommandText = DbUtils.QueryAdapt(query);
					cmd.Parameters.Clear();

					reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						MancatiRientri readedData = new MancatiRientri();
						DbUtils.SqlRead(ref reader, ref readedData);
						data.mancato_rientro.Add(readedData);
					}
					reader.Close();

					// Data always holds one element here, so RecordsTotal becomes 1 even when
					// every list is empty.
					if (instance.Data == null)
						instance.Data = new List<StatoNoleggio>();
					instance.Data.Add(data);
					instance.RecordsTotal++;
					conn.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
					ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int errCode = 0;
				if (ex.Errors.Count > 0)
					errCode = ex.Errors[0].NativeError;

				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
					errCode, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
					0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}

			return instance;
		}

		/// <summary>
		/// Returns three monthly sales series: curr for the working year Y, then lastY for Y-1 and
		/// prevY for Y-2, always in that order. The query covers 1 January of Y-2 through 31
		/// December of Y.
		/// </summary>
		[HttpGet]
		public FacileJson<VenditeMensili> VendutoUltimiTreAnni()
		{
			FacileJson<VenditeMensili> instance = new FacileJson<VenditeMensili>();

			try
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(DbUtils.FREE_ARCH_ID)))
				{
					// The range spans three calendar years; the query's GROUP BY yields at most
					// one row per (mov_anno, month).
					DateTime start = new DateTime(DbUtils.GetImpoOptions().dit_anno - 2, 1, 1);
					DateTime stop = new DateTime(DbUtils.GetImpoOptions().dit_anno, 12, 31);
					VenditeMensili curr = new VenditeMensili();
					VenditeMensili lastY = new VenditeMensili();
					VenditeMensili prevY = new VenditeMensili();

					curr.name = $"{DbUtils.GetImpoOptions().dit_anno}";
					lastY.name = $"{DbUtils.GetImpoOptions().dit_anno - 1}";
					prevY.name = $"{DbUtils.GetImpoOptions().dit_anno - 2}";

					conn.Open();

					OdbcCommand cmd = new OdbcCommand { Connection = conn };
					cmd.CommandTimeout = 3600; // 1 ora
					// Each movement adds (cau_vvenduto_1 - cau_vvenduto_2) * mov_totale. Example:
					// 1 and 0 with a total of 100 add 100; 0 and 1 subtract 100. Movements whose
					// causal fails the cau_ven_flag join get NULL factors, which COALESCE turns
					// into 0. Movements of customers flagged cli_esc_fat are excluded, while those
					// with no customer or customer 0 stay in.
					cmd.CommandText = DbUtils.QueryAdapt(@"
						SELECT mov_anno, EXTRACT(MONTH FROM mov_data) AS mov_mese, SUM(COALESCE((cau_vvenduto_1 - cau_vvenduto_2) * mov_totale, 0.0)) AS mov_venduto
						FROM admin.storico1
						LEFT JOIN admin.caumaga1 ON mov_cau = cau_codice  AND cau_ven_flag <> 0
						LEFT JOIN admin.artanag ON mov_codice = ana_codice
						LEFT JOIN admin.clienti1 ON mov_cli_for = cli_codice AND mov_rel = 0
						WHERE mov_data BETWEEN ? AND ? AND ana_esc_statistiche = ? AND (cli_codice = 0 OR cli_codice IS NULL OR cli_esc_fat = 0)
						GROUP BY mov_anno, EXTRACT(MONTH FROM mov_data)");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("start", OdbcType.Date).Value = start;
					cmd.Parameters.Add("stop", OdbcType.Date).Value = stop;
					// Compares ana_esc_statistiche with false, so only articles not excluded from
					// statistics are counted.
					cmd.Parameters.Add("esc", OdbcType.Bit).Value = false;

					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						// Rows with a NULL year, month or amount are skipped rather than filling a
						// month with a null value.
						if (!reader.IsDBNull(reader.GetOrdinal("mov_anno")) && !reader.IsDBNull(reader.GetOrdinal("mov_mese")) && !reader.IsDBNull(reader.GetOrdinal("mov_venduto")))
						{
							int mov_anno = reader.GetInt32(reader.GetOrdinal("mov_anno"));
							// EXTRACT may return a non-integer numeric type, so the month is
							// converted through GetValue instead of read with a typed getter.
							short mov_mese = Convert.ToInt16(reader.GetValue(reader.GetOrdinal("mov_mese")));
							double mov_venduto = reader.GetDouble(reader.GetOrdinal("mov_venduto"));

							// Month 1 maps to index 0. Any year other than Y or Y-1 goes to prevY.
							// Values are rounded to two decimals away from zero, so 10.125 becomes
							// 10.13. A plain assignment is enough because each (year, month)
							// arrives once.
							if (mov_anno == DbUtils.GetImpoOptions().dit_anno)
								curr.data[mov_mese - 1] = Math.Round(mov_venduto, 2, MidpointRounding.AwayFromZero);
							else if (mov_anno == DbUtils.GetImpoOptions().dit_anno - 1)
								lastY.data[mov_mese - 1] = Math.Round(mov_venduto, 2, MidpointRounding.AwayFromZero);
							else
								prevY.data[mov_mese - 1] = Math.Round(mov_venduto, 2, MidpointRounding.AwayFromZero);
						}
					}

					reader.Close();
					conn.Close();

					if (instance.Data == null)
						instance.Data = new List<VenditeMensili>();
					instance.Data.Add(curr);
					instance.Data.Add(lastY);
					instance.Data.Add(prevY);
					// Always three series; months without rows keep whatever value the data arrays
					// start with.
					instance.RecordsTotal = 3;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
					ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int errCode = 0;
				if (ex.Errors.Count > 0)
					errCode = ex.Errors[0].NativeError;

				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
					errCode, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
					0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}

			return instance;
		}

		/// <summary>
		/// Reads invoiced taxable amounts for the years Y-2 through Y, one database per year, and
		/// returns one monthly series per (year, register), ordered by year and then register. A
		/// year whose database does not exist is skipped.
		/// </summary>
		[HttpGet]
		public FacileJson<FatturatiMensili> FatturatoUltimiTreAnni()
		{
			FacileJson<FatturatiMensili> instance = new FacileJson<FatturatiMensili>();

			try
			{
				for (int anno = DbUtils.GetImpoOptions().dit_anno - 2; anno <= DbUtils.GetImpoOptions().dit_anno; anno++)
				{
					try
					{
						// The working year uses FREE_ARCH_ID; earlier years pass the year number
						// itself as the archive id to GetConnectionString.
						using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(anno == DbUtils.GetImpoOptions().dit_anno ? DbUtils.FREE_ARCH_ID : anno)))
						{
							DateTime start = new DateTime(anno, 1, 1);
							DateTime stop = new DateTime(anno, 12, 31);
							// The control-break state is reset for every year, so series never
							// span two databases.
							int curr_anno = -1;
							string curr_reg = "";
							bool first = true;
							FatturatiMensili? curr = null;

							conn.Open();

							OdbcCommand cmd = new OdbcCommand { Connection = conn };
							cmd.CommandTimeout = 3600; // 1 ora
							// Credit notes (fat_credito = 1) subtract their taxable amount.
							// Example: an invoice of 100 and a credit note of 30 in the same month
							// and register give 70. The ORDER BY on year, register and month is
							// required by the control break below; without it, rows of one
							// register could be split across several series.
							cmd.CommandText = DbUtils.QueryAdapt(@"
							SELECT fat_anno, fat_registro, EXTRACT(MONTH FROM fat_d_doc) AS fat_mese, ROUND(SUM(
							   CASE
								   WHEN fat_credito = 1 THEN -fat_totale_imponibile
									ELSE fat_totale_imponibile
								END
							), 2) AS fat_imponibile
							FROM admin.fatture2
							WHERE fat_tipo = 0 AND fat_status IN (1,3) AND fat_d_doc BETWEEN ? AND ?
							GROUP BY fat_anno, fat_registro, EXTRACT(MONTH FROM fat_d_doc)
							ORDER BY fat_anno, fat_registro, EXTRACT(MONTH FROM fat_d_doc)");
							cmd.Parameters.Clear();
							cmd.Parameters.Add("start", OdbcType.Date).Value = start;
							cmd.Parameters.Add("stop", OdbcType.Date).Value = stop;

							OdbcDataReader reader = cmd.ExecuteReader();
							while (reader.Read())
							{
								// Rows with any NULL key or amount are ignored and do not trigger
								// a series change.
								if (!reader.IsDBNull(reader.GetOrdinal("fat_anno")) && !reader.IsDBNull(reader.GetOrdinal("fat_registro")) && !reader.IsDBNull(reader.GetOrdinal("fat_mese")) && !reader.IsDBNull(reader.GetOrdinal("fat_imponibile")))
								{
									int fat_anno = reader.GetInt32(reader.GetOrdinal("fat_anno"));
									short fat_mese = Convert.ToInt16(reader.GetValue(reader.GetOrdinal("fat_mese")));
									string fat_reg = reader.GetString(reader.GetOrdinal("fat_registro"));
									double fat_imp = reader.GetDouble(reader.GetOrdinal("fat_imponibile"));

									// Control break: rows (Y,A,1), (Y,A,2), (Y,B,1) create a
									// series for A and keep it for month 2. At B the A series is
									// stored and a new series starts. The B series is stored after
									// the loop, giving two series.
									if (first)
										curr = new FatturatiMensili();
									else if (fat_anno != curr_anno || string.Compare(fat_reg, curr_reg, StringComparison.CurrentCulture) != 0)
									{
										if (instance.Data == null)
											instance.Data = new List<FatturatiMensili>();
										instance.Data.Add(curr);
										instance.RecordsTotal += 1;

										curr = new FatturatiMensili();
									}

									curr.name = $"{fat_anno}";
									curr.registro = fat_reg;
									// Month 1 maps to index 0; the amount is rounded to two
									// decimals away from zero and added to the slot's starting
									// value.
									curr.data[fat_mese - 1] += Math.Round(fat_imp, 2, MidpointRounding.AwayFromZero);

									first = false;
									curr_anno = fat_anno;
									curr_reg = fat_reg;
								}
							}

							// Stores the last open series; curr is still null when the year
							// yielded no usable rows.
							if (curr != null)
							{
								if (instance.Data == null)
									instance.Data = new List<FatturatiMensili>();
								instance.Data.Add(curr);
								instance.RecordsTotal += 1;
							}
							reader.Close();
							conn.Close();
						}
					}
					catch (OdbcException ex)
					{
						// Only a missing-database error is swallowed, which skips that year. Any
						// other ODBC error is rethrown to the outer handler and becomes a 500.
						if (!DbUtils.IsDatabaseNotExist(ex))
							throw;
					}
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
					ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int errCode = 0;
				if (ex.Errors.Count > 0)
					errCode = ex.Errors[0].NativeError;

				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
					errCode, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
					0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}

			return instance;
		}

		/// <summary>
		/// Looks up an article by code and falls back to a barcode lookup. It returns one expando
		/// with stock, availability, price-list net price, image and the promotional price from
		/// PromoRowDb.TestArtPromo. Data stays null when neither lookup matches.
		/// </summary>
		[HttpGet]
		public GenericJson InfoArticolo(string id)
		{
			// A null, empty or whitespace id is rejected with 400 before any connection is opened.
			if (String.IsNullOrWhiteSpace(id))
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

			GenericJson instance = new GenericJson();

			try
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(DbUtils.FREE_ARCH_ID)))
				{
					// ana_esistenza sums current stock for the working year and active deposit.
					// ana_disponibilita subtracts customer-ordered and committed quantities.
					// Example: 10 in stock, 3 ordered and 2 committed give 5. Either is NULL when
					// the article has no artcount rows.
					string query = @"
					SELECT a.ana_codice, a.ana_desc1, a.ana_desc2, a.ana_ult_pr_acquisto, lis_netto AS ana_listino, img_data AS ana_img,
						(
							SELECT SUM(aco_esist_attuale) FROM admin.artcount WHERE aco_anno = ? AND aco_dep = ? AND aco_codice = a.ana_codice
						) AS ana_esistenza,
						(
							SELECT SUM(aco_esist_attuale) - SUM(aco_qta_ord_cli) -SUM(aco_qta_impegnata) FROM admin.artcount WHERE aco_anno = ? AND aco_dep = ? AND aco_codice = a.ana_codice
						) AS ana_disponibilita
					FROM admin.artanag AS a
					LEFT JOIN admin.listini1 ON (a.ana_codice = lis_art AND lis_codice = ?)
					LEFT JOIN admin.artimag2 ON a.ana_codice = img_codice AND img_formato = 1
					WHERE ana_codice = ?";

					conn.Open();

					OdbcCommand cmd = new OdbcCommand { Connection = conn };
					cmd.CommandTimeout = 3600; // 1 ora
					bool artFound = false;
					IDictionary<string, object> expando = new ExpandoObject();

					cmd.CommandText = DbUtils.QueryAdapt(query, 1);
					cmd.Parameters.Clear();
					// Bound by position in the order the '?' appear: year and deposit for each
					// subquery, then the price list of the join, then the code in the WHERE.
					cmd.Parameters.Add("@anno_0", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
					cmd.Parameters.Add("@dep_0", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_dep_attivo;
					cmd.Parameters.Add("@anno_1", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
					cmd.Parameters.Add("@dep_1", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_dep_attivo;
					cmd.Parameters.Add("@listino", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_listino;
					// The code is upper-cased and trimmed, so the lookup matches only codes stored
					// in upper case.
					cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = id.ToUpper().Trim();

					OdbcDataReader reader = cmd.ExecuteReader();
					// The code expects at most one row. Each column name goes into the same
					// expando, and IDictionary.Add throws on a repeated key, which would end in
					// the generic 500 path.
					while (reader.Read())
					{
						artFound = true;

						for (int nC = 0; nC < reader.FieldCount; nC++)
						{
							object val = reader.GetValue(nC);
							string? s_val = val as string;
							if (s_val != null)
								expando.Add(reader.GetName(nC), s_val.Trim());
							else
								expando.Add(reader.GetName(nC), val);
						}
					}
					reader.Close();

					// The promo check receives the shared command by ref. The barcode step below
					// resets both CommandText and Parameters before reusing it.
					if (artFound)
					{
						// verifica se l'articolo ha attività promozionali nel periodo selezionato
						int nPricingType = 0;
						double fPromo = 0.0;
						PromoRowDb pRecord = new PromoRowDb();

						PromoRowDb.TestArtPromo(ref cmd, DbUtils.GetImpoOptions().dit_dep_attivo, id.ToUpper().Trim(),
							DateTime.Now, 0, DbUtils.GetImpoOptions().dit_listino, ref fPromo, ref nPricingType, ref pRecord);
						// ana_promo is added after the SQL columns, so it is the last key of the
						// result.
						expando.Add("ana_promo", fPromo);

						if (instance.Data == null)
							instance.Data = new List<ExpandoObject>();
						instance.Data.Add((ExpandoObject)expando);
						instance.RecordsTotal++;
					}

					// Data is still null only when the code matched nothing, so the barcode lookup
					// runs only in that case.
					if (instance.Data == null)
					{
						// non era un codice articolo, proviamo col barcode
						query = @"
						SELECT a.ana_codice, a.ana_desc1, a.ana_desc2, a.ana_ult_pr_acquisto, lis_netto AS ana_listino, img_data AS ana_img,
							(
								SELECT SUM(aco_esist_attuale) FROM admin.artcount WHERE aco_anno = ? AND aco_dep = ? AND aco_codice = a.ana_codice
							) AS ana_esistenza,
							(
								SELECT SUM(aco_esist_attuale) - SUM(aco_qta_ord_cli) -SUM(aco_qta_impegnata) FROM admin.artcount WHERE aco_anno = ? AND aco_dep = ? AND aco_codice = a.ana_codice
							) AS ana_disponibilita
						FROM admin.barcode 
						LEFT JOIN admin.artanag AS a ON bar_codart = ana_codice 
						LEFT JOIN admin.listini1 ON (a.ana_codice = lis_art AND lis_codice = ?)
						LEFT JOIN admin.artimag2 ON a.ana_codice = img_codice AND img_formato = 1
						WHERE bar_barcode = ?";
						// The expando is still empty here, because the first lookup added nothing
						// when it found no row.
						artFound = false;

						cmd.CommandText = DbUtils.QueryAdapt(query, 1);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@anno_0", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
						cmd.Parameters.Add("@dep_0", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_dep_attivo;
						cmd.Parameters.Add("@anno_1", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
						cmd.Parameters.Add("@dep_1", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_dep_attivo;
						cmd.Parameters.Add("@listino", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_listino;
						cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = id.ToUpper().Trim();

						reader = cmd.ExecuteReader();
						while (reader.Read())
						{
							artFound = true;

							for (int nC = 0; nC < reader.FieldCount; nC++)
							{
								object val = reader.GetValue(nC);
								string? s_val = val as string;
								if (s_val != null)
								{
									expando.Add(reader.GetName(nC), s_val.Trim());
									// Replaces id with the article code found through the barcode,
									// so the promo check uses the article code. If ana_codice is
									// NULL it is not a string and id keeps the barcode.
									if (String.Compare(reader.GetName(nC), "ana_codice", StringComparison.CurrentCulture) == 0)
										id = s_val.Trim();
								}
								else
									expando.Add(reader.GetName(nC), val);
							}
						}
						reader.Close();

						if (artFound)
						{
							// verifica se l'articolo ha attività promozionali nel periodo selezionato
							int nPricingType = 0;
							double fPromo = 0.0;
							PromoRowDb pRecord = new PromoRowDb();

							PromoRowDb.TestArtPromo(ref cmd, DbUtils.GetImpoOptions().dit_dep_attivo, id.ToUpper().Trim(),
								DateTime.Now, 0, DbUtils.GetImpoOptions().dit_listino, ref fPromo, ref nPricingType, ref pRecord);
							expando.Add("ana_promo", fPromo);

							if (instance.Data == null)
								instance.Data = new List<ExpandoObject>();
							instance.Data.Add((ExpandoObject)expando);
							instance.RecordsTotal++;
						}
					}

					conn.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
					ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int errCode = 0;
				if (ex.Errors.Count > 0)
					errCode = ex.Errors[0].NativeError;

				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
					errCode, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
					0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}

			return instance;
		}

		#region Widget dedicate

		/// <summary>
		/// Pages through movements of stock1 (storico1) with mov_serial &gt; 0 and articles with
		/// ana_test &lt;&gt; 0. Optional filter, search and order clauses are appended to the SQL
		/// text, and top and skip are handed to QueryAdapt. With inlinecount, RecordsTotal reports
		/// the matching total instead of the page size. With joined, descriptive columns and serial
		/// numbers are added.
		/// </summary>
		[HttpGet] // api/cyretor/macchinedaconsegnare
		[Route("api/cyretor/macchinedaconsegnare")]
		public FacileJson<MovimentiDb> MacchineDaConsegnare(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
		{
			try
			{
				// A filter flagged by SqlDangerCheck raises an RsaException inside the try, so the
				// caller gets a 500 carrying the reserved-words error.
				if (filter.SqlDangerCheck())
					throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(DbUtils.FREE_ARCH_ID)))
				{
					FacileJson<MovimentiDb> instance = new FacileJson<MovimentiDb>();
					conn.Open();

					OdbcCommand cmd = new OdbcCommand { Connection = conn };
					// The search text is upper-cased and quoted once, then reused in every LIKE
					// comparison.
					string ssearch = search.ToUpper().SqlQuote(true, true, true);
					string query;
					int count = 0;

					// The count query repeats the filter and search of the page query so the total
					// matches what paging walks through.
					if (inlinecount)
					{
						if (!joined)
							query = "SELECT COUNT(*) AS numrec FROM admin.storico1 LEFT JOIN admin.artanag ON (mov_codice = ana_codice)";
						else
							query = @"
							SELECT COUNT(*) AS numrec, cli_desc, for_desc, ana_desc1, dep_desc, dst_desc, cms_desc
							FROM admin.storico1
							LEFT JOIN admin.artanag  ON (mov_codice = ana_codice)
							LEFT JOIN admin.agenti1 ON mov_age = age_codice
							LEFT JOIN admin.misure ON mov_mis = mis_codice
							LEFT JOIN admin.depositi ON mov_dep = dep_codice
							LEFT JOIN admin.caumaga1 ON mov_cau = cau_codice
							LEFT JOIN admin.commesse ON mov_cms = cms_codice
							LEFT JOIN admin.clienti1 ON (mov_cli_for = cli_codice AND mov_rel = 0)
							LEFT JOIN admin.fornito1 ON (mov_cli_for = for_codice AND mov_rel = 1)
							LEFT JOIN admin.destina1 ON (mov_dst = dst_codice)
						";

						if (String.IsNullOrWhiteSpace(filter))
							query += " WHERE mov_serial > 0 AND ana_test <> 0";
						else
							query += " WHERE mov_serial > 0 AND ana_test <> 0 AND (" + filter + ")";

						if (!String.IsNullOrWhiteSpace(search))
						{
							// In joined mode the count is grouped by code and descriptions, so
							// search on the description columns goes into HAVING and the count
							// arrives as one row per group.
							if (joined)
							{
								query += " GROUP BY mov_codice, cli_desc, for_desc, ana_desc1, dep_desc, dst_desc, cms_desc";
								query += $" HAVING mov_codice LIKE {ssearch} OR ana_desc1 LIKE {ssearch} OR dep_desc LIKE {ssearch} OR cli_desc LIKE {ssearch} OR for_desc LIKE {ssearch} OR dst_desc LIKE {ssearch} OR cms_desc LIKE {ssearch}";
							}
							else
								query += $" AND (mov_codice LIKE {ssearch})";
						}
						else
						{
							if (joined)
							{
								query += " GROUP BY mov_codice, cli_desc, for_desc, ana_desc1, dep_desc, dst_desc, cms_desc";
							}
						}

						cmd.CommandText = DbUtils.QueryAdapt(query);
						cmd.Parameters.Clear();

						OdbcDataReader rdCount = cmd.ExecuteReader();
						while (rdCount.Read())
							count += rdCount.GetInt32(rdCount.GetOrdinal("numrec"));
						rdCount.Close();
					}

					// Replace swaps every occurrence of "movimen2" in the shared join query,
					// retargeting it at storico1.
					if (joined)
						query = MovimentiDb.GetJoinQuery().Replace("movimen2", "storico1");
					else
						query = "SELECT storico1.* FROM admin.storico1 LEFT JOIN admin.artanag ON (mov_codice = ana_codice)";

					if (String.IsNullOrWhiteSpace(filter))
						query += " WHERE mov_serial > 0 AND ana_test <> 0";
					else
						query += " WHERE mov_serial > 0 AND ana_test <> 0 AND (" + filter + ")";

					if (!String.IsNullOrWhiteSpace(search))
					{
						if (!joined)
							query += $" AND (mov_codice LIKE {ssearch})";
						else
							query += $" AND (mov_codice LIKE {ssearch} OR ana_desc1 LIKE {ssearch} OR dep_desc LIKE {ssearch} OR cli_desc LIKE {ssearch} OR for_desc LIKE {ssearch} OR dst_desc LIKE {ssearch} OR cms_desc LIKE {ssearch})";
					}

					// Only letters, digits, underscore, whitespace, commas and dots are accepted.
					// "mov_data desc, mov_serial" passes; "mov_data; x" fails and falls back to
					// ordering by mov_anno and mov_serial.
					if (String.IsNullOrWhiteSpace(orderby) || !Regex.IsMatch(orderby, @"^[\w\s,.]+$"))
						query += " ORDER BY mov_anno, mov_serial";
					else
						query += $" ORDER BY {orderby}";

					cmd.CommandText = DbUtils.QueryAdapt(query, top, skip);

					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						MovimentiDb rec = new MovimentiDb();
						// Without the join, the join-only fields are excluded from mapping; in
						// joined mode null is passed, so nothing is excluded.
						DbUtils.SqlRead(ref reader, ref rec, joined ? null : MovimentiDb.GetJoinExcludeFields());

						if (instance.Data == null)
							instance.Data = new List<MovimentiDb>();
						instance.Data.Add(rec);
						// Counts the rows of this page; replaced below by the inline count when
						// one was requested.
						instance.RecordsTotal++;
					}
					reader.Close();

					if ((instance.Data != null) & joined)
					{
						foreach (var doc in instance.Data)
						{
							// One serimov query runs per movement flagged ana_gest_seriali, keyed
							// by its year and serial, and each serial is added to the movement's
							// serials list.
							if (doc.ana_gest_seriali)
							{
								// legge i seriali
								query = "SELECT * FROM admin.serimov WHERE smv_anno = ? AND smv_cod_mov = ?";

								cmd.CommandText = DbUtils.QueryAdapt(query);
								cmd.Parameters.Clear();
								cmd.Parameters.Add("anno", OdbcType.Int).Value = doc.mov_anno;
								cmd.Parameters.Add("codmov", OdbcType.Int).Value = doc.mov_serial;

								reader = cmd.ExecuteReader();
								while (reader.Read())
								{
									SerialsMovDb srec = new SerialsMovDb();
									DbUtils.SqlRead(ref reader, ref srec);

									if (doc.serials == null)
										doc.serials = new List<string>();
									doc.serials.Add(srec.smv_serial);
								}
								reader.Close();
							}
						}
					}
					conn.Close();

					// il recordsTotal non indica il totale dei record ma il totale su cui fare la paginazione
					if (inlinecount)
						instance.RecordsTotal = count;

					return instance;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
					ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int errCode = 0;
				if (ex.Errors.Count > 0)
					errCode = ex.Errors[0].NativeError;

				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
					errCode, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
					0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
		}

		/// <summary>
		/// Returns one Incassi with twelve monthly slots ending at the current month. tot_incassi
		/// holds the sums for customers and tot_pagamenti those for suppliers. Both come from the
		/// same scapaghe query run twice with a different relation.
		/// </summary>
		[HttpGet]
		[Route("api/widget/incassi")]
		public FacileJson<Incassi> Incassi()
		{
			try
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(DbUtils.FREE_ARCH_ID)))
				{
					FacileJson<Incassi> instance = new FacileJson<Incassi>();

					conn.Open();

					OdbcCommand cmd = new OdbcCommand { Connection = conn };

					Incassi d = new Incassi();
					DettaglioIncassi[] ra = new DettaglioIncassi[12];
					DateTime current = DateTime.Now;
					// Moves back eleven months, then to day 1 of that month. Example: day 17 of
					// month 5 becomes day 17 of month 6 of the previous year, then day 1 of month
					// 6. AddMonths clamps day 31 to the month's last day before the shift. The
					// time of day of Now is kept.
					DateTime start = current.AddMonths(-11);
					start = start.AddDays(-start.Day + 1);
					int mese = start.Month;
					int anno = start.Year;

					// Each slot records its year and month. Its label pairs the Italian month
					// abbreviation with anno - 2000, which gives the last two digits for years in
					// the 2000s.
					for (int n = 0; n < 12; n++)
					{
						DettaglioIncassi di = new DettaglioIncassi();
						di.anno = anno;
						di.mese = mese;
						ra[n] = di;

						switch (mese)
						{
							case 1: d.labels[n] = $"Gen {anno - 2000}"; break;
							case 2: d.labels[n] = $"Feb {anno - 2000}"; break;
							case 3: d.labels[n] = $"Mar {anno - 2000}"; break;
							case 4: d.labels[n] = $"Apr {anno - 2000}"; break;
							case 5: d.labels[n] = $"Mag {anno - 2000}"; break;
							case 6: d.labels[n] = $"Giu {anno - 2000}"; break;
							case 7: d.labels[n] = $"Lug {anno - 2000}"; break;
							case 8: d.labels[n] = $"Ago {anno - 2000}"; break;
							case 9: d.labels[n] = $"Set {anno - 2000}"; break;
							case 10: d.labels[n] = $"Ott {anno - 2000}"; break;
							case 11: d.labels[n] = $"Nov {anno - 2000}"; break;
							case 12: d.labels[n] = $"Dic {anno - 2000}"; break;
						}

						// Month 12 rolls over to month 1 of the next year, so the twelve slots
						// stay consecutive across a year boundary.
						mese++;
						if (mese > 12)
						{
							mese = 1;
							anno++;
						}
					}

					// Totals are grouped by the year and month of dsp_data between start and now.
					// Sums are rounded to two decimals in SQL.
					string query = @"
					SELECT EXTRACT(YEAR FROM dsp_data) AS anno, EXTRACT(MONTH FROM dsp_data) AS mese, ROUND(SUM(dsp_totale), 2) AS totale
					FROM admin.scapaghe
					WHERE dsp_relaz = ? AND dsp_data BETWEEN ? AND Now()
					GROUP BY EXTRACT(YEAR FROM dsp_data), EXTRACT(MONTH FROM dsp_data)
					ORDER BY EXTRACT(YEAR FROM dsp_data), EXTRACT(MONTH FROM dsp_data)
					";

					cmd.CommandText = DbUtils.QueryAdapt(query);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("relaz", OdbcType.SmallInt).Value = (short)DocumentoScadenzaDb.RELAZ_CLIENTI;
					cmd.Parameters.Add("d_start", OdbcType.DateTime).Value = start;

					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						// EXTRACT's result type varies, so year and month are converted from
						// GetValue.
						int year = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("anno")));
						int month = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("mese")));
						double total = reader.GetDouble(reader.GetOrdinal("totale"));

						// A linear search finds the matching slot. Rows outside the twelve slots
						// are ignored, and months with no rows keep their starting values.
						for (int n = 0; n < 12; n++)
						{
							if (ra[n].anno == year && ra[n].mese == month)
							{
								d.tot_incassi[n] = total;
								break;
							}
						}
					}
					reader.Close();

					// The same text runs again with only the relation changed, to fill the
					// supplier payments.
					cmd.CommandText = DbUtils.QueryAdapt(query);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("relaz", OdbcType.SmallInt).Value = (short)DocumentoScadenzaDb.RELAZ_FORNIT;
					cmd.Parameters.Add("d_start", OdbcType.DateTime).Value = start;

					reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						int year = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("anno")));
						int month = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("mese")));
						double total = reader.GetDouble(reader.GetOrdinal("totale"));

						for (int n = 0; n < 12; n++)
						{
							if (ra[n].anno == year && ra[n].mese == month)
							{
								d.tot_pagamenti[n] = total;
								break;
							}
						}
					}
					reader.Close();

					if (instance.Data == null)
						instance.Data = new List<Incassi>();
					instance.Data.Add(d);
					// Data always holds exactly one Incassi, so RecordsTotal is 1.
					instance.RecordsTotal++;

					conn.Close();

					return instance;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
					ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int errCode = 0;
				if (ex.Errors.Count > 0)
					errCode = ex.Errors[0].NativeError;

				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
					errCode, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
					0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
		}

		#endregion
	}
}
