/*
 * Serves promotion records over HTTP through five actions. Blank returns a prefilled template for
 * a new promotion, Get lists headers with filtering and paging, GetForSync exports headers with
 * their rows, PostFromSync inserts incoming headers and renumbered rows, and Delete removes one
 * promotion by code. Blank, Get, GetForSync and PostFromSync each open their own ODBC connection,
 * build SQL that goes through DbUtils.QueryAdapt, and fill a FacileJson envelope whose
 * RecordsTotal grows by one per item added. Inside the try blocks, RsaException, OdbcException and
 * any other exception become an HttpResponseException carrying an RsaResponse, while an
 * HttpResponseException is logged and rethrown unchanged.
 */
#pragma warning disable 1591

namespace FacileWebApiService.Controller
{
	using System;
	using System.Net;
	using System.Web.Http;
	using System.Collections.Generic;
	using ViewModel;
	using System.Data.Odbc;
	using Models;
	using Helpers;
	using Extensions;
	using System.Linq;
	using System.Web.Http.Cors;

	/// <summary>
	/// Promozioni.
	/// </summary>
	[EnableCors(origins: "*", headers: "*", methods: "*")]
	public class PromozioniController : RsaApiController
	{
		#region Public Methods : Get

		/// <summary>
		/// Blank the model.
		/// </summary>
		/// <param name="registro">Registro.</param>
		[HttpGet]
		[Route("api/promozioni/blank")]
		[Route("api/promozioni/blank/{registro}")]
		public FacileJson<ViewModel.Promozioni> Blank(string registro = "")
		{
			// Trims and upper-cases the register, so "ab " becomes "AB" before the letter checks.
			registro = registro.ToUpper().Trim();
			if (string.IsNullOrWhiteSpace(registro))
			{
				// An empty register falls back to the configured default, and then to "A" if that
				// is empty too.
				registro = DbUtils.GetImpoOptions().dit_reg_prt;
			}
			if (string.IsNullOrWhiteSpace(registro))
			{
				registro = "A";
			}
			// A register must be one or two letters from A to Z: "A" and "AB" pass, "ABC" fails
			// the length check and "A1" fails the second-letter check. These throws happen before
			// the try, so none of the catch blocks below handle them.
			if (registro.Length < 1 ||
				registro.Length > 2)
			{
				throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Registro non valido");
			}
			if (registro[0] < 'A' || registro[0] > 'Z')
			{
				throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Registro non valido");
			}
			// The second character is checked only for two-letter registers.
			if (registro.Length == 2)
			{
				if (registro[1] < 'A' || registro[1] > 'Z')
				{
					throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Registro non valido");
				}
			}

			var ret = new FacileJson<ViewModel.Promozioni>();
			try
			{
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					var nonQueryCommand = new OdbcCommand() { Connection = conn };
					var data = new ViewModel.Promozioni();
					data.rows = new List<PromoRowDb>();
					// Sets a default code of the register's first number plus one, which the query
					// below then replaces.
					data.header.prt_codice = DbUtils.GetFirstRegNumber(registro) + 1;
					// COALESCE yields the range's first number when no promotion code lies in
					// (first, last], so the next code is first+1 either way. For example, with
					// first 1000, last 1999 and an existing maximum of 1005, the code becomes
					// 1006. With no codes in the range it becomes 1001. The first number is bound
					// twice to match the order of the positional ? markers.
					nonQueryCommand.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(prt_codice), ?) AS codice " +
						"FROM admin.promote1 " +
						"WHERE prt_codice > ? AND prt_codice <= ?");
					nonQueryCommand.Parameters.Clear();
					nonQueryCommand.Parameters.Add("@first", OdbcType.Int).Value = DbUtils.GetFirstRegNumber(registro);
					nonQueryCommand.Parameters.Add("@start", OdbcType.Int).Value = DbUtils.GetFirstRegNumber(registro);
					nonQueryCommand.Parameters.Add("@stop", OdbcType.Int).Value = DbUtils.GetLastRegNumber(registro);
					var readerResult = nonQueryCommand.ExecuteReader();
					while (readerResult.Read())
					{
						data.header.prt_codice = 1 + readerResult.GetInt32(readerResult.GetOrdinal("codice"));
					}
					readerResult.Close();
					// Caps the code at the register's last number: with last 1999 and an existing
					// maximum of 1999, the computed 2000 becomes 1999.
					if (data.header.prt_codice > DbUtils.GetLastRegNumber(registro))
						data.header.prt_codice = DbUtils.GetLastRegNumber(registro);
					// Defaults: valid from now until 24 hours later, with a daily window from
					// 00:01:00 to 23:59:59, and enabled. TimeSpan takes days, hours, minutes and
					// seconds, so (0,0,1,0) is one minute.
					data.header.prt_start = DateTime.Now;
					data.header.prt_stop = DateTime.Now.AddDays(1);
					data.header.prt_t_start = new TimeSpan(0, 0, 1, 0);
					data.header.prt_t_stop = new TimeSpan(0, 23, 59, 59);
					data.header.prt_abilitata = true;
					var dep = new DepositiDb();
					// Passes the same command, and so the open connection, by ref to look up the
					// configured active warehouse and copy its code and description.
					DepositiDb.Search(ref nonQueryCommand, DbUtils.GetImpoOptions().dit_dep_attivo, ref dep);
					data.header.prt_dep = dep.dep_codice;
					data.header.dep_desc = dep.dep_desc;
					data.header.prt_alldep = true;
					var tab = new TabelleDb();
					// Looks up the configured price list among the TAB_LIS table entries, then
					// stores that table type with the found code and description.
					TabelleDb.Search(ref nonQueryCommand, (short)TabTipo.TAB_LIS, DbUtils.GetImpoOptions().dit_listino, ref tab);
					data.header.prt_tab_lis = (short)TabTipo.TAB_LIS;
					data.header.prt_cod_lis = tab.tab_codice;
					data.header.lis_desc = tab.tab_desc;
					// The envelope always holds exactly one blank promotion, so RecordsTotal is 1.
					if (ret.Data == null)
					{
						ret.Data = new List<ViewModel.Promozioni>();
					}
					ret.Data.Add(data);
					ret.RecordsTotal++;
					conn.Close();
				}
			}
			catch (RsaException RsaExc)
			{
				var re = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaExc.GetError(), RsaExc.Message, RsaExc.GetStackTrace());
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
			catch (OdbcException OdbcExc)
			{
				// Uses the native error of the first ODBC error as the code, or 0 when the error
				// list is empty.
				var code = 0;
				if (OdbcExc.Errors.Count > 0)
				{
					code = OdbcExc.Errors[0].NativeError;
				}
				var re = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, OdbcExc.Message, OdbcExc.StackTrace);
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
			catch (HttpResponseException Http)
			{
				// An HttpResponseException raised inside the try is logged and rethrown as it is,
				// so its status code is not replaced by the 500 from the general catch below.
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + Http.GetType().FullName + ": " + Http.Message + "\n" + Http.StackTrace + "\n\n");
				throw;
			}
			catch (Exception Exc)
			{
				var re = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Exc.Message, Exc.StackTrace);
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
			return ret;
		}

		/// <summary>
		/// Get the specified top, skip, orderby, search and filter.
		/// </summary>
		/// <returns>The get.</returns>
		/// <param name="top">Top.</param>
		/// <param name="skip">Skip.</param>
		/// <param name="orderby">Orderby.</param>
		/// <param name="search">Search.</param>
		/// <param name="filter">Filter.</param>
		/// <param name="inlinecount">If set to <c>true</c> inlinecount.</param>
		public FacileJson<PromoTesDb> Get(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
		{
			// search, filter and orderby are checked before the try, so the RsaException raised
			// here is not converted by the catch blocks of this method.
			if (search.SqlDangerCheck())
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			if (filter.SqlDangerCheck())
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			// An empty orderby passes. A non-empty one must also pass IsOrderByList.
			if (orderby.SqlDangerCheck() || !string.IsNullOrWhiteSpace(orderby) && !orderby.IsOrderByList())
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			var ret = new FacileJson<PromoTesDb>();
			try
			{
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					var nonQueryCommand = new OdbcCommand() { Connection = conn };
					var query = string.Empty;
					var count = 0L;
					// Build the count query
					if (inlinecount)
					{
						// The count query runs only when inlinecount is true. It applies the same
						// filter and search conditions, but to admin.promote1 alone rather than to
						// the join query used for the page.
						query = @"
						SELECT COUNT(*) 
						FROM admin.promote1";

						// The flag decides whether the search condition opens the WHERE clause or
						// is joined to the filter with AND.
						var where = false;
						if (!string.IsNullOrWhiteSpace(filter))
						{
							query += " WHERE";
							query += " (" + filter + ")";
							where = true;
						}
						if (!string.IsNullOrWhiteSpace(search))
						{
							if (!where)
							{
								query += " WHERE";
							}
							else
							{
								query += " AND";
							}
							// The search text is matched against prt_desc with LIKE, after
							// SqlQuote has turned it into a literal.
							query += " (prt_desc LIKE " + search.SqlQuote(true, true, true) + ")";
						}

						nonQueryCommand.CommandText = DbUtils.QueryAdapt(query);
						count = Convert.ToInt64(nonQueryCommand.ExecuteScalar());
					}
					// The page query starts from PromoTesDb's join query and appends the same
					// filter and search conditions as the count query.
					query = PromoTesDb.GetJoinQuery();
					var whereClause = false;
					if (!string.IsNullOrWhiteSpace(filter))
					{
						query += " WHERE";
						query += " (" + filter + ")";
						whereClause = true;
					}
					if (!string.IsNullOrWhiteSpace(search))
					{
						if (!whereClause)
						{
							query += " WHERE";
						}
						else
						{
							query += " AND";
						}
						query += " (prt_desc LIKE " + search.SqlQuote(true, true, true) + ")";
					}
					// Without an orderby, the newest codes come first.
					if (string.IsNullOrWhiteSpace(orderby))
					{
						query += "\nORDER BY prt_codice DESC";
					}
					else
					{
						query += "\nORDER BY " + orderby;
					}
					// top and skip go to QueryAdapt, which applies the paging to the query text.
					nonQueryCommand.CommandText = DbUtils.QueryAdapt(query, top, skip);
					var readerResult = nonQueryCommand.ExecuteReader();
					while (readerResult.Read())
					{
						var data = new PromoTesDb();
						DbUtils.SqlRead(ref readerResult, ref data);
						if (ret.Data == null)
						{
							ret.Data = new List<PromoTesDb>();
						}
						ret.Data.Add(data);
						ret.RecordsTotal++;
					}
					readerResult.Close();
					conn.Close();
					// With inlinecount, RecordsTotal becomes the full match count instead of the
					// page size: a page of 10 rows out of 250 matches reports 250.
					if (inlinecount)
					{
						ret.RecordsTotal = count;
					}
				}
			}
			catch (RsaException RsaExc)
			{
				var re = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaExc.GetError(), RsaExc.Message, RsaExc.GetStackTrace());
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
			catch (OdbcException OdbcExc)
			{
				var code = 0;
				if (OdbcExc.Errors.Count > 0)
				{
					code = OdbcExc.Errors[0].NativeError;
				}
				var re = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, OdbcExc.Message, OdbcExc.StackTrace);
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
			catch (HttpResponseException Http)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + Http.GetType().FullName + ": " + Http.Message + "\n" + Http.StackTrace + "\n\n");
				throw;
			}
			catch (Exception Exc)
			{
				var re = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Exc.Message, Exc.StackTrace);
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
			return ret;
		}

		/// <summary>
		/// Gets for synchronize.
		/// </summary>
		/// <returns>The for synchronize.</returns>
		/// <param name="limit">Limit.</param>
		/// <param name="offset">Offset.</param>
		/// <param name="data">Data.</param>
		[HttpGet]
		[Route("api/promozioni/getforsync")]
		[Route("api/promozioni/getforsync/{limit}")]
		[Route("api/promozioni/getforsync/{limit}/{offset}")]
		[Route("api/promozioni/getforsync/{limit}/{offset}/{data}")]
		public FacileJson<ViewModel.Promozioni> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
		{
			var ret = new FacileJson<ViewModel.Promozioni>();
			try
			{
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					var nonQueryCommand = new OdbcCommand() { Connection = conn };
					// With a date, only headers updated at or after it are returned, ordered by
					// update time. Without one, all headers are returned ordered by code. limit
					// and offset are applied through QueryAdapt in both cases.
					if (data != null)
					{
						nonQueryCommand.CommandText = DbUtils.QueryAdapt(@"SELECT * FROM admin.promote1 WHERE prt_last_update >= ? ORDER BY prt_last_update", limit, offset);
						nonQueryCommand.Parameters.Clear();
						nonQueryCommand.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
					}
					else
					{
						nonQueryCommand.CommandText = DbUtils.QueryAdapt(@"SELECT * FROM admin.promote1 ORDER BY prt_codice", limit, offset);
						nonQueryCommand.Parameters.Clear();
					}
					var readerResult = nonQueryCommand.ExecuteReader();
					while (readerResult.Read())
					{
						var row = new ViewModel.Promozioni();
						// The header query reads the plain table, so the join-only fields listed
						// by PromoTesDb are excluded from the read.
						DbUtils.SqlRead(ref readerResult, ref row.header, PromoTesDb.GetJoinExcludeFields());
						if (ret.Data == null)
						{
							ret.Data = new List<ViewModel.Promozioni>();
						}
						ret.Data.Add(row);
						ret.RecordsTotal++;
					}
					readerResult.Close();
					// Rows are loaded in a second pass, after the header reader is closed, because
					// the same command is reused. This runs one query per header, ordered by row
					// code.
					if (ret.Data != null)
					{
						foreach (var item in ret.Data)
						{
							nonQueryCommand.CommandText = DbUtils.QueryAdapt(@"
						SELECT *
						FROM admin.promorow
						WHERE prm_prt = ?
						ORDER BY prm_codice
						");
							nonQueryCommand.Parameters.Clear();
							nonQueryCommand.Parameters.Add("cod_prt", OdbcType.Int).Value = item.header.prt_codice;
							readerResult = nonQueryCommand.ExecuteReader();
							while (readerResult.Read())
							{
								var reg = new PromoRowDb();
								DbUtils.SqlRead(ref readerResult, ref reg, PromoRowDb.GetJoinExcludeFields());
								// The rows list is created when the first row is found.
								if (item.rows == null)
								{
									item.rows = new List<PromoRowDb>();
								}
								item.rows.Add(reg);
							}
							readerResult.Close();
						}
					}
					conn.Close();
				}
			}
			catch (RsaException RsaExc)
			{
				var re = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaExc.GetError(), RsaExc.Message, RsaExc.GetStackTrace());
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
			catch (OdbcException OdbcExc)
			{
				var code = 0;
				if (OdbcExc.Errors.Count > 0)
				{
					code = OdbcExc.Errors[0].NativeError;
				}
				var re = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, OdbcExc.Message, OdbcExc.StackTrace);
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
			catch (HttpResponseException Http)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + Http.GetType().FullName + ": " + Http.Message + "\n" + Http.StackTrace + "\n\n");
				throw;
			}
			catch (Exception Exc)
			{
				var re = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Exc.Message, Exc.StackTrace);
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
			return ret;
		}

		#endregion Public Methods : Get
		
		#region Public Methods : Post

		/// <summary>
		/// Posts from synchronize.
		/// </summary>
		/// <returns>The from synchronize.</returns>
		/// <param name="value">Value.</param>
		[HttpPost]
		[Route("api/promozioni/postfromsync")]
		public FacileJson<TableSync> PostFromSync([FromBody]FacileJson<ViewModel.Promozioni> value)
		{
			// Null bodies, null Data, and a RecordsTotal that differs from the item count are all
			// rejected with 400 before any write. For example, 3 items with RecordsTotal 2 fail.
			if (value == null)
			{
				throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}
			if (value.Data == null)
			{
				throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			}
			if (value.Data.Count != value.RecordsTotal)
			{
				throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			}
			var ret = new FacileJson<TableSync>();
			try
			{
			using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
			{
				conn.Open();
				var nonQueryCommand = new OdbcCommand() { Connection = conn };
				// Allows up to 3600 seconds per command for the bulk inserts.
				nonQueryCommand.CommandTimeout = 3600; 
				foreach (var row in value.Data)
				{
					// The foreach variable cannot be passed by ref, so a local copy is passed to
					// SqlWrite. reg1 below exists for the same reason.
					var row1 = row;

					// Each incoming promotion gets one TableSync result, keyed by its header code.
					var data = new TableSync();
					data.codice = row1.header.prt_codice;
						try
						{
						object wr = null;
						// Writes the header with the bulk-insert message before any of its rows.
						DbUtils.SqlWrite(ref nonQueryCommand, ViewModel.Promozioni.Write, DbMessage.DB_BULK_INS, ref row1, ref wr);
						if (row1.rows != null)
						{
							var i = 1;
							// New row codes continue from the highest prm_codice in the whole
							// promorow table, and any incoming row codes are overwritten. With a
							// current maximum of 57, the first row gets 58.
							nonQueryCommand.CommandText = DbUtils.QueryAdapt(@"SELECT COALESCE(MAX(prm_codice),0) AS codice FROM admin.promorow");
							nonQueryCommand.Parameters.Clear();
							var readerResult = nonQueryCommand.ExecuteReader();
							while (readerResult.Read())
							{
								i += readerResult.GetInt32(readerResult.GetOrdinal("codice"));
							}
							readerResult.Close();
							foreach (var reg in row1.rows)
							{
								var reg1 = reg;
								reg1.prm_codice = i;
								// On a duplicate key, both the row's code and the counter move up
								// and the insert is retried, so later rows continue after the code
								// that succeeded. Any other ODBC error leaves the loop and reaches
								// the per-item catch.
								while (true)
								{
									try
									{
										DbUtils.SqlWrite(ref nonQueryCommand, PromoRowDb.Write, DbMessage.DB_BULK_INS, ref reg1, ref wr);
										break;
									}
									catch (OdbcException OdbcExc)
									{
										if (DbUtils.IsDupKeyErr(OdbcExc))
										{
											reg1.prm_codice++;
											i++;
										}
										else
										{
											throw;
										}
									}
								}
								// Advances the counter for the next row. For example, if 58
								// collides, the row is written as 59 and the next row tries 60.
								i++;
							}
						}
					}
					catch (RsaException RsaExc)
					{
							// An error in one promotion is stored in its result, and the loop goes
							// on with the next promotion.
							data.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaExc.GetError(), RsaExc.Message, RsaExc.GetStackTrace());
					}
					catch (OdbcException OdbcExc)
					{
						var code = 0;
						if (OdbcExc.Errors.Count > 0)
						{
							code = OdbcExc.Errors[0].NativeError;
						}
							data.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, OdbcExc.Message, OdbcExc.StackTrace);
					}
					catch (Exception Exc)
					{
							data.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Exc.Message, Exc.StackTrace);
					}
					finally
					{
						// The finally block adds the result whether the item succeeded or failed,
						// so each processed promotion appears in the response with its code and
						// any error.
						if (ret.Data == null)
						{
							ret.Data = new List<TableSync>();
						}
						ret.Data.Add(data);
						ret.RecordsTotal++;
					}
				}
				// Only errors outside the per-item try, such as opening the connection, reach the
				// catch blocks below and become a 500.
				conn.Close();
			}
			}
			catch (RsaException RsaExc)
			{
				var re = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaExc.GetError(), RsaExc.Message, RsaExc.GetStackTrace());
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
			catch (OdbcException OdbcExc)
			{
				var code = 0;
				if (OdbcExc.Errors.Count > 0)
				{
					code = OdbcExc.Errors[0].NativeError;
				}
				var re = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, OdbcExc.Message, OdbcExc.StackTrace);
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
			catch (HttpResponseException Http)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + Http.GetType().FullName + ": " + Http.Message + "\n" + Http.StackTrace + "\n\n");
				throw;
			}
			catch (Exception Exc)
			{
				var re = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Exc.Message, Exc.StackTrace);
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
			return ret;
		}
		#endregion Public Methods : Post

		#region Public Methods : Delete

		/// <summary>
		/// Delete the specified id.
		/// </summary>
		/// <param name="id">Identifier.</param>
		public void Delete(int id)
		{
			try
			{
				// Search receives a null command by ref and fills data when a promotion with this
				// code exists.
				var data = new PromoTesDb();
				OdbcCommand nonQueryCommand = null;
				if (!PromoTesDb.Search(ref nonQueryCommand, id, ref data))
				{
					// This 404 is thrown inside the try, so the HttpResponseException catch below
					// logs it and rethrows it with the status unchanged.
					throw this.CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
				}
				object wr = null;
				// Deletes through the SqlWrite overload that takes no command, using the record
				// found by the search.
				DbUtils.SqlWrite(PromoTesDb.Write, DbMessage.DB_DELETE, ref data, ref wr);
			}
			catch (RsaException RsaExc)
			{
				RsaResponse re;
				// A CancelErr RsaException becomes 403 Forbidden. Any other RsaException becomes
				// 500.
				if (RsaExc.ErrorCode == RsaException.CancelErr)
				{
					re = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaExc.GetError(), RsaExc.Message, RsaExc.GetStackTrace());
					throw this.CreateHttpResponseException(HttpStatusCode.Forbidden, re);
				}
				else
				{
					re = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaExc.GetError(), RsaExc.Message, RsaExc.GetStackTrace());
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
			}
			catch (OdbcException OdbcExc)
			{
				var code = 0;
				if (OdbcExc.Errors.Count > 0)
				{
					code = OdbcExc.Errors[0].NativeError;
				}
				var re = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, OdbcExc.Message, OdbcExc.StackTrace);
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
			catch (HttpResponseException Http)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + Http.GetType().FullName + ": " + Http.Message + "\n" + Http.StackTrace + "\n\n");
				throw;
			}
			catch (Exception Exc)
			{
				var re = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Exc.Message, Exc.StackTrace);
				throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
			}
		}
		#endregion Public Methods : Delete
	}
}
