/*
 * Exposes the admin.zone table over HTTP through Web API actions that each open their own ODBC
 * connection, run SQL passed through DbUtils.QueryAdapt, and return ZoneDb rows wrapped in a
 * FacileJson envelope whose Data list is created on the first row and whose RecordsTotal is bumped
 * once per item. Rows are mapped by DbUtils.SqlRead, single records are located through
 * ZoneDb.Search, and writes go through DbUtils.SqlWrite with ZoneDb.Write and a DbMessage that
 * selects insert, bulk insert, update or delete. Write actions check the body before touching the
 * database: non-null, Data non-null, and Data.Count equal to RecordsTotal. Failures become
 * HttpResponseException, mostly with an RsaResponse payload and status 500, while
 * HttpResponseExceptions raised inside a try are logged and rethrown unchanged so their own status
 * survives.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
	/// <summary>
	/// Lets any origin, header and method call every action of this controller.
	/// </summary>
	[EnableCors(origins: "*", headers: "*", methods: "*")]
	public class ZoneController : RsaApiController
	{
		/// <summary>
		/// Proposes the next free zone code: one more than the highest zon_codice in the table, so
		/// a maximum of 7 yields 8 and an empty table yields 1 through COALESCE. Only zon_codice is
		/// filled in the returned element.
		/// </summary>
		[HttpGet]
		public FacileJson<ZoneDb> Blank()
		{
			try
			{
				using (var cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();

					OdbcCommand cm = new OdbcCommand
					{
						Connection = cn
					};

					FacileJson<ZoneDb> result = new FacileJson<ZoneDb>();

					// The aggregate is aliased as codice because the read below looks the column
					// up by that name, and MAX without GROUP BY yields exactly one row, so Data
					// ends up holding a single element.
					cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(zon_codice),0) as codice FROM admin.zone");

					var reader = cm.ExecuteReader();


					while (reader.Read())
					{
						var elem = new ZoneDb();

						elem.zon_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice"));

						// Data stays null until a row is read, so a query with no rows returns an
						// envelope with null Data and RecordsTotal 0; the same pattern recurs in
						// every read loop below.
						if (result.Data == null) result.Data = new List<ZoneDb>();
						result.Data.Add(elem);
						result.RecordsTotal++;
					}

					reader.Close();
					cn.Close();

					return result;
				}
			}
			catch (RsaException rsaEx)
			{
				// RsaException supplies its own error code and stack trace through GetError and
				// GetStackTrace, which go into the RsaResponse body of the 500 reply.
				var error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
			catch (OdbcException odbcEx)
			{
				int error = 0;

				// Only the native code of the first ODBC error is reported, and 0 is sent when the
				// Errors collection is empty.
				if (odbcEx.Errors.Count > 0) error = odbcEx.Errors[0].NativeError;

				var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbcEx.Message, odbcEx.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
			catch (HttpResponseException htEx)
			{
				// This catch precedes the Exception catch so that an HttpResponseException thrown
				// inside the try, such as a 400 or 404, is logged and rethrown as is instead of
				// being rewrapped as a generic 500.
				Log.Error("Generata HttpResponseException non gestita : " + htEx.GetType().FullName + ": " + htEx.Message + "\n" + htEx.StackTrace + "\n\n");

				throw;
			}
			catch (Exception exc)
			{
				var error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
		}

		/// <summary>
		/// Returns every zone with a positive code and zon_deleted equal to 0, ordered as the
		/// database returns them. Each element goes through DbUtils.Initialize before SqlRead, a
		/// step the other read actions skip.
		/// </summary>
		[HttpGet]
		public FacileJson<ZoneDb> Attive()
		{
			try
			{
				using (var cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();

					OdbcCommand cm = new OdbcCommand
					{
						Connection = cn
					};

					FacileJson<ZoneDb> result = new FacileJson<ZoneDb>();

					cm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.zone WHERE zon_codice > 0 AND zon_deleted = 0");

					var reader = cm.ExecuteReader();

					while (reader.Read())
					{
						var elem = new ZoneDb();

						DbUtils.Initialize<ZoneDb>(ref elem);

						DbUtils.SqlRead(ref reader, ref elem);

						if (result.Data == null) result.Data = new List<ZoneDb>();
						result.Data.Add(elem);
						result.RecordsTotal++;
					}

					reader.Close();
					cn.Close();

					return result;
				}
			}
			catch (RsaException rsaEx)
			{
				// Error replies here differ from the other actions: an ErrorJson<int> is
				// serialized to a JSON string and sent as the body instead of an RsaResponse.
				ErrorJson<int> response = new ErrorJson<int>();
				response.Description = rsaEx.Message;
				response.Errors = new List<int>();
				response.Errors.Add(rsaEx.GetError());

				string str = JsonConvert.SerializeObject(response);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, str);
			}
			catch (OdbcException odbcEx)
			{
				ErrorJson<int> response = new ErrorJson<int>();
				response.Description = odbcEx.Message + " " + odbcEx.StackTrace;
				response.Errors = new List<int>();
				// Collects the native code of every ODBC error, not only the first as the other
				// actions do.
				for (int k = 0; k < odbcEx.Errors.Count; k++)
					response.Errors.Add(odbcEx.Errors[k].NativeError);

				string str = JsonConvert.SerializeObject(response);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, str);
			}
			catch (HttpResponseException htEx)
			{
				Log.Error("Generata HttpResponseException non gestita : " + htEx.GetType().FullName + ": " + htEx.Message + "\n" + htEx.StackTrace + "\n\n");
				throw;
			}
			catch (Exception exc)
			{
				ErrorJson<int> response = new ErrorJson<int>();
				// For a generic failure the message and stack trace go into Description and Errors
				// is left unset.
				response.Description = exc.Message + " " + exc.StackTrace;

				string str = JsonConvert.SerializeObject(response);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, str);
			}
		}

		/// <summary>
		/// Paged, searchable, filterable list of zones with a positive code. filter is raw SQL
		/// appended inside the WHERE clause, search is matched with LIKE against description and
		/// code, and inlinecount asks for the total number of matching rows instead of the page
		/// size.
		/// </summary>
		[Route("api/zone/get")]
		[HttpGet]
		public FacileJson<ZoneDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
		{
			try
			{
				// filter is inserted verbatim into both queries, so it first goes through
				// SqlDangerCheck; a hit throws an RsaException that the catch below turns into a
				// 500 carrying ReservedWordsErr.
				if (filter.SqlDangerCheck())
					throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
				using (var cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					FacileJson<ZoneDb> result = new FacileJson<ZoneDb>();

					cn.Open();

					OdbcCommand cm = new OdbcCommand { Connection = cn };

					// The search text is upper-cased, matching the ToUpper that Post, Put and
					// Patch apply before writing, and quoted by SqlQuote. No wildcards are added
					// here, so the text is used as the LIKE pattern as given.
					string cerca = (string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote());

					string query;
					long count = 0;

					// The count query repeats the same WHERE clause without ORDER BY or paging, so
					// count is the number of all matching rows, not only the rows of the requested
					// page.
					if (inlinecount)
					{
						query = "SELECT COUNT(*) FROM admin.zone";
						if (string.IsNullOrWhiteSpace(filter))
							query += " WHERE zon_codice > 0";
						else
							query += " WHERE zon_codice > 0 AND (" + filter + ")";
						if (!string.IsNullOrWhiteSpace(search))
							query += " AND (zon_desc LIKE " + cerca + " OR TRIM(CAST(zon_codice AS VARCHAR(15))) LIKE " + cerca + ")";
						cm.CommandText = DbUtils.QueryAdapt(query);
						count = Convert.ToInt64(cm.ExecuteScalar());
					}

					query = "SELECT * FROM admin.zone";
					if (string.IsNullOrWhiteSpace(filter))
						query += " WHERE zon_codice > 0";
					else
						query += " WHERE zon_codice > 0 AND (" + filter + ")";
					if (!string.IsNullOrWhiteSpace(search))
						query += " AND (zon_desc LIKE " + cerca + " OR TRIM(CAST(zon_codice AS VARCHAR(15))) LIKE " + cerca + ")";
					// A caller-supplied orderby is used only when made solely of word characters,
					// whitespace, commas and dots; "zon_desc DESC" is accepted, while "zon_desc;"
					// falls back to ordering by zon_codice.
					if (string.IsNullOrWhiteSpace(orderby) || !Regex.IsMatch(orderby, @"^[\w\s,\.]+$"))
						query += " ORDER BY zon_codice";
					else
						query += " ORDER BY " + orderby;
					// Only the list query receives top and skip; the count query above was adapted
					// without them.
					cm.CommandText = DbUtils.QueryAdapt(query, top, skip);

					var reader = cm.ExecuteReader();

					while (reader.Read())
					{
						var elem = new ZoneDb();

						DbUtils.SqlRead(ref reader, ref elem);

						if (result.Data == null) result.Data = new List<ZoneDb>();
						result.Data.Add(elem);
						result.RecordsTotal++;
					}

					reader.Close();
					cn.Close();

					// Without inlinecount, RecordsTotal is left as the number of rows in this
					// page.
					if (inlinecount) result.RecordsTotal = count;

					return result;
				}
			}
			catch (RsaException rsaEx)
			{
				var error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
			catch (OdbcException odbcEx)
			{
				int error = 0;

				if (odbcEx.Errors.Count > 0) error = odbcEx.Errors[0].NativeError;

				var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbcEx.Message, odbcEx.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
			catch (HttpResponseException htEx)
			{
				Log.Error("Generata HttpResponseException non gestita : " + htEx.GetType().FullName + ": " + htEx.Message + "\n" + htEx.StackTrace + "\n\n");

				throw;
			}
			catch (Exception exc)
			{
				var error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
		}

		//cerca il singolo codice
		[Route("api/zone/get/{codice}")]
		[HttpGet]
		public FacileJson<ZoneDb> Get(int codice)
		{
			try
			{
				// Unlike the other actions, Get opens no connection itself and hands ZoneDb.Search
				// a null command by reference. When no zone has that code, no error is raised and
				// the envelope comes back with null Data and RecordsTotal 0.
				FacileJson<ZoneDb> result = new FacileJson<ZoneDb>();

				//inizio le operazioni sul database

				var elem = new ZoneDb();

				OdbcCommand cm = null;

				if (ZoneDb.Search(ref cm, codice, ref elem))
				{
					if (result.Data == null) result.Data = new List<ZoneDb>();
					result.Data.Add(elem);
					result.RecordsTotal++;
				}

				return result;
			}
			catch (RsaException rsaEx)
			{
				var error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
			catch (OdbcException odbcEx)
			{
				int error = 0;

				if (odbcEx.Errors.Count > 0) error = odbcEx.Errors[0].NativeError;

				var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbcEx.Message, odbcEx.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
			catch (HttpResponseException htEx)
			{
				Log.Error("Generata HttpResponseException non gestita : " + htEx.GetType().FullName + ": " + htEx.Message + "\n" + htEx.StackTrace + "\n\n");

				throw;
			}
			catch (Exception exc)
			{
				var error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
		}

		/// <summary>
		/// The four routes let limit, offset and the date be given as successive path segments,
		/// each one optional in turn. Unlike GetList, no zon_codice &gt; 0 or zon_deleted filter is
		/// applied.
		/// </summary>
		[Route("api/zone/getforsync")]
		[Route("api/zone/getforsync/{limit}")]
		[Route("api/zone/getforsync/{limit}/{offset}")]
		[Route("api/zone/getforsync/{limit}/{offset}/{data}")]
		[HttpGet]
		public FacileJson<ZoneDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
		{
			try
			{
				using (var cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();

					OdbcCommand cm = new OdbcCommand
					{
						Connection = cn
					};

					FacileJson<ZoneDb> result = new FacileJson<ZoneDb>();

					if (data != null)
					{
						// With a date, only rows whose zon_last_update is at or after it are
						// returned, ordered by that timestamp; the date is bound as the single
						// positional ODBC parameter marked by the question mark.
						cm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.zone WHERE zon_last_update >= ? ORDER BY zon_last_update", limit, offset);
						// Parameters are cleared before binding so the command carries exactly the
						// parameters its text expects: one with a date, none without.
						cm.Parameters.Clear();
						cm.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
					}
					else
					{
						cm.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.zone ORDER BY zon_codice", limit, offset);
						cm.Parameters.Clear();
					}

					var reader = cm.ExecuteReader();


					while (reader.Read())
					{
						var elem = new ZoneDb();

						DbUtils.SqlRead(ref reader, ref elem);

						if (result.Data == null) result.Data = new List<ZoneDb>();
						result.Data.Add(elem);
						result.RecordsTotal++;
					}

					reader.Close();
					cn.Close();
					return result;
				}
			}
			catch (RsaException rsaEx)
			{
				var error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
			catch (OdbcException odbcEx)
			{
				int error = 0;

				if (odbcEx.Errors.Count > 0) error = odbcEx.Errors[0].NativeError;

				var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbcEx.Message, odbcEx.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
			catch (HttpResponseException htEx)
			{
				Log.Error("Generata HttpResponseException non gestita : " + htEx.GetType().FullName + ": " + htEx.Message + "\n" + htEx.StackTrace + "\n\n");

				throw;
			}
			catch (Exception exc)
			{
				var error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);

			}
		}


		/// <summary>
		/// Receives zone rows from a sync source and inserts each with DB_BULK_INS, keeping the
		/// zon_codice supplied by the caller. Each record is written under its own try, so one
		/// failure does not stop the rest, and the reply holds one TableSync per input item in
		/// input order, with ex set only for items that failed.
		/// </summary>
		[Route("api/zone/postfromsync")]
		[HttpPost]
		public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<ZoneDb> value)
		{
			if (value == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}

			if (value.Data == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			}


			// RecordsTotal must agree with the list actually sent; for example, three items with
			// RecordsTotal 2 gives 400. These checks run before the try, so their exceptions reach
			// the client without being logged.
			if (value.Data.Count != value.RecordsTotal)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			}

			try
			{
				using (var cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();


					OdbcCommand cm = new OdbcCommand
					{
						Connection = cn
					};

					FacileJson<TableSync> result = new FacileJson<TableSync>();

					foreach (var item in value.Data)
					{
						var elem = item;

						TableSync t = new TableSync();
						// The input code is copied first so the result entry identifies the record
						// even when the write fails.
						t.codice = elem.zon_codice;

						try
						{
							//qui scrivere i dati ricevuti --------
							object outError = null;
							DbUtils.SqlWrite(ref cm, ZoneDb.Write, DbMessage.DB_BULK_INS, ref elem, ref outError);

						}
						catch (RsaException rsaEx)
						{
							t.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());
						}
						catch (OdbcException odbcEx)
						{
							int error = 0;

							if (odbcEx.Errors.Count > 0) error = odbcEx.Errors[0].NativeError;

							t.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbcEx.Message, odbcEx.StackTrace);

						}
						catch (Exception exc)
						{
							t.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);

						}
						finally
						{
							// Adding the entry in finally guarantees that every input item gets a
							// result entry, whether its write succeeded or failed.
							if (result.Data == null) result.Data = new List<TableSync>();
							result.Data.Add(t);
							result.RecordsTotal++;

						}

					}

					cn.Close();
					return result;
				}
			}
			catch (RsaException rsaEx)
			{
				var error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
			catch (OdbcException odbcEx)
			{
				int error = 0;

				if (odbcEx.Errors.Count > 0) error = odbcEx.Errors[0].NativeError;

				var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbcEx.Message, odbcEx.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
			catch (HttpResponseException htEx)
			{
				Log.Error("Generata HttpResponseException non gestita : " + htEx.GetType().FullName + ": " + htEx.Message + "\n" + htEx.StackTrace + "\n\n");

				throw;
			}
			catch (Exception exc)
			{
				var error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
		}

		/// <summary>
		/// aggiunta dati alla tabella
		/// </summary>
		/// <param name="value">in input ZoneDb</param>
		/// <returns>FacileJson<ZoneDb></returns>
		/// 
		public FacileJson<ZoneDb> Post([FromBody] FacileJson<ZoneDb> value)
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
				using (var cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();


					OdbcCommand cm = new OdbcCommand
					{
						Connection = cn
					};

					FacileJson<ZoneDb> result = new FacileJson<ZoneDb>();

					// The current highest code is read once; each inserted item then takes the
					// next number, so with a maximum of 7 three items get 8, 9 and 10, and any
					// zon_codice sent by the client is overwritten.
					cm.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(zon_codice),0) FROM admin.zone");
					long lastId = Convert.ToInt64(cm.ExecuteScalar());


					foreach (var item in value.Data)
					{
						//qui scrivere i dati ricevuti --------
						object outError = null;
						var elem = item;
						// ExecuteScalar gives a long, which is narrowed to int to fit zon_codice.
						elem.zon_codice = 1 + (int)lastId;
						// Text fields are trimmed and upper-cased before the insert, so stored
						// values differ from the input when it had spaces or lower case.
						DbUtils.Trim(ref elem);
						DbUtils.ToUpper(ref elem);
						DbUtils.SqlWrite(ref cm, ZoneDb.Write, DbMessage.DB_INSERT, ref elem, ref outError);

						// lastId advances to the code just written, keeping the numbers
						// consecutive within this request.
						lastId = elem.zon_codice;

						//qui rilettura dei dati scritti (modifiche lato server) e loro messa in result ---------

						if (ZoneDb.Search(ref cm, elem.zon_codice, ref elem))
						{
							// Only items that ZoneDb.Search finds again after the insert are
							// returned, refreshed with the values as stored, so RecordsTotal can
							// be lower than the number of items sent.
							if (result.Data == null) result.Data = new List<ZoneDb>();
							result.Data.Add(elem);
							result.RecordsTotal++;
						}
					}


					cn.Close();

					return result;
				}
			}
			catch (RsaException rsaEx)
			{
				var error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
			catch (OdbcException odbcEx)
			{
				int error = 0;

				if (odbcEx.Errors.Count > 0) error = odbcEx.Errors[0].NativeError;

				var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbcEx.Message, odbcEx.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
			catch (HttpResponseException htEx)
			{
				Log.Error("Generata HttpResponseException non gestita : " + htEx.GetType().FullName + ": " + htEx.Message + "\n" + htEx.StackTrace + "\n\n");

				throw;
			}
			catch (Exception exc)
			{
				var error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
		}


		/// <summary>
		/// rimpiazza l'istanza specificata
		/// </summary>
		/// <param name="id">id di ricerca (campo PK)</param>
		/// <param name="value">valore dell'elemento da rimpiazzare</param>
		/// <returns>FacileJson<ZoneDb></returns>
		public FacileJson<ZoneDb> Put(int id, [FromBody] FacileJson<ZoneDb> value)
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

			// Put replaces exactly one record; an empty list or more than one item gives 400.
			if (value.Data.Count != 1)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
			}

			try
			{
				using (var cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					var elem = value.Data[0];

					// The code in the body must equal the route id. This check sits inside the
					// try, so its 400 passes through the HttpResponseException catch and is logged
					// before being rethrown.
					if (elem.zon_codice != id)
					{
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
					}

					cn.Open();


					OdbcCommand cm = new OdbcCommand
					{
						Connection = cn
					};

					DbUtils.Trim(ref elem);
					DbUtils.ToUpper(ref elem);
					object outError = null;
					// The update uses the trimmed and upper-cased element, and the reply echoes
					// that same element without reading it back from the database, unlike Post.
					DbUtils.SqlWrite(ref cm, ZoneDb.Write, DbMessage.DB_UPDATE, ref elem, ref outError);

					FacileJson<ZoneDb> result = new FacileJson<ZoneDb>();

					if (result.Data == null) result.Data = new List<ZoneDb>();
					result.Data.Add(elem);
					result.RecordsTotal++;

					cn.Close();

					return result;
				}
			}
			catch (RsaException rsaEx)
			{
				var error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
			catch (OdbcException odbcEx)
			{
				int error = 0;

				if (odbcEx.Errors.Count > 0) error = odbcEx.Errors[0].NativeError;

				var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbcEx.Message, odbcEx.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
			catch (HttpResponseException htEx)
			{
				Log.Error("Generata HttpResponseException non gestita : " + htEx.GetType().FullName + ": " + htEx.Message + "\n" + htEx.StackTrace + "\n\n");

				throw;
			}
			catch (Exception exc)
			{
				var error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
		}

		/// <summary>
		/// Updates one zone from a loosely typed GenericJson body. The stored record is loaded
		/// first, giving 404 if absent, then DbUtils.MapField applies the single body item to it,
		/// and the result is trimmed, upper-cased, written with DB_UPDATE and echoed back.
		/// </summary>
		public FacileJson<ZoneDb> Patch(int id, [FromBody] GenericJson value)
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

			try
			{
				using (var cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();


					OdbcCommand cm = new OdbcCommand
					{
						Connection = cn
					};

					FacileJson<ZoneDb> result = new FacileJson<ZoneDb>();

					ZoneDb item = new ZoneDb();
					// Loading the existing row first gives a 404 for an unknown id and provides
					// the base record that MapField then changes.
					if (!ZoneDb.Search(ref cm, id, ref item))
						throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

					DbUtils.MapField(ref item, value.Data[0]);

					// Checked after MapField, so a body that changes zon_codice away from the
					// route id is rejected with 400.
					if (item.zon_codice != id)
					{
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
					}

					DbUtils.Trim(ref item);
					DbUtils.ToUpper(ref item);
					object outError = null;
					DbUtils.SqlWrite(ref cm, ZoneDb.Write, DbMessage.DB_UPDATE, ref item, ref outError);

					if (result.Data == null) result.Data = new List<ZoneDb>();
					result.Data.Add(item);
					result.RecordsTotal++;

					cn.Close();

					return result;
				}
			}
			catch (RsaException rsaEx)
			{
				var error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
			catch (OdbcException odbcEx)
			{
				int error = 0;

				if (odbcEx.Errors.Count > 0) error = odbcEx.Errors[0].NativeError;

				var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbcEx.Message, odbcEx.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
			catch (HttpResponseException htEx)
			{
				Log.Error("Generata HttpResponseException non gestita : " + htEx.GetType().FullName + ": " + htEx.Message + "\n" + htEx.StackTrace + "\n\n");

				throw;
			}
			catch (Exception exc)
			{
				var error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
		}

		/// <summary>
		/// Deletes the zone with the given code, answering 404 if ZoneDb.Search cannot find it. The
		/// found record, not just the id, is passed to SqlWrite with DB_DELETE.
		/// </summary>
		public void Delete(int id)
		{
			try
			{
				using (var cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();


					OdbcCommand cm = new OdbcCommand
					{
						Connection = cn
					};

					ZoneDb item = new ZoneDb();
					if (!ZoneDb.Search(ref cm, id, ref item))
						throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");


					object outError = null;
					DbUtils.SqlWrite(ref cm, ZoneDb.Write, DbMessage.DB_DELETE, ref item, ref outError);
					cn.Close();
				}
			}
			catch (RsaException rsaEx)
			{
				RsaResponse error;

				// An RsaException carrying CancelErr becomes 403 Forbidden, while any other
				// RsaException becomes 500; both carry the same RsaResponse body.
				if (rsaEx.ErrorCode == RsaException.CancelErr)
				{
					error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());

					throw CreateHttpResponseException(HttpStatusCode.Forbidden, error);
				}

				error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaEx.GetError(), rsaEx.Message, rsaEx.GetStackTrace());

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
			catch (OdbcException odbcEx)
			{
				int error = 0;

				if (odbcEx.Errors.Count > 0) error = odbcEx.Errors[0].NativeError;

				var rr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbcEx.Message, odbcEx.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
			catch (HttpResponseException htEx)
			{
				Log.Error("Generata HttpResponseException non gestita : " + htEx.GetType().FullName + ": " + htEx.Message + "\n" + htEx.StackTrace + "\n\n");

				throw;
			}
			catch (Exception exc)
			{
				var error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);

				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
			}
		}
	}
}
