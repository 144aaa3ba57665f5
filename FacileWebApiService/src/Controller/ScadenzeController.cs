/*
 * Serves the scadenze table over HTTP through ODBC. It offers paged and keyed reads, open-item
 * lists and balances, and cross-checks of supplier and client balances against other tables. It
 * also offers a sync export and bulk import, validated create, update, patch and delete, and
 * report actions that render Crystal PDFs, mail one, or compute a dashboard and aging totals. Most
 * actions open their own OdbcConnection, pass every SQL text through DbUtils.QueryAdapt and bind
 * values to ? placeholders by position. Results travel in a FacileJson or GenericJson envelope
 * whose RecordsTotal grows by one per item added, and actions with a body of their own end in the
 * same catch ladder that turns errors into HTTP responses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Dynamic;

using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
	/// <summary>
	/// Cross-origin calls are accepted from any origin, with any header and any method, for every
	/// action in this controller.
	/// </summary>
	[EnableCors("*", "*", "*")]
	public class ScadenzeController : RsaApiController
	{
		#region READ

		/// <summary>
		/// Returns one new, unsaved record that ScadenzeDb.Blank prepares for relation tipo. Only 0
		/// or 1 is accepted, and the check runs before the try block, so a bad tipo becomes a 400
		/// that the catch ladder never logs.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/blank/{tipo}")]
		public FacileJson<ScadenzeDb> Blank(short tipo)
		{
			if (tipo != 0 && tipo != 1)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Bad input value");

			FacileJson<ScadenzeDb> obj = new FacileJson<ScadenzeDb>();

			try
			{
				ScadenzeDb rec = new ScadenzeDb();

				// The command starts out null and is handed over by reference, so this action
				// never opens a connection of its own.
				OdbcCommand sqlComm = null;

				ScadenzeDb.Blank(ref sqlComm, ref rec, tipo);

				// Data is created lazily, so the envelope leaves with exactly one item and
				// RecordsTotal 1.
				if (obj.Data == null)
					obj.Data = new List<ScadenzeDb>();

				obj.Data.Add(rec);
				obj.RecordsTotal++;

			}
			catch (RsaException rsaerr)
			{
				// An RsaException becomes a 500 whose RsaResponse body carries the exception's own
				// error code, message and stack trace; the same four-clause ladder closes the
				// other actions below.
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				// An OdbcException can hold several driver errors; only the first one's
				// NativeError is reported, and 0 is used when the collection is empty.
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				// This clause must stay ahead of the generic Exception clause: any
				// HttpResponseException raised inside the try is logged and rethrown with throw;
				// so its status survives, instead of being rewrapped as a 500.
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				// Any other failure becomes a 500 of type GENERIC_EXCEPTION with error code 0.
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			return obj;
		}

		/// <summary>
		/// Lists scadenze with optional paging (top, skip), ordering, free-text search and a raw
		/// SQL filter; joined switches to the ScadenzeDb join query and widens the searched
		/// columns. With inlinecount, a COUNT query using the same WHERE clause runs first, and its
		/// result replaces RecordsTotal so a client can page through the full match set.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/get")]
		public FacileJson<ScadenzeDb> Get(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "",
			bool inlinecount = false, bool joined = false)
		{
			FacileJson<ScadenzeDb> obj = new FacileJson<ScadenzeDb>();
			// Data is created up front, so an empty result comes back as an empty list rather than
			// null, unlike the other list actions in this controller.
			obj.Data = new List<ScadenzeDb>();

			try
			{
				// The filter is spliced into the SQL text as given, so it is screened by
				// SqlDangerCheck first; a hit raises an RsaException, which the ladder returns as
				// a 500 rather than a 400.
				if (filter.SqlDangerCheck())
					throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
				using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					Conn.Open();

					OdbcCommand sqlComm = new OdbcCommand { Connection = Conn };

					// The search text is uppercased and turned into a quoted literal once, then
					// reused in every LIKE. For whitespace-only search this stays empty, and the
					// search clauses below are skipped by the same IsNullOrWhiteSpace test.
					string IN_search = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);

					String B = "";
					Int64 inline = 0;

					if (inlinecount)
					{
						// The count query must use the same source and WHERE clause as the data
						// query, or the reported total and the rows returned would disagree; any
						// change to the filter or search logic below has to be made in both
						// places.
						if (joined)
							B = ScadenzeDb.GetCountQuery();
						else
							B = "SELECT COUNT(*) FROM admin.scadenze";

						// sca_num > 0 is always present so that each later condition can be
						// appended with AND, and the caller's filter is wrapped in parentheses so
						// an OR inside it stays contained. Example: filter "sca_relaz = 1" gives
						// WHERE sca_num > 0 AND (sca_relaz = 1).
						if (string.IsNullOrWhiteSpace(filter))
							B += " WHERE sca_num > 0";
						else
							B += " WHERE sca_num > 0 AND (" + filter + ")";

						if (!string.IsNullOrWhiteSpace(search))
						{
							// The joined search names columns and the aliases f and x that only
							// the joined query text provides, so it must stay paired with
							// GetCountQuery here and GetJoinQuery below.
							if (joined)
								B += " AND (sca_desc LIKE " + IN_search +
									  " OR cli_desc LIKE " + IN_search +
									  " OR dst_desc LIKE " + IN_search +
									  " OR dst_citta LIKE " + IN_search +
									  " OR pag_desc LIKE " + IN_search +
									  " OR ban_desc LIKE " + IN_search +
									  " OR age_desc LIKE " + IN_search +
									  " OR f.for_desc LIKE " + IN_search +
									  " OR x.for_desc LIKE " + IN_search +
									  " OR CAST(sca_num AS VARCHAR) LIKE " + IN_search +
									  ")";
							else
								B += " AND (sca_desc LIKE " + IN_search +
									  " OR CAST(sca_num AS VARCHAR) LIKE " + IN_search +
									  ")";
						}

						sqlComm.CommandText = DbUtils.QueryAdapt(B);

						// COUNT(*) yields one value, converted to Int64 and held until the data
						// rows have been read.
						inline = Convert.ToInt64(sqlComm.ExecuteScalar());
					}

					// The data query repeats the count query's source, WHERE and search clauses,
					// then adds ordering and paging.
					if (joined)
						B = ScadenzeDb.GetJoinQuery();
					else
						B = "SELECT * FROM admin.scadenze";

					if (string.IsNullOrWhiteSpace(filter))
						B += " WHERE sca_num > 0";
					else
						B += " WHERE sca_num > 0 AND (" + filter + ")";

					if (!string.IsNullOrWhiteSpace(search))
					{
						if (joined)
							B += " AND (sca_desc LIKE " + IN_search +
								  " OR cli_desc LIKE " + IN_search +
								  " OR dst_desc LIKE " + IN_search +
								  " OR dst_citta LIKE " + IN_search +
								  " OR pag_desc LIKE " + IN_search +
								  " OR ban_desc LIKE " + IN_search +
								  " OR age_desc LIKE " + IN_search +
								  " OR f.for_desc LIKE " + IN_search +
								  " OR x.for_desc LIKE " + IN_search +
								  " OR CAST(sca_num AS VARCHAR) LIKE " + IN_search +
								  ")";
						else
							B += " AND (sca_desc LIKE " + IN_search +
								  " OR CAST(sca_num AS VARCHAR) LIKE " + IN_search +
								  ")";
					}

					// Without orderby the highest numbers come first. A supplied orderby is
					// appended as given only if IsOrderByList accepts it; otherwise the request
					// fails with a 400 through the HttpResponseException clause. When inlinecount
					// is on, the count query has already run by this point.
					if (string.IsNullOrWhiteSpace(orderby))
						B += " ORDER BY sca_num DESC";
					else if (orderby.IsOrderByList())
						B += " ORDER BY " + orderby;
					else
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Bad input value");

					// top and skip are handed to QueryAdapt together with the finished text
					// instead of being written into the SQL here.
					sqlComm.CommandText = DbUtils.QueryAdapt(B, top, skip);

					OdbcDataReader SQLReader;
					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						ScadenzeDb rec = new ScadenzeDb();

						// SqlRead fills the record from the current row, and RecordsTotal counts
						// the rows actually returned.
						DbUtils.SqlRead(ref SQLReader, ref rec);
						obj.Data.Add(rec);
						obj.RecordsTotal++;
					}

					SQLReader.Close();

					Conn.Close();

					// With inlinecount, the row count is replaced by the full match count.
					// Example: 57 matching rows and top 10 leave 10 records in Data, with
					// RecordsTotal 57; without inlinecount RecordsTotal would be 10.
					if (inlinecount)
						obj.RecordsTotal = inline;
				}
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			return obj;
		}

		/// <summary>
		/// Shortcut for the list action with joined forced to true. It has no catch ladder of its
		/// own because the called action already maps errors.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/getjoined")]
		public FacileJson<ScadenzeDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "",
			string filter = "", bool inlinecount = false)
		{
			return Get(top, skip, orderby, search, filter, inlinecount, true);
		}

		/// <summary>
		/// Reads a single record by relation (tipo) and number (codice), optionally through the
		/// join query. A missing record raises an RsaException, so the caller gets a 500 with the
		/// not-found code, not the 404 that Patch and Delete return.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/get/{tipo}/{codice}")]
		[Route("api/scadenze/get/{tipo}/{codice}/{joined}")]
		public FacileJson<ScadenzeDb> Get(short tipo, int codice, bool joined = false)
		{
			FacileJson<ScadenzeDb> obj = new FacileJson<ScadenzeDb>();

			try
			{
				ScadenzeDb rec = new ScadenzeDb();

				OdbcCommand sqlComm = null;

				if (!ScadenzeDb.Search(ref sqlComm, tipo, codice, ref rec, joined))
					throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

				if (obj.Data == null)
					obj.Data = new List<ScadenzeDb>();

				obj.Data.Add(rec);
				obj.RecordsTotal++;
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			return obj;
		}

		/// <summary>
		/// Keyed read with joined forced to true.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/getjoinedbyid/{tipo}/{codice}")]
		public FacileJson<ScadenzeDb> GetJoinedById(short tipo, int codice)
		{
			return Get(tipo, codice, true);
		}

		/// <summary>
		/// Lists unpaid scadenze (sca_pagato = 0) for one relation, optionally narrowed to one
		/// client or supplier and one agent, ordered by due date. A clifor or age of 0 means no
		/// filter on that column.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/attive/{relaz}/{clifor}/{age}")]
		[Route("api/scadenze/attive/{relaz}/{clifor}/{age}/{joined}")]
		public FacileJson<ScadenzeDb> Attive(short relaz, int clifor, int age, bool joined = false)
		{
			try
			{
				/* apro subito la connessione al database */
				using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					Conn.Open();

					OdbcCommand sqlComm = new OdbcCommand { Connection = Conn };

					String B;

					if (!joined)
						B = "SELECT * FROM admin.scadenze WHERE sca_pagato = 0 AND sca_relaz = ?";
					else
						B = ScadenzeDb.GetJoinQuery() + " WHERE sca_pagato = 0 AND sca_relaz = ?";

					// Placeholders are appended in the order relaz, clifor, age, and the
					// parameters below are added in that same order under the same conditions.
					// ODBC binds ? by position, so the two sequences must stay in step. Example:
					// clifor 15 and age 0 give two placeholders and two parameters.
					if (clifor != 0)
						B += " AND sca_cli_for = ?";
					if (age != 0)
						B += " AND sca_age = ?";

					B += " ORDER BY sca_data";

					sqlComm.Parameters.Clear();
					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Add("relaz", OdbcType.SmallInt).Value = relaz;
					if (clifor != 0)
						sqlComm.Parameters.Add("clifor", OdbcType.Int).Value = clifor;
					if (age != 0)
						sqlComm.Parameters.Add("age", OdbcType.Int).Value = age;

					FacileJson<ScadenzeDb> obj = new FacileJson<ScadenzeDb>();

					OdbcDataReader SQLReader;
					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						ScadenzeDb rec = new ScadenzeDb();

						// Without the join, SqlRead receives the GetJoinExcludeFields list,
						// because the plain SELECT * from the table does not produce the joined
						// columns; with the join the list is null.
						DbUtils.SqlRead(ref SQLReader, ref rec, (joined ? null : ScadenzeDb.GetJoinExcludeFields()));
						// Data stays null when no row matches, and RecordsTotal stays 0.
						if (obj.Data == null)
							obj.Data = new List<ScadenzeDb>();
						obj.Data.Add(rec);
						obj.RecordsTotal++;
					}

					SQLReader.Close();

					Conn.Close();

					return obj;
				} /* fine using Conn */
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		} /* fine action method Attive */

		/// <summary>
		/// Returns the total of unpaid amounts for one relation, optionally filtered by client or
		/// supplier and by agent, with the same rule as Attive that 0 means all.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/saldo/{relaz}/{clifor}/{age}")]
		[Route("api/scadenze/saldo/{relaz}/{clifor}/{age}/{joined}")]
		public FacileJson<double> Saldo(short relaz, int clifor, int age, bool joined = false)
		{
			try
			{
				/* apro subito la connessione al database */
				using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					Conn.Open();

					OdbcCommand sqlComm = new OdbcCommand { Connection = Conn };

					// SUM without GROUP BY yields exactly one row, and COALESCE turns the
					// empty-set NULL into 0.0, so GetDouble never meets a NULL and Data always
					// holds one value. Example: open items of 120.50 and 79.50 give 200.0; no open
					// items give 0.0.
					String B = "SELECT COALESCE(SUM(sca_importo),0.0) AS totale FROM admin.scadenze WHERE sca_pagato = 0 AND sca_relaz = ?";

					// As in Attive, the optional placeholders and the parameters below must be
					// added in the same order and under the same conditions.
					if (clifor != 0)
						B += " AND sca_cli_for = ?";
					if (age != 0)
						B += " AND sca_age = ?";

					/* assegno il testo della query al datareader */
					sqlComm.Parameters.Clear();
					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Add("relaz", OdbcType.SmallInt).Value = relaz;
					if (clifor != 0)
						sqlComm.Parameters.Add("clifor", OdbcType.Int).Value = clifor;
					if (age != 0)
						sqlComm.Parameters.Add("age", OdbcType.Int).Value = age;

					FacileJson<double> obj = new FacileJson<double>();

					OdbcDataReader SQLReader;
					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						var value = SQLReader.GetDouble(SQLReader.GetOrdinal("totale"));
						if (obj.Data == null)
							obj.Data = new List<double>();
						obj.Data.Add(value);
						obj.RecordsTotal++;
					}

					SQLReader.Close();

					Conn.Close();

					return obj;
				} /* fine using Conn */
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		} /* fine action method Saldo */

		/// <summary>
		/// For each supplier, compares the balance in pnotaro2 with the sum of its unpaid scadenze,
		/// and returns only suppliers where either figure is not zero. The result has one dynamic
		/// record per supplier with for_codice, for_desc, eco_desc, saldo_con and saldo_sca.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/checkfornitori")]
		public GenericJson CheckFornitori()
		{
			try
			{
				using (OdbcConnection DbConn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					DbConn.Open();

					OdbcCommand DbCmd = new OdbcCommand() { Connection = DbConn };

					String B;
					var opt = DbUtils.GetStartupOptions();

					// PostgreSQL has no two-argument ROUND for double precision, so that branch
					// casts each COALESCE result to numeric; the other branch is the same text
					// without the casts.
					if (opt.DbType == (int)RsaDbType.POSTGRESQL_DB)
					{
						// saldo_con sums the pnotaro2 rows with the given row_mas and row_con 1 or
						// 2 for the supplier, counting D rows as negative and all others as
						// positive. saldo_sca sums the unpaid scadenze of the relation bound to
						// the second placeholder. Both are rounded to two decimals before the
						// outer WHERE drops suppliers where both are 0.
						B = @"
						SELECT *
						FROM (SELECT for_codice, for_desc, eco_desc,
							ROUND(COALESCE((
								SELECT SUM( CASE WHEN row_tipo = 'D' THEN -row_importo ELSE row_importo END)
								FROM admin.pnotaro2
								WHERE row_mas = ? AND row_con IN(1,2) AND row_sot = f.for_codice
							),0)::numeric,2) saldo_con,
							ROUND(COALESCE((
								SELECT SUM(sca_importo)
								FROM admin.scadenze
								WHERE sca_relaz = ? AND sca_pagato = 0 AND sca_cli_for = f.for_codice
							),0)::numeric,2) saldo_sca
						FROM admin.fornito1 AS f
						LEFT JOIN admin.cateco ON (f.for_eco = eco_codice)
						ORDER BY for_codice) AS x
						WHERE saldo_sca <> 0.0  OR saldo_con <> 0.0";
					}
					else
					{
						B = @"
						SELECT *
						FROM (SELECT for_codice, for_desc, eco_desc,
							ROUND(COALESCE((
								SELECT SUM( CASE WHEN row_tipo = 'D' THEN -row_importo ELSE row_importo END)
								FROM admin.pnotaro2
								WHERE row_mas = ? AND row_con IN(1,2) AND row_sot = f.for_codice
							),0),2) saldo_con,
							ROUND(COALESCE((
								SELECT SUM(sca_importo)
								FROM admin.scadenze
								WHERE sca_relaz = ? AND sca_pagato = 0 AND sca_cli_for = f.for_codice
							),0),2) saldo_sca
						FROM admin.fornito1 AS f
						LEFT JOIN admin.cateco ON (f.for_eco = eco_codice)
						ORDER BY for_codice) AS x
						WHERE saldo_sca <> 0.0  OR saldo_con <> 0.0";
					}

					GenericJson obj = new GenericJson();

					// Parameters follow placeholder order: the first ? (row_mas) gets dit_mas_for
					// from the company options, and the second (sca_relaz) gets 1.
					DbCmd.CommandText = DbUtils.QueryAdapt(B);
					DbCmd.Parameters.Clear();
					DbCmd.Parameters.Add("mas_for", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_mas_for;
					DbCmd.Parameters.Add("rel", OdbcType.SmallInt).Value = 1;

					OdbcDataReader DbReader = DbCmd.ExecuteReader();

					while (DbReader.Read())
					{
						// Each row becomes an ExpandoObject filled through its dictionary
						// interface, so the JSON keys are the column names. Add throws on a
						// repeated key, so the selected column names must stay unique.
						IDictionary<string, Object> rec = new ExpandoObject();

						for (int f = 0; f < DbReader.FieldCount; f++)
						{
							object obj2 = DbReader.GetValue(f);
							string val = obj2 as String;

							// String values are trimmed. A NULL eco_desc, which the LEFT JOIN
							// produces when no cateco row matches, becomes an empty string. Any
							// other value, DBNull included, is stored as the reader returns it.
							if (val != null)
								rec.Add(DbReader.GetName(f), val.Trim());
							else if (String.Compare(DbReader.GetName(f), "eco_desc",StringComparison.CurrentCulture) == 0 && DbReader.IsDBNull(DbReader.GetOrdinal(DbReader.GetName(f))))
							{
								val = "";
								rec.Add(DbReader.GetName(f).Trim(), val);
							}
							else
								rec.Add(DbReader.GetName(f).Trim(), obj2);
						}

						if (obj.Data == null)
							obj.Data = new List<System.Dynamic.ExpandoObject>();

						obj.Data.Add((System.Dynamic.ExpandoObject)rec);
						obj.RecordsTotal++;
					}

					DbReader.Close();

					DbConn.Close();

					return obj;
				}
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}

		/// <summary>
		/// The client counterpart of the supplier check, with two more figures from fatture2:
		/// saldo_fat and saldo_fpf, the document totals for the company year with fat_status 1 and
		/// fat_tipo 0 or 13. A client is kept when any of the four figures is not zero.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/checkclienti")]
		public GenericJson CheckClienti()
		{
			try
			{
				using (OdbcConnection DbConn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					DbConn.Open();

					OdbcCommand DbCmd = new OdbcCommand() { Connection = DbConn };

					String B;
					var opt = DbUtils.GetStartupOptions();

					// Here D rows in pnotaro2 count as positive and all others as negative, the
					// reverse of the supplier check; the PostgreSQL branch again needs the numeric
					// casts for ROUND.
					if (opt.DbType == (int)RsaDbType.POSTGRESQL_DB)
					{
						// Each document adds fat_bolli_eff, fat_tot_iva, fat_tot_netto, fat_varie,
						// fat_imballo, fat_inc_eff and fat_art15, then subtracts fat_abbuoni,
						// fat_anticipo and fat_omaggi. fat_tot_iva counts once when fat_scorporo
						// and fat_split_payment are both 0, not at all when exactly one is
						// non-zero, and negatively when both are; fat_credito = 1 flips the sign.
						// Example: netto 100, iva 22, bolli 2, rest 0 gives 124, then 102 with
						// split payment alone, 80 with both flags, and -124 as a credit.
						B = @"
						SELECT *
						FROM (SELECT c.cli_codice, c.cli_desc, eco_desc,
							ROUND(COALESCE((
								SELECT SUM( CASE WHEN row_tipo = 'D' THEN row_importo ELSE -row_importo END)
								FROM admin.pnotaro2
								WHERE row_mas = ? AND row_con IN(1,2) AND row_sot = c.cli_codice
							),0)::numeric,2) saldo_con,
							ROUND(COALESCE((
								SELECT SUM(sca_importo)
								FROM admin.scadenze
								WHERE sca_relaz = ? AND sca_pagato = 0 AND sca_cli_for = c.cli_codice
							),0)::numeric,2) saldo_sca,
							ROUND(COALESCE((
								SELECT SUM(
									CASE
										WHEN fat_scorporo = 0 THEN
											CASE
												WHEN fat_split_payment = 0 THEN
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi)
														ELSE fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi
													END
												ELSE
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fat_tot_iva)
														ELSE fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fat_tot_iva
													END
											END
										ELSE
											CASE
												WHEN fat_split_payment = 0 THEN
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi)
														ELSE fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi
													END
												ELSE
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fat_tot_iva)
														ELSE fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fatture2.fat_tot_iva
													END
											END
									END
								)
								FROM admin.fatture2
								WHERE fat_anno = ? AND fat_tipo = 0 AND fat_status = 1 AND fat_inte = c.cli_codice
							),0)::numeric,2) saldo_fat,
							ROUND(COALESCE((
								SELECT SUM(
									CASE
										WHEN fat_scorporo = 0 THEN
											CASE
												WHEN fat_split_payment = 0 THEN
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi)
														ELSE fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi
													END
												ELSE
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fat_tot_iva)
														ELSE fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fat_tot_iva
													END
											END
										ELSE
											CASE
												WHEN fat_split_payment = 0 THEN
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi)
														ELSE fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi
													END
												ELSE
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fat_tot_iva)
														ELSE fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fatture2.fat_tot_iva
													END
											END
									END
								)
								FROM admin.fatture2
								WHERE fat_anno = ? AND fat_tipo = 13 AND fat_status = 1 AND fat_inte = c.cli_codice
							),0)::numeric,2) saldo_fpf
						FROM admin.clienti1 AS c
						LEFT JOIN admin.cateco ON (c.cli_eco = eco_codice)
						ORDER BY cli_codice) AS x
						WHERE saldo_sca <> 0.0  OR saldo_con <> 0.0 OR saldo_fat <> 0.0 OR saldo_fpf <> 0.0";
					}
					else
					{
						// Same text as above without the ::numeric casts.
						B = @"
						SELECT *
						FROM (SELECT c.cli_codice, c.cli_desc, eco_desc,
							ROUND(COALESCE((
								SELECT SUM( CASE WHEN row_tipo = 'D' THEN row_importo ELSE -row_importo END)
								FROM admin.pnotaro2
								WHERE row_mas = ? AND row_con IN(1,2) AND row_sot = c.cli_codice
							),0),2) saldo_con,
							ROUND(COALESCE((
								SELECT SUM(sca_importo)
								FROM admin.scadenze
								WHERE sca_relaz = ? AND sca_pagato = 0 AND sca_cli_for = c.cli_codice
							),0),2) saldo_sca,
							ROUND(COALESCE((
								SELECT SUM(
									CASE
										WHEN fat_scorporo = 0 THEN
											CASE
												WHEN fat_split_payment = 0 THEN
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi)
														ELSE fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi
													END
												ELSE
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fat_tot_iva)
														ELSE fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fat_tot_iva
													END
											END
										ELSE
											CASE
												WHEN fat_split_payment = 0 THEN
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi)
														ELSE fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi
													END
												ELSE
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fat_tot_iva)
														ELSE fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fatture2.fat_tot_iva
													END
											END
									END
								)
								FROM admin.fatture2
								WHERE fat_anno = ? AND fat_tipo = 0 AND fat_status = 1 AND fat_inte = c.cli_codice
							),0),2) saldo_fat,
							ROUND(COALESCE((
								SELECT SUM(
									CASE
										WHEN fat_scorporo = 0 THEN
											CASE
												WHEN fat_split_payment = 0 THEN
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi)
														ELSE fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi
													END
												ELSE
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fat_tot_iva)
														ELSE fat_bolli_eff + fat_tot_iva + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fat_tot_iva
													END
											END
										ELSE
											CASE
												WHEN fat_split_payment = 0 THEN
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi)
														ELSE fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi
													END
												ELSE
													CASE
														WHEN fat_credito = 1 THEN -(fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fat_tot_iva)
														ELSE fat_bolli_eff + fat_tot_netto + fat_varie + fat_imballo + fat_inc_eff + fat_art15 - fat_abbuoni - fat_anticipo - fat_omaggi - fatture2.fat_tot_iva
													END
											END
									END
								)
								FROM admin.fatture2
								WHERE fat_anno = ? AND fat_tipo = 13 AND fat_status = 1 AND fat_inte = c.cli_codice
							),0),2) saldo_fpf
						FROM admin.clienti1 AS c
						LEFT JOIN admin.cateco ON (c.cli_eco = eco_codice)
						ORDER BY cli_codice) AS x
						WHERE saldo_sca <> 0.0  OR saldo_con <> 0.0 OR saldo_fat <> 0.0 OR saldo_fpf <> 0.0";
					}

					GenericJson obj = new GenericJson();

					DbCmd.CommandText = DbUtils.QueryAdapt(B);
					DbCmd.Parameters.Clear();
					// Four positional values: dit_mas_cli for row_mas, 0 for sca_relaz, and
					// dit_anno twice, once for fat_anno in each document subquery. The names anno
					// and year are labels only.
					DbCmd.Parameters.Add("mas_cli", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_mas_cli;
					DbCmd.Parameters.Add("rel", OdbcType.SmallInt).Value = 0;
					DbCmd.Parameters.Add("anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
					DbCmd.Parameters.Add("year", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;

					OdbcDataReader DbReader = DbCmd.ExecuteReader();

					while (DbReader.Read())
					{
						IDictionary<string, Object> rec = new ExpandoObject();

						for (int f = 0; f < DbReader.FieldCount; f++)
						{
							object obj2 = DbReader.GetValue(f);
							string val = obj2 as String;

							// Strings and a NULL eco_desc are handled as in the supplier check.
							// When the company option dit_mov_fpf is false, saldo_fpf is reported
							// as 0.0 whatever the query computed; a numeric saldo_fpf never
							// matches the string branch, so this test is reached.
							if (val != null)
								rec.Add(DbReader.GetName(f), val.Trim());
							else if (String.Compare(DbReader.GetName(f), "eco_desc",StringComparison.CurrentCulture) == 0 && DbReader.IsDBNull(DbReader.GetOrdinal(DbReader.GetName(f))))
							{
								val = "";
								rec.Add(DbReader.GetName(f).Trim(), val);
							}
							else if (!DbUtils.GetImpoOptions().dit_mov_fpf && String.Compare(DbReader.GetName(f), "saldo_fpf", StringComparison.CurrentCulture) == 0)
							{
								double val2 = 0;
								rec.Add(DbReader.GetName(f).Trim(), val2);
							}
							else
								rec.Add(DbReader.GetName(f).Trim(), obj2);
						}

						if (obj.Data == null)
							obj.Data = new List<System.Dynamic.ExpandoObject>();

						obj.Data.Add((System.Dynamic.ExpandoObject)rec);
						obj.RecordsTotal++;
					}

					DbReader.Close();

					DbConn.Close();

					return obj;
				}
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}
		#endregion

		#region SYNC

		/// <summary>
		/// Exports raw scadenze rows for synchronisation, paged by limit and offset. With data,
		/// only rows whose sca_last_update is at or after it are returned, ordered by
		/// sca_last_update; without it, the whole table is returned ordered by relation and number.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/getforsync")]
		[Route("api/scadenze/getforsync/{limit}")]
		[Route("api/scadenze/getforsync/{limit}/{offset}")]
		[Route("api/scadenze/getforsync/{limit}/{offset}/{data}")]
		public FacileJson<ScadenzeDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
		{
			FacileJson<ScadenzeDb> obj = new FacileJson<ScadenzeDb>();

			try
			{
				using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					Conn.Open();

					OdbcCommand sqlComm = new OdbcCommand { Connection = Conn };

					if (data != null)
					{
						// limit and offset go to QueryAdapt with the text, and the date is the
						// only positional parameter.
						sqlComm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.scadenze WHERE sca_last_update >= ? ORDER BY sca_last_update", limit, offset);
						sqlComm.Parameters.Clear();
						sqlComm.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
					}
					else
					{
						sqlComm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.scadenze ORDER BY sca_relaz, sca_num", limit, offset);
						sqlComm.Parameters.Clear();
					}

					OdbcDataReader SQLReader;
					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						ScadenzeDb rec = new ScadenzeDb();

						// As in the plain path of Attive, SqlRead gets the GetJoinExcludeFields
						// list because only table columns are selected. Data stays null when
						// nothing matches.
						DbUtils.SqlRead(ref SQLReader, ref rec, ScadenzeDb.GetJoinExcludeFields());
						if (obj.Data == null)
							obj.Data = new List<ScadenzeDb>();
						obj.Data.Add(rec);
						obj.RecordsTotal++;
					}

					SQLReader.Close();

					Conn.Close();
				}
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			return obj;
		}

		/// <summary>
		/// Bulk-imports synchronised records and reports one TableSync result per input record, in
		/// input order. A failure on one record is stored in that result's ex and the loop moves
		/// on, so only envelope errors or connection failures fail the whole request.
		/// </summary>
		[HttpPost]
		[Route("api/scadenze/postfromsync")]
		public FacileJson<TableSync> PostFromSync([FromBody]FacileJson<ScadenzeDb> value)
		{
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			// RecordsTotal must equal the number of records; for example, 3 records with
			// RecordsTotal 2 are rejected with a 400 before any database work. These checks run
			// outside the try, so they are not logged.
			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			FacileJson<TableSync> obj = new FacileJson<TableSync>();

			try
			{
				using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					Conn.Open();

					OdbcCommand sqlComm = new OdbcCommand { Connection = Conn };

					// All records share one command on one open connection and are written with
					// DB_BULK_INS. Unlike Post, this loop does not assign numbers.
					foreach (ScadenzeDb rec in value.Data)
					{
						ScadenzeDb frec = rec;
						TableSync item = new TableSync();

						// The key is copied into the result before the write, so a failed record
						// can still be identified by tipo and codice.
						item.tipo = frec.sca_relaz;
						item.codice = frec.sca_num;

						try
						{
							Object psqlexc = null;

							DbUtils.SqlWrite(ref sqlComm, ScadenzeDb.Write, DbMessage.DB_BULK_INS, ref frec, ref psqlexc, false);
						}
						catch (RsaException rsaerr)
						{
							item.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
						}
						catch (OdbcException odbcerr)
						{
							var err = 0;

							if (odbcerr.Errors.Count > 0)
								err = odbcerr.Errors[0].NativeError;

							item.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
						}
						catch (Exception exerr)
						{
							item.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
						}
						finally
						{
							// The finally block adds the result whether the write succeeded or
							// not. Every Exception is caught above, so the output keeps one entry
							// per input.
							if (obj.Data == null)
								obj.Data = new List<TableSync>();
							obj.Data.Add(item);
							obj.RecordsTotal++;
						}
					}

					Conn.Close();
				}
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			return obj;
		}

		#endregion

		#region CUD

		// POST api/<controller>
		public FacileJson<ScadenzeDb> Post([FromBody]FacileJson<ScadenzeDb> value)
		{
			// Creates records. Each one needs sca_relaz 0 or 1, a non-zero sca_cli_for and
			// sca_sez, a non-blank sca_desc, both sca_data and sca_emessa set, and sca_forn and
			// sca_data_giro either both set or both unset.
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			FacileJson<ScadenzeDb> obj = new FacileJson<ScadenzeDb>();

			try
			{
				using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					Conn.Open();

					OdbcCommand DbCmd = new OdbcCommand() { Connection = Conn };

					foreach (ScadenzeDb z in value.Data)
					{
						Object psqlexc = null;
						ScadenzeDb rec = z;

						// A lone record is checked strictly, and any failure is a 400. In a batch,
						// invalid records are skipped silently and do not appear in the response.
						// Example: three records where the second has a blank description give a
						// response with two records and RecordsTotal 2.
						if (value.Data.Count == 1)
						{
							if (rec.sca_relaz != 0 && rec.sca_relaz != 1)
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Relazione non valida");

							if (rec.sca_cli_for == 0)
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Cliente/Fornitore non valido!");

							if (string.IsNullOrWhiteSpace(rec.sca_desc))
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La descrizione non può essere vuota");

							if (!rec.sca_data.HasValue)
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Scadenza Obbligatoria");
							if (!rec.sca_emessa.HasValue)
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Emissione Obbligatoria");
							if (rec.sca_sez == 0)
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Sezione Obbligatoria");

							// sca_forn and sca_data_giro go together: a non-zero sca_forn needs a
							// date, and a date without sca_forn is refused.
							if (rec.sca_forn != 0)
							{
								if (!rec.sca_data_giro.HasValue)
									throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Giro Obbligatoria");
							}
							if (rec.sca_forn == 0)
							{
								if (rec.sca_data_giro.HasValue)
									throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fornitore Giro Obbligatorio");
							}
						}
						else
						{
							if (rec.sca_relaz != 0 && rec.sca_relaz != 1)
								continue;

							if (rec.sca_cli_for == 0)
								continue;

							if (string.IsNullOrWhiteSpace(rec.sca_desc))
								continue;

							if (!rec.sca_data.HasValue)
								continue;
							if (!rec.sca_emessa.HasValue)
								continue;
							if (rec.sca_sez == 0)
								continue;

							if (rec.sca_forn != 0)
							{
								if (!rec.sca_data_giro.HasValue)
									continue;
							}
							if (rec.sca_forn == 0)
							{
								if (rec.sca_data_giro.HasValue)
									continue;
							}
						}

						// The number is taken from a scratch record that ScadenzeDb.Blank prepares
						// for the same relation on this connection, then copied into the incoming
						// record, overwriting any sca_num the client sent.
						ScadenzeDb trec = new ScadenzeDb();

						ScadenzeDb.Blank(ref DbCmd, ref trec, rec.sca_relaz);

						rec.sca_num = trec.sca_num;

						// The insert uses the SqlWrite overload that receives no command, so it
						// does not run on DbCmd.
						DbUtils.SqlWrite(ScadenzeDb.Write, DbMessage.DB_INSERT, ref rec, ref psqlexc, true);


						if (obj.Data == null)
							obj.Data = new List<ScadenzeDb>();

						// The response carries the records with their assigned numbers.
						obj.Data.Add(rec);
						obj.RecordsTotal++;
					}

					Conn.Close();
				}
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			return obj;
		}

		// PUT api/<controller>/5
		public FacileJson<ScadenzeDb> Put(short id, int id2, [FromBody]FacileJson<ScadenzeDb> value)
		{
			// Replaces one record identified by relation id and number id2. The body must hold
			// exactly one record whose sca_relaz and sca_num equal the route values. It must pass
			// the same field rules as Post before it is written with DB_UPDATE.
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			// The count must match RecordsTotal and must also be 1; for example, two records with
			// RecordsTotal 2 pass the first test and fail this one.
			if (value.Data.Count != 1)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

			FacileJson<ScadenzeDb> obj = new FacileJson<ScadenzeDb>();

			try
			{
				ScadenzeDb rec = value.Data[0];
				Object psqlexc = null;

				// A body whose key differs from the route, such as route 0/15 with sca_num 16, is
				// refused with a 400.
				if (rec.sca_relaz != id || rec.sca_num != id2)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

				if (rec.sca_relaz != 0 && rec.sca_relaz != 1)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Relazione non valida");

				if (rec.sca_cli_for == 0)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Cliente/Fornitore non valido!");

				if (string.IsNullOrWhiteSpace(rec.sca_desc))
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La descrizione non può essere vuota");

				if (!rec.sca_data.HasValue)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Scadenza Obbligatoria");
				if (!rec.sca_emessa.HasValue)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Emissione Obbligatoria");
				if (rec.sca_sez == 0)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Sezione Obbligatoria");

				if (rec.sca_forn != 0)
				{
					if (!rec.sca_data_giro.HasValue)
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Giro Obbligatoria");
				}
				if (rec.sca_forn == 0)
				{
					if (rec.sca_data_giro.HasValue)
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fornitore Giro Obbligatorio");
				}

				// The record passed by ref here is the one the response returns.
				DbUtils.SqlWrite(ScadenzeDb.Write, DbMessage.DB_UPDATE, ref rec, ref psqlexc, true);

				if (obj.Data == null)
					obj.Data = new List<ScadenzeDb>();

				obj.Data.Add(rec);
				obj.RecordsTotal++;
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			return obj;
		}

		// PATCH api/<controller>/5
		public FacileJson<ScadenzeDb> Patch(short id, int id2, [FromBody]GenericJson value)
		{
			// Partial update. The stored record is loaded, the single dynamic object in the body
			// is laid over it with DbUtils.MapField, and the merged record is checked with the Put
			// rules before the update. Fields missing from the body keep their stored values.
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			if (value.Data.Count != 1)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

			FacileJson<ScadenzeDb> obj = new FacileJson<ScadenzeDb>();

			try
			{
				ScadenzeDb rec = new ScadenzeDb();
				OdbcCommand sqlComm = null;

				// An unknown key gives a 404 here, unlike the keyed GET, which reports a missing
				// record as a 500.
				if (!ScadenzeDb.Search(ref sqlComm, id, id2, ref rec))
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

				DbUtils.MapField(ref rec, value.Data[0]);

				// This check runs after the merge, so a patch that changes sca_relaz or sca_num is
				// refused with a 400.
				if (rec.sca_relaz != id || rec.sca_num != id2)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

				if (rec.sca_relaz != 0 && rec.sca_relaz != 1)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Relazione non valida");

				if (rec.sca_cli_for == 0)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Cliente/Fornitore non valido!");

				if (string.IsNullOrWhiteSpace(rec.sca_desc))
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La descrizione non può essere vuota");

				if (!rec.sca_data.HasValue)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Scadenza Obbligatoria");
				if (!rec.sca_emessa.HasValue)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Emissione Obbligatoria");
				if (rec.sca_sez == 0)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Sezione Obbligatoria");

				if (rec.sca_forn != 0)
				{
					if (!rec.sca_data_giro.HasValue)
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Giro Obbligatoria");
				}
				if (rec.sca_forn == 0)
				{
					if (rec.sca_data_giro.HasValue)
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fornitore Giro Obbligatorio");
				}

				Object psqlexc = null;

				DbUtils.SqlWrite(ScadenzeDb.Write, DbMessage.DB_UPDATE, ref rec, ref psqlexc, true);


				if (obj.Data == null)
					obj.Data = new List<ScadenzeDb>();

				obj.Data.Add(rec);
				obj.RecordsTotal++;
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			return obj;
		}

		/// <summary>
		/// Applies the Put checks to one record addressed by relaz and codice, then writes it with
		/// DbMessage.DB_CONTAB instead of DB_UPDATE.
		/// </summary>
		[HttpPut]
		[Route("api/scadenze/paginc/{relaz}/{codice}")]
		public FacileJson<ScadenzeDb> PagInc(short relaz, int codice, [FromBody]FacileJson<ScadenzeDb> value)
		{
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			if (value.Data.Count != 1)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

			FacileJson<ScadenzeDb> obj = new FacileJson<ScadenzeDb>();

			try
			{
				using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					Conn.Open();

					OdbcCommand sqlComm = new OdbcCommand {Connection = Conn};

					ScadenzeDb rec = value.Data[0];
					if (rec.sca_relaz != relaz || rec.sca_num != codice)
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

					if (rec.sca_relaz != 0 && rec.sca_relaz != 1)
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Relazione non valida");

					if (rec.sca_cli_for == 0)
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Cliente/Fornitore non valido!");

					if (string.IsNullOrWhiteSpace(rec.sca_desc))
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La descrizione non può essere vuota");

					if (!rec.sca_data.HasValue)
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Scadenza Obbligatoria");
					if (!rec.sca_emessa.HasValue)
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Emissione Obbligatoria");
					if (rec.sca_sez == 0)
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Sezione Obbligatoria");

					if (rec.sca_forn != 0)
					{
						if (!rec.sca_data_giro.HasValue)
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data Giro Obbligatoria");
					}
					if (rec.sca_forn == 0)
					{
						if (rec.sca_data_giro.HasValue)
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fornitore Giro Obbligatorio");
					}

					Object psqlexc = null;

					// Passing sqlComm makes SqlWrite run on the connection opened above, which is
					// closed only after the response record has been added.
					DbUtils.SqlWrite(ref sqlComm, ScadenzeDb.Write, DbMessage.DB_CONTAB, ref rec, ref psqlexc, true);


					if (obj.Data == null)
						obj.Data = new List<ScadenzeDb>();

					obj.Data.Add(rec);
					obj.RecordsTotal++;

					Conn.Close();
				}
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			return obj;
		}

		// DELETE api/<controller>/5
		public void Delete(short id, int id2)
		{
			// Looks the record up first so that a missing key becomes a 404, then deletes it
			// through SqlWrite with DB_DELETE.
			try
			{
				ScadenzeDb rec = new ScadenzeDb();
				OdbcCommand sqlComm = null;

				if (!ScadenzeDb.Search(ref sqlComm, id, id2, ref rec))
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

				Object psqlexc = null;
				DbUtils.SqlWrite(ScadenzeDb.Write, DbMessage.DB_DELETE, ref rec, ref psqlexc);
			}
			catch (RsaException rsaerr)
			{
				// An RsaException whose ErrorCode equals CancelErr is returned as 403 Forbidden;
				// any other RsaException is a 500, as in the other actions.
				if (rsaerr.ErrorCode == RsaException.CancelErr)
				{
					var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
					throw CreateHttpResponseException(HttpStatusCode.Forbidden, resp);
				}
				else
				{
					var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
				}
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}

		#endregion

		#region REPORTS

		/// <summary>
		/// Renders the supplier exposure report as a PDF. A per-request view merges unpaid supplier
		/// scadenze with testate1 documents. The Crystal report is pointed at that view and run
		/// with the filters, its PDF is returned as base64, and the view is dropped afterwards.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/esposizionefornitori/{data}")]
		[Route("api/scadenze/esposizionefornitori/{data}/{codZon}")]
		[Route("api/scadenze/esposizionefornitori/{data}/{codZon}/{codEco}")]
		[Route("api/scadenze/esposizionefornitori/{data}/{codZon}/{codEco}/{codSez}")]
		[Route("api/scadenze/esposizionefornitori/{data}/{codZon}/{codEco}/{codSez}/{ordine}")]
		public FacileJson<Reports> EsposizioneFornitori(DateTime data, int codZon = 0, int codEco = 0, int codSez = 0, int ordine = 0)
		{
			// The view name includes the current time down to the ten-thousandth of a second,
			// giving each request its own view.
			string v_tab = $"view_scadenze_{DateTime.Now:yyyyMMdd_HHmmss_ffff}";

			try
			{
				using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					Conn.Open();

					OdbcCommand sqlComm = new OdbcCommand { Connection = Conn };

					// Access is checked before any other work. A non-zero section on the calling
					// user replaces codSez, so such a user sees only that section whatever the
					// route says.
					DbUtils.CheckAuthorization(ref sqlComm, Request, 0, Endpoints.SCADENZIARIO_FORNITORI, EndpointsOperations.VIEW);

					int user = DbUtils.GetTokenUser(Request);
					UtentiDb rec = new UtentiDb();

					UtentiDb.Search(ref sqlComm, user, ref rec, false);

					if (rec.ute_sez != 0)
						codSez = rec.ute_sez;

					/* eliminazione della vista se esiste già */
					try
					{
						// A leftover view with the same name is dropped first. Only the error that
						// DbUtils.IsViewNotExist recognises is swallowed; any other ODBC error
						// reaches the ladder.
						sqlComm.CommandText = DbUtils.QueryAdapt("DROP VIEW " + v_tab);
						sqlComm.ExecuteNonQuery();
					}
					catch (OdbcException exerr) when (DbUtils.IsViewNotExist(exerr))
					{
					}

					/* creo vista */
					String B;

					// Supplier scadenze give their amount in sca_importo with sca_ddt 0. testate1
					// rows with an empty tes_n_fat and a non-empty tes_n_doc give tes_totale in
					// sca_ddt, with sca_importo 0 and relation 1. UNION, not UNION ALL, drops rows
					// that are identical.
					B = @"
					CREATE VIEW " + v_tab + @" AS 
					SELECT sca_anno, sca_cli_for, sca_data, sca_importo, sca_relaz, sca_sez, 0 AS sca_ddt
					FROM admin.scadenze
					WHERE sca_relaz = 1 AND sca_pagato = 0
					UNION
					SELECT tes_anno AS sca_anno, tes_cod_for AS sca_cli_for, tes_data AS sca_data, 0 AS sca_importo, 1 AS sca_relaz, tes_sez AS sca_sez, tes_totale AS sca_ddt
					FROM admin.testate1
					WHERE tes_n_fat = '' AND tes_n_doc <> ''
					ORDER BY sca_cli_for, sca_data
					";
	
					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.ExecuteNonQuery();

					// The report engine connects separately with the connection info set below,
					// not through this connection; the grant to PUBLIC gives every database role
					// access to the view.
					B = "GRANT ALL ON " + v_tab + " TO PUBLIC";
					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.ExecuteNonQuery();

					/* Chiamo crystal */
					Crystal cry = new Crystal();
					// Paper is A4 landscape, and CrySwitchTable points the report's view_scadenze
					// table at this request's view.
					cry.CryOpen("debitifor.rpt", "Controllo Esposizione Versi Fornitori");
					cry.CrySetPaper((int)CrystalDecisions.Shared.PaperSize.PaperA4);
					cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);

					cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);
					cry.CrySwitchTable("view_scadenze", v_tab);

					// The selection is a Crystal formula, and {{ and }} in the interpolated
					// strings produce literal braces. The sca_anno >= 0 base lets each filter
					// start with AND. Example: codSez 2, codZon 5 and codEco 0 give
					// {scadenze.sca_anno} >= 0 AND {scadenze.sca_sez} = 2 AND {fornitori.for_zon}
					// = 5.
					String selection = "{scadenze.sca_anno} >= 0";
					if (codSez != 0)
					{
						selection += $" AND {{scadenze.sca_sez}} = {codSez}";
					}
					if (codZon != 0)
					{
						selection += $" AND {{fornitori.for_zon}} = {codZon}";
					}
					if (codEco != 0)
					{
						selection += $" AND {{fornitori.for_eco}} = {codEco}";
					}

					FacileJson<Reports> obj = new FacileJson<Reports>();

					// If running the report fails, the view is dropped before the exception is
					// rethrown to the ladder; on success it is dropped after this block.
					try
					{
						cry.CrySelect(selection);
						cry.CryStringParam("Ditta", "", "Ditta : " + DbUtils.GetImpoOptions().dit_codice + " - " + DbUtils.GetImpoOptions().dit_desc);
						if (codSez != 0)
						{
							cry.CryStringParam("Sez", "", "Sezione : " + codSez);
						}
						else
						{
							cry.CryStringParam("Sez", "", "Sezione : TUTTE");
						}
						// The route's data and ordine reach the report as DataRif and Gruppo.
						cry.CryDateParam("DataRif", "", data);
						cry.CryLongParam("Gruppo", "", ordine);
						cry.CryEsegui();
						cry.CryClose();

						// The PDF is read from pdf_path/pdf_file, base64-encoded into rep_data,
						// and then deleted from disk.
						Reports rep = new Reports();
						rep.rep_name = cry.pdf_file;
						rep.rep_data = Convert.ToBase64String(File.ReadAllBytes(cry.pdf_path + "/" + cry.pdf_file));

						File.Delete(cry.pdf_path + "/" + cry.pdf_file);

						if (obj.Data == null)
							obj.Data = new List<Reports>();

						obj.Data.Add(rep);
						obj.RecordsTotal++;
					}
					catch (Exception)
					{
						try
						{
							sqlComm.CommandText = DbUtils.QueryAdapt("DROP VIEW " + v_tab);
							sqlComm.ExecuteNonQuery();
						}
						catch (OdbcException exerr2) when (DbUtils.IsViewNotExist(exerr2))
						{
						}
		
						throw;
					}

					/* elimino vista */
					try
					{
						sqlComm.CommandText = DbUtils.QueryAdapt("DROP VIEW " + v_tab);
						sqlComm.ExecuteNonQuery();
					}
					catch (OdbcException exerr) when (DbUtils.IsViewNotExist(exerr))
					{
					}

					Conn.Close();

					return obj;
				}
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}

		/// <summary>
		/// Renders the client credit report. It checks access to the client schedule endpoint, lets
		/// a non-zero user section replace codSez, and closes the database connection before the
		/// report runs, since nothing after that uses it.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/crediticlienti/{data}/{codAge}/{codZon}/{codEco}/{codSez}/{ordine}/{formato}")]
		public FacileJson<Reports> CreditoCreditiClienti(DateTime data, int codAge = 0, int codZon = 0, int codEco = 0, int codSez = 0, int ordine = 0, int formato = 0)
		{
			try
			{
				using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					Conn.Open();

					OdbcCommand sqlComm = new OdbcCommand { Connection = Conn };

					DbUtils.CheckAuthorization(ref sqlComm, Request, 0, Endpoints.SCADENZIARIO_CLIENTI, EndpointsOperations.VIEW);

					int user = DbUtils.GetTokenUser(Request);
					UtentiDb rec = new UtentiDb();

					UtentiDb.Search(ref sqlComm, user, ref rec, false);

					if (rec.ute_sez != 0)
						codSez = rec.ute_sez;

					Conn.Close();

					/* Chiamo crystal */
					Crystal cry = new Crystal();

					// formato 0 picks crediticli.rpt; any other value picks crediticli_01.rpt.
					if (formato == 0)
						cry.CryOpen("crediticli.rpt", "Controllo Crediti Clienti");
					else
						cry.CryOpen("crediticli_01.rpt", "Controllo Crediti Clienti");

					cry.CrySetPaper((int)CrystalDecisions.Shared.PaperSize.PaperA4);
					cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Landscape);

					cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(),
						DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);

					// Selects client scadenze that are unpaid, or paid with a non-zero sca_parked.
					// Example: codSez 0 and codAge 7 give this base formula followed by AND
					// {scadenze.sca_age} = 7.
					String selection = $"{{scadenze.sca_relaz}} = {(short)TipoSca.SCAD_CLI} and ({{scadenze.sca_pagato}} = 0 or ({{scadenze.sca_pagato}} <> 0 and {{scadenze.sca_parked}} <> 0))";

					if (codSez != 0)
					{
						selection += $" AND {{scadenze.sca_sez}} = {codSez}";
					}
					if (codAge != 0)
					{
						selection += $" AND {{scadenze.sca_age}} = {codAge}";
					}
					if (codZon != 0)
					{
						selection += $" AND {{clienti.cli_zon}} = {codZon}";
					}
					if (codEco != 0)
					{
						selection += $" AND {{clienti.cli_eco}} = {codEco}";
					}

					FacileJson<Reports> obj = new FacileJson<Reports>();

					cry.CrySelect(selection);
					cry.CryStringParam("Ditta", "", "Ditta : " + DbUtils.GetImpoOptions().dit_codice + " - " + DbUtils.GetImpoOptions().dit_desc);
					if (codSez != 0)
					{
						cry.CryStringParam("Sez", "", "Sezione : " + codSez);
					}
					else
					{
						cry.CryStringParam("Sez", "", "Sezione : TUTTE");
					}
					cry.CryDateParam("DataRif", "", data);
					cry.CryLongParam("Gruppo", "", ordine);
					cry.CryEsegui();
					cry.CryClose();

					Reports rep = new Reports();
					rep.rep_name = cry.pdf_file;
					// As in the supplier report, the PDF is returned as base64 and its file is
					// removed.
					rep.rep_data = Convert.ToBase64String(File.ReadAllBytes(cry.pdf_path + "/" + cry.pdf_file));

					File.Delete(cry.pdf_path + "/" + cry.pdf_file);

					if (obj.Data == null)
						obj.Data = new List<Reports>();

					obj.Data.Add(rep);
					obj.RecordsTotal++;

					return obj;
				}
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}

		/// <summary>
		/// Renders a payment reminder PDF for one client's unpaid scadenze, limited to the user's
		/// section when that is not zero.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/sollecito-pdf/{codice}")]
		[Route("api/scadenze/sollecito-pdf/{codice}/{giorni}")]
		public FacileJson<Reports> Sollecito(int codice, int giorni = 0)
		{
			try
			{
				using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					Conn.Open();

					OdbcCommand sqlComm = new OdbcCommand { Connection = Conn };

					int codSez = 0;

					int user = DbUtils.GetTokenUser(Request);
					UtentiDb rec = new UtentiDb();

					UtentiDb.Search(ref sqlComm, user, ref rec, false);

					if (rec.ute_sez != 0)
						codSez = rec.ute_sez;

					Conn.Close();

					/* Chiamo crystal */
					Crystal cry = new Crystal();

					// The template name comes from dit_sol_mod padded to five digits, so 42 gives
					// sol00042.rpt; the logo path is built the same way from dit_codice under
					// TemplatePath.
					cry.CryOpen($"sol{DbUtils.GetImpoOptions().dit_sol_mod:00000}.rpt", "Sollecito Cliente");

					cry.CrySetPaper((int)CrystalDecisions.Shared.PaperSize.PaperA4);
					cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);

					cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(),
						DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);

					/* aggiungo ai parametri statici di selezione anche la sezione
					 * (perchè io posso accedere ai dati del cliente della sezione
					 * n. 0 e anche a quelli della sezione confinata n. 2 */

					String selection = $"{{scadenze.sca_relaz}} = {(short)TipoSca.SCAD_CLI} and {{scadenze.sca_pagato}} = 0 AND {{scadenze.sca_cli_for}} = {codice}";
					if (codSez != 0)
					{
						selection += $" AND {{scadenze.sca_sez}} = {codSez}";
					}

					cry.CrySelect(selection);
					cry.CryStringParam("Agente", "", "");
					// giorni reaches the report as Giorni and the company's dit_interessi_mora as
					// Int; Agente is passed empty.
					cry.CryLongParam("Giorni", "", giorni);
					cry.CryDoubleParam("Int", "", DbUtils.GetImpoOptions().dit_interessi_mora);
					cry.CryStringParam("Logo", "", $"{DbUtils.GetStartupOptions().TemplatePath}\\dit{DbUtils.GetImpoOptions().dit_codice:00000}.bmp");
					cry.CryStringParam("Tel", "", DbUtils.GetImpoOptions().dit_tel);
					cry.CryStringParam("Fax", "", DbUtils.GetImpoOptions().dit_fax);
					cry.CryStringParam("Ditta", "", "Ditta : " + DbUtils.GetImpoOptions().dit_codice + " - " + DbUtils.GetImpoOptions().dit_desc);

					cry.CryEsegui();
					cry.CryClose();

					Reports rep = new Reports();
					rep.rep_name = cry.pdf_file;
					rep.rep_data = Convert.ToBase64String(File.ReadAllBytes(cry.pdf_path + "/" + cry.pdf_file));

					File.Delete(cry.pdf_path + "/" + cry.pdf_file);

					FacileJson<Reports> obj = new FacileJson<Reports>();

					if (obj.Data == null)
						obj.Data = new List<Reports>();

					obj.Data.Add(rep);
					obj.RecordsTotal++;

					return obj;
				}
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}

		/// <summary>
		/// Builds the same reminder as the PDF action, then mails it as sollecito.pdf through
		/// Chilkat, using SMTP settings from the startup options. The PDF is returned either way.
		/// rep_email_sent holds the SendEmail result and keeps its default when the recipient or
		/// attachment step fails.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/sollecito-email/{codice}")]
		[Route("api/scadenze/sollecito-email/{codice}/{giorni}")]
		public FacileJson<Reports> SollecitoEmail(int codice, int giorni = 0)
		{
			try
			{
				using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					Conn.Open();

					OdbcCommand sqlComm = new OdbcCommand { Connection = Conn };

					int codSez = 0;

					int user = DbUtils.GetTokenUser(Request);
					UtentiDb rec = new UtentiDb();

					UtentiDb.Search(ref sqlComm, user, ref rec, false);

					if (rec.ute_sez != 0)
						codSez = rec.ute_sez;

					Conn.Close();

					/* Chiamo crystal */
					Crystal cry = new Crystal();

					cry.CryOpen($"sol{DbUtils.GetImpoOptions().dit_sol_mod:00000}.rpt", "Sollecito Cliente");

					cry.CrySetPaper((int)CrystalDecisions.Shared.PaperSize.PaperA4);
					cry.CrySetOrientation(CrystalDecisions.Shared.PaperOrientation.Portrait);

					cry.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(),
						DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);

					/* aggiungo ai parametri statici di selezione anche la sezione
					 * (perchè io posso accedere ai dati del cliente della sezione
					 * n. 0 e anche a quelli della sezione confinata n. 2 */

					String selection = $"{{scadenze.sca_relaz}} = {(short)TipoSca.SCAD_CLI} and {{scadenze.sca_pagato}} = 0 AND {{scadenze.sca_cli_for}} = {codice}";
					if (codSez != 0)
					{
						selection += $" AND {{scadenze.sca_sez}} = {codSez}";
					}

					cry.CrySelect(selection);
					cry.CryStringParam("Agente", "", "");
					cry.CryLongParam("Giorni", "", giorni);
					cry.CryDoubleParam("Int", "", DbUtils.GetImpoOptions().dit_interessi_mora);
					cry.CryStringParam("Logo", "", $"{DbUtils.GetStartupOptions().TemplatePath}\\dit{DbUtils.GetImpoOptions().dit_codice:00000}.bmp");
					cry.CryStringParam("Tel", "", DbUtils.GetImpoOptions().dit_tel);
					cry.CryStringParam("Fax", "", DbUtils.GetImpoOptions().dit_fax);
					cry.CryStringParam("Ditta", "", "Ditta : " + DbUtils.GetImpoOptions().dit_codice + " - " + DbUtils.GetImpoOptions().dit_desc);

					cry.CryEsegui();
					cry.CryClose();

					// The bytes are kept in memory because they serve both the base64 response and
					// the mail attachment after the file is deleted.
					Byte[] pdf = File.ReadAllBytes(cry.pdf_path + "/" + cry.pdf_file);

					File.Delete(cry.pdf_path + "/" + cry.pdf_file);

					Reports ret_rec = new Reports();

					ret_rec.rep_name = cry.pdf_file;
					ret_rec.rep_data = Convert.ToBase64String(pdf);

					/* send email */
					Chilkat.Email mymail = new Chilkat.Email();

					mymail.Subject = "Sollecito di Pagamento";
					mymail.Body = "Gentile cliente il allegato l'estratto conto delle sue scadenze.";
					mymail.From = "solleciti@mittente.example";

					// AddTo returns false on failure. LastMethodSuccess then reports whether
					// AddDataAttachment worked, and only after both succeed is a MailMan
					// configured and the mail sent.
					if (mymail.AddTo("Cliente Esempio", "cliente@destinatario.example"))
					{
						mymail.AddDataAttachment("sollecito.pdf", pdf);

						if (mymail.LastMethodSuccess)
						{
							Chilkat.MailMan mailman = new Chilkat.MailMan();
							// The SMTP host, user and password are trimmed before use, while SSL
							// and port are taken as they are.
							mailman.SmtpHost = DbUtils.GetStartupOptions().SmtpServer.Trim();
							mailman.SmtpUsername = DbUtils.GetStartupOptions().SmtpUser.Trim();
							mailman.SmtpPassword = DbUtils.GetStartupOptions().SmtpPassword.Trim();
							mailman.SmtpSsl = DbUtils.GetStartupOptions().SmtpSsl;
							mailman.SmtpPort = DbUtils.GetStartupOptions().SmtpPort;

							ret_rec.rep_email_sent = mailman.SendEmail(mymail);
						}
					}

					FacileJson<Reports> obj = new FacileJson<Reports>();

					if (obj.Data == null)
						obj.Data = new List<Reports>();

					obj.Data.Add(ret_rec);
					obj.RecordsTotal++;

					return obj;
				}
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}


		/// <summary>
		/// Builds a financial dashboard per bank account row: the year's balance, unpaid
		/// receivables and payables, and open client and supplier orders up to today plus giorni.
		/// Grand totals come with certain and long-overdue shares and a circulating-credit figure.
		/// All queries run one after another on one command, and each reader is closed before the
		/// next query.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/cruscotto/{giorni}")]
		public FacileJson<CruscottoFinanziario> Cruscotto(int giorni)
		{
			try
			{
				using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					Conn.Open();

					OdbcCommand sqlComm = new OdbcCommand { Connection = Conn };

					CruscottoFinanziario CRU = new CruscottoFinanziario();
					BancheCruscotto CRU_ROW = new BancheCruscotto();
					// DATA_ASS is now plus giorni, reaching back when giorni is negative, and
					// DATA_SOF is 90 days before now. Example: giorni 30 counts items due up to 30
					// days ahead, and the overdue share takes those due more than 90 days ago.
					DateTime DATA_ASS = DateTime.Now.AddDays(giorni);
					DateTime DATA_SOF = DateTime.Now.AddDays(-90);

					// A placeholder row labelled ALTRE is added before the bank rows. Only its
					// description is set, so the code it keeps by default decides which amounts
					// the row matching below assigns to it.
					CRU_ROW.cru_desc = "* * *  ALTRE  * * *";
					CRU.rows.Add(CRU_ROW);

					// One row per sotcon entry with sot_mas dit_mas_ban and sot_con dit_con_ban,
					// sorted by description, with every amount column selected as 0.0.
					String B = "SELECT sot_codice AS cru_codice, TRIM(sot_desc1) AS cru_desc, 0.0 AS cru_saldo, 0.0 AS cru_sca_att, 0.0 AS cru_ord_cli, 0.0 AS cru_sca_pas, 0.0 AS cru_ord_for, 0.0 AS cru_totale FROM admin.sotcon WHERE sot_mas = ? AND sot_con = ? ORDER BY sot_desc1";

					/* assegno il testo della query al datareader */
					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Clear();
					sqlComm.Parameters.Add("sot_mas", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_mas_ban;
					sqlComm.Parameters.Add("sot_con", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_con_ban;

					OdbcDataReader SQLReader;
					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						CRU_ROW = new BancheCruscotto();

						DbUtils.SqlRead(ref SQLReader, ref CRU_ROW);
						CRU.rows.Add(CRU_ROW);
					}

					SQLReader.Close();

					/* adesso i saldi degli anni sol conti bancari */
					B = @"
					SELECT tco_mas, tco_con, tco_sot, sot_desc1, COALESCE(SUM(tco_saldo_ann), 0) as tco_saldo
					FROM admin.totconti
					JOIN  admin.sotcon ON sot_mas = tco_mas AND sot_con = tco_con AND sot_codice = tco_sot
					WHERE tco_mas = ? AND tco_con = ? AND tco_anno = ?
					GROUP BY tco_mas, tco_con, tco_sot, sot_desc1
					";

					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Clear();
					sqlComm.Parameters.Add("sot_mas", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_mas_ban;
					sqlComm.Parameters.Add("sot_con", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_con_ban;
					sqlComm.Parameters.Add("anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;

					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						// tco_saldo is tco_saldo_ann summed per sot code for the company year
						// dit_anno.
						int recsot = SQLReader.GetInt32(SQLReader.GetOrdinal("tco_sot"));
						double recsaldo = (double)SQLReader.GetDouble(SQLReader.GetOrdinal("tco_saldo"));

						// Each amount goes to the first row whose cru_codice equals the code, and
						// break stops there. An amount whose code matches no row still reaches the
						// grand total, so the row sums can fall short of it.
						for (int i = 0; i < CRU.rows.Count; i++)
						{
							if (CRU.rows[i].cru_codice == recsot)
							{
								CRU.rows[i].cru_saldo += recsaldo;
								break;
							}
						}
						CRU.saldo_ban += recsaldo;
					}

					SQLReader.Close();

					/* adesso parto con le scadenze attive in relaz 0 */
					B = @"
					SELECT sca_ban, COALESCE(ban_sot,0) AS sot , COALESCE(SUM(sca_importo), 0) As saldo_scadenze_attive
					FROM admin.scadenze
					LEFT JOIN admin.banche1 ON ban_codice = sca_ban
					WHERE sca_pagato = 0 AND sca_relaz = 0 AND sca_data <= ?
					GROUP BY sca_ban, ban_sot
					";

					// Receivables (relation 0) that are unpaid and due by DATA_ASS, grouped by
					// bank; COALESCE maps scadenze with no bank, or a bank with no ban_sot, to
					// code 0.
					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Clear();
					sqlComm.Parameters.Add("sca_data", OdbcType.Date).Value = DATA_ASS;

					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						int recsot = SQLReader.GetInt32(SQLReader.GetOrdinal("sot"));
						double recsaldo = (double)SQLReader.GetDouble(SQLReader.GetOrdinal("saldo_scadenze_attive"));

						for (int i = 0; i < CRU.rows.Count; i++)
						{
							if (CRU.rows[i].cru_codice == recsot)
							{
								CRU.rows[i].cru_sca_att += recsaldo;
								break;
							}
						}
						CRU.sca_att += recsaldo;
					}

					SQLReader.Close();

					/* adesso leggo le scadenze attive considerabili certe */
					B = @"
					SELECT sca_ban, TRIM(ban_desc), pag_tipo, COALESCE(SUM(sca_importo), 0) As saldo_scadenze_attive_certe
					FROM admin.scadenze
					JOIN admin.pagament ON pag_codice = sca_pag
					LEFT JOIN admin.banche1 ON ban_codice = sca_ban
					WHERE sca_pagato = 0 AND sca_relaz = 0 AND pag_tipo_pag IN(2, 3, 4, 5, 6, 7, 8, 9, 13) AND sca_data <= ?
					GROUP BY  sca_ban, ban_desc, pag_tipo
					";

					// The certain share counts only scadenze whose pag_tipo_pag is in the listed
					// set, and it feeds only the grand total sca_att_certe, not the rows.
					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Clear();
					sqlComm.Parameters.Add("sca_data", OdbcType.Date).Value = DATA_ASS;

					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						CRU.sca_att_certe += (double)SQLReader.GetDouble(SQLReader.GetOrdinal("saldo_scadenze_attive_certe"));
					}

					SQLReader.Close();

					CRU.sca_att_certe = Math.Round(CRU.sca_att_certe, 2);

					/* adesso leggo le scadenze attive sofferenza */
					B = @"
					SELECT COALESCE(SUM(sca_importo), 0) As saldo_scadenze_attive_sof
					FROM admin.scadenze
					WHERE sca_pagato = 0 AND sca_relaz = 0 AND sca_data <= ? AND sca_data < ?
					";

					// With any giorni above -90, DATA_SOF is earlier than DATA_ASS, so the second
					// test decides and the sum covers receivables due more than 90 days ago.
					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Clear();
					sqlComm.Parameters.Add("sca_data", OdbcType.Date).Value = DATA_ASS;
					sqlComm.Parameters.Add("sca_sof", OdbcType.Date).Value = DATA_SOF;

					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						CRU.sca_att_sof += (double)SQLReader.GetDouble(SQLReader.GetOrdinal("saldo_scadenze_attive_sof"));
					}

					SQLReader.Close();

					CRU.sca_att_sof = Math.Round(CRU.sca_att_sof, 2);

					/* adesso parto con le scadenze passive in relaz 1 */
					B = @"
					SELECT sca_ban, COALESCE(ban_sot,0) AS sot , COALESCE(SUM(sca_importo), 0) As saldo_scadenze_passive
					FROM admin.scadenze
					LEFT JOIN admin.banche1 ON ban_codice = sca_ban
					WHERE sca_pagato = 0 AND sca_relaz = 1 AND sca_data <= ?
					GROUP BY sca_ban, ban_sot
					";

					// Payables (relation 1) follow the receivables pattern and are added to
					// cru_sca_pas and sca_pas.
					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Clear();
					sqlComm.Parameters.Add("sca_data", OdbcType.Date).Value = DATA_ASS;

					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						int recsot = SQLReader.GetInt32(SQLReader.GetOrdinal("sot"));
						double recsaldo = SQLReader.GetDouble(SQLReader.GetOrdinal("saldo_scadenze_passive"));

						for (int i = 0; i < CRU.rows.Count; i++)
						{
							if (CRU.rows[i].cru_codice == recsot)
							{
								CRU.rows[i].cru_sca_pas += recsaldo;
								break;
							}
						}
						CRU.sca_pas += recsaldo;
					}

					SQLReader.Close();

					CRU.sca_pas = Math.Round(CRU.sca_pas, 2);

					/* adesso leggo le scadenze passive considerabili certe */
					B = @"
					SELECT sca_ban, TRIM(ban_desc), pag_tipo, COALESCE(SUM(sca_importo), 0) As saldo_scadenze_passive_certe
					FROM admin.scadenze
					JOIN  admin.pagament ON pag_codice = sca_pag
					LEFT JOIN admin.banche1 ON ban_codice = sca_ban
					WHERE sca_pagato = 0 AND sca_relaz = 1 AND pag_tipo_pag IN (2,3,4,5,6,7,8,9,13) AND sca_data <= ?
					GROUP BY  sca_ban, ban_desc, pag_tipo
					";

					// Same payment-type set as the certain receivables, for relation 1; grand
					// total only.
					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Clear();
					sqlComm.Parameters.Add("sca_data", OdbcType.Date).Value = DATA_ASS;

					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						CRU.sca_pas_certe += (double)SQLReader.GetDouble(SQLReader.GetOrdinal("saldo_scadenze_passive_certe"));
					}

					SQLReader.Close();

					CRU.sca_pas_certe = Math.Round(CRU.sca_pas_certe, 2);

					/* adesso leggo le scadenze passive sofferenza */
					B = @"
					SELECT COALESCE(SUM(sca_importo), 0) As saldo_scadenze_passive_sof
					FROM admin.scadenze
					WHERE sca_pagato = 0 AND sca_relaz = 1 AND sca_data <= ? AND sca_data < ?
					";

					// Payables due before DATA_SOF, with the same two-date test as the
					// receivables.
					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Clear();
					sqlComm.Parameters.Add("sca_data", OdbcType.Date).Value = DATA_ASS;
					sqlComm.Parameters.Add("sca_sof", OdbcType.Date).Value = DATA_SOF;

					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						CRU.sca_pas_sof += (double)SQLReader.GetDouble(SQLReader.GetOrdinal("saldo_scadenze_passive_sof"));
					}

					SQLReader.Close();

					CRU.sca_pas_sof = Math.Round(CRU.sca_pas_sof, 2);

					/* adesso parto con cerco il credito circolante */
					B = @"
					SELECT COALESCE(SUM(dsp_totale), 0) AS credito_circolante
					FROM admin.scapaghe
					WHERE dsp_relaz = 0 AND dsp_parked = 1 AND dsp_data_ass <= ?
					";

					// Sums dsp_totale over scapaghe rows with dsp_relaz 0, dsp_parked 1 and
					// dsp_data_ass up to DATA_ASS; this is a grand total only.
					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Clear();
					sqlComm.Parameters.Add("sca_data", OdbcType.Date).Value = DATA_ASS;

					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						CRU.credito_circolante += (double)SQLReader.GetDouble(SQLReader.GetOrdinal("credito_circolante"));
					}

					SQLReader.Close();

					CRU.credito_circolante = Math.Round(CRU.credito_circolante, 2);

					/* adesso parto con i tot ordini cliente non evasi */
					B = @"
					SELECT fat_ban, COALESCE(ban_sot, 0) AS sot, COALESCE(SUM(fat_tot_pagare), 0) AS tot_ordini_cli
					FROM admin.fatture2
					LEFT JOIN admin.banche1 ON ban_codice = fat_ban
					WHERE fat_tipo = ?  AND fat_status = ?  AND fat_d_doc <= ?
					GROUP BY fat_ban, ban_sot
					";

					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Clear();
					// Client orders: fatture2 rows of type DocTipo.TIPO_ORD with status
					// DocStatus.EMESSA, dated up to DATA_ASS, with fat_tot_pagare summed per bank
					// code.
					sqlComm.Parameters.Add("tipo", OdbcType.SmallInt).Value = (short)DocTipo.TIPO_ORD;
					sqlComm.Parameters.Add("stato", OdbcType.Int).Value = (int)DocStatus.EMESSA;
					sqlComm.Parameters.Add("data", OdbcType.Date).Value = DATA_ASS;

					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						int recsot = SQLReader.GetInt32(SQLReader.GetOrdinal("sot"));
						double recsaldo = SQLReader.GetDouble(SQLReader.GetOrdinal("tot_ordini_cli"));

						for (int i = 0; i < CRU.rows.Count; i++)
						{
							if (CRU.rows[i].cru_codice == recsot)
							{
								CRU.rows[i].cru_ord_cli += recsaldo;
								break;
							}
						}
						CRU.tot_ordini_cli += recsaldo;
					}

					SQLReader.Close();

					CRU.tot_ordini_cli = Math.Round(CRU.tot_ordini_cli, 2);

					/* adesso parto con i tot ordini fornitore non evasi */
					B = @"
					SELECT fat_ban, COALESCE(ban_sot, 0) AS sot, COALESCE(SUM(fat_tot_pagare), 0) AS tot_ordini_for
					FROM admin.fatture2
					LEFT JOIN admin.banche1 ON ban_codice = fat_ban
					WHERE fat_tipo = ? AND fat_status = ? AND fat_d_doc <= ?
					GROUP BY fat_ban, ban_sot
					";

					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Clear();
					// Supplier orders use the same query with type DocTipo.TIPO_OFO and land in
					// cru_ord_for and tot_ordini_for.
					sqlComm.Parameters.Add("tipo", OdbcType.SmallInt).Value = (short)DocTipo.TIPO_OFO;
					sqlComm.Parameters.Add("stato", OdbcType.Int).Value = (int)DocStatus.EMESSA;
					sqlComm.Parameters.Add("data", OdbcType.Date).Value = DATA_ASS;

					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						int recsot = SQLReader.GetInt32(SQLReader.GetOrdinal("sot"));
						double recsaldo = SQLReader.GetDouble(SQLReader.GetOrdinal("tot_ordini_for"));

						for (int i = 0; i < CRU.rows.Count; i++)
						{
							if (CRU.rows[i].cru_codice == recsot)
							{
								CRU.rows[i].cru_ord_for += recsaldo;
								break;
							}
						}
						CRU.tot_ordini_for += recsaldo;
					}

					SQLReader.Close();

					// The connection is closed before the in-memory roll-up, which reads nothing
					// more from the database.
					Conn.Close();

					CRU.tot_ordini_for = Math.Round(CRU.tot_ordini_for, 2);

					/* calcolo ora le somme nelle righe */
					for (int i = 0; i < CRU.rows.Count; i++)
					{
						// Each row's figures are rounded to two decimals first, so cru_totale =
						// saldo + receivables - payables + client orders - supplier orders is
						// computed from the rounded values. Example: 1000 + 500 - 300 + 200 - 100
						// = 1300.
						CRU.rows[i].cru_saldo = Math.Round(CRU.rows[i].cru_saldo, 2);
						CRU.rows[i].cru_sca_att = Math.Round(CRU.rows[i].cru_sca_att, 2);
						CRU.rows[i].cru_sca_pas = Math.Round(CRU.rows[i].cru_sca_pas, 2);
						CRU.rows[i].cru_ord_cli = Math.Round(CRU.rows[i].cru_ord_cli, 2);
						CRU.rows[i].cru_ord_for = Math.Round(CRU.rows[i].cru_ord_for, 2);

						CRU.rows[i].cru_totale = (CRU.rows[i].cru_saldo + CRU.rows[i].cru_sca_att - CRU.rows[i].cru_sca_pas + CRU.rows[i].cru_ord_cli - CRU.rows[i].cru_ord_for);
					}

					FacileJson<CruscottoFinanziario> obj = new FacileJson<CruscottoFinanziario>();

					if (obj.Data == null)
						obj.Data = new List<CruscottoFinanziario>();

					obj.Data.Add(CRU);
					obj.RecordsTotal++;

					return obj;
				}
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}

		/// <summary>
		/// Ages client and supplier scadenze into 30-day buckets from data: up to data+30, then
		/// over 30 to 60, over 60 to 90 and over 90 to 120 days. Rows outside data to data+120 are
		/// excluded by the outer BETWEEN, and escIncassate limits both runs to unpaid items. The
		/// result is one dynamic record with the four buckets and their running totals for each
		/// side.
		/// </summary>
		[HttpGet]
		[Route("api/scadenze/totali/{data}")]
		[Route("api/scadenze/totali/{data}/{escIncassate}")]
		public GenericJson ScadenzeTotali(DateTime data, bool escIncassate = false)
		{
			try
			{
				using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					Conn.Open();

					OdbcCommand sqlComm = new OdbcCommand { Connection = Conn };

					DateTime d1 = data.AddDays(30);
					DateTime d2 = data.AddDays(60);
					DateTime d3 = data.AddDays(90);
					DateTime d4 = data.AddDays(120);

					double cli_30 = 0, cli_60 = 0, cli_90 = 0, cli_120 = 0;
					double for_30 = 0, for_60 = 0, for_90 = 0, for_120 = 0;

					// The same text runs twice, first for clients and then for suppliers, with
					// only the relation parameter changed. SUM over no rows gives NULL, which the
					// IsDBNull checks below turn into 0.
					String B = @"
					SELECT
					SUM(CASE
						WHEN sca_data <= ? THEN sca_importo
						ELSE sca_importo - sca_importo
					END) AS sca_30,
					SUM(CASE
						WHEN sca_data > ? AND sca_data <= ? THEN sca_importo
						ELSE 0
					END) AS sca_60,
					SUM(CASE
						WHEN sca_data > ? AND sca_data <= ? THEN sca_importo
						ELSE 0
					END) AS sca_90,
					SUM(CASE
						WHEN sca_data > ? AND  sca_data <= ? THEN sca_importo
						ELSE 0
					END) AS sca_120,
					SUM(sca_importo) AS sca_importo
					FROM admin.scadenze
					WHERE sca_relaz = ? AND sca_data BETWEEN ? AND ?";

					if (escIncassate)
						B += " AND sca_pagato = 0";

					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Clear();
					// Values bind by position, not by name: d1, then d1 and d2, then d2 and d3,
					// then d3 and d4 for the four CASE ranges, then the relation, then data and d4
					// for BETWEEN. The labels d1 to d9 do not line up with the local variables.
					sqlComm.Parameters.Add("d1", OdbcType.Date).Value = d1;
					sqlComm.Parameters.Add("d2", OdbcType.Date).Value = d1;
					sqlComm.Parameters.Add("d3", OdbcType.Date).Value = d2;
					sqlComm.Parameters.Add("d4", OdbcType.Date).Value = d2;
					sqlComm.Parameters.Add("d5", OdbcType.Date).Value = d3;
					sqlComm.Parameters.Add("d6", OdbcType.Date).Value = d3;
					sqlComm.Parameters.Add("d7", OdbcType.Date).Value = d4;
					sqlComm.Parameters.Add("rel", OdbcType.SmallInt).Value = (short)TipoSca.SCAD_CLI;
					sqlComm.Parameters.Add("d8", OdbcType.Date).Value = data;
					sqlComm.Parameters.Add("d9", OdbcType.Date).Value = d4;

					OdbcDataReader SQLReader;
					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						// Example: an item due 45 days after data is later than d1 and not later
						// than d2, so it lands only in sca_60.
						if (!SQLReader.IsDBNull(SQLReader.GetOrdinal("sca_30")))
							cli_30 = SQLReader.GetDouble(SQLReader.GetOrdinal("sca_30"));
						if (!SQLReader.IsDBNull(SQLReader.GetOrdinal("sca_60")))
							cli_60 = SQLReader.GetDouble(SQLReader.GetOrdinal("sca_60"));
						if (!SQLReader.IsDBNull(SQLReader.GetOrdinal("sca_90")))
							cli_90 = SQLReader.GetDouble(SQLReader.GetOrdinal("sca_90"));
						if (!SQLReader.IsDBNull(SQLReader.GetOrdinal("sca_120")))
							cli_120 = SQLReader.GetDouble(SQLReader.GetOrdinal("sca_120"));
					}

					SQLReader.Close();

					// Running totals: cli_30 100, cli_60 50, cli_90 0 and cli_120 25 give 100,
					// 150, 150 and 175.
					double cli_tot_30 = cli_30;
					double cli_tot_60 = cli_30 + cli_60;
					double cli_tot_90 = cli_30 + cli_60 + cli_90;
					double cli_tot_120 = cli_30 + cli_60 + cli_90 + cli_120;

					// For the supplier run, the text is set again and all parameters are rebuilt
					// in the same order, with SCAD_FOR as the relation.
					sqlComm.CommandText = DbUtils.QueryAdapt(B);
					sqlComm.Parameters.Clear();
					sqlComm.Parameters.Add("d1", OdbcType.Date).Value = d1;
					sqlComm.Parameters.Add("d2", OdbcType.Date).Value = d1;
					sqlComm.Parameters.Add("d3", OdbcType.Date).Value = d2;
					sqlComm.Parameters.Add("d4", OdbcType.Date).Value = d2;
					sqlComm.Parameters.Add("d5", OdbcType.Date).Value = d3;
					sqlComm.Parameters.Add("d6", OdbcType.Date).Value = d3;
					sqlComm.Parameters.Add("d7", OdbcType.Date).Value = d4;
					sqlComm.Parameters.Add("rel", OdbcType.SmallInt).Value = (short)TipoSca.SCAD_FOR;
					sqlComm.Parameters.Add("d8", OdbcType.Date).Value = data;
					sqlComm.Parameters.Add("d9", OdbcType.Date).Value = d4;

					SQLReader = sqlComm.ExecuteReader();

					while (SQLReader.Read())
					{
						if (!SQLReader.IsDBNull(SQLReader.GetOrdinal("sca_30")))
							for_30 = SQLReader.GetDouble(SQLReader.GetOrdinal("sca_30"));
						if (!SQLReader.IsDBNull(SQLReader.GetOrdinal("sca_60")))
							for_60 = SQLReader.GetDouble(SQLReader.GetOrdinal("sca_60"));
						if (!SQLReader.IsDBNull(SQLReader.GetOrdinal("sca_90")))
							for_90 = SQLReader.GetDouble(SQLReader.GetOrdinal("sca_90"));
						if (!SQLReader.IsDBNull(SQLReader.GetOrdinal("sca_120")))
							for_120 = SQLReader.GetDouble(SQLReader.GetOrdinal("sca_120"));
					}

					SQLReader.Close();

					double for_tot_30 = for_30;
					double for_tot_60 = for_30 + for_60;
					double for_tot_90 = for_30 + for_60 + for_90;
					double for_tot_120 = for_30 + for_60 + for_90 + for_120;

					Conn.Close();

					GenericJson obj = new GenericJson();
					// Sixteen keys go into one ExpandoObject: for each side, the four bucket
					// amounts and their four running totals.
					IDictionary<string, Object> rec = new ExpandoObject();

					rec.Add("cli_30", cli_30);
					rec.Add("cli_60", cli_60);
					rec.Add("cli_90", cli_90);
					rec.Add("cli_120", cli_120);

					rec.Add("cli_tot_30", cli_tot_30);
					rec.Add("cli_tot_60", cli_tot_60);
					rec.Add("cli_tot_90", cli_tot_90);
					rec.Add("cli_tot_120", cli_tot_120);

					rec.Add("for_30", for_30);
					rec.Add("for_60", for_60);
					rec.Add("for_90", for_90);
					rec.Add("for_120", for_120);

					rec.Add("for_tot_30", for_tot_30);
					rec.Add("for_tot_60", for_tot_60);
					rec.Add("for_tot_90", for_tot_90);
					rec.Add("for_tot_120", for_tot_120);

					if (obj.Data == null)
						obj.Data = new List<System.Dynamic.ExpandoObject>();

					obj.Data.Add((System.Dynamic.ExpandoObject)rec);
					obj.RecordsTotal++;

					return obj;

				}
			}
			catch (RsaException rsaerr)
			{
				var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException odbcerr)
			{
				var err = 0;

				if (odbcerr.Errors.Count > 0)
					err = odbcerr.Errors[0].NativeError;

				var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException httperr)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + httperr.GetType().FullName + ": " + httperr.Message + "\n" + httperr.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exerr)
			{
				var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exerr.Message, exerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}

		#endregion
	}
}
