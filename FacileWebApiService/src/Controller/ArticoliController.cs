#pragma warning disable CA1031

using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;
using Serilog;

namespace FacileWebApiService.Controller
{
	/// <summary>
	/// Allows cross-origin calls from any origin, with any header and any method, on all actions of
	/// this controller; routes come from Route attributes on each action, and Blank and Delete
	/// carry none.
	/// </summary>
	[EnableCors(origins: "*", headers: "*", methods: "*")]
	public class ArticoliController : RsaApiController
	{
		/// <summary>
		/// Returns one new article holding the defaults set by ArtAnagDb.Blank, as a single-row
		/// response with RecordsTotal 1; it opens no connection and passes a null command by ref.
		/// </summary>
		[HttpGet]
		public FacileJson<ArtAnagDb?> Blank()
		{
			FacileJson<ArtAnagDb?> resp = new FacileJson<ArtAnagDb?>();

			try
			{
				ArtAnagDb anag = new ArtAnagDb();
				OdbcCommand? cmd = null;
				ArtAnagDb.Blank(ref cmd, ref anag);
				// Creates the list only when FacileJson left Data null; the other single-row
				// actions repeat this check before adding.
				if (resp.Data == null)
				{
					resp.Data = new List<ArtAnagDb>();
				}

				resp.Data.Add(anag);
				resp.RecordsTotal++;
			}
			catch (RsaException err)
			{
				// An RsaException keeps its own error number from GetError in the response body,
				// but the HTTP status is still 500.
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException err)
			{
				// Reports the native code of the first ODBC error record, and 0 when the exception
				// carries no error records.
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException)
			{
				// An HttpResponseException already holds its status and body, so it is rethrown
				// unchanged; this catch must stay before catch (Exception), which would otherwise
				// turn it into a 500.
				throw;
			}
			catch (Exception err)
			{
				// Any other exception is reported under GENERIC_EXCEPTION with error code 0.
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}

			return resp;
		}

		/// <summary>
		/// Lists articles with optional paging (top, skip), free-text search, a raw SQL filter
		/// fragment and an ORDER BY clause; both routes reach this method, and joined picks
		/// ArtAnagDb.GetJoinQuery or a plain SELECT * on admin.artanag.
		/// </summary>
		[HttpGet]
		[Route("api/articoli/get")]
		[Route("api/articoli/getjoined")]
		public FacileJson<ArtAnagDb?> GetJoinedList(
			int top = 0,
			int skip = 0,
			string orderby = "",
			string search = "",
			string filter = "",
			bool inlinecount = false,
			bool joined = true)
		{
			// orderby, search and filter all end up in SQL text, so each goes through
			// SqlDangerCheck first; these throws run before the try, so they leave the action as a
			// bare RsaException without passing through the catch chain below.
			if (orderby.SqlDangerCheck())
			{
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			}

			if (search.SqlDangerCheck())
			{
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			}

			if (filter.SqlDangerCheck())
			{
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			}

			FacileJson<ArtAnagDb?> resp = new FacileJson<ArtAnagDb?>();
			// Data is created up front here, so a search with no matches still returns an empty
			// list with RecordsTotal 0.
			resp.Data = new List<ArtAnagDb>();

			try
			{
				using OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString());
				cn.Open();
				OdbcCommand cmd = new OdbcCommand { Connection = cn };

				// The term is upper-cased and quoted by SqlQuote once, then reused in all four
				// LIKE comparisons of both the count query and the list query; an empty or blank
				// search adds no condition at all.
				string like = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true);
				long total = 0;

				// With inlinecount a separate COUNT(*) with the same conditions, but 0 given to
				// QueryAdapt for top and skip, gives the full number of matches; e.g. top 10 with
				// 57 matches returns 10 rows and RecordsTotal 57.
				if (inlinecount)
				{
					string query = "SELECT COUNT(*) FROM admin.artanag";
					if (string.IsNullOrWhiteSpace(filter))
					{
						// ana_codice <> '' starts every WHERE in this action, so the filter and
						// the search can always be appended with AND, and rows with an empty code
						// are never returned.
						query += " WHERE ana_codice <> ''";
					}
					else
					{
						query += " WHERE ana_codice <> '' AND (" + filter + ")";
					}

					if (!string.IsNullOrWhiteSpace(search))
					{
						query += " AND (ana_desc1 LIKE " + like + " OR ana_desc2 LIKE " + like + " OR ana_codice LIKE " + like + " OR ana_cod_fornitore LIKE " + like + ")";
					}

					cmd.CommandText = DbUtils.QueryAdapt(query, 0, 0);
					total = Convert.ToInt64(cmd.ExecuteScalar());
				}

				// The list query must repeat the count query's WHERE clauses exactly, or
				// RecordsTotal would disagree with the rows a client can page through.
				string sqlquery = joined ? ArtAnagDb.GetJoinQuery() : "SELECT * FROM admin.artanag";
				if (string.IsNullOrWhiteSpace(filter))
				{
					sqlquery += " WHERE ana_codice <> ''";
				}
				else
				{
					sqlquery += " WHERE ana_codice <> '' AND (" + filter + ")";
				}

				if (!string.IsNullOrWhiteSpace(search))
				{
					sqlquery += " AND (ana_desc1 LIKE " + like + " OR ana_desc2 LIKE " + like + " OR ana_codice LIKE " + like + " OR ana_cod_fornitore LIKE " + like + ")";
				}

				if (string.IsNullOrWhiteSpace(orderby))
				{
					// Default order is by ana_desc1; a caller's orderby replaces it completely.
					sqlquery += " ORDER BY ana_desc1";
				}
				else
				{
					sqlquery += " ORDER BY " + orderby;
				}

				// Only the list query gets top and skip, so the paging applies to the returned
				// rows and not to the count.
				cmd.CommandText = DbUtils.QueryAdapt(sqlquery, top, skip);
				OdbcDataReader rd = cmd.ExecuteReader();
				while (rd.Read())
				{
					ArtAnagDb anag = new ArtAnagDb();
					// Initialize runs before SqlRead on each new object; the list from
					// GetJoinExcludeFields is passed only for the plain SELECT *, while the joined
					// query is read with null.
					DbUtils.Initialize(ref anag);
					DbUtils.SqlRead(ref rd, ref anag, joined ? null : ArtAnagDb.GetJoinExcludeFields());
					resp.Data.Add(anag);
					// Without inlinecount RecordsTotal is just the number of rows on this page.
					resp.RecordsTotal++;
				}

				// The reader and connection are closed explicitly on success; on an exception the
				// using declaration still disposes the connection when the try block is left.
				rd.Close();
				cn.Close();
				if (inlinecount)
				{
					// The count replaces the per-row tally only after the loop, so the two ways of
					// counting never add together.
					resp.RecordsTotal = total;
				}
			}
			catch (RsaException err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException err)
			{
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException error)
			{
				// Unlike Blank, this action and the ones below log an HttpResponseException before
				// rethrowing it.
				Log.Error("Generata HttpResponseException non gestita : " + error.GetType().FullName + ": " + error.Message + "\n" + error.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}

			return resp;
		}

		/// <summary>
		/// Fetches one article by code through ArtAnagDb.Search, passing joined on (default true);
		/// four routes cover both URL prefixes, with and without the joined segment.
		/// </summary>
		[HttpGet]
		[Route("api/articoli/get/{codice}")]
		[Route("api/articoli/get/{codice}/{joined}")]
		[Route("api/articoli/getjoinedbyid/{codice}")]
		[Route("api/articoli/getjoinedbyid/{codice}/{joined}")]
		public FacileJson<ArtAnagDb?> GetJoinedById(string codice, bool joined = true)
		{
			// Blank or whitespace codes get 400 before any database work; the code is then
			// upper-cased and trimmed, so ' abc ' looks up 'ABC'.
			if (string.IsNullOrWhiteSpace(codice))
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}

			codice = codice.ToUpper().Trim();

			FacileJson<ArtAnagDb?> resp = new FacileJson<ArtAnagDb?>();
			resp.Data = new List<ArtAnagDb>();

			try
			{
				ArtAnagDb item = new ArtAnagDb();
				OdbcCommand? cmd = null;
				// A missing article raises NotFound as an RsaException, which the catch below
				// returns as a 500 carrying NotFoundErr, not as a 404.
				if (!ArtAnagDb.Search(ref cmd, codice, ref item, joined))
				{
					throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
				}

				if (resp.Data == null)
				{
					resp.Data = new List<ArtAnagDb>();
				}

				resp.Data.Add(item);
				resp.RecordsTotal++;
			}
			catch (RsaException err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException err)
			{
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException error)
			{
				Log.Error("Generata HttpResponseException non gestita : " + error.GetType().FullName + ": " + error.Message + "\n" + error.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}

			return resp;
		}

		/// <summary>
		/// Like GetJoinedById but always joined, with a barcode fallback, and the found article is
		/// completed by ArtAnagDb.ReadRelated for deposito, nazione, sezione, idxtag and colore;
		/// parameters missing from the route stay 0 or empty.
		/// </summary>
		[HttpGet]
		[Route("api/articoli/getfulljoinedbyid/{codice}")]
		[Route("api/articoli/getfulljoinedbyid/{codice}/{deposito}")]
		[Route("api/articoli/getfulljoinedbyid/{codice}/{deposito}/{nazione}")]
		[Route("api/articoli/getfulljoinedbyid/{codice}/{deposito}/{nazione}/{sezione}")]
		[Route("api/articoli/getfulljoinedbyid/{codice}/{deposito}/{nazione}/{sezione}/idxtag/colore")]
		public FacileJson<ArtAnagDb?> GetFullJoinedById(string codice, int deposito = 0, string nazione = "", int sezione = 0, int idxtag = 0, int colore = 0)
		{
			if (string.IsNullOrWhiteSpace(codice))
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}

			codice = codice.ToUpper().Trim();

			FacileJson<ArtAnagDb?> resp = new FacileJson<ArtAnagDb?>();
			resp.Data = new List<ArtAnagDb>();

			try
			{
				using OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString());
				cn.Open();
				OdbcCommand cmd = new OdbcCommand { Connection = cn };
				ArtAnagDb item = new ArtAnagDb();
				// One command on one connection serves every lookup of this action, so the
				// searches run one after another on it.
				if (!ArtAnagDb.Search(ref cmd, codice, ref item, true))
				{
					bool found = false;
					// Se non trovato provo con il codice a barre
					BarcodeDb bc = new BarcodeDb();
					// When the code is not an article code it is tried as a barcode: the BarcodeDb
					// row's bar_codart names the article to load, and a miss at either step ends
					// in NotFound.
					if (BarcodeDb.Search(ref cmd, codice, ref bc))
					{
						if (ArtAnagDb.Search(ref cmd, bc.bar_codart, ref item))
						{
							found = true;
						}
					}

					if (!found)
					{
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					}
				}

				// ReadRelated runs whichever path found the article, so barcode hits get the same
				// related data as direct hits.
				ArtAnagDb.ReadRelated(ref cmd, ref item, nazione, deposito, sezione, idxtag, colore);

				if (resp.Data == null)
				{
					resp.Data = new List<ArtAnagDb>();
				}

				resp.Data.Add(item);
				resp.RecordsTotal++;
				cn.Close();
			}
			catch (RsaException err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException err)
			{
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException error)
			{
				Log.Error("Generata HttpResponseException non gestita : " + error.GetType().FullName + ": " + error.Message + "\n" + error.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}

			return resp;
		}

		/// <summary>
		/// Lists articles with stock and open order totals computed for one dep, plus a derived
		/// need, taking the same search, filter, orderby, paging and inlinecount inputs as
		/// GetJoinedList.
		/// </summary>
		[HttpGet]
		[Route("api/articoli/getfabbisogno")]
		public FacileJson<FabbisognoArt?> GetFabbisogno(int dep = 0, int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
		{
			if (orderby.SqlDangerCheck())
			{
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			}

			if (search.SqlDangerCheck())
			{
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			}

			if (filter.SqlDangerCheck())
			{
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			}

			// dep 0 means the active dep from the installation options (dit_dep_attivo); every
			// subquery below uses the resolved value.
			if (dep == 0)
			{
				dep = DbUtils.GetImpoOptions().dit_dep_attivo;
			}

			FacileJson<FabbisognoArt?> resp = new FacileJson<FabbisognoArt?>();
			resp.Data = new List<FabbisognoArt>();

			try
			{
				using OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString());
				cn.Open();
				OdbcCommand cmd = new OdbcCommand { Connection = cn };

				// search is upper-cased in place and passed through SqlQuote again for each LIKE,
				// in the count query and in the list query alike.
				search = search.ToUpper();
				long total = 0;

				// The count covers artanag rows matching filter and search, without the subqueries
				// or the image join of the list query.
				if (inlinecount)
				{
					string query = "SELECT COUNT(*) FROM admin.artanag";
					if (string.IsNullOrWhiteSpace(filter))
					{
						query += " WHERE ana_codice <> ''";
					}
					else
					{
						query += " WHERE ana_codice <> '' AND (" + filter + ")";
					}

					if (!string.IsNullOrWhiteSpace(search))
					{
						query += " AND (ana_desc1 LIKE " + search.SqlQuote(true, true) + " OR ana_desc2 LIKE " + search.SqlQuote(true, true) + " OR ana_codice LIKE " + search.SqlQuote(true, true) + " OR ana_cod_fornitore LIKE " + search.SqlQuote(true, true) + ")";
					}

					cmd.CommandText = DbUtils.QueryAdapt(query, 0, 0);
					total = Convert.ToInt64(cmd.ExecuteScalar());
				}

				// Each article gets six correlated subtotals, each in COALESCE so an article with
				// no matching rows shows 0: quantity and colli from movimen2, signed by
				// cau_esistenza_1 - cau_esistenza_2 of the caumaga1 row, and open quantity and
				// colli of rig_tipo 7 and 9 rows in dit_anno with fat_status 1, 4 or 5. The ten
				// arguments fill {0} to {9} in order, dep twice and then dit_anno, dep for each
				// order subquery, so adding a subquery means renumbering both.
				string sqlquery = string.Format(@"
					SELECT ana_codice, ana_desc1, ana_desc2,
					COALESCE((
					    SELECT SUM((cau_esistenza_1 - caumaga1.cau_esistenza_2) * ((mov_quantita - mov_tara)*mov_coef_mol))
					    FROM admin.movimen2
					    INNER JOIN admin.caumaga1 ON mov_cau = cau_codice
					    WHERE mov_codice = tana.ana_codice AND mov_dep = {0}
					 ), 0.0) AS ana_esi_qta,
					COALESCE((
					    SELECT SUM((cau_esistenza_1 - caumaga1.cau_esistenza_2) * mov_colli)
					    FROM admin.movimen2
					    INNER JOIN admin.caumaga1 ON mov_cau = cau_codice
					    WHERE mov_codice = tana.ana_codice  AND mov_dep = {1}
					 ), 0) AS ana_esi_colli,
					COALESCE((
					    SELECT SUM((((rig_qta - rig_qevasa) - rig_tara)*fatrow2.rig_coef_mol * fatrow2.rig_coef_mol2))
					    FROM admin.fatrow2
					    INNER JOIN admin.fatture2 ON (rig_anno = fat_anno AND rig_tipo = fat_tipo AND rig_n_doc = fat_n_doc)
					    WHERE rig_anno = {2} AND rig_tipo = 7 AND rig_qta > fatrow2.rig_qevasa AND fat_status IN (1,4,5) AND rig_art = tana.ana_codice AND rig_dep = {3}
					 ), 0.0)  AS ana_ord_cli_qta,
					COALESCE((
					    SELECT SUM((rig_colli - rig_colli_evasi))
					    FROM admin.fatrow2
					    INNER JOIN admin.fatture2 ON (rig_anno = fat_anno AND rig_tipo = fat_tipo AND rig_n_doc = fat_n_doc)
					    WHERE rig_anno = {4} AND rig_tipo = 7 AND rig_colli > rig_colli_evasi AND fat_status IN (1,4,5) AND rig_art = tana.ana_codice AND rig_dep = {5}
					 ), 0)  AS ana_ord_cli_colli,
					COALESCE((
					    SELECT SUM((((rig_qta - rig_qevasa) - rig_tara)*fatrow2.rig_coef_mol * fatrow2.rig_coef_mol2))
					    FROM admin.fatrow2
					    INNER JOIN admin.fatture2 ON (rig_anno = fat_anno AND rig_tipo = fat_tipo AND rig_n_doc = fat_n_doc)
					    WHERE rig_anno = {6} AND rig_tipo = 9 AND rig_qta > fatrow2.rig_qevasa AND fat_status IN (1,4,5) AND rig_art = tana.ana_codice AND rig_dep = {7}
					 ), 0.0)  AS ana_ord_for_qta,
					 COALESCE((
					    SELECT SUM((rig_colli - rig_colli_evasi))
					    FROM admin.fatrow2
					    INNER JOIN admin.fatture2 ON (rig_anno = fat_anno AND rig_tipo = fat_tipo AND rig_n_doc = fat_n_doc)
					    WHERE rig_anno = {8} AND rig_tipo = 9 AND rig_colli > rig_colli_evasi AND fat_status IN (1,4,5) AND rig_art = tana.ana_codice AND rig_dep = {9}
					), 0) AS ana_ord_for_colli, 
					img_data
					FROM admin.artanag AS tana
					LEFT JOIN admin.artimag2 ON ana_codice = img_codice AND img_formato = 1
					",
					dep, dep,
					DbUtils.GetImpoOptions().dit_anno, dep,
					DbUtils.GetImpoOptions().dit_anno, dep,
					DbUtils.GetImpoOptions().dit_anno, dep,
					DbUtils.GetImpoOptions().dit_anno, dep);
				// The WHERE clause is appended after the LEFT JOIN on the image with img_formato
				// 1, which keeps articles that have no such image.
				if (string.IsNullOrWhiteSpace(filter))
				{
					sqlquery += " WHERE ana_codice <> ''";
				}
				else
				{
					sqlquery += " WHERE ana_codice <> '' AND (" + filter + ")";
				}

				if (!string.IsNullOrWhiteSpace(search))
				{
					sqlquery += " AND (ana_desc1 LIKE " + search.SqlQuote(true, true) + " OR ana_desc2 LIKE " + search.SqlQuote(true, true) + " OR ana_codice LIKE " + search.SqlQuote(true, true) + " OR ana_cod_fornitore LIKE " + search.SqlQuote(true, true) + ")";
				}

				if (string.IsNullOrWhiteSpace(orderby))
				{
					// Default order here is by ana_codice, not by description as in GetJoinedList.
					sqlquery += " ORDER BY ana_codice";
				}
				else
				{
					sqlquery += " ORDER BY " + orderby;
				}

				cmd.CommandText = DbUtils.QueryAdapt(sqlquery, top, skip);
				OdbcDataReader rd = cmd.ExecuteReader();
				while (rd.Read())
				{
					FabbisognoArt fabbisogno = new FabbisognoArt();
					// ana_fab_qta and ana_fab_colli are not selected by the query, so they are
					// given to SqlRead as the exclusion list and computed from the read totals
					// right after.
					DbUtils.SqlRead(ref rd, ref fabbisogno, new List<string> { "ana_fab_qta", "ana_fab_colli" });
					// Need is stock minus the rig_tipo 7 total minus the rig_tipo 9 total; e.g.
					// ana_esi_qta 100, ana_ord_cli_qta 30 and ana_ord_for_qta 20 give ana_fab_qta
					// 50, and a negative result is kept as it is.
					fabbisogno.ana_fab_qta = fabbisogno.ana_esi_qta - fabbisogno.ana_ord_cli_qta - fabbisogno.ana_ord_for_qta;
					fabbisogno.ana_fab_colli = fabbisogno.ana_esi_colli - fabbisogno.ana_ord_cli_colli - fabbisogno.ana_ord_for_colli;
					resp.Data.Add(fabbisogno);
					resp.RecordsTotal++;
				}

				rd.Close();
				cn.Close();
				if (inlinecount)
				{
					resp.RecordsTotal = total;
				}
			}
			catch (RsaException err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException err)
			{
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException error)
			{
				Log.Error("Generata HttpResponseException non gestita : " + error.GetType().FullName + ": " + error.Message + "\n" + error.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}

			return resp;
		}

		/// <summary>
		/// Lists articles with their ubi_ubicazione in one dep, limited to rows whose ana_esclis is
		/// non-zero; paging, search, filter, orderby and inlinecount work as in GetFabbisogno, and
		/// dep 0 again means dit_dep_attivo.
		/// </summary>
		[HttpGet]
		[Route("api/articoli/getubicazionefas")]
		public FacileJson<UbicazioneFasArt?> GetUbicazioneFas(int dep = 0, int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
		{
			if (orderby.SqlDangerCheck())
			{
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			}

			if (search.SqlDangerCheck())
			{
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			}

			if (filter.SqlDangerCheck())
			{
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			}

			if (dep == 0)
			{
				dep = DbUtils.GetImpoOptions().dit_dep_attivo;
			}

			FacileJson<UbicazioneFasArt?> resp = new FacileJson<UbicazioneFasArt?>();
			resp.Data = new List<UbicazioneFasArt>();

			try
			{
				using OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString());
				cn.Open();
				OdbcCommand cmd = new OdbcCommand { Connection = cn };

				search = search.ToUpper();
				long total = 0;

				if (inlinecount)
				{
					// The count repeats the INNER JOIN on artubica, so it counts article and
					// location pairs with a non-empty location in that dep, as the list does; an
					// article with two such locations counts and appears twice.
					string query = string.Format(@"
						SELECT COUNT(*) 
						FROM admin.artanag
						INNER JOIN admin.artubica ON (ana_codice = ubi_art AND ubi_dep = {0} AND ubi_ubicazione <> '')
						", dep);
					if (string.IsNullOrWhiteSpace(filter))
					{
						// The base condition here is ana_esclis <> 0, so the filter and the search
						// again start with AND.
						query += " WHERE ana_esclis <> 0";
					}
					else
					{
						query += " WHERE ana_esclis <> 0 AND (" + filter + ")";
					}

					if (!string.IsNullOrWhiteSpace(search))
					{
						// Search here also matches ubi_ubicazione, in both the count query and the
						// list query.
						query += " AND (ana_desc1 LIKE " + search.SqlQuote(true, true) + " OR ana_desc2 LIKE " + search.SqlQuote(true, true) + " OR ana_codice LIKE " + search.SqlQuote(true, true) + " OR ana_cod_fornitore LIKE " + search.SqlQuote(true, true) + " OR ubi_ubicazione LIKE " + search.SqlQuote(true, true) + ")";
					}

					cmd.CommandText = DbUtils.QueryAdapt(query, 0, 0);
					total = Convert.ToInt64(cmd.ExecuteScalar());
				}

				string sqlquery = string.Format(@"
					SELECT ana_codice, ana_desc1, ana_desc2, ubi_ubicazione, img_data
					FROM admin.artanag
					INNER JOIN admin.artubica ON (ana_codice = ubi_art AND ubi_dep = {0} AND ubi_ubicazione <> '')
					LEFT JOIN admin.artimag2 ON ana_codice = img_codice AND img_formato = 1
					", dep);
				if (string.IsNullOrWhiteSpace(filter))
				{
					sqlquery += " WHERE ana_esclis <> 0";
				}
				else
				{
					sqlquery += " WHERE ana_esclis <> 0 AND (" + filter + ")";
				}

				if (!string.IsNullOrWhiteSpace(search))
				{
					sqlquery += " AND (ana_desc1 LIKE " + search.SqlQuote(true, true) + " OR ana_desc2 LIKE " + search.SqlQuote(true, true) + " OR ana_codice LIKE " + search.SqlQuote(true, true) + " OR ana_cod_fornitore LIKE " + search.SqlQuote(true, true) + " OR ubi_ubicazione LIKE " + search.SqlQuote(true, true) + ")";
				}

				if (string.IsNullOrWhiteSpace(orderby))
				{
					sqlquery += " ORDER BY ana_codice";
				}
				else
				{
					sqlquery += " ORDER BY " + orderby;
				}

				cmd.CommandText = DbUtils.QueryAdapt(sqlquery, top, skip);
				OdbcDataReader rd = cmd.ExecuteReader();
				while (rd.Read())
				{
					UbicazioneFasArt ubicazioneFas = new UbicazioneFasArt();
					DbUtils.SqlRead(ref rd, ref ubicazioneFas);
					resp.Data.Add(ubicazioneFas);
					resp.RecordsTotal++;
				}

				rd.Close();
				cn.Close();
				if (inlinecount)
				{
					resp.RecordsTotal = total;
				}
			}
			catch (RsaException err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException err)
			{
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException error)
			{
				Log.Error("Generata HttpResponseException non gestita : " + error.GetType().FullName + ": " + error.Message + "\n" + error.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}

			return resp;
		}

		/// <summary>
		/// Resolves a scanned or typed code to one article, trying in turn a pattern for codes
		/// starting with 2, the article code, a barcode and the supplier's article code; when
		/// nothing matches it returns a response with no rows instead of an error.
		/// </summary>
		[HttpGet]
		[Route("api/articoli/fullsearch/{codice}/{codfor}")]
		public FacileJson<ArtAnagDb?> FullSearch(string codice, int codfor)
		{
			// Only null or empty is rejected here; a whitespace-only code passes and is trimmed to
			// empty.
			if (string.IsNullOrEmpty(codice))
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}

			FacileJson<ArtAnagDb?> resp = new FacileJson<ArtAnagDb?>();

			try
			{
				using OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString());
				cn.Open();
				OdbcCommand cmd = new OdbcCommand { Connection = cn };
				ArtAnagDb item = new ArtAnagDb();

				string codice2 = codice.Trim();
				// Codes starting with 2 and 12 or 13 characters long keep their first six
				// characters and get seven zeros appended, e.g. 2123456012345 becomes
				// 2123450000000; the full scanned code is later passed to GetCodiceBilanciaPeso or
				// GetCodiceBilanciaVal.
				if (codice2.StartsWith("2"))
				{
					if (codice.Length == 13 || codice.Length == 12)
					{
						codice2 = codice2.Substring(0, 6);
						codice2 += "0000000";
						// The padded code is looked up as an article, then as a barcode; the
						// branch returns at its end whether or not an item was found, so these
						// codes never reach the general lookups below.
						bool found = ArtAnagDb.Search(ref cmd, codice2, ref item, true);
						if (!found)
						{
							// Se non trovato provo con il codice a barre
							BarcodeDb bc = new BarcodeDb();
							if (BarcodeDb.Search(ref cmd, codice2, ref bc))
							{
								if (ArtAnagDb.Search(ref cmd, bc.bar_codart, ref item, true))
								{
									found = true;
								}
							}
						}

						if (found)
						{
							// esistenza and disponibilita are overwritten with values taken from
							// the scanned code, chosen by ana_venapeso: 1 puts
							// GetCodiceBilanciaPeso in esistenza, 2 derives a quantity from a
							// value and a unit price, 3 sets esistenza to 1 and disponibilita to
							// GetCodiceBilanciaVal, and any other value leaves both at 0.
							item.disponibilita = 0;
							item.esistenza = 0;
							if (item.ana_venapeso == 1)
							{
								item.esistenza = codice.GetCodiceBilanciaPeso();
							}

							if (item.ana_venapeso == 2)
							{
								double esiVal;
								double conVal = codice.GetCodiceBilanciaVal();
								// The unit price comes from price list dit_listino when that
								// option is non-zero, otherwise from the article's
								// ana_ult_pr_acquisto.
								if (DbUtils.GetImpoOptions().dit_listino != 0)
								{
									ListiniDb listino = new ListiniDb();
									ListiniDb.Search(ref cmd, item.ana_codice, DbUtils.GetImpoOptions().dit_listino, ref listino);
									esiVal = listino.lis_prezzo;
									// When dit_scoart is set the seven discounts apply in cascade,
									// each on the already reduced price and rounded to two
									// decimals away from zero; e.g. 10.00 with lis_sco1 10 and
									// lis_sco2 5 gives 10.00 - 1.00 = 9.00, then 9.00 - 0.45 =
									// 8.55.
									if (DbUtils.GetImpoOptions().dit_scoart != 0)
									{
										esiVal -= Math.Round(esiVal * (listino.lis_sco1 / 100.0), 2, MidpointRounding.AwayFromZero);
										esiVal -= Math.Round(esiVal * (listino.lis_sco2 / 100.0), 2, MidpointRounding.AwayFromZero);
										esiVal -= Math.Round(esiVal * (listino.lis_sco3 / 100.0), 2, MidpointRounding.AwayFromZero);
										esiVal -= Math.Round(esiVal * (listino.lis_sco4 / 100.0), 2, MidpointRounding.AwayFromZero);
										esiVal -= Math.Round(esiVal * (listino.lis_sco5 / 100.0), 2, MidpointRounding.AwayFromZero);
										esiVal -= Math.Round(esiVal * (listino.lis_sco6 / 100.0), 2, MidpointRounding.AwayFromZero);
										esiVal -= Math.Round(esiVal * (listino.lis_sco7 / 100.0), 2, MidpointRounding.AwayFromZero);
									}
								}
								else
								{
									esiVal = item.ana_ult_pr_acquisto;
								}

								// A price that TestIfZero treats as zero at 5 decimals skips the
								// division and leaves both fields 0; otherwise a value of 3.00 at
								// 1.50 per unit gives esistenza 2 and disponibilita 1.50.
								if (!esiVal.TestIfZero(5))
								{
									item.esistenza = Math.Round(conVal / esiVal, 5, MidpointRounding.AwayFromZero);
									item.disponibilita = esiVal;
								}
							}

							if (item.ana_venapeso == 3)
							{
								item.esistenza = 1;
								item.disponibilita = codice.GetCodiceBilanciaVal();
							}

							if (resp.Data == null)
							{
								resp.Data = new List<ArtAnagDb>();
							}

							resp.Data.Add(item);
							resp.RecordsTotal++;
						}

						return resp;
					}
				}

				// General path: the trimmed code is first tried as an article code, with the
				// joined read.
				if (ArtAnagDb.Search(ref cmd, codice2, ref item, true))
				{
					if (resp.Data == null)
					{
						resp.Data = new List<ArtAnagDb>();
					}

					resp.Data.Add(item);
					resp.RecordsTotal++;
				}
				else
				{
					// Se non trovato provo con il codice a barre
					BarcodeDb bc = new BarcodeDb();
					// A barcode match puts the barcode row's bar_qta into esistenza; a barcode
					// whose article is missing returns no rows, because the supplier-code lookups
					// sit in the else branches.
					if (BarcodeDb.Search(ref cmd, codice2, ref bc))
					{
						double qta = bc.bar_qta;
						if (ArtAnagDb.Search(ref cmd, bc.bar_codart, ref item, true))
						{
							item.esistenza = qta; // Aggiorna l'esistenza in base alla quantità sul codice a barre
							if (resp.Data == null)
							{
								resp.Data = new List<ArtAnagDb>();
							}

							resp.Data.Add(item);
							resp.RecordsTotal++;
						}
					}
					else if (codfor != 0)
					{
						// With a supplier given, afo_artfor must match for that afo_forn; TOP 2
						// fetches at most two candidates so the Count == 1 test below can tell a
						// single match from an ambiguous one, which returns nothing.
						cmd.CommandText = DbUtils.QueryAdapt(@"SELECT TOP 2 afo_codart FROM admin.artfor WHERE afo_artfor = ? AND afo_forn = ?");
						cmd.Parameters.Clear();
						// ODBC parameters are positional, so they are added in the order of the ?
						// marks; Clear drops any left from earlier lookups on this shared command.
						cmd.Parameters.Add("@artfor", OdbcType.Char).Value = codice2;
						cmd.Parameters.Add("@codfor", OdbcType.Int).Value = codfor;
						List<string> lista = new List<string>();
						OdbcDataReader rd2 = cmd.ExecuteReader();
						while (rd2.Read())
						{
							string codart = rd2.GetString(rd2.GetOrdinal("afo_codart")).Trim();
							lista.Add(codart);
						}

						rd2.Close();
						if (lista.Count == 1)
						{
							if (ArtAnagDb.Search(ref cmd, lista.ElementAt(0), ref item, true))
							{
								if (resp.Data == null)
								{
									resp.Data = new List<ArtAnagDb>();
								}

								resp.Data.Add(item);
								resp.RecordsTotal++;
							}
						}
					}
					else
					{
						// Without a supplier, a matching afo_artfor of any supplier counts, under
						// the same single-match rule.
						cmd.CommandText = DbUtils.QueryAdapt(@"SELECT TOP 2 afo_codart FROM admin.artfor WHERE afo_artfor = ?");
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@artfor", OdbcType.Char).Value = codice2;
						List<string> lista = new List<string>();
						OdbcDataReader rd2 = cmd.ExecuteReader();
						while (rd2.Read())
						{
							string codart = rd2.GetString(rd2.GetOrdinal("afo_codart")).Trim();
							lista.Add(codart);
						}

						rd2.Close();
						if (lista.Count == 1)
						{
							if (ArtAnagDb.Search(ref cmd, lista.ElementAt(0), ref item, true))
							{
								if (resp.Data == null)
								{
									resp.Data = new List<ArtAnagDb>();
								}

								resp.Data.Add(item);
								resp.RecordsTotal++;
							}
						}
					}
				}
			}
			catch (RsaException err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException err)
			{
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException error)
			{
				Log.Error("Generata HttpResponseException non gestita : " + error.GetType().FullName + ": " + error.Message + "\n" + error.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}

			return resp;
		}

		/// <summary>
		/// Returns the movements of an article in one coddep between start and stop, together with
		/// those of articles whose ana_cod_ean_ass names it, as dynamic rows whose quantity and
		/// price are scaled by each linked article's ana_coef_mol.
		/// </summary>
		[HttpGet]
		[Route("api/articoli/movimenti/{codice}/{coddep}/{codsez}/{start}/{stop}")]
		public GenericJson GetMovimenti(string codice, int coddep, int codsez, DateTime start, DateTime stop)
		{
			if (string.IsNullOrEmpty(codice))
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}

			try
			{
				using OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString());
				cn.Open();
				OdbcCommand cmd = new OdbcCommand { Connection = cn };
				GenericJson resp = new GenericJson();

				codice = codice.Trim();
				// listaCodice and listaCoef run in parallel: index 0 holds the requested code with
				// factor 1.0, and each linked article adds its code and ana_coef_mol at the same
				// index.
				List<string> listaCodice = new List<string>();
				List<double> listaCoef = new List<double>();
				listaCodice.Add(codice);
				listaCoef.Add(1.0);

				cmd.CommandText = DbUtils.QueryAdapt("SELECT ana_codice, ana_coef_mol FROM admin.artanag WHERE ana_cod_ean_ass = :codice");
				cmd.Parameters.Clear();
				cmd.Parameters.Add("codart", OdbcType.VarChar).Value = codice;
				OdbcDataReader rd = cmd.ExecuteReader();
				while (rd.Read())
				{
					string art = rd.GetString(rd.GetOrdinal("ana_codice")).Trim();
					double coef = rd.GetDouble(rd.GetOrdinal("ana_coef_mol"));
					listaCodice.Add(art);
					listaCoef.Add(coef);
				}

				rd.Close();

				string query;
				// movimen2 is read when both dates fall in the year dit_anno or the database type
				// is not FAIRCOM_DB; only a FAIRCOM_DB range reaching another year reads storico1,
				// with the same joins.
				if ((start.Year == DbUtils.GetImpoOptions().dit_anno && stop.Year == DbUtils.GetImpoOptions().dit_anno) || DbUtils.GetStartupOptions().DbType != (int)RsaDbType.FAIRCOM_DB)
				{
					query = @"
						SELECT movimen2.*, (cau_esistenza_1 - cau_esistenza_2) AS segno, (cau_qrimanenza_1 - cau_qrimanenza_2) AS rimanenza, cli_desc, for_desc
						FROM admin.movimen2
						INNER JOIN admin.caumaga1 ON mov_cau = cau_codice
						LEFT JOIN admin.clienti1 ON (mov_cli_for = cli_codice AND mov_rel = 0)
						LEFT JOIN admin.fornito1 ON (mov_cli_for = for_codice AND mov_rel = 1)
						WHERE mov_codice";
				}
				else
				{
					query = @"
						SELECT storico1.*, (cau_esistenza_1 - cau_esistenza_2) AS segno, (cau_qrimanenza_1 - cau_qrimanenza_2) AS rimanenza, cli_desc, for_desc
						FROM admin.storico1
						INNER JOIN admin.caumaga1 ON mov_cau = cau_codice
						LEFT JOIN admin.clienti1 ON (mov_cli_for = cli_codice AND mov_rel = 0)
						LEFT JOIN admin.fornito1 ON (mov_cli_for = for_codice AND mov_rel = 1)
						WHERE mov_codice";
				}

				// A single code uses = ?, more codes an IN list with one ? per code; e.g. three
				// codes give IN (?,?,?).
				if (listaCodice.Count == 1)
				{
					query += " = ?";
				}
				else
				{
					query += " IN (";
					for (int i = 0; i < listaCodice.Count; i++)
					{
						if (i > 0)
						{
							query += ",";
						}

						query += "?";
					}

					query += ")";
				}

				query += " AND mov_dep = ?";

				// codsez 0 adds no mov_sez condition and no parameter for it.
				if (codsez != 0)
				{
					query += " AND mov_sez = ?";
				}

				query += " AND mov_data BETWEEN ? AND ? ORDER BY mov_data, mov_anno, mov_serial";

				cmd.CommandText = DbUtils.QueryAdapt(query);
				cmd.Parameters.Clear();
				// Parameters are added in the same order as the marks: codes, dep, sez when
				// present, start, stop; a mark without its parameter, or the reverse, would shift
				// every later value.
				for (int i = 0; i < listaCodice.Count; i++)
				{
					cmd.Parameters.Add("codart" + i.ToString(), OdbcType.VarChar).Value = listaCodice[i];
				}

				cmd.Parameters.Add("dep", OdbcType.Int).Value = coddep;
				if (codsez != 0)
				{
					cmd.Parameters.Add("sez", OdbcType.Int).Value = codsez;
				}

				cmd.Parameters.Add("start", OdbcType.DateTime).Value = start;
				cmd.Parameters.Add("stop", OdbcType.DateTime).Value = stop;

				rd = cmd.ExecuteReader();
				while (rd.Read())
				{
					MovimentiDb mov = new MovimentiDb();
					// segno, rimanenza, cli_desc and for_desc come from the joins, so they are
					// read straight from the reader once SqlRead has filled MovimentiDb.
					DbUtils.SqlRead(ref rd, ref mov, MovimentiDb.GetJoinExcludeFields());

					IDictionary<string, object> vmov = new ExpandoObject();
					int segno = rd.GetInt32(rd.GetOrdinal("segno"));
					int rimanenza = rd.GetInt32(rd.GetOrdinal("rimanenza"));
					// mov_desc takes the fornito1 name when mov_rel is 1 and the clienti1 name
					// when it is 0, trimmed; a missing joined row or any other mov_rel leaves it
					// empty.
					string? cliFor = "";
					if (mov.mov_rel == 1 && !rd.IsDBNull(rd.GetOrdinal("for_desc")))
					{
						cliFor = rd.GetString(rd.GetOrdinal("for_desc")).Trim();
					}

					if (mov.mov_rel == 0 && !rd.IsDBNull(rd.GetOrdinal("cli_desc")))
					{
						cliFor = rd.GetString(rd.GetOrdinal("cli_desc")).Trim();
					}

					// The factor is found by matching mov_codice against listaCodice, so rows of
					// the requested code keep 1.0.
					double coef = 1.0;
					for (int i = 0; i < listaCodice.Count; i++)
					{
						if (listaCodice[i] == mov.mov_codice)
						{
							coef = listaCoef[i];
							break;
						}
					}

					// mov_ass is 1 for rows of a linked article and 0 for rows of the requested
					// code.
					int assoc = 0;
					if (mov.mov_codice != codice)
					{
						assoc = 1;
					}

					vmov.Add("mov_anno", mov.mov_anno);
					vmov.Add("mov_serial", mov.mov_serial);
					vmov.Add("mov_data", mov.mov_data);
					// mov_tipo 0 is sent as C, any other value as S.
					if (mov.mov_tipo == 0)
					{
						vmov.Add("mov_tipo", "C");
					}
					else
					{
						vmov.Add("mov_tipo", "S");
					}

					vmov.Add("mov_cau", mov.mov_cau);
					vmov.Add("mov_sez", mov.mov_sez);
					vmov.Add("mov_cli_for", mov.mov_cli_for);
					vmov.Add("mov_desc", cliFor);
					// Quantity and the MovimentiDb.Recalc price are multiplied by the factor, e.g.
					// 2 units of a linked article with ana_coef_mol 6 show as 12; a factor
					// TestIfZero treats as zero at 6 decimals leaves both unscaled, and mov_totale
					// is not scaled in either case.
					if (!coef.TestIfZero(6))
					{
						vmov.Add("mov_quantita", mov.mov_quantita * coef);
						vmov.Add("mov_prezzo", MovimentiDb.Recalc(ref mov, true) * coef);
					}
					else
					{
						vmov.Add("mov_quantita", mov.mov_quantita);
						vmov.Add("mov_prezzo", MovimentiDb.Recalc(ref mov, true));
					}

					vmov.Add("mov_totale", mov.mov_totale);
					vmov.Add("mov_segno", segno);
					vmov.Add("mov_ass", assoc);
					// When rimanenza (cau_qrimanenza_1 - cau_qrimanenza_2) is non-zero, a row
					// dated in another year than start reports 0.0; otherwise, and for rows
					// without a date, mov_rimanenza is the unscaled mov_quantita.
					if (rimanenza != 0)
					{
						if (mov.mov_data != null && mov.mov_data.Value.Year != start.Year)
						{
							vmov.Add("mov_rimanenza", 0.0);
						}
						else
						{
							vmov.Add("mov_rimanenza", mov.mov_quantita);
						}
					}
					else
					{
						vmov.Add("mov_rimanenza", mov.mov_quantita);
					}

					if (resp.Data == null)
					{
						resp.Data = new List<ExpandoObject>();
					}

					resp.Data.Add((ExpandoObject)vmov);
					resp.RecordsTotal++;
				}

				cn.Close();
				return resp;
			}
			catch (RsaException err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException err)
			{
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException error)
			{
				Log.Error("Generata HttpResponseException non gestita : " + error.GetType().FullName + ": " + error.Message + "\n" + error.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
		}

		/// <summary>
		/// Returns raw artanag rows for synchronisation: with data, the rows whose ana_last_update
		/// is on or after it, in update order; without it, every row ordered by ana_cod_ean_ass
		/// then ana_codice, with limit and offset given to QueryAdapt as paging values.
		/// </summary>
		[HttpGet]
		[Route("api/articoli/getforsync")]
		[Route("api/articoli/getforsync/{limit}")]
		[Route("api/articoli/getforsync/{limit}/{offset}")]
		[Route("api/articoli/getforsync/{limit}/{offset}/{data}")]
		public FacileJson<ArtAnagDb?> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
		{
			FacileJson<ArtAnagDb?> resp = new FacileJson<ArtAnagDb?>();

			try
			{
				using OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString());
				cn.Open();
				OdbcCommand cmd = new OdbcCommand { Connection = cn };

				// Obtain the records from the DB to return
				if (data.HasValue)
				{
					cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.artanag WHERE ana_last_update >= ? ORDER BY ana_last_update", limit, offset);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
				}
				else
				{
					cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.artanag ORDER BY ana_cod_ean_ass, ana_codice", limit, offset);
					cmd.Parameters.Clear();
				}

				OdbcDataReader rd = cmd.ExecuteReader();
				while (rd.Read())
				{
					ArtAnagDb tmpitem = new ArtAnagDb();
					// The plain SELECT * is read with the join exclusion list, as in the
					// non-joined case of GetJoinedList.
					DbUtils.SqlRead(ref rd, ref tmpitem, ArtAnagDb.GetJoinExcludeFields());
					if (resp.Data == null)
					{
						resp.Data = new List<ArtAnagDb>();
					}

					resp.Data.Add(tmpitem);
					resp.RecordsTotal++;
				}

				rd.Close();
				cn.Close();
			}
			catch (RsaException err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException err)
			{
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException error)
			{
				Log.Error("Generata HttpResponseException non gestita : " + error.GetType().FullName + ": " + error.Message + "\n" + error.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}

			return resp;
		}

		// POST api/articoli/postfromsync
		[HttpPost]
		[Route("api/articoli/postfromsync")]
		public FacileJson<TableSync?> PostFromSync([FromBody] FacileJson<ArtAnagDb?>? value)
		{
			// Bulk-inserts posted articles; the payload must be non-null, carry Data and have
			// RecordsTotal equal to its item count, otherwise 400, and any count passes, including
			// zero.
			if (value == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}
			else if (value.Data == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			}
			else if (value.Data.Count != value.RecordsTotal)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			}

			FacileJson<TableSync?> resp = new FacileJson<TableSync?>();

			try
			{
				using OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString());
				cn.Open();
				OdbcCommand cmd = new OdbcCommand { Connection = cn };
				// Each article is written with DB_BULK_INS through the shared cmd and its errors
				// are caught and stored in TableSync.ex, so one failing record does not stop the
				// rest; the finally adds one TableSync per input, keyed by codalpha, so the
				// response follows input order and RecordsTotal equals the input count.
				foreach (ArtAnagDb item in value.Data)
				{
					ArtAnagDb anag = item;
					TableSync table = new TableSync();
					table.codalpha = anag.ana_codice;
					try
					{
						object? extra = null;
						DbUtils.SqlWrite(ref cmd, ArtAnagDb.Write, DbMessage.DB_BULK_INS, ref anag, ref extra);
					}
					catch (RsaException err)
					{
						table.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
					}
					catch (OdbcException err)
					{
						int nativeErr = 0;
						if (err.Errors.Count > 0)
						{
							nativeErr = err.Errors[0].NativeError;
						}

						table.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
					}
					catch (Exception err)
					{
						table.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
					}
					finally
					{
						if (resp.Data == null)
						{
							resp.Data = new List<TableSync>();
						}

						resp.Data.Add(table);
						resp.RecordsTotal++;
					}
				}

				cn.Close();
			}
			catch (RsaException err)
			{
				// Per-record errors never reach these handlers; they cover failures outside the
				// per-item try, such as opening the connection, and fail the whole request.
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException err)
			{
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException error)
			{
				Log.Error("Generata HttpResponseException non gestita : " + error.GetType().FullName + ": " + error.Message + "\n" + error.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}

			return resp;
		}

		/// <summary>
		/// Creates one article from the posted payload and returns it, completed by
		/// ArtAnagDb.ReadRelated when joined is true; deposito, nazione, sezione, idxtag and codcol
		/// are used only in that case.
		/// </summary>
		[Route("api/articoli/post")]
		[Route("api/articoli/post/{joined}")]
		[Route("api/articoli/post/{joined}/{deposito}")]
		[Route("api/articoli/post/{joined}/{deposito}/{nazione}")]
		[Route("api/articoli/post/{joined}/{deposito}/{nazione}/{sezione}")]
		[Route("api/articoli/post/{joined}/{deposito}/{nazione}/{sezione}/idxtag/colore")]
		public FacileJson<ArtAnagDb?> Post([FromBody] FacileJson<ArtAnagDb?>? value, bool joined = false, int deposito = 0, string nazione = "", int sezione = 0, int idxtag = 0, int codcol = 0)
		{
			if (value == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}

			if (value.Data == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			}

			// Exactly one record is accepted, and RecordsTotal must say so; the loop below
			// therefore runs once.
			if (value.Data.Count != value.RecordsTotal)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			}
			else if (value.Data.Count != 1)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
			}

			FacileJson<ArtAnagDb?> resp = new FacileJson<ArtAnagDb?>();

			try
			{
				using OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString());
				cn.Open();
				OdbcCommand cmd = new OdbcCommand { Connection = cn };
				foreach (ArtAnagDb item in value.Data)
				{
					ArtAnagDb anag = item;
					// The code is upper-cased and trimmed before the checks, so a null code
					// becomes empty; the characters ? _ % * \ / and . are then each rejected with
					// 400.
					anag.ana_codice = (anag.ana_codice ?? string.Empty).ToUpper().Trim();
					if (anag.ana_codice.Contains('?'))
					{
						// These 400 responses are thrown inside the try, so they pass through the
						// HttpResponseException handler, which logs them and rethrows them with
						// their status unchanged.
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice dell'articolo contiene un carattere non ammesso (?)");
					}

					if (anag.ana_codice.Contains('_'))
					{
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice dell'articolo contiene un carattere non ammesso (_)");
					}

					if (anag.ana_codice.Contains('%'))
					{
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice dell'articolo contiene un carattere non ammesso (%)");
					}

					if (anag.ana_codice.Contains('*'))
					{
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice dell'articolo contiene un carattere non ammesso (*)");
					}

					if (anag.ana_codice.Contains('\\'))
					{
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice dell'articolo contiene un carattere non ammesso (\\)");
					}

					if (anag.ana_codice.Contains('/'))
					{
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice dell'articolo contiene un carattere non ammesso (/)");
					}

					if (anag.ana_codice.Contains('.'))
					{
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice dell'articolo contiene un carattere non ammesso (.)");
					}

					if (string.IsNullOrWhiteSpace(anag.ana_desc1))
					{
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice dell'articolo è obbligatorio");
					}

					anag.ana_desc1 = anag.ana_desc1.ToUpper().Trim();
					if (string.IsNullOrWhiteSpace(anag.ana_desc1))
					{
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La descrizione non può essere vuota");
					}

					// ana_iva must be non-zero, and ana_rep too when dit_obbligo_rep is set in the
					// options.
					if (anag.ana_iva == 0)
					{
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice iva obbligatorio");
					}

					if (DbUtils.GetImpoOptions().dit_obbligo_rep != 0 && anag.ana_rep == 0)
					{
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice reparto obbligatorio");
					}

					object? extra = null;
					// The insert uses the SqlWrite overload without a command and passes joined
					// on; this action's cmd serves only ReadRelated afterwards.
					DbUtils.SqlWrite(ArtAnagDb.Write, DbMessage.DB_INSERT, ref anag, ref extra, joined);
					if (joined)
					{
						ArtAnagDb.ReadRelated(ref cmd, ref anag, nazione, deposito, sezione, idxtag, codcol);
					}

					if (resp.Data == null)
					{
						resp.Data = new List<ArtAnagDb>();
					}

					resp.Data.Add(anag);
					resp.RecordsTotal++;
				}

				cn.Close();
			}
			catch (RsaException err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException err)
			{
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException error)
			{
				Log.Error("Generata HttpResponseException non gestita : " + error.GetType().FullName + ": " + error.Message + "\n" + error.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}

			return resp;
		}

		/// <summary>
		/// Replaces one article with the posted record after checking that its ana_codice equals
		/// the id in the URL, then returns it, completed by ReadRelated when joined is true.
		/// </summary>
		[Route("api/articoli/put/{id}")]
		[Route("api/articoli/put/{id}/{joined}")]
		[Route("api/articoli/put/{id}/{joined}/{deposito}")]
		[Route("api/articoli/put/{id}/{joined}/{deposito}/{nazione}")]
		[Route("api/articoli/put/{id}/{joined}/{deposito}/{nazione}/{sezione}")]
		[Route("api/articoli/put/{id}/{joined}/{deposito}/{nazione}/{sezione}/idxtag/colore")]
		public FacileJson<ArtAnagDb?> Put(string id, [FromBody] FacileJson<ArtAnagDb?>? value, bool joined = false, int deposito = 0, string nazione = "", int sezione = 0, int idxtag = 0, int codcol = 0)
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
			else if (value.Data.Count != 1)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
			}

			FacileJson<ArtAnagDb?> resp = new FacileJson<ArtAnagDb?>();

			try
			{
				using OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString());
				cn.Open();
				OdbcCommand cmd = new OdbcCommand { Connection = cn };
				ArtAnagDb anag = value.Data[0];
				// The comparison is case-sensitive and culture-aware, and the code is not
				// upper-cased first, so id ABC with ana_codice abc gives 400.
				if (string.Compare(anag.ana_codice, id, StringComparison.CurrentCulture) != 0)
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
				}

				// Only ana_desc1 is normalised and checked in this action before the DB_UPDATE
				// write.
				anag.ana_desc1 = (anag.ana_desc1 ?? string.Empty).ToUpper().Trim();
				if (string.IsNullOrWhiteSpace(anag.ana_desc1))
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La descrizione non può essere vuota");
				}

				object? extra = null;
				DbUtils.SqlWrite(ArtAnagDb.Write, DbMessage.DB_UPDATE, ref anag, ref extra, joined);
				if (joined)
				{
					ArtAnagDb.ReadRelated(ref cmd, ref anag, nazione, deposito, sezione, idxtag, codcol);
				}

				if (resp.Data == null)
				{
					resp.Data = new List<ArtAnagDb>();
				}

				resp.Data.Add(anag);
				resp.RecordsTotal++;
				cn.Close();
			}
			catch (RsaException err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException err)
			{
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException error)
			{
				Log.Error("Generata HttpResponseException non gestita : " + error.GetType().FullName + ": " + error.Message + "\n" + error.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}

			return resp;
		}

		/// <summary>
		/// Applies a partial update: loads the stored article, passes it with the single submitted
		/// object to DbUtils.MapField, writes the result with DB_UPDATE and returns a fresh joined
		/// read of it.
		/// </summary>
		[HttpPatch]
		[Route("api/articoli/patch/{id}")]
		public FacileJson<ArtAnagDb?> Patch(string id, [FromBody] GenericJson? value)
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
			else if (value.Data.Count != 1)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
			}

			FacileJson<ArtAnagDb?> resp = new FacileJson<ArtAnagDb?>();

			try
			{
				ArtAnagDb item = new ArtAnagDb();
				OdbcCommand? cmd = null;
				// A missing id gives 404 here, unlike the NotFound RsaException of the read
				// actions, which ends as 500.
				if (!ArtAnagDb.Search(ref cmd, id, ref item))
				{
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
				}

				DbUtils.MapField(ref item, value.Data[0]);
				// Checked after MapField, so a payload that changes ana_codice is rejected with
				// 400 before anything is written.
				if (string.Compare(item.ana_codice, id, StringComparison.CurrentCulture) != 0)
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
				}

				item.ana_desc1 = (item.ana_desc1 ?? string.Empty).ToUpper().Trim();
				if (string.IsNullOrWhiteSpace(item.ana_desc1))
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione Articolo non può essere vuota");
				}

				object? extra = null;
				DbUtils.SqlWrite(ArtAnagDb.Write, DbMessage.DB_UPDATE, ref item, ref extra);
				// cmd goes back to null before the second Search, the same state as for the first
				// call.
				cmd = null;
				// The reread asks for the joined form, so the response can hold more than the
				// first read, which used Search's default.
				if (!ArtAnagDb.Search(ref cmd, item.ana_codice, ref item, true))
				{
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
				}

				if (resp.Data == null)
				{
					resp.Data = new List<ArtAnagDb>();
				}

				resp.Data.Add(item);
				resp.RecordsTotal++;
			}
			catch (RsaException err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException err)
			{
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException error)
			{
				Log.Error("Generata HttpResponseException non gestita : " + error.GetType().FullName + ": " + error.Message + "\n" + error.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}

			return resp;
		}

		[HttpPut]
		[Route("api/articoli/aggiorna/{id}")]
		public FacileJson<ArtAnagDb?> Aggiorna(string id, [FromBody] GenericJson? value)
		{
			// PUT alias for Patch on its own route; validation, status codes and response are
			// those of Patch.
			return Patch(id, value);
		}

		/// <summary>
		/// Deletes the article with the given id after confirming it exists, giving 404 when it
		/// does not; it carries no route or verb attribute and returns no body.
		/// </summary>
		public void Delete(string id)
		{
			try
			{
				ArtAnagDb item = new ArtAnagDb();
				OdbcCommand? cmd = null;
				if (!ArtAnagDb.Search(ref cmd, id, ref item))
				{
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
				}

				object? extra = null;
				DbUtils.SqlWrite(ArtAnagDb.Write, DbMessage.DB_DELETE, ref item, ref extra);
			}
			catch (RsaException err)
			{
				// A CancelErr raised by the delete is returned as 403, any other RsaException as
				// 500.
				if (err.ErrorCode == RsaException.CancelErr)
				{
					RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
					throw CreateHttpResponseException(HttpStatusCode.Forbidden, rsaResponse);
				}
				else
				{
					RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
				}
			}
			catch (OdbcException err)
			{
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException error)
			{
				Log.Error("Generata HttpResponseException non gestita : " + error.GetType().FullName + ": " + error.Message + "\n" + error.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
		}

		[HttpPost]
		[Route("api/articoli/duplica/{oldCod}/{newCod}/{desc1}")]
		[Route("api/articoli/duplica/{oldCod}/{newCod}/{desc1}/{desc2}")]
		public FacileJson<ArtAnagDb?> Duplica(string oldCod, string newCod, string desc1, string desc2 = "")
		{
			// Copies an existing article to newCod with new descriptions, resets its dates,
			// purchase prices and discounts, inserts it, then copies the listini1 rows of the
			// source to the new code.
			if (string.IsNullOrWhiteSpace(oldCod))
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null or empty input value oldCod");
			}

			if (string.IsNullOrWhiteSpace(newCod))
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null or empty input value newCod");
			}

			if (string.IsNullOrWhiteSpace(desc1))
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null or empty input value desc1");
			}

			// All four texts are upper-cased and trimmed; desc2 is empty when the route omits it.
			oldCod = oldCod.ToUpper().Trim();
			newCod = newCod.ToUpper().Trim();
			desc1 = desc1.ToUpper().Trim();
			desc2 = desc2.ToUpper().Trim();

			FacileJson<ArtAnagDb?> resp = new FacileJson<ArtAnagDb?>();
			resp.Data = new List<ArtAnagDb>();

			try
			{
				using OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString());
				cn.Open();
				OdbcCommand cmd = new OdbcCommand { Connection = cn };
				ArtAnagDb originale = new ArtAnagDb();
				ArtAnagDb nuovo = new ArtAnagDb();
				// The source row is read twice into separate objects: originale keeps the source
				// values for the price list query, while nuovo is turned into the copy.
				if (!ArtAnagDb.Search(ref cmd, oldCod, ref originale))
				{
					throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
				}
				
				if (!ArtAnagDb.Search(ref cmd, oldCod, ref nuovo))
				{
					throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
				}
				
				// Resetto/Aggiorno alcuni campi
				nuovo.ana_codice = newCod;
				nuovo.ana_desc1 = desc1;
				nuovo.ana_desc2 = desc2;
				// The copy keeps every source value except the ones reset here: the date fields to
				// null with ana_d_creazione set to now, the ana_*_pr_acquisto prices,
				// ana_ult_pr_acq_non_sco and ana_sco_acq1 to ana_sco_acq8 to 0.0, and ana_web_id
				// and ana_last_web_update cleared.
				nuovo.ana_ult_acquisto = null;
				nuovo.ana_pen_acquisto = null;
				nuovo.ana_ult_vendita = null;
				nuovo.ana_d_creazione = DateTime.Now;
				nuovo.ana_datainv = null;
				nuovo.ana_data_npo = null;
				nuovo.ana_data_in_assortfatto = null;
				nuovo.ana_data_in_assortimento = null;
				nuovo.ana_d_prima_ven = null;
				nuovo.ana_d_primo_acq = null;
				nuovo.ana_ult_ord_cli = null;
				nuovo.ana_ult_ord_for = null;
				nuovo.ana_ult_pr_acquisto = 0.0;
				
				nuovo.ana_pen_pr_acquisto = 0.0;
				nuovo.ana_ult_pr_acq_non_sco = 0.0;
				nuovo.ana_sco_acq1 = 0.0;
				nuovo.ana_sco_acq2 = 0.0;
				nuovo.ana_sco_acq3 = 0.0;
				nuovo.ana_sco_acq4 = 0.0;
				nuovo.ana_sco_acq5 = 0.0;
				nuovo.ana_sco_acq6 = 0.0;
				nuovo.ana_sco_acq7 = 0.0;
				nuovo.ana_sco_acq8 = 0.0;
				
				nuovo.ana_iva_ult_pr_acquisto = 0;
				nuovo.ana_iva_pen_pr_acquisto = 0;
				nuovo.ana_web_id = 0;
				nuovo.ana_last_web_update = null;
				
				object? extra = null;
				// The article is inserted with joined true and added to the response before any
				// price list is handled.
				DbUtils.SqlWrite(ArtAnagDb.Write, DbMessage.DB_INSERT, ref nuovo, ref extra, true);
				resp.Data.Add(nuovo);
				resp.RecordsTotal++;
				
				
				// Duplico listini associati
				List<ListiniDb> listini = new List<ListiniDb>();
				// All price rows of the source code are collected and the reader closed before the
				// loop, because the loop reuses cmd for ListiniDb.Search and the writes.
				cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.listini1 WHERE lis_art = ? ORDER BY lis_codice");
				cmd.Parameters.Clear();
				cmd.Parameters.Add("codice", OdbcType.VarChar).Value = originale.ana_codice;
				OdbcDataReader rd = cmd.ExecuteReader();
				while (rd.Read())
				{
					ListiniDb item = new ListiniDb();
					DbUtils.SqlRead(ref rd, ref item, ListiniDb.GetJoinExcludeFields());
					listini.Add(item);
				}

				rd.Close();
				
				foreach (ListiniDb itemListino in listini)
				{
					ListiniDb listino = new ListiniDb();
					// If a row for the new code and the same lis_codice already exists, only its
					// price and seven discounts are updated; otherwise the source row's values,
					// with lis_art set to the new code and lis_last_web_update cleared, are
					// inserted.
					if (ListiniDb.Search(ref cmd, nuovo.ana_codice, itemListino.lis_codice, ref listino))
					{
						listino.lis_prezzo = itemListino.lis_prezzo;
						listino.lis_sco1 = itemListino.lis_sco1;
						listino.lis_sco2 = itemListino.lis_sco2;
						listino.lis_sco3 = itemListino.lis_sco3;
						listino.lis_sco4 = itemListino.lis_sco4;
						listino.lis_sco5 = itemListino.lis_sco5;
						listino.lis_sco6 = itemListino.lis_sco6;
						listino.lis_sco7 = itemListino.lis_sco7;
						DbUtils.SqlWrite(ListiniDb.Write, DbMessage.DB_UPDATE, ref listino, ref extra);
					}
					else
					{
						ListiniDb listinonew = itemListino;
						listinonew.lis_last_web_update = null;
						listinonew.lis_art = nuovo.ana_codice;
						DbUtils.SqlWrite(ListiniDb.Write, DbMessage.DB_INSERT, ref listinonew, ref extra);
					}
				}
				
				cn.Close();
			}
			catch (RsaException err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException err)
			{
				int nativeErr = 0;
				if (err.Errors.Count > 0)
				{
					nativeErr = err.Errors[0].NativeError;
				}

				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException error)
			{
				Log.Error("Generata HttpResponseException non gestita : " + error.GetType().FullName + ": " + error.Message + "\n" + error.StackTrace + "\n\n");
				throw;
			}
			catch (Exception err)
			{
				RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}

			return resp;
		}
	}
}
