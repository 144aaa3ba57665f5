using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Data.Odbc;
using System.Text.RegularExpressions;
using Serilog;

using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Extensions;
using FacileWebApiService.ViewModel;

namespace FacileWebApiService.Controller
{
	/// <summary>
	/// The CORS attribute admits any origin, header and method for every action of the controller.
	/// </summary>
	[EnableCors(origins :"*", headers:"*", methods:"*")]
	public class CaricoMerciController : RsaApiController
	{
		/// <summary>
		/// Returns one unsaved document template for the register code in the route. The code must
		/// be one or two letters after trimming and upper-casing. For example " b " becomes "B" and
		/// passes, "1A" fails on its first character and "ABC" fails on length. Each failure raises
		/// InvalidRegistro as an RsaException, which the catch turns into a 500.
		/// </summary>
		[HttpGet, Route("api/caricomerci/blank/{registro}")]
		public FacileJson<RegistroCronologico> Blank(string registro)
		{
			FacileJson<RegistroCronologico> json = new FacileJson<RegistroCronologico>();
			try
			{
				// Length is measured on the trimmed value, so surrounding spaces never count
				// toward the two-character limit, and a blank or whitespace-only code is rejected
				// before indexing.
				if (String.IsNullOrWhiteSpace(registro) || registro.Trim().Length > 2)
				{
					throw new RsaException(RsaException.InvalidRegistroMsg, RsaException.InvalidRegistroErr);
				}
				registro = registro.Trim().ToUpper();
				if (registro[0] < 'A' || registro[0] > 'Z')
				{
					throw new RsaException(RsaException.InvalidRegistroMsg, RsaException.InvalidRegistroErr);
				}
				// The second character is checked only when present, so single-letter registers
				// are accepted.
				if (registro.Length > 1)
				{
					if (registro[1] < 'A' || registro[1] > 'Z')
					{
						throw new RsaException(RsaException.InvalidRegistroMsg, RsaException.InvalidRegistroErr);
					}
				}

				// Blank Doc
				RegistroCronologico data = new RegistroCronologico();
				// header refers to the same object as data.header, so the fields Blank sets on it
				// in place end up in the document added to the response.
				CaricoMerciDb header = data.header;
				OdbcCommand cmd = null;
				// The command starts as null and is passed by ref; the year argument is 0 here, as
				// with GetConnectionString(0) elsewhere in the file, whereas Post passes the
				// concrete year it is processing.
				CaricoMerciDb.Blank(ref cmd, ref header, registro, 0);
				// A totals list is created when Blank leaves it null, so the serialized template
				// carries an empty list instead of null.
				if (header.totals == null) header.totals = new List<CaricoTotals>();
				if (json.Data == null) json.Data = new List<RegistroCronologico>();
				json.Data.Add(data);
				// RecordsTotal is set to 1 by hand. This is what keeps the NotFound check after
				// the try from firing.
				json.RecordsTotal = 1;
			}
			catch (RsaException ex)
			{
				// Application errors keep their own error code and stack trace from the
				// RsaException in the 500 body.
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				// The native error defaults to 0 when the driver reports no error records;
				// otherwise only the first record's code is returned.
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}
				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				// This catch comes before the generic Exception catch, so an HttpResponseException
				// raised inside the try keeps its status code (for example a 400 from validation).
				// It is only logged and rethrown instead of being wrapped in a 500.
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			// This point is reached only when no exception was thrown; here RecordsTotal is always
			// 1, so the NotFound branch cannot be taken in this method.
			if (json.RecordsTotal == 0)
			{
				throw CreateHttpResponseException(System.Net.HttpStatusCode.NotFound, "Documento non trovato");
			}
			return json;
		}

		/// <summary>
		/// Builds an empty receipt line with quantity 1, preset with the company's default VAT code
		/// and description when CodivaDb.Search finds that code. If the code is not found, the VAT
		/// fields keep whatever CaricoRow's constructor gave them.
		/// </summary>
		[HttpGet, Route("api/caricomerci/blankrow")]
		public FacileJson<CaricoRow> BlankRow()
		{
			FacileJson<CaricoRow> json = new FacileJson<CaricoRow>();
			try
			{
				CaricoRow data = new CaricoRow();
				CodivaDb iva = new CodivaDb();
				OdbcCommand cmd = null;
				// dit_cod_iva from the company options is the code looked up; the command is null
				// and passed by ref, as in Blank.
				if (CodivaDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_cod_iva, ref iva))
				{
					data.iva_codice = iva.iva_codice;
					data.iva_desc = iva.iva_desc;
				}
				// mov is used without a null check, so CaricoRow must create it when constructed;
				// a null mov would surface as a generic 500.
				data.mov.mov_quantita = 1.0;
				if (json.Data == null) json.Data = new List<CaricoRow>();
				json.Data.Add(data);
				json.RecordsTotal = 1;
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}
				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			if (json.RecordsTotal == 0)
			{
				throw CreateHttpResponseException(System.Net.HttpStatusCode.NotFound, "Documento non trovato");
			}
			return json;
		}

		/*****************************************************************/
		/* Function: SearchArt                                           */
		/* Aim: Ricerca descrizione articolo                             */
		/*****************************************************************/
		[HttpPost, Route("api/caricomerci/searchart/{coddep}/{codfor}/{data}")]
		public FacileJson<CaricoRow> SearchArt(int coddep, int codfor,
			DateTime? data, [FromBody] CaricoRow value)
		{
			// Completes a posted line. It resolves the article code, either directly or through a
			// scale-label code, copies the article's registry data and collects the latest
			// purchases in store coddep. It then proposes a price in order of priority: supplier
			// price list, else last purchase price, with an active purchase promotion for the
			// document date overriding either. An unknown article comes back with ana_new true and
			// only the purchase history cleared.
			FacileJson<CaricoRow> json = new FacileJson<CaricoRow>();
			try
			{
				// A single connection serves every lookup; the same command is reused, and its
				// parameters are cleared before each rebinding.
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					cn.Open();
					OdbcCommand cmd = new OdbcCommand
					{
						Connection = cn
					};

					// Preset ultimi acquisti
					value.data_ult_acquisto[0] = null;
					value.data_ult_acquisto[1] = null;
					value.data_ult_acquisto[2] = null;
					value.data_ult_acquisto[3] = null;

					// The four history slots are reset before reading, so slots not reached by the
					// query below stay null dates and zero prices.
					value.prezzo_ult_acquisto[0] = 0;
					value.prezzo_ult_acquisto[1] = 0;
					value.prezzo_ult_acquisto[2] = 0;
					value.prezzo_ult_acquisto[3] = 0;

					// ana_new starts true and is cleared only when an article is found, which lets
					// the client tell an unknown code from a known one.
					value.ana_new = true;

					ArtAnagDb ana = new ArtAnagDb();
					// The first lookup uses the code exactly as posted; the scale-label fallback
					// below is tried only when it fails.
					bool exec = ArtAnagDb.FullSearch(ref cmd, value.ana_codice, ref ana, out double conf_articolo, true);
					if (!exec)
					{
						string codart = value.ana_codice.Trim();
						// Fallback for scale labels: a code of 12 or 13 characters that starts
						// with '0' and is all digits is turned into an article code by
						// GetCodiceBilanciaCod. The first argument is 6 when dit_codbil is 0 and 7
						// otherwise, and the second is 15. For example "0123456000000" enters this
						// branch, while a code starting with '2' or containing letters skips it
						// and leaves exec false.
						if (codart.Length == 12 || codart.Length == 13) // EAN13 Barcode
						{
							if(codart[0] == '0' && codart.AllDigits())
							{
								string codcons = codart.GetCodiceBilanciaCod(
									DbUtils.GetImpoOptions().dit_codbil == 0 ? 6 : 7,
									15
								);
								// When the derived code matches an article, exec is set so the
								// rest of the method treats the article as found. For articles
								// with ana_venapeso 1, the posted quantity is replaced by the
								// value GetCodiceBilanciaPeso extracts from the same code.
								if (ArtAnagDb.FullSearch(ref cmd, codcons, ref ana, out conf_articolo, true))
								{
									exec = true;
									if (ana.ana_venapeso == 1)
									{
										value.mov.mov_quantita = codart.GetCodiceBilanciaPeso();
									}
								}
							}
						}
					}
					if (exec)
					{
						value.ana_new = false;
						// ana_codice is overwritten with the article's own code, so a scanned
						// label code is replaced before the history, price list and promotion
						// queries bind value.ana_codice.
						value.ana_codice = ana.ana_codice;
						value.ana_desc1 = ana.ana_desc1;
						value.mis_codice = ana.ana_mis;
						value.mis_desc = ana.mis_desc;
						value.mis_abbr = ana.mis_abbr;
						value.mer_codice = ana.ana_mer;
						value.mer_desc = ana.mer_desc;
						value.mer_abbr = ana.mer_abbr;
						value.iva_codice = ana.ana_iva;
						value.iva_desc = ana.iva_desc;
						value.rep_codice = ana.ana_rep;
						value.rep_desc = ana.rep_desc;
						value.mar_codice = ana.ana_mar;
						value.mar_desc = ana.mar_desc;
						value.sta_codice = ana.ana_sta;
						value.sta_desc = ana.sta_desc;

						value.ana_cod_fornitore = ana.ana_cod_fornitore;
						value.ana_gruppo = ana.ana_gruppo;
						value.ana_sottog = ana.ana_sottog;
						value.ana_gest_lotti = ana.ana_gest_lotti;
						value.ana_gest_seriali = ana.ana_gest_seriali;

						// Every line discount, including the merchandise and value discounts, is
						// zeroed so that no discount from the posted line survives. The price
						// sources below may set them again; mov_sco is not part of this reset.
						value.mov.mov_sco1 = 0;
						value.mov.mov_sco2 = 0;
						value.mov.mov_sco3 = 0;
						value.mov.mov_sco4 = 0;
						value.mov.mov_sco5 = 0;
						value.mov.mov_sco6 = 0;
						value.mov.mov_sco7 = 0;
						value.mov.mov_sco_mer = 0;
						value.mov.mov_sco_val = 0;

						// Ultimi Acquisti
						string query =
						(codfor != 0) ? @"
							SELECT movimen2.*, iva_aliq, ana_iva_inclusa
							FROM admin.movimen2
							LEFT JOIN admin.codiva ON mov_iva = iva_codice
							JOIN admin.artanag ON mov_codice = ana_codice
							JOIN admin.caumaga1 ON (mov_cau = cau_codice AND cau_acq_flag = 1)
							WHERE mov_dep = ? AND mov_codice = ? AND mov_cli_for = ? AND mov_rel = 1
							ORDER BY mov_data DESC
							" :
						@"
							SELECT movimen2.*, iva_aliq, ana_iva_inclusa
							FROM admin.movimen2
							LEFT JOIN admin.codiva ON mov_iva = iva_codice
							JOIN admin.artanag ON mov_codice = ana_codice
							JOIN admin.caumaga1 ON (mov_cau = cau_codice AND cau_acq_flag = 1)
							WHERE mov_dep = ? AND mov_codice = ? AND mov_rel = 1
							ORDER BY mov_data DESC
							";
						// The two query texts differ only in the supplier filter: with codfor 0,
						// purchases from any supplier in the store count. Rows come from movimen2
						// joined to causals with cau_acq_flag 1 and mov_rel 1, newest first.
						cmd.CommandText = DbUtils.QueryAdapt(query, 4);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@dep", OdbcType.Int).Value = coddep;
						cmd.Parameters.Add("@art", OdbcType.VarChar).Value = value.ana_codice;
						// ODBC placeholders are positional, so the Add calls must follow the order
						// of the ? marks; the supplier is bound only when codfor is non-zero,
						// matching the third placeholder that exists only in that query text.
						if (codfor != 0)
						{
							cmd.Parameters.Add("@forn", OdbcType.Int).Value = codfor;
						}

						// i indexes both history arrays, filling them newest first from slot 0.
						int i = 0;
						OdbcDataReader rd = cmd.ExecuteReader();
						while (rd.Read())
						{
							MovimentiDb movimen = new MovimentiDb();
							DbUtils.SqlRead(ref rd, ref movimen, MovimentiDb.GetJoinExcludeFields());
							// ana_iva_inclusa is read without a null check, whereas a missing VAT
							// rate coming from the LEFT JOIN is taken as 0.
							int iva_inc = rd.GetInt32(rd.GetOrdinal("ana_iva_inclusa"));
							double aliq_iva = 0;
							if(!rd.IsDBNull(rd.GetOrdinal("iva_aliq")))
							{
								aliq_iva = rd.GetDouble(rd.GetOrdinal("iva_aliq"));
							}
							// The value Recalc returns for the movement is the price. When the
							// article's price includes VAT it is brought back to net: for example
							// 12.2 with rate 22 gives 12.2 / 1.22 = 10.0, rounded to 5 decimals
							// with midpoints away from zero.
							double prezzo = MovimentiDb.Recalc(ref movimen, false);
							if(iva_inc != 0)
							{
								prezzo = Math.Round(prezzo / (1.0 + aliq_iva / 100.0), 5, MidpointRounding.AwayFromZero);
							}
							value.data_ult_acquisto[i] = movimen.mov_data;
							value.prezzo_ult_acquisto[i] = prezzo;
							i++;
						}
						rd.Close();

						// Prezzo

						bool prezzof = false;
						// The supplier price list applies only when a supplier is given. If
						// several listfor rows match, each one overwrites the previous, so the
						// last row read sets price, discounts and label.
						if (codfor != 0)
						{
							query =
							@"
							SELECT * FROM admin.listfor
							WHERE lfo_art = ? AND lfo_forn = ?
							";
							cmd.CommandText = DbUtils.QueryAdapt(query, 1);
							cmd.Parameters.Clear();
							cmd.Parameters.Add("@art", OdbcType.VarChar).Value = value.ana_codice;
							cmd.Parameters.Add("@forn", OdbcType.Int).Value = codfor;

							rd = cmd.ExecuteReader();
							while (rd.Read())
							{
								ListiniForDb listfor = new ListiniForDb();
								DbUtils.SqlRead(ref rd, ref listfor);
								value.mov.mov_prezzo = listfor.lfo_prezzo;
								value.mov.mov_sco1 = listfor.lfo_sco1;
								value.mov.mov_sco2 = (float)listfor.lfo_sco2;
								value.mov.mov_sco3 = (float)listfor.lfo_sco3;
								value.mov.mov_sco4 = (float)listfor.lfo_sco4;
								value.mov.mov_sco5 = (float)listfor.lfo_sco5;
								value.mov.mov_sco6 = (float)listfor.lfo_sco6;
								value.mov.mov_sco7 = (float)listfor.lfo_sco7;

								value.price_label = "LISTINO FORNITORE";
								prezzof = true;
							}
							rd.Close();
						}

						// With no price-list match, the article's last purchase price is proposed
						// and the label says so.
						if (!prezzof)
						{
							// Ultimo Prezzo

							double prova = value.mov.mov_sco - ana.ana_sco_acq1;
							// Compares the posted mov_sco with the article's first purchase
							// discount, using TestIfZero with precision 5. If they match, or the
							// article has no first discount, and a non-discounted last price
							// exists, that price is used and discounts 2 to 8 become line
							// discounts 1 to 7. Otherwise the plain last purchase price is used
							// with discounts left at 0. Example: mov_sco 10, ana_sco_acq1 10 and a
							// non-discounted price of 50 give a price derived from 50 with sco1 =
							// ana_sco_acq2.
							if (NumericExtensions.TestIfZero(prova, 5) || NumericExtensions.TestIfZero(ana.ana_sco_acq1, 5))
							{
								if (!NumericExtensions.TestIfZero(ana.ana_ult_pr_acq_non_sco, 5))
								{
									value.mov.mov_prezzo = ana.GetPrezzoAcqImponibile(ana.ana_ult_pr_acq_non_sco, true);
									value.mov.mov_sco1 = ana.ana_sco_acq2;
									value.mov.mov_sco2 = (float)ana.ana_sco_acq3;
									value.mov.mov_sco3 = (float)ana.ana_sco_acq4;
									value.mov.mov_sco4 = (float)ana.ana_sco_acq5;
									value.mov.mov_sco5 = (float)ana.ana_sco_acq6;
									value.mov.mov_sco6 = (float)ana.ana_sco_acq7;
									value.mov.mov_sco7 = (float)ana.ana_sco_acq8;
								}
								else
								{
									value.mov.mov_prezzo = ana.GetPrezzoAcqImponibile(ana.ana_ult_pr_acquisto, true);
								}
							}
							else
							{
								value.mov.mov_prezzo = ana.GetPrezzoAcqImponibile(ana.ana_ult_pr_acquisto, true);
							}
							// price_label tells the client which source set the price; it is
							// overwritten below when a promotion applies.
							value.price_label = "ULT. PREZZO ACQUISTO";
						}

						// Promozione

						if(data != null)
						{
							// The promotion query runs only when a document date is in the route.
							// It binds codfor even when that is 0, so without a supplier only
							// promotions stored with supplier 0 can match.
							DateTime? dataDoc = data;
							query =
							@"
							SELECT * 
							FROM admin.promoacq
							WHERE pra_art = ? AND pra_forn = ? AND ? BETWEEN pra_start AND pra_stop
							ORDER BY pra_forn DESC, pra_art DESC, pra_start DESC
							";
							// pra_forn and pra_art are fixed by the WHERE clause, so rows come
							// back in descending pra_start order. Because each row overwrites the
							// previous one, the last row read, the one with the earliest start
							// among those active on the date, decides price and discounts.
							cmd.CommandText = DbUtils.QueryAdapt(query, 1);
							cmd.Parameters.Clear();
							cmd.Parameters.Add("@art", OdbcType.VarChar).Value = value.ana_codice;
							cmd.Parameters.Add("@forn", OdbcType.Int).Value = codfor;
							cmd.Parameters.Add("@data1", OdbcType.Date).Value = dataDoc.Value;

							rd = cmd.ExecuteReader();
							while (rd.Read())
							{
								PromoAcqDb promoacq = new PromoAcqDb();
								DbUtils.SqlRead(ref rd, ref promoacq);
								value.mov.mov_prezzo = promoacq.pra_prezzo;
								value.mov.mov_sco1 = promoacq.pra_sco1;
								value.mov.mov_sco2 = promoacq.pra_sco2;
								value.mov.mov_sco3 = promoacq.pra_sco3;
								value.mov.mov_sco4 = promoacq.pra_sco4;
								value.mov.mov_sco5 = promoacq.pra_sco5;
								value.mov.mov_sco6 = promoacq.pra_sco6;
								value.mov.mov_sco7 = promoacq.pra_sco7;

								// The label carries the promotion code appended after the fixed
								// prefix.
								value.price_label = "PROMO SELLIN " + promoacq.pra_codice;
							}
							rd.Close();
						}
					}

					// The line is returned whether or not the article was found, so RecordsTotal
					// is always 1 on success and the 404 below is not reached.
					if (json.Data == null) json.Data = new List<CaricoRow>();
					json.Data.Add(value);
					json.RecordsTotal = 1;
					cn.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}
				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			if (json.RecordsTotal == 0)
			{
				throw CreateHttpResponseException(System.Net.HttpStatusCode.NotFound, "Documento non trovato");
			}
			return json;
		}

		/*****************************************************************/
		/* Function: Get                                                 */
		/* Aim: Get Doc list                                             */
		/*****************************************************************/
		[HttpGet, Route("api/caricomerci/get")]
		public FacileJson<CaricoMerciDb> Get(int top = 0, int skip = 0,
			string orderby = "", string search = "", string filter = "", bool inlinecount = false,
			bool joined = false, bool fulljoin = false)
		{
			// Lists document headers with optional page size, offset, raw filter and sort. A top
			// of 0 becomes a page of 2000 rows. After SqlDangerCheck passes, the filter text is
			// appended verbatim inside parentheses to both the count and the list query. joined
			// selects CaricoMerciDb's join query over the plain testate1 select, and fulljoin also
			// loads every header's rows.
			if (top == 0) top = 2000;
			try
			{
				if (filter.SqlDangerCheck())
					throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					cn.Open();
					// The 3600-second timeout applies to every query run through this command,
					// including the per-header row queries of fulljoin.
					OdbcCommand cmd = new OdbcCommand
					{
						Connection = cn,
						CommandTimeout = 3600 // 60 minutes

					};

					long count = 0;
					string query;

					// With inlinecount, the total is counted separately with the same filter and
					// no paging, and it replaces RecordsTotal at the end. Without it, RecordsTotal
					// counts only the rows of this page.
					if (inlinecount)
					{
						if (joined)
						{
							// A joined count uses CaricoMerciDb.GetCountQuery, so count and list
							// are built over the same CaricoMerciDb source when joined is set.
							query = CaricoMerciDb.GetCountQuery();
						}
						else
						{
							query = "SELECT COUNT(*) FROM admin.testate1";
						}
						if (!string.IsNullOrWhiteSpace(filter))
						{
							query = query + " WHERE (" + filter + ")";
						}
						cmd.CommandText = DbUtils.QueryAdapt(query);
						count = Convert.ToInt64(cmd.ExecuteScalar());

					}
					if (joined)
					{
						query = CaricoMerciDb.GetJoinQuery();
					}
					else
					{
						query = "SELECT * FROM admin.testate1";
					}
					if (!string.IsNullOrWhiteSpace(filter))
					{
						query = query + " WHERE (" + filter + ")";
					}
					// The default order is newest date, then highest number. A client orderby is
					// accepted only if every character is a letter, digit, underscore, dot, comma
					// or whitespace: "tes_data DESC, tes_num" passes, while "tes_num-1" gets a
					// 400.
					if (string.IsNullOrWhiteSpace(orderby))
					{
						query += " ORDER BY tes_data DESC, tes_num DESC";
					}
					else
					{
						if (!Regex.IsMatch(orderby, @"^[A-Za-z0-9_.,\s]+$"))
						{
							// This HttpResponseException is caught by its own catch below and
							// rethrown, so the client receives the 400 rather than a 500.
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
						}
						query = query + " ORDER BY " + orderby;
					}

					FacileJson<CaricoMerciDb> json = new FacileJson<CaricoMerciDb>();
					// QueryAdapt receives top and skip along with the finished text; the count
					// query above is adapted without them.
					cmd.CommandText = DbUtils.QueryAdapt(query, top, skip);
					OdbcDataReader rd = cmd.ExecuteReader();
					while (rd.Read())
					{
						CaricoMerciDb head = new CaricoMerciDb();
						// For the plain testate1 select, the join-only field list is passed so
						// those fields are excluded; joined reads pass null.
						DbUtils.SqlRead(ref rd, ref head, (joined) ? null : CaricoMerciDb.GetJoinExcludeFields());

						if (json.Data == null) json.Data = new List<CaricoMerciDb>();
						json.Data.Add(head);
						json.RecordsTotal++;
					}
					rd.Close();
					// fulljoin runs one movimen2 query per header, for rows with mov_tipo 0 linked
					// by year and number. This happens after the header reader is closed, because
					// the same command is reused.
					if (fulljoin && json.Data != null)
					{
						foreach (var head in json.Data)
						{
							cmd.Parameters.Clear();
							cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.movimen2 WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 0 ORDER BY mov_row");
							cmd.Parameters.Clear();
							cmd.Parameters.Add("@anno", OdbcType.Int).Value = head.tes_anno;
							cmd.Parameters.Add("@num", OdbcType.Int).Value = head.tes_num;

							rd = cmd.ExecuteReader();
							while (rd.Read())
							{
								MovimentiDb movimen = new MovimentiDb();
								// Initialize runs before SqlRead, so each row starts from DbUtils'
								// defaults for the fields excluded from reading.
								DbUtils.Initialize(ref movimen);
								DbUtils.SqlRead(ref rd, ref movimen, MovimentiDb.GetJoinExcludeFields());

								if (head.rows == null) head.rows = new List<MovimentiDb>();
								head.rows.Add(movimen);
							}
							rd.Close();
						}
					}
					cn.Close();

					if (inlinecount)
					{
						json.RecordsTotal = count;
					}
					return json;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}
				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
		}

		/*****************************************************************/
		/* Function: GetJoinedList                                       */
		/* Aim: Get Doc list                                             */
		/*****************************************************************/
		[HttpGet, Route("api/caricomerci/getjoined")]
		public FacileJson<CaricoMerciDb> GetJoinedList(int top = 0, int skip = 0,
			string orderby = "", string search = "", string filter = "", bool inlinecount = false)
		{
			// Equivalent to Get with joined on and fulljoin off.
			return Get(top, skip, orderby, search, filter, inlinecount, true, false);
		}

		/*****************************************************************/
		/* Function: GetFullJoinedList                                   */
		/* Aim: Get Doc list                                             */
		/*****************************************************************/
		[HttpGet, Route("api/caricomerci/getfulljoined")]
		public FacileJson<CaricoMerciDb> GetFullJoinedList(int top = 0, int skip = 0,
			string orderby = "", string search = "", string filter = "", bool inlinecount = false)
		{
			// Equivalent to Get with joined and fulljoin both on, so each header also carries its
			// rows.
			return Get(top, skip, orderby, search, filter, inlinecount, true, true);
		}


		/*****************************************************************/
		/* Function: GetById                                             */
		/* Aim: retrive Doc by Anno and Codice                           */
		/*****************************************************************/
		[Route("api/caricomerci/get/{anno}/{codice}")]
		[Route("api/caricomerci/get/{anno}/{codice}/{joined}")]
		[Route("api/caricomerci/get/{anno}/{codice}/{joined}/{fulljoin}")]
		public FacileJson<CaricoMerciDb> GetById(int anno, int codice, bool joined = false, bool fulljoin = false)
		{
			// Loads one document by year and number. The header comes from CaricoMerciDb.Search;
			// then come the rows with mov_tipo 0 from MovimentiDb's join query, serials when
			// enabled, the note text and the totals. When Search finds nothing, RecordsTotal stays
			// 0 and the method answers 404 with the number in the message.
			FacileJson<CaricoMerciDb> json = new FacileJson<CaricoMerciDb>();
			try
			{
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					cn.Open();
					OdbcCommand cmd = new OdbcCommand
					{
						Connection = cn
					};
					CaricoMerciDb head = new CaricoMerciDb();
					// The final true is passed to this search; Delete calls the same search
					// without it.
					if (CaricoMerciDb.Search(ref cmd, anno, codice, ref head, true))
					{
						head.rows = new List<MovimentiDb>();
						// Rows are filtered by year and number as bound parameters, in that order,
						// and sorted by row number within the document.
						string query = MovimentiDb.GetJoinQuery() + " WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 0 ORDER BY mov_anno, mov_num_car, mov_tipo, mov_row";
						cmd.CommandText = DbUtils.QueryAdapt(query);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
						cmd.Parameters.Add("@num", OdbcType.Int).Value = codice;

						OdbcDataReader rd = cmd.ExecuteReader();
						while (rd.Read())
						{
							MovimentiDb movimen = new MovimentiDb();
							DbUtils.SqlRead(ref rd, ref movimen);
							// Rows with mov_cms 0 inherit the header's tes_cms and its
							// description, and the same applies to mov_cco from tes_cco. For
							// example, a row with mov_cms 0 in a document whose tes_cms is 7 is
							// returned with 7.
							if (movimen.mov_cms == 0)
							{
								movimen.mov_cms = head.tes_cms;
								movimen.cms_desc = head.cms_desc;
							}
							if (movimen.mov_cco == 0)
							{
								movimen.mov_cco = head.tes_cco;
								movimen.cco_desc = head.cco_desc;
							}
							// Every row gets a serials list, empty when serial handling is off or
							// nothing is found.
							if (movimen.serials == null) movimen.serials = new List<string>();
							head.rows.Add(movimen);
						}
						rd.Close();

						// INIZIO DATI AGGIUNTIVI (SERIALI)
						if (DbUtils.GetImpoOptions().dit_gest_seriali)
						{
							foreach (var mov in head.rows)
							{
								// Serials are read only for rows whose article and causal both use
								// them. The article code is quoted into the text with SqlQuote,
								// while year, movement serial and store are bound in that order.
								if (mov != null && mov.ana_gest_seriali && mov.cau_gest_seriali > 0)
								{
									string sql =
										"SELECT smv_serial FROM admin.serimov WHERE smv_anno = ? AND smv_cod_mov = ?" +
										" AND smv_dep = ? AND smv_codice = " +
										mov.mov_codice.SqlQuote();
									cmd.CommandText = DbUtils.QueryAdapt(sql);
									cmd.Parameters.Clear();
									cmd.Parameters.Add("@anno", OdbcType.Int).Value = mov.mov_anno;
									cmd.Parameters.Add("@serial", OdbcType.Int).Value = mov.mov_serial;
									cmd.Parameters.Add("@dep", OdbcType.Int).Value = mov.mov_dep;
									rd = cmd.ExecuteReader();
									while (rd.Read())
									{
										string seriale = "";
										// Null serial values are added as empty strings rather
										// than skipped, so the list length matches the number of
										// serimov rows.
										if (!rd.IsDBNull(rd.GetOrdinal("smv_serial")))
										{
											seriale = rd.GetString(rd.GetOrdinal("smv_serial")).Trim();
										}
										if (mov.serials == null) mov.serials = new List<string>();
										mov.serials.Add(seriale);
									}
									rd.Close();
								}
							}
						}
						// FINE DATI AGGIUNTIVI (SERIALI)
						query = "SELECT txc_rtf FROM admin.textcar1 WHERE txc_anno = ? AND txc_codice = ?";
						cmd.CommandText = DbUtils.QueryAdapt(query);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
						cmd.Parameters.Add("@num", OdbcType.Int).Value = codice;

						rd = cmd.ExecuteReader();
						while (rd.Read())
						{
							for (int f = 0; f < rd.FieldCount; f++)
							{
								object val = rd.GetValue(f);
								// txc_rtf is handled as either a byte array, returned
								// Base64-encoded, or a string, returned trimmed. If several note
								// rows exist, the last one read sets head.note.
								if (rd.GetName(f) == "txc_rtf" && val != null)
								{
									byte[] array = val as byte[];
									if (array != null)
									{
										head.note = Convert.ToBase64String(array);
									}
									string str_val = val as string;
									if (str_val != null)
									{
										head.note = str_val.Trim();
									}
								}
							}
						}
						rd.Close();

						// Totals are computed after rows and notes, on the same open command, and
						// filled into the header by ref.
						CaricoMerciDb.GetTotals(ref cmd, ref head);

						// The connection is closed before the envelope is built; the end of the
						// using block would also close it.
						cn.Close();

						if (json.Data == null) json.Data = new List<CaricoMerciDb>();
						json.Data.Add(head);
						json.RecordsTotal++;
					}
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}
				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			if (json.RecordsTotal == 0)
			{
				throw CreateHttpResponseException(System.Net.HttpStatusCode.NotFound, "Record non trovato : " + codice.ToString());
			}
			return json;
		}
		
		// GET FULLJOIN BY ID
		[Route("api/caricomerci/getbyidfulljoin/{anno}/{codice}")]
		public FacileJson<CaricoMerciDb> GetByIdFullJoin(int anno, int codice)
		{
			// Calls GetById with joined and fulljoin set to true.
			return GetById(anno, codice, true, true);
		}

		/*****************************************************************/
		/* Function: GetAll                                              */
		/* Aim: retrive All Doc                                          */
		/*****************************************************************/
		[Route("api/caricomerci/getall/{registro}/{limit}/{offset}")]
		public FacileJson<RegistroCronologico> GetAll(string registro, int limit, int offset)
		{

			// Reads every header of a register in number order, each with its rows. The register
			// code gets the same one-or-two-letter check as in Blank. The number range comes from
			// DbUtils.GetFirstRegNumber and GetLastRegNumber and is formatted into the SQL text,
			// together with limit and offset, which are ints.
			FacileJson<RegistroCronologico> json = new FacileJson<RegistroCronologico>();
			try
			{
				if (String.IsNullOrWhiteSpace(registro) || registro.Trim().Length > 2)
				{
					throw new RsaException(RsaException.InvalidRegistroMsg, RsaException.InvalidRegistroErr);
				}
				registro = registro.Trim().ToUpper();
				if (registro[0] < 'A' || registro[0] > 'Z')
				{
					throw new RsaException(RsaException.InvalidRegistroMsg, RsaException.InvalidRegistroErr);
				}
				if (registro.Length > 1)
				{
					if (registro[1] < 'A' || registro[1] > 'Z')
					{
						throw new RsaException(RsaException.InvalidRegistroMsg, RsaException.InvalidRegistroErr);
					}
				}

				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					cn.Open();
					OdbcCommand cmd = new OdbcCommand
					{
						Connection = cn
					};
					// Four query forms cover whether limit and offset are positive; zero or
					// negative values drop the TOP or SKIP clause. For example limit 50 with
					// offset 0 gives SELECT TOP 50, and limit 0 with offset 100 gives SELECT SKIP
					// 100.
					if (limit > 0 && offset > 0)
					{
						cmd.CommandText = String.Format(
							@"SELECT TOP {0} SKIP {1} * FROM admin.testate1 WHERE tes_num BETWEEN {2} AND {3} ORDER BY tes_num",
							limit, offset, DbUtils.GetFirstRegNumber(registro), DbUtils.GetLastRegNumber(registro)
							);
					}
					else if (limit > 0)
					{
						cmd.CommandText = String.Format(
							@"SELECT TOP {0} * FROM admin.testate1 WHERE tes_num BETWEEN {1} AND {2} ORDER BY tes_num",
							limit, DbUtils.GetFirstRegNumber(registro), DbUtils.GetLastRegNumber(registro)
							);
					}
					else if (offset > 0)
					{
						cmd.CommandText = String.Format(
							@"SELECT SKIP {0} * FROM admin.testate1 WHERE tes_num BETWEEN {1} AND {2} ORDER BY tes_num",
							offset, DbUtils.GetFirstRegNumber(registro), DbUtils.GetLastRegNumber(registro)
							);
					}
					else
					{
						cmd.CommandText = String.Format(
							@"SELECT * FROM admin.testate1 WHERE tes_num BETWEEN {0} AND {1} ORDER BY tes_num",
							DbUtils.GetFirstRegNumber(registro), DbUtils.GetLastRegNumber(registro)
							);
					}
					// QueryAdapt gets no paging arguments here, since TOP and SKIP are already
					// written into the text.
					cmd.CommandText = DbUtils.QueryAdapt(cmd.CommandText);

					OdbcDataReader rd = cmd.ExecuteReader();
					while (rd.Read())
					{
						RegistroCronologico data = new RegistroCronologico();
						CaricoMerciDb head = data.header;
						// head refers to data.header, so Initialize and SqlRead fill the header
						// held by the returned item.
						DbUtils.Initialize(ref head);
						DbUtils.SqlRead(ref rd, ref head, CaricoMerciDb.GetJoinExcludeFields());

						if (json.Data == null) json.Data = new List<RegistroCronologico>();
						json.Data.Add(data);
						json.RecordsTotal++;
					}
					rd.Close();

					// json.Data is null when no header matched; the empty list keeps the loop from
					// failing, and the NotFound check below then answers 404.
					foreach (var data in json.Data ?? new List<RegistroCronologico>())
					{

						cmd.Parameters.Clear();
						// Rows are read per header with mov_tipo 0, linked by year and number and
						// ordered by row number, after the header reader is closed.
						cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.movimen2 WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 0 ORDER BY mov_row");
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = data.header.tes_anno;
						cmd.Parameters.Add("@num", OdbcType.Int).Value = data.header.tes_num;

						rd = cmd.ExecuteReader();
						while (rd.Read())
						{
							MovimentiDb movimen = new MovimentiDb();
							DbUtils.Initialize(ref movimen);
							DbUtils.SqlRead(ref rd, ref movimen, MovimentiDb.GetJoinExcludeFields());

							if (data.rows == null) data.rows = new List<MovimentiDb>();
							data.rows.Add(movimen);
						}
						rd.Close();
					}
					cn.Close();
				}

			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}
				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			if (json.RecordsTotal == 0)
			{
				throw CreateHttpResponseException(System.Net.HttpStatusCode.NotFound, "Documento non trovato");
			}
			return json;
		}

		/*****************************************************************/
		/* Function: Post                                                */
		/* Aim: Create the Doc List adding new record to current page    */
		/*****************************************************************/
		public FacileJson<RegistroCronologico> Post([FromBody] FacileJson<RegistroCronologico> value)
		{
			// Inserts new documents, possibly spanning several years. A first pass fills any
			// missing tes_anno from the year of tes_data, or from dit_anno, and finds the minimum
			// and maximum year. A second pass opens one connection per year from minimum to
			// maximum and writes that year's entries. For example, entries for years Y and Y+2
			// open three connections, and the middle one writes nothing.
			if (value == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}
			if (value.Data == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			}
			// RecordsTotal must equal the number of posted items; a mismatch gets a 400 before any
			// database work.
			if (value.Data.Count != value.RecordsTotal)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			}
			FacileJson<RegistroCronologico> json = new FacileJson<RegistroCronologico>();
			try
			{
				int min_year = 0;
				int max_year = 0;
				foreach (var entry in value.Data)
				{
					if (entry.header.tes_anno == 0)
					{
						if (entry.header.tes_data.HasValue)
						{
							entry.header.tes_anno = entry.header.tes_data.Value.Year;
						}
						else
						{
							entry.header.tes_anno = DbUtils.GetImpoOptions().dit_anno;
						}
					}
					// Zero means unset for min_year and max_year, so the first entry initialises
					// both.
					if (entry.header.tes_anno < min_year || min_year == 0) min_year = entry.header.tes_anno;
					if (entry.header.tes_anno > max_year || max_year == 0) max_year = entry.header.tes_anno;
				}
				for (int year = min_year; year <= max_year; year++)
				{

					using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(year)))
					{
						cn.Open();
						OdbcCommand cmd = new OdbcCommand
						{
							Connection = cn
						};
						foreach (var entry in value.Data)
						{
							object result = null;
							CaricoMerciDb head = entry.header;

							// tes_anno was already filled by the first pass, so this repeated
							// fallback leaves it unchanged.
							if (entry.header.tes_anno == 0)
							{
								if (entry.header.tes_data.HasValue)
								{
									entry.header.tes_anno = entry.header.tes_data.Value.Year;
								}
								else
								{
									entry.header.tes_anno = DbUtils.GetImpoOptions().dit_anno;
								}
							}

							if (entry.header.tes_anno == year)
							{
								// The register code is trimmed and upper-cased, then checked.
								// Empty is allowed here and later replaced by dit_reg_car;
								// otherwise it must be one or two letters, as in Blank.
								head.tes_registro = head.tes_registro.Trim();
								if (head.tes_registro.Trim().Length > 2)
								{
									throw new RsaException(RsaException.InvalidRegistroMsg, RsaException.InvalidRegistroErr);
								}
								head.tes_registro = head.tes_registro.Trim().ToUpper();
								if (head.tes_registro.Length > 0 && (head.tes_registro[0] < 'A' || head.tes_registro[0] > 'Z'))
								{
									throw new RsaException(RsaException.InvalidRegistroMsg, RsaException.InvalidRegistroErr);
								}
								if (head.tes_registro.Length > 1)
								{
									if (head.tes_registro[1] < 'A' || head.tes_registro[1] > 'Z')
									{
										throw new RsaException(RsaException.InvalidRegistroMsg, RsaException.InvalidRegistroErr);
									}
								}

								// Blank Doc
								CaricoMerciDb blank = new CaricoMerciDb();
								// Blank works on this year's connection to produce defaults for
								// the chosen register and year. Register, number and tes_oroold
								// are always taken from it, while store, date and section are used
								// only when the client left them 0 or empty.
								CaricoMerciDb.Blank(ref cmd, ref blank, (!string.IsNullOrWhiteSpace(head.tes_registro)) ? head.tes_registro : DbUtils.GetImpoOptions().dit_reg_car, year);
								head.tes_registro = blank.tes_registro;
								head.tes_num = blank.tes_num;
								if (head.tes_coddep == 0) { head.tes_coddep = blank.tes_coddep; }
								if (!head.tes_data.HasValue) { head.tes_data = blank.tes_data; }
								head.tes_oroold = blank.tes_oroold;
								// A missing causal is chosen by whether a document or invoice
								// number was given: dit_mag_acquisti when tes_n_doc or tes_n_fat
								// is non-blank, otherwise dit_mag_acq_no.
								if (head.tes_cau == 0)
								{
									if(!string.IsNullOrWhiteSpace(head.tes_n_doc) || !string.IsNullOrWhiteSpace(head.tes_n_fat))
									{
										head.tes_cau = DbUtils.GetImpoOptions().dit_mag_acquisti;
									}
									else
									{
										head.tes_cau = DbUtils.GetImpoOptions().dit_mag_acq_no;
									}
								}
								if (head.tes_sez == 0) { head.tes_sez = blank.tes_sez; }

								// History
								head.tes_data_ins = DateTime.Now;

								// Write Doc
								RegistroCronologico data = entry;
								// SqlWrite receives this year's command, DB_INSERT and the whole
								// RegistroCronologico by ref, so values it assigns while writing
								// show up in the returned item.
								DbUtils.SqlWrite(ref cmd, RegistroCronologico.Write, DbMessage.DB_INSERT, ref data, ref result, true);
								if (json.Data == null) json.Data = new List<RegistroCronologico>();
								json.Data.Add(data);
								json.RecordsTotal++;
							}
						}
						cn.Close();
					}
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}
				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			return json;
		}

		/// <summary>
		/// Adds rows to existing documents. Each entry goes to SqlWrite with DB_ADD_MOV through the
		/// overload without a command, and is echoed back as written.
		/// </summary>
		[HttpPost]
		public FacileJson<RegistroCronologico> AddRow([FromBody] FacileJson<RegistroCronologico> value)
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
			FacileJson<RegistroCronologico> json = new FacileJson<RegistroCronologico>();
			try
			{
				foreach (var entry in value.Data)
				{
					object result = null;
					/* Add movement sql */
					RegistroCronologico data = entry;
					DbUtils.SqlWrite(RegistroCronologico.Write, DbMessage.DB_ADD_MOV, ref data, ref result, true);
					if (json.Data == null) json.Data = new List<RegistroCronologico>();
					json.Data.Add(data);
					json.RecordsTotal++;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}
				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			return json;
		}

		/// <summary>
		/// Creates the registry data a posted line needs, without writing the line itself. It
		/// creates the article when its code is unknown, the lot when a lot code is given, a
		/// barcode link and serial records. Codes and texts are upper-cased and trimmed before
		/// anything is checked.
		/// </summary>
		[HttpPost]
		public void CreateRow([FromBody] FacileJson<CaricoRow> value)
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
			try
			{
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					cn.Open();
					OdbcCommand cmd = new OdbcCommand
					{
						Connection = cn
					};
					foreach (var entry in value.Data)
					{
						object result = null;
						CaricoRow data = entry;
						data.ana_codice = (data.ana_codice ?? string.Empty).ToUpper().Trim();
						data.ana_desc1 = (data.ana_desc1 ?? string.Empty).ToUpper().Trim();
						// Unlike ana_codice and ana_desc1, these fields get no null fallback, so
						// the posted line must supply them.
						data.ana_cod_fornitore = data.ana_cod_fornitore.ToUpper().Trim();
						data.ana_gruppo = data.ana_gruppo.ToUpper().Trim();
						data.ana_sottog = data.ana_sottog.ToUpper().Trim();
						data.bar_barcode = data.bar_barcode.ToUpper().Trim();
						if(data.mov != null)
						{
							data.mov.mov_lotto = data.mov.mov_lotto.ToUpper().Trim();
						}

						// Validation runs after normalisation, so a code made only of spaces fails
						// as missing. These HttpResponseExceptions are rethrown by the catch below
						// as 400.
						if (string.IsNullOrWhiteSpace(data.ana_codice))
						{
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Articolo Obbligatorio");
						}
						if (string.IsNullOrWhiteSpace(data.ana_desc1))
						{
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione Articolo Obbligatorio");
						}
						if (data.iva_codice == 0)
						{
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Iva Obbligatorio");
						}

						// Inserisce Articolo
						ArtAnagDb art = new ArtAnagDb();
						// An existing article is used as is, with none of its data updated from
						// the line; a new one starts from the ArtAnagDb.Blank defaults plus the
						// line's codes.
						if (!ArtAnagDb.Search(ref cmd, data.ana_codice, ref art))
						{
							OdbcCommand save_cmd = null;
							ArtAnagDb.Blank(ref save_cmd, ref art);
							art.ana_codice = data.ana_codice;
							art.ana_desc1 = data.ana_desc1;
							art.ana_mis = data.mis_codice;
							art.ana_mer = data.mer_codice;
							art.ana_iva = data.iva_codice;
							art.ana_rep = data.rep_codice;
							art.ana_mar = data.mar_codice;
							art.ana_sta = data.sta_codice;

							art.ana_cod_fornitore = data.ana_cod_fornitore;
							art.ana_gruppo = data.ana_gruppo;
							art.ana_sottog = data.ana_sottog;
							// Recupera anche info gestione lotti personalizzate
							if (data.mov != null && DbUtils.GetImpoOptions().dit_usa_lotti && !string.IsNullOrWhiteSpace(data.mov.mov_lotto))
							{
								// Lot and serial flags on a new article are switched on only when
								// the company options enable them and the line actually carries a
								// lot code or at least one serial.
								art.ana_gest_lotti = true;
							}
							// Recupera anche info seriali
							if (data.mov != null && DbUtils.GetImpoOptions().dit_gest_seriali)
							{
								if(data.mov.serials?.Count > 0)
								{
									art.ana_gest_seriali = true;
								}
							}

							// The article insert uses the SqlWrite overload without a command, not
							// the open cmd.
							DbUtils.SqlWrite(ArtAnagDb.Write, DbMessage.DB_INSERT, ref art, ref result);
						}

						// Inserisci lotto se indicato
						if(data.mov != null && !string.IsNullOrWhiteSpace(data.mov.mov_lotto))
						{
							// Controlla data scadenza
							if(data.mov.mov_scadenza == null || data.mov.mov_scadenza <= DateTime.Today)
							{
								// A lot code requires an expiry strictly after today, so an expiry
								// equal to today gets a 400. This check runs even when the lot
								// already exists.
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Scadenza non valida");
							}
							LottiDb lot = new LottiDb();
							if (!LottiDb.Search(ref cmd, art.ana_codice, data.mov.mov_lotto, ref lot))
							{
								// Only unknown lots are created, with lot_start stamped at the
								// current time; an existing lot keeps its expiry.
								DbUtils.Initialize(ref lot);
								lot.lot_codice = art.ana_codice;
								lot.lot_lotto = data.mov.mov_lotto;
								lot.lot_scadenza = data.mov.mov_scadenza;
								lot.lot_start = DateTime.Now;
								DbUtils.SqlWrite(LottiDb.Write, DbMessage.DB_INSERT, ref lot, ref result);
							}
						}

						// Inserisce codice a barre
						if (!string.IsNullOrWhiteSpace(data.bar_barcode))
						{
							// A barcode equal to an existing article code is left alone. Otherwise
							// an existing barcode is repointed to this article when
							// string.Compare, which is case-sensitive, finds a different article,
							// and an unknown barcode is created with quantity 1.
							ArtAnagDb art2 = null;
							if (!ArtAnagDb.Search(ref cmd, data.bar_barcode, ref art2))
							{
								BarcodeDb barcode = new BarcodeDb();
								if (BarcodeDb.Search(ref cmd, data.bar_barcode, ref barcode))
								{
									if (string.Compare(barcode.bar_codart, art.ana_codice) != 0)
									{
										string save_result = null;
										barcode.bar_codart = art.ana_codice;
										DbUtils.SqlWrite(BarcodeDb.Write, DbMessage.DB_UPDATE, ref barcode, ref save_result);
									}
								}
								else
								{
									string save_result = null;
									DbUtils.Initialize(ref barcode);
									barcode.bar_barcode = data.bar_barcode;
									barcode.bar_codart = art.ana_codice;
									barcode.bar_qta = 1;
									DbUtils.SqlWrite(BarcodeDb.Write, DbMessage.DB_INSERT, ref barcode, ref save_result);
								}
							}
						}

						// Inserisce seriali
						// NOTA BENE: DEVE ESSERE PRESENTE SOLAMENTE IN CARICHI MERCI, NON NEI BUONI O CC
						if(DbUtils.GetImpoOptions().dit_gest_seriali)
						{
							// Serials are stored only when the article, new or existing, has
							// ana_gest_seriali set. Each one is trimmed and inserted only if
							// SerialsDb.Search does not already find it for that article.
							if (data.mov?.serials != null && art.ana_gest_seriali)
							{
								foreach (var seriale in data.mov.serials)
								{
									SerialsDb serialTemp = null;
									if (!SerialsDb.Search(ref cmd, art.ana_codice, seriale.Trim(), ref serialTemp))
									{
										SerialsDb sedb = new SerialsDb();
										sedb.ser_cod_art = art.ana_codice;
										sedb.ser_serial = seriale.Trim();
										DbUtils.SqlWrite(SerialsDb.Write, DbMessage.DB_INSERT, ref sedb, ref result);
									}
								}
							}
						}

					}

				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}
				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
		}

		/// <summary>
		/// Updates rows of existing documents with DB_UPDATE_MOV, one SqlWrite per entry, and
		/// returns the entries as written.
		/// </summary>
		[HttpPut]
		public FacileJson<RegistroCronologico> UpdateRow([FromBody] FacileJson<RegistroCronologico> value)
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
			FacileJson<RegistroCronologico> json = new FacileJson<RegistroCronologico>();
			try
			{
				foreach (var entry in value.Data)
				{
					object result = null;
					RegistroCronologico data = entry;
					DbUtils.SqlWrite(RegistroCronologico.Write, DbMessage.DB_UPDATE_MOV, ref data, ref result, true);
					if (json.Data == null) json.Data = new List<RegistroCronologico>();
					json.Data.Add(data);
					json.RecordsTotal++;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}
				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			return json;
		}

		/// <summary>
		/// Applies the same per-entry pattern with DB_UPDATE_HEAD.
		/// </summary>
		[HttpPut]
		public FacileJson<RegistroCronologico> UpdateHeader([FromBody] FacileJson<RegistroCronologico> value)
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
			FacileJson<RegistroCronologico> json = new FacileJson<RegistroCronologico>();
			try
			{
				foreach (var entry in value.Data)
				{
					object result = null;
					RegistroCronologico data = entry;
					DbUtils.SqlWrite(RegistroCronologico.Write, DbMessage.DB_UPDATE_HEAD, ref data, ref result, true);
					if (json.Data == null) json.Data = new List<RegistroCronologico>();
					json.Data.Add(data);
					json.RecordsTotal++;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}
				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			return json;
		}

		/*****************************************************************/
		/* Function: Put                                                 */
		/* Aim: Update the List with passed items                        */
		/*****************************************************************/
		public FacileJson<RegistroCronologico> Put([FromBody] FacileJson<RegistroCronologico> value)
		{
			// Rewrites documents with DB_UPDATE, calling SqlWrite without the trailing true
			// argument that the other RegistroCronologico writes pass.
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
			FacileJson<RegistroCronologico> json = new FacileJson<RegistroCronologico>();
			try
			{
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					cn.Open();
					foreach (var entry in value.Data)
					{
						object result = null;
						RegistroCronologico data = entry;
						DbUtils.SqlWrite(RegistroCronologico.Write, DbMessage.DB_UPDATE, ref data, ref result);
						if (json.Data == null) json.Data = new List<RegistroCronologico>();
						json.Data.Add(data);
						json.RecordsTotal++;
					}
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}
				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			return json;
		}

		/*****************************************************************/
		/* Function: DeleteRow                                           */
		/* Aim: Delete Item from Current List                            */
		/*****************************************************************/
		[HttpPost]
		public FacileJson<RegistroCronologico> DeleteRow(FacileJson<RegistroCronologico> value)
		{
			// Removes rows with DB_DELETE_MOV per entry. The body binds without FromBody because
			// Web API reads complex parameter types from the request body by default.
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
			FacileJson<RegistroCronologico> json = new FacileJson<RegistroCronologico>();
			try
			{
				foreach (var entry in value.Data)
				{
					object result = null;
					RegistroCronologico data = entry;
					DbUtils.SqlWrite(RegistroCronologico.Write, DbMessage.DB_DELETE_MOV, ref data, ref result, true);
					if (json.Data == null) json.Data = new List<RegistroCronologico>();
					json.Data.Add(data);
					json.RecordsTotal++;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}
				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			return json;
		}

		/*****************************************************************/
		/* Function: Delete                                              */
		/* Aim: Delete Item from database                                */
		/*****************************************************************/
		[HttpDelete]
		public void Delete(int id, int id2)
		{
			// Deletes the document whose year and number are id and id2, the argument order
			// GetById uses for the same search. It answers 404 when the search finds nothing;
			// otherwise it deletes the loaded header with DB_DELETE.
			try
			{
				// Verifica Esistenza risorsa
				CaricoMerciDb head = new CaricoMerciDb();
				OdbcCommand cmd = null;
				if (!CaricoMerciDb.Search(ref cmd, id, id2, ref head))
				{
					// Because this 404 is thrown inside the try, the HttpResponseException catch
					// logs it and passes it through unchanged.
					throw CreateHttpResponseException(System.Net.HttpStatusCode.NotFound, "Risorsa non trovata");
				}
				object result = null;
				DbUtils.SqlWrite(CaricoMerciDb.Write, DbMessage.DB_DELETE, ref head, ref result);
			}
			catch (RsaException ex)
			{
				// A CancelErr raised by the delete is reported as 403 instead of 500, with the
				// same RsaResponse body.
				if (ex.ErrorCode == RsaException.CancelErr)
				{
					RsaResponse forbidden = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
					throw CreateHttpResponseException(HttpStatusCode.Forbidden, forbidden);
				}
				RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}
				RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
			}
		}

	}
}
