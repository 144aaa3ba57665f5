/*
 * Serves HTTP endpoints over the admin.tipi_respingimento table: a blank template record, a
 * filtered and paged list, lookup by id, incremental reads and bulk writes for synchronisation,
 * and insert, full update, partial update and delete. Read paths open an ODBC connection, build
 * SQL text, pass it through DbUtils.QueryAdapt and map each reader row into a TipiRespingimentoDb
 * with DbUtils.SqlRead. Write paths go through DbUtils.SqlWrite with TipiRespingimentoDb.Write and
 * a DbMessage value that selects the operation. Each endpoint except Delete returns a FacileJson
 * envelope whose Data list is created on first use and whose RecordsTotal counts its entries.
 * Failures become RsaResponse payloads inside HTTP error responses, while HttpResponseExceptions
 * raised inside the try blocks are logged and rethrown unchanged.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri.Codifiche;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller.Rentri.Codifiche
{
	/// <summary>
	/// Allows cross-origin calls from any origin, with any header and any method; every route below
	/// is an absolute attribute route under api/rentri/codifiche/tipi-respingimento.
	/// </summary>
	[EnableCors(origins: "*", headers: "*", methods: "*")]
    public class TipiRespingimentoController : RsaApiController {

        /// <summary>
        /// Returns one default-constructed TipiRespingimentoDb with RecordsTotal 1 and opens no
        /// connection, so the caller receives the default field values of a new record in the same
        /// envelope the other endpoints use.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/codifiche/tipi-respingimento/blank")]
        public FacileJson<TipiRespingimentoDb> Blank()
        {
            try {

                FacileJson<TipiRespingimentoDb> jsonresult = new FacileJson<TipiRespingimentoDb>();
                TipiRespingimentoDb temprow = new TipiRespingimentoDb();

                // The list is created on first use; the same lazy pattern recurs in every
                // result-building loop below, so a result with no rows can carry a null Data.
                if (jsonresult.Data == null)
                    jsonresult.Data = new List<TipiRespingimentoDb>();
                jsonresult.Data.Add(temprow);
                jsonresult.RecordsTotal += 1;
                return jsonresult;
            }
            catch (RsaException rex) {
                // Application errors keep their own code and stack text from GetError and
                // GetStackTrace and are reported as 500.
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rex.GetError(), msg: rex.Message, stack: rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException oex) {
                // Takes the driver's native error code from the first ODBC error record, or 0 when
                // the exception carries no error records, so the response always has a numeric
                // code.
                int odbcErrCode = 0;
                if (oex.Errors.Count > 0)
                    odbcErrCode = oex.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: odbcErrCode, msg: oex.Message, stack: oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
            catch (HttpResponseException hex) {
				// This catch sits before the generic Exception catch, so responses built on
				// purpose inside the try, such as 400 or 404, are logged and rethrown with their
				// status intact instead of being rewrapped as 500.
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
			}
            catch (Exception ex) {
                // Any other exception is reported with error code 0 and the GENERIC_EXCEPTION
                // type.
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex.Message, stack: ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }


        // CRUD STANDARD //

        // GET (lista+filtri)
        [Route("api/rentri/codifiche/tipi-respingimento/get")]
		public FacileJson<TipiRespingimentoDb> GetList(int top = 0, int skip = 0, string orderby = "", string search="", string filter = "", bool inlinecount = false)
		{
            try {
                // The filter string is appended verbatim as a SQL condition in both queries below,
                // so it is first passed to SqlDangerCheck; a hit throws RsaException with the
                // reserved-words message and code.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);

                // GetConnectionString(0) selects the connection for every connection opened in
                // this controller; the using block disposes it even when an exception leaves
                // early.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
	                FacileJson<TipiRespingimentoDb> jsonresult = new FacileJson<TipiRespingimentoDb>();
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

					// An empty or whitespace search gives an empty searchsql, which skips the LIKE
					// clause in both queries; otherwise the term is upper-cased and quoted by
					// SqlQuote and compared against UPPER(trs_name) and UPPER(trs_code), so the
					// match ignores case.
					string searchsql = String.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);

					// conto totale se richiesto //
					long inlinecountValue = 0;
					// The total is counted with the same WHERE conditions as the page query but
					// without ORDER BY, and QueryAdapt receives 0 and 0 here rather than the
					// caller's top and skip.
					if (inlinecount == true) {
						string sql1 = "SELECT COUNT(*) FROM admin.tipi_respingimento";
						// Rows with trs_id 0 are always excluded, and a caller filter is wrapped
						// in parentheses before being ANDed, so an OR inside the filter cannot
						// widen the result past that exclusion.
						if (String.IsNullOrWhiteSpace(filter))
							sql1 += " WHERE trs_id <> 0";
						else
							sql1 += " WHERE trs_id <> 0 AND (" + filter + ")";
						if (!String.IsNullOrWhiteSpace (searchsql))
							sql1 += " AND (UPPER(trs_name) LIKE " + searchsql + " OR UPPER(trs_code) LIKE " + searchsql + ")";						
						cmd.CommandText = DbUtils.QueryAdapt(sql1, 0, 0);
						// Convert.ToInt64 accepts whichever numeric type the driver returns for
						// COUNT(*).
						inlinecountValue = Convert.ToInt64(cmd.ExecuteScalar());
					}

					string sql = "SELECT * FROM admin.tipi_respingimento";
					if (String.IsNullOrWhiteSpace(filter))
						sql += " WHERE trs_id <> 0";
					else
						sql += " WHERE trs_id <> 0 AND (" + filter + ")";
					if (!String.IsNullOrWhiteSpace (searchsql))
						sql += " AND (UPPER(trs_name) LIKE " + searchsql + " OR UPPER(trs_code) LIKE " + searchsql + ")";
					// Ordering defaults to trs_id; a caller value is concatenated only after
					// IsValidOrderBy accepts it, otherwise the request fails with 400.
					if (String.IsNullOrWhiteSpace(orderby))
						sql += " ORDER BY trs_id";
					else if (IsValidOrderBy(orderby))
						sql += " ORDER BY " + orderby;
					else
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");

					// The page query gets the caller's top and skip, both 0 when omitted from the
					// query string.
					cmd.CommandText = DbUtils.QueryAdapt(sql, top, skip);
					OdbcDataReader odr = cmd.ExecuteReader();

					while (odr.Read()) {
		                TipiRespingimentoDb temprow = new TipiRespingimentoDb();
		                // SqlRead fills a fresh record from the current reader row, so each list
		                // entry is built separately.
		                DbUtils.SqlRead<TipiRespingimentoDb>(ref odr, ref temprow, null, false);
		                if (jsonresult.Data == null)
		                    jsonresult.Data = new List<TipiRespingimentoDb>();
		                jsonresult.Data.Add(temprow);
		                jsonresult.RecordsTotal += 1;
	                }
	                odr.Close();
                    conn.Close();
					// Without inlinecount, RecordsTotal is the number of rows read; with it, the
					// earlier count replaces that. Example: a page of 10 rows out of 25 matching
					// rows gives RecordsTotal 10 without inlinecount and 25 with it.
					if (inlinecount == true)
						jsonresult.RecordsTotal = inlinecountValue;

                    return jsonresult;
                }
			}
            catch (RsaException rex) {
                // A reserved-word hit from SqlDangerCheck arrives here as an RsaException and is
                // therefore reported as 500, not 400.
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rex.GetError(), msg: rex.Message, stack: rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException oex) {
                int odbcErrCode = 0;
                if (oex.Errors.Count > 0)
                    odbcErrCode = oex.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: odbcErrCode, msg: oex.Message, stack: oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
            catch (HttpResponseException hex) {
				// The 400 raised for an invalid orderby passes through here unchanged.
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
			}
            catch (Exception ex) {
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex.Message, stack: ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }

        /// <summary>
        /// Accepts a comma-separated list of column names made of letters, digits, underscores and
        /// dots, each optionally followed by ASC or DESC in any case, with free whitespace around
        /// them. Example: "trs_code desc, trs_id" matches, while "trs_id; x" and "trs_id ASC DESC"
        /// do not, because the semicolon and the second direction fall outside the pattern.
        /// </summary>
        private static bool IsValidOrderBy(string orderby)
        {
            return Regex.IsMatch(orderby, @"^\s*[A-Za-z0-9_.]+(\s+(ASC|DESC))?(\s*,\s*[A-Za-z0-9_.]+(\s+(ASC|DESC))?)*\s*$", RegexOptions.IgnoreCase);
        }

        // GET (record+codice)
        [HttpGet]
        [Route("api/rentri/codifiche/tipi-respingimento/get/{codice}")]
		public FacileJson<TipiRespingimentoDb> Get(int codice)
		{
            try {

                FacileJson<TipiRespingimentoDb> jsonresult = new FacileJson<TipiRespingimentoDb>();
                TipiRespingimentoDb temprow = new TipiRespingimentoDb();
                OdbcCommand cmd = null;
				// Search is given a null command and fills temprow when it finds the id; when it
				// returns false nothing is added and RecordsTotal is not incremented, so an
				// unknown id still answers 200 with no record, unlike Patch and Delete which
				// answer 404.
				if (TipiRespingimentoDb.Search(ref cmd, codice, ref temprow, false)) {
					if (jsonresult.Data == null)
						jsonresult.Data = new List<TipiRespingimentoDb>();
					jsonresult.Data.Add(temprow);
					jsonresult.RecordsTotal += 1;
				}
                return jsonresult;
			}
            catch (RsaException rex) {
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rex.GetError(), msg: rex.Message, stack: rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException oex) {
                int odbcErrCode = 0;
                if (oex.Errors.Count > 0)
                    odbcErrCode = oex.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: odbcErrCode, msg: oex.Message, stack: oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
            catch (HttpResponseException hex) {
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
			}
            catch (Exception ex) {
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex.Message, stack: ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }

        // GET (lista per sync)
        [HttpGet]
		[Route("api/rentri/codifiche/tipi-respingimento/getforsync")]
		[Route("api/rentri/codifiche/tipi-respingimento/getforsync/{limit}")]
		[Route("api/rentri/codifiche/tipi-respingimento/getforsync/{limit}/{offset}")]
		[Route("api/rentri/codifiche/tipi-respingimento/getforsync/{limit}/{offset}/{data}")]
		public FacileJson<TipiRespingimentoDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
		{
            // The four routes take limit, offset and data as successive path segments, so a date
            // in the path needs limit and offset segments before it; omitted values keep the
            // defaults 0, 0 and null.
            try {

                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
	                FacileJson<TipiRespingimentoDb> jsonresult = new FacileJson<TipiRespingimentoDb>();
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    // With a date, only rows whose trs_last_update is on or after it are returned,
                    // ordered by that column; without one, every row is returned in trs_id order.
                    // Unlike GetList, neither query excludes trs_id 0, and no filter or search
                    // applies.
                    if (data != null) {
						cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.tipi_respingimento WHERE trs_last_update >= ? ORDER BY trs_last_update", limit, offset);
						cmd.Parameters.Clear();
						// The date is bound to the positional ? marker as an ODBC DateTime
						// parameter rather than being concatenated into the SQL text.
						cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
					} else {
						cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.tipi_respingimento ORDER BY trs_id", limit, offset);
						cmd.Parameters.Clear();
					}
					// The reader loop matches GetList without the inline count, so RecordsTotal
					// here always equals the number of returned rows.
					OdbcDataReader odr = cmd.ExecuteReader();

					while (odr.Read()) {
		                TipiRespingimentoDb temprow = new TipiRespingimentoDb();
		                DbUtils.SqlRead<TipiRespingimentoDb>(ref odr, ref temprow, null, false);
		                if (jsonresult.Data == null)
		                    jsonresult.Data = new List<TipiRespingimentoDb>();
		                jsonresult.Data.Add(temprow);
		                jsonresult.RecordsTotal += 1;
	                }
	                odr.Close();
                    conn.Close();

                    return jsonresult;
                }
			}
            catch (RsaException rex) {
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rex.GetError(), msg: rex.Message, stack: rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException oex) {
                int odbcErrCode = 0;
                if (oex.Errors.Count > 0)
                    odbcErrCode = oex.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: odbcErrCode, msg: oex.Message, stack: oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
            catch (HttpResponseException hex) {
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
			}
            catch (Exception ex) {
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex.Message, stack: ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }

        // POST (from sync) - INSERT o UPDATE di record con chiave
		[HttpPost]
		[Route("api/rentri/codifiche/tipi-respingimento/postfromsync")]
		public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<TipiRespingimentoDb> value)
		{
			// These checks run before the try block, so their 400 responses skip the logging catch
			// below; a body whose RecordsTotal disagrees with its Data count is rejected.
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			// inserisco i dati al database //
			try {

				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0))) {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

					FacileJson<TableSync> jsonresult = new FacileJson<TableSync>();
					// Each incoming record produces exactly one TableSync entry, whether its write
					// succeeds or fails, so the response lines up one to one with the request.
					foreach (TipiRespingimentoDb item in value.Data) {
						TipiRespingimentoDb row = item;
						
						// prepara un record di ritorno //
						TableSync outrow = new TableSync();
						// codice echoes the record's trs_id, which lets the caller match each
						// result to the record it sent.
						outrow.codice = row.trs_id;
						
						// inserimento //
						try {
							object p = null;
							// The write uses DbMessage.DB_BULK_INS on the shared command; unlike
							// Post, the record is written as received, with no trimming and no
							// empty-value checks.
							DbUtils.SqlWrite<TipiRespingimentoDb, object>(

								ref cmd,
								TipiRespingimentoDb.Write,
								DbMessage.DB_BULK_INS,
								ref row,
								ref p,
								false,
								false
							);
						}
						catch (RsaException rex) {
			                // A failing record does not end the batch: its error is stored on
			                // outrow.ex and the loop moves on to the next record.
			                outrow.ex = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rex.GetError(), msg: rex.Message, stack: rex.GetStackTrace());
						}
						catch (OdbcException oex) {
							int odbcErrCode = 0;
							if (oex.Errors.Count > 0)
								odbcErrCode = oex.Errors[0].NativeError;
			                outrow.ex = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: odbcErrCode, msg: oex.Message, stack: oex.StackTrace);
						}
						catch (Exception ex) {
			                outrow.ex = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex.Message, stack: ex.StackTrace);
						}
						finally {
			                // Appending in finally adds the entry on both success and failure.
			                // Example: three records where the second write throws give three
			                // entries and RecordsTotal 3, with only the second carrying ex.
			                if (jsonresult.Data == null)
	                	    	jsonresult.Data = new List<TableSync>();
		    				jsonresult.Data.Add(outrow);
				            jsonresult.RecordsTotal += 1;
						}
					}

					conn.Close();

	                return jsonresult;
				}
			}
            catch (RsaException rex) {
                // Only failures outside the per-record handling reach these catches, such as
                // opening the connection.
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rex.GetError(), msg: rex.Message, stack: rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException oex) {
                int odbcErrCode = 0;
                if (oex.Errors.Count > 0)
                    odbcErrCode = oex.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: odbcErrCode, msg: oex.Message, stack: oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
			catch (HttpResponseException hex) {
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
			}
            catch (Exception ex) {
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex.Message, stack: ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }
        
        // POST (lista)
        [HttpPost]
        [Route("api/rentri/codifiche/tipi-respingimento/post")]
        public FacileJson<TipiRespingimentoDb> Post([FromBody]FacileJson<TipiRespingimentoDb> value)
        {
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			// inserisco i dati al database //
            try {

                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

	                FacileJson<TipiRespingimentoDb> jsonresult = new FacileJson<TipiRespingimentoDb>();
	                // Records are processed in order on one shared command; a write failure is not
	                // caught per record, so it ends the request through the catches below and the
	                // remaining records are not attempted.
	                foreach (TipiRespingimentoDb row in value.Data) {

						// insert data //
			            object p = null;
			            TipiRespingimentoDb temprow = row;
			            // A null code or name becomes an empty string before trimming, so the
			            // checks below reject missing values as well as values made only of
			            // spaces.
			            temprow.trs_code = (temprow.trs_code ?? string.Empty).Trim();
			            temprow.trs_name = (temprow.trs_name ?? string.Empty).Trim();

			            // check se valori vuoti //
			            if (String.IsNullOrWhiteSpace(temprow.trs_code)) {
			                // A single-record request with an empty code is rejected with 400, but
			                // in a multi-record request that record is skipped silently and left
			                // out of the response. Example: three records with the second missing
			                // its code insert two and return RecordsTotal 2.
			                if (value.Data.Count == 1) {
			                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
			                }
			                else continue;
			            }
			            // check se valori vuoti //
			            if (String.IsNullOrWhiteSpace(temprow.trs_name)) {
			                // The same single-versus-batch rule applies to the name; the code is
			                // checked first, so a single record missing both reports the
			                // empty-code message.
			                if (value.Data.Count == 1) {
			                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
			                }
							else continue;
			            }

						// inserimento //
						DbUtils.SqlWrite<TipiRespingimentoDb, object>(

							ref cmd,
							TipiRespingimentoDb.Write,
							DbMessage.DB_INSERT,
							ref temprow,
							ref p,
							false,
							false
						);
						
		                // The response holds the trimmed records that were written, so it can
		                // differ from the request both in values and in count.
		                if (jsonresult.Data == null)
		                    jsonresult.Data = new List<TipiRespingimentoDb>();
		                jsonresult.Data.Add(temprow);
		                jsonresult.RecordsTotal += 1;
	                }

	                conn.Close();
	                return jsonresult;
	            }
	        }
            catch (RsaException rex) {
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rex.GetError(), msg: rex.Message, stack: rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException oex) {
                int odbcErrCode = 0;
                if (oex.Errors.Count > 0)
                    odbcErrCode = oex.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: odbcErrCode, msg: oex.Message, stack: oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
			catch (HttpResponseException hex) {
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
			}
            catch (Exception ex) {
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex.Message, stack: ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }

        // PUT (record+codice)
        [HttpPut]
        [Route("api/rentri/codifiche/tipi-respingimento/put/{id}")]
        public FacileJson<TipiRespingimentoDb> Put(int id, [FromBody]FacileJson<TipiRespingimentoDb> value)
        {
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			// Exactly one record is accepted, and RecordsTotal must agree with it.
			if (value.Data.Count != 1)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

			// inserisco i dati al database //
            try {
	            FacileJson<TipiRespingimentoDb> jsonresult = new FacileJson<TipiRespingimentoDb>();
	            // The body record is written as a whole without reading the stored row first, so
	            // no 404 check is made here; its trs_id must equal the id in the route or the
	            // request fails with 400.
	            TipiRespingimentoDb temprow = value.Data[0];

	            // check record corretto
	            if (temprow.trs_id != id)
	                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

				// different data checks //	            
	            temprow.trs_code = (temprow.trs_code ?? string.Empty).Trim(); 
	            // Code and name are trimmed before the checks, and the trimmed values are the ones
	            // written and returned.
	            temprow.trs_name = (temprow.trs_name ?? string.Empty).Trim(); 

	            // check se valori vuoti
	            if (String.IsNullOrWhiteSpace(temprow.trs_code))
	                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
	            // check se valori vuoti
	            if (String.IsNullOrWhiteSpace(temprow.trs_name))
	                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
	            
				// update data //
	            object p = null;
                // This SqlWrite overload takes no command argument, and Put opens no connection of
                // its own, unlike the other write endpoints.
                DbUtils.SqlWrite<TipiRespingimentoDb, object>(
                	
                	TipiRespingimentoDb.Write,
                	DbMessage.DB_UPDATE,
                	ref temprow,
                	ref p,
                	false
                );

                if (jsonresult.Data == null)
                    jsonresult.Data = new List<TipiRespingimentoDb>();
                jsonresult.Data.Add(temprow);
                jsonresult.RecordsTotal += 1;
                return jsonresult;
			}
            catch (RsaException rex) {
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rex.GetError(), msg: rex.Message, stack: rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException oex) {
                int odbcErrCode = 0;
                if (oex.Errors.Count > 0)
                    odbcErrCode = oex.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: odbcErrCode, msg: oex.Message, stack: oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
            catch (HttpResponseException hex) {
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
			}
            catch (Exception ex) {
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex.Message, stack: ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }

		// PATCH (record+codice)
        [HttpPatch]
        [Route("api/rentri/codifiche/tipi-respingimento/patch/{id}")]
        public FacileJson<TipiRespingimentoDb> Patch(int id, [FromBody]GenericJson value)
        {
			// The body is a GenericJson rather than a typed record; its first entry is merged onto
			// the stored row by MapField further down.
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			if (value.Data.Count != 1)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

			// inserisco i dati al database //
            try {

                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

	                FacileJson<TipiRespingimentoDb> jsonresult = new FacileJson<TipiRespingimentoDb>();
					TipiRespingimentoDb temprow = new TipiRespingimentoDb();
					// The stored row is loaded first through the shared command, so an unknown id
					// gives 404 before any field is merged.
					if (TipiRespingimentoDb.Search(ref cmd, id, ref temprow, false) == false)
	                	throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

	                // The id check comes after the merge, so a body that sets trs_id to another
	                // value is rejected with 400, while one that leaves trs_id as loaded passes.
	                DbUtils.MapField<TipiRespingimentoDb>(ref temprow, value.Data[0]);

		            // check record corretto
		            if (temprow.trs_id != id)
		                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

					// different data checks //	            
		            temprow.trs_code = (temprow.trs_code ?? string.Empty).Trim(); 
		            // Validation runs on the merged record, so a patch that blanks the code or the
		            // name is rejected even when its other fields are valid.
		            temprow.trs_name = (temprow.trs_name ?? string.Empty).Trim(); 

		            // check se valori vuoti
		            if (String.IsNullOrWhiteSpace(temprow.trs_code))
		                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
		            // check se valori vuoti
		            if (String.IsNullOrWhiteSpace(temprow.trs_name))
		                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

					// update data //
		            object p = null;
	                // Unlike Put, the update runs on the command bound to this method's
	                // connection.
	                DbUtils.SqlWrite<TipiRespingimentoDb, object>(
	                	
	                	ref cmd,
	                	TipiRespingimentoDb.Write,
	                	DbMessage.DB_UPDATE,
	                	ref temprow,
	                	ref p,
	                	false,
	                	false
	                );
	                
	                if (jsonresult.Data == null)
	                    jsonresult.Data = new List<TipiRespingimentoDb>();
	                jsonresult.Data.Add(temprow);
	                jsonresult.RecordsTotal += 1;

	                conn.Close();
	                return jsonresult;
	            }
	        }
            catch (RsaException rex) {
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rex.GetError(), msg: rex.Message, stack: rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
            catch (OdbcException oex) {
                int odbcErrCode = 0;
                if (oex.Errors.Count > 0)
                    odbcErrCode = oex.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: odbcErrCode, msg: oex.Message, stack: oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
            catch (HttpResponseException hex) {
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
			}
            catch (Exception ex) {
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex.Message, stack: ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }

        // DELETE (record+codice)
        [HttpDelete]
        [Route("api/rentri/codifiche/tipi-respingimento/delete/{id}")]
        public void Delete(int id)
        {
            // cancella record
            try {

                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

	                TipiRespingimentoDb temp = new TipiRespingimentoDb();
					// The record must exist before deletion is attempted, so an unknown id gives
					// 404 rather than a silent success.
					if (TipiRespingimentoDb.Search(ref cmd, id, ref temp, false) == false)
	                	throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

					object o = null;
					// Delete returns void, so a successful deletion reaches the caller as an empty
					// 204 No Content response.
					DbUtils.SqlWrite<TipiRespingimentoDb, object>(
						
						ref cmd,
						TipiRespingimentoDb.Write,
						DbMessage.DB_DELETE,
						ref temp,
						ref o,
						false,
						false
					);
	            }
			}
            catch (RsaException rex) {
                // An RsaException carrying CancelErr is reported as 403 Forbidden, which separates
                // a refused deletion from a server fault; any other RsaException stays a 500.
                if (rex.ErrorCode == RsaException.CancelErr) {
                    // storico o riferimento
                    RsaResponse rr = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rex.GetError(), msg: rex.Message, stack: rex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, rr);
                } 
                RsaResponse rr2 = new RsaResponse(tp: ExceptionsType.RSA_EXCEPTION, err: rex.GetError(), msg: rex.Message, stack: rex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr2);
            }
            catch (OdbcException oex) {
                int odbcErrCode = 0;
                if (oex.Errors.Count > 0)
                    odbcErrCode = oex.Errors[0].NativeError;
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.ODBC_EXCEPTION, err: odbcErrCode, msg: oex.Message, stack: oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
			}
            catch (HttpResponseException hex) {
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
			}
            catch (Exception ex) {
                RsaResponse rr = new RsaResponse(tp: ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex.Message, stack: ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rr);
            }
        }
    }
}
