/*
 * Exposes the monitor table through HTTP endpoints, reading and writing it over ODBC. Read
 * endpoints either return flat rows or fold the ordered result set into a tree of group, customer,
 * point of sale, cash register and operation rows. Write endpoints insert, bulk-load from sync,
 * update, partially update, delete, and set or clear a lock flag per customer, point of sale and
 * register. Each call is independent and shares no state; most open their own connection from
 * DbUtils.GetConnectionString(0). Failures are turned into an RsaResponse inside an
 * HttpResponseException, mostly with status 500, while HttpResponseExceptions raised in a try body
 * are logged and rethrown unchanged.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;


namespace FacileWebApiService.Controller
	{
	/// <summary>
	/// Class di controllo per monitor
	/// </summary>
	[EnableCors("*", "*", "*")]
	public class MonitorController : RsaApiController
		{
		// GET: api/monitor
		/// <summary>
		/// Ritorna il monitor
		/// </summary>
		/// <returns></returns>
		[HttpGet]
		public FacileJson<MonitorGroup> Get()
			{

			// Data stays null until the first group is flushed, so an empty table returns Data
			// null with RecordsTotal 0, not an empty list.
			var response = new FacileJson<MonitorGroup>();

			try
				{
				// connessione al database
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
					{
					// The using block disposes the connection even when a query or read throws, so
					// the explicit Close calls below are only the normal-path exit.
					conn.Open();

					var sel_cmd = new OdbcCommand();
					sel_cmd.Connection = conn;
					// The nesting loop below depends on this ORDER BY. Each level spots a new node
					// only by comparing the current row with the previous one, so rows sharing a
					// key must be adjacent. The LEFT JOINs keep monitor rows that have no matching
					// customer or group; their joined columns come back NULL and are defaulted
					// below.
					sel_cmd.CommandText = DbUtils.QueryAdapt(@"
					SELECT tab_codice, tab_desc, cli_desc, monitor.*
					FROM admin.monitor
					LEFT JOIN admin.clienti1 ON mon_cli = cli_codice
					LEFT JOIN admin.tabelle ON cli_tab_gru = tab_tipo AND cli_cod_gru = tab_codice
					ORDER BY tab_codice, mon_cli, cli_desc, mon_cod_pv, mon_cassa, mon_operation
					");

					// Keys of the previous row at each level, with -1 meaning no row has been seen
					// yet; they drive the change detection in the loop.
					int last_gru = -1;
					int last_cli = -1;
					int last_pv = -1;
					int last_cas = -1;

					// Open node at each level. New points of sale and registers are attached to
					// their parent as soon as they are created. A customer is attached to its
					// group only when it closes (customer change, group change or end of data),
					// and a group is attached to the response only when it closes.
					MonitorGroup mongru = null;
					MonitorCli moncli = null;
					MonitorNegozi monpv = null;
					MonitorCasse moncas = null;

					// The reader is closed explicitly after the loop rather than by a using block.
					var reader = sel_cmd.ExecuteReader();
					while (reader.Read())
						{
						// lettura monitor
						var data = new MonitorDb();
						// Fills the MonitorDb fields from the current row; the same object is
						// later appended as one operation leaf of the tree.
						DbUtils.SqlRead(ref reader, ref data);

						// Defaults used when the joined customer or group row is missing, so a
						// monitor row without a group gets code -1 and empty descriptions.
						int tab_codice = -1;
						string tab_desc = "";
						string cli_desc = "";

						// GetOrdinal resolves the column by name on every row; IsDBNull must be
						// checked first because GetInt32 and GetString throw on NULL.
						if (!reader.IsDBNull(reader.GetOrdinal("tab_codice")))
							{
							tab_codice = reader.GetInt32(reader.GetOrdinal("tab_codice"));
							}

						if (!reader.IsDBNull(reader.GetOrdinal("tab_desc")))
							{
							tab_desc = reader.GetString(reader.GetOrdinal("tab_desc")).Trim();
							}

						if (!reader.IsDBNull(reader.GetOrdinal("cli_desc")))
							{
							cli_desc = reader.GetString(reader.GetOrdinal("cli_desc")).Trim();
							}

						// A group change closes the current group, with its last customer, and moves
						// it into the response before a new one opens. The last open group is flushed
						// after the loop.
						if (tab_codice != last_gru)
							{
							// On the very first row there is no open group yet, so nothing is
							// flushed.
							if (mongru != null)
								{
								if (moncli != null)
									{
									mongru.clienti.Add(moncli);
									// Clearing moncli here matters. Without it, the
									// customer-change branch below would add the same customer a
									// second time, this time into the new group.
									moncli = null;
									}

								if (response.Data == null)
									{
									response.Data = new List<MonitorGroup>();
									}

								response.Data.Add(mongru);
								// RecordsTotal counts top-level groups, not monitor rows; three
								// groups holding fifty rows give RecordsTotal 3.
								response.RecordsTotal++;
								}

							last_gru = tab_codice;

							mongru = new MonitorGroup();
							mongru.des_gru = tab_desc;
							mongru.clienti = new List<MonitorCli>();
							}

						// A customer change resets the point-of-sale and register keys. Example:
						// customer 10 ends with point of sale 1, and customer 11 starts with point
						// of sale 1. Without the reset, customer 11's rows would be treated as the
						// same point of sale and no node would be opened for customer 11.
						if (data.mon_cli != last_cli)
							{
							last_cli = data.mon_cli;
							last_pv = -1;
							last_cas = -1;

							if (moncli != null)
								{
								mongru?.clienti?.Add(moncli);
								}

							moncli = new MonitorCli();
							moncli.cod_cli = data.mon_cli;
							moncli.des_cli = cli_desc;

							// The list is created only if the MonitorCli constructor left it null.
							if (moncli.negozi == null)
								{
								moncli.negozi = new List<MonitorNegozi>();
								}
							}

						// Resetting last_cas forces a new register node for the first register of
						// each point of sale, even when its number matches the previous one.
						if (last_pv != data.mon_cod_pv)
							{
							last_pv = data.mon_cod_pv;
							last_cas = -1;

							monpv = new MonitorNegozi();
							monpv.cod_pv = data.mon_cod_pv;
							monpv.des_pv = data.mon_des_pv;
							monpv.casse = new List<MonitorCasse>();
							moncli?.negozi.Add(monpv);
							}

						// A register change opens a new leaf list; every row then lands in the
						// operations list of the current register.
						if (last_cas != data.mon_cassa)
							{
							last_cas = data.mon_cassa;

							moncas = new MonitorCasse();
							moncas.cassa = data.mon_cassa;
							moncas.operations = new List<MonitorDb>();
							monpv?.casse.Add(moncas);
							}

						// lettura monitor
						moncas?.operations.Add(data);
						}

					// Flushes the last group and its open customer, which no later group change
					// will close. With no rows, mongru is still null and the response stays empty.
					if (mongru != null)
						{
						if (mongru.clienti != null && moncli != null)
							{
							mongru.clienti.Add(moncli);
							}

						if (response.Data == null)
							{
							response.Data = new List<MonitorGroup>();
							}

						response.Data.Add(mongru);
						response.RecordsTotal++;
						}

					reader.Close();

					conn.Close();
					}
				}

			catch (RsaException rex)
				{
				// errore specifico applicazione
				var jres = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				// Application errors keep their own error code and stack text in the body, but
				// always surface as HTTP 500.
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (OdbcException oex)
				{
				// errore database
				int rcode = 0;

				// The first ODBC error's native code is reported; it stays 0 when the exception
				// carries no error records.
				if (oex.Errors.Count > 0)
					{
					rcode = oex.Errors[0].NativeError;
					}

				var jres = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, rcode, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (HttpResponseException hex)
				{
				// An exception thrown inside a catch clause is not caught by the later clauses of
				// the same try, so only HttpResponseExceptions raised in the try body reach here.
				// They are logged and rethrown with their status intact, rather than being
				// rewrapped by the generic handler below.
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
				}

			catch (Exception ex)
				{
				// errore generico
				var jres = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				// Any other exception becomes a generic 500 with code 0; this clause must stay
				// last, or it would swallow the more specific ones.
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			return response;
			}


		// GET: api/monitor/getbycustomer/5
		/// <summary>
		/// Ritorna il monitor secondo il cliente
		/// </summary>
		/// <param name="codcli">Codice Cliente</param>
		/// <returns></returns>
		[HttpGet]
		[Route("api/monitor/getbycustomer/{codcli}")]
		public FacileJson<MonitorGroup> GetByCustomer(int codcli)
			{

			// Builds the same group, customer, point of sale and register tree as Get, restricted
			// to one customer code.
			var response = new FacileJson<MonitorGroup>();

			try
				{
				// connessione al database
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
					{
					conn.Open();

					// The filter is a positional ODBC marker, bound by the single parameter added
					// below; the parameter name is not used to match it.
					var sel_cmd = new OdbcCommand
						{
						Connection = conn,
						CommandText = DbUtils.QueryAdapt(@"
					SELECT tab_codice, tab_desc, cli_desc, monitor.*
					FROM admin.monitor
					LEFT JOIN admin.clienti1 ON mon_cli = cli_codice
					LEFT JOIN admin.tabelle ON cli_tab_gru = tab_tipo AND cli_cod_gru = tab_codice
					WHERE mon_cli = ?
					ORDER BY tab_codice, mon_cli, cli_desc, mon_cod_pv, mon_cassa, mon_operation
					")
						};

					// The command is new, so the collection is empty; the one Int parameter fills
					// the only ? in the query.
					sel_cmd.Parameters.Clear();
					sel_cmd.Parameters.Add("codcli", OdbcType.Int).Value = codcli;

					int last_gru = -1;
					int last_cli = -1;
					int last_pv = -1;
					int last_cas = -1;

					MonitorGroup mongru = null;
					MonitorCli moncli = null;
					MonitorNegozi monpv = null;
					MonitorCasse moncas = null;

					var reader = sel_cmd.ExecuteReader();
					while (reader.Read())
						{
						// lettura monitor
						var data = new MonitorDb();
						DbUtils.SqlRead(ref reader, ref data);

						int tab_codice = -1;

						if (!reader.IsDBNull(reader.GetOrdinal("tab_codice")))
							{
							tab_codice = reader.GetInt32(reader.GetOrdinal("tab_codice"));
							}

						string tab_desc = "";

						if (!reader.IsDBNull(reader.GetOrdinal("tab_desc")))
							{
							tab_desc = reader.GetString(reader.GetOrdinal("tab_desc")).Trim();
							}

						string cli_desc = "";

						if (!reader.IsDBNull(reader.GetOrdinal("cli_desc")))
							{
							cli_desc = reader.GetString(reader.GetOrdinal("cli_desc")).Trim();
							}

						// Unlike Get, this branch does not move the open customer into the group
						// being closed. The customer is attached either on a customer change or
						// after the loop.
						if (tab_codice != last_gru)
							{
							if (mongru != null)
								{
								if (response.Data == null)
									{
									response.Data = new List<MonitorGroup>();
									}

								response.Data.Add(mongru);
								response.RecordsTotal++;
								}

							last_gru = tab_codice;

							mongru = new MonitorGroup();
							mongru.des_gru = tab_desc;
							mongru.clienti = new List<MonitorCli>();
							}

						// All rows share the requested mon_cli, so this branch fires on the first
						// row and the customer is attached to its group only after the loop.
						if (data.mon_cli != last_cli)
							{
							last_cli = data.mon_cli;
							last_pv = -1;
							last_cas = -1;

							if (moncli != null)
								{
								mongru?.clienti?.Add(moncli);
								}

							moncli = new MonitorCli();
							moncli.cod_cli = data.mon_cli;
							moncli.des_cli = cli_desc;

							if (moncli.negozi == null)
								{
								moncli.negozi = new List<MonitorNegozi>();
								}
							}

						if (last_pv != data.mon_cod_pv)
							{
							last_pv = data.mon_cod_pv;
							last_cas = -1;

							monpv = new MonitorNegozi();
							monpv.cod_pv = data.mon_cod_pv;
							monpv.des_pv = data.mon_des_pv;
							monpv.casse = new List<MonitorCasse>();
							moncli?.negozi.Add(monpv);
							}

						if (last_cas != data.mon_cassa)
							{
							last_cas = data.mon_cassa;

							moncas = new MonitorCasse();
							moncas.cassa = data.mon_cassa;
							moncas.operations = new List<MonitorDb>();
							monpv?.casse.Add(moncas);
							}

						// lettura monitor
						moncas?.operations.Add(data);
						}

					// Attaches the open customer to the final group and adds that group. A
					// customer code with no rows leaves Data null and RecordsTotal 0, without the
					// 404 that Get(int id) raises.
					if (mongru != null)
						{
						if (mongru.clienti != null && moncli != null)
							{
							mongru.clienti.Add(moncli);
							}

						if (response.Data == null)
							{
							response.Data = new List<MonitorGroup>();
							}

						response.Data.Add(mongru);
						response.RecordsTotal++;
						}

					reader.Close();

					conn.Close();
					}
				}

			catch (RsaException rex)
				{
				// errore specifico applicazione
				var jres = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (OdbcException oex)
				{
				// errore database
				int rcode = 0;

				if (oex.Errors.Count > 0)
					{
					rcode = oex.Errors[0].NativeError;
					}

				var jres = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, rcode, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (HttpResponseException hex)
				{
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
				}

			catch (Exception ex)
				{
				// errore generico
				var jres = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			// Returns the tree for the single customer, nested exactly like the full Get.
			return response;
			}


		// GET: api/monitor/5
		/// <summary>
		/// Ritorna il monitor contenuto in id
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public FacileJson<MonitorDb> Get(int id)
			{

			// Returns the flat monitor rows of one customer, where id is matched against mon_cli,
			// ordered by point of sale, register and operation.
			var response = new FacileJson<MonitorDb>();

			try
				{
				// connessione al database
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
					{
					conn.Open();

					var sel_cmd = new OdbcCommand
						{
						Connection = conn,
						CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.monitor WHERE mon_cli = ? ORDER BY mon_cod_pv, mon_cassa, mon_operation", 0, 0)
						};
					sel_cmd.Parameters.Clear();
					// The single ? is bound positionally to id.
					sel_cmd.Parameters.Add("@codcli", OdbcType.Int).Value = id;

					var reader = sel_cmd.ExecuteReader();
					while (reader.Read())
						{
						// lettura monitor
						var data = new MonitorDb();
						// Initialize runs before SqlRead, so the record starts from DbUtils'
						// initial values before the row overwrites them.
						DbUtils.Initialize(ref data);
						DbUtils.SqlRead(ref reader, ref data);

						if (response.Data == null)
							{
							response.Data = new List<MonitorDb>();
							}

						response.Data.Add(data);
						// RecordsTotal counts rows here, unlike the tree endpoints, where it
						// counts groups.
						response.RecordsTotal++;
						}

					reader.Close();

					conn.Close();
					}
				}

			catch (RsaException rex)
				{
				// errore specifico applicazione
				var jres = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (OdbcException oex)
				{
				// errore database
				int rcode = 0;

				if (oex.Errors.Count > 0)
					{
					rcode = oex.Errors[0].NativeError;
					}

				var jres = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, rcode, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (HttpResponseException hex)
				{
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
				}

			catch (Exception ex)
				{
				// errore generico
				var jres = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			// This check sits after the try, so its 404 is not rewrapped into a 500 by the
			// handlers above. A customer with no monitor rows gets "Record non trovato" with the
			// id appended.
			if (response.RecordsTotal == 0)
				{
				throw CreateHttpResponseException(HttpStatusCode.NotFound, "Record non trovato : " + id);
				}

			return response;
			}


		// GET: api/monitor/5
		/// <summary>
		/// Ritorna il monitor contenuto nel gruppo id
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public FacileJson<MonitorDb> GetByGroup(int id)
			{

			// Returns the flat monitor rows of every customer whose group code equals id, within
			// group type 1.
			var response = new FacileJson<MonitorDb>();

			try
				{
				// connessione al database
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
					{
					conn.Open();

					// The INNER JOIN keeps only monitor rows that have a matching customer. The
					// two ? markers filter on the customer's group type and group code, in that
					// order.
					var sel_cmd = new OdbcCommand
						{
						Connection = conn,
						CommandText = DbUtils.QueryAdapt(@"
					SELECT * 
					FROM admin.monitor 
					INNER JOIN admin.clienti1 ON mon_cli = cli_codice
					WHERE cli_tab_gru = ? AND cli_cod_gru = ? 
					ORDER BY mon_cli, mon_cod_pv, mon_cassa, mon_operation
					", 0, 0)
						};
					sel_cmd.Parameters.Clear();
					// Markers are filled by position, so the shared parameter name has no effect.
					// The first ? gets the SmallInt 1 for cli_tab_gru, and the second gets id for
					// cli_cod_gru.
					sel_cmd.Parameters.Add("@codcli", OdbcType.SmallInt).Value = (short)1;
					sel_cmd.Parameters.Add("@codcli", OdbcType.Int).Value = id;

					var reader = sel_cmd.ExecuteReader();
					while (reader.Read())
						{
						// lettura monitor
						var data = new MonitorDb();
						DbUtils.Initialize(ref data);
						// Each row is initialized and then filled, as in Get(int id).
						DbUtils.SqlRead(ref reader, ref data);

						if (response.Data == null)
							{
							response.Data = new List<MonitorDb>();
							}

						response.Data.Add(data);
						response.RecordsTotal++;
						}

					reader.Close();

					conn.Close();
					}
				}

			catch (RsaException rex)
				{
				// errore specifico applicazione
				var jres = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (OdbcException oex)
				{
				// errore database
				int rcode = 0;

				if (oex.Errors.Count > 0)
					{
					rcode = oex.Errors[0].NativeError;
					}

				var jres = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, rcode, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (HttpResponseException hex)
				{
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
				}

			catch (Exception ex)
				{
				// errore generico
				var jres = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			// Zero matching rows gives a 404 outside the try, so it reaches the client unchanged.
			if (response.RecordsTotal == 0)
				{
				throw CreateHttpResponseException(HttpStatusCode.NotFound, "Record non trovato : " + id);
				}

			return response;
			}

		/// <summary>
		/// Ritorna la lettura del flag di lock monitor
		/// </summary>
		/// <param name="codCli"></param>
		/// <param name="codPv"></param>
		/// <param name="codCas"></param>
		/// <returns></returns>
		[HttpGet]
		[Route("api/monitor/getlockstatus/{codCli}/{codPv}/{codCas}")]
		public FacileJson<int> GetLockStatus(int codCli, int codPv, int codCas)
			{
			// Counts the rows flagged mon_locked = 1 for one customer, point of sale and register,
			// and returns that count rather than a boolean.
			try
				{
				// connessione al database
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
					{
					conn.Open();

					var sel_cmd = new OdbcCommand();
					sel_cmd.Connection = conn;
					// The count covers every operation row of that register, so three locked
					// operations return 3; 0 means no row is locked or none exist.
					string sql = "SELECT COUNT(*) AS numrec FROM admin.monitor WHERE mon_locked = 1 AND mon_cli = ? AND mon_cod_pv = ? AND mon_cassa  = ?";
					sel_cmd.CommandText = DbUtils.QueryAdapt(sql, 0, 0);

					sel_cmd.Parameters.Clear();
					sel_cmd.Parameters.Add("codcli", OdbcType.Int).Value = codCli;
					sel_cmd.Parameters.Add("codpv", OdbcType.Int).Value = codPv;
					sel_cmd.Parameters.Add("codcas", OdbcType.Int).Value = codCas;

					// ExecuteScalar returns an object whose numeric type depends on the driver;
					// Convert.ToInt32 normalizes it. COUNT(*) always yields a value, never NULL.
					int rows = Convert.ToInt32(sel_cmd.ExecuteScalar());

					// The response is built and returned inside the using block; returning from
					// there still disposes the connection.
					var response = new FacileJson<int>();
					if (response.Data == null)
						{
						response.Data = new List<int>();
						}

					// Data always holds exactly one element, so RecordsTotal ends at 1.
					response.Data.Add(rows);
					response.RecordsTotal++;

					conn.Close();
					return response;
					}
				}
			catch (RsaException rex)
				{
				// errore specifico applicazione
				var jres = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (OdbcException oex)
				{
				// errore database
				int rcode = 0;

				if (oex.Errors.Count > 0)
					{
					rcode = oex.Errors[0].NativeError;
					}

				var jres = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, rcode, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (HttpResponseException hex)
				{
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
				}

			catch (Exception ex)
				{
				// errore generico
				var jres = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}
			}


		/// <summary>
		/// Ritorna le righe per la syncronizzazione
		/// </summary>
		/// <param name="limit"></param>
		/// <param name="offset"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		[HttpGet]
		[Route("api/monitor/getforsync")]
		[Route("api/monitor/getforsync/{limit}")]
		[Route("api/monitor/getforsync/{limit}/{offset}")]
		[Route("api/monitor/getforsync/{limit}/{offset}/{data}")]
		public FacileJson<MonitorDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
			{
			// Pages through monitor rows for synchronization. The routes let trailing segments be
			// omitted, so limit and offset default to 0 and the date to null.
			var response = new FacileJson<MonitorDb>();

			try
				{
				// connessione al database
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
					{
					conn.Open();

					var sel_cmd = new OdbcCommand();
					sel_cmd.Connection = conn;

					// With a date, only rows whose mon_last_update is at or after it are returned,
					// ordered by that timestamp so paging follows change order. Without a date,
					// the whole table is returned in key order.
					if (data != null)
						{
						sel_cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.monitor WHERE mon_last_update >= ? ORDER BY mon_last_update", limit, offset);
						sel_cmd.Parameters.Clear();
						// The DateTime parsed from the route fills the single ? marker.
						sel_cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
						}
					else
						{
						sel_cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.monitor ORDER BY mon_cli, mon_cod_pv, mon_cassa, mon_operation", limit, offset);
						// The query without a date has no markers, so no parameter is added.
						sel_cmd.Parameters.Clear();
						}

					var reader = sel_cmd.ExecuteReader();
					while (reader.Read())
						{
						// lettura monitor
						var mon = new MonitorDb();
						// Rows are read with SqlRead alone, without the Initialize call used by
						// the single-customer and group reads.
						DbUtils.SqlRead(ref reader, ref mon);

						if (response.Data == null)
							{
							response.Data = new List<MonitorDb>();
							}

						response.Data.Add(mon);
						response.RecordsTotal++;
						}

					reader.Close();

					conn.Close();
					}
				}
			
			catch (RsaException rex)
				{
				// errore specifico applicazione
				var jres = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (OdbcException oex)
				{
				// errore database
				int rcode = 0;

				if (oex.Errors.Count > 0)
					{
					rcode = oex.Errors[0].NativeError;
					}

				var jres = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, rcode, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (HttpResponseException hex)
				{
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
				}

			catch (Exception ex)
				{
				// errore generico
				var jres = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			return response;
			}


		/// <summary>
		/// Scrive dati dalla sincronizzazione
		/// </summary>
		/// <param name="value">il valore da scrivere</param>
		[HttpPost]
		[Route("api/monitor/postfromsync")]
		public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<MonitorDb> value)
			{

			// These checks run before the try, so their 400 responses are neither logged nor
			// rewrapped.
			if (value == null)
				{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
				}

			if (value.Data == null)
				{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
				}

			// The declared count must match the list. For example, 3 rows sent with RecordsTotal 2
			// are refused before anything is written.
			if (value.Data.Count != value.RecordsTotal)
				{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
				}

			// One TableSync result is returned per input row, recording that row's key and any
			// error it raised.
			var response = new FacileJson<TableSync>();

			try
				{
				// connessione al database
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
					{
					conn.Open();

					var up_cmd = new OdbcCommand();
					up_cmd.Connection = conn;

					// Rows are written one by one on the same command. A failing row records its
					// error in sync.ex and the loop continues, so one bad row does not stop the
					// rest.
					foreach (var dt in value.Data)
						{
						// lettura valore
						var data = dt;

						// dati di ritorno
						var sync = new TableSync();
						// The four key parts of the monitor row are copied into the TableSync
						// fields anno, codice, cod_1 and cod_2, so the caller can match each
						// result to the row it sent.
						sync.anno = data.mon_cli;
						sync.codice = data.mon_cod_pv;
						sync.cod_1 = data.mon_cassa;
						sync.cod_2 = data.mon_operation;

						// This inner try catches only the write of this row; errors in opening the
						// connection fall through to the outer handlers as a 500.
						try
							{
							// valida i dati
							object fkeyValue = null;

							// scrittura su database
							DbUtils.SqlWrite(ref up_cmd, new WriteDel<MonitorDb, object>(MonitorDb.Write), DbMessage.DB_BULK_INS, ref data, ref fkeyValue);
							}

						catch (RsaException rex)
							{
							// errore specifico applicazione
							sync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
							}
						catch (OdbcException oex)
							{
							// errore database
							int rcode = 0;
							// As in the outer handler, the first native ODBC code is kept, or 0
							// when there is none.
							if (oex.Errors.Count > 0)
								{
								rcode = oex.Errors[0].NativeError;
								}

							sync.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, rcode, oex.Message, oex.StackTrace);
							}

						catch (Exception ex)
							{
							// errore generico
							sync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
							}

						finally
							{
							// aggiungi a json di ritorno
							if (response.Data == null)
								{
								// The finally block runs after success and after every handled
								// failure, so the response always has exactly as many entries as
								// the request had rows.
								response.Data = new List<TableSync>();
								}
							response.Data.Add(sync);
							response.RecordsTotal++;
							}
						}


					// Every row has been tried once; the response reports per-row outcomes, not
					// overall success.
					conn.Close();
					}
				}

			catch (RsaException rex)
				{
				// errore specifico applicazione
				var jres = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (OdbcException oex)
				{
				// errore database
				int rcode = 0;

				if (oex.Errors.Count > 0)
					{
					rcode = oex.Errors[0].NativeError;
					}

				var jres = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, rcode, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (HttpResponseException hex)
				{
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
				}

			catch (Exception ex)
				{
				// errore generico
				var jres = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}
			// Returned with status 200 even when some or all rows carry an error in ex.
			return response;
			}


		// POST: api/monitor
		/// <summary>
		/// Scrive un nuovo monitor
		/// </summary>
		/// <param name="value">Il Monitor da scrivere</param>
		public FacileJson<MonitorDb> Post([FromBody] FacileJson<MonitorDb> value)
			{
			// Input checks run outside the try, so a malformed body gets a 400 directly.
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

			// Holds each inserted monitor as read back from the database after its insert.
			var response = new FacileJson<MonitorDb>();
			try
				{
				// connessione al database
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
					{
					conn.Open();

					var up_cmd = new OdbcCommand();
					up_cmd.Connection = conn;

					// Rows are inserted in request order; an exception part way through stops the
					// loop and leaves the earlier rows already written.
					foreach (var data in value.Data)
						{
						// valida i dati
						object fkeyValue = null;

						// lettura monitor
						var mon = data;

						// validazione
						if (string.IsNullOrWhiteSpace(mon.mon_desc))
							{
							// case speciale per gestione WEBAPP (descrizione opzionale sul POST) 
							if (value.Data.Count == 1)
								{
								// When a single row is sent, an empty description is refused with
								// 400. The throw happens inside the try, so the
								// HttpResponseException handler logs it and rethrows it unchanged.
								throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
								}

							// In a batch of several rows, a row with an empty description is
							// skipped silently and is missing from the response.
							continue;
							}

						// scrittura su database
						DbUtils.SqlWrite(new WriteDel<MonitorDb, object>(MonitorDb.Write), DbMessage.DB_INSERT, ref mon, ref fkeyValue);

						// verifica nuovo monitor
						if (MonitorDb.Search(ref up_cmd, mon.mon_cli, mon.mon_cod_pv, mon.mon_cassa, mon.mon_operation, ref mon))
							{
							// restituisce il monitor inserito
							if (response.Data == null)
								{
								response.Data = new List<MonitorDb>();
								}

							// mon was overwritten by Search, so the response carries the stored
							// values, not the values sent. A row not found after insert is left
							// out, so RecordsTotal can be lower than the number of rows sent.
							response.Data.Add(mon);
							response.RecordsTotal++;
							}
						}


					conn.Close();
					}
				}

			catch (RsaException rex)
				{
				// errore specifico applicazione
				var jres = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (OdbcException oex)
				{
				// errore database
				int rcode = 0;

				if (oex.Errors.Count > 0)
					{
					rcode = oex.Errors[0].NativeError;
					}

				var jres = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, rcode, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (HttpResponseException hex)
				{
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
				}

			catch (Exception ex)
				{
				// errore generico
				var jres = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}
			return response;
			}


		// PUT: api/monitor
		/// <summary>
		/// Scrive un monitor modificato in chiave cod_cli, cod_pv, cod_cas, cod_ope
		/// </summary>
		/// <param name="cod_cli">Codice cliente del Monitor da scrivere</param>
		/// <param name="cod_pv">Codice punto vendita</param>
		/// <param name="cod_cas">Codice cassa/nazione</param>
		/// <param name="cod_ope">Codice operazione</param>		
		/// <param name="value">Il Monitor da scrivere</param>
		[HttpPut]
		[Route("api/monitor/put/{cod_cli}/{cod_pv}/{cod_cas}/{cod_ope}")]
		public FacileJson<MonitorDb> Put(int cod_cli, int cod_pv, int cod_cas, int cod_ope, [FromBody] FacileJson<MonitorDb> value)
			{
			// Put replaces one monitor row identified by the four route keys; exactly one body row
			// is accepted.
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

			// After the count check above, this rejects both an empty list and more than one row,
			// such as Data with 2 elements and RecordsTotal 2.
			if (value.Data.Count != 1)
				{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
				}

			var response = new FacileJson<MonitorDb>();
			try
				{
				// valida i dati
				var mon = value.Data[0];

				// Each key in the body must equal its route counterpart, so the route cannot point
				// at one row while the body rewrites another. Mismatches throw inside the try and
				// pass through the HttpResponseException handler as 400.
				if (mon.mon_cli != cod_cli)
					{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
					}

				if (mon.mon_cod_pv != cod_pv)
					{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
					}

				if (mon.mon_cassa != cod_cas)
					{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
					}

				if (mon.mon_operation != cod_ope)
					{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
					}

				// validazione
				mon.mon_desc = (mon.mon_desc ?? string.Empty).ToUpper().Trim();
				// mon_desc has just been upper-cased and trimmed, so "  abc " is stored as "ABC".
				// A null or all-blank description becomes "" and is refused here.
				if (string.IsNullOrWhiteSpace(mon.mon_desc))
					{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
					}

				// The foreign-key holder is passed to SqlWrite by reference and starts out null.
				object fkeyValue = null;

				// scrittura su database
				DbUtils.SqlWrite(new WriteDel<MonitorDb, object>(MonitorDb.Write), DbMessage.DB_UPDATE, ref mon, ref fkeyValue);

				// restituisce il monitor modificato
				if (response.Data == null)
					{
					response.Data = new List<MonitorDb>();
					}

				// The normalized request object is echoed back; it is not read again from the
				// database.
				response.Data.Add(mon);
				response.RecordsTotal++;
				}

			catch (RsaException rex)
				{
				// errore specifico applicazione
				var jres = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (OdbcException oex)
				{
				// errore database
				int rcode = 0;

				if (oex.Errors.Count > 0)
					{
					rcode = oex.Errors[0].NativeError;
					}

				var jres = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, rcode, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (HttpResponseException hex)
				{
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
				}

			catch (Exception ex)
				{
				// errore generico
				var jres = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			return response;
			}

		/// <summary>
		/// Imposta il flag di lock monitor
		/// </summary>
		/// <param name="codCli"></param>
		/// <param name="codPv"></param>
		/// <param name="codCas"></param>
		/// <returns></returns>
		[HttpPut]
		[Route("api/monitor/Lock/{codCli}/{codPv}/{codCas}")]
		public FacileJson<int> Lock(int codCli, int codPv, int codCas)
			{
			// Sets the lock flag on every operation row of one customer, point of sale and
			// register, and returns how many rows changed.
			try
				{
				// connessione al database
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
					{
					conn.Open();

					var up_cmd = new OdbcCommand();
					up_cmd.Connection = conn;
					// The update also stamps mon_last_update with the database's Now(), so locked
					// rows show up in a later date-filtered GetForSync.
					string sql = "UPDATE admin.monitor SET mon_locked = 1, mon_last_update = Now() WHERE mon_cli = ? AND mon_cod_pv = ? AND mon_cassa  = ?";
					up_cmd.CommandText = DbUtils.QueryAdapt(sql, 0, 0);

					up_cmd.Parameters.Clear();
					up_cmd.Parameters.Add("codcli", OdbcType.Int).Value = codCli;
					up_cmd.Parameters.Add("codpv", OdbcType.Int).Value = codPv;
					up_cmd.Parameters.Add("codcas", OdbcType.Int).Value = codCas;

					// Zero affected rows means nothing matched the three keys. This is returned as
					// a normal 0, not as a 404.
					int rows = up_cmd.ExecuteNonQuery();

					var response = new FacileJson<int>();
					if (response.Data == null)
						{
						response.Data = new List<int>();
						}

					// Data holds the single affected-row count, so RecordsTotal ends at 1.
					response.Data.Add(rows);
					response.RecordsTotal++;

					conn.Close();
					return response;
					}
				}
			catch (RsaException rex)
				{
				// errore specifico applicazione
				var jres = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (OdbcException oex)
				{
				// errore database
				int rcode = 0;

				if (oex.Errors.Count > 0)
					{
					rcode = oex.Errors[0].NativeError;
					}

				var jres = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, rcode, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (HttpResponseException hex)
				{
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
				}

			catch (Exception ex)
				{
				// errore generico
				var jres = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}
			}

		/// <summary>
		/// Rilascia il lock monitor
		/// </summary>
		/// <param name="codCli"></param>
		/// <param name="codPv"></param>
		/// <param name="codCas"></param>
		[HttpPut]
		[Route("api/monitor/Unlock/{codCli}/{codPv}/{codCas}")]
		public FacileJson<int> UnLock(int codCli, int codPv, int codCas)
			{
			// Mirror of Lock: clears mon_locked on every operation row of the register and returns
			// the affected-row count.
			try
				{
				// connessione al database
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
					{
					conn.Open();

					var up_cmd = new OdbcCommand();
					up_cmd.Connection = conn;

					// Refreshes mon_last_update as Lock does, so an unlock is also picked up by
					// date-based sync.
					string sql = "UPDATE admin.monitor SET mon_locked = 0, mon_last_update = Now() WHERE mon_cli = ? AND mon_cod_pv = ? AND mon_cassa  = ?";
					up_cmd.CommandText = DbUtils.QueryAdapt(sql, 0, 0);

					up_cmd.Parameters.Clear();
					up_cmd.Parameters.Add("codcli", OdbcType.Int).Value = codCli;
					up_cmd.Parameters.Add("codpv", OdbcType.Int).Value = codPv;
					up_cmd.Parameters.Add("codcas", OdbcType.Int).Value = codCas;

					// Returns 0 rather than an error when no row matches; a row already unlocked
					// is still counted, because its timestamp is updated.
					int rows = up_cmd.ExecuteNonQuery();

					var response = new FacileJson<int>();
					if (response.Data == null)
						{
						response.Data = new List<int>();
						}

					response.Data.Add(rows);
					response.RecordsTotal++;

					conn.Close();
					return response;
					}
				}
			catch (RsaException rex)
				{
				// errore specifico applicazione
				var jres = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (OdbcException oex)
				{
				// errore database
				int rcode = 0;

				if (oex.Errors.Count > 0)
					{
					rcode = oex.Errors[0].NativeError;
					}

				var jres = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, rcode, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (HttpResponseException hex)
				{
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
				}

			catch (Exception ex)
				{
				// errore generico
				var jres = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}
			}

		// PATCH: api/monitor
		/// <summary>
		/// Scrive un monitor modificato in chiave cod_cli, cod_pv, cod_cas, cod_ope parzialmente
		/// </summary>
		/// <param name="cod_cli">Codice cliente del Monitor da scrivere</param>
		/// <param name="cod_pv">Codice punto vendita</param>
		/// <param name="cod_cas">Codice cassa/nazione</param>
		/// <param name="cod_ope">Codice operazione</param>		
		/// <param name="value">Il Monitor da scrivere</param>
		[HttpPatch]
		[Route("api/monitor/patch/{cod_cli}/{cod_pv}/{cod_cas}/{cod_ope}")]
		public FacileJson<MonitorDb> Patch(int cod_cli, int cod_pv, int cod_cas, int cod_ope, [FromBody] GenericJson value)
			{
			// Patch loads the stored row, overlays the single body element on it, checks the
			// result and writes it back as an update.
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

			var response = new FacileJson<MonitorDb>();
			try
				{
				// legge il dato dal databse
				MonitorDb newmon = new MonitorDb();
				// The command is passed to Search by reference uninitialized; this method opens no
				// connection of its own.
				OdbcCommand up_cmd = null;

				// A missing row gives a 404, thrown inside the try and passed through unchanged by
				// the HttpResponseException handler.
				if (!MonitorDb.Search(ref up_cmd, cod_cli, cod_pv, cod_cas, cod_ope, ref newmon))
					{
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
					}

				// ora sovrascrive i campi passati
				DbUtils.MapField(ref newmon, value.Data[0]);

				// The key checks run after the merge, so a body that carries a different key field
				// is refused with 400 instead of moving the row.
				if (newmon.mon_cli != cod_cli)
					{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
					}

				if (newmon.mon_cod_pv != cod_pv)
					{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
					}

				if (newmon.mon_cassa != cod_cas)
					{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
					}

				if (newmon.mon_operation != cod_ope)
					{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
					}

				// validazione
				newmon.mon_desc = (newmon.mon_desc ?? string.Empty).ToUpper().Trim();
				// The merged description is upper-cased and trimmed before the check, so the rule
				// matches Put even when the patch did not touch the description.
				if (string.IsNullOrWhiteSpace(newmon.mon_desc))
					{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
					}

				object fkeyValue = null;

				// scrittura su database
				DbUtils.SqlWrite(new WriteDel<MonitorDb, object>(MonitorDb.Write), DbMessage.DB_UPDATE, ref newmon, ref fkeyValue);

				// restituisce il monitor modificato
				if (response.Data == null)
					{
					response.Data = new List<MonitorDb>();
					}

				// Returns the merged record that was written.
				response.Data.Add(newmon);
				response.RecordsTotal++;
				}

			catch (RsaException rex)
				{
				// errore specifico applicazione
				var jres = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (OdbcException oex)
				{
				// errore database
				int rcode = 0;

				if (oex.Errors.Count > 0)
					{
					rcode = oex.Errors[0].NativeError;
					}

				var jres = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, rcode, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (HttpResponseException hex)
				{
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				throw;
				}

			catch (Exception ex)
				{
				// errore generico
				var jres = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			return response;
			}


		// DELETE: api/monitor
		/// <summary>
		/// Cance monitor in chiave cod_cli, cod_pv, cod_cas, cod_ope
		/// </summary>
		/// <param name="cod_cli">Codice cliente del Monitor da scrivere</param>
		/// <param name="cod_pv">Codice punto vendita</param>
		/// <param name="cod_cas">Codice cassa/nazione</param>
		/// <param name="cod_ope">Codice operazione</param>		
		[HttpDelete]
		[Route("api/monitor/delete/{cod_cli}/{cod_pv}/{cod_cas}/{cod_ope}")]
		public void Delete(int cod_cli, int cod_pv, int cod_cas, int cod_ope)
			{
			// The row is looked up first, so a missing key gives a 404 instead of a silent no-op
			// delete. The method returns void, which Web API answers with 204 No Content.
			try
				{
				// legge il dato dal databse
				MonitorDb mon = new MonitorDb();
				// As in Patch, the command is handed to Search uninitialized and no connection is
				// opened here.
				OdbcCommand up_cmd = null;

				if (!MonitorDb.Search(ref up_cmd, cod_cli, cod_pv, cod_cas, cod_ope, ref mon))
					{
					throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
					}

				object fkeyValue = null;

				// scrittura su database
				DbUtils.SqlWrite(new WriteDel<MonitorDb, object>(MonitorDb.Write), DbMessage.DB_DELETE, ref mon, ref fkeyValue);
				}

			catch (RsaException rex)
				{
				// errore specifico applicazione
				if (rex.ErrorCode == RsaException.CancelErr)
					{
					// An RsaException whose ErrorCode equals CancelErr is reported as 403
					// Forbidden; every other application error stays a 500.
					var jr1 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
					throw CreateHttpResponseException(HttpStatusCode.Forbidden, jr1);
					}

				var jr2 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jr2);
				}

			catch (OdbcException oex)
				{
				// errore database
				int rcode = 0;

				if (oex.Errors.Count > 0)
					{
					rcode = oex.Errors[0].NativeError;
					}

				var jres = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, rcode, oex.Message, oex.StackTrace);
				// A database failure during lookup or delete becomes a 500 carrying the first
				// native ODBC code.
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}

			catch (HttpResponseException hex)
				{
				Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
				// The 404 raised by the lookup above arrives here and is logged before being
				// rethrown unchanged.
				throw;
				}

			catch (Exception ex)
				{
				// errore generico
				var jres = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jres);
				}
			}
		}
	}
