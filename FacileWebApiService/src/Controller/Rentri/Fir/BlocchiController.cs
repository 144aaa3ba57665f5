/*
 * Serves REST endpoints over the admin.firblocchi table: paged listing, single lookup, sync export
 * and import, insert, full and partial update, delete, and a download that fetches block records
 * from a remote service and upserts them locally. Most actions open an ODBC connection from
 * DbUtils.GetConnectionString, read rows through FirBlocchiDb.Search or DbUtils.SqlRead, and write
 * through DbUtils.SqlWrite with FirBlocchiDb.Write and a DbMessage operation. Results come back in
 * a FacileJson envelope whose Data list stays null until the first record is added and whose
 * RecordsTotal counts the added records. Every action shares one catch ladder that turns failures
 * into HttpResponseException answers.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Diagnostics;
using System.Dynamic;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri.Fir;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using RestSharp;
using Serilog;

namespace FacileWebApiService.Controller.Rentri.Fir
{
	/// <summary>
	/// Cross-origin calls are accepted from any origin, with any header and any method, for every
	/// action in this controller.
	/// </summary>
	[EnableCors(origins: "*", headers: "*", methods: "*")]
	public class BlocchiController : RsaApiController
	{
		#region BLANK
		/// <summary>
		/// Returns one FirBlocchiDb with its default values and RecordsTotal 1, without touching
		/// the database.
		/// </summary>
		[HttpGet]
		[Route("api/fir/fir-blocchi/blank")]
		public FacileJson<FirBlocchiDb> Blank()
		{
			// Catch ladder used by every action: RsaException and OdbcException become 500 with
			// their error details; an HttpResponseException raised inside the try (bad request,
			// not found) is logged and rethrown untouched so its status survives; anything else
			// becomes a generic 500. The HttpResponseException clause must stay ahead of the
			// Exception clause, or those answers would be rewrapped as 500.
			try
			{
				FacileJson<FirBlocchiDb> answer = new FacileJson<FirBlocchiDb>();

				FirBlocchiDb record = new FirBlocchiDb();

				if (answer.Data == null)
					answer.Data = new List<FirBlocchiDb>();
				answer.Data.Add(record);
				answer.RecordsTotal++;

				return answer;
			}
			catch (RsaException exResp)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exResp.GetError(), exResp.Message, exResp.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (OdbcException exOdbc)
			{
				// The driver's native code of the first reported error is used, or 0 when the
				// exception carries no error entries.
				int Error = 0;
				if (exOdbc.Errors.Count > 0)
					Error = exOdbc.Errors[0].NativeError;
				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Error, exOdbc.Message, exOdbc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (HttpResponseException ex)
			{
				// A bare throw keeps the original status code and body that were already set on
				// the exception.
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n"); // ERROR
				throw;
			}

			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}
		#endregion

		#region GET-LIST
		/// <summary>
		/// No verb attribute is present; Web API routes this action to GET because its name starts
		/// with Get.
		/// </summary>
		[Route("api/fir/fir-blocchi/get")]
		public FacileJson<FirBlocchiDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
		{
			try
			{
				// The filter text is spliced into the WHERE clause as raw SQL, so it is screened
				// with SqlDangerCheck first; a hit raises RsaException, which the ladder answers
				// with 500 rather than 400.
				if (filter.SqlDangerCheck())
					throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
				using (OdbcConnection odbcConn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					FacileJson<FirBlocchiDb> answer = new FacileJson<FirBlocchiDb>();

					odbcConn.Open();
					// One command object is reused, first for the optional count query and then
					// for the row query.
					OdbcCommand odbc = new OdbcCommand
					{
						Connection = odbcConn
					};

					// The search is uppercased and compared with UPPER of both description and
					// code, so matching ignores case; an empty or whitespace search adds no
					// condition at all.
					string odbcSearch = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();

					// RECORDS_TOTAL (INLINECOUNT)
					long SqlCountRecords = 0;
					// The count query repeats the exact WHERE clause of the row query so the total
					// agrees with the filter and search. It runs before orderby is validated, so
					// with inlinecount set an invalid orderby still costs one count query before
					// the 400.
					if (inlinecount)
					{
						string sqlCommandCount = "SELECT COUNT(*) FROM admin.firblocchi";
						if (string.IsNullOrWhiteSpace(filter))
							sqlCommandCount += " WHERE blo_blocco <> ''";
						else
							sqlCommandCount += " WHERE blo_blocco <> '' AND (" + filter + ")";
						if (!string.IsNullOrWhiteSpace(odbcSearch))
							sqlCommandCount += " AND (UPPER(blo_descrizione) LIKE " + odbcSearch + " OR UPPER(blo_blocco) LIKE " + odbcSearch + ")";
						odbc.CommandText = DbUtils.QueryAdapt(sqlCommandCount);

						// ExecuteScalar's boxed result is converted to Int64 to hold the count.
						SqlCountRecords = Convert.ToInt64(odbc.ExecuteScalar());
					}


					// SELECT
					string sqlCommand = "SELECT * FROM admin.firblocchi";
					// Rows with an empty blo_blocco are always excluded. The client filter sits in
					// parentheses so an OR inside it cannot escape that test, e.g. filter "a OR b"
					// becomes "blo_blocco <> '' AND (a OR b)".
					if (string.IsNullOrWhiteSpace(filter))
						sqlCommand += " WHERE blo_blocco <> ''";
					else
						sqlCommand += " WHERE blo_blocco <> '' AND (" + filter + ")";
					if (!string.IsNullOrWhiteSpace(odbcSearch))
						sqlCommand += " AND (UPPER(blo_descrizione) LIKE " + odbcSearch + " OR UPPER(blo_blocco) LIKE " + odbcSearch + ")";
					// Without orderby the rows are sorted by code. Any other value must pass
					// IsOrderByList before being spliced in; otherwise the 400 thrown here passes
					// through the HttpResponseException clause.
					if (string.IsNullOrWhiteSpace(orderby))
						sqlCommand += " ORDER BY blo_blocco";
					else if (!orderby.IsOrderByList())
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
					else
						sqlCommand += " ORDER BY " + orderby;
					// The finished query text and top and skip (both 0 by default) go to
					// QueryAdapt together.
					odbc.CommandText = DbUtils.QueryAdapt(sqlCommand, top, skip);

					OdbcDataReader three = odbc.ExecuteReader();
					while (three.Read())
					{
						FirBlocchiDb record = new FirBlocchiDb();
						// SqlRead fills the new record from the reader's current row.
						DbUtils.SqlRead(ref three, ref record);
						// When no row matches, Data stays null and RecordsTotal stays 0.
						if (answer.Data == null)
							answer.Data = new List<FirBlocchiDb>();
						answer.Data.Add(record);
						answer.RecordsTotal++;
					}

					three.Close();
					odbcConn.Close();

					// With inlinecount the page-size count is replaced by the full match count: a
					// page of 10 rows out of 57 matches reports 10 without it and 57 with it.
					if (inlinecount)
						answer.RecordsTotal = SqlCountRecords;

					return answer;
				}
			}
			catch (RsaException exResp)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exResp.GetError(), exResp.Message, exResp.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (OdbcException exOdbc)
			{
				int Error = 0;
				if (exOdbc.Errors.Count > 0)
					Error = exOdbc.Errors[0].NativeError;
				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Error, exOdbc.Message, exOdbc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n"); // ERROR
				throw;
			}

			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}
		#endregion

		#region GET
		/// <summary>
		/// Lookup by code. A missing code still answers 200 with Data null and RecordsTotal 0,
		/// unlike Patch and Delete, which answer 404.
		/// </summary>
		[HttpGet]
		[Route("api/fir/fir-blocchi/get/{codice}")]
		public FacileJson<FirBlocchiDb> Get(string codice)
		{
			try
			{
				FacileJson<FirBlocchiDb> answer = new FacileJson<FirBlocchiDb>();

				FirBlocchiDb record = new FirBlocchiDb();
				OdbcCommand odbcCommand = null;
				// A null command is passed, so Search gets no connection from this method.
				if (FirBlocchiDb.Search(ref odbcCommand, codice, ref record))
				{
					if (answer.Data == null)
						answer.Data = new List<FirBlocchiDb>();
					answer.Data.Add(record);
					answer.RecordsTotal++;
				}

				return answer;
			}
			catch (RsaException exResp)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exResp.GetError(), exResp.Message, exResp.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (OdbcException exOdbc)
			{
				int Error = 0;
				if (exOdbc.Errors.Count > 0)
					Error = exOdbc.Errors[0].NativeError;
				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Error, exOdbc.Message, exOdbc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n"); // ERROR
				throw;
			}

			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}
		#endregion

		#region GET-FOR-SYNC
		// api/fir/fir-blocchi/getforsync/{limit}/{offset}
		[HttpGet]
		[Route("api/fir/fir-blocchi/getforsync")]
		[Route("api/fir/fir-blocchi/getforsync/{limit}")]
		[Route("api/fir/fir-blocchi/getforsync/{limit}/{offset}")]
		[Route("api/fir/fir-blocchi/getforsync/{limit}/{offset}/{data}")]
		public FacileJson<FirBlocchiDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
		{
			try
			{
				using (OdbcConnection odbcConn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					FacileJson<FirBlocchiDb> answer = new FacileJson<FirBlocchiDb>();

					odbcConn.Open();
					OdbcCommand odbc = new OdbcCommand
					{
						Connection = odbcConn
					};

					// SELECT
					if (data != null)
					{
						// Incremental export: rows whose blo_last_update is at or after data,
						// sorted by that column. The ? placeholder is bound by position by the
						// parameter added below; ODBC ignores the parameter's name.
						odbc.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.firblocchi WHERE blo_last_update >= ? ORDER BY blo_last_update", limit, offset);
						odbc.Parameters.Clear();
						odbc.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
					}
					else
					{
						// Without a date the whole table is exported sorted by code, including
						// rows with an empty blo_blocco, which GetList hides.
						odbc.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.firblocchi ORDER BY blo_blocco", limit, offset);
						odbc.Parameters.Clear();
					}

					OdbcDataReader three = odbc.ExecuteReader();
					while (three.Read())
					{
						FirBlocchiDb record = new FirBlocchiDb();
						DbUtils.SqlRead(ref three, ref record);
						if (answer.Data == null)
							answer.Data = new List<FirBlocchiDb>();
						answer.Data.Add(record);
						// There is no separate count here, so RecordsTotal always equals the
						// number of rows in this page.
						answer.RecordsTotal++;
					}

					three.Close();
					odbcConn.Close();

					return answer;
				}

			}
			catch (RsaException exResp)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exResp.GetError(), exResp.Message, exResp.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (OdbcException exOdbc)
			{
				int Error = 0;
				if (exOdbc.Errors.Count > 0)
					Error = exOdbc.Errors[0].NativeError;
				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Error, exOdbc.Message, exOdbc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n"); // ERROR
				throw;
			}

			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}
		#endregion

		#region POST
		/// <summary>
		/// Bulk import for sync. Each record is written on its own and its outcome is reported, so
		/// one bad record does not abort the rest.
		/// </summary>
		[HttpPost]
		[Route("api/fir/fir-blocchi/postfromsync")]
		public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<FirBlocchiDb> value)
		{
			// These checks, including the match between Data.Count and RecordsTotal, run before
			// the try block, so their 400 answers skip the logging clause.
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			// Controlli
			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			try
			{
				using (OdbcConnection odbcConn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					odbcConn.Open();
					OdbcCommand odbc = new OdbcCommand
					{
						Connection = odbcConn
					};

					FacileJson<TableSync> answer = new FacileJson<TableSync>();

					// Inner failures are stored on the record's result entry and the loop goes on
					// to the next record.
					foreach (var singleValue in value.Data)
					{
						FirBlocchiDb record = singleValue;
						TableSync recEs = new TableSync();

						// The code is copied before the write so that an entry for a failed write
						// still names its record.
						recEs.codalpha = record.blo_blocco;

						try
						{
							object id = null;
							// The record is written as posted with DB_BULK_INS; unlike Post, no
							// trimming or empty-field check is done.
							DbUtils.SqlWrite(ref odbc, FirBlocchiDb.Write, DbMessage.DB_BULK_INS, ref record, ref id);
						}
						catch (RsaException ex)
						{
							recEs.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
						}
						catch (OdbcException ex)
						{
							int Error = 0;
							if (ex.Errors.Count > 0)
								Error = ex.Errors[0].NativeError;
							recEs.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Error, ex.Message, ex.StackTrace);
						}
						catch (Exception ex)
						{
							recEs.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
						}
						finally
						{
							// Running in finally adds exactly one result per input, in input
							// order: with three inputs where the second fails, the answer has
							// three entries and only the second carries ex.
							if (answer.Data == null)
								answer.Data = new List<TableSync>();
							answer.Data.Add(recEs);
							answer.RecordsTotal++;
						}
					}

					odbcConn.Close();
					return answer;
				}
			}
			catch (RsaException exResp)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exResp.GetError(), exResp.Message, exResp.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (OdbcException exOdbc)
			{
				int Error = 0;
				if (exOdbc.Errors.Count > 0)
					Error = exOdbc.Errors[0].NativeError;
				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Error, exOdbc.Message, exOdbc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n"); // ERROR
				throw;
			}

			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}

		/// <summary>
		/// Inserts one or more records. Blank code or description rejects a lone record but
		/// silently skips it within a batch.
		/// </summary>
		[HttpPost]
		[Route("api/fir/fir-blocchi/post")]
		public FacileJson<FirBlocchiDb> Post([FromBody] FacileJson<FirBlocchiDb> value)
		{
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			// Controlli
			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			try
			{
				using (OdbcConnection odbcConn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					odbcConn.Open();
					OdbcCommand odbc = new OdbcCommand
					{
						Connection = odbcConn
					};

					FacileJson<FirBlocchiDb> answer = new FacileJson<FirBlocchiDb>();

					foreach (var singleValue in value.Data)
					{
						// Code and description are trimmed, with null becoming empty, before the
						// checks, so a code of "  " counts as empty and stored values carry no
						// outer spaces.
						object id = null;
						FirBlocchiDb record = singleValue;

						// FA DA SE
						record.blo_blocco = (record.blo_blocco ?? string.Empty).Trim();
						record.blo_descrizione = (record.blo_descrizione ?? string.Empty).Trim();

						// With one record a blank field gives 400. With several, the record is
						// skipped, e.g. three records with one blank code insert and return two.
						if (string.IsNullOrWhiteSpace(record.blo_blocco))
						{
							if (value.Data.Count == 1)
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
							else
								continue;
						}

						if (string.IsNullOrWhiteSpace(record.blo_descrizione))
						{
							if (value.Data.Count == 1)
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
							else
								continue;
						}

						// A write failure aborts the whole request with 500; records inserted in
						// earlier iterations stay, as no transaction is opened here.
						DbUtils.SqlWrite(ref odbc, FirBlocchiDb.Write, DbMessage.DB_INSERT, ref record, ref id);

						// The answer holds only the records actually written, so RecordsTotal can
						// be lower than the input count.
						if (answer.Data == null)
							answer.Data = new List<FirBlocchiDb>();
						answer.Data.Add(record);
						answer.RecordsTotal++;
					}

					odbcConn.Close();
					return answer;
				}
			}
			catch (RsaException exResp)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exResp.GetError(), exResp.Message, exResp.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (OdbcException exOdbc)
			{
				int Error = 0;
				if (exOdbc.Errors.Count > 0)
					Error = exOdbc.Errors[0].NativeError;
				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Error, exOdbc.Message, exOdbc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n"); // ERROR
				throw;
			}

			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}
		#endregion

		#region PUT
		/// <summary>
		/// Full update of exactly one record whose code must equal the route id.
		/// </summary>
		[HttpPut]
		[Route("api/fir/fir-blocchi/put/{id}")]
		public FacileJson<FirBlocchiDb> Put(string id, [FromBody] FacileJson<FirBlocchiDb> value)
		{
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			// Controlli
			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			// Any count other than one, including an empty list, is rejected with 400.
			if (value.Data.Count != 1)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

			try
			{
				FacileJson<FirBlocchiDb> answer = new FacileJson<FirBlocchiDb>();
				FirBlocchiDb record = value.Data[0];
				// The id is compared before trimming, so the match is exact: id "B1" with a body
				// code of " B1" gives 400.
				if (record.blo_blocco != id)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

				// FA DA SE
				record.blo_blocco = (record.blo_blocco ?? string.Empty).Trim();
				record.blo_descrizione = (record.blo_descrizione ?? string.Empty).Trim();

				if (string.IsNullOrWhiteSpace(record.blo_blocco))
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
				if (string.IsNullOrWhiteSpace(record.blo_descrizione))
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");


				object sysIdW = null;
				// This overload takes no command; Put itself opens no connection.
				DbUtils.SqlWrite(FirBlocchiDb.Write, DbMessage.DB_UPDATE, ref record, ref sysIdW);

				if (answer.Data == null)
					answer.Data = new List<FirBlocchiDb>();
				answer.Data.Add(record);
				answer.RecordsTotal++;

				return answer;
			}
			catch (RsaException exResp)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exResp.GetError(), exResp.Message, exResp.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (OdbcException exOdbc)
			{
				int Error = 0;
				if (exOdbc.Errors.Count > 0)
					Error = exOdbc.Errors[0].NativeError;
				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Error, exOdbc.Message, exOdbc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n"); // ERROR
				throw;
			}

			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}
		#endregion

		#region PATCH
		/// <summary>
		/// Partial update: the stored record is loaded, the incoming fields are applied to it, and
		/// the result is validated and written back.
		/// </summary>
		[HttpPatch]
		[Route("api/fir/fir-blocchi/patch/{id}")]
		public FacileJson<FirBlocchiDb> Patch(string id, [FromBody] GenericJson value)
		{
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			// Controlli
			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			if (value.Data.Count != 1)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

			try
			{
				using (OdbcConnection odbcConn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					odbcConn.Open();
					OdbcCommand odbc = new OdbcCommand
					{
						Connection = odbcConn
					};

					FacileJson<FirBlocchiDb> answer = new FacileJson<FirBlocchiDb>();
					FirBlocchiDb record = new FirBlocchiDb();

					// A missing record answers 404 before any incoming data is applied.
					if (!FirBlocchiDb.Search(ref odbc, id, ref record))
						throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

					// The single incoming GenericJson item is applied to the loaded record through
					// DbUtils.MapField.
					DbUtils.MapField(ref record, value.Data[0]);

					// The check runs after the merge, so a patch that changes blo_blocco is
					// refused with 400.
					if (record.blo_blocco != id)
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

					// FA DA SE
					record.blo_blocco = (record.blo_blocco ?? string.Empty).Trim();
					record.blo_descrizione = (record.blo_descrizione ?? string.Empty).Trim();

					if (string.IsNullOrWhiteSpace(record.blo_blocco))
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
					if (string.IsNullOrWhiteSpace(record.blo_descrizione))
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

					object sysIdW = null;
					// The update reuses the command that was opened for the lookup.
					DbUtils.SqlWrite(ref odbc, FirBlocchiDb.Write, DbMessage.DB_UPDATE, ref record, ref sysIdW);

					if (answer.Data == null)
						answer.Data = new List<FirBlocchiDb>();
					answer.Data.Add(record);
					answer.RecordsTotal++;

					odbcConn.Close();
					return answer;
				}
			}
			catch (RsaException exResp)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exResp.GetError(), exResp.Message, exResp.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (OdbcException exOdbc)
			{
				int Error = 0;
				if (exOdbc.Errors.Count > 0)
					Error = exOdbc.Errors[0].NativeError;
				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Error, exOdbc.Message, exOdbc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n"); // ERROR
				throw;
			}

			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}
		#endregion

		#region DELETE
		/// <summary>
		/// With a void return, success gives an empty response body.
		/// </summary>
		[HttpDelete]
		[Route("api/fir/fir-blocchi/delete/{id}")]
		public void Delete(string id)
		{
			try
			{
				using (OdbcConnection odbcConn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					odbcConn.Open();
					OdbcCommand odbc = new OdbcCommand
					{
						Connection = odbcConn
					};

					FirBlocchiDb record = new FirBlocchiDb();

					// A missing record answers 404 before any delete is attempted.
					if (!FirBlocchiDb.Search(ref odbc, id, ref record))
						throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

					object sysIdW = null;
					DbUtils.SqlWrite(ref odbc, FirBlocchiDb.Write, DbMessage.DB_DELETE, ref record, ref sysIdW);
				}
			}
			catch (RsaException exResp)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exResp.GetError(), exResp.Message, exResp.GetStackTrace());
				// An RsaException carrying CancelErr answers 403; every other RsaException answers
				// 500.
				if (exResp.ErrorCode == RsaException.CancelErr)
					throw CreateHttpResponseException(HttpStatusCode.Forbidden, resp);
				else
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (OdbcException exOdbc)
			{
				int Error = 0;
				if (exOdbc.Errors.Count > 0)
					Error = exOdbc.Errors[0].NativeError;
				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Error, exOdbc.Message, exOdbc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n"); // ERROR
				throw;
			}

			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}
		#endregion

		#region DOWNLOAD
		/// <summary>
		/// Downloads block records for the configured subject from the remote service and upserts
		/// each one into admin.firblocchi. The call is authenticated with two JWTs signed by the
		/// configured client certificate.
		/// </summary>
		[HttpGet]
		[Route("api/fir/fir-blocchi/download")]
		public async Task<FacileJson<FirBlocchiDb>> Download()
		{
			// This check sits outside the try, so whatever it throws does not pass through the
			// catch ladder.
			DbUtils.RentriSetupCheck(Request);

			try
			{
				// The certificate and private key are loaded from the configured file on each
				// call; EphemeralKeySet keeps the private key in memory instead of persisting it.
				var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);

				string alg;
				// The JWT algorithm follows the key type: RS256 for an RSA key, ES256 for an ECC
				// key. Any other key type throws, which the ladder turns into a generic 500.
				if (cert.PublicKey.Oid.FriendlyName == "RSA")
					alg = "RS256";
				else if (cert.PublicKey.Oid.FriendlyName == "ECC")
					alg = "ES256";
				else
					throw new InvalidOperationException("Unsupported key algorithm");

				// Base endpoint; the query string is appended below.
				string api = DbUtils.GetStartupOptions().RentriUrl + "/vidimazione-formulari/v1.0/";

				// step 1 bearer 
				string jti = Guid.NewGuid().ToString();
				// This empty JSON body is never sent with the GET. It only supplies the bytes for
				// the digest and the content type that the signature token covers.
				StringContent content = new StringContent("", Encoding.UTF8, "application/json" /* media type */);
				// Create a JsonWebTokenHandler
				JsonWebTokenHandler token_handler = new JsonWebTokenHandler();

				// Create a SecurityTokenDescriptor
				var token_descriptor = new SecurityTokenDescriptor()
				{
					AdditionalHeaderClaims = new Dictionary<string, object> {
						{ "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } }
					},
					Audience = DbUtils.GetStartupOptions().RentriAud,
					Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
					Claims = new Dictionary<string, object> {
						{ "jti", jti }
					},
					SigningCredentials =
					  alg == "RS256" ?
					  new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) :
					  new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
				};

				// Create a JWT token
				string id_auth = token_handler.CreateToken(token_descriptor);

				// step 2 Sha
				SHA256 hash = SHA256.Create();
				// The digest is the SHA-256 of the empty body bytes, base64-encoded with a
				// "SHA-256=" prefix.
				string digest = "SHA-256=" + Convert.ToBase64String(hash.ComputeHash(await content.ReadAsByteArrayAsync()));

				// step 3 JWT token
				var signed_headers = new Dictionary<string, string>()
				{
					{ "digest", digest },
					{ "content-type", content.Headers.ContentType?.ToString() }
				};
				// The claim is added only after the bearer token has been created. The bearer
				// token therefore lacks signed_headers, while the second token carries it together
				// with the same jti, audience, issuer and x5c header. Because StringContent was
				// given an encoding, the signed content-type includes a charset parameter.
				token_descriptor.Claims.Add("signed_headers", signed_headers);
				string signed_token = token_handler.CreateToken(token_descriptor);

				// Inizializzazioni
				var client = new HttpClient();
				// The headers go on the client's defaults, so the single GET below carries them.
				client.DefaultRequestHeaders.Add("Authorization", "Bearer " + id_auth);
				client.DefaultRequestHeaders.Add("Digest", digest);
				client.DefaultRequestHeaders.Add("Agid-JWT-Signature", signed_token);
				client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

				// parametri
				var parameters = new Dictionary<string, string> { { "identificativo", DbUtils.GetStartupOptions().RentriCertIssuer.Trim() } };
				// ParseQueryString keeps any query already present on the base URL and encodes the
				// trimmed identificativo value when the string is rebuilt.
				var uri = new UriBuilder(api);
				var query = HttpUtility.ParseQueryString(uri.Query);
				foreach (var item in parameters)
				{
					query[item.Key] = item.Value;
				}
				uri.Query = query.ToString();
				string url_api = uri.ToString();

				var response = await client.GetAsync(url_api);

				if (!response.IsSuccessStatusCode)
				{
					// A remote failure is passed on with the remote status and reason phrase; the
					// HttpResponseException clause logs it and rethrows it unchanged.
					throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
				}
				else
				{
					string strJson = await response.Content.ReadAsStringAsync();

					FacileJson<FirBlocchiDb> answer = new FacileJson<FirBlocchiDb>();
					Chilkat.JsonArray jA = new Chilkat.JsonArray();
					// A body that is not a JSON array raises RsaException, which answers 500.
					if (!jA.Load(strJson))
						throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr, 639, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Controller\\Rentri\\Fir\\BlocchiController.cs", "Download");

					// The database connection is opened only after the download and parse have
					// succeeded.
					using (OdbcConnection odbcConn = new OdbcConnection(DbUtils.GetConnectionString()))
					{
						odbcConn.Open();
						OdbcCommand odbc = new OdbcCommand
						{
							Connection = odbcConn
						};
						object id = null;

						int i = 0;
						int iCount = jA.Size;
						while (i < iCount)
						{
							Chilkat.JsonObject jO = jA.ObjectAt(i);

							DbMessage DBMES = DbMessage.DB_INSERT;
							FirBlocchiDb record = new FirBlocchiDb();
							// Search decides the operation: a code that already exists is loaded
							// into record and updated, otherwise the record is inserted. The
							// lookup uses the untrimmed code from the JSON.
							if (FirBlocchiDb.Search(ref odbc, jO.StringOf("codice_blocco"), ref record))
								DBMES = DbMessage.DB_UPDATE;

							record.blo_disattivato = jO.BoolOf("disattivo");
							// Each missing string becomes empty and each present one is trimmed.
							// StringOf is called again for the value after the null test.
							record.blo_identificativo_soggetto = (jO.StringOf("identificativo_soggetto") != null ? jO.StringOf("identificativo_soggetto").Trim() : "");
							record.blo_denominazione_soggetto = (jO.StringOf("denominazione_soggetto") != null ? jO.StringOf("denominazione_soggetto").Trim() : "");
							record.blo_blocco = (jO.StringOf("codice_blocco") != null ? jO.StringOf("codice_blocco").Trim() : "");
							record.blo_descrizione = (jO.StringOf("descrizione") != null ? jO.StringOf("descrizione").Trim() : "");
							record.blo_codice_fiscale_utente = (jO.StringOf("codice_fiscale_utente") != null ? jO.StringOf("codice_fiscale_utente").Trim() : "");

							// A date is assigned only when its key is present, so on an update an
							// absent date keeps the stored value. GetAsDateTime(false) returns the
							// time as UTC rather than local.
							if (jO.StringOf("data_creazione") != null)
							{
								Chilkat.CkDateTime ckDate = new Chilkat.CkDateTime();
								jO.DateOf("data_creazione", ckDate);
								record.blo_data_creazione = ckDate.GetAsDateTime(false);
							}
							record.blo_numero_fir_vidimati = jO.IntOf("numero_fir_vidimati");
							if (jO.StringOf("data_ultimo_utilizzo") != null)
							{
								Chilkat.CkDateTime ckDate = new Chilkat.CkDateTime();
								jO.DateOf("data_ultimo_utilizzo", ckDate);
								record.blo_data_ultimo_utilizzo = ckDate.GetAsDateTime(false);
							}
							record.blo_num_iscrizione_sito = (jO.StringOf("num_iscr_sito") != null ? jO.StringOf("num_iscr_sito").Trim() : "");
							record.blo_indirizzo = (jO.StringOf("indirizzo") != null ? jO.StringOf("indirizzo").Trim() : "");
							record.blo_civico = (jO.StringOf("civico") != null ? jO.StringOf("civico").Trim() : "");
							record.blo_comune_id = (jO.StringOf("comune_id") != null ? jO.StringOf("comune_id").Trim() : "");

							// Entries without a code are neither written nor returned. An empty
							// description falls back to the code, e.g. codice_blocco "B1" with
							// descrizione "" is stored with description "B1".
							if (!string.IsNullOrWhiteSpace(record.blo_blocco))
							{
								if (string.IsNullOrWhiteSpace(record.blo_descrizione))
									record.blo_descrizione = record.blo_blocco;
								DbUtils.SqlWrite(ref odbc, FirBlocchiDb.Write, DBMES, ref record, ref id);

								// The answer lists only the records written, each after its insert
								// or update.
								if (answer.Data == null)
									answer.Data = new List<FirBlocchiDb>();
								answer.Data.Add(record);
								answer.RecordsTotal++;
							}

							++i;
						}

						odbcConn.Close();
					}

					return answer;
				}
			}
			catch (RsaException exResp)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exResp.GetError(), exResp.Message, exResp.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (OdbcException exOdbc)
			{
				int Error = 0;
				if (exOdbc.Errors.Count > 0)
					Error = exOdbc.Errors[0].NativeError;
				RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Error, exOdbc.Message, exOdbc.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n"); // ERROR
				throw;
			}

			catch (Exception ex)
			{
				RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
		}
		#endregion
	}
}
