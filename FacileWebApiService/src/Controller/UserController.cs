/*
 * Provides the login and logout endpoints of the web API. Login checks the credentials over ODBC,
 * matching the user id or email together with an uppercased password hash. For a web-enabled user
 * it then loads the user's permissions, groups, deposits and deposit settings, signs an HS256 JWT
 * with Chilkat and registers the login with a remote service through RestSharp. Logout forwards a
 * login code to that same service and relays the record it returns. Both methods turn
 * RsaException, OdbcException and other exceptions into HTTP 500 responses that carry an
 * RsaResponse, while an HttpResponseException is logged and rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Net.Http.Headers;
using Chilkat;
using Serilog;
using System.Text;
using System.Web.Http.Results;
using System.Data;
using RestSharp;
using FacileWebApiService.Models;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FacileWebApiService.Controller
{
	[EnableCors(origins: "*", headers: "*", methods: "*")]
	public class UserController : Helpers.RsaApiController
	{
		// 
		// login
		//

		[EnableCors(origins: "*", headers: "*", methods: "*")]
		[HttpPost]
		[OverrideAuthentication]
		public async Task<Helpers.FacileJson<UserData>> Login([FromBody] Credentials val)
		{
			// Missing credentials are rejected with 401 before any database connection is opened.
			if (val == null) throw CreateHttpResponseException(HttpStatusCode.Unauthorized, "Null credentials");
			if (string.IsNullOrWhiteSpace(val.user)) throw CreateHttpResponseException(HttpStatusCode.Unauthorized, "Invalid user");
			if (string.IsNullOrWhiteSpace(val.password)) throw CreateHttpResponseException(HttpStatusCode.Unauthorized, "Invalid password");

			// Only the web-enabled branch below adds a record and sets RecordsTotal to 1; the
			// check after the try block relies on this to answer 401 for every other outcome.
			var json = new Helpers.FacileJson<UserData>();

			try
			{
				using (OdbcConnection connection = new OdbcConnection(Helpers.DbUtils.GetConnectionString()))
				{
					UserData rec = new UserData();
					// The hash is uppercased before it is compared with ute_pwdhash inside the
					// query, so no row matches unless the stored value is in that same uppercase
					// form.
					string pwd = Helpers.DbUtils.ComputeSha256Hash(val.password).ToUpper();

					string sql;

					// The two queries differ only in the VARCHAR cast used to build the image key:
					// the user code is zero-padded to 10 characters between "_ute" and "_", so
					// code 42 becomes "_ute0000000042_" and is matched to img_codice where
					// img_formato is 1.
					if (Helpers.DbUtils.GetStartupOptions().DbType == (int)Helpers.RsaDbType.FAIRCOM_DB)		// SQL SERVER
						sql = @"
						SELECT ute_codice, ute_web_enabled, ute_desc, ute_userid, ute_email, ute_web_admin, ute_ope, COALESCE(tab_desc, '') AS ope_desc, ute_age, age_desc, img_data
						FROM admin.utenti1 
						LEFT JOIN admin.tabelle ON (ute_ope = tab_codice AND tab_tipo = 21)
						LEFT JOIN admin.agenti1 ON (ute_age = age_codice)
						LEFT JOIN admin.artimag2 ON '_ute'  || LPAD(CAST(ute_codice AS VARCHAR(10)), 10, '0') || '_' = img_codice AND img_formato = 1
						WHERE (ute_userid = ? OR ute_email = ?) AND ute_pwdhash = ?";

					else																		// PERVASIVE
						sql = @"
						SELECT ute_codice, ute_web_enabled, ute_desc, ute_userid, ute_email, ute_web_admin, ute_ope, COALESCE(tab_desc, '') AS ope_desc, ute_age, age_desc, img_data
						FROM admin.utenti1 
						LEFT JOIN admin.tabelle ON (ute_ope = tab_codice AND tab_tipo = 21)
						LEFT JOIN admin.agenti1 ON (ute_age = age_codice)
						LEFT JOIN admin.artimag2 ON '_ute' || LPAD(CAST(ute_codice AS VARCHAR), 10, '0') || '_' = img_codice AND img_formato = 1
						WHERE (ute_userid = ? OR ute_email = ?) AND ute_pwdhash = ?";

					connection.Open();

					OdbcCommand command = new OdbcCommand();
					command.Connection = connection;
					command.CommandText = Helpers.DbUtils.QueryAdapt(sql, 1);
					command.Parameters.Clear();
					// The three positional ? markers are bound in order, so the user text is
					// passed twice to match either ute_userid or ute_email, followed by the hash.
					command.Parameters.Add("@usr", OdbcType.VarChar).Value = val.user;
					command.Parameters.Add("@email", OdbcType.VarChar).Value = val.user;
					command.Parameters.Add("@pwd", OdbcType.VarChar).Value = pwd;
					OdbcDataReader reader = command.ExecuteReader();

					bool web_enabled = false;

					// The break below means only the first matching row is read; when no row
					// matches, web_enabled stays false and rec is never returned.
					while (reader.Read())
					{
						web_enabled = reader.GetBoolean(reader.GetOrdinal("ute_web_enabled"));

						rec.userId = reader.GetInt32(reader.GetOrdinal("ute_codice"));

						if (!reader.IsDBNull(reader.GetOrdinal("ute_userid"))) rec.userName = reader.GetString(reader.GetOrdinal("ute_userid")).Trim();
						if (!reader.IsDBNull(reader.GetOrdinal("ute_desc"))) rec.userDesc = reader.GetString(reader.GetOrdinal("ute_desc")).Trim();
						if (!reader.IsDBNull(reader.GetOrdinal("ute_email"))) rec.userEmail = reader.GetString(reader.GetOrdinal("ute_email")).Trim();
						if (!reader.IsDBNull(reader.GetOrdinal("ute_web_admin"))) rec.web_admin = Convert.ToInt16(reader.GetValue(reader.GetOrdinal("ute_web_admin"))) != 0;

						rec.tab_ope = 21;
						if (!reader.IsDBNull(reader.GetOrdinal("ute_ope"))) rec.cod_ope = reader.GetInt32(reader.GetOrdinal("ute_ope"));
						if (!reader.IsDBNull(reader.GetOrdinal("ope_desc"))) rec.des_ope = reader.GetString(reader.GetOrdinal("ope_desc")).Trim();

						if (!reader.IsDBNull(reader.GetOrdinal("ute_age"))) rec.cod_age = reader.GetInt32(reader.GetOrdinal("ute_age"));
						if (!reader.IsDBNull(reader.GetOrdinal("age_desc"))) rec.des_age = reader.GetString(reader.GetOrdinal("age_desc")).Trim();

						// If the operator lookup yields no description, both cod_ope and tab_ope
						// are reset to 0, so the client never receives a code without its
						// description.
						if (string.IsNullOrWhiteSpace(rec.des_ope)) { rec.cod_ope = 0; rec.tab_ope = 0; }

						if (!reader.IsDBNull(reader.GetOrdinal("img_data"))) rec.img_data = reader.GetString(reader.GetOrdinal("img_data"));

                        rec.ditta = Helpers.DbUtils.GetImpoOptions();

                        if (rec.appType == null) rec.appType = new List<string>();
						rec.appType.Add("RENTRI");

						break;
					}
					// The reader is closed here because the same command and connection are reused
					// for each later ExecuteReader.
					reader.Close();

					// se l'utente ha l'abilitazione WEB verifica le abilitazioni
					if (web_enabled)
					{
						// Verifica ulteriori restrizioni per utenti normali
						if (rec.userId != 1 && !rec.web_admin)
						{
							// Only users other than code 1 who are not web_admin get a permessi
							// list; for everyone else the field keeps whatever UserData gives it.
							rec.permessi = new List<Models.Permessi>();

							// The flags are summed per aut_cod_end across all groups the user
							// belongs to, and only rows with aut_tipo_end 0 count, so a right
							// granted by any group gives true; for example, aut_insert 0 in one
							// group and 1 in another sums to 1, which becomes true.
							sql = @"
							SELECT aut_cod_end, SUM(CAST(aut_insert AS int)) AS aut_insert, SUM(CAST(aut_update AS int)) AS aut_update, SUM(CAST(aut_delete AS int)) AS aut_delete,
							SUM(CAST(aut_view AS int)) AS aut_view, SUM(CAST(aut_special1 AS int)) AS aut_special1, SUM(CAST(aut_special2 AS int)) AS aut_special2, SUM(CAST(aut_special3 AS int)) AS aut_special3
							FROM admin.autorizza
							WHERE aut_cod_usg IN (SELECT utg_cod_usg FROM admin.utentigr WHERE utg_cod_ute = ?)
							AND aut_tipo_end = 0
							GROUP BY aut_cod_end
							ORDER BY aut_cod_end";

							command.CommandText = Helpers.DbUtils.QueryAdapt(sql);
							command.Parameters.Clear();
							command.Parameters.Add("@cod", OdbcType.Int).Value = rec.userId;
							reader = command.ExecuteReader();

							while (reader.Read())
							{
								Models.Permessi rec_ = new Models.Permessi();

								rec_.aut_end = reader.GetInt32(reader.GetOrdinal("aut_cod_end"));
								rec_.aut_insert = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("aut_insert"))) != 0;
								rec_.aut_update = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("aut_update"))) != 0;
								rec_.aut_delete = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("aut_delete"))) != 0;
								rec_.aut_view = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("aut_view"))) != 0;
								rec_.aut_special1 = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("aut_special1"))) != 0;
								rec_.aut_special2 = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("aut_special2"))) != 0;
								rec_.aut_special3 = Convert.ToInt32(reader.GetValue(reader.GetOrdinal("aut_special3"))) != 0;

								rec.permessi.Add(rec_);
							}
							reader.Close();
						}

						// Leggo i gruppi Utente/Cliente
						var listaGruppi = new List<int>();
						// These group codes become the comma-separated "gruppi" claim: groups 3
						// and 7 give "3,7", and no groups give an empty string.
						sql = @"SELECT utg_cod_usg FROM admin.utentigr WHERE utg_cod_ute = ?";
						command.CommandText = Helpers.DbUtils.QueryAdapt(sql);
						command.Parameters.Clear();
						command.Parameters.Add("@cod", OdbcType.Int).Value = rec.userId;
						reader = command.ExecuteReader();
						while (reader.Read())
						{
							var group = reader.GetInt32(reader.GetOrdinal("utg_cod_usg"));
							listaGruppi.Add(group);
						}
						reader.Close();

						// Elenco dei depositi correlati all'utente
						rec.depositi = new List<Models.DepositiDb>();

						// Deposits come back ordered by udp_position; SqlRead fills each
						// DepositiDb from the current row and skips the fields listed by
						// GetJoinExcludeFields.
						command.CommandText = Helpers.DbUtils.QueryAdapt(@"
						SELECT depositi.*
						FROM admin.depositi
						JOIN admin.utentidp ON dep_codice = udp_cod_dep
						WHERE udp_cod_ute  = ?
						ORDER BY  udp_cod_ute, udp_position");
						command.Parameters.Clear();
						command.Parameters.Add("@cod", OdbcType.Int).Value = rec.userId;
						reader = command.ExecuteReader();
						
						while (reader.Read())
						{
							var rec_ = new Models.DepositiDb();
							Helpers.DbUtils.SqlRead<Models.DepositiDb>(ref reader, ref rec_, Models.DepositiDb.GetJoinExcludeFields());
							rec.depositi.Add(rec_);
						}
						reader.Close();

						// Lettura impostazioni gruppi per ciascun deposito
						if (rec.depositi != null)
						{
							// Each deposit's settings are searched on the same command, which is
							// why the deposit reader was closed first; dim_codice is then
							// overwritten with the deposit code.
							foreach (var dep in rec.depositi)
							{
								var dep_impo = new Models.DepImpoDb();
								Models.DepImpoDb.Search(ref command, dep.dep_codice, ref dep_impo);
								dep_impo.dim_codice = dep.dep_codice;

								dep.impo = dep_impo;
							}
						}

						// ALLORA tutto OK per il login, si continua a scrivere su LOGIN e si genera il token da ritornare all'utente
						var crypt = new Chilkat.Global();
						// The Chilkat bundle must be unlocked before Jwt and JsonObject are used;
						// a failed unlock, like any failed append below, ends the login with 409.
						if (!crypt.UnlockBundle(Helpers.DbUtils.GetChilkatUnlock())) throw CreateHttpResponseException(HttpStatusCode.Conflict, "Chilkat Unlock Code Invalid");

						var jwt = new Jwt();

						// Build the JWT Header
						var joseHeader = new JsonObject();
						if (!joseHeader.AppendString("alg", "HS256")) throw CreateHttpResponseException(HttpStatusCode.Conflict, "Chilkat Function Fails");
						if (!joseHeader.AppendString("typ", "JWT")) throw CreateHttpResponseException(HttpStatusCode.Conflict, "Chilkat Function Fails");

						// Build the JWT Claims (i.e. the JWT payload)
						var claims = new JsonObject();

						// Registered claims https://tools.ietf.org/html/rfc7519#page-9
						if (!claims.AppendString("iss", "https://www.issuer.example")) throw CreateHttpResponseException(HttpStatusCode.Conflict, "Chilkat Function Fails");
						// sub holds the login text exactly as typed (user id or email), while the
						// usr claim holds the numeric user code.
						if (!claims.AppendString("sub", val.user)) throw CreateHttpResponseException(HttpStatusCode.Conflict, "Chilkat Function Fails");
						// aud is taken from the request's Host header.
						if (!claims.AppendString("aud", Request.Headers.Host)) throw CreateHttpResponseException(HttpStatusCode.Conflict, "Chilkat Function Fails");

						// Custom claims, i.e. the ones particular to our application
						if (!claims.AppendString("usr", rec.userId.ToString())) throw CreateHttpResponseException(HttpStatusCode.Conflict, "Chilkat Function Fails");
						if (!claims.AppendString("gruppi", String.Join(",", listaGruppi.Select(n => n.ToString()).ToArray()))) throw CreateHttpResponseException(HttpStatusCode.Conflict, "Chilkat Function Fails");

						// https://tools.ietf.org/html/rfc7519#page-10
						// UNIX epoch time
						int curDateTime = jwt.GenNumericDate(0);
						if (!claims.AddIntAt(-1, "iat", curDateTime)) throw CreateHttpResponseException(HttpStatusCode.Conflict, "Chilkat Function Fails");
						if (!claims.AddIntAt(-1, "nbf", curDateTime)) throw CreateHttpResponseException(HttpStatusCode.Conflict, "Chilkat Function Fails");
						// exp is iat plus DurataToken minutes expressed in seconds; with
						// DurataToken 30 and iat 1000000, exp is 1001800.
						if (!claims.AddIntAt(-1, "exp", curDateTime + Helpers.DbUtils.GetStartupOptions().DurataToken * 60)) throw CreateHttpResponseException(HttpStatusCode.Conflict, "Chilkat Function Fails");

						// altri dati restituiti al client
						rec.expiresIn = Helpers.DbUtils.GetStartupOptions().DurataToken * 60;
						// expiresIn uses the same number of seconds as the exp offset; start_token
						// records local server time, not the epoch seconds used in the claims.
						rec.start_token = DateTime.Now;

						// Create the JWT...
						jwt.AutoCompact = true;
						// The header and claims are signed with the secret returned by
						// GetTokenPwd, which matches the HS256 algorithm declared in the header.
						rec.token = jwt.CreateJwt(
							joseHeader.Emit(),
							claims.Emit(),
							Helpers.DbUtils.GetTokenPwd()
						);

						// SCRIVE IL LOGIN SU DATABASE CENTRALE
						UsrLoginDb login = new UsrLoginDb();

						// ulo_expire is the login time plus DurataToken minutes, so the central
						// record has the same lifetime as the token.
						login.ulo_lic = val.lic_codice;
						login.ulo_login = DateTime.Now;
						login.ulo_expire = DateTime.Now.AddMinutes(Helpers.DbUtils.GetStartupOptions().DurataToken);
						login.ulo_ute = rec.userId;
						login.ulo_userid = rec.userName;
						login.ulo_email = rec.userEmail;

						// aggiungo indirizzo IP
						if (Request.Properties.ContainsKey("System.ServiceModel.Channels.RemoteEndpointMessageProperty"))
						{
							// The remote endpoint property is read dynamically; when it is absent
							// or null, ulo_ip_address is left unset.
							dynamic prop = Request.Properties["System.ServiceModel.Channels.RemoteEndpointMessageProperty"];
							if (prop != null) login.ulo_ip_address = prop.Address;
						}

						login.ulo_agent = Request.Headers.UserAgent.ToString();
						// At most 511 characters of the User-Agent header are kept.
						if (login.ulo_agent.Length > 511) login.ulo_agent = login.ulo_agent.Substring(0, 511);

						// aggiungo la richiesta al login da scrivere in BATCH
						var json2 = new Helpers.FacileJson<UsrLoginDb>();
						if (json2.Data == null) json2.Data = new List<UsrLoginDb>();
						json2.Data.Add(login);
						json2.RecordsTotal = 1;

						// The client-supplied dev_mode flag chooses between LoginDevUrl and
						// LoginUrl.
						RestClient client = new RestClient(val.dev_mode ? Helpers.DbUtils.GetStartupOptions().LoginDevUrl : Helpers.DbUtils.GetStartupOptions().LoginUrl);
						var request = new RestRequest("/endpoints/addlogin", Method.Post);

						request.AddJsonBody(json2);
						RestResponse response = await client.ExecuteAsync(request);
						// On 200 with content, login_id comes from the first returned record.
						// Other successful statuses, or a null Data, still complete the login but
						// without login_id. A 401 from the service becomes a 401 "maximum users"
						// error and a 500 becomes a 500; any other failure status lets the login
						// succeed.
						if (response.IsSuccessful)
						{
							if (response.StatusCode == HttpStatusCode.OK)
							{
								// Dates in the service response are parsed with this day-first
								// pattern, and null values do not overwrite defaults.
								JsonSerializerSettings jsonSerializerSettingsDeserialize = new JsonSerializerSettings()
								{
									DateFormatString = "dd/MM/yyyy HH:mm:ss",
									NullValueHandling = NullValueHandling.Ignore
								};

								if (response.Content != null)
								{
									var json4 = JsonConvert.DeserializeObject<Helpers.FacileJson<UsrLoginDb>>(response.Content, jsonSerializerSettingsDeserialize);
									if (json4.Data != null) rec.login_id = json4.Data[0].ulo_codice;
								}
							}
						}
						else
						{
							if (response.StatusCode == HttpStatusCode.Unauthorized) throw CreateHttpResponseException(HttpStatusCode.Unauthorized, "E' stato raggiunto il massimo numero di utenti");
							else if (response.StatusCode == HttpStatusCode.InternalServerError) throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "");
						}

						// rec is added to the result only at this point, so a login that throws
						// above or a user without web access returns nothing.
						if (json.Data == null) json.Data = new List<UserData>();
						json.Data.Add(rec);
						json.RecordsTotal = 1;
					}

					connection.Close();
				}
			}
			catch (Helpers.RsaException ex)
			{
				// The RsaException's own error code and stack trace are carried into the 500
				// response body.
				var resp = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException ex)
			{
				int error_code = 0;
				// The native error of the first ODBC error is reported, or 0 when the collection
				// is empty.
				if (ex.Errors.Count > 0) error_code = ex.Errors[0].NativeError;

				var resp = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, error_code, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException ex)
			{
				// The 401 and 409 responses thrown above arrive here; this catch must stay before
				// the generic Exception catch, or they would be rewrapped as 500.
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				var resp = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			// Unknown users, wrong passwords and users without web access all receive this same
			// 401.
			if (json.RecordsTotal == 0) throw CreateHttpResponseException(HttpStatusCode.Unauthorized, "Utente o password non validi");

			return json;
		}

		//
		//logout
		//	
		[HttpPut]
		[OverrideAuthentication]
		[Route("api/user/logout/{codice}/{devMode}")]
		public async Task<Helpers.FacileJson<UsrLoginDb>> Logout(int codice, bool devMode = false)
		{
			// codice is sent in the path of the remote logout call; zero or negative values are
			// rejected before any request is made.
			if (codice <= 0) throw CreateHttpResponseException(HttpStatusCode.Unauthorized, "Bar input value");

			var json = new Helpers.FacileJson<UsrLoginDb>();

			try
			{
				// An empty FacileJson is sent as the PUT body, since the service receives the code
				// from the path.
				var data = new Helpers.FacileJson<UsrLoginDb>();

				RestClient client = new RestClient(devMode ? Helpers.DbUtils.GetStartupOptions().LoginDevUrl : Helpers.DbUtils.GetStartupOptions().LoginUrl);
				var request = new RestRequest(String.Format("/endpoints/addlogout/{0}", codice), Method.Put);
				request.AddJsonBody(data);
				
				RestResponse response = await client.ExecuteAsync(request);
				// Only a 200 reply whose content and Data are present yields a returned record
				// with RecordsTotal 1. A 200 reply without content or Data returns an empty result
				// rather than an error. Every other status becomes a 500 carrying RestSharp's
				// ErrorMessage.
				if (response.IsSuccessful)
				{
					if (response.StatusCode == HttpStatusCode.OK)
					{
						JsonSerializerSettings jsonSerializerSettingsDeserialize = new JsonSerializerSettings()
						{
							DateFormatString = "dd/MM/yyyy HH:mm:ss",
							NullValueHandling = NullValueHandling.Ignore
						};

						if (response.Content != null)
						{
							var responseData = JsonConvert.DeserializeObject<Helpers.FacileJson<UsrLoginDb>>(response.Content, jsonSerializerSettingsDeserialize);
							if (responseData.Data != null)
							{
								var usrLoginDb = responseData.Data[0];
								if (json.Data == null) json.Data = new List<UsrLoginDb>();
								json.Data.Add(usrLoginDb);
								json.RecordsTotal = 1;
							}
						}
					}
					else
					{
						throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response.ErrorMessage);
					}
				}
				else
				{
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response.ErrorMessage);
				}
			}
			catch (Helpers.RsaException ex)
			{
				var resp = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (OdbcException ex)
			{
				int error_code = 0;
				if (ex.Errors.Count > 0) error_code = ex.Errors[0].NativeError;

				var resp = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, error_code, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}
			catch (HttpResponseException ex)
			{
				// The 500 responses thrown inside the try block pass through here and keep their
				// status after being logged.
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				var resp = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
			}

			// The result can be empty, and unlike Login no check turns an empty result into an
			// error.
			return json;
		}
	}
}
