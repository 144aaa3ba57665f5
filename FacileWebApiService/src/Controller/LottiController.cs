/*
 * Serves HTTP endpoints over the admin.lotti1 table through ODBC: lot lists for one item (all, or
 * only those with lot_stop null), a count of the latter, a per-deposit stock analysis, a paged
 * export for synchronization and a bulk import. Each action opens its own connection from
 * DbUtils.GetConnectionString, passes its SQL through DbUtils.QueryAdapt, binds any values as
 * positional ? parameters, and fills a FacileJson or GenericJson whose Data list is created only
 * when the first row or item arrives. Every action turns RsaException, OdbcException and other
 * exceptions into a 500 response carrying an RsaResponse, while an HttpResponseException raised
 * inside is logged and rethrown unchanged.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Dynamic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
	/// <summary>
	/// Browsers may call every action of this controller from any origin, with any header and any
	/// method.
	/// </summary>
	[EnableCors(origins: "*", headers: "*", methods: "*")]
	public class LottiController : RsaApiController
	{
		// GET: api/lotti
		/// <summary>
		/// Restituisce la lista di lotti corrispondente all'articolo
		/// </summary>
		/// <param name="id"> Codice dell'articolo da ricercare</param>
		/// <returns>Avrà come risultato una FacileJson di Lotti</returns>
		[HttpGet]
		public FacileJson<LottiDb> Get(string id)
		{
			// A null, empty or blank code is rejected with 400 before any connection opens; this
			// throw sits outside the try, so the handlers below never wrap it.
			if (string.IsNullOrWhiteSpace(id))
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Invalid Input Value");

			// When no row matches, Data stays null and RecordsTotal stays 0, so callers must
			// accept a null Data rather than an empty list.
			FacileJson<LottiDb> res = new FacileJson<LottiDb>();
			try
			{
				using (var con = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					con.Open();
					// ODBC binds ? markers by position, so the name "codice" is only a label; rows
					// come sorted by expiry, then start, then lot number.
					var des = new OdbcCommand() { Connection = con, CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.lotti1 WHERE lot_codice = ? ORDER BY lot_scadenza, lot_start, lot_lotto") };
					des.Parameters.Add("codice", OdbcType.VarChar).Value = id;
					OdbcDataReader rdr = des.ExecuteReader();
					while (rdr.Read())
					{
						LottiDb dbo = new LottiDb();
						// The record is initialized first and then filled from the current reader
						// row, both by ref.
						DbUtils.Initialize(ref dbo);
						DbUtils.SqlRead(ref rdr, ref dbo);
						if (res.Data == null)
							res.Data = new List<LottiDb>();
						res.Data.Add(dbo);
						// RecordsTotal is incremented with each Add, so it always equals
						// Data.Count.
						res.RecordsTotal++;
					}
					rdr.Close();
					con.Close();
				}
			}
			catch (RsaException rex)
			{
				// A domain error keeps its own code, message and stack trace inside the 500 body.
				RsaResponse rm = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			catch (OdbcException odbcEx)
			{
				int innerErr = 0;
				// The native code of the first ODBC error is reported; when the error list is
				// empty the code stays 0.
				if (odbcEx.Errors.Count > 0) innerErr = odbcEx.Errors[0].NativeError;
				RsaResponse rm = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, innerErr, odbcEx.Message, odbcEx.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			catch (System.Web.Http.HttpResponseException hrex)
			{
				// This clause must stay ahead of the Exception clause: without it, an
				// HttpResponseException raised in the try would be caught there and reported as a
				// generic 500, losing its original status.
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exc)
			{
				RsaResponse rm = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			return res;
		}

		// GET: api/lotti/invendita
		/// <summary>
		/// Restituisce la lista di lotti attualmente in vendita per l'articolo
		/// </summary>
		/// <param name="codice">Codice articolo da ricercare</param>
		/// <returns>La lista dei lotti in vendita in versione FacileJson</returns>
		[HttpGet]
		[Route("api/lotti/invendita/{codice}")]
		public FacileJson<LottiDb> InVendita(string codice)
		{
			if (string.IsNullOrWhiteSpace(codice))
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Invalid Input Value");

			FacileJson<LottiDb> res = new FacileJson<LottiDb>();
			try
			{
				using (var con = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					con.Open();
					// Same as Get, but lot_stop IS NULL keeps only lots with no stop value;
					// NumInVendita counts with the same filter, so for one code its result matches
					// the number of rows returned here.
					var com = new OdbcCommand() { Connection = con, CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.lotti1 WHERE lot_codice = ? AND lot_stop IS NULL ORDER BY lot_scadenza, lot_start, lot_lotto") };
					com.Parameters.Add("codice", OdbcType.VarChar).Value = codice;
					OdbcDataReader rdr = com.ExecuteReader();
					while (rdr.Read())
					{
						LottiDb dbo = new LottiDb();
						DbUtils.Initialize(ref dbo);
						DbUtils.SqlRead(ref rdr, ref dbo);
						if (res.Data == null)
							res.Data = new List<LottiDb>();
						res.Data.Add(dbo);
						res.RecordsTotal++;
					}
					rdr.Close();
					con.Close();
				}
			}
			catch (RsaException rex)
			{
				RsaResponse rm = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			catch (OdbcException odbcEx)
			{
				int innerErr = 0;
				if (odbcEx.Errors.Count > 0) innerErr = odbcEx.Errors[0].NativeError;
				RsaResponse rm = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, innerErr, odbcEx.Message, odbcEx.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			catch (System.Web.Http.HttpResponseException hrex)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exc)
			{
				RsaResponse rm = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			return res;
		}

		// GET: api/lotti/numinvendita
		/// <summary>
		/// Restituisce il numero di lotti in vendita per l'articolo
		/// </summary>
		/// <param name="codice">Codice articolo da ricercare</param>
		/// <returns>Il numero dei lotti in vendita in versione GenericJson</returns>
		[HttpGet]
		[Route("api/lotti/numinvendita/{codice}")]
		public GenericJson NumInVendita(string codice)
		{
			// Blank codes get a 400 before the count query runs, as in the other lookups.
			if (string.IsNullOrWhiteSpace(codice))
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Invalid Input Value");

			GenericJson res = new GenericJson();
			try
			{
				using (var con = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					con.Open();
					var com = new OdbcCommand() { Connection = con, CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.lotti1 WHERE lot_codice = ? AND lot_stop IS NULL") };
					com.Parameters.Add("codice", OdbcType.VarChar).Value = codice;
					// COUNT(*) always yields exactly one row, so ExecuteScalar returns a number
					// even when nothing matches, for example 0.
					var num = com.ExecuteScalar();
					IDictionary<string, object> colonne = new ExpandoObject();
					// The count is wrapped in an ExpandoObject under the key "result" so it fits
					// GenericJson's dynamic rows; RecordsTotal ends at 1.
					colonne.Add("result", num);
					if (res.Data == null)
						res.Data = new List<ExpandoObject>();
					res.Data.Add((ExpandoObject)colonne);
					res.RecordsTotal++;
					con.Close();
				}
			}
			catch (RsaException rex)
			{
				RsaResponse rm = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			catch (OdbcException odbcEx)
			{
				int innerErr = 0;
				if (odbcEx.Errors.Count > 0) innerErr = odbcEx.Errors[0].NativeError;
				RsaResponse rm = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, innerErr, odbcEx.Message, odbcEx.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			catch (System.Web.Http.HttpResponseException hrex)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exc)
			{
				RsaResponse rm = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			return res;
		}

		// GET: api/lotti/analisi/5
		/// <summary>
		/// Calcola la situazione magazzino dei lotti in tempo reale limitatamente al deposito
		/// </summary>
		/// <param name="coddep">Codice deposito a cui limitare l'analisi</param>
		/// <returns>Restituisce i lotti in formato GenericJson</returns>
		[HttpGet]
		[Route("api/lotti/analisi/{coddep}")]
		public GenericJson Situazione(int coddep)
		{
			// The deposit code comes from the route as an int and is not validated further; a
			// deposit with no movements gives null quantities, not an error.
			GenericJson res = new GenericJson();
			try
			{
				using (var con = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					con.Open();
					var com = new OdbcCommand() { Connection = con };
					// For each lot, qta_car sums loads (mov_tipo 0) and qta_sca sums unloads
					// (mov_tipo 1) with the sign flipped, while qta nets all movements of the
					// deposit. With cau_esistenza_1 = 1, cau_esistenza_2 = 0, mov_quantita 5 and
					// mov_coef_mol 2, a load adds 1 × 5 × 2 = 10 to both qta_car and qta.
					string cmd = @"
					SELECT lot_codice, ana_desc1, for_desc, lot_lotto, lot_start, lot_scadenza, mis_desc,
					(
						SELECT SUM((cau_esistenza_1 - cau_esistenza_2) * mov_quantita * mov_coef_mol)
						FROM admin.storico1
						LEFT JOIN admin.caumaga1 ON mov_cau = cau_codice
						WHERE mov_codice = l.lot_codice AND mov_lotto = l.lot_lotto AND mov_tipo = 0 AND mov_dep = ?
					) AS qta_car,
					(
						SELECT SUM((cau_esistenza_2 - cau_esistenza_1) * mov_quantita * mov_coef_mol)
						FROM admin.storico1
						LEFT JOIN admin.caumaga1 ON mov_cau = cau_codice
						WHERE mov_codice = l.lot_codice AND mov_lotto = l.lot_lotto AND mov_tipo = 1 AND mov_dep = ?
					) AS qta_sca,
					(
						SELECT SUM((cau_esistenza_1 - cau_esistenza_2) * mov_quantita * mov_coef_mol)
						FROM admin.storico1
						LEFT JOIN admin.caumaga1 ON mov_cau = cau_codice
						WHERE mov_codice = l.lot_codice AND mov_lotto = l.lot_lotto AND mov_dep = ?
					) AS qta,
					lis_netto
					FROM admin.lotti1 AS l
					INNER JOIN admin.artanag ON l.lot_codice = ana_codice
					LEFT JOIN admin.misure ON ana_mis = mis_codice
					LEFT JOIN admin.fornito1 ON ana_for_abituale = for_codice
					LEFT JOIN admin.listini1 ON (lot_codice = lis_art AND lis_codice = ?)
					WHERE lot_lotto <> '' AND lot_stop IS NULL
					ORDER BY lot_codice, lot_start
					";
					// Replace swaps every occurrence, so all three subqueries read movimen2
					// instead of storico1; this happens before QueryAdapt, so the adapted text
					// already names the right table.
					if (DbUtils.GetStartupOptions().DbType != (int)RsaDbType.FAIRCOM_DB) cmd = cmd.Replace("storico1", "movimen2");
					com.CommandText = DbUtils.QueryAdapt(cmd);
					// The four ? markers are bound in text order: three deposit codes for the
					// subqueries, then the price list for the join. Adding them in another order
					// would put values in the wrong places.
					com.Parameters.Add("coddep1", OdbcType.Int).Value = coddep;
					com.Parameters.Add("coddep2", OdbcType.Int).Value = coddep;
					com.Parameters.Add("coddep3", OdbcType.Int).Value = coddep;
					// The price list comes from the company options; because listini1 is LEFT
					// JOINed, a lot with no row in that list is still returned, with lis_netto
					// null.
					com.Parameters.Add("codlis", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_listino;
					OdbcDataReader rdr = com.ExecuteReader();
					while (rdr.Read())
					{
						IDictionary<string, object> colonne = new ExpandoObject();
						// Every column is copied under its own name; strings are trimmed, so "ABC
						// " becomes "ABC", while numbers, dates and DBNull pass through unchanged.
						for (int i = 0; i < rdr.FieldCount; i++)
						{
							object val = rdr.GetValue(i);
							string s = val as string;
							if (s != null) colonne.Add(rdr.GetName(i), s.Trim());
							else colonne.Add(rdr.GetName(i), val);
						}
						if (res.Data == null)
							res.Data = new List<ExpandoObject>();
						res.Data.Add((ExpandoObject)colonne);
						res.RecordsTotal++;
					}
					rdr.Close();
					con.Close();
				}
			}
			catch (RsaException rex)
			{
				RsaResponse rm = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			catch (OdbcException odbcEx)
			{
				int innerErr = 0;
				if (odbcEx.Errors.Count > 0) innerErr = odbcEx.Errors[0].NativeError;
				RsaResponse rm = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, innerErr, odbcEx.Message, odbcEx.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			catch (System.Web.Http.HttpResponseException hrex)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exc)
			{
				RsaResponse rm = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			return res;
		}

		// GET: api/lotti/getforsync
		/// <summary>
		/// Da chiamare per iniziare una sincronizzazione di TUTTI o di parte dei lotti.
		/// PER FAVORE USARE DEI CICILI CON "LIMIT" E "OFFSET" PER LIMITARE IL NUMERO DI RECORD INVIATI IN UNA SINGOLA RICHIESTA !!! 
		/// </summary>
		/// <param name="limit">Numero massimo di record che verranno resi</param>
		/// <param name="offset">Bias per l'inizio dei record da rendere</param>
		/// <param name="data">Se specificata, rende tutti i record MODIFICATI dalla data e poi a seguire. In questo caso non si usa offset !</param>
		/// <returns>Tutti i lotti in formato FacileJson</returns>
		[HttpGet]
		[Route("api/lotti/getforsync")]
		[Route("api/lotti/getforsync/{limit}")]
		[Route("api/lotti/getforsync/{limit}/{offset}")]
		[Route("api/lotti/getforsync/{limit}/{offset}/{data}")]
		public FacileJson<LottiDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
		{
			// Paging is left to the caller: limit and offset go only to QueryAdapt, and nothing
			// here checks their range.
			FacileJson<LottiDb> res = new FacileJson<LottiDb>();
			try
			{
				using (var con = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					con.Open();
					var com = new OdbcCommand() { Connection = con };
					// With a date, only rows updated at or after it are returned, ordered by
					// lot_last_update; without one, all rows come ordered by code and lot, an
					// order that stays stable from call to call. Limit and offset are passed to
					// QueryAdapt in both branches.
					if (data != null)
					{
						com.CommandText = DbUtils.QueryAdapt(@"
						SELECT * 
						FROM admin.lotti1 
						WHERE lot_last_update >= ? 
						ORDER BY lot_last_update
						", limit, offset);
						// The date query has a single ? marker, so exactly one DateTime parameter
						// is bound after clearing.
						com.Parameters.Clear();
						com.Parameters.Add("data", OdbcType.DateTime).Value = (DateTime)data;
					}
					else
					{
						com.CommandText = DbUtils.QueryAdapt(@"
						SELECT * 
						FROM admin.lotti1 
						ORDER BY lot_codice, lot_lotto
						", limit, offset);
						// The full export has no markers, so the parameter list is left empty.
						com.Parameters.Clear();
					}
					OdbcDataReader rdr = com.ExecuteReader();
					while (rdr.Read())
					{
						LottiDb dbo = new LottiDb();
						// Each row is mapped into a new LottiDb straight from the reader.
						DbUtils.SqlRead(ref rdr, ref dbo);
						if (res.Data == null)
							res.Data = new List<LottiDb>();
						res.Data.Add(dbo);
						res.RecordsTotal++;
					}
					rdr.Close();
					con.Close();
				}
			}
			catch (RsaException rex)
			{
				RsaResponse rm = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			catch (OdbcException odbcEx)
			{
				int innerErr = 0;
				if (odbcEx.Errors.Count > 0) innerErr = odbcEx.Errors[0].NativeError;
				RsaResponse rm = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, innerErr, odbcEx.Message, odbcEx.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			catch (System.Web.Http.HttpResponseException hrex)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exc)
			{
				RsaResponse rm = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			return res;
		}

		// POST: api/lotti/postfromsync
		/// <summary>
		/// Riceve tutti i lotti o parte di essi in un Post che se vuoto può essere usato per iniziare una sincronizzazione di TUTTE le tabelle
		/// </summary>
		/// <param name="value">Riceve i lotti in formato Json</param>
		/// <returns>Rende i risultati dell'import</returns>
		[HttpPost]
		[Route("api/lotti/postfromsync")]
		public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<LottiDb> value)
		{
			// All three checks answer 400 before any connection opens. For example, three items
			// with RecordsTotal 2 reject the whole batch without writing anything.
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			FacileJson<TableSync> res = new FacileJson<TableSync>();
			try
			{
				using (var con = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					con.Open();
					var com = new OdbcCommand() { Connection = con };
					// Each item has its own try, so a failed insert is recorded and the loop goes
					// on with the next item instead of aborting the batch.
					foreach (LottiDb item in value.Data)
					{
						LottiDb dbo = item;
						TableSync tb = new TableSync();
						// The key pairs code and lot, for example "A1" and "L7" give "A1-L7", so
						// the caller can match each result to the item it sent.
						tb.codalpha = dbo.lot_codice + "-" + dbo.lot_lotto;
						try
						{
							object tmp = null;
							// One command object on the shared connection is passed by ref to
							// every write, in bulk-insert mode; the extra output argument is not
							// used here.
							DbUtils.SqlWrite(ref com, LottiDb.Write, DbMessage.DB_BULK_INS, ref dbo, ref tmp, false, false);
						}
						catch (RsaException rex)
						{
							// Per-item failures are stored on the result entry rather than thrown,
							// so they never reach the outer handlers.
							tb.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
						}
						catch (OdbcException odbcEx)
						{
							int innerErr = 0;
							if (odbcEx.Errors.Count > 0) innerErr = odbcEx.Errors[0].NativeError;
							tb.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, innerErr, odbcEx.Message, odbcEx.StackTrace);
						}
						catch (Exception exc)
						{
							tb.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
						}
						finally
						{
							// The finally clause adds an entry for every item, failed or not, so
							// when the loop finishes the result count equals the input count and
							// only failed entries carry ex.
							if (res.Data == null)
								res.Data = new List<TableSync>();
							res.Data.Add(tb);
							res.RecordsTotal++;
						}
					}
					con.Close();
				}
			}
			catch (RsaException rex)
			{
				// The outer handlers catch failures outside the item loop, such as opening the
				// connection; the request then ends with a 500 and no partial results are
				// returned.
				RsaResponse rm = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			catch (OdbcException odbcEx)
			{
				int innerErr = 0;
				if (odbcEx.Errors.Count > 0) innerErr = odbcEx.Errors[0].NativeError;
				RsaResponse rm = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, innerErr, odbcEx.Message, odbcEx.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			catch (System.Web.Http.HttpResponseException hrex)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exc)
			{
				RsaResponse rm = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rm);
			}
			// The caller gets one TableSync per input item, in input order, and must inspect each
			// entry's ex to find the rows that were not written.
			return res;
		}
	}
}
