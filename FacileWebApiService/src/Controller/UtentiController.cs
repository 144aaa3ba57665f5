/*
 * Serves the user table over HTTP. It supports paged listing with search and a caller-supplied
 * filter, lookup by code, insert, full and partial update, and delete. It also handles a password
 * change by the owner, a one-hour reset token and its redemption, profile reading, and a per-menu
 * permission check by user id and password. Each database action opens its own ODBC connection
 * from DbUtils.GetConnectionString, runs SQL passed through DbUtils.QueryAdapt, fills model
 * objects with DbUtils.SqlRead and wraps them in a FacileJson whose RecordsTotal follows the rows
 * added. Writes go through DbUtils.SqlWrite with UtentiDb.Write or TokenDb.Write. A shared catch
 * ladder turns RsaException, OdbcException and other errors into 500 responses carrying an
 * RsaResponse, while deliberate HttpResponseExceptions are logged and rethrown with their own
 * status.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;

namespace FacileWebApiService.Controller {

	/// <summary>
	/// Cross-origin calls are accepted from any origin, with any header and any method. Result Data
	/// lists are created on the first added row, so an action that finds nothing returns Data as
	/// the FacileJson constructor leaves it, with RecordsTotal never incremented.
	/// </summary>
	[EnableCors( origins: "*", headers: "*", methods: "*" )]
	public class UtentiController : RsaApiController {

		// GET: api/Utenti/Blank
		[HttpGet]
		public FacileJson<UtentiDb> Blank() {

			// Proposes the next user code without inserting anything. It reads the highest
			// ute_codice, which COALESCE turns into 0 on an empty table, and returns one blank
			// UtentiDb whose code is that value plus one: a highest code of 41 gives 42. The
			// number is not reserved, and Post computes its own code again at insert time.
			FacileJson<UtentiDb> facileResult = new FacileJson<UtentiDb>();

			try {

				// The using block disposes the connection even when an exception leaves the method
				// early.
				using ( OdbcConnection connection = new OdbcConnection( DbUtils.GetConnectionString() ) ) {

					connection.Open();

					OdbcCommand command = new OdbcCommand {

												Connection = connection,

												CommandText = DbUtils.QueryAdapt( "SELECT COALESCE(MAX(ute_codice),0) as codice FROM admin.utenti1" )
											};

					OdbcDataReader reader = command.ExecuteReader();

					// The aggregate always yields exactly one row, so this loop runs once.
					while ( reader.Read() ) {

						// gestione iniziale select

						UtentiDb utente = new UtentiDb();

						utente.ute_codice = 1 + reader.GetInt32( reader.GetOrdinal( "codice" ) );

						if ( facileResult.Data == null ) {
							facileResult.Data = new List<UtentiDb>();
						}
						facileResult.Data.Add( utente );

						facileResult.RecordsTotal++;

					}

					reader.Close();

					connection.Close();

				}


			}
			catch ( RsaException rsaErr ) {

				// RsaException supplies its own error code and stack text through GetError and
				// GetStackTrace, and it is still reported as a 500.
				RsaResponse response = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rsaErr.GetError(), rsaErr.Message, rsaErr.GetStackTrace() );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( OdbcException odbcErr ) {

				// Only the native driver code of the first ODBC error is reported, and the code
				// stays 0 when the exception carries no error entries.
				int odbcError = 0;
				if ( odbcErr.Errors.Count > 0 ) {
					odbcError = odbcErr.Errors[ 0 ].NativeError;
				}

				RsaResponse response = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, odbcError, odbcErr.Message, odbcErr.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( HttpResponseException httpErr ) {

				// This handler must stay ahead of the catch-all. HttpResponseExceptions raised on
				// purpose inside the try (400, 404, 405, 409) are only logged and rethrown, so the
				// client gets their intended status instead of a 500.
				Log.Error( $"Generata HttpResponseException non gestita : {httpErr.GetType().FullName}: {httpErr.Message}\n{httpErr.StackTrace}\n\n" );

				throw;

			}
			catch ( Exception err ) {

				// Any other failure becomes a GENERIC_EXCEPTION 500 with error code 0.
				RsaResponse response = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}

			// Reached only when no exception escaped. On an empty table the result still holds one
			// row, with code 1.
			return facileResult;

		}


		// GET: api/Utenti/Get?top=0&skip=0&orderby=&search=&filter=&inlinecount=false&joined=false
		[HttpGet]
		[Route( "api/utenti/get" )]
		public FacileJson<UtentiDb> Get(
			int top = 0,
			int skip = 0,
			string orderby = "",
			string search = "",
			string filter = "",
			bool inlinecount = false,
			bool joined = false ) {

			// This check runs before the try, so a rejected orderby reaches the client as a 400
			// without the log line. orderby is spliced into ORDER BY as text, so it may hold only
			// word characters, whitespace, dots and commas: 'ute_desc DESC, ute_codice' passes,
			// while anything with parentheses, quotes or dashes is refused.
			if ( !string.IsNullOrWhiteSpace( orderby ) && !Regex.IsMatch( orderby, @"^[\w\s.,]+$" ) ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Ordinamento non valido" );
			}

			try {
				// filter is spliced into the WHERE clause as raw SQL. When the SqlDangerCheck
				// extension returns true, the request fails through the RsaException handler, so
				// the client sees a 500 rather than a 400.
				if ( filter.SqlDangerCheck() )
					throw new RsaException( RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr );

				using ( OdbcConnection connection = new OdbcConnection( DbUtils.GetConnectionString() ) ) {

					connection.Open();

					OdbcCommand command = new OdbcCommand {
															Connection = connection
														};

					FacileJson<UtentiDb> facileResult = new FacileJson<UtentiDb>();

					if ( facileResult.Data == null ) {
						facileResult.Data = new List<UtentiDb>();
					}

					string sql;
					// Only search is bound as a parameter. It is upper-cased, but no wildcards are
					// added, so LIKE matches the exact value unless the caller sends % or _; for
					// example 'ROSS%' matches values starting with ROSS.
					string filter_search = string.IsNullOrWhiteSpace( search ) ? "" : search.ToUpper();

					long queryCount = 0;

					// eventuale conteggio preventivo di tutti i record che soddisfano alle condizioni

					if ( inlinecount ) {

						// With inlinecount, a separate COUNT(*) over the same WHERE, with no
						// paging, gives the total number of matching rows; that total later
						// replaces RecordsTotal.
						sql = "SELECT COUNT(*) FROM admin.utenti1";

						if ( string.IsNullOrWhiteSpace( filter ) ) {

							// ute_codice > 0 is always applied, so rows with code 0 or below never
							// appear, and every optional condition can simply start with AND.
							sql += " WHERE ute_codice > 0";

						}
						else {

							// The filter is wrapped in parentheses so that an OR inside it cannot
							// escape the ute_codice > 0 condition.
							sql += $" WHERE ute_codice > 0 AND ({filter})";

						}

						if ( !string.IsNullOrWhiteSpace( filter_search ) ) {

							// There is one placeholder per searched column. ute_email is compared
							// upper-cased, ute_desc and ute_userid as stored, and the numeric code
							// as trimmed text, so '12%' matches codes 12, 120 and 1234.
							sql += " AND (ute_desc LIKE ? OR ute_userid LIKE ? OR UPPER(ute_email) LIKE ? OR TRIM(CAST(ute_codice AS VARCHAR(15))) LIKE ?)";

						}

						command.CommandText = DbUtils.QueryAdapt( sql );

						// ODBC binds ? by position, not by name, so the four equal values must be
						// added in this order. The list is cleared first because the command
						// object is reused for the next query.
						command.Parameters.Clear();

						if ( !string.IsNullOrWhiteSpace( filter_search ) ) {

							command.Parameters.Add( "clip1", OdbcType.VarChar ).Value = filter_search;
							command.Parameters.Add( "clip2", OdbcType.VarChar ).Value = filter_search;
							command.Parameters.Add( "clip3", OdbcType.VarChar ).Value = filter_search;
							command.Parameters.Add( "clip4", OdbcType.VarChar ).Value = filter_search;

						}

						queryCount = Convert.ToInt64( command.ExecuteScalar() );

					}

					// query sui dati effettiva

					sql = joined ? UtentiDb.GetJoinQuery() : "SELECT * FROM admin.utenti1";

					// The data query repeats the WHERE built for the count, so both must change
					// together or the total will not match the returned rows.
					if ( string.IsNullOrWhiteSpace( filter ) ) {

						sql += " WHERE ute_codice > 0";

					}
					else {

						sql += $" WHERE ute_codice > 0 AND ({filter})";

					}

					if ( !string.IsNullOrWhiteSpace( filter_search ) ) {

						sql += " AND (ute_desc LIKE ? OR ute_userid LIKE ? OR UPPER(ute_email) LIKE ? OR TRIM(CAST(ute_codice AS VARCHAR(15))) LIKE ?)";

					}

					// Ordering by code when none is given keeps paging stable between requests.
					if ( string.IsNullOrWhiteSpace( orderby ) ) {

						sql += " ORDER BY ute_codice";

					}
					else {

						sql += $" ORDER BY {orderby}";

					}

					// top and skip are handed to QueryAdapt only for the data query, never for the
					// count; both default to 0.
					command.CommandText = DbUtils.QueryAdapt( sql, top, skip );

					command.Parameters.Clear();

					if ( !string.IsNullOrWhiteSpace( filter_search ) ) {

						command.Parameters.Add( "clip1", OdbcType.VarChar ).Value = filter_search;
						command.Parameters.Add( "clip2", OdbcType.VarChar ).Value = filter_search;
						command.Parameters.Add( "clip3", OdbcType.VarChar ).Value = filter_search;
						command.Parameters.Add( "clip4", OdbcType.VarChar ).Value = filter_search;

					}

					OdbcDataReader reader = command.ExecuteReader();

					// Each row starts from DbUtils.Initialize defaults before SqlRead fills the
					// columns present in the result.
					while ( reader.Read() ) {

						// gestione iniziale select

						UtentiDb utente = new UtentiDb();

						// When joined is false, the plain SELECT * lacks the join columns, so
						// GetJoinExcludeFields tells SqlRead to skip them; when joined is true,
						// nothing is excluded.
						DbUtils.Initialize( ref utente, false );

						DbUtils.SqlRead( ref reader, ref utente, joined ? null : UtentiDb.GetJoinExcludeFields(), false );

						// items is reset after SqlRead so every user carries a list, empty when it
						// has no groups. dep_items is not reset here, and the deposit loop below
						// creates it only when the first row arrives.
						utente.items = new List<UtentiGrDb>();

						if ( facileResult.Data == null ) {
							facileResult.Data = new List<UtentiDb>();
						}
						facileResult.Data.Add( utente );

						// RecordsTotal counts the returned rows, at most top when paging. With
						// inlinecount it is overwritten later by the full count.
						facileResult.RecordsTotal++;

					}

					// The reader must be closed before the loops below open new readers on the
					// same command and connection.
					reader.Close();

					if ( facileResult.Data != null ) {

						// Groups are read with one query per user, so a page of 20 users adds 20
						// queries here and another 20 in the deposits loop.
						foreach ( UtentiDb testata in facileResult.Data ) {

							command.CommandText = DbUtils.QueryAdapt( @"
							SELECT utentigr.*, usg_desc
							FROM admin.utentigr
							LEFT JOIN admin.usergroups ON utg_cod_usg = usg_codice
							WHERE utg_cod_ute = ?
							ORDER BY utg_cod_usg
							" );

							command.Parameters.Clear();

							// The parameter is named '@ute' but is bound by position to the single
							// ? in the query.
							command.Parameters.Add( "@ute", OdbcType.Int ).Value = testata.ute_codice;

							reader = command.ExecuteReader();

							while ( reader.Read() ) {

								// gestione iniziale select

								UtentiGrDb riga = new UtentiGrDb();

								DbUtils.SqlRead( ref reader, ref riga, null, false );

								// usg_desc comes from the LEFT JOIN and is null when the group
								// code has no match in usergroups, so it is copied only when
								// present and trimmed of padding.
								if ( !reader.IsDBNull( reader.GetOrdinal( "usg_desc" ) ) ) {

									riga.usg_desc = reader.GetString( reader.GetOrdinal( "usg_desc" ) ).Trim();

								}

								if ( testata.items == null ) {
									testata.items = new List<UtentiGrDb>();
								}
								testata.items.Add( riga );

							}

							reader.Close();

						}

						// This second pass over the same users loads deposits. dep_desc is renamed
						// udp_desc in the SELECT.
						foreach ( UtentiDb testata in facileResult.Data ) {

							command.CommandText = DbUtils.QueryAdapt( @"
							SELECT utentidp.*, dep_desc AS udp_desc
							FROM admin.utentidp
							LEFT JOIN admin.depositi ON udp_cod_dep = dep_codice
							WHERE udp_cod_ute = ?
							ORDER BY udp_cod_ute, udp_position
							" );

							command.Parameters.Clear();

							command.Parameters.Add( "@ute", OdbcType.Int ).Value = testata.ute_codice;

							reader = command.ExecuteReader();

							while ( reader.Read() ) {

								// gestione iniziale select

								UtentiDepDb riga = new UtentiDepDb();

								DbUtils.SqlRead( ref reader, ref riga, null, false );

								if ( testata.dep_items == null ) {
									testata.dep_items = new List<UtentiDepDb>();
								}
								testata.dep_items.Add( riga );

							}

							reader.Close();

						}

					}

					// Example: with top=10, 57 matching rows and inlinecount=true, the result has
					// 10 rows and RecordsTotal 57. With inlinecount=false, RecordsTotal is 10.
					if ( inlinecount ) {
						facileResult.RecordsTotal = queryCount;
					}

					connection.Close();

					return facileResult;

				}

			}
			catch ( RsaException rsaErr ) {

				RsaResponse response = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rsaErr.GetError(), rsaErr.Message, rsaErr.GetStackTrace() );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( OdbcException odbcErr ) {

				int odbcError = 0;
				if ( odbcErr.Errors.Count > 0 ) {
					odbcError = odbcErr.Errors[ 0 ].NativeError;
				}

				RsaResponse response = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, odbcError, odbcErr.Message, odbcErr.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( HttpResponseException httpErr ) {

				Log.Error( $"Generata HttpResponseException non gestita : {httpErr.GetType().FullName}: {httpErr.Message}\n{httpErr.StackTrace}\n\n" );

				throw;

			}
			catch ( Exception err ) {

				RsaResponse response = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}

		}

		// GET: api/Utenti/GetJoined?top=0&skip=0&orderby=&search=&filter=&inlinecount=false
		[HttpGet]
		[Route( "api/utenti/getjoined" )]
		public FacileJson<UtentiDb> GetJoined(
			int top = 0,
			int skip = 0,
			string orderby = "",
			string search = "",
			string filter = "",
			bool inlinecount = false ) {

			// Runs the same listing with joined forced to true, so the join query is used and no
			// fields are excluded.
			return Get( top, skip, orderby, search, filter, inlinecount, true );

		}


		// GET: api/Utenti/Get/5
		[HttpGet]
		[Route( "api/utenti/get/{codice}" )]
		[Route( "api/utenti/get/{codice}/{joined}" )]
		[Route( "api/utenti/getbyid/{codice}" )]
		public FacileJson<UtentiDb> Get( int codice, bool joined = false ) {

			// Looks up a single record by code through UtentiDb.Search on this connection's
			// command and passes joined on. A missing code is not treated as an error; the result
			// simply has no rows.
			try {

				using ( OdbcConnection connection = new OdbcConnection( DbUtils.GetConnectionString() ) ) {

					connection.Open();

					OdbcCommand command = new OdbcCommand {
															Connection = connection
														};

					FacileJson<UtentiDb> facileResult = new FacileJson<UtentiDb>();

					UtentiDb record = new UtentiDb();

					if ( UtentiDb.Search( ref command, codice, ref record, joined ) ) {

						if ( facileResult.Data == null ) {
							facileResult.Data = new List<UtentiDb>();
						}
						facileResult.Data.Add( record );

						facileResult.RecordsTotal++;

					}

					connection.Close();

					return facileResult;

				}


			}
			catch ( RsaException rsaErr ) {

				RsaResponse response = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rsaErr.GetError(), rsaErr.Message, rsaErr.GetStackTrace() );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( OdbcException odbcErr ) {

				int odbcError = 0;
				if ( odbcErr.Errors.Count > 0 ) {
					odbcError = odbcErr.Errors[ 0 ].NativeError;
				}

				RsaResponse response = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, odbcError, odbcErr.Message, odbcErr.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( HttpResponseException httpErr ) {

				Log.Error( $"Generata HttpResponseException non gestita : {httpErr.GetType().FullName}: {httpErr.Message}\n{httpErr.StackTrace}\n\n" );

				throw;

			}
			catch ( Exception err ) {

				RsaResponse response = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}

		}


		// POST: api/Utenti
		public FacileJson<UtentiDb> Post( [FromBody]FacileJson<UtentiDb> value ) {

			// validita' parametri

			if ( value is null ) {
				// Body validation runs before the try, so these 400 responses are not logged.
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
			}

			if ( value.Data is null ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
			}

			// The RecordsTotal sent by the client must equal the number of records in Data: Data
			// with 2 items and RecordsTotal 1 is rejected.
			if ( value.Data.Count != value.RecordsTotal ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
			}


			FacileJson<UtentiDb> facileResult = new FacileJson<UtentiDb>();

			try {

				using ( OdbcConnection connection = new OdbcConnection( DbUtils.GetConnectionString() ) ) {

					connection.Open();

					OdbcCommand command = new OdbcCommand {
															Connection = connection,
															CommandText = DbUtils.QueryAdapt( "SELECT COALESCE(MAX(ute_codice),0) FROM admin.utenti1" )
														};

					// Codes are assigned here from the current maximum, and any ute_codice sent by
					// the client is overwritten.
					long last_codice = Convert.ToInt64( command.ExecuteScalar() );

					foreach ( UtentiDb record in value.Data ) {

						object recInput = null;

						// clip and record refer to the same object, so the record added to the
						// result below carries the assigned code and the trimmed description.
						UtentiDb clip = record;

						// correzioni automatiche codice progressivo

						clip.ute_codice = 1 + ( int ) last_codice;

						// eventuali riempimenti campi aggiuntivi chiave della tabella

						clip.ute_desc = ( clip.ute_desc ?? "" ).Trim();

						// test gestione record specifica

						if ( string.IsNullOrWhiteSpace( clip.ute_desc ) ) {

							// A blank description fails the request only when it is the sole
							// record. In a batch the record is skipped and its code goes to the
							// next one: with a maximum of 7 and three records whose second is
							// blank, the codes become 8 and 9 and the result holds two rows.
							if ( value.Data.Count == 1 )
								throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Descrizione vuota" );

						}
						else {

							// gestione salvataggio record

							DbUtils.SqlWrite( UtentiDb.Write, DbMessage.DB_INSERT, ref clip, ref recInput, true );

							// last_codice advances from the code as it stands after SqlWrite,
							// which receives clip by ref, so the next record gets one more than
							// the code just written.
							last_codice = clip.ute_codice;

							if ( facileResult.Data == null ) {
								facileResult.Data = new List<UtentiDb>();
							}
							facileResult.Data.Add( record );

							facileResult.RecordsTotal++;

						}

					}

					connection.Close();

				}

			}
			catch ( RsaException rsaErr ) {

				RsaResponse response = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rsaErr.GetError(), rsaErr.Message, rsaErr.GetStackTrace() );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( OdbcException odbcErr ) {

				int odbcError = 0;
				if ( odbcErr.Errors.Count > 0 ) {
					odbcError = odbcErr.Errors[ 0 ].NativeError;
				}

				RsaResponse response = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, odbcError, odbcErr.Message, odbcErr.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( HttpResponseException httpErr ) {

				Log.Error( $"Generata HttpResponseException non gestita : {httpErr.GetType().FullName}: {httpErr.Message}\n{httpErr.StackTrace}\n\n" );

				throw;

			}
			catch ( Exception err ) {

				RsaResponse response = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}

			return facileResult;

		}


		// PUT: api/Utenti/5
		public FacileJson<UtentiDb> Put( int id, [FromBody]FacileJson<UtentiDb> value ) {

			// validita' parametri

			if ( value is null ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
			}

			if ( value.Data is null ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
			}

			if ( value.Data.Count != value.RecordsTotal ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
			}

			// PUT accepts exactly one record.
			if ( value.Data.Count != 1 ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non valido" );
			}


			FacileJson<UtentiDb> facileResult = new FacileJson<UtentiDb>();

			try {

				UtentiDb record = value.Data[ 0 ];

				// The URL id and the body code must agree: PUT api/Utenti/5 with ute_codice 6
				// gives a 400.
				if ( record.ute_codice != id )
					throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati" );

				// eventuali riempimenti campi aggiuntivi chiave della tabella

				record.ute_desc = ( record.ute_desc ?? "" ).Trim();

				// test gestione record specifica

				if ( string.IsNullOrWhiteSpace( record.ute_desc ) )
					throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Descrizione vuota" );

				// gestione salvataggio record

				object recInput = null;

				// Unlike Patch, the stored row is not read first; the body record is written with
				// DB_UPDATE as it arrived, after trimming.
				DbUtils.SqlWrite( UtentiDb.Write, DbMessage.DB_UPDATE, ref record, ref recInput, true );

				if ( facileResult.Data == null ) {
					facileResult.Data = new List<UtentiDb>();
				}
				facileResult.Data.Add( record );

				facileResult.RecordsTotal++;

			}
			catch ( RsaException rsaErr ) {

				RsaResponse response = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rsaErr.GetError(), rsaErr.Message, rsaErr.GetStackTrace() );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( OdbcException odbcErr ) {

				int odbcError = 0;
				if ( odbcErr.Errors.Count > 0 ) {
					odbcError = odbcErr.Errors[ 0 ].NativeError;
				}

				RsaResponse response = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, odbcError, odbcErr.Message, odbcErr.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( HttpResponseException httpErr ) {

				Log.Error( $"Generata HttpResponseException non gestita : {httpErr.GetType().FullName}: {httpErr.Message}\n{httpErr.StackTrace}\n\n" );

				throw;

			}
			catch ( Exception err ) {

				RsaResponse response = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}

			return facileResult;

		}


		// PATCH: api/Utenti/5
		public FacileJson<UtentiDb> Patch( int id, [FromBody]GenericJson value ) {

			// validita' parametri

			if ( value is null ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
			}

			if ( value.Data is null ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
			}

			if ( value.Data.Count != value.RecordsTotal ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
			}

			if ( value.Data.Count != 1 ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non valido" );
			}


			FacileJson<UtentiDb> facileResult = new FacileJson<UtentiDb>();

			try {

				// The stored row is loaded, the body's fields are laid over it by
				// DbUtils.MapField, and the merged row is written back.
				UtentiDb record = new UtentiDb();

				// Search receives a null command, so it gets no connection from this method.
				OdbcCommand command = null;

				// recupero documento esistente

				if ( !UtentiDb.Search( ref command, id, ref record ) )
					throw CreateHttpResponseException( HttpStatusCode.NotFound, "Risorsa non trovata" );

				// applicazione campi da aggiornare

				DbUtils.MapField( ref record, value.Data[ 0 ] );

				// The code is checked after mapping, so a body that tries to change it is refused
				// even though the stored row matched: PATCH api/Utenti/5 with ute_codice 6 gives a
				// 400.
				if ( record.ute_codice != id )
					throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati" );

				// eventuali riempimenti campi aggiuntivi chiave della tabella

				record.ute_desc = ( record.ute_desc ?? "" ).Trim();

				// test gestione record specifica

				if ( string.IsNullOrWhiteSpace( record.ute_desc ) )
					throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Descrizione vuota" );

				// gestione salvataggio record

				object recInput = null;

				DbUtils.SqlWrite( UtentiDb.Write, DbMessage.DB_UPDATE, ref record, ref recInput, true );

				// Only groups are reloaded for the response; dep_items is not reloaded here.
				record.items = new List<UtentiGrDb>();

				using ( OdbcConnection connection = new OdbcConnection( DbUtils.GetConnectionString() ) ) {

					connection.Open();

					command = new OdbcCommand {

												Connection = connection,

												CommandText = DbUtils.QueryAdapt( @"
							SELECT utentigr.*, usg_desc
							FROM admin.utentigr
							LEFT JOIN admin.usergroups ON utg_cod_usg = usg_codice
							WHERE utg_cod_ute = ?
							ORDER BY utg_cod_usg
							" )
											};

					command.Parameters.Clear();

					command.Parameters.Add( "@ute", OdbcType.Int ).Value = record.ute_codice;

					OdbcDataReader reader = command.ExecuteReader();

					while ( reader.Read() ) {

						// gestione iniziale select

						UtentiGrDb riga = new UtentiGrDb();

						DbUtils.SqlRead( ref reader, ref riga, null, false );

						if ( !reader.IsDBNull( reader.GetOrdinal( "usg_desc" ) ) ) {

							riga.usg_desc = reader.GetString( reader.GetOrdinal( "usg_desc" ) ).Trim();

						}

						if ( record.items == null ) {
							record.items = new List<UtentiGrDb>();
						}
						record.items.Add( riga );

					}

					reader.Close();

					connection.Close();

				}

				if ( facileResult.Data == null ) {
					facileResult.Data = new List<UtentiDb>();
				}
				facileResult.Data.Add( record );

				facileResult.RecordsTotal++;

			}
			catch ( RsaException rsaErr ) {

				RsaResponse response = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rsaErr.GetError(), rsaErr.Message, rsaErr.GetStackTrace() );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( OdbcException odbcErr ) {

				int odbcError = 0;
				if ( odbcErr.Errors.Count > 0 ) {
					odbcError = odbcErr.Errors[ 0 ].NativeError;
				}

				RsaResponse response = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, odbcError, odbcErr.Message, odbcErr.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( HttpResponseException httpErr ) {

				Log.Error( $"Generata HttpResponseException non gestita : {httpErr.GetType().FullName}: {httpErr.Message}\n{httpErr.StackTrace}\n\n" );

				throw;

			}
			catch ( Exception err ) {

				RsaResponse response = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}

			return facileResult;

		}

		// DELETE: api/Utenti/5
		public void Delete( int id ) {

			try {

				// The row is fetched first, so a missing id gives a 404 instead of a silent no-op,
				// and the loaded row is the one passed to the delete.
				UtentiDb recordDB = new UtentiDb();

				OdbcCommand command = null;

				// recupero risorsa esistente

				if ( !UtentiDb.Search( ref command, id, ref recordDB ) ) {

					throw CreateHttpResponseException( HttpStatusCode.NotFound, "Risorsa non trovata" );

				}

				object recInput = null;

				DbUtils.SqlWrite( UtentiDb.Write, DbMessage.DB_DELETE, ref recordDB, ref recInput, false );

			}
			catch ( RsaException rsaErr ) {

				// A CancelErr code from the write is reported as 403 Forbidden with the same
				// RsaResponse body; every other RsaException stays a 500.
				if ( rsaErr.ErrorCode == RsaException.CancelErr ) {

					RsaResponse cancelResponse = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rsaErr.GetError(), rsaErr.Message, rsaErr.GetStackTrace() );

					throw CreateHttpResponseException( HttpStatusCode.Forbidden, cancelResponse );

				}

				RsaResponse response = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rsaErr.GetError(), rsaErr.Message, rsaErr.GetStackTrace() );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( OdbcException odbcErr ) {

				int odbcError = 0;
				if ( odbcErr.Errors.Count > 0 ) {
					odbcError = odbcErr.Errors[ 0 ].NativeError;
				}

				RsaResponse response = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, odbcError, odbcErr.Message, odbcErr.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( HttpResponseException httpErr ) {

				Log.Error( $"Generata HttpResponseException non gestita : {httpErr.GetType().FullName}: {httpErr.Message}\n{httpErr.StackTrace}\n\n" );

				throw;

			}
			catch ( Exception err ) {

				RsaResponse response = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}

		}

		// PUT: api/Utenti/Pwd/5
		[HttpPut]
		[Route( "api/utenti/pwd/{codice}" )]
		public FacileJson<UtentiDb> Pwd( int codice, [FromBody]FacileJson<ChangePassword> value ) {

			// validita' parametri

			if ( value is null ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
			}

			if ( value.Data is null ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
			}

			if ( value.Data.Count != value.RecordsTotal ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
			}

			if ( value.Data.Count != 1 ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non valido" );
			}


			try {

				// The user code that DbUtils.GetTokenUser reads from the request must equal the
				// route code, so a user can only change their own password; any other code gives a
				// 405.
				int userToken = DbUtils.GetTokenUser( Request );

				if ( userToken != codice ) {

					throw CreateHttpResponseException( HttpStatusCode.MethodNotAllowed, RsaException.MethodNotAllowedMsg );

				}

				using ( OdbcConnection connection = new OdbcConnection( DbUtils.GetConnectionString() ) ) {

					connection.Open();

					OdbcCommand command = new OdbcCommand {
															Connection = connection
														};

					UtentiDb record = new UtentiDb();

					// Existence is checked before hashing, so an unknown code gives a 404.
					if ( !UtentiDb.Search( ref command, codice, ref record ) ) {
						throw CreateHttpResponseException( HttpStatusCode.NotFound, "Risorsa non trovata" );
					}

					if ( string.IsNullOrWhiteSpace( value.Data[ 0 ].new_password ) ) {

						throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Password vuota" );

					}

					// Two forms of the password are stored: the upper-case SHA-256 hex digest,
					// which CheckPermission compares against, and the value returned by
					// DbUtils.Crypt.
					string pswd = DbUtils.ComputeSha256Hash( value.Data[ 0 ].new_password ).ToUpper();
					string pbes = DbUtils.Crypt( value.Data[ 0 ].new_password );

					command.CommandText = DbUtils.QueryAdapt( "UPDATE admin.utenti1 SET ute_pwdhash = ?, ute_pwdpbes = ?, ute_last_update = Now() WHERE ute_codice = ?" );

					command.Parameters.Clear();
					command.Parameters.Add( "pswd", OdbcType.VarChar ).Value = pswd;
					command.Parameters.Add( "pbes", OdbcType.VarChar ).Value = pbes;
					command.Parameters.Add( "codice", OdbcType.Int ).Value = codice;

					command.ExecuteNonQuery();

					// The row is read again with joined true, so the response reflects the updated
					// record.
					if ( !UtentiDb.Search( ref command, codice, ref record, true ) ) {
						throw CreateHttpResponseException( HttpStatusCode.NotFound, "Risorsa non trovata" );
					}

					connection.Close();

					// invio email avviso cambio password

					try {

						// Notification is skipped when no template folder is configured. Any
						// failure while building or sending the email is swallowed by the empty
						// catch, so the password change still succeeds.
						if ( !string.IsNullOrWhiteSpace( DbUtils.GetStartupOptions().EmailTemplate ) ) {

							// email_signature.html is read from the configured folder, joined to
							// it with a backslash.
							string templateHtml = System.IO.File.ReadAllText( DbUtils.GetStartupOptions().EmailTemplate.Trim() + "\\email_signature.html" );

							// The link in the mail points back at the page that sent the request,
							// and falls back to a fixed address when there is no Referer header.
							string debugHost = Request.Headers.Referrer?.ToString() ?? "https://www.vendor.example";

							// To
							Recipients toAddress = new Recipients();
							toAddress.email_adress = record.ute_email;
							toAddress.friendly_name = record.ute_desc;

							// The body shows the email address as the account name and masks the
							// password with asterisks; the new password never appears in it.
							string emailMessage = $@"
<h1>E' stata aggiornata la password per il tuo account </h1>
<table cellpadding='0' cellspacing='10' class='table__StyledTable - sc - 1avdl6r - 0 kAbRZI' style='vertical - align: -webkit - baseline - middle; font - size: medium; font - family: Arial;' >
	<tbody>
		<tr>
			<td style='width:40%;'>Utente</td>
			<td style='margin-left:10%;'><b> {record.ute_email} </b></td>
		</tr>
		<tr>
			<td style='width:40;'>Password</td>
			<td style='margin-left:10%;'><b> ******** </b></td>
		</tr>
		<tr>
			<td height='15'></td>
		</tr>
	<tbody>
</table>
<a href = '{debugHost}'>Accedi a FacileNext</a>";

							// Every occurrence of ~tag~ in the template is replaced by the message
							// body.
							templateHtml = templateHtml.Replace( "~tag~", emailMessage );

							// struttura email
							EmailMessages email = new EmailMessages {
								subject = "Account FacileNext",
								message = templateHtml,
								from = "Servizio Account <account@mailer.example>"
							};
							email.to = new List<Recipients>();
							email.to.Add( toAddress );

							// invio effettivo
							EmailMessages.Send( email );

						}

					}
					catch ( Exception ) {

					}

					// restituzione informazioni utente

					FacileJson<UtentiDb> facileResult = new FacileJson<UtentiDb>();

					if ( facileResult.Data == null ) {
						facileResult.Data = new List<UtentiDb>();
					}

					facileResult.Data.Add( record );

					facileResult.RecordsTotal++;


					// The outcome of the email step does not affect this response.
					return facileResult;

				}

			}
			catch ( RsaException rsaErr ) {

				RsaResponse response = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rsaErr.GetError(), rsaErr.Message, rsaErr.GetStackTrace() );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( OdbcException odbcErr ) {

				int odbcError = 0;
				if ( odbcErr.Errors.Count > 0 ) {
					odbcError = odbcErr.Errors[ 0 ].NativeError;
				}

				RsaResponse response = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, odbcError, odbcErr.Message, odbcErr.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( HttpResponseException httpErr ) {

				Log.Error( $"Generata HttpResponseException non gestita : {httpErr.GetType().FullName}: {httpErr.Message}\n{httpErr.StackTrace}\n\n" );

				throw;

			}
			catch ( Exception err ) {

				RsaResponse response = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}

		}

		// PUT: api/Utenti/LostPassword
		[HttpPut]
		[Route( "api/utenti/lostpassword" )]
		public void LostPassword( [FromBody]FacileJson<ChangePassword> value ) {

			// validita' parametri

			if ( value is null ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
			}

			if ( value.Data is null ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
			}

			if ( value.Data.Count != value.RecordsTotal ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
			}

			if ( value.Data.Count != 1 ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non valido" );
			}

			// The new_password field carries the value used below to find the user by ute_email,
			// and a blank value is refused.
			if ( string.IsNullOrWhiteSpace( value.Data[ 0 ].new_password ) ) {

				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );

			}

			try {

				using ( OdbcConnection connection = new OdbcConnection( DbUtils.GetConnectionString() ) ) {

					connection.Open();

					OdbcCommand command = new OdbcCommand {
															Connection = connection
														};

					// ricerca utente per email

					bool found = false;

					UtentiDb record = new UtentiDb();

					// At most one row is read, because QueryAdapt receives top 1 and skip 0.
					command.CommandText = DbUtils.QueryAdapt( "SELECT * FROM admin.utenti1 WHERE ute_email = ?", 1, 0 );

					command.Parameters.Clear();
					command.Parameters.Add( "email", OdbcType.Text ).Value = value.Data[ 0 ].new_password;

					OdbcDataReader reader = command.ExecuteReader();

					// Because of the one-row limit the loop body runs at most once, and found
					// records whether any row matched.
					while ( reader.Read() ) {

						// test trovato

						found = true;

						// Join fields are excluded because this is a plain SELECT * on the user
						// table.
						DbUtils.SqlRead( ref reader, ref record, UtentiDb.GetJoinExcludeFields(), false );

					}

					reader.Close();

					// errore in caso di utente non trovato

					if ( !found ) {

						// An unknown address gives a 404, with the searched value appended to the
						// message.
						throw CreateHttpResponseException( HttpStatusCode.NotFound, "Utente non trovato " + value.Data[ 0 ].new_password );

					}

					// generazione token avviso cambio password

					if ( !new Chilkat.Global().UnlockBundle( DbUtils.GetChilkatUnlock() ) ) {

						// Without a valid unlock code the Chilkat classes below cannot be used, so
						// the request stops with a 409.
						throw CreateHttpResponseException( HttpStatusCode.Conflict, "Chilkat Unlock Code Invalid" );

					}

					// Every Chilkat call below that returns false stops the request with 409
					// Conflict.
					Chilkat.Jwt jwt = new Chilkat.Jwt();

					// The header declares HS256, an HMAC-SHA256 signature keyed with the secret
					// passed to CreateJwt.
					Chilkat.JsonObject header = new Chilkat.JsonObject();
					if ( !header.AppendString( "alg", "HS256" ) ) {
						throw CreateHttpResponseException( HttpStatusCode.Conflict, "Chilkat Function Fails" );
					}
					if ( !header.AppendString( "typ", "JWT" ) ) {
						throw CreateHttpResponseException( HttpStatusCode.Conflict, "Chilkat Function Fails" );
					}

					Chilkat.JsonObject claims = new Chilkat.JsonObject();
					if ( !claims.AppendString( "iss", "https://www.vendor.example" ) ) {
						throw CreateHttpResponseException( HttpStatusCode.Conflict, "Chilkat Function Fails" );
					}
					if ( !claims.AppendString( "sub", record.ute_email ) ) {
						throw CreateHttpResponseException( HttpStatusCode.Conflict, "Chilkat Function Fails" );
					}
					// aud is the Host header of this request and user is the numeric user code as
					// a string; gruppi is left empty in this token.
					if ( !claims.AppendString( "aud", Request.Headers.Host ) ) {
						throw CreateHttpResponseException( HttpStatusCode.Conflict, "Chilkat Function Fails" );
					}
					if ( !claims.AppendString( "user", record.ute_codice.ToString() ) ) {
						throw CreateHttpResponseException( HttpStatusCode.Conflict, "Chilkat Function Fails" );
					}
					if ( !claims.AppendString( "gruppi", "" ) ) {
						throw CreateHttpResponseException( HttpStatusCode.Conflict, "Chilkat Function Fails" );
					}
					// GenNumericDate(0) gives the current time in seconds since the Unix epoch.
					// iat and nbf use it directly, and exp adds 3600, so the token is valid for
					// one hour: issued at 1000000, it expires at 1003600.
					int token_date = jwt.GenNumericDate( 0 );
					if ( !claims.AddIntAt( -1, "iat", token_date ) ) { // issued at
						throw CreateHttpResponseException( HttpStatusCode.Conflict, "Chilkat Function Fails" );
					}
					if ( !claims.AddIntAt( -1, "nbf", token_date ) ) { // not before
						throw CreateHttpResponseException( HttpStatusCode.Conflict, "Chilkat Function Fails" );
					}
					if ( !claims.AddIntAt( -1, "exp", token_date + 3600 ) ) { // expiration
						throw CreateHttpResponseException( HttpStatusCode.Conflict, "Chilkat Function Fails" );
					}

					// AutoCompact makes CreateJwt emit the header and claims JSON without
					// whitespace.
					jwt.AutoCompact = true;

					TokenDb tokenDB = new TokenDb();

					// The token code is 1 plus the highest existing code, read as a single row in
					// descending order: a highest code of 41 gives 42. With an empty table the
					// loop never runs and the code stays 1.
					tokenDB.tok_codice = 1;

					// ricavo progressivo

					command.CommandText = DbUtils.QueryAdapt( "SELECT tok_codice FROM admin.token ORDER BY tok_codice DESC", 1, 0 );

					reader = command.ExecuteReader();

					while ( reader.Read() ) {

						tokenDB.tok_codice += reader.GetInt32( reader.GetOrdinal( "tok_codice" ) );

					}

					reader.Close();

					// dati aggiuntivi

					tokenDB.tok_usr = record.ute_codice;
					tokenDB.tok_email = record.ute_email;
					tokenDB.tok_desc = record.ute_desc;

					// The JWT is signed with DbUtils.GetTokenPwd. The same string is stored, so
					// ChangePwd can later find and delete the row by value.
					string tok_token = jwt.CreateJwt( header.Emit(), claims.Emit(), DbUtils.GetTokenPwd() );

					tokenDB.tok_token = tok_token;
					
					// memorizzazione effettiva

					string debugHost = Request.Headers.Referrer?.ToString() ?? "";

					// The token row is inserted through the still-open command, and the Referer,
					// empty when absent, is passed by reference to SqlWrite with it. The caller
					// receives no body; the token exists only in the table.
					DbUtils.SqlWrite( ref command, TokenDb.Write, DbMessage.DB_INSERT, ref tokenDB, ref debugHost, false, false );

				}

			}
			catch ( RsaException rsaErr ) {

				RsaResponse response = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rsaErr.GetError(), rsaErr.Message, rsaErr.GetStackTrace() );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( OdbcException odbcErr ) {

				int odbcError = 0;
				if ( odbcErr.Errors.Count > 0 ) {
					odbcError = odbcErr.Errors[ 0 ].NativeError;
				}

				RsaResponse response = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, odbcError, odbcErr.Message, odbcErr.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( HttpResponseException httpErr ) {

				Log.Error( $"Generata HttpResponseException non gestita : {httpErr.GetType().FullName}: {httpErr.Message}\n{httpErr.StackTrace}\n\n" );

				throw;

			}
			catch ( Exception err ) {

				RsaResponse response = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}

		}


		// PUT: api/Utenti/ChangePwd/
		[HttpPut]
		[Route( "api/utenti/changepassword" )]
		public FacileJson<UtentiDb> ChangePwd( [FromBody]FacileJson<ChangePassword> value ) {

			// validita' parametri

			if ( value is null ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
			}

			if ( value.Data is null ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
			}

			if ( value.Data.Count != value.RecordsTotal ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
			}

			if ( value.Data.Count != 1 ) {
				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non valido" );
			}

			// Both the token and the new password must be present in the body.
			if ( string.IsNullOrWhiteSpace( value.Data[ 0 ].token ) ) {

				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );

			}

			if ( string.IsNullOrWhiteSpace( value.Data[ 0 ].new_password ) ) {

				throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );

			}

			try {

				// The user code comes from the request through GetTokenPwdUser, and 0 means the
				// reset token there is missing, invalid or expired.
				int userToken = DbUtils.GetTokenPwdUser( Request );

				if ( userToken == 0 ) {

					throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Gettone cambio password non valido o scaduto" );

				}

				using ( OdbcConnection connection = new OdbcConnection( DbUtils.GetConnectionString() ) ) {

					connection.Open();

					OdbcCommand command = new OdbcCommand {
															Connection = connection
														};

					// ricerca utente da codice

					UtentiDb record = new UtentiDb();

					if ( !UtentiDb.Search( ref command, userToken, ref record ) ) {
						throw CreateHttpResponseException( HttpStatusCode.NotFound, "Utente non trovato" );
					}

					// ricerca token

					TokenDb token = new TokenDb();

					// Besides the request token, the token string in the body must match a stored
					// admin.token row.
					if ( !TokenDb.Search( ref command, value.Data[ 0 ].token, ref token ) ) {
						throw CreateHttpResponseException( HttpStatusCode.NotFound, "Tken non trovato" );
					}

					// cancellazione chiave

					command.CommandText = DbUtils.QueryAdapt( "DELETE FROM admin.token WHERE tok_token = ?" );

					// The stored token is deleted before the password changes, so each token works
					// only once. Because the delete comes first, a failing update still uses the
					// token up.
					command.Parameters.Clear();
					command.Parameters.Add( "token", OdbcType.Text ).Value = value.Data[ 0 ].token;

					command.ExecuteNonQuery();

					// cambio password effettiva

					string pswd = DbUtils.ComputeSha256Hash( value.Data[ 0 ].new_password ).ToUpper();
					// The same two stored forms are produced as in Pwd.
					string pbes = DbUtils.Crypt( value.Data[ 0 ].new_password );

					command.CommandText = DbUtils.QueryAdapt( "UPDATE admin.utenti1 SET ute_pwdhash = ?, ute_pwdpbes = ?, ute_last_update = Now() WHERE ute_codice = ?" );

					command.Parameters.Clear();
					command.Parameters.Add( "pswd", OdbcType.VarChar ).Value = pswd;
					command.Parameters.Add( "pbes", OdbcType.VarChar ).Value = pbes;
					command.Parameters.Add( "codice", OdbcType.Int ).Value = userToken;

					command.ExecuteNonQuery();

					if ( !UtentiDb.Search( ref command, userToken, ref record, true ) ) {
						throw CreateHttpResponseException( HttpStatusCode.NotFound, "Risorsa non trovata" );
					}

					connection.Close();

					// restituzione informazioni utente

					FacileJson<UtentiDb> facileResult = new FacileJson<UtentiDb>();

					if ( facileResult.Data == null ) {
						facileResult.Data = new List<UtentiDb>();
					}
					facileResult.Data.Add( record );

					facileResult.RecordsTotal++;


					return facileResult;

				}

			}
			catch ( RsaException rsaErr ) {

				RsaResponse response = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rsaErr.GetError(), rsaErr.Message, rsaErr.GetStackTrace() );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( OdbcException odbcErr ) {

				int odbcError = 0;
				if ( odbcErr.Errors.Count > 0 ) {
					odbcError = odbcErr.Errors[ 0 ].NativeError;
				}

				RsaResponse response = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, odbcError, odbcErr.Message, odbcErr.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( HttpResponseException httpErr ) {

				Log.Error( $"Generata HttpResponseException non gestita : {httpErr.GetType().FullName}: {httpErr.Message}\n{httpErr.StackTrace}\n\n" );

				throw;

			}
			catch ( Exception err ) {

				RsaResponse response = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}

		}

		[HttpGet]
		[Route( "api/utenti/getprofile/{codice}" )]
		[Route( "api/utenti/getprofile/{codice}/{joined}/{fulljoined}" )]
		public FacileJson<UtentiDb> GetProfile( int codice, bool joined = false, bool fulljoined = false ) {

			// This check runs before the try, so a mismatch between the token user and the route
			// code gives a 405 without the log line; callers can only read their own profile.
			int userToken = DbUtils.GetTokenUser( Request );

			if ( userToken != codice ) {

				throw CreateHttpResponseException( HttpStatusCode.MethodNotAllowed, RsaException.MethodNotAllowedMsg );

			}

			try {

				using ( OdbcConnection connection = new OdbcConnection( DbUtils.GetConnectionString() ) ) {

					connection.Open();

					OdbcCommand command = new OdbcCommand {
															Connection = connection
														};

					FacileJson<UtentiDb> facileResult = new FacileJson<UtentiDb>();

					UtentiDb record = new UtentiDb();

					// fulljoined only widens the Search flag. Groups and deposits are loaded the
					// same way either way, each ordered by creation time. An unknown code returns
					// an empty result, not a 404.
					if ( UtentiDb.Search( ref command, codice, ref record, joined || fulljoined ) ) {

						// recupero gruppi

						command.CommandText = DbUtils.QueryAdapt( UtentiGrDb.GetJoinQuery() + " WHERE utg_cod_ute = ? ORDER BY utg_created_at" );

						command.Parameters.Clear();

						command.Parameters.Add( "codice", OdbcType.Int ).Value = record.ute_codice;

						OdbcDataReader reader = command.ExecuteReader();

						while ( reader.Read() ) {

							// gestione iniziale select

							UtentiGrDb served = new UtentiGrDb();

							DbUtils.SqlRead( ref reader, ref served, null, false );

							// This method creates items and dep_items only when the first row
							// arrives.
							if ( record.items == null ) {
								record.items = new List<UtentiGrDb>();
							}
							record.items.Add( served );

						}

						reader.Close();

						// recupero depositi

						command.CommandText = DbUtils.QueryAdapt( UtentiDepDb.GetJoinQuery() + " WHERE udp_cod_ute = ? ORDER BY udp_created_at" );

						command.Parameters.Clear();

						command.Parameters.Add( "codice", OdbcType.Int ).Value = record.ute_codice;

						reader = command.ExecuteReader();

						while ( reader.Read() ) {

							// gestione iniziale select

							UtentiDepDb dep = new UtentiDepDb();

							DbUtils.SqlRead( ref reader, ref dep, null, false );

							if ( record.dep_items == null ) {
								record.dep_items = new List<UtentiDepDb>();
							}
							record.dep_items.Add( dep );

						}

						reader.Close();

						if ( facileResult.Data == null ) {
							facileResult.Data = new List<UtentiDb>();
						}
						facileResult.Data.Add( record );

						facileResult.RecordsTotal++;

					}

					connection.Close();

					return facileResult;

				}

			}
			catch ( RsaException rsaErr ) {

				RsaResponse response = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rsaErr.GetError(), rsaErr.Message, rsaErr.GetStackTrace() );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( OdbcException odbcErr ) {

				int odbcError = 0;
				if ( odbcErr.Errors.Count > 0 ) {
					odbcError = odbcErr.Errors[ 0 ].NativeError;
				}

				RsaResponse response = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, odbcError, odbcErr.Message, odbcErr.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( HttpResponseException httpErr ) {

				Log.Error( $"Generata HttpResponseException non gestita : {httpErr.GetType().FullName}: {httpErr.Message}\n{httpErr.StackTrace}\n\n" );

				throw;

			}
			catch ( Exception err ) {

				RsaResponse response = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}

		}

		// controllo permessi particolare anche senza password con tasto destro
		[HttpGet]
		[Route( "api/utenti/checkpermission/{user}/{password}/{menuid}" )]
		public FacileJson<bool> CheckPermission( string user, string password, int menuid ) {

			// Answers whether a menu is enabled for a user identified by userid and plain password
			// in the route. The password is hashed the way Pwd stores it and matched against
			// ute_pwdhash, and at most one row is read. Wrong credentials yield no rows, so the
			// caller gets an empty result rather than false.
			FacileJson<bool> facileResult = new FacileJson<bool>();

			try {

				using ( OdbcConnection connection = new OdbcConnection( DbUtils.GetConnectionString() ) ) {

					string pswd = DbUtils.ComputeSha256Hash( password ).ToUpper();

					UtentiDb utente = new UtentiDb();

					// The password is hashed before the connection opens, and only the hash is
					// sent to the database.
					connection.Open();

					OdbcCommand command = new OdbcCommand {

															Connection = connection,

															CommandText = DbUtils.QueryAdapt( "SELECT * FROM admin.utenti1 WHERE ute_userid = ? AND ute_pwdhash = ?", 1, 0 )

														};

					command.Parameters.Clear();
					command.Parameters.Add( "@usr", OdbcType.VarChar ).Value = user;
					command.Parameters.Add( "@pwd", OdbcType.VarChar ).Value = pswd;

					OdbcDataReader reader = command.ExecuteReader();

					while ( reader.Read() ) {

						// enabled starts true for each row, so a user whose ute_facile does not
						// contain menuid is allowed.
						bool enabled = true;

						// gestione iniziale select

						DbUtils.Initialize( ref utente, false );

						DbUtils.SqlRead( ref reader, ref utente, UtentiDb.GetJoinExcludeFields( false ), false );

						// ute_facile is read as 1000 consecutive 32-bit integers at byte offsets
						// 0, 4, up to 3996, and finding menuid marks the menu as not enabled:
						// menuid 32885 stored at bytes 8 to 11 gives false. BitConverter throws
						// when the array is shorter than 4000 bytes, which reaches the client as a
						// generic 500.
						for ( int x = 0; x < 1000; x++ ) {

							if ( BitConverter.ToInt32( utente.ute_facile, x * 4 ) == menuid ) {

								enabled = false;

								break;

							}

						}

						if ( facileResult.Data == null ) {
							facileResult.Data = new List<bool>();
						}
						facileResult.Data.Add( enabled );

						facileResult.RecordsTotal++;

					}

					reader.Close();

					connection.Close();

				}


			}
			catch ( RsaException rsaErr ) {

				RsaResponse response = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rsaErr.GetError(), rsaErr.Message, rsaErr.GetStackTrace() );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( OdbcException odbcErr ) {

				int odbcError = 0;
				if ( odbcErr.Errors.Count > 0 ) {
					odbcError = odbcErr.Errors[ 0 ].NativeError;
				}

				RsaResponse response = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, odbcError, odbcErr.Message, odbcErr.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}
			catch ( HttpResponseException httpErr ) {

				Log.Error( $"Generata HttpResponseException non gestita : {httpErr.GetType().FullName}: {httpErr.Message}\n{httpErr.StackTrace}\n\n" );

				throw;

			}
			catch ( Exception err ) {

				RsaResponse response = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace );

				throw CreateHttpResponseException( HttpStatusCode.InternalServerError, response );

			}

			return facileResult;

		}

		[HttpGet]
		[Route( "api/utenti/checkfatins/{user}/{password}" )]
		public FacileJson<bool> CheckFattureIns( string user, string password ) {

			// Each wrapper below calls CheckPermission with its own fixed menu id, and the route
			// keeps user and password as path segments.
			return CheckPermission( user, password, 32885 );

		}

		[HttpGet]
		[Route( "api/utenti/checkfatmod/{user}/{password}" )]
		public FacileJson<bool> CheckFattureMod( string user, string password ) {

			return CheckPermission( user, password, 32886 );

		}

		[HttpGet]
		[Route( "api/utenti/checkfatrie/{user}/{password}" )]
		public FacileJson<bool> CheckFattureRie( string user, string password ) {

			return CheckPermission( user, password, 32890 );

		}

		[HttpGet]
		[Route( "api/utenti/checkddtins/{user}/{password}" )]
		public FacileJson<bool> CheckDdtIns( string user, string password ) {

			return CheckPermission( user, password, 32887 );

		}

		[HttpGet]
		[Route( "api/utenti/checkddtmod/{user}/{password}" )]
		public FacileJson<bool> CheckDdtMod( string user, string password ) {

			return CheckPermission( user, password, 32888 );

		}

		[HttpGet]
		[Route( "api/utenti/checkddtrie/{user}/{password}" )]
		public FacileJson<bool> CheckDdtRie( string user, string password ) {

			return CheckPermission( user, password, 32900 );

		}

		[HttpGet]
		[Route( "api/utenti/checkordins/{user}/{password}" )]
		public FacileJson<bool> CheckOrdIns( string user, string password ) {

			return CheckPermission( user, password, 32972 );

		}

		[HttpGet]
		[Route( "api/utenti/checkordmod/{user}/{password}" )]
		public FacileJson<bool> CheckOrdMod( string user, string password ) {

			return CheckPermission( user, password, 32973 );

		}

		[HttpGet]
		[Route( "api/utenti/checkordrie/{user}/{password}" )]
		public FacileJson<bool> CheckOrdRie( string user, string password ) {

			return CheckPermission( user, password, 33066 );

		}

	}

}
