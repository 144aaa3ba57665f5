/*
 * Serves accounting journal entries stored in admin.pnota1 over HTTP, and builds ledger views from
 * the admin.pnotaro2 row table. The endpoints cover listing and search, lookup by code, a blank
 * template, an account ledger card with a running balance, the next protocol number, and batch
 * insert with an optional recalculation and instalment schedule. They also cover PDF export,
 * recalculation, imbalance handling, full and partial update, and delete. Most actions open an
 * ODBC connection, share one OdbcCommand across PNotaDb and lookup helpers, and wrap results in a
 * FacileJson envelope. Post calls GetProt in-process to number each entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Web;
using System.Web.Http;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;
using System.Web.Http.Cors;
using Serilog;

namespace FacileWebApiService.Controller
{
	/// <summary>
	/// The three wildcards let any origin, any request header and any HTTP method reach every
	/// action of this controller.
	/// </summary>
	[EnableCors("*", "*", "*")]
	public class PNotaController : RsaApiController
	{
		/// <summary>
		/// Returns a one-element envelope holding a PNotaDb that PNotaDb.Blank fills through the
		/// open command, so clients can start a new entry from server-side defaults.
		/// </summary>
		[HttpGet]
		public FacileJson<PNotaDb> Blank()
		{
			FacileJson<PNotaDb> ret = new FacileJson<PNotaDb>();

			try
			{
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();

					OdbcCommand cmd = new OdbcCommand
					{
						Connection = cn
					};

					PNotaDb value = new PNotaDb();
					PNotaDb.Blank(ref cmd, ref value);
					// The Data list is created only when the envelope has none, so RecordsTotal
					// ends at 1 together with the single added element.
					ret.Data ??= new List<PNotaDb>();
					ret.Data.Add(value);
					ret.RecordsTotal++;

					cn.Close();
				}
			}
			catch (RsaException ex)
			{
				// Errors raised by the application layer keep their own code and stack trace but
				// are always reported as HTTP 500.
				RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (OdbcException ex)
			{
				// Only the first driver error supplies the native code; when the error collection
				// is empty the response carries 0.
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}

				RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (HttpResponseException ex)
			{
				// generate an exception log
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");

				// re-throw this exception
				throw;
			}
			catch (Exception ex)
			{
				// Only exceptions not matched above reach this handler. The HttpResponseException
				// handler sits before it, so 400 and 404 responses thrown inside the try keep
				// their status instead of being rewrapped as 500.
				RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}

			return ret;
		}
		/// <summary>
		/// Lists entries page by page. The filter is a raw SQL condition, search is a text matched
		/// with LIKE, orderby is a column list, and top/skip are paging values handed to
		/// QueryAdapt. When inlinecount is set, RecordsTotal reports the full match count rather
		/// than the page size.
		/// </summary>
		[HttpGet]
		[Route("api/pnota/get")]
		public FacileJson<PNotaDb> Get(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
		{
			// Data starts as an empty list, so a query with no matches returns an empty array
			// rather than a missing one.
			FacileJson<PNotaDb> ret = new FacileJson<PNotaDb> {Data = new List<PNotaDb>()};

			try
			{
				// The filter is rejected before any connection is opened when SqlDangerCheck flags
				// it; the RsaException then becomes a 500 response.
				if (filter.SqlDangerCheck())
					throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();

					OdbcCommand cmd = new OdbcCommand
					{
						Connection = cn
					};

					// The search text is upper-cased and quoted once and reused in both queries.
					// No wildcard is added here, so any partial matching depends on what the
					// caller or SqlQuote puts in the pattern.
					string search1 = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();

					// Stays 0 when inlinecount is false; in that case RecordsTotal is the number
					// of rows actually read.
					long count = 0;

					if (inlinecount)
					{
						// The count query must receive exactly the same WHERE text as the data
						// query below, otherwise the reported total would not match the rows that
						// paging walks through.
						string cmdText = PNotaDb.GetCountQuery();

						if (string.IsNullOrWhiteSpace(filter))
						{
							// The pno_codice > 0 condition is always present, and a caller filter
							// is wrapped in parentheses so that an OR inside it cannot widen the
							// base condition.
							cmdText += " WHERE pno_codice > 0";
						}
						else
						{
							cmdText += " WHERE pno_codice > 0 AND (" + filter + ")";
						}

						if (!string.IsNullOrWhiteSpace(search))
						{
							// On a FairCom database the numeric code is cast to VARCHAR(15) and
							// trimmed before the LIKE; other database types use a plain CAST to
							// VARCHAR. Both branches search the same four description columns.
							if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB)
							{
								cmdText += " AND (pno_des_cau LIKE " + search1 +
								           " OR cli_desc LIKE " + search1 +
								           " OR for_desc LIKE " + search1 +
								           " OR pag_desc LIKE " + search1 +
								           " OR TRIM(CAST(pno_codice AS VARCHAR(15))) LIKE " + search1 +
								           ")";
							}
							else
							{
								cmdText += " AND (pno_des_cau LIKE " + search1 +
								           " OR cli_desc LIKE " + search1 +
								           " OR for_desc LIKE " + search1 +
								           " OR pag_desc LIKE " + search1 +
								           " OR CAST(pno_codice AS VARCHAR) LIKE " + search1 +
								           ")";
							}
						}

						// Paging values of 0 are passed so that the count covers every matching
						// row, not just one page.
						cmd.CommandText = DbUtils.QueryAdapt(cmdText, 0, 0);
						count = Convert.ToInt64(cmd.ExecuteScalar());
					}

					{
						// The data query always starts from the joined query text, whatever value
						// the joined argument has.
						string cmdText = PNotaDb.GetJoinQuery();

						if (string.IsNullOrWhiteSpace(filter))
						{
							cmdText += " WHERE pno_codice > 0";
						}
						else
						{
							cmdText += " WHERE pno_codice > 0 AND (" + filter + ")";
						}

						if (!string.IsNullOrWhiteSpace(search))
						{
							if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB)
							{
								cmdText += " AND (pno_des_cau LIKE " + search1 +
								           " OR cli_desc LIKE " + search1 +
								           " OR for_desc LIKE " + search1 +
								           " OR pag_desc LIKE " + search1 +
								           " OR TRIM(CAST(pno_codice AS VARCHAR(15))) LIKE " + search1 +
								           ")";
							}
							else
							{
								cmdText += " AND (pno_des_cau LIKE " + search1 +
								           " OR cli_desc LIKE " + search1 +
								           " OR for_desc LIKE " + search1 +
								           " OR pag_desc LIKE " + search1 +
								           " OR CAST(pno_codice AS VARCHAR) LIKE " + search1 +
								           ")";
							}
						}

						// Without an explicit order, the highest codes come first, so the newest
						// entries appear on the first page.
						if (string.IsNullOrWhiteSpace(orderby))
						{
							cmdText += " ORDER BY pno_codice DESC";
						}
						else
						{
							// A column list that fails IsOrderByList produces a 400, which passes
							// through the HttpResponseException handler with its status intact.
							if (!orderby.IsOrderByList())
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
							cmdText += " ORDER BY " + orderby;
						}

						// QueryAdapt receives top and skip, so paging is applied to the ordered
						// query text.
						cmd.CommandText = DbUtils.QueryAdapt(cmdText, top, skip);

						OdbcDataReader reader = cmd.ExecuteReader();

						while (reader.Read())
						{
							PNotaDb value = new PNotaDb();
							DbUtils.SqlRead(ref reader, ref value, null, false);
							// Folds pno_desc into pno_des_cau and blanks it, so clients see a
							// single description. For example, "FATTURA " plus "N.5" becomes
							// "FATTURA N.5" with pno_desc empty. Post and Put also clear pno_desc
							// before writing.
							value.pno_des_cau += value.pno_desc;
							value.pno_desc = "";
							ret.Data.Add(value);
							// Counts the rows on this page; when inlinecount is set, the full
							// count replaces this value after the loop.
							ret.RecordsTotal++;
						}

						// The reader is closed before the connection, so the connection is not
						// closed while the reader is still open.
						reader.Close();
					}

					cn.Close();

					if (inlinecount)
					{
						// Replaces the page count with the total from the count query, letting
						// clients compute how many pages exist.
						ret.RecordsTotal = count;
					}
				}
			}
			catch (RsaException ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}

				RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (HttpResponseException ex)
			{
				// generate an exception log
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");

				// re-throw this exception
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}

			return ret;
		}

		[HttpGet]
		[Route("api/pnota/getjoined")]
		public FacileJson<PNotaDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
		{
			// Identical to Get with joined forced to true.
			return Get(top,skip,orderby,search,filter,inlinecount,true);
		}

		/// <summary>
		/// Returns one entry by its code. A missing record produces a 404 rather than an empty
		/// envelope.
		/// </summary>
		[HttpGet]
		[Route("api/pnota/get/{codice}")]
		[Route("api/pnota/get/{codice}/{joined}")]
		[Route("api/pnota/getbyid/{codice}")]
		public FacileJson<PNotaDb> GetById(int codice, bool joined=false)

		{
			FacileJson<PNotaDb> jsonObject = new FacileJson<PNotaDb>();

			try
			{
				PNotaDb value = new PNotaDb();
				// No connection is opened here; a null command is handed to PNotaDb.Search along
				// with the joined flag.
				OdbcCommand cmd = null;

				if (PNotaDb.Search(ref cmd, codice, ref value, joined))
				{
					jsonObject.Data ??= new List<PNotaDb>();
					jsonObject.Data.Add(value);
					jsonObject.RecordsTotal++;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}

				RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (HttpResponseException ex)
			{
				// generate an exception log
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");

				// re-throw this exception
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}

			// Placed after the try block so that the 404 is not caught and turned into a 500 by
			// the handlers above.
			if (jsonObject.RecordsTotal == 0)
			{
				throw CreateHttpResponseException(HttpStatusCode.NotFound, "Record non trovato : " + codice);
			}

			return jsonObject;
		}

		[HttpGet]
		[Route("api/pnota/getjoinedbyid/{codice}")]
		public FacileJson<PNotaDb> GetJoinedById(int codice)

		{
			// Same as GetById with the joined variant requested.
			return GetById(codice, true);
		}

		/// <summary>
		/// Builds the ledger card for the account mas/con/sot as one SchedaPNota. It holds each row
		/// with a running balance plus the debit, credit and balance totals. When saldoIniziale is
		/// set and a start date is given, the totals are seeded with the net of all earlier rows.
		/// </summary>
		[HttpGet]
		[Route("api/pnota/schedaconto/{mas}/{con}/{sot}/{start}/{stop}/{saldoIniziale}")]
		[Route("api/pnota/schedaconto/{mas}/{con}/{sot}/{start}/{stop}/{saldoIniziale}/{sez}")]
		[Route("api/pnota/schedaconto/get/{mas}/{con}/{sot}/{start}/{stop}/{saldoIniziale}")]
		[Route("api/pnota/schedaconto/get/{mas}/{con}/{sot}/{start}/{stop}/{saldoIniziale}/{sez}")]
		public FacileJson<SchedaPNota> SchedaConto(int mas, int con, int sot, DateTime? start, DateTime? stop, bool saldoIniziale = false, int sez = 0)
		{
			FacileJson<SchedaPNota> jsonObject = new FacileJson<SchedaPNota> {Data = new List<SchedaPNota>()};

			// Any non-positive account part returns an envelope with an empty list and
			// RecordsTotal 0, not an error.
			if (mas <= 0 || con <= 0 || sot <= 0)
			{
				return jsonObject;
			}

			if (stop == null)
			{
				// An open-ended range runs up to the current moment.
				stop = DateTime.Now;
			}

			try
			{
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();

					OdbcCommand cmd = new OdbcCommand
					{
						Connection = cn
					};


					// Totals start at zero so that the opening-balance query and the row loop can
					// both add into them.
					SchedaPNota value = new SchedaPNota {tot_dare = 0, tot_avere = 0, tot_saldo = 0};

					// The opening balance needs a start date, because it sums only rows dated
					// strictly before start.
					if (saldoIniziale && start != null)
					{
						// Rows of type 'D' count as debit. Every other type counts as credit and
						// is subtracted in Saldo, so Saldo equals Dare minus Avere for the earlier
						// rows.
						string s = @"
						SELECT SUM(CASE
							WHEN row_tipo = 'D'  THEN row_importo
						ELSE 0.0
						END) AS Dare,
							SUM(CASE
						WHEN row_tipo <> 'D'  THEN row_importo
						ELSE 0.0
						END) AS Avere,
							SUM(CASE
						WHEN row_tipo = 'D'  THEN row_importo
						ELSE - row_importo
						END) AS Saldo
						FROM admin.pnotaro2
						WHERE row_mas = ? AND row_con = ? AND row_sot = ? AND row_data < ?";

						// The section is inlined into the text rather than bound, so it does not
						// shift the positions of the ? parameters.
						if (sez !=0 )
						{
							var text1 = $@" AND row_sez = {sez}";
							s += text1;
						}

						cmd.CommandText = DbUtils.QueryAdapt(s, 0, 0);

						// ODBC parameters are positional. They must be added in the order of the ?
						// marks: mas, con, sot, start.
						cmd.Parameters.Clear();
						cmd.Parameters.Add("mas", OdbcType.Int).Value = mas;
						cmd.Parameters.Add("con", OdbcType.Int).Value = con;
						cmd.Parameters.Add("sot", OdbcType.Int).Value = sot;
						cmd.Parameters.Add("start", OdbcType.DateTime).Value = start;

						// SUM yields NULL when no earlier rows exist, so each column is checked
						// before it is added and the totals stay at zero in that case.
						OdbcDataReader rd = cmd.ExecuteReader();

						while (rd.Read())
						{
							if (!rd.IsDBNull(rd.GetOrdinal("Dare")))
							{
								value.tot_dare += rd.GetDouble(rd.GetOrdinal("Dare"));
							}

							if (!rd.IsDBNull(rd.GetOrdinal("Avere")))
							{
								value.tot_avere += rd.GetDouble(rd.GetOrdinal("Avere"));
							}

							if (!rd.IsDBNull(rd.GetOrdinal("Saldo")))
							{
								value.tot_saldo += rd.GetDouble(rd.GetOrdinal("Saldo"));
							}
						}

						rd.Close();
					}

					// row_saldo is selected as 0.0 only as a placeholder; the loop below
					// overwrites it with the running balance.
					string cmdText = @"
					SELECT row_codice, row_tipo, row_data, row_n_doc, row_d_doc, row_sez, row_importo, row_clfo, row_descac, row_saldo = 0.0
					FROM admin.pnotaro2
					WHERE row_mas = ? AND row_con = ? AND row_sot = ?";

					if (sez != 0)
					{
						var text1 = $@" AND row_sez = {sez}";
						cmdText += text1;
					}
					
					// With a start date the range is start to stop inclusive; without one it
					// covers every row up to stop.
					if (start != null)
					{
						cmdText += " AND row_data BETWEEN ? AND ?";
					}
					else
					{
						cmdText += " AND row_data <= ?";
					}

					// The command is reused, so the old parameters are cleared before the new ones
					// are added in the order of the ? marks.
					cmd.CommandText = DbUtils.QueryAdapt(cmdText, 0, 0);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("mas", OdbcType.Int).Value = mas;
					cmd.Parameters.Add("con", OdbcType.Int).Value = con;
					cmd.Parameters.Add("sot", OdbcType.Int).Value = sot;

					// The start parameter is added only when the BETWEEN clause exists, keeping
					// the parameter count equal to the number of ? marks.
					if (start != null)
					{
						cmd.Parameters.Add("start", OdbcType.DateTime).Value = start;
					}

					cmd.Parameters.Add("stop", OdbcType.DateTime).Value = stop;

					// The running balance builds up in whatever order the reader returns rows;
					// this query contains no ORDER BY.
					OdbcDataReader reader = cmd.ExecuteReader();

					while (reader.Read())
					{
						SchedaPNotaRows o = new SchedaPNotaRows();
						DbUtils.SqlRead(ref reader, ref o, null, false);

						// When a client or supplier is present, it is appended to the description
						// after an arrow, giving "description -> name".
						if (!string.IsNullOrWhiteSpace(o.row_clfo))
						{
							o.row_descac += " -> ";
							o.row_descac += o.row_clfo;
						}

						// Debit rows raise the balance and credit rows lower it. For example, with
						// an opening balance of 100, a debit of 50 gives 150 and a later credit of
						// 30 gives 120; those are the row_saldo values stored on the two rows.
						if (string.Compare(o.row_tipo, "D", StringComparison.CurrentCulture) == 0)
						{
							value.tot_saldo += o.row_importo;
							value.tot_dare += o.row_importo;
						}
						else
						{
							value.tot_saldo -= o.row_importo;
							value.tot_avere += o.row_importo;
						}

						// Each row keeps the balance as it stands after that row, so the last
						// row's row_saldo equals the final tot_saldo before rounding.
						o.row_saldo = value.tot_saldo;

						value.rows.Add(o);
					}

					reader.Close();
					// Only the three totals are rounded, and only at the end, so the row balances
					// keep full precision. Midpoints go away from zero; for example, 0.125 becomes
					// 0.13.
					value.tot_dare = Math.Round(value.tot_dare, 2, MidpointRounding.AwayFromZero);
					value.tot_avere = Math.Round(value.tot_avere, 2, MidpointRounding.AwayFromZero);
					value.tot_saldo = Math.Round(value.tot_saldo, 2, MidpointRounding.AwayFromZero);

					// The whole card is a single element, so RecordsTotal is 1 on success.
					jsonObject.Data.Add(value);
					jsonObject.RecordsTotal++;

					cn.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}

				RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (HttpResponseException ex)
			{
				// generate an exception log
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");

				// re-throw this exception
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}

			return jsonObject;
		}

		/// <summary>
		/// Proposes the next protocol number for a section, year and register by reading the stored
		/// counters. A section or year of 0 yields 0, and no matching counter record yields 1. This
		/// method does not write the counter back.
		/// </summary>
		[HttpGet]
		[Route("api/pnota/getprot/{sez}/{anno}/{reg}")]
		public FacileJson<int> GetProt(int sez, int anno, int reg)
		{
			FacileJson<int> jsonObject = new FacileJson<int> {Data = new List<int>()};

			try
			{
				// The default of 1 is what is returned when SezioniTotaliDb.Search finds no record
				// for the section and year.
				int num = 1;

				if (sez == 0)
				{
					jsonObject.RecordsTotal++;
					jsonObject.Data.Add(0);
					return jsonObject;
				}

				if (anno == 0)
				{
					jsonObject.RecordsTotal++;
					jsonObject.Data.Add(0);
					return jsonObject;
				}

				SezioniTotaliDb value = new SezioniTotaliDb();
				OdbcCommand cmd = null;
				// A null command is handed to the lookup, so no connection is opened in this
				// method.
				if (SezioniTotaliDb.Search(ref cmd, sez, anno, ref value))
				{
					// Registers 2 to 7 map in order to the counters tse_prog_iva_0 through
					// tse_prog_iva_5, and any other register gives 0. For example, register 3 with
					// tse_prog_iva_1 at 41 yields 42.
					switch (reg)
					{
						case 2:
							num = value.tse_prog_iva_0 + 1;
							break;
						case 3:
							num = value.tse_prog_iva_1 + 1;
							break;
						case 4:
							num = value.tse_prog_iva_2 + 1;
							break;
						case 5:
							num = value.tse_prog_iva_3 + 1;
							break;
						case 6:
							num = value.tse_prog_iva_4 + 1;
							break;
						case 7:
							num = value.tse_prog_iva_5 + 1;
							break;
						default:
							num = 0;
							break;
					}
				}

				// The envelope always ends with exactly one number, which Post relies on when it
				// reads Data[0].
				jsonObject.RecordsTotal++;
				jsonObject.Data.Add(num);
			}
			catch (RsaException ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}

				RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (HttpResponseException ex)
			{
				// generate an exception log
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				// re-throw this exception
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}

			return jsonObject;
		}

		/// <summary>
		/// Inserts a batch of entries with consecutive new codes. With recalc set, each entry is
		/// first completed from its accounting cause, gets a protocol number and is recalculated.
		/// For entries with a payment code, an instalment schedule is built and returned in
		/// sca_data.
		/// </summary>
		[HttpPost]
		[Route("api/pnota/post")]
		[Route("api/pnota/post/{recalc}")]
		public FacileJson<PNotaDb> Post([FromBody] FacileJson<PNotaDb> value, bool recalc = false)
		{
			if (value == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}

			if (value.Data == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			}

			// The declared RecordsTotal must equal the actual list length; a mismatch is a 400
			// before any database work starts.
			if (value.Data.Count != value.RecordsTotal)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			}


			FacileJson<PNotaDb> ret = new FacileJson<PNotaDb>();

			try
			{
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();
					OdbcCommand cmd = new OdbcCommand
					{
						Connection = cn,
						CommandText = DbUtils.QueryAdapt(@"SELECT COALESCE(MAX(pno_codice),0) FROM admin.pnota1", 0, 0)
					};

					// COALESCE makes an empty table start from 0, so the first entry gets code 1.
					long cnt = Convert.ToInt64(cmd.ExecuteScalar());

					foreach (var pNotaDb in value.Data)
					{
						object iObj = null;

						PNotaDb xObj = pNotaDb;

						// Codes are assigned from the running maximum. With a maximum of 120, a
						// batch of three gets 121, 122 and 123, because cnt advances only after a
						// successful write.
						xObj.pno_codice = 1 + (int)cnt;
						xObj.pno_desc = "";
						xObj.pno_des_cau = (xObj.pno_des_cau ?? "").ToUpper().Trim();

						// An empty description is a 400 only when a single record is posted.
						// Within a larger batch, such a record is neither written nor returned,
						// and the next record reuses its code.
						if (string.IsNullOrWhiteSpace(xObj.pno_des_cau))
						{
							if (value.Data.Count == 1)
							{
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
							}
						}
						else
						{
							// Recalculation loads the accounting cause named by pno_cau; an
							// unknown cause aborts the whole request with an RsaException.
							if (recalc)
							{
								CauContDb cac = new CauContDb();
								if (!CauContDb.Search(ref cmd, xObj.pno_cau, ref cac))
								{
									throw new RsaException(RsaException.CauContMsg, RsaException.CauContErr);
								}

								xObj.pno_reg = cac.cac_reg;
								xObj.pno_cau_iva = cac.cac_iva;
								xObj.pno_cau_riv = cac.cac_riv;
								xObj.pno_split_payment = cac.cac_split_payment;

								// A cause section of 0 leaves the entry's own section unchanged.
								if (cac.cac_sez != 0)
								{
									xObj.pno_sez = cac.cac_sez;
								}

								// Normalises the cause's client/supplier flag: 0 stays 0, 1 stays
								// 1, and any other value becomes 2.
								if (cac.cac_cli_for == 0)
								{
									xObj.pno_rel = 0;
								}
								else if (cac.cac_cli_for == 1)
								{
									xObj.pno_rel = 1;
								}
								else
								{
									xObj.pno_rel = 2;
								}

								// Calls the GetProt action in-process with the section, the year
								// of the entry date and the register copied from the cause. Its
								// failures arrive as an HttpResponseException and are rethrown
								// unchanged by the handler below.
								var fj = GetProt(xObj.pno_sez, xObj.pno_data.Year, xObj.pno_reg);

								if (fj.Data != null)
								{
									//Assegno il numero di protocollo alla registrazione di prima nota
									xObj.pno_prot = fj.Data[0];
								}

								// Recalculation runs with its update flag set and all four extra
								// amounts at zero, before the insert below.
								PNotaDb.RecalcPNota(ref cmd, ref xObj, true, 0, 0, 0, 0);
							}

							// The insert reuses the command that holds the open connection, so all
							// records of the batch share one connection.
							DbUtils.SqlWrite(ref cmd, PNotaDb.Write, DbMessage.DB_INSERT, ref xObj, ref iObj, true);

							// The next code continues from the value left in pno_codice after the
							// write.
							cnt = xObj.pno_codice;

							// xObj and pNotaDb refer to the same object, so the schedule built
							// below after the insert reaches the client in ret but is not part of
							// the insert. Schedules are built only for a non-zero payment code and
							// a pno_rel other than 2.
							if (pNotaDb.pno_pag != 0)
							{
								if (pNotaDb.pno_rel != 2)
								{
									PagamentiDb pag = new PagamentiDb();
									if (PagamentiDb.Search(ref cmd, pNotaDb.pno_pag, ref pag))
									{
										// A mixed payment type with no instalments is treated as
										// one instalment so that a schedule is still produced.
										if (pag.pag_tipo_pag == (int)TipiPagamento.Misti)
										{
											//Se il codice di pagamento è misto allora devo cmq gestire le scadenze
											if (pag.pag_rate == 0)
											{
												pag.pag_rate = 1;
											}
										}

										if (pag.pag_rate != 0)
										{
											pNotaDb.sca_data = new GenScadenze();
											// Client entries take the bank from the client record;
											// any other pno_rel value takes it from the supplier
											// record found by the same pno_cli_for code.
											if (pNotaDb.pno_rel == (short)DstRel.REL_CLI)
											{
												ClientiDb cli = new ClientiDb();

												ClientiDb.Search(ref cmd, pNotaDb.pno_cli_for, ref cli, true);
												pNotaDb.sca_data.sca_cod_ban = cli.cli_ban;
												pNotaDb.sca_data.sca_des_ban = cli.ban_desc;
											}
											else
											{
												FornitoriDb an = new FornitoriDb();

												FornitoriDb.Search(ref cmd, pNotaDb.pno_cli_for, ref an, true);
												pNotaDb.sca_data.sca_cod_ban = an.for_ban;
												pNotaDb.sca_data.sca_des_ban = an.ban_desc;
											}

											ScadenzeDb sca = new ScadenzeDb();

											//Numero di rate
											int rt = pag.pag_rate;

											//Controllo per questa rate viene escluso uno tra i tre mesi di scadenza
											string[] stMese =
											{
												"",
												"",
												""
											};

											// -1 marks an unused slot. It can never equal a
											// DateTime month, so unconfigured slots exclude
											// nothing.
											short[] idMese =
											{
												-1,
												-1,
												-1
											};

											pag.pag_mese1 = pag.pag_mese1.Trim().ToUpper();
											pag.pag_mese2 = (pag.pag_mese2 ?? "").Trim().ToUpper();
											pag.pag_mese3 = (pag.pag_mese3 ?? "").Trim().ToUpper();

											stMese[0] = pag.pag_mese1;
											stMese[1] = pag.pag_mese2;
											stMese[2] = pag.pag_mese3;

											// Each of the three configured month names is matched
											// against the upper-case Italian month names; a name
											// that matches none leaves its slot at -1.
											for (int j = 0; j < 3; j++)
											{
												if (string.Compare(stMese[j], "GENNAIO", StringComparison.CurrentCulture) == 0)
												{
													idMese[j] = (short)Month.Gennaio;
												}
												else if (string.Compare(stMese[j], "FEBBRAIO", StringComparison.CurrentCulture) ==
												         0)
												{
													idMese[j] = (short)Month.Febbraio;
												}
												else if (string.Compare(stMese[j], "MARZO", StringComparison.CurrentCulture) == 0)
												{
													idMese[j] = (short)Month.Marzo;
												}
												else if (string.Compare(stMese[j], "APRILE", StringComparison.CurrentCulture) ==
												         0)
												{
													idMese[j] = (short)Month.Aprile;
												}
												else if (string.Compare(stMese[j], "MAGGIO", StringComparison.CurrentCulture) == 0)
												{
													idMese[j] = (short)Month.Maggio;
												}
												else if (string.Compare(stMese[j], "GIUGNO", StringComparison.CurrentCulture) == 0)
												{
													idMese[j] = (short)Month.Giugno;
												}
												else if (string.Compare(stMese[j], "LUGLIO", StringComparison.CurrentCulture) == 0)
												{
													idMese[j] = (short)Month.Luglio;
												}
												else if (string.Compare(stMese[j], "AGOSTO", StringComparison.CurrentCulture) == 0)
												{
													idMese[j] = (short)Month.Agosto;
												}
												else if (string.Compare(stMese[j], "SETTEMBRE", StringComparison.CurrentCulture) ==
												         0)
												{
													idMese[j] = (short)Month.Settembre;
												}
												else if (string.Compare(stMese[j], "OTTOBRE", StringComparison.CurrentCulture) == 0)
												{
													idMese[j] = (short)Month.Ottobre;
												}
												else if (string.Compare(stMese[j], "NOVEMBRE", StringComparison.CurrentCulture) ==
												         0)
												{
													idMese[j] = (short)Month.Novembre;
												}
												else if (string.Compare(stMese[j], "DICEMBRE", StringComparison.CurrentCulture) ==
												         0)
												{
													idMese[j] = (short)Month.Dicembre;
												}
											}

											sca.sca_data = null;

											pag.pag_tipo_scadenza = pag.pag_tipo_scadenza.Trim().ToUpper();

											// For DATA FATTURA, the first due date is pag_inizio
											// days after the document date, or after the entry
											// date when there is no document date.
											if (string.Compare(pag.pag_tipo_scadenza, "DATA FATTURA", StringComparison.CurrentCulture) ==
											    0)
											{
												if (pNotaDb.pno_data_doc != null)
												{
													sca.sca_data = pNotaDb.pno_data_doc.Value.AddDays(pag.pag_inizio);
												}
												else
												{
													sca.sca_data = pNotaDb.pno_data.AddDays(pag.pag_inizio);
												}
											}
											else if (string.Compare(pag.pag_tipo_scadenza, "DATA DIVERSA",
												         StringComparison.CurrentCulture) == 0)
											{
												//Scadenza dalla data di pagamento
												if (pNotaDb.pno_data_pag != null)
												{
													sca.sca_data = pNotaDb.pno_data_pag.Value.AddDays(pag.pag_inizio);
												}
												else
												{
													if (pNotaDb.pno_data_doc != null)
													{
														sca.sca_data = pNotaDb.pno_data_doc.Value.AddDays(pag.pag_inizio);
													}
													else
													{
														sca.sca_data = pNotaDb.pno_data.AddDays(pag.pag_inizio);
													}
												}
											}
											else if (string.Compare(pag.pag_tipo_scadenza, "FINE MESE", StringComparison.CurrentCulture) ==
											         0)
											{
												//cerco il primo giorno del mese successivo a quello della fattura
												DateTime dt;

												if (pNotaDb.pno_data_doc != null)
												{
													dt = pNotaDb.pno_data_doc.Value;
												}
												else
												{
													dt = pNotaDb.pno_data;
												}

												// For FINE MESE, the base date moves to the first
												// day of the next month, and December rolls over to
												// January of the next year. Adding pag_inizio - 1
												// makes pag_inizio 1 fall on that first day itself.
												if (dt.Month < 12)
												{
													dt = new DateTime(dt.Year, dt.Month + 1, 1);
												}
												else
												{
													dt = new DateTime(dt.Year + 1, 1, 1);
												}

												sca.sca_data = dt.AddDays(pag.pag_inizio - 1);
											}

											double impopagare = 0;
											double impofattura = 0;

											// Iterations 1 to 6 handle VAT slots 1 to 6, and
											// iteration 0 falls through to the default branch for
											// slot 0, so all seven slots are summed once each.
											for (int j = 0; j < 7; j++)
											{
												CodivaDb ivadb = new CodivaDb();

												switch (j)
												{
													case 1:
														CodivaDb.Search(ref cmd, pNotaDb.pno_iva_1, ref ivadb);

														// Normal VAT adds both the tax and the taxable
														// amount to the invoice total and counts the tax as
														// separately payable. Reverse charge adds only the
														// taxable amount. For example, 1000 taxable with 220
														// tax gives an invoice total of 1220 and 220
														// payable.
														if (ivadb.iva_tip != (short)TipoIva.TIPO_IVA_REVERSE_CHARGE)
														{
															impopagare += pNotaDb.pno_imposta_1;
															impofattura += pNotaDb.pno_impo_1 + pNotaDb.pno_imposta_1;
														}
														else
														{
															impofattura += pNotaDb.pno_impo_1;
														}

														break;
													case 2:
														CodivaDb.Search(ref cmd, pNotaDb.pno_iva_2, ref ivadb);

														if (ivadb.iva_tip != (short)TipoIva.TIPO_IVA_REVERSE_CHARGE)
														{
															impopagare += pNotaDb.pno_imposta_2;
															impofattura += pNotaDb.pno_impo_2 + pNotaDb.pno_imposta_2;
														}
														else
														{
															impofattura += pNotaDb.pno_impo_2;
														}

														break;
													case 3:
														CodivaDb.Search(ref cmd, pNotaDb.pno_iva_3, ref ivadb);

														if (ivadb.iva_tip != (short)TipoIva.TIPO_IVA_REVERSE_CHARGE)
														{
															impopagare += pNotaDb.pno_imposta_3;
															impofattura += pNotaDb.pno_impo_3 + pNotaDb.pno_imposta_3;
														}
														else
														{
															impofattura += pNotaDb.pno_impo_3;
														}

														break;
													case 4:
														CodivaDb.Search(ref cmd, pNotaDb.pno_iva_4, ref ivadb);

														if (ivadb.iva_tip != (short)TipoIva.TIPO_IVA_REVERSE_CHARGE)
														{
															impopagare += pNotaDb.pno_imposta_4;
															impofattura += pNotaDb.pno_impo_4 + pNotaDb.pno_imposta_4;
														}
														else
														{
															impofattura += pNotaDb.pno_impo_4;
														}

														break;
													case 5:
														CodivaDb.Search(ref cmd, pNotaDb.pno_iva_5, ref ivadb);

														if (ivadb.iva_tip != (short)TipoIva.TIPO_IVA_REVERSE_CHARGE)
														{
															impopagare += pNotaDb.pno_imposta_5;
															impofattura += pNotaDb.pno_impo_5 + pNotaDb.pno_imposta_5;
														}
														else
														{
															impofattura += pNotaDb.pno_impo_5;
														}

														break;
													case 6:
														CodivaDb.Search(ref cmd, pNotaDb.pno_iva_6, ref ivadb);

														if (ivadb.iva_tip != (short)TipoIva.TIPO_IVA_REVERSE_CHARGE)
														{
															impopagare += pNotaDb.pno_imposta_6;
															impofattura += pNotaDb.pno_impo_6 + pNotaDb.pno_imposta_6;
														}
														else
														{
															impofattura += pNotaDb.pno_impo_6;
														}

														break;
													default:
														//Iva ordinaria o habituale
														CodivaDb.Search(ref cmd, pNotaDb.pno_iva_0, ref ivadb);

														if (ivadb.iva_tip != (short)TipoIva.TIPO_IVA_REVERSE_CHARGE)
														{
															impopagare += pNotaDb.pno_imposta_0;
															impofattura += pNotaDb.pno_impo_0 + pNotaDb.pno_imposta_0;
														}
														else
														{
															impofattura += pNotaDb.pno_impo_0;
														}

														break;
												}
											}

											//Se l'importo è zero non posso fare la rata !
											if (impofattura != 0 && rt > 0)
											{
												double Prima = 0;
												double Ultima = 0;
												double Intermediate = 0;

												// A non-zero pag_tratta_1 adds one instalment, so
												// that the VAT can be paid in an instalment of its
												// own.
												if (pag.pag_tratta_1 != 0)
												{
													rt += 1;
												}

												// With pag_tratta_0, the total is split evenly
												// across all instalments, each share passed through
												// MyCeil(2), and the first instalment is one share.
												if (pag.pag_tratta_0 != 0)
												{
													//Divisione in parti uguali compreso la prima rata
													Intermediate = impofattura / rt;
													Intermediate = Intermediate.MyCeil(2);
													Prima = Intermediate;
												}
												else if (pag.pag_tratta_1 != 0)
												{
													//Divisione in parti uguali di cui la prima rata a parte e le altre assieme
													Prima = impopagare;
													Intermediate = (impofattura - impopagare) / (rt - 1);
													Intermediate = Intermediate.MyCeil(2);
												}
												else
												{
													//Divisione in parti uguali di cui la prima rata è la somma di tutte le altre compresa quella separata
													Intermediate = (impofattura - impopagare) / rt;
													Intermediate = Intermediate.MyCeil(2);
													Prima = Intermediate + impopagare;
												}

												if (rt == 1)
												{
													Ultima = impofattura;
												}
												else if (rt == 2)
												{
													Ultima = impofattura - Prima;
												}
												else
												{
													Ultima = impofattura - Prima - (Intermediate * (rt - 2));
												}

												int rif = 1;
												int ri1 = 1;

												// When rt is 1, the only instalment takes the
												// first-instalment amount, because the rif == 1 test
												// is checked before the last-instalment test.
												while (rif <= rt)
												{
													sca.sca_tipo_0 = 0;
													sca.sca_tipo_1 = 0;
													sca.sca_importo = Intermediate;

													if (rif == 1)
													{
														sca.sca_importo = Prima;
													}
													else if (rif == rt)
													{
														sca.sca_importo = Ultima;
													}

													// sca_tipo_1 flags the final instalment and
													// sca_tipo_0 flags every earlier one, so exactly one
													// of the two is set on each pass.
													if (rif == rt)
													{
														sca.sca_tipo_1 = 1;
													}
													else
													{
														sca.sca_tipo_0 = 1;
													}

													// Each due date is passed through
													// ScadenzeDb.AdaptData with the payment rules before
													// the excluded months are checked.
													sca.sca_data = ScadenzeDb.AdaptData(pag, sca.sca_data.Value);

													// A date that falls in one of the excluded months
													// moves forward by pag_periodicita days and is
													// adapted again, until it lands in a permitted
													// month.
													while (sca.sca_data.Value.Month == idMese[0] ||
													       sca.sca_data.Value.Month == idMese[1] ||
													       sca.sca_data.Value.Month == idMese[2])
													{
														sca.sca_data = sca.sca_data.Value.AddDays(pag.pag_periodicita);
														sca.sca_data = ScadenzeDb.AdaptData(pag, sca.sca_data.Value);
													}

													rif += 1;
													ri1 += 1;

													// Only the date and amount go into the returned
													// list; sca itself is reused as the cursor for the
													// next instalment.
													GenScadenzeList rg = new GenScadenzeList();

													rg.sca_data = sca.sca_data;
													rg.sca_importo = sca.sca_importo;

													pNotaDb.sca_data.sca_list ??= new List<GenScadenzeList>();
													pNotaDb.sca_data.sca_list.Add(rg);
													// The next instalment starts pag_periodicita days
													// after this one's final date, including any shift
													// made for excluded months.
													sca.sca_data = sca.sca_data.Value.AddDays(pag.pag_periodicita);

												}

												// The schedule total is the invoice total including
												// non-reverse-charge VAT, which equals the sum of
												// the instalments.
												pNotaDb.sca_data.sca_totale = impofattura;

												// A description is set only for pno_rel 1 and 0;
												// other values leave sca_desc as built.
												if (pNotaDb.pno_rel == 1)
												{
													pNotaDb.sca_data.sca_desc = "PAGAMENTO FATTURA ACQUISTO MERCI";
												}

												if (pNotaDb.pno_rel == 0)
												{
													pNotaDb.sca_data.sca_desc = "INCASSO FATTURA VENDITA";
												}
											}
										}
									}
								}
							}

							// Only records that were actually written are returned, so
							// RecordsTotal can be smaller than the posted count.
							ret.Data ??= new List<PNotaDb>();
							ret.Data.Add(xObj);
							ret.RecordsTotal++;
						}
					}

					cn.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}

				RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (HttpResponseException ex)
			{
				// generate an exception log
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");

				// re-throw this exception
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}

			return ret;
		}

	/// <summary>
	/// Renders the ledger card for an account as a PDF through the Crystal report helper and
	/// returns it Base64-encoded with its file name. An invalid account or an inverted date range
	/// returns an envelope with no data.
	/// </summary>
	[HttpPut]
	[Route("api/pnota/schedaexporttopdf/{mas}/{con}/{sot}/{start}/{stop}/{saldoIniziale}")]
	[Route("api/pnota/schedaexporttopdf/{mas}/{con}/{sot}/{start}/{stop}/{saldoIniziale}/{sez}")]
	public FacileJson<Reports> ExportToPdf(int mas, int con, int sot, DateTime? start, DateTime? stop, bool saldoIniziale=false, int sez=0)
		{
			if (start == null)
			{
				// A missing start becomes a fixed early date, so the title and the range formula
				// always have a start date to print.
				start = new DateTime(1900, 1, 1);
			}

			if (stop == null)
			{
				stop = DateTime.Now;
			}

			FacileJson<Reports> jsonObject = new FacileJson<Reports>();

			// Returns before any work, with Data left at the envelope's default and RecordsTotal
			// 0.
			if (mas <= 0 || con <= 0 || sot <= 0)
			{
				return jsonObject;
			}

			if (stop.Value < start.Value)
			{
				return jsonObject;
			}

			try
			{
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();
					OdbcCommand cmd = new OdbcCommand
					{
						Connection = cn
					};

					Helpers.Crystal cc = new Helpers.Crystal();

					// The report caption depends on whether mas equals the company's client master
					// account, its supplier master account, or neither.
					if (mas == DbUtils.GetImpoOptions().dit_mas_cli)
					{
						cc.CryOpen("scheda.rpt", "Scheda Cliente");
					}
					else if (mas == DbUtils.GetImpoOptions().dit_mas_for)
					{
						cc.CryOpen("scheda.rpt", "Scheda Fornitore");
					}
					else
					{
						cc.CryOpen("scheda.rpt", "Scheda Conto");
					}

					// The report gets its own connection details, separate from the ODBC
					// connection opened above.
					cc.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);
					cc.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);

					//Intestazione della valutazione
					string cmdText;

					if (mas == DbUtils.GetImpoOptions().dit_mas_cli)
					{
						cmdText = $@"Scheda Cliente dal {start:dd/MM/yyyy} al {stop:dd/MM/yyyy}";
					}
					else if (mas == DbUtils.GetImpoOptions().dit_mas_for)
					{
						cmdText = $@"Scheda Fornitore dal {start:dd/MM/yyyy} al {stop:dd/MM/yyyy}";
					}
					else
					{
						cmdText = $@"Scheda Conto dal {start:dd/MM/yyyy} al {stop:dd/MM/yyyy}";
					}

					cc.CryStringParam("Titolo", "", cmdText);

					SotconDb sc = new SotconDb();
					SotconDb.Search(ref cmd, mas, con, sot, ref sc);
					// Account heading in a zero-padded form, such as mas 12, con 1, sot 5 giving
					// "012 - 01 - 005" followed by the account description.
					cmdText = $@"{mas:000} - {con:00} - {sot:000} {sc.sot_desc1}";

					if (mas == DbUtils.GetImpoOptions().dit_mas_cli)
					{
						ClientiDb cl = new ClientiDb();
						// For client accounts, sot is used as the client code so that the client's
						// phone number can be added to the heading.
						ClientiDb.Search(ref cmd, sot, ref cl);
						cmdText = $@"{mas:000} - {con:00} - {sot:000} {sc.sot_desc1} (Tel. {cl.cli_tel}";
					}

					cc.CryStringParam("Conto", "", cmdText);
					cc.CryDateParam("Start", "", start.Value);

					// A section of 0 shows only the company; otherwise the section description is
					// appended.
					if (sez == 0)
					{
						cmdText = $@"Ditta : {DbUtils.GetImpoOptions().dit_codice:00000} {DbUtils.GetImpoOptions().dit_desc}";
					}
					else
					{
						SezioniDb cl = new SezioniDb();
						SezioniDb.Search(ref cmd, sez, ref cl);

						cmdText = $@"Ditta : {DbUtils.GetImpoOptions().dit_codice:00000} {DbUtils.GetImpoOptions().dit_desc} - Sez. {cl.sez_desc}";
					}

					cc.CryStringParam("Ditta", "", cmdText);

					cc.CryStringParam("Categoria", "", "");

					// The doubled braces produce the literal field braces of the report's
					// selection formula. With saldoIniziale, all rows up to stop are selected and
					// Start is still passed as a parameter; otherwise the range is start to stop
					// inclusive.
					if (saldoIniziale)
					{
						cmdText = $@"{{pnotaro1.row_mas}} = {mas} AND {{pnotaro1.row_con}} = {con} AND {{pnotaro1.row_sot}} = {sot} AND {{pnotaro1.row_data}} <= Date ({stop.Value.Year},{stop.Value.Month},{stop.Value.Day})";
					}
					else
					{
						cmdText = $@"{{pnotaro1.row_mas}} = {mas} AND {{pnotaro1.row_con}} = {con} AND {{pnotaro1.row_sot}} = {sot} AND {{pnotaro1.row_data}} in Date ({start.Value.Year},{start.Value.Month},{start.Value.Day}) to Date ({stop.Value.Year},{stop.Value.Month},{stop.Value.Day})";
					}

					// The same section restriction as SchedaConto is appended to the selection
					// formula.
					if (sez != 0)
					{
						var text1 = $@" AND {{pnotaro1.row_sez}} = {sez}";
						cmdText += text1;
					}
					
					cc.CrySelect(cmdText, "");

					// The ODBC connection is used only for the lookups above; the report reads
					// through the connection details set earlier.
					cn.Close();

					// Rows are sorted by date and then by code, giving a stable order within a
					// day.
					cc.CrySort("{pnotaro1.row_data}", CrystalDecisions.Shared.SortDirection.AscendingOrder);
					cc.CrySort("{pnotaro1.row_codice}", CrystalDecisions.Shared.SortDirection.AscendingOrder);

					cc.CryEsegui();
					cc.CryClose();

					// The report is written to pdf_path/pdf_file and read back whole, then the
					// file is deleted once its content has been encoded.
					var arrBytes = System.IO.File.ReadAllBytes(cc.pdf_path + "/" + cc.pdf_file);

					Reports rp = new Reports
					{
						rep_name = cc.pdf_file, rep_data = Convert.ToBase64String(arrBytes)
					};

					System.IO.File.Delete(cc.pdf_path + "/" + cc.pdf_file);

					jsonObject.Data ??= new List<Reports>();
					jsonObject.Data.Add(rp);
					jsonObject.RecordsTotal++;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}

				RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (HttpResponseException ex)
			{
				// generate an exception log
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");

				// re-throw this exception
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}

			return jsonObject;
		}


	/// <summary>
	/// Recalculates each posted entry through PNotaDb.RecalcPNota, passing the aggiorna flag and
	/// the four amounts from the route. The amounts default to 0 on the shorter route. Results are
	/// returned in input order on one shared connection.
	/// </summary>
	[HttpPut]
	[Route("api/pnota/recalc/{aggiorna}")]
	[Route("api/pnota/recalc/{aggiorna}/{cauCons}/{cauResa}/{bolli}/{art15}")]
	public FacileJson<PNotaDb> RecalcPNota([FromBody] FacileJson<PNotaDb> value, bool aggiorna, double cauCons = 0, double cauResa = 0, double bolli = 0, double art15 = 0)
		{
			if (value == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}

			if (value.Data == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			}

			// The same envelope consistency check as Post: the list length must equal
			// RecordsTotal.
			if (value.Data.Count != value.RecordsTotal)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			}

			FacileJson<PNotaDb> ret = new FacileJson<PNotaDb>();

			try
			{
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();
					OdbcCommand cmd = new OdbcCommand
					{
						Connection = cn
					};


					foreach (var value1 in value.Data)
					{
						PNotaDb obj = value1;
						PNotaDb.RecalcPNota(ref cmd, ref obj, aggiorna, cauCons, cauResa, bolli, art15);

						ret.Data ??= new List<PNotaDb>();
						ret.Data.Add(obj);
						ret.RecordsTotal++;
					}

					cn.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}

				RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (HttpResponseException ex)
			{
				// generate an exception log
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");

				// re-throw this exception
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}

			return ret;
		}

		/// <summary>
		/// Passes each posted entry through PNotaDb.Squadratura on one shared connection and
		/// returns the results in input order.
		/// </summary>
		[HttpPut]
		[Route("api/pnota/squadratura")]
		public FacileJson<PNotaDb> Squadratura([FromBody] FacileJson<PNotaDb> value)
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

			FacileJson<PNotaDb> ret = new FacileJson<PNotaDb>();

			try
			{
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();
					OdbcCommand cmd = new OdbcCommand
					{
						Connection = cn
					};


					foreach (PNotaDb value1 in value.Data)
					{
						PNotaDb obj = value1;
						PNotaDb.Squadratura(ref cmd, ref obj);

						ret.Data ??= new List<PNotaDb>();
						ret.Data.Add(obj);
						ret.RecordsTotal++;
					}

					cn.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}

				RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (HttpResponseException ex)
			{
				// generate an exception log
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");

				// re-throw this exception
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}

			return ret;
		}




		/// <summary>
		/// Has no route or verb attribute, so it is reached through Web API's convention of
		/// matching HTTP PUT to methods named Put. It updates exactly one entry, whose pno_codice
		/// must equal the id in the URL.
		/// </summary>
		public FacileJson<PNotaDb> Put(int id, [FromBody] FacileJson<PNotaDb> value)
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

			FacileJson<PNotaDb> ret = new FacileJson<PNotaDb>();

			try
			{
				PNotaDb obj = value.Data[0];

				if (obj.pno_codice != id)
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
				}

				// As in Post, pno_desc is blanked and the description is upper-cased and trimmed,
				// so stored entries keep a single description field.
				obj.pno_desc = "";
				obj.pno_des_cau = (obj.pno_des_cau ?? "").ToUpper().Trim();

				if (string.IsNullOrWhiteSpace(obj.pno_des_cau))
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
				}
				object iObj = null;

				// The update is written without a shared command; the connection is left to
				// SqlWrite.
				DbUtils.SqlWrite(PNotaDb.Write, DbMessage.DB_UPDATE, ref obj, ref iObj, true);

				ret.Data ??= new List<PNotaDb>();
				ret.Data.Add(obj);
				ret.RecordsTotal++;
			}
			catch (RsaException ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}

				RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (HttpResponseException ex)
			{
				// generate an exception log
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");

				// re-throw this exception
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}

			return ret;
		}

		/// <summary>
		/// Partially updates an entry. The stored joined record is loaded, the fields in the single
		/// GenericJson item are overlaid through MapField, and the merged record is written back.
		/// </summary>
		public FacileJson<PNotaDb> Patch(int id, [FromBody] GenericJson value)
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

			FacileJson<PNotaDb> ret = new FacileJson<PNotaDb>();

			try
			{
				PNotaDb obj = new PNotaDb();
				OdbcCommand cmd = null;

				// A missing record is a 404 before any merging takes place.
				if (!PNotaDb.Search(ref cmd, id, ref obj, true))
				{
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
				}

				DbUtils.MapField(ref obj, value.Data[0]);

				// Checked after the merge, so a payload that supplies a different pno_codice is
				// rejected with a 400.
				if (obj.pno_codice != id)
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
				}

				// Unlike Put, pno_desc is kept; only the description is normalised and checked for
				// emptiness.
				obj.pno_des_cau = (obj.pno_des_cau ?? "").ToUpper().Trim();

				if (string.IsNullOrWhiteSpace(obj.pno_des_cau))
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
				}

				object iObj = null;

				DbUtils.SqlWrite(PNotaDb.Write, DbMessage.DB_UPDATE, ref obj, ref iObj, true);

				ret.Data ??= new List<PNotaDb>();
				ret.Data.Add(obj);
				ret.RecordsTotal++;
			}
			catch (RsaException ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}

				RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (HttpResponseException ex)
			{
				// generate an exception log
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");

				// re-throw this exception
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}

			return ret;
		}

		/// <summary>
		/// Deletes the entry with the given code, returning 404 when it does not exist.
		/// </summary>
		public void Delete(int id)
		{
			try
			{
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();
					OdbcCommand cmd = new OdbcCommand
					{
						Connection = cn
					};

					PNotaDb obj = new PNotaDb();

					if (!PNotaDb.Search(ref cmd, id, ref obj, true))
					{
						throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
					}

					object iObj = null;

					DbUtils.SqlWrite(ref cmd, PNotaDb.Write, DbMessage.DB_DELETE, ref obj, ref iObj);

					cn.Close();
				}
			}
			catch (RsaException ex)
			{
				// A CancelErr raised during the delete is reported as 403 Forbidden; every other
				// application error is reported as 500.
				if (ex.ErrorCode == RsaException.CancelErr)
				{
					RsaResponse er1 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
					throw CreateHttpResponseException(HttpStatusCode.Forbidden, er1);
				}

				RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
				{
					nativeError = ex.Errors[0].NativeError;
				}

				RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
			catch (HttpResponseException ex)
			{
				// generate an exception log
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");

				// re-throw this exception
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
			}
		}

	}
}
