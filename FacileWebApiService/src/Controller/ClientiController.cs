/*
 * Exposes the customer table admin.clienti1 through ASP.NET Web API actions: reading, counting,
 * inserting, updating, partial updating, deleting, sync export and import, and discount counters.
 * Most actions open their own OdbcConnection, adapt their SQL text with DbUtils.QueryAdapt and map
 * rows into ClientiDb records with DbUtils.SqlRead. Other actions pass a null command into
 * ClientiDb.Search or use the DbUtils.SqlWrite overload that takes no command. Results and request
 * bodies share the FacileJson wrapper, and incoming bodies must state RecordsTotal equal to
 * Data.Count. Failures become HTTP errors carrying an RsaResponse tagged RSA, ODBC or generic,
 * while HttpResponseExceptions raised earlier are logged with Serilog and passed on unchanged.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
	/// <summary>
	/// The class inherits CreateHttpResponseException from RsaApiController. The CORS attribute
	/// admits cross-origin requests from any origin, with any header and any method, on every
	/// action below.
	/// </summary>
	[EnableCors(origins: "*", headers: "*", methods: "*")]
	public class ClientiController : RsaApiController
	{

		/// <summary>
		/// Dati vuoti cliente
		/// </summary>
		// GET api/clienti/blank
		[HttpGet]
		public FacileJson<ClientiDb> Blank()
		{
			// Returns exactly one record, the ClientiDb prepared by ClientiDb.Blank over an open
			// connection, with RecordsTotal 1. Post and FindOrPost make the same Blank call to
			// seed their first new code and the default cli_pag.
			FacileJson<ClientiDb> json = new FacileJson<ClientiDb>();

			try
			{
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();
					OdbcCommand cmd = new OdbcCommand { Connection = connection };

					ClientiDb cli_base = new ClientiDb();
					// Both cmd and cli_base are passed by ref, so Blank may replace either one.
					// Whatever cli_base holds afterwards is what the response carries.
					ClientiDb.Blank(ref cmd, ref cli_base);

					// The list is created on first use. The same guard recurs in each action that
					// appends rows.
					if (json.Data == null)
						json.Data = new List<ClientiDb>();

					json.Data.Add(cli_base);
					json.RecordsTotal++;
				}
			}
			catch (RsaException ex)
			{
				// The RsaException's own error code and stack trace are packed into an RsaResponse
				// tagged RSA_EXCEPTION and sent with status 500.
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				// Only the first ODBC error record's native code is reported. With an empty Errors
				// collection the code stays 0.
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				// An HttpResponseException raised inside the try keeps its own status: it is
				// logged with type, message and stack trace and rethrown unchanged. This catch
				// must precede catch (Exception), which the compiler also requires, or the generic
				// branch would rewrap it as a 500.
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				// Any other exception becomes GENERIC_EXCEPTION with native code 0.
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			return json;
		}

		/// <summary>
		/// Ritorna il numero di clienti
		/// </summary>
		// GET api/clienti/getcount
		// GET api/clienti/getcount/?filter=[filter]
		// GET api/clienti/getcount/{query}
		public FacileJson<ClientiDb> GetCount(string id = "")
		{
			// The result travels only in RecordsTotal; Data is never filled by this action.
			FacileJson<ClientiDb> json = new FacileJson<ClientiDb>();

			try
			{
				// The condition text goes through the SqlDangerCheck extension before any
				// connection opens. A true result raises an RsaException with the reserved-words
				// message and code, and the catch below returns only that message as a 500.
				if (id.SqlDangerCheck())
					throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();
					OdbcCommand cmd = new OdbcCommand { Connection = connection };

					// An empty or whitespace id counts the whole table, including rows with
					// cli_codice 0 or below, whereas Get always adds cli_codice > 0.
					if (string.IsNullOrWhiteSpace(id))
					{
						cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.clienti1");
					}
					else
					{
						// The id text is appended verbatim as the WHERE condition, so it must be
						// SQL the database accepts, such as cli_provincia = 'FR'.
						cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.clienti1 WHERE " + id);
					}
					// ExecuteScalar yields the single COUNT value. Convert.ToInt64 accepts
					// whichever numeric type the driver returns.
					json.RecordsTotal = Convert.ToInt64(cmd.ExecuteScalar());

					connection.Close();
				}
			}
			catch (RsaException ex)
			{
				// Unlike the other actions, this one reports errors as plain strings rather than
				// RsaResponse objects. The RSA case sends only the message, while the ODBC and
				// generic cases append the stack trace.
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex.Message);
			}
			catch (OdbcException ex)
			{
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex.Message + " " + ex.StackTrace);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex.Message + " " + ex.StackTrace);
			}

			return json;
		}

		/// <summary>
		/// Ritorna una lista di clienti
		/// </summary>
		/// <param name="top">Records massimi da leggere, se 0 tutti</param>
		/// <param name="skip">Record da saltare, se 0 nessuno</param>
		/// <param name="orderby">Ordinamento custom es "cli_desc ASC, cli_codice DESC"</param>
		/// <param name="search">Stringa di ricerca</param>
		/// <param name="filter">Filtro expression Tree<br />es: cli_desc.Contains("ESEMPIO") AND cli_provincia = "FR" OR cli_tessera.Length == 16</param>
		/// <param name="inlinecount">Se true, esegue una count dei record</param>
		/// <param name="joined">Se true, include i campi delle tabelle unite</param>
		// GET api/clienti/get
		// GET api/clienti/get/?top={top}&skip={skip}&orderby={orderby}&search={search}&filter={filter}&inlinecount={inlinecount}&joined={joined}
		[HttpGet]
		[Route("api/clienti/get")]
		public FacileJson<ClientiDb> Get(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
		{
			// Only filter is screened here, before the connection opens. orderby is validated
			// later by IsOrderByList, and search is never concatenated into the SQL, only bound as
			// parameters.
			try
			{
				if (filter.SqlDangerCheck())
					throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();
					OdbcCommand cmd = new OdbcCommand() { Connection = connection };
					FacileJson<ClientiDb> json = new FacileJson<ClientiDb>();
					json.Data = new List<ClientiDb>();

					// st holds the upper-cased search text or stays empty, and later branches test
					// st, so a whitespace-only search adds no condition. No % wildcards are added,
					// so the caller's text is the whole LIKE pattern: "ROSS%" matches values
					// starting with ROSS, while "ROSS" matches only equal values.
					string st = "";
					if (!String.IsNullOrWhiteSpace(search))
						st = search.ToUpper();

					long count = 0;

					// 2021-11-26 spostata la conta inline qui perchè la stringa di ricerca non ho voglia rifarla 2 volte
					if (inlinecount)
					{
						string qrc = "SELECT COUNT(*) FROM admin.clienti1";
						qrc = qrc + " WHERE cli_codice > 0";
						if (!string.IsNullOrWhiteSpace(filter))
						{
							qrc = qrc + " AND (" + filter + ")";
						}
						if (!string.IsNullOrWhiteSpace(st))
						{
							// There are ten ? markers, one per searched column. Only cli_email is
							// wrapped in UPPER, and cli_codice is cast to trimmed text so a
							// pattern like "12%" can match codes.
							qrc += " AND (cli_desc LIKE ? OR cli_indirizzo LIKE ? OR cli_citta LIKE ? OR cli_piva LIKE ? OR cli_codfis LIKE ? OR cli_tessera LIKE ? OR cli_tel LIKE ? OR cli_cel LIKE ? OR UPPER(cli_email) LIKE ? OR TRIM(CAST(cli_codice AS VARCHAR(15))) LIKE ?)";
						}

						cmd.CommandText = DbUtils.QueryAdapt(qrc);
						// ODBC binds parameters by position, not by name, so the ten values must
						// be added in marker order. All ten carry the same text, and the names
						// clip1 to clip0 are only labels. Clearing first keeps leftover parameters
						// from shifting the positions.
						cmd.Parameters.Clear();

						if (!string.IsNullOrWhiteSpace(st))
						{
							cmd.Parameters.Add("clip1", OdbcType.VarChar).Value = st;
							cmd.Parameters.Add("clip2", OdbcType.VarChar).Value = st;
							cmd.Parameters.Add("clip3", OdbcType.VarChar).Value = st;
							cmd.Parameters.Add("clip4", OdbcType.VarChar).Value = st;
							cmd.Parameters.Add("clip5", OdbcType.VarChar).Value = st;
							cmd.Parameters.Add("clip6", OdbcType.VarChar).Value = st;
							cmd.Parameters.Add("clip7", OdbcType.VarChar).Value = st;
							cmd.Parameters.Add("clip8", OdbcType.VarChar).Value = st;
							cmd.Parameters.Add("clip9", OdbcType.VarChar).Value = st;
							cmd.Parameters.Add("clip0", OdbcType.VarChar).Value = st;
						}

						count = Convert.ToInt64(cmd.ExecuteScalar());
					}

					// With joined the base SELECT comes from ClientiDb.GetGridJoinQuery; otherwise
					// the plain table is read. The WHERE text appended next must suit either form.
					string query = joined ? ClientiDb.GetGridJoinQuery() : "SELECT * FROM admin.clienti1";
					// cli_codice > 0 keeps codes of zero and below out of every list, as in the
					// count query.
					query = query + " WHERE cli_codice > 0";
					if (!string.IsNullOrWhiteSpace(filter))
					{
						// The filter is wrapped in parentheses so an OR inside it stays under the
						// AND: the filter a OR b yields cli_codice > 0 AND (a OR b).
						query += " AND (" + filter + ")";
					}
					if (!string.IsNullOrWhiteSpace(st))
					{
						query += " AND (cli_desc LIKE ? OR cli_indirizzo LIKE ? OR cli_citta LIKE ? OR cli_piva LIKE ? OR cli_codfis LIKE ? OR cli_tessera LIKE ? OR cli_tel LIKE ? OR cli_cel LIKE ? OR UPPER(cli_email) LIKE ? OR TRIM(CAST(cli_codice AS VARCHAR(15))) LIKE ?)";
					}
					// Without orderby, rows are sorted by cli_codice.
					if (String.IsNullOrWhiteSpace(orderby))
					{
						query += " ORDER BY cli_codice";
					}
					else
					{
						// A custom orderby must pass the IsOrderByList extension, or a 400 is
						// thrown. That exception travels through the HttpResponseException branch
						// and keeps its status.
						if (!orderby.IsOrderByList())
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
						query += " ORDER BY " + orderby;
					}
					// top and skip are handed to DbUtils.QueryAdapt together with the finished
					// text. Per the parameter docs, 0 for either means no limit or no skip.
					cmd.CommandText = DbUtils.QueryAdapt(query, top, skip);
					// The command is cleared again because the count step may have left ten
					// parameters on it. They are re-added in the same order for the ten markers of
					// the data query.
					cmd.Parameters.Clear();
					if (!string.IsNullOrWhiteSpace(st))
					{
						cmd.Parameters.Add("clip1", OdbcType.VarChar).Value = st;
						cmd.Parameters.Add("clip2", OdbcType.VarChar).Value = st;
						cmd.Parameters.Add("clip3", OdbcType.VarChar).Value = st;
						cmd.Parameters.Add("clip4", OdbcType.VarChar).Value = st;
						cmd.Parameters.Add("clip5", OdbcType.VarChar).Value = st;
						cmd.Parameters.Add("clip6", OdbcType.VarChar).Value = st;
						cmd.Parameters.Add("clip7", OdbcType.VarChar).Value = st;
						cmd.Parameters.Add("clip8", OdbcType.VarChar).Value = st;
						cmd.Parameters.Add("clip9", OdbcType.VarChar).Value = st;
						cmd.Parameters.Add("clip0", OdbcType.VarChar).Value = st;
					}

					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						ClientiDb record = new ClientiDb();
						// Each record is first set up by DbUtils.Initialize and then filled by
						// DbUtils.SqlRead, which receives a list of fields to leave out: the grid
						// list for joined reads and the join list otherwise.
						DbUtils.Initialize(ref record);
						DbUtils.SqlRead(ref reader, ref record, joined ? ClientiDb.GetGridExcludeFields() : ClientiDb.GetJoinExcludeFields());

						json.Data.Add(record);

						// RecordsTotal grows by one per row read, so without inlinecount it equals
						// the number of rows in this page.
						json.RecordsTotal++;
					}
					reader.Close();

					connection.Close();

					// With inlinecount, the per-row tally is replaced by the full count. For
					// example, 250 matching rows read with top 20 give 20 items in Data but
					// RecordsTotal 250.
					if (inlinecount)
						json.RecordsTotal = count;

					// Returning inside the using block still disposes the connection.
					return json;
				}
			}
			catch (RsaException ex)
			{
				// This mapping of RsaException, OdbcException and other errors to 500 responses
				// matches the one in Blank.
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
		}

		/// <summary>
		/// Ritorna una lista di clienti con i dati delle tabelle unite
		/// </summary>
		/// <param name="top">Records massimi da leggere, se 0 tutti</param>
		/// <param name="skip">Record da saltare, se 0 nessuno</param>
		/// <param name="orderby">Ordinamento custom es "cli_desc ASC, cli_codice DESC"</param>
		/// <param name="search">Stringa di ricerca</param>
		/// <param name="filter">Filtro expression Tree<br />es: cli_desc.Contains("ESEMPIO") AND cli_provincia = "FR" OR cli_tessera.Length == 16</param>
		/// <param name="inlinecount">Se true, esegue una count dei record</param>
		// GET api/clienti/getjoined
		// GET api/clienti/getjoined/?top={top}&skip={skip}&orderby={orderby}&search={search}&filter={filter}&inlinecount={inlinecount}
		[HttpGet]
		[Route("api/clienti/getjoined")]
		public FacileJson<ClientiDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
		{
			// Runs the list Get with joined forced to true. Validation, paging and counting are
			// identical.
			return Get(top, skip, orderby, search, filter, inlinecount, true);
		}

		/// <summary>
		/// Ritorna un cliente, oppure records vuoti
		/// </summary>
		/// <param name="codice">Il codice cliente</param>
		/// <param name="joined">Se true, include i dati delle tabelle unite</param>
		// GET api/clienti/get/{codice}
		// GET api/clienti/get/{codice}/{joined}
		[HttpGet]
		[Route("api/clienti/get/{codice}")]
		[Route("api/clienti/get/{codice}/{joined}")]
		[Route("api/clienti/getbyid/{codice}")]
		public FacileJson<ClientiDb> Get(int codice, bool joined = false)
		{
			try
			{
				// When ClientiDb.Search reports no match, the response carries no rows and
				// RecordsTotal 0 rather than a 404.
				FacileJson<ClientiDb> json = new FacileJson<ClientiDb>();
				ClientiDb cliente = new ClientiDb();

				// cmd is passed as null by ref; this action opens no connection of its own.
				OdbcCommand cmd = null;

				// The joined flag is forwarded to Search unchanged.
				if (ClientiDb.Search(ref cmd, codice, ref cliente, joined))
				{
					if (json.Data == null)
						json.Data = new List<ClientiDb>();

					json.Data.Add(cliente);
					json.RecordsTotal++;
				}

				return json;
			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
		}

		/// <summary>
		/// Ritorna il cliente con i dati delle tabelle unite
		/// </summary>
		/// <param name="id">Il codice cliente</param>
		// GET api/clienti/getjoinedbyid/5
		[HttpGet]
		public FacileJson<ClientiDb> GetJoinedById(int id)
		{
			// Delegates to Get(codice, joined) with joined set to true.
			return Get(id, true);
		}

		/// <summary>
		/// Ritorna una lista di documenti associati ad un cliente
		/// </summary>
		/// <param name="codice">Il codice cliente</param>
		/// <param name="tipo">Il codice tipo documenti</param>
		// GET api/clienti/documenti/{codice}/{tipo}
		[HttpGet]
		[Route("api/clienti/documenti/{codice}/{tipo}")]
		public GenericJson Documenti(int codice, short tipo)
		{
			try
			{
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					// Four positional ? markers are bound below in order: year, document type,
					// relation and customer code. The LEFT JOIN keeps documents whose agent has no
					// match, with age_desc coalesced to an empty string. The newest document dates
					// come first, and ties are ordered by document number.
					string query = @"
					SELECT fat_anno, fat_tipo, fat_n_doc, fat_registro, fat_d_doc, fat_age, fat_credito, fat_tot_fattura, fat_status, COALESCE(age_desc,'') AS age_desc
					FROM admin.fatture2
					LEFT JOIN admin.agenti1 ON fat_age = age_codice
					WHERE fat_anno = ? AND fat_tipo = ? AND fat_rel = ? AND fat_inte = ?
					ORDER BY fat_d_doc DESC, fat_n_doc
					";

					GenericJson json = new GenericJson();
					connection.Open();
					OdbcCommand cmd = new OdbcCommand { Connection = connection };
					cmd.CommandText = DbUtils.QueryAdapt(query);
					cmd.Parameters.Clear();
					// The year is not an action parameter: it comes from
					// DbUtils.GetImpoOptions().dit_anno, so only documents of that configured year
					// are returned. MovRel.REL_CLI is compared with fat_rel, and the customer code
					// with fat_inte.
					cmd.Parameters.Add("anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
					cmd.Parameters.Add("tipo", OdbcType.Int).Value = tipo;
					cmd.Parameters.Add("rel", OdbcType.Int).Value = MovRel.REL_CLI;
					cmd.Parameters.Add("codcli", OdbcType.Int).Value = codice;
					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						// Each row becomes an ExpandoObject keyed by column name, so the response
						// shape follows the SELECT list. String values are trimmed, which strips
						// padding such as CHAR filling. Other values, DBNull included, pass
						// through unchanged.
						IDictionary<string, object> eo = new ExpandoObject() as IDictionary<string, object>;
						for (int i = 0; i < reader.FieldCount; i++)
						{
							object field = reader.GetValue(i);
							string str = field as string;
							if (str != null)
								eo.Add(reader.GetName(i), str.Trim());
							else
								eo.Add(reader.GetName(i), field);
						}
						// With no matching documents, Data stays unassigned and RecordsTotal stays
						// 0.
						if (json.Data == null)
							json.Data = new List<ExpandoObject>();
						json.Data.Add((ExpandoObject)eo);
						json.RecordsTotal++;
					}
					reader.Close();

					connection.Close();
					return json;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				// The ODBC native code is extracted in the same way as in the other actions.
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
		}

		/// <summary>
		/// Ritorna i clienti che hanno la tessera fidelity
		/// </summary>
		// GET api/clienti/
		[HttpGet]
		[ActionName("fidelity")]
		public FacileJson<ClientiDb> GetFidelity()
		{
			// Lists every customer with a non-empty cli_tessera and a code above 0, using the
			// SELECT from ClientiDb.GetJoinQuery, with no paging or filter.
			FacileJson<ClientiDb> json = new FacileJson<ClientiDb>();

			try
			{
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();
					OdbcCommand cmd = new OdbcCommand { Connection = connection };
					cmd.CommandText = DbUtils.QueryAdapt(ClientiDb.GetJoinQuery() + " WHERE cli_codice > 0 AND cli_tessera != ''");

					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						ClientiDb record = new ClientiDb();
						DbUtils.Initialize(ref record);
						// Here SqlRead receives no exclude list, unlike the list Get.
						DbUtils.SqlRead(ref reader, ref record);

						if (json.Data == null)
							json.Data = new List<ClientiDb>();

						json.Data.Add(record);

						json.RecordsTotal++;
					}
					reader.Close();

					connection.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			return json;
		}


		/// <summary>
		/// Ritorna il cliente che ha una determinata tessera fidelity
		/// </summary>
		/// <param name="id">Codice tessera fidelity</param>
		// GET api/clienti/
		[HttpGet]
		[ActionName("tessera")]
		public FacileJson<ClientiDb> GetTessera(string id)
		{
			// Matches the card code exactly. Several rows come back if the code occurs more than
			// once, and no match leaves Data empty.
			FacileJson<ClientiDb> json = new FacileJson<ClientiDb>();

			try
			{
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();
					OdbcCommand cmd = new OdbcCommand { Connection = connection };
					cmd.CommandText = DbUtils.QueryAdapt(ClientiDb.GetJoinQuery() + " WHERE cli_codice > 0 AND cli_tessera = ?");
					cmd.Parameters.Clear();
					// The single ? receives id by position, so the @tessera name is only a label.
					// The value is bound as Char.
					cmd.Parameters.Add("@tessera", OdbcType.Char).Value = id;

					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						ClientiDb record = new ClientiDb();
						DbUtils.Initialize(ref record);
						DbUtils.SqlRead(ref reader, ref record);

						if (json.Data == null)
							json.Data = new List<ClientiDb>();

						json.Data.Add(record);

						json.RecordsTotal++;
					}
					reader.Close();

					connection.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			return json;
		}

		/// <summary>
		/// Ritorna una lista di clienti non sincronizzati da un database ad un altro
		/// </summary>
		/// <param name="limit">Limite del numero di righe da leggere</param>
		/// <param name="offset">Riga dalla quale iniziare a leggere</param>
		/// <param name="data">Data Utlima modifica con la quale iniziare a leggere</param>
		// GET api/clienti/
		[HttpGet]
		// basilare
		[Route("api/clienti/getforsync")]
		[Route("api/clienti/getforsync/{limit}")]
		[Route("api/clienti/getforsync/{limit}/{offset}")]
		[Route("api/clienti/getforsync/{limit}/{offset}/{data}")]
		public FacileJson<ClientiDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
		{
			// Exports raw clienti1 rows for synchronization, with limit and offset passed to
			// DbUtils.QueryAdapt.
			FacileJson<ClientiDb> json = new FacileJson<ClientiDb>();

			try
			{
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();
					OdbcCommand cmd = new OdbcCommand { Connection = connection };
					// With a date, rows changed at or after it come back in cli_last_update order.
					// Because of >=, a row whose timestamp equals the passed value is returned
					// again. Without a date, all rows, including codes 0 and below, come back in
					// code order.
					if (data != null)
					{
						cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.clienti1 WHERE cli_last_update >= ? ORDER BY cli_last_update", limit, offset);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
					}
					else
					{
						cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.clienti1 ORDER BY cli_codice", limit, offset);
						cmd.Parameters.Clear();
					}

					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						ClientiDb record = new ClientiDb();
						// No DbUtils.Initialize runs before SqlRead here, so fields that SqlRead
						// leaves out keep the defaults of new ClientiDb(). The join exclude list
						// is applied as in the plain list Get.
						DbUtils.SqlRead(ref reader, ref record, ClientiDb.GetJoinExcludeFields());

						if (json.Data == null)
							json.Data = new List<ClientiDb>();

						json.Data.Add(record);

						json.RecordsTotal++;
					}
					reader.Close();

					connection.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			return json;
		}

		/// <summary>
		/// Inserimento di una lista di clienti da sincronizzazione
		/// </summary>
		/// <param name="value">Valore incapsulato di tipo lista di clienti</param>
		// POST api/clienti/postfromsync
		[HttpPost]
		[Route("api/clienti/postfromsync")]
		public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<ClientiDb> value)
		{
			// These body checks run outside the try, so their 400 responses bypass the logging
			// branch. The body must be non-null, carry a Data list, and state RecordsTotal equal
			// to Data.Count.
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			FacileJson<TableSync> json = new FacileJson<TableSync>();

			try
			{
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();
					OdbcCommand cmd = new OdbcCommand { Connection = connection };

					// Each record is written on its own with DB_BULK_INS on the shared command. A
					// failure is recorded in that record's TableSync.ex and the loop goes on, so
					// one bad row does not stop the rest.
					foreach (ClientiDb cli in value.Data)
					{
						TableSync msg = new TableSync();

						ClientiDb outd = cli;
						// msg.codice is the code sent by the caller, taken before the write.
						// Unlike Post, no new code comes from ClientiDb.Blank here.
						msg.codice = outd.cli_codice;

						try
						{
							object outfieldsm = null;
							DbUtils.SqlWrite(ref cmd, ClientiDb.Write, DbMessage.DB_BULK_INS, ref outd, ref outfieldsm);
						}
						catch (RsaException ex)
						{
							msg.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
						}
						catch (OdbcException ex)
						{
							int native = 0;
							if (ex.Errors.Count > 0)
							{
								native = ex.Errors[0].NativeError;
							}
							msg.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
						}
						catch (Exception ex)
						{
							msg.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
						}
						finally
						{
							if (json.Data == null)
								json.Data = new List<TableSync>();

							json.Data.Add(msg);

							json.RecordsTotal++;
						}
					}
					// Only errors outside the per-record writes, such as failing to open the
					// connection, reach the outer catches and fail the whole request.
					connection.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			return json;
		}

		/// <summary>
		/// Inserimento di una lista di clienti
		/// </summary>
		/// <param name="value">Valore incapsulato di tipo lista di clienti</param>
		// POST api/clienti
		public async Task<FacileJson<ClientiDb>> Post([FromBody] FacileJson<ClientiDb> value)
		{
			// Same body checks as PostFromSync, also outside the try.
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			FacileJson<ClientiDb> json = new FacileJson<ClientiDb>();

			try
			{
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();
					OdbcCommand cmd = new OdbcCommand { Connection = connection };
					// ClientiDb.Blank supplies the starting cli_codice and the default cli_pag for
					// every record in the batch.
					ClientiDb cli_base = new ClientiDb();
					ClientiDb.Blank(ref cmd, ref cli_base);

					// The first stored record takes cli_base.cli_codice, and each later one takes
					// one more than the last code written, since cli_base.cli_codice is updated
					// after every insert. If Blank yields 100, three records get 100, 101 and 102.
					// first turns false only after a successful re-read.
					bool first = true;
					foreach (ClientiDb cli in value.Data)
					{
						// ClientiDb is a reference type, as the null assignment to testtes shows.
						// So outd and cli are the same object, and defaults set through cli below
						// also reach the row written through outd.
						ClientiDb outd = cli;

						if (first)
						{
							outd.cli_codice = cli_base.cli_codice;
						}
						else
						{
							outd.cli_codice = 1 + cli_base.cli_codice;
						}

						// The name is upper-cased and trimmed, and a null becomes an empty string,
						// which the empty-name check further down handles.
						outd.cli_rag_soc1 = (outd.cli_rag_soc1 ?? string.Empty).ToUpper().Trim();
						// Names over 45 characters are split. If cli_rag_soc2 is blank it receives
						// characters 45 to 89, and rag_soc1 keeps the first 45. A 60-character
						// name gives rag_soc2 its last 15 characters. If rag_soc2 is already
						// filled, the overflow is dropped.
						if (cli.cli_rag_soc1.Length > 45)
						{
							if (String.IsNullOrWhiteSpace(cli.cli_rag_soc2))
							{
								cli.cli_rag_soc2 = cli.cli_rag_soc1.Substring(45, Math.Min(45, cli.cli_rag_soc1.Length - 45));
							}
							cli.cli_rag_soc1 = cli.cli_rag_soc1.Substring(0, 45);
						}
						cli.cli_rag_soc1 = cli.cli_rag_soc1.Trim();
						cli.cli_rag_soc2 = cli.cli_rag_soc2.Trim();

						// A blank cli_pers defaults to F, and for F a blank cli_sesso becomes M. A
						// zero cli_scaglione becomes 1.
						if (String.IsNullOrWhiteSpace(cli.cli_pers))
							cli.cli_pers = "F";

						if (String.IsNullOrWhiteSpace(cli.cli_sesso))
						{
							if (cli.cli_pers == "F")
							{
								cli.cli_sesso = "M";
							}
						}

						if (cli.cli_scaglione == 0)
						{
							cli.cli_scaglione = 1;
						}
						// Zero price lists are first taken from the configured dit_listino and
						// dit_listino_tra, then range-checked below.
						if (cli.cli_listino == 0)
						{
							cli.cli_listino = (Int16)DbUtils.GetImpoOptions().dit_listino;
						}
						if (cli.cli_listino_tra == 0)
						{
							cli.cli_listino_tra = (Int16)DbUtils.GetImpoOptions().dit_listino_tra;
						}

						// The acquisition date is always set to now, overriding any value the
						// caller sent.
						cli.cli_data_acquisiz = DateTime.Now;

						// A zero payment code takes the default from the Blank record.
						if (cli.cli_pag == 0)
						{
							cli.cli_pag = (Int16)cli_base.cli_pag;
						}
						// A cli_listino outside 1 to 3 becomes 1 and a cli_listino_tra outside 1
						// to 3 becomes 2, so a configured default of 5 still ends as 1.
						if (cli.cli_listino < 1 || cli.cli_listino > 3)
						{
							cli.cli_listino = 1;
						}
						if (cli.cli_listino_tra < 1 || cli.cli_listino_tra > 3)
						{
							cli.cli_listino_tra = 2;
						}
						// A zero cli_ragg becomes 1 and a zero cli_trasporto becomes 3.
						if (cli.cli_ragg == 0)
						{
							cli.cli_ragg = 1;
						}
						if (cli.cli_trasporto == 0)
						{
							cli.cli_trasporto = 3;
						}

						// An empty name fails a single-record request with 400 but only skips the
						// record in a batch. A batch can therefore return fewer rows than it sent.
						if (string.IsNullOrWhiteSpace(outd.cli_rag_soc1))
						{
							if (value.Data.Count == 1)
							{
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La Ragione Sociale 1 non può essere vuota");
							}
							continue;
						}

						// Unlike the empty-name case, length errors abort the whole request, in a
						// batch too.
						if (outd.cli_rag_soc1.Length > 45)
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La Ragione Sociale 1/Cognome non può essere più lunga di 45 caratteri");
						if (!string.IsNullOrWhiteSpace(outd.cli_rag_soc2) && outd.cli_rag_soc2.Length > 45)
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La Ragione Sociale 2/Nome non può essere più lunga di 45 caratteri");

						// Veririfica tessera fidelity se non è vuota
						if (!string.IsNullOrWhiteSpace(outd.cli_tessera))
						{
							// The card code is trimmed before the 13-character limit and the
							// duplicate lookup, so " 123 " is checked and stored as "123".
							outd.cli_tessera = outd.cli_tessera.Trim();

							if (outd.cli_tessera.Length > 13)
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice della tessera fidelity non può esse più lungo di 13 caratteri");

							ClientiDb testtes = null;
							// If SearchTessera finds any existing customer with this card code,
							// the request is rejected with 400.
							if (ClientiDb.SearchTessera(ref cmd, outd.cli_tessera, ref testtes))
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice della tessera fidelity è già presente in archivio");
						}

						object outfieldsm = null;
						// The insert uses the DbUtils.SqlWrite overload without the shared
						// command. outd is passed by ref, and its cli_codice afterwards feeds the
						// next record's code.
						DbUtils.SqlWrite(ClientiDb.Write, DbMessage.DB_INSERT, ref outd, ref outfieldsm, true);

						cli_base.cli_codice = outd.cli_codice;

						// The stored row is read back with joined true, and that version, not the
						// input, goes into the response.
						if (ClientiDb.Search(ref cmd, outd.cli_codice, ref outd, true))
						{
							if (json.Data == null)
								json.Data = new List<ClientiDb>();

							json.Data.Add(outd);

							json.RecordsTotal++;

							// An SMS is sent only when the customer has a mobile number and the
							// startup options define a text. Each send is awaited before the next
							// record, and an exception from it falls into the generic catch as a
							// 500.
							if (!String.IsNullOrWhiteSpace(cli.cli_cel) && !String.IsNullOrWhiteSpace(DbUtils.GetStartupOptions().SmsText))
							{
								ZallaDexSmS sms = new ZallaDexSmS();
								await sms.SendMessage(cli.cli_cel, DbUtils.GetStartupOptions().SmsText);
							}

							first = false;
						}
					}

					connection.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			return json;
		}

		/// <summary>
		/// Search or create cliente
		/// </summary>
		/// <param name="value">Valore incapsulato di tipo lista cliente</param>
		// POST api/clienti/findorpost
		[HttpPost]
		public async Task<FacileJson<ClientiDb>> FindOrPost([FromBody] FacileJson<ClientiDb> value)
		{
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			// Works like Post, except that a record whose card code already exists returns the
			// stored customer instead of being inserted.
			FacileJson<ClientiDb> json = new FacileJson<ClientiDb>();

			try
			{
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();
					OdbcCommand cmd = new OdbcCommand { Connection = connection };
					ClientiDb cli_base = new ClientiDb();
					ClientiDb.Blank(ref cmd, ref cli_base);

					bool first = true;
					foreach (ClientiDb cli in value.Data)
					{
						object outfieldsm = null;
						ClientiDb outd = cli;

						// The lookup uses the card code exactly as sent, before trimming. A hit
						// adds the existing customer to the response and skips defaults,
						// validation and insert for that record.
						if (!string.IsNullOrWhiteSpace(outd.cli_tessera))
						{
							ClientiDb outc = new ClientiDb();
							if (ClientiDb.SearchTessera(ref cmd, outd.cli_tessera, ref outc))
							{
								if (json.Data == null)
									json.Data = new List<ClientiDb>();

								json.Data.Add(outc);
								json.RecordsTotal++;

								continue;
							}
						}

						// Codes are assigned in the same sequence as in Post: the first stored
						// record takes the Blank code, each later one the last written code plus
						// one.
						if (first)
						{
							outd.cli_codice = cli_base.cli_codice;
						}
						else
						{
							outd.cli_codice = 1 + cli_base.cli_codice;
						}

						// Unlike Post, names over 45 characters are not split here; the length
						// check below rejects them.
						outd.cli_rag_soc1 = (outd.cli_rag_soc1 ?? string.Empty).ToUpper().Trim();

						if (String.IsNullOrWhiteSpace(cli.cli_pers))
							cli.cli_pers = "F";

						if (String.IsNullOrWhiteSpace(cli.cli_sesso))
						{
							if (cli.cli_pers == "F")
							{
								cli.cli_sesso = "M";
							}
						}

						if (cli.cli_scaglione == 0)
						{
							cli.cli_scaglione = 1;
						}
						if (cli.cli_listino == 0)
						{
							cli.cli_listino = (Int16)DbUtils.GetImpoOptions().dit_listino;
						}
						if (cli.cli_listino_tra == 0)
						{
							cli.cli_listino_tra = (Int16)DbUtils.GetImpoOptions().dit_listino_tra;
						}

						cli.cli_data_acquisiz = DateTime.Now;

						if (cli.cli_pag == 0)
						{
							cli.cli_pag = (Int16)cli_base.cli_pag;
						}
						if (cli.cli_listino < 1 || cli.cli_listino > 3)
						{
							cli.cli_listino = 1;
						}
						if (cli.cli_listino_tra < 1 || cli.cli_listino_tra > 3)
						{
							cli.cli_listino_tra = 2;
						}
						if (cli.cli_ragg == 0)
						{
							cli.cli_ragg = 1;
						}
						if (cli.cli_trasporto == 0)
						{
							cli.cli_trasporto = 3;
						}

						if (string.IsNullOrWhiteSpace(outd.cli_rag_soc1))
						{
							if (value.Data.Count == 1)
							{
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La Ragione Sociale 1 non può essere vuota");
							}
							continue;
						}

						// cli_albo_gest_amb must be two upper-case letters, a slash and six
						// digits: AB/123456 passes, while ab/123456 and AB/12345 fail. A mismatch
						// gives a 400 for a single record and a skip in a batch.
						if (!string.IsNullOrWhiteSpace(cli.cli_albo_gest_amb))
						{
							string pattern = @"^[A-Z]{2}/\d{6}$";

							if (!Regex.IsMatch(cli.cli_albo_gest_amb, pattern))
							{
								if (value.Data.Count == 1)
								{
									throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'albo gestori ambientali deve avere : 2 Lettere / 6 numeri");
								}
								continue;
							}

						}

						if (outd.cli_rag_soc1.Length > 45)
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La Ragione Sociale 1/Cognome non può essere più lunga di 45 caratteri");
						if (!string.IsNullOrWhiteSpace(outd.cli_rag_soc2) && outd.cli_rag_soc2.Length > 45)
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "La Ragione Sociale 2/Nome non può essere più lunga di 45 caratteri");

						// Veririfica tessera fidelity se non è vuota
						if (!string.IsNullOrWhiteSpace(outd.cli_tessera))
						{
							outd.cli_tessera = outd.cli_tessera.Trim();
							if (outd.cli_tessera.Length > 13)
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice della tessera fidelity non può esse più lungo di 13 caratteri");
							ClientiDb testtes = null;
							if (ClientiDb.SearchTessera(ref cmd, outd.cli_tessera, ref testtes))
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice della tessera fidelity è già presente in archivio");
						}

						// The final flag is false here, where Post passes true, and the re-read
						// below omits the joined flag.
						DbUtils.SqlWrite(ClientiDb.Write, DbMessage.DB_INSERT, ref outd, ref outfieldsm, false);

						cli_base.cli_codice = outd.cli_codice;

						if (ClientiDb.Search(ref cmd, outd.cli_codice, ref outd))
						{
							if (json.Data == null)
								json.Data = new List<ClientiDb>();

							json.Data.Add(outd);

							json.RecordsTotal++;

							// The SMS rule matches Post: a mobile number and a configured text are
							// both needed.
							if (!String.IsNullOrWhiteSpace(cli.cli_cel) && !String.IsNullOrWhiteSpace(DbUtils.GetStartupOptions().SmsText))
							{
								ZallaDexSmS sms = new ZallaDexSmS();
								await sms.SendMessage(cli.cli_cel, DbUtils.GetStartupOptions().SmsText);
							}

							first = false;

						}
					}

					connection.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			return json;
		}

		/// <summary>
		/// Aggiorna un cliente
		/// </summary>
		/// <param name="id">Il codice cliente</param>
		/// <param name="value">Valore incapsulato di tipo lista clienti</param>
		// PUT api/Clienti/5
		public FacileJson<ClientiDb> Put(int id, [FromBody] FacileJson<ClientiDb> value)
		{
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			// Exactly one record is accepted, and its cli_codice must equal the route id.
			if (value.Data.Count != 1)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

			FacileJson<ClientiDb> json = new FacileJson<ClientiDb>();

			try
			{
				ClientiDb outd = value.Data[0];

				if (outd.cli_codice != id)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

				// Only the name is normalized. None of Post's defaults are applied, so the other
				// values are written as they arrive.
				outd.cli_rag_soc1 = (outd.cli_rag_soc1 ?? string.Empty).ToUpper().Trim();

				if (string.IsNullOrWhiteSpace(outd.cli_rag_soc1))
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ragione Sociale 1 non può essere vuota");

				// The same cli_albo_gest_amb pattern as in FindOrPost applies, but a mismatch is
				// always a 400.
				if (!string.IsNullOrWhiteSpace(outd.cli_albo_gest_amb))
				{
					string pattern = @"^[A-Z]{2}/\d{6}$";

					if (!Regex.IsMatch(outd.cli_albo_gest_amb, pattern))
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'albo gestori ambientali deve avere : 2 Lettere / 6 numeri");

				}

				object outfieldsm = null;
				DbUtils.SqlWrite(ClientiDb.Write, DbMessage.DB_UPDATE, ref outd, ref outfieldsm, true);

				// A fresh null command is handed to Search, which re-reads the row with joined
				// true. A miss after the update is reported as 404.
				OdbcCommand cmd = null;
				if (!ClientiDb.Search(ref cmd, outd.cli_codice, ref outd, true))
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

				if (json.Data == null)
					json.Data = new List<ClientiDb>();

				json.Data.Add(outd);

				json.RecordsTotal++;
			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			return json;
		}


		/// <summary>
		/// Segnalazione sconto di compleanno effettuato
		/// </summary>
		/// <param name="id">Il codice cliente</param>
		/// <param name="pieces">Pezzi sconto compleanno 20% da aggiungere al totale dell'anno</param>
		// PUT api/clienti/notifybirthdaydiscount/5
		// PUT api/clienti/notifybirthdaydiscount/5/2
		[HttpPut]
		[Route("api/clienti/notifybirthdaydiscount/{id}")]
		[Route("api/clienti/notifybirthdaydiscount/{id}/{pieces}")]
		public FacileJson<ClientiDb> NotifyBirthdayDiscount(int id, float pieces = 0)
		{
			// Keeps cli_last_birthday_qta as a running total per calendar year of the current
			// date.
			FacileJson<ClientiDb> json = new FacileJson<ClientiDb>();

			try
			{
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();

					OdbcCommand cmd = new OdbcCommand { Connection = connection };

					ClientiDb outd = new ClientiDb();
					if (!ClientiDb.Search(ref cmd, id, ref outd))
						throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

					// A first use, or a last use in an earlier year, resets the total. A previous
					// total of 3 with pieces 2 gives 2 when it is from an earlier year and 5 when
					// it is from this year. Both branches stamp the date with now.
					if (!outd.cli_last_birthday_sco.HasValue || outd.cli_last_birthday_sco.Value.Year != DateTime.Now.Year)
					{
						outd.cli_last_birthday_sco = DateTime.Now;
						outd.cli_last_birthday_qta = pieces;
					}
					else
					{
						outd.cli_last_birthday_sco = DateTime.Now;
						outd.cli_last_birthday_qta += pieces;
					}

					object outfieldsm = null;
					// The update runs on the command bound to this action's connection. The row is
					// then read back so the response shows the stored values.
					DbUtils.SqlWrite(ref cmd, ClientiDb.Write, DbMessage.DB_UPDATE, ref outd, ref outfieldsm);

					if (!ClientiDb.Search(ref cmd, outd.cli_codice, ref outd))
						throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

					if (json.Data == null)
						json.Data = new List<ClientiDb>();

					json.Data.Add(outd);

					json.RecordsTotal++;

					connection.Close();

				}

			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			return json;
		}

		/// <summary>
		/// Segnalazione sconto effettuato
		/// </summary>
		/// <param name="id">Il codice cliente</param>
		/// <param name="piecesMup">Pezzi di sconto del primo marchio</param>
		/// <param name="piecesFra">Pezzi di sconto del secondo marchio</param>
		/// <param name="piecesSki">Pezzi di sconto del terzo marchio</param>
		// PUT api/clienti/notify-discount/5
		// PUT api/clienti/notify-discount/5/2
		// PUT api/clienti/notify-discount/5/2/2
		// PUT api/clienti/notify-discount/5/2/2/2
		[HttpPut]
		[Route("api/clienti/notify-discount/{id}")]
		[Route("api/clienti/notify-discount/{id}/{piecesMup}")]
		[Route("api/clienti/notify-discount/{id}/{piecesMup}/{piecesFra}")]
		[Route("api/clienti/notify-discount/{id}/{piecesMup}/{piecesFra}/{piecesSki}")]
		public FacileJson<ClientiDb> NotifyDiscount(int id, Int16 piecesMup = 0, Int16 piecesFra = 0, Int16 piecesSki = 0)
		{
			// Adds signed piece counts to the three counters, so negative values subtract.
			FacileJson<ClientiDb> json = new FacileJson<ClientiDb>();

			try
			{
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();

					OdbcCommand cmd = new OdbcCommand { Connection = connection };

					ClientiDb outd = new ClientiDb();
					if (!ClientiDb.Search(ref cmd, id, ref outd))
						throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

					// upd prevents a write when all three counts are 0. In that case the customer
					// is returned exactly as loaded.
					bool upd = false;

					if (piecesMup != 0)
					{
						outd.cli_sco_mup+= piecesMup;
						upd = true;
					}
					if (piecesFra != 0)
					{
						outd.cli_sco_fra += piecesFra;
						upd = true;
					}
					if (piecesSki != 0)
					{
						outd.cli_sco_ski += piecesSki;
						upd = true;
					}

					if (upd)
					{
						object outfieldsm = null;
						DbUtils.SqlWrite(ref cmd, ClientiDb.Write, DbMessage.DB_UPDATE, ref outd, ref outfieldsm);

						if (!ClientiDb.Search(ref cmd, outd.cli_codice, ref outd))
							throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
					}

					if (json.Data == null)
						json.Data = new List<ClientiDb>();

					json.Data.Add(outd);

					json.RecordsTotal++;

					connection.Close();

				}

			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			return json;
		}

		/// <summary>
		/// Scrive un record parziale cliente
		/// </summary>
		/// <param name="id">Codice cliente origine</param>
		/// <param name="value">Dato cliente</param>
		// PATCH api/Clienti/5
		public FacileJson<ClientiDb> Patch(int id, [FromBody] GenericJson value)
		{
			// Same body checks as Put: one record, with a count that matches Data.
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			if (value.Data.Count != 1)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

			FacileJson<ClientiDb> json = new FacileJson<ClientiDb>();

			try
			{
				// The stored row is loaded first. DbUtils.MapField then receives it by ref
				// together with the single posted object, and the result, not the raw body, is
				// validated and written.
				ClientiDb outd = new ClientiDb();
				OdbcCommand cmd = null;
				if (!ClientiDb.Search(ref cmd, id, ref outd))
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

				DbUtils.MapField(ref outd, value.Data[0]);

				// The code check follows the mapping, so a cli_codice in the body that differs
				// from the route id is rejected.
				if (outd.cli_codice != id)
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

				outd.cli_rag_soc1 = (outd.cli_rag_soc1 ?? string.Empty).ToUpper().Trim();

				if (string.IsNullOrWhiteSpace(outd.cli_rag_soc1))
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ragione Sociale 1 non può essere vuota");

				object outfieldsm = null;
				DbUtils.SqlWrite(ClientiDb.Write, DbMessage.DB_UPDATE, ref outd, ref outfieldsm, true);

				// cmd is reset to null before the second Search, matching the first call.
				cmd = null;
				if (!ClientiDb.Search(ref cmd, outd.cli_codice, ref outd, true))
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

				if (json.Data == null)
					json.Data = new List<ClientiDb>();

				json.Data.Add(outd);

				json.RecordsTotal++;
			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			return json;
		}


		/// <summary>
		/// Cancella un cliente
		/// </summary>
		/// <param name="id">Codice cliente</param>
		// DELETE api/Clienti/5
		public void Delete(int id)
		{
			// A void action that succeeds is sent by Web API as 204 No Content. A missing customer
			// gives 404 before any delete is attempted.
			try
			{
				ClientiDb outd = new ClientiDb();
				OdbcCommand cmd = null;
				if (!ClientiDb.Search(ref cmd, id, ref outd))
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

				object outfieldsm = null;
				DbUtils.SqlWrite(ClientiDb.Write, DbMessage.DB_DELETE, ref outd, ref outfieldsm, false);
			}
			catch (RsaException ex)
			{
				// An RsaException carrying CancelErr from the delete becomes 403 Forbidden. Every
				// other RsaException is a 500.
				if (ex.ErrorCode == RsaException.CancelErr)
				{
					RsaResponse err1 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
					throw CreateHttpResponseException(HttpStatusCode.Forbidden, err1);
				}
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int native = 0;
				if (ex.Errors.Count > 0)
				{
					native = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, native, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
		}
	}
}
