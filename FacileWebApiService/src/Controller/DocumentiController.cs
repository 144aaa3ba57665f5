/*
 * Serves HTTP GET endpoints for documents stored in admin.fatture2 (headers) and admin.fatrow2
 * (rows), together with private helpers that check a document header. The helpers look for missing
 * causali, the customer's credit limit, paid installments and available stock. Validation helpers
 * report problems by appending text to a caller-supplied list, creating the list on first use, and
 * return false. Helpers that take a ref OdbcCommand open their own connection when it is null and
 * otherwise reuse the caller's command, overwriting its CommandText and Parameters. Every endpoint
 * maps failures to an HTTP 500 carrying an RsaResponse, except HttpResponseException, which is
 * logged and rethrown as it is.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Dynamic;
using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;

using System.Web.Http.Cors;

using System.Data.Odbc;
using Serilog;

namespace FacileWebApiService.Controller
{
	[EnableCors(origins: "*", headers: "*", methods: "*")]
	public partial class DocumentiController : RsaApiController
	{
		/// <summary>
		/// Returns true when the header passes; on the first failure it adds one message to block
		/// and returns false. Types 7, 9, 6, 11 and 15 only need an intestatario (type 5 not even
		/// that). Type 14 skips the warehouse check but still needs fat_con. Type 10 must have no
		/// fat_mag, and type 12 may leave it zero. Example: fat_tipo 10 with fat_inte 4 and fat_mag
		/// 3 fails with the "must not be indicated" message.
		/// </summary>
		private static bool Check(FattureDb fat, ref List<string> block)
		{
			bool result = true;

			if (fat.fat_inte == 0 && fat.fat_tipo != 5)
			{
				if (block == null) block = new List<string>();
				block.Add("Manca Intestatario Documento");
				return false;
			}

			// result only decides whether the causale checks below run; the method still returns
			// true for these types.
			if (fat.fat_tipo == 7) { result = false; }
			if (fat.fat_tipo == 9) { result = false; }
			if (fat.fat_tipo == 6) { result = false; }
			if (fat.fat_tipo == 11) { result = false; }
			if (fat.fat_tipo == 15) { result = false; }

			if (result)
			{
				if (fat.fat_tipo != 14)
				{
					if (fat.fat_tipo != 10)
					{
						if (fat.fat_mag == 0 && fat.fat_tipo != 12)
						{
							if (block == null) block = new List<string>();
							block.Add("Manca Causale Magazzino"); return false;
						}
					}
					else
					{
						if (fat.fat_mag != 0)
						{
							if (block == null) block = new List<string>();
							block.Add("La causale di magazzino non deve essere indicata"); return false;
						}
					}
				}

				if (fat.fat_con == 0)
				{
					if (block == null) block = new List<string>();
					block.Add("Manca Causale Contabile"); return false;
				}
			}

			return true;

		}//check

		/// <summary>
		/// Checks whether adding docval to the customer's open balance from
		/// ScadenzeDb.CalcolaSaldoScadenze goes over fido. Example: fido 1000, docval 300, balance
		/// 800 gives 1100, so an alert naming an excess of 100 is added and false is returned.
		/// </summary>
		private static bool CheckFidoCliente(ref OdbcCommand cmd, int codCli, double fido, double docval, ref List<string> alert)
		{
			// A fido that TestIfZero(2) reports as zero means no limit, so no query is run.
			if (fido.TestIfZero(2)) return true;

			double nuovoSaldo = docval;
			nuovoSaldo += ScadenzeDb.CalcolaSaldoScadenze(ref cmd, 0, codCli);

			if (nuovoSaldo > fido)
			{
				if (alert == null) alert = new List<string>();
				// The C2 format renders both amounts in the current culture's currency format.
				alert.Add(String.Format("E' stato superato il Fido concesso al Cliente ({0:C2}) per l' importo di {1:C2}", fido, nuovoSaldo - fido));
				return false;
			}

			return true;
		}//CheckFidoCliente

		/// <summary>
		/// Returns the total of installments with sca_pagato set for this document, or 0 for
		/// document types that do not carry installments.
		/// </summary>
		private static double TestScadenze(ref OdbcCommand cmd, FattureDb fat)
		{

			if (!(fat.fat_tipo == 0 || fat.fat_tipo == 4 ||
			    fat.fat_tipo == 5 || fat.fat_tipo == 10 ||
			    fat.fat_tipo == 14 || (fat.fat_tipo == 13 && DbUtils.GetImpoOptions().dit_mov_fpf))) return 0;

			// With no command supplied, a private connection is opened and the method calls itself
			// once with a command bound to it.
			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand cmdLocal = new OdbcCommand() { Connection = conn };
					double importoLocal = TestScadenze(ref cmdLocal, fat);
					conn.Close();
					return importoLocal;
				}
			}
			else
			{
				cmd.CommandText = DbUtils.QueryAdapt(@"SELECT COALESCE(SUM(sca_importo), 0) AS importo FROM admin.scadenze WHERE sca_relaz = ? AND sca_anno = ? AND sca_tipo_fat = ? AND sca_cod_fat = ? AND sca_pagato <> 0");
				cmd.Parameters.Clear();
				// sca_relaz is 1 for type 10 documents and 0 for all other accepted types.
				cmd.Parameters.Add("@relaz", OdbcType.SmallInt).Value = fat.fat_tipo == 10 ? (short)1 : (short)0;
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = fat.fat_anno;
				cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = fat.fat_tipo;
				cmd.Parameters.Add("@numdoc", OdbcType.Int).Value = fat.fat_n_doc;
				return (double)cmd.ExecuteScalar(); ;
			}
		}//TestScadenze

		private bool CheckLock(FattureDb fat)
		{
			return fat.fat_locked;
		}

		/// <summary>
		/// Returns false when any stock row would drop below zero, adding one alert per such row
		/// instead of stopping at the first one. Only documents in status 0 or 2 are checked, and
		/// only when dit_esi_locked is on. Types that do not move stock are skipped, and so is type
		/// 13 unless dit_mov_fpf is set.
		/// </summary>
		private bool CheckEsistenza(ref OdbcCommand cmd, FattureDb fat, ref List<string> alert)
		{
			bool result = true;

			// solo in questo caso!!!
			if (!(fat.fat_status == 0 || fat.fat_status == 2)) return true;

			if (!DbUtils.GetImpoOptions().dit_esi_locked) return true;

			if (fat.fat_tipo == 7) return true;
			if (fat.fat_tipo == 6) return true;
			if (fat.fat_tipo == 9) return true;
			if (fat.fat_tipo == 10) return true;
			if (fat.fat_tipo == 11) return true;
			if (fat.fat_tipo == 12) return true;
			if (fat.fat_tipo == 14) return true;
			if (fat.fat_tipo == 15) return true;
			if (fat.fat_tipo == 13 && !DbUtils.GetImpoOptions().dit_mov_fpf) return true;
			if (fat.fat_tipo == 2 && fat.fat_rel == 1) return true;

			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand cmdLocal = new OdbcCommand() { Connection = conn };
					result = CheckEsistenza(ref cmdLocal, fat, ref alert);
					conn.Close();
					return result;
				}
			}
			else
			{
				CauMagaDb cau = new CauMagaDb();
				// A warehouse causale that cannot be found throws NotFound rather than returning
				// false.
				if (!CauMagaDb.Search(ref cmd, fat.fat_mag, ref cau, false))
				{
					throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
				}

				// cau_esistenza_2 equal to 0 on the causale turns the stock check off for this
				// document.
				if (cau.cau_esistenza_2 == 0) return true; // nessun controllo

				List<int> sezioni = new List<int>();
				SezioniDb.LoadSezArray(ref cmd, ref sezioni);

				List<FatRowDb> righeCache = new List<FatRowDb>();
				// Only rows that move stock qualify: rig_unmove is 0, the article has ana_test
				// set, a deposit and a quantity are present, and the article code is not blank.
				cmd.CommandText = DbUtils.QueryAdapt(@"
			SELECT * FROM admin.fatrow2 
			INNER JOIN admin.artanag ON rig_art = ana_codice
			WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? AND rig_unmove = 0 AND ana_test <> 0 AND rig_dep <> 0 AND rig_qta <> 0 AND TRIM(rig_art) <> '' 
			ORDER BY rig_anno, rig_tipo, rig_n_doc, rig_d_ins, rig_t_ins
			");
				cmd.Parameters.Clear();
				cmd.Parameters.Add("anno", OdbcType.Int).Value = fat.fat_anno;
				cmd.Parameters.Add("anno", OdbcType.SmallInt).Value = fat.fat_tipo;
				cmd.Parameters.Add("anno", OdbcType.Int).Value = fat.fat_n_doc;

				// All rows are read and the reader is closed before the loop below, because
				// GetEsistenza reuses the same cmd for its own queries.
				OdbcDataReader dtr = cmd.ExecuteReader();
				while (dtr.Read())
				{
					FatRowDb riga = new FatRowDb();
					DbUtils.SqlRead<FatRowDb>(ref dtr, ref riga, FatRowDb.GetJoinExcludeFields(), false);
					righeCache.Add(riga);
				}
				dtr.Close();

				foreach (var riga in righeCache)
				{
					List<int> deps = new List<int>();
					deps.Add(riga.rig_dep);

					// Stock is read for the row's single deposit across all loaded sections, with
					// the row's tag index and colour code. Example: esi 5 and rig_qta 8 leave -3,
					// which raises an alert.
					double esi = ArtCounterDb.GetEsistenza(ref cmd, riga.rig_art, riga.rig_anno, deps, sezioni, riga.rig_idxtag, riga.rig_cod_col);
					if (esi - riga.rig_qta < 0)
					{
						if (alert == null) alert = new List<string>();
						string msg = string.Format("Deposito {0}  Articolo {1} - ", riga.rig_dep, riga.rig_art) + RsaException.EsiInsufficienteMsg;
						alert.Add(msg);
						result = false;
					}
				}

				return result;
			}
		} //CheckEsistenza

		private bool CheckPrices(ref OdbcCommand cmd, FattureDb fat, ref List<string> alert)
		{
			return true;
		}//CheckPrices

		/// <summary>
		/// Builds one empty row from the route values through FatRowDb.Blank and returns it as a
		/// one-element list with RecordsTotal 1.
		/// </summary>
		[HttpGet, Route("api/documenti/blankrig/{codDep}/{anno}/{tipo}/{nDoc}/{codCau}/{codLis}/{coefMol}/{ivaCli}")]
		public FacileJson<FatRowDb> BlankRig(int codDep, int anno, short tipo, int nDoc, int codCau, int codLis, int coefMol, int ivaCli)
		{
			FacileJson<FatRowDb> myData = new FacileJson<FatRowDb>();

			try
			{
			
				FatRowDb rBlank = new FatRowDb();
				OdbcCommand cmd = null;
				FatRowDb.Blank(ref cmd, codDep, anno, tipo, nDoc, codCau, codLis, coefMol, ivaCli, ref rBlank);

				//restituzione dei dati
				if (myData.Data == null) myData.Data = new List<FatRowDb>();
				myData.Data.Add(rBlank);
				myData.RecordsTotal++;
				//restituzione dei dati

			}
			catch (RsaException ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				// RsaException keeps its own error code in the response.
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException ex)
			{
				int err = 0;
				// The first ODBC native error code is reported, or 0 when the driver gives none.
				if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;

				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			return myData;

		}//BlankRig

		/// <summary>
		/// Returns one new header for the given type and register, dated in the company's current
		/// year, filled in by FattureDb.Blank.
		/// </summary>
		[HttpGet, Route("api/documenti/blank/{tipo}/{registro}")]
		public FacileJson<FattureDb> Blank(short tipo, string registro)
		{
			FacileJson<FattureDb> myData = new FacileJson<FattureDb>();

			try
			{
				FattureDb fatBlank = new FattureDb();
				// Year, type and register are set before FattureDb.Blank runs, so that call starts
				// from them.
				fatBlank.fat_anno = DbUtils.GetImpoOptions().dit_anno;
				fatBlank.fat_tipo = tipo;
				fatBlank.fat_registro = registro;

				OdbcCommand cmd = null;
				FattureDb.Blank(ref cmd, ref fatBlank, tipo);

				//restituzione dei dati
				if (myData.Data == null) myData.Data = new List<FattureDb>();
				myData.Data.Add(fatBlank);
				myData.RecordsTotal++;
				//restituzione dei dati

			}
			catch (RsaException ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException ex)
			{
				int err = 0;
				if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;

				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			return myData;

		}//Blank

		/// <summary>
		/// Lists number, date and register of type tipo documents in status 1 whose fat_last_update
		/// is at or after data. Each row becomes an ExpandoObject keyed by column name.
		/// </summary>
		[HttpGet, Route("api/documenti/newdoc/{tipo}/{data}")]
		public GenericJson NewDoc(short tipo, DateTime data)
		{
			GenericJson myData = new GenericJson();

			try
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand cmd = new OdbcCommand() { Connection = conn };

					cmd.CommandText = DbUtils.QueryAdapt(@"
					SELECT fat_n_doc, fat_d_doc, fat_registro
					FROM admin.fatture2
					WHERE fat_tipo = ? AND fat_status = ? AND fat_last_update >= ?
					");

					cmd.Parameters.Clear();
					cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
					cmd.Parameters.Add("stato", OdbcType.SmallInt).Value = (short)1;
					cmd.Parameters.Add("data", OdbcType.DateTime).Value = data;

					OdbcDataReader dtr = cmd.ExecuteReader();
					while (dtr.Read())
					{
						IDictionary<string, object> expandoDict = new ExpandoObject() as IDictionary<string, object>;
						for (int i = 0; i < dtr.FieldCount; i++)
						{
							Object attr = dtr.GetValue(i);

							string attrStr = attr as string;
							// String columns are trimmed, which strips the padding of fixed-width
							// fields; all other values pass through unchanged.
							if (attrStr != null)
							{
								expandoDict.Add(dtr.GetName(i), attrStr.Trim());
							}
							else
							{
								expandoDict.Add(dtr.GetName(i), attr);
							}
						};
						// Data stays null when no rows match, and RecordsTotal then stays 0.
						if (myData.Data == null) myData.Data = new List<ExpandoObject>();
						myData.Data.Add((ExpandoObject)expandoDict);
						myData.RecordsTotal++;
					}
					dtr.Close();


					conn.Close();

				}


			}
			catch (RsaException ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException ex)
			{
				int err = 0;
				if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;

				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			return myData;
		}//NewDoc

		[HttpGet, Route("api/documenti/amigounpaid/{tipo}")]
		[Route("api/documenti/amigounpaid/{tipo}/{anno}")]
		public GenericJson AmigoUnpaid(short tipo, int anno = 0)
		{
			try
			{
				// The year picks the connection; with no year in the route (0) the current
				// database is opened and the fat_anno filter takes the company's current year.
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(anno)))
				{
					conn.Open();
					OdbcCommand cmd = new OdbcCommand() { Connection = conn };

					GenericJson myData = new GenericJson();

					cmd.CommandText = DbUtils.QueryAdapt(@"
					SELECT fat_n_doc
					FROM admin.fatture2
					WHERE fat_tipo = ? AND fat_anno = ? AND fat_pag = 1
					");


					cmd.Parameters.Clear();
					cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
					// The year is passed as SmallInt; with anno 0 it becomes dit_anno, so both
					// routes filter on a concrete year.
					cmd.Parameters.Add("anno", OdbcType.SmallInt).Value = anno != 0 ? anno : DbUtils.GetImpoOptions().dit_anno;


					OdbcDataReader dtr = cmd.ExecuteReader();
					while (dtr.Read())
					{
						IDictionary<string, object> expandoDict = new ExpandoObject() as IDictionary<string, object>;
						for (int i = 0; i < dtr.FieldCount; i++)
						{
							Object attr = dtr.GetValue(i);

							string attrStr = attr as string;
							if (attrStr != null)
							{
								expandoDict.Add(dtr.GetName(i), attrStr.Trim());
							}
							else
							{
								expandoDict.Add(dtr.GetName(i), attr);
							}
						};
						if (myData.Data == null) myData.Data = new List<ExpandoObject>();
						myData.Data.Add((ExpandoObject)expandoDict);
						myData.RecordsTotal++;
					}
					dtr.Close();

					conn.Close();

					return myData;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException ex)
			{
				int err = 0;
				if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;

				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}//AmigoUnpaid

		/// <summary>
		/// Returns type 7 documents in status 1 of the current year that have at least one row
		/// whose article is a dis_master in admin.distinta. Each result holds its header plus only
		/// those rows, and it can be filtered by customer description.
		/// </summary>
		[HttpGet, Route("api/documenti/ordini_produzione")]
		public FacileJson<Documenti> OrdiniProduzione(string search = "")
		{
			try
			{
				// Search text flagged by SqlDangerCheck is refused with ReservedWordsErr before
				// any connection opens, because it is later spliced into the SQL text.
				if (search.SqlDangerCheck()) throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);

				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					string baseQuery = FattureDb.GetJoinQuery();
					// The year is formatted into the SQL text directly; only the row lookups
					// further down use parameters.
					string whereq = String.Format(@"WHERE fat_anno = {0} AND fat_tipo = 7 AND fat_status = 1 AND fat_n_doc IN
					(
						SELECT DISTINCT rig_n_doc
						FROM admin.fatrow2
						INNER JOIN admin.distinta ON rig_art = dis_master
						WHERE rig_anno = {1} AND rig_tipo = 7
					)",
					DbUtils.GetImpoOptions().dit_anno, DbUtils.GetImpoOptions().dit_anno);

					if (!string.IsNullOrWhiteSpace(search))
					{
						// The search term goes through SqlQuote before being joined to the LIKE
						// clause on cli_desc.
						whereq += " AND cli_desc LIKE " + search.SqlQuote(true, true, true);
					}

					FacileJson<Documenti> myData = new FacileJson<Documenti>();
					conn.Open();

					OdbcCommand cmd = new OdbcCommand() { Connection = conn };


					cmd.CommandText = DbUtils.QueryAdapt(baseQuery + "\n" + whereq + "\nORDER BY fat_d_doc, fat_n_doc, fat_d_consegna", 200, 0);
					cmd.Parameters.Clear();

					OdbcDataReader dtr = cmd.ExecuteReader();
					while (dtr.Read())
					{
						Documenti d = new Documenti();
						DbUtils.SqlRead<FattureDb>(ref dtr, ref d.header);

						if (myData.Data == null) myData.Data = new List<Documenti>();
						myData.Data.Add(d);
						myData.RecordsTotal++;
					}
					dtr.Close();

					// Rows are loaded only after the header reader is closed, since cmd is reused
					// for every later query.
					if (myData.Data != null)
					{
						foreach (var doc in myData.Data)
						{

							// prendo le righe ed i dettagli
							List<FatRowDb> righeCache = new List<FatRowDb>();
							cmd.CommandText = DbUtils.QueryAdapt($@"{FatRowDb.GetJoinQuery()}
							WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? 
							ORDER BY rig_anno, rig_tipo, rig_n_doc, rig_d_ins, rig_t_ins");
							cmd.Parameters.Clear();
							cmd.Parameters.Add("anno", OdbcType.Int).Value = doc.header.fat_anno;
							cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = doc.header.fat_tipo;
							cmd.Parameters.Add("ndoc", OdbcType.Int).Value = doc.header.fat_n_doc;
							dtr = cmd.ExecuteReader();
							while (dtr.Read())
							{
								FatRowDb riga = new FatRowDb();
								DbUtils.SqlRead<FatRowDb>(ref dtr, ref riga);
								// doc.rows is created as soon as the document has any row. It ends
								// up empty, not null, when no row has a bill of materials.
								if (doc.rows == null) doc.rows = new List<FatRowDb>();
								righeCache.Add(riga);
							}
							dtr.Close();

							// Each cached row costs one COUNT query; a row is kept only when its
							// article appears as a dis_master.
							foreach(var r in righeCache)
							{
								cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.distinta WHERE dis_master = ?");
								cmd.Parameters.Clear();
								// A null article code is sent as DBNull, so the row simply counts
								// 0 and is dropped.
								cmd.Parameters.Add("art", OdbcType.VarChar).Value = (object)r.rig_art ?? DBNull.Value;
								if (System.Convert.ToInt64(cmd.ExecuteScalar()) != 0)
								{
									if (doc.rows == null) doc.rows = new List<FatRowDb>();
									doc.rows.Add(r);
								}
							}
						}

					}


					conn.Close();
					return myData;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException ex)
			{
				int err = 0;
				if (ex.Errors.Count > 0) err = ex.Errors[0].NativeError;

				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}//OrdiniProduzione
	}//class

}//namespace
