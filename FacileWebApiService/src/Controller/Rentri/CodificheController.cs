/*
 * Exposes Web API endpoints that forward requests to a remote REST service at the configured
 * RentriUrl and either hand its raw JSON back or copy it into local ODBC tables. Each outgoing
 * call is signed with a certificate loaded from the configured path. Every action runs
 * RentriSetupCheck, loads the certificate, picks RS256 or ES256 from its key type, builds a bearer
 * JWT plus a second JWT that also signs the body digest and content type, sends the request
 * through a new HttpClient and maps failures to HTTP errors. The download actions insert or update
 * registers and local units keyed on their remote identifiers, and ElencoRegistri reads the stored
 * local units to decide which sites to query. The create, update and delete actions end by calling
 * DatiRegistro or ElencoRegistri, so the local tables take the server's state after each write.
 * Settings are read through GetStartupOptions at each use, and the class declares no fields of its
 * own.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Serilog;
using Chilkat;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.IdentityModel.Tokens;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller.Rentri
{
	/// <summary>
	/// Allows cross-origin calls from any origin, with any header and any method. The base
	/// RsaApiController supplies CreateHttpResponseException, which every action here uses to turn
	/// a validation failure, a remote error status or a caught exception into the HTTP response the
	/// client receives.
	/// </summary>
	[EnableCors("*", "*", "*")]
	public class CodificheController : Helpers.RsaApiController
	{
		/// <summary>
		/// GET that returns the remote codifiche status reply without parsing it. The steps below
		/// (certificate, algorithm, two tokens, digest, send, status check) are the template that
		/// every other remote call in this controller repeats, so a change to the signing scheme
		/// has to be made in each copy.
		/// </summary>
		[HttpGet]
		[Route("api/rentri/anagrafiche/status")]
		public async Task<Helpers.FacileJson<string>> Status()
		{
			// Runs before the try, so anything RentriSetupCheck throws bypasses the catch blocks
			// below and reaches Web API unchanged.
			Helpers.DbUtils.RentriSetupCheck(Request);

			try
			{
				// The certificate is read from disk on every call. EphemeralKeySet keeps the
				// private key in memory without persisting it to a key container. The key has to
				// be present because both tokens are signed with it, and a wrong password makes
				// this constructor throw CryptographicException, which the catch below logs and
				// rethrows.
				X509Certificate2 cert = new X509Certificate2(Helpers.DbUtils.GetStartupOptions().RentriCertPath, Helpers.DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
				string alg;
				// The public key's algorithm decides the JWS algorithm: an RSA key gives RS256 and
				// an elliptic-curve key gives ES256. Any other key type throws
				// InvalidOperationException. Only the final generic catch handles it, so the
				// caller gets a 500 with GENERIC_EXCEPTION.
				if (cert.PublicKey.Oid.FriendlyName == "RSA")
				{
					alg = SecurityAlgorithms.RsaSha256;
				}
				else if (cert.PublicKey.Oid.FriendlyName == "ECC")
				{
					alg = SecurityAlgorithms.EcdsaSha256;
				}
				else
				{
					throw new InvalidOperationException("Unsupported key algorithm");
				}
				// The endpoint is built by plain concatenation, so RentriUrl has to be configured
				// without a trailing slash for the path to contain a single separator.
				string api = Helpers.DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/status";
				// A fresh GUID on every call becomes the jti claim. Both tokens built below carry
				// this same value because they share one descriptor and one Claims dictionary.
				string jti = Guid.NewGuid().ToString();

				// This empty body exists only so that a digest and a content type can be computed
				// and signed, and GetAsync below does not send it. StringContent with
				// Encoding.UTF8 sets the content type to application/json; charset=utf-8, and that
				// full string is what goes into signed_headers.
				StringContent content = new StringContent("", Encoding.UTF8, "application/json");

				JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
				// The x5c header carries the certificate as base64 DER so the token states which
				// certificate signed it. Audience and issuer come from configuration. The signing
				// key is taken from the certificate according to alg, so an RSA certificate is
				// always paired with RS256 and an EC certificate with ES256.
				SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
				{
					AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
					Audience = Helpers.DbUtils.GetStartupOptions().RentriAud,
					Issuer = Helpers.DbUtils.GetStartupOptions().RentriCertIssuer,
					Claims = new Dictionary<string, object> { { "jti", jti } },
					SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
				};

				// The bearer token for the Authorization header. It has to be created before
				// signed_headers is added to the shared Claims dictionary, otherwise it would
				// carry that claim as well.
				string id_auth = token_handler.CreateToken(token_descriptor);


				// The using block disposes the hash object and also scopes the send and the
				// handling of the response.
				using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
				{
					// Hashes the exact bytes of the content object. In NuovoRegistro and
					// ModificaRegistro the same object is then sent, so the Digest header
					// describes what actually goes over the wire.
					byte[] hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
					// The format is the algorithm label, an equals sign, then the base64 of the
					// 32-byte hash, which is always 44 characters including one padding character.
					string digest = "SHA-256=" + Convert.ToBase64String(hash);
					// preparo  signed headers
					var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
					// This mutates the Claims dictionary already used for id_auth, so the next
					// CreateToken yields a token with jti plus signed_headers. Dictionary.Add
					// would throw if the key were already there, and it is not, because a new
					// descriptor is built on every call.
					token_descriptor.Claims.Add("signed_headers", signed_headers);

					// The second token goes out as Agid-JWT-Signature and carries signed copies of
					// the Digest and content-type values next to the same jti, iss and aud as the
					// bearer token.
					string api_sign = token_handler.CreateToken(token_descriptor);

					// A new HttpClient is created for this single request, so its
					// DefaultRequestHeaders act as per-request headers. Accept admits both plain
					// JSON and application/problem+json error bodies.
					HttpResponseMessage response = await new HttpClient
					{

						DefaultRequestHeaders = {
							{ "Authorization", "Bearer " + id_auth },
							{ "Digest", digest },
							{ "Agid-JWT-Signature", api_sign.ToString() },
							{"Accept","application/json, application/problem+json"}
						}
					}.GetAsync(api);

					// Any non-2xx status is turned into an exception carrying the remote status
					// code and reason phrase. The remote body is discarded on this path.
					if (!(response.IsSuccessStatusCode))
					{
						throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
					}
					string json = await response.Content.ReadAsStringAsync();
					// The reply is wrapped without parsing: Data holds one string with the whole
					// remote JSON, and RecordsTotal is fixed at 1 no matter how many items that
					// JSON contains.
					Helpers.FacileJson<string> res = new Helpers.FacileJson<string>();
					// The ??= keeps a list FacileJson may already create and creates one
					// otherwise, so the Add below never meets a null list.
					res.Data ??= new List<string>();
					res.Data.Add(json);
					res.RecordsTotal = 1;
					return res;
				}
			}
			catch (Helpers.RsaException rsaerr)
			{
				// RsaException is the domain error raised inside this controller, for example when
				// a reply cannot be parsed. It becomes a 500 whose body carries the exception's
				// own code, message and stack trace in RsaResponse form.
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (OdbcException odbcerr)
			{
				// The reported code is the NativeError of the first ODBC error, and it stays 0
				// when the Errors collection is empty.
				int err_num = 0;
				if (odbcerr.Errors.Count > 0)
				{
					err_num = odbcerr.Errors[0].NativeError;
				}
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, err_num, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (CryptographicException cryptexp)
			{
				// Logged with type, message and stack trace, then rethrown unchanged, so
				// certificate and key failures skip the RsaResponse wrapping applied to other
				// errors.
				string mess = "Generata CryptographicException non gestita : " + cryptexp.GetType().FullName + ": " + cryptexp.Message + "\n" + cryptexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpException htmlexp)
			{
				// System.Web HttpException gets the same treatment: logged in full and rethrown
				// unchanged rather than wrapped.
				string mess = "Generata HttpException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpResponseException htmlexp)
			{
				// Exceptions that already carry an HTTP response pass through after logging. If
				// CreateHttpResponseException produces an HttpResponseException, the remote status
				// from the non-success branch survives here instead of being turned into a 500 by
				// the next catch.
				string mess = "Generata HttpResponseException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (Exception generalExcp)
			{
				// The catch-all covers every other failure, for example the unsupported key type
				// or an HttpRequestException when the remote host cannot be reached. Each becomes
				// a 500 with GENERIC_EXCEPTION and code 0.
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, generalExcp.Message, generalExcp.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
		}

		/// <summary>
		/// GET listing the sites registered under the operator number taken from the route,
		/// returned as raw JSON in the same single-string envelope as Status. Nothing is written to
		/// the database, unlike ElencoUnitaLocaliDownload, which calls the same remote path.
		/// </summary>
		[HttpGet]
		[Route("api/rentri/anagrafiche/elenco-unita-locali/{num_iscr}/siti")]
		public async Task<Helpers.FacileJson<string>> ElencoUnitaLocali(string num_iscr)
		{
			Helpers.DbUtils.RentriSetupCheck(Request);

			// A blank or whitespace-only route value is rejected with 400 before any certificate
			// work, and outside the try, so no catch block sees it.
			if (string.IsNullOrWhiteSpace(num_iscr))
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "codIstat non impostato");
			}
			try
			{
				X509Certificate2 cert = new X509Certificate2(Helpers.DbUtils.GetStartupOptions().RentriCertPath, Helpers.DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
				string alg;
				if (cert.PublicKey.Oid.FriendlyName == "RSA")
				{
					alg = SecurityAlgorithms.RsaSha256;
				}
				else if (cert.PublicKey.Oid.FriendlyName == "ECC")
				{
					alg = SecurityAlgorithms.EcdsaSha256;
				}
				else
				{
					throw new InvalidOperationException("Unsupported key algorithm");
				}
				// num_iscr goes into the path as received, without Trim, so any spaces in the
				// route value reach the remote URL.
				string api = Helpers.DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/operatore/" + num_iscr + "/siti";
				// A new jti for each call, shared by the bearer token and the signature token of
				// this request.
				string jti = System.Guid.NewGuid().ToString();

				StringContent content = new StringContent("", Encoding.UTF8, "application/json");

				JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
				SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
				{
					AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
					Audience = Helpers.DbUtils.GetStartupOptions().RentriAud,
					Issuer = Helpers.DbUtils.GetStartupOptions().RentriCertIssuer,
					Claims = new Dictionary<string, object> { { "jti", jti } },
					SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
				};

				string id_auth = token_handler.CreateToken(token_descriptor);


				using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
				{
					byte[] hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
					string digest = "SHA-256=" + Convert.ToBase64String(hash);
					// preparo  signed headers
					var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
					// The signed claim is a single object holding both digest and content-type,
					// the same shape most actions use.
					token_descriptor.Claims.Add("signed_headers", signed_headers);

					string api_sign = token_handler.CreateToken(token_descriptor);

					HttpResponseMessage response = await new HttpClient
					{

						DefaultRequestHeaders = {
							{ "Authorization", "Bearer " + id_auth },
							{ "Digest", digest },
							{ "Agid-JWT-Signature", api_sign.ToString() },
							{"Accept","application/json, application/problem+json"}
						}
					}.GetAsync(api);

					// Remote failures surface with the remote status and reason, as in Status.
					if (!(response.IsSuccessStatusCode))
					{
						throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
					}
					string json = await response.Content.ReadAsStringAsync();
					// The remote list is passed through as one string, with RecordsTotal set to 1
					// rather than to the number of sites.
					Helpers.FacileJson<string> res = new Helpers.FacileJson<string>();
					res.Data ??= new List<string>();
					res.Data.Add(json);
					res.RecordsTotal = 1;
					return res;
				}
			}
			catch (Helpers.RsaException rsaerr)
			{
				// Error mapping matches Status: RsaException and ODBC errors become 500 responses
				// in RsaResponse form.
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (OdbcException odbcerr)
			{
				int err_num = 0;
				if (odbcerr.Errors.Count > 0)
				{
					err_num = odbcerr.Errors[0].NativeError;
				}
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, err_num, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}

			catch (CryptographicException cryptexp)
			{
				string mess = "Generata CryptographicException non gestita : " + cryptexp.GetType().FullName + ": " + cryptexp.Message + "\n" + cryptexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpException htmlexp)
			{
				string mess = "Generata HttpException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpResponseException htmlexp)
			{
				string mess = "Generata HttpResponseException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (Exception generalExcp)
			{
				// Any exception not matched above, including a failed HTTP connection, ends here
				// as a 500.
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, generalExcp.Message, generalExcp.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
		}


		/// <summary>
		/// GET for the operator resource, passed back as raw JSON. Unlike the other anagrafiche
		/// calls, the URL names no operator number.
		/// </summary>
		[HttpGet]
		[Route("api/rentri/anagrafiche/operatore")]
		public async Task<Helpers.FacileJson<string>> Operatore()
		{
			// The same setup gate as every action, outside the try.
			Helpers.DbUtils.RentriSetupCheck(Request);

			try
			{
				X509Certificate2 cert = new X509Certificate2(Helpers.DbUtils.GetStartupOptions().RentriCertPath, Helpers.DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
				string alg;
				if (cert.PublicKey.Oid.FriendlyName == "RSA")
				{
					alg = SecurityAlgorithms.RsaSha256;
				}
				else if (cert.PublicKey.Oid.FriendlyName == "ECC")
				{
					alg = SecurityAlgorithms.EcdsaSha256;
				}
				else
				{
					throw new InvalidOperationException("Unsupported key algorithm");
				}
				// The path ends at /operatore with no id segment.
				string api = Helpers.DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/operatore";
				string jti = System.Guid.NewGuid().ToString();
				StringContent content = new StringContent("", Encoding.UTF8, "application/json");
				JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
				SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
				{
					AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
					Audience = Helpers.DbUtils.GetStartupOptions().RentriAud,
					Issuer = Helpers.DbUtils.GetStartupOptions().RentriCertIssuer,
					Claims = new Dictionary<string, object> { { "jti", jti } },
					SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
				};

				string id_auth = token_handler.CreateToken(token_descriptor);
				using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
				{
					byte[] hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
					string digest = "SHA-256=" + Convert.ToBase64String(hash);
					// preparo  signed headers
					var signed_headers = new Dictionary<string, string>[] { new Dictionary<string, string> { { "digest", digest }, }, new Dictionary<string, string> { { "content-type", content.Headers.ContentType?.ToString() } } };
					token_descriptor.Claims.Add("signed_headers", signed_headers);

					// Built after the claim is added, so only this token carries the array-shaped
					// signed_headers. id_auth above does not.
					string api_sign = token_handler.CreateToken(token_descriptor);

					HttpResponseMessage response = await new HttpClient
					{

						DefaultRequestHeaders = {
							{ "Authorization", "Bearer " + id_auth },
							{ "Digest", digest },
							{ "Agid-JWT-Signature", api_sign.ToString() },
							{"Accept","application/json, application/problem+json"}
						}
					}.GetAsync(api);

					// A non-2xx reply is reported with its status code and reason phrase only.
					if (!(response.IsSuccessStatusCode))
					{
						throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
					}
					string json = await response.Content.ReadAsStringAsync();
					// The same single-string envelope as Status, with RecordsTotal fixed at 1.
					Helpers.FacileJson<string> res = new Helpers.FacileJson<string>();
					res.Data ??= new List<string>();
					res.Data.Add(json);
					res.RecordsTotal = 1;
					return res;
				}
			}
			catch (Helpers.RsaException rsaerr)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (OdbcException odbcerr)
			{
				int err_num = 0;
				if (odbcerr.Errors.Count > 0)
				{
					err_num = odbcerr.Errors[0].NativeError;
				}
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, err_num, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}

			catch (CryptographicException cryptexp)
			{
				string mess = "Generata CryptographicException non gestita : " + cryptexp.GetType().FullName + ": " + cryptexp.Message + "\n" + cryptexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpException htmlexp)
			{
				string mess = "Generata HttpException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpResponseException htmlexp)
			{
				string mess = "Generata HttpResponseException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}

			catch (Exception generalExcp)
			{
				// Exceptions without their own catch, such as network failures, are reported as a
				// 500.
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, generalExcp.Message, generalExcp.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
		}

		/// <summary>
		/// GET for the albo authorization check of the configured operator, returned as raw JSON.
		/// No route input is taken, so every call checks the same operator.
		/// </summary>
		[HttpGet]
		[Route("api/rentri/anagrafiche/consultazione-albo")]
		public async Task<Helpers.FacileJson<string>> ConsultazioneAlbo()
		{
			Helpers.DbUtils.RentriSetupCheck(Request);

			try
			{
				X509Certificate2 cert = new X509Certificate2(Helpers.DbUtils.GetStartupOptions().RentriCertPath, Helpers.DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
				string alg;
				if (cert.PublicKey.Oid.FriendlyName == "RSA")
				{
					alg = SecurityAlgorithms.RsaSha256;
				}
				else if (cert.PublicKey.Oid.FriendlyName == "ECC")
				{
					alg = SecurityAlgorithms.EcdsaSha256;
				}
				else
				{
					throw new InvalidOperationException("Unsupported key algorithm");
				}
				// The operator segment is RentriCertIssuer, the same setting used as the token's
				// issuer, so the checked operator and the iss claim always change together in
				// configuration.
				string api = Helpers.DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/operatore/" + Helpers.DbUtils.GetStartupOptions().RentriCertIssuer + "/controllo-autorizzazione-albo";
				// A new jti per request.
				string jti = System.Guid.NewGuid().ToString();
				StringContent content = new StringContent("", Encoding.UTF8, "application/json");
				JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
				SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
				{
					AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
					Audience = Helpers.DbUtils.GetStartupOptions().RentriAud,
					Issuer = Helpers.DbUtils.GetStartupOptions().RentriCertIssuer,
					Claims = new Dictionary<string, object> { { "jti", jti } },
					SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
				};

				string id_auth = token_handler.CreateToken(token_descriptor);
				using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
				{
					byte[] hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
					string digest = "SHA-256=" + Convert.ToBase64String(hash);
					// preparo  signed headers
					var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
					token_descriptor.Claims.Add("signed_headers", signed_headers);

					string api_sign = token_handler.CreateToken(token_descriptor);

					HttpResponseMessage response = await new HttpClient
					{

						DefaultRequestHeaders = {
							{ "Authorization", "Bearer " + id_auth },
							{ "Digest", digest },
							{ "Agid-JWT-Signature", api_sign.ToString() },
							{"Accept","application/json, application/problem+json"}
						}
					}.GetAsync(api);

					// The remote status is propagated on failure and the reply body is dropped.
					if (!(response.IsSuccessStatusCode))
					{
						throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
					}
					string json = await response.Content.ReadAsStringAsync();
					// The raw reply goes in Data[0].
					Helpers.FacileJson<string> res = new Helpers.FacileJson<string>();
					res.Data ??= new List<string>();
					res.Data.Add(json);
					res.RecordsTotal = 1;
					return res;
				}
			}
			catch (Helpers.RsaException rsaerr)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (OdbcException odbcerr)
			{
				int err_num = 0;
				if (odbcerr.Errors.Count > 0)
				{
					err_num = odbcerr.Errors[0].NativeError;
				}
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, err_num, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}

			catch (CryptographicException cryptexp)
			{
				string mess = "Generata CryptographicException non gestita : " + cryptexp.GetType().FullName + ": " + cryptexp.Message + "\n" + cryptexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpException htmlexp)
			{
				string mess = "Generata HttpException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpResponseException htmlexp)
			{
				string mess = "Generata HttpResponseException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (Exception generalExcp)
			{
				// Unmatched exceptions become a generic 500.
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, generalExcp.Message, generalExcp.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
		}

		/// <summary>
		/// GET for the registration check of the configured operator, raw JSON passthrough. It is
		/// built the same way as ConsultazioneAlbo but ends in /controllo-iscrizione.
		/// </summary>
		[HttpGet]
		[Route("api/rentri/anagrafiche/consultazione-iscrizione")]
		public async Task<Helpers.FacileJson<string>> ConsultazioneIscrizione()
		{
			Helpers.DbUtils.RentriSetupCheck(Request);

			try
			{
				X509Certificate2 cert = new X509Certificate2(Helpers.DbUtils.GetStartupOptions().RentriCertPath, Helpers.DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
				string alg;
				if (cert.PublicKey.Oid.FriendlyName == "RSA")
				{
					alg = SecurityAlgorithms.RsaSha256;
				}
				else if (cert.PublicKey.Oid.FriendlyName == "ECC")
				{
					alg = SecurityAlgorithms.EcdsaSha256;
				}
				else
				{
					throw new InvalidOperationException("Unsupported key algorithm");
				}
				// The operator id again comes from RentriCertIssuer, not from the request.
				string api = Helpers.DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/operatore/" + Helpers.DbUtils.GetStartupOptions().RentriCertIssuer + "/controllo-iscrizione";
				// A new jti per request.
				string jti = System.Guid.NewGuid().ToString();
				StringContent content = new StringContent("", Encoding.UTF8, "application/json");
				JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
				SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
				{
					AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
					Audience = Helpers.DbUtils.GetStartupOptions().RentriAud,
					Issuer = Helpers.DbUtils.GetStartupOptions().RentriCertIssuer,
					Claims = new Dictionary<string, object> { { "jti", jti } },
					SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
				};

				string id_auth = token_handler.CreateToken(token_descriptor);
				using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
				{
					byte[] hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
					string digest = "SHA-256=" + Convert.ToBase64String(hash);
					// preparo  signed headers
					var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
					token_descriptor.Claims.Add("signed_headers", signed_headers);

					string api_sign = token_handler.CreateToken(token_descriptor);

					HttpResponseMessage response = await new HttpClient
					{

						DefaultRequestHeaders = {
							{ "Authorization", "Bearer " + id_auth },
							{ "Digest", digest },
							{ "Agid-JWT-Signature", api_sign.ToString() },
							{"Accept","application/json, application/problem+json"}
						}
					}.GetAsync(api);

					// A non-success status is rethrown with the remote code.
					if (!(response.IsSuccessStatusCode))
					{
						throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
					}
					string json = await response.Content.ReadAsStringAsync();
					// The raw JSON is wrapped as a single string.
					Helpers.FacileJson<string> res = new Helpers.FacileJson<string>();
					res.Data ??= new List<string>();
					res.Data.Add(json);
					res.RecordsTotal = 1;
					return res;
				}
			}
			catch (Helpers.RsaException rsaerr)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (OdbcException odbcerr)
			{
				int err_num = 0;
				if (odbcerr.Errors.Count > 0)
				{
					err_num = odbcerr.Errors[0].NativeError;
				}
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, err_num, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}

			catch (CryptographicException cryptexp)
			{
				string mess = "Generata CryptographicException non gestita : " + cryptexp.GetType().FullName + ": " + cryptexp.Message + "\n" + cryptexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpException htmlexp)
			{
				string mess = "Generata HttpException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpResponseException htmlexp)
			{
				string mess = "Generata HttpResponseException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (Exception generalExcp)
			{
				// The generic 500 for anything else.
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, generalExcp.Message, generalExcp.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
		}

		/// <summary>
		/// GET checking authorizations for one site of the configured operator. The route segment
		/// is named codIstat and goes, trimmed, into the siti part of the path, and the reply is
		/// returned raw.
		/// </summary>
		[HttpGet]
		[Route("api/rentri/anagrafiche/consultazione-unita-locali/{codIstat}")]
		public async Task<Helpers.FacileJson<string>> ConsultazioneAutorizzazioni(string codIstat)
		{
			Helpers.DbUtils.RentriSetupCheck(Request);

			// A blank codIstat is a 400, raised before the try.
			if (string.IsNullOrWhiteSpace(codIstat))
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "codIstat non impostato");
			}
			try
			{
				X509Certificate2 cert = new X509Certificate2(Helpers.DbUtils.GetStartupOptions().RentriCertPath, Helpers.DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
				string alg;
				if (cert.PublicKey.Oid.FriendlyName == "RSA")
				{
					alg = SecurityAlgorithms.RsaSha256;
				}
				else if (cert.PublicKey.Oid.FriendlyName == "ECC")
				{
					alg = SecurityAlgorithms.EcdsaSha256;
				}
				else
				{
					throw new InvalidOperationException("Unsupported key algorithm");
				}
				// Trim removes spaces at both ends, so a route value of " 123 " produces
				// .../siti/123/controllo-autorizzazioni. The operator segment is RentriCertIssuer,
				// as in ConsultazioneAlbo.
				string api = Helpers.DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/operatore/" + Helpers.DbUtils.GetStartupOptions().RentriCertIssuer + "/siti/" + codIstat.Trim() + "/controllo-autorizzazioni";
				// A new jti per request.
				string jti = System.Guid.NewGuid().ToString();
				StringContent content = new StringContent("", Encoding.UTF8, "application/json");
				JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
				SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
				{
					AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
					Audience = Helpers.DbUtils.GetStartupOptions().RentriAud,
					Issuer = Helpers.DbUtils.GetStartupOptions().RentriCertIssuer,
					Claims = new Dictionary<string, object> { { "jti", jti } },
					SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
				};

				string id_auth = token_handler.CreateToken(token_descriptor);
				using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
				{
					byte[] hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
					string digest = "SHA-256=" + Convert.ToBase64String(hash);
					// preparo  signed headers
					var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
					token_descriptor.Claims.Add("signed_headers", signed_headers);

					string api_sign = token_handler.CreateToken(token_descriptor);

					HttpResponseMessage response = await new HttpClient
					{

						DefaultRequestHeaders = {
							{ "Authorization", "Bearer " + id_auth }, 
							{ "Digest", digest },
							{ "Agid-JWT-Signature", api_sign.ToString() },
							{"Accept","application/json, application/problem+json"}
						}
					}.GetAsync(api);

					// The remote status is passed back on failure.
					if (!(response.IsSuccessStatusCode))
					{
						throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
					}
					string json = await response.Content.ReadAsStringAsync();
					// The raw JSON reply is wrapped as a single string with RecordsTotal 1.
					Helpers.FacileJson<string> res = new Helpers.FacileJson<string>();
					res.Data ??= new List<string>();
					res.Data.Add(json);
					res.RecordsTotal = 1;
					return res;
				}
			}
			catch (Helpers.RsaException rsaerr)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (OdbcException odbcerr)
			{
				int err_num = 0;
				if (odbcerr.Errors.Count > 0)
				{
					err_num = odbcerr.Errors[0].NativeError;
				}
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, err_num, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}

			catch (CryptographicException cryptexp)
			{
				string mess = "Generata CryptographicException non gestita : " + cryptexp.GetType().FullName + ": " + cryptexp.Message + "\n" + cryptexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpException htmlexp)
			{
				string mess = "Generata HttpException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpResponseException htmlexp)
			{
				string mess = "Generata HttpResponseException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (Exception generalExcp)
			{
				// Anything unmatched ends as a 500.
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, generalExcp.Message, generalExcp.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
		}

		/// <summary>
		/// GET for the albo authorization of any operator named in the route, returned as raw JSON.
		/// Unlike ConsultazioneAlbo, the caller chooses the operator.
		/// </summary>
		[HttpGet]
		[Route("api/rentri/anagrafiche/autorizzazione-albo/{numIscr}")]
		public async Task<Helpers.FacileJson<string>> AutorizzazioneAlbo(string numIscr)
		{
			Helpers.DbUtils.RentriSetupCheck(Request);

			// A blank numIscr is a 400, raised before the try.
			if (string.IsNullOrWhiteSpace(numIscr))
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "numIscr non impostato");
			}
			try
			{
				X509Certificate2 cert = new X509Certificate2(Helpers.DbUtils.GetStartupOptions().RentriCertPath, Helpers.DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
				string alg;
				if (cert.PublicKey.Oid.FriendlyName == "RSA")
				{
					alg = SecurityAlgorithms.RsaSha256;
				}
				else if (cert.PublicKey.Oid.FriendlyName == "ECC")
				{
					alg = SecurityAlgorithms.EcdsaSha256;
				}
				else
				{
					throw new InvalidOperationException("Unsupported key algorithm");
				}
				// The operator number is trimmed before it goes into the path.
				string api = Helpers.DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/operatore/" + numIscr.Trim() + "/autorizzazione-albo";
				// A new jti per request.
				string jti = System.Guid.NewGuid().ToString();
				StringContent content = new StringContent("", Encoding.UTF8, "application/json");
				JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
				SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
				{
					AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
					Audience = Helpers.DbUtils.GetStartupOptions().RentriAud,
					Issuer = Helpers.DbUtils.GetStartupOptions().RentriCertIssuer,
					Claims = new Dictionary<string, object> { { "jti", jti } },
					SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
				};

				string id_auth = token_handler.CreateToken(token_descriptor);
				using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
				{
					byte[] hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
					string digest = "SHA-256=" + Convert.ToBase64String(hash);
					// preparo  signed headers
					var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
					token_descriptor.Claims.Add("signed_headers", signed_headers);

					string api_sign = token_handler.CreateToken(token_descriptor);

					HttpResponseMessage response = await new HttpClient
					{

						DefaultRequestHeaders = {
							{ "Authorization", "Bearer " + id_auth }, 
							{ "Digest", digest },
							{ "Agid-JWT-Signature", api_sign.ToString() },
							{"Accept","application/json, application/problem+json"}
						}
					}.GetAsync(api);

					// The remote status and reason are propagated on failure.
					if (!(response.IsSuccessStatusCode))
					{
						throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
					}
					string json = await response.Content.ReadAsStringAsync();
					// The single-string envelope with RecordsTotal fixed at 1.
					Helpers.FacileJson<string> res = new Helpers.FacileJson<string>();
					res.Data ??= new List<string>();
					res.Data.Add(json);
					res.RecordsTotal = 1;
					return res;
				}
			}
			catch (Helpers.RsaException rsaerr)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (OdbcException odbcerr)
			{
				int err_num = 0;
				if (odbcerr.Errors.Count > 0)
				{
					err_num = odbcerr.Errors[0].NativeError;
				}
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, err_num, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}

			catch (CryptographicException cryptexp)
			{
				string mess = "Generata CryptographicException non gestita : " + cryptexp.GetType().FullName + ": " + cryptexp.Message + "\n" + cryptexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpException htmlexp)
			{
				string mess = "Generata HttpException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpResponseException htmlexp)
			{
				string mess = "Generata HttpResponseException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (Exception generalExcp)
			{
				// The generic 500 for unmatched errors.
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, generalExcp.Message, generalExcp.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
		}

		/// <summary>
		/// Synchronizes registers. It reads every row of admin.unita_locali, asks the remote
		/// service for the registers of each unit's site, inserts or updates each register in the
		/// local table through RegistriDb.Write, and returns all records it wrote. EliminaRegistro
		/// calls it after a delete, so its result is also what a delete returns.
		/// </summary>
		[HttpGet]
		[Route("api/rentri/anagrafiche/registri-download")]
		public async Task<Helpers.FacileJson<Models.Rentri.Anagrafiche.RegistriDb>> ElencoRegistri(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
		{
			Helpers.DbUtils.RentriSetupCheck(Request);

			try
			{
				// One connection and one command serve the whole sync: the unit read first, then
				// every Search and SqlWrite inside the loops.
				using (OdbcConnection connection = new OdbcConnection(Helpers.DbUtils.GetConnectionString(0)))
				{
					connection.Open();
					OdbcCommand cmd = new OdbcCommand() { Connection = connection };
					List<Models.Rentri.Anagrafiche.UnitaLocaliDb> unita_locali = new();
					//openRecord
					cmd.CommandText = Helpers.DbUtils.QueryAdapt(@"SELECT * FROM admin.unita_locali", 0, 0);
					// The units are buffered into a list, and the reader is closed before any
					// remote call. This is needed because the same command is reused for Search
					// and SqlWrite inside the loop, and an open reader on it would block running
					// further statements.
					OdbcDataReader odbcReader = cmd.ExecuteReader();
					while (odbcReader.Read())
					{

						Models.Rentri.Anagrafiche.UnitaLocaliDb ul = new Models.Rentri.Anagrafiche.UnitaLocaliDb();
						// SqlRead fills ul from the current row and skips the fields listed by
						// GetJoinExcludeFields.
						Helpers.DbUtils.SqlRead<Models.Rentri.Anagrafiche.UnitaLocaliDb>(ref odbcReader, ref ul, Models.Rentri.Anagrafiche.UnitaLocaliDb.GetJoinExcludeFields(), false);
						unita_locali.Add(ul);
					}
					odbcReader.Close();

					// One result collects the registers of all units. With no units, or with units
					// that have no registers, Data stays as FacileJson creates it and RecordsTotal
					// is never incremented.
					Helpers.FacileJson<Models.Rentri.Anagrafiche.RegistriDb> res = new Helpers.FacileJson<Models.Rentri.Anagrafiche.RegistriDb>();

					// The remote calls run one after another, one per unit. A failure on any unit
					// aborts the whole sync, and the rows already written for earlier units are
					// not rolled back by this method.
					foreach (Models.Rentri.Anagrafiche.UnitaLocaliDb unita in unita_locali)
					{

						// The certificate is reloaded and a new descriptor is built for each unit,
						// so each unit's request gets its own jti and its own pair of tokens, and
						// Claims.Add below never meets an existing key.
						X509Certificate2 cert = new X509Certificate2(Helpers.DbUtils.GetStartupOptions().RentriCertPath, Helpers.DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
						string alg;
						if (cert.PublicKey.Oid.FriendlyName == "RSA")
						{
							alg = SecurityAlgorithms.RsaSha256;
						}
						else if (cert.PublicKey.Oid.FriendlyName == "ECC")
						{
							alg = SecurityAlgorithms.EcdsaSha256;
						}
						else
						{
							throw new InvalidOperationException("Unsupported key algorithm");
						}
						// The operator segment comes from RentriNumIscizione and the site from the
						// unit's rul_num_iscr_sito. For example, operator OP1 and site S2 give
						// .../operatore/OP1/siti/S2/registri.
						string api = Helpers.DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/operatore/" + Helpers.DbUtils.GetStartupOptions().RentriNumIscizione + "/siti/" + unita.rul_num_iscr_sito + "/registri";
						string jti = System.Guid.NewGuid().ToString();
						StringContent content = new StringContent("", Encoding.UTF8, "application/json");
						JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
						SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
						{
							AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
							Audience = Helpers.DbUtils.GetStartupOptions().RentriAud,
							Issuer = Helpers.DbUtils.GetStartupOptions().RentriCertIssuer,
							Claims = new Dictionary<string, object> { { "jti", jti } },
							SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
						};

						// The bearer token is made before signed_headers is added, as in every
						// action.
						string id_auth = token_handler.CreateToken(token_descriptor);
						using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
						{
							byte[] hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
							string digest = "SHA-256=" + Convert.ToBase64String(hash);
							// preparo  signed headers
							var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
							token_descriptor.Claims.Add("signed_headers", signed_headers);

							string api_sign = token_handler.CreateToken(token_descriptor);

							HttpResponseMessage response = await new HttpClient
							{

								DefaultRequestHeaders = {
							{ "Authorization", "Bearer " + id_auth },
							{ "Digest", digest },
							{ "Agid-JWT-Signature", api_sign.ToString() },
							{"Accept","application/json, application/problem+json"}
						}
							}.GetAsync(api);

							// A remote error on one unit stops the sync with that unit's status.
							if (!(response.IsSuccessStatusCode))
							{
								throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
							}
							string json = await response.Content.ReadAsStringAsync();
							// The reply has to be a JSON array. Anything that Load rejects raises
							// RsaException with the conversion code, which reaches the caller as a
							// 500 RSA_EXCEPTION.
							Chilkat.JsonArray j_registri = new Chilkat.JsonArray();
							if (!j_registri.Load(json))
							{
								throw new Helpers.RsaException(Helpers.RsaException.ConversioneJsonMsg, Helpers.RsaException.ConversioneJsonErr);
							}

							// sql_res is passed by reference to every SqlWrite of this unit's
							// registers.
							object sql_res = null;

							for (int counter = 0; counter < j_registri.Size; counter++)
							{
								Chilkat.JsonObject jregistro = j_registri.ObjectAt(counter);

								// Insert is the default. Search receives registro by reference,
								// and when it returns true for the remote identificativo the write
								// becomes an update on that key.
								Helpers.DbMessage action = Helpers.DbMessage.DB_INSERT;

								Models.Rentri.Anagrafiche.RegistriDb registro = new Models.Rentri.Anagrafiche.RegistriDb();
								if (Models.Rentri.Anagrafiche.RegistriDb.Search(ref cmd, jregistro.StringOf("identificativo"), ref registro))
								{
									action = Helpers.DbMessage.DB_UPDATE;
								}

								// identificativo and descrizione are trimmed without a null check.
								// If StringOf yields null for a missing key, Trim throws and the
								// generic catch answers 500.
								registro.rre_identificativo = jregistro.StringOf("identificativo").Trim();
								registro.rre_descrizione = jregistro.StringOf("descrizione").Trim();

								// Each date is read only when its key is present. DateOf parses
								// the value into a CkDateTime, and GetAsDateTime(false) converts
								// it to a DateTime in UTC rather than local time.
								if (jregistro.StringOf("data_creazione") != null)
								{
									Chilkat.CkDateTime date = new Chilkat.CkDateTime();
									jregistro.DateOf("data_creazione", date);
									registro.rre_data_creazione = date.GetAsDateTime(false);
								}
								if (jregistro.StringOf("data_chiusura") != null)
								{
									Chilkat.CkDateTime date = new Chilkat.CkDateTime();
									jregistro.DateOf("data_chiusura", date);
									registro.rre_data_chiusura = date.GetAsDateTime(false);
								}
								if (jregistro.StringOf("data_modifica") != null)
								{
									Chilkat.CkDateTime date = new Chilkat.CkDateTime();
									jregistro.DateOf("data_modifica", date);
									registro.rre_data_modifica = date.GetAsDateTime(false);
								}
								// The optional strings default to an empty string instead of null,
								// so a key missing from the reply is stored as an empty value.
								registro.rre_num_iscr_associazione = jregistro.StringOf("num_iscr_associazione") != null ? jregistro.StringOf("num_iscr_associazione").Trim() : "";
								registro.rre_identificativo_associazione = jregistro.StringOf("identificativo_associazione") != null ? jregistro.StringOf("identificativo_associazione").Trim() : "";
								registro.rre_num_iscr_sito = jregistro.StringOf("num_iscr_sito") != null ? jregistro.StringOf("num_iscr_sito").Trim() : "";
								registro.rre_identificativo_operatore_sito = jregistro.StringOf("identificativo_operatore_sito") != null ? jregistro.StringOf("identificativo_operatore_sito").Trim() : "";
								registro.rre_operatore_sito = jregistro.StringOf("operatore_sito") != null ? jregistro.StringOf("operatore_sito").Trim() : "";
								registro.rre_ipa_operatore_sito = jregistro.StringOf("ipa_operatore_sito") != null ? jregistro.StringOf("ipa_operatore_sito").Trim() : "";
								registro.rre_cu_aoo_sito = jregistro.StringOf("cu_aoo_sito") != null ? jregistro.StringOf("cu_aoo_sito").Trim() : "";
								registro.rre_cuu_sito = jregistro.StringOf("cuu_sito") != null ? jregistro.StringOf("cuu_sito").Trim() : "";

								// All six activity flags are cleared first, so a flag loaded by
								// Search from the stored row does not survive when the remote
								// activity list no longer names it.
								registro.rre_centro_raccolta = false;
								registro.rre_produzione = false;
								registro.rre_recupero = false;
								registro.rre_smaltimento = false;
								registro.rre_trasporto = false;
								registro.rre_intermediazione = false;
								Chilkat.JsonArray attivita = jregistro.ArrayOf("attivita");
								if (attivita != null)
								{
									// Each entry is trimmed and compared case-sensitively under
									// the current culture. For example, ["Produzione",
									// "Trasporto"] sets rre_produzione and rre_trasporto and
									// leaves the other four false. Unknown strings are ignored,
									// and a repeated entry just sets the same flag again.
									for (int i = 0; i < attivita.Size; i++)
									{
										string value = attivita.StringAt(i).Trim();
										if (String.Compare(value, "CentroRaccolta", StringComparison.CurrentCulture) == 0)
											registro.rre_centro_raccolta = true;
										if (String.Compare(value, "Produzione", StringComparison.CurrentCulture) == 0)
											registro.rre_produzione = true;
										if (String.Compare(value, "Recupero", StringComparison.CurrentCulture) == 0)
											registro.rre_recupero = true;
										if (String.Compare(value, "Smaltimento", StringComparison.CurrentCulture) == 0)
											registro.rre_smaltimento = true;
										if (String.Compare(value, "Trasporto", StringComparison.CurrentCulture) == 0)
											registro.rre_trasporto = true;
										if (String.Compare(value, "IntermediazioneSenzaDetenzione", StringComparison.CurrentCulture) == 0)
											registro.rre_intermediazione = true;
									}
								}

								// The codes are joined with commas in array order, so ["A", "B"]
								// becomes "A,B". A blank accumulated string gets no separator, so
								// [" ", "B"] yields "B" rather than ",B". NuovoRegistro and
								// ModificaRegistro split this text back on commas.
								registro.rre_attivita_rec_smalt = "";
								Chilkat.JsonArray attivita_rec_smalt = jregistro.ArrayOf("attivita_rec_smalt");
								if (attivita_rec_smalt != null)
								{
									for (int i = 0; i < attivita_rec_smalt.Size; i++)
									{
										string value = attivita_rec_smalt.StringAt(i).Trim();
										if (String.IsNullOrWhiteSpace(registro.rre_attivita_rec_smalt))
										{
											registro.rre_attivita_rec_smalt += value;
										}
										else
										{
											registro.rre_attivita_rec_smalt += "," + value;
										}
									}
								}

								// A missing stato is stored as an empty string.
								registro.rre_stato = jregistro.StringOf("stato") != null ? jregistro.StringOf("stato").Trim() : "";
								// The boolean and integer fields use Chilkat's typed accessors
								// instead of StringOf.
								registro.rre_uso_locale = jregistro.BoolOf("uso_locale");
								registro.rre_progressivo_inziale_locale = jregistro.IntOf("progressivo_inziale_locale");

								// Writes the record with the model's Write delegate on the shared
								// command, as an insert or an update according to action.
								Helpers.DbUtils.SqlWrite<Models.Rentri.Anagrafiche.RegistriDb, object>(ref cmd, Models.Rentri.Anagrafiche.RegistriDb.Write, action, ref registro, ref sql_res);

								// Data is created on the first register written, and RecordsTotal
								// counts every register across all units.
								if (res.Data == null)
									res.Data = new List<Models.Rentri.Anagrafiche.RegistriDb>();
								res.Data.Add(registro);
								res.RecordsTotal += 1;
							}
						}

					}
					connection.Close();

					// The list returned is what was written in this sync, not a fresh read of the
					// table.
					return res;
				}
			}
			catch (Helpers.RsaException rsaerr)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (OdbcException odbcerr)
			{
				int err_num = 0;
				if (odbcerr.Errors.Count > 0)
				{
					err_num = odbcerr.Errors[0].NativeError;
				}
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, err_num, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}

			catch (HttpResponseException htmlexp)
			{
				string mess = "Generata HttpResponseException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (Exception generalExcp)
			{
				// This action has no separate handler for CryptographicException or HttpException,
				// so a certificate problem or such an error lands here and comes back as a 500 in
				// RsaResponse form.
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, generalExcp.Message, generalExcp.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
		}

		/// <summary>
		/// GET for one register by identificativo from the remote service. The reply is inserted or
		/// updated in the local table and returned as the only record. NuovoRegistro and
		/// ModificaRegistro call it after their remote write, so their response is the server's
		/// stored version.
		/// </summary>
		[HttpGet]
		[Route("api/rentri/anagrafiche/registri/get/{identificativo}")]
		public async Task<Helpers.FacileJson<Models.Rentri.Anagrafiche.RegistriDb>> DatiRegistro(string identificativo)
		{
			Helpers.DbUtils.RentriSetupCheck(Request);

			// A blank identificativo is a 400, raised before the try.
			if (string.IsNullOrWhiteSpace(identificativo))
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "identificativo non impostato");
			}
			try
			{
				X509Certificate2 cert = new X509Certificate2(Helpers.DbUtils.GetStartupOptions().RentriCertPath, Helpers.DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
				string alg;
				if (cert.PublicKey.Oid.FriendlyName == "RSA")
				{
					alg = SecurityAlgorithms.RsaSha256;
				}
				else if (cert.PublicKey.Oid.FriendlyName == "ECC")
				{
					alg = SecurityAlgorithms.EcdsaSha256;
				}
				else
				{
					throw new InvalidOperationException("Unsupported key algorithm");
				}
				// The identificativo is trimmed before it goes into the path.
				string api = Helpers.DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/operatore/registri/" + identificativo.Trim();
				string jti = System.Guid.NewGuid().ToString();
				StringContent content = new StringContent("", Encoding.UTF8, "application/json");
				JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
				SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
				{
					AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
					Audience = Helpers.DbUtils.GetStartupOptions().RentriAud,
					Issuer = Helpers.DbUtils.GetStartupOptions().RentriCertIssuer,
					Claims = new Dictionary<string, object> { { "jti", jti } },
					SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
				};

				string id_auth = token_handler.CreateToken(token_descriptor);
				using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
				{
					byte[] hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
					string digest = "SHA-256=" + Convert.ToBase64String(hash);
					// preparo  signed headers
					var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
					token_descriptor.Claims.Add("signed_headers", signed_headers);

					string api_sign = token_handler.CreateToken(token_descriptor);

					HttpResponseMessage response = await new HttpClient
					{

						DefaultRequestHeaders = {
							{ "Authorization", "Bearer " + id_auth },
							{ "Digest", digest },
							{ "Agid-JWT-Signature", api_sign.ToString() },
							{"Accept","application/json, application/problem+json"}
						}
					}.GetAsync(api);

					// A remote failure is reported before the database is opened, so the local
					// table is left untouched.
					if (!(response.IsSuccessStatusCode))
					{
						throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
					}
					string json = await response.Content.ReadAsStringAsync();
					Helpers.FacileJson<Models.Rentri.Anagrafiche.RegistriDb> res = new Helpers.FacileJson<Models.Rentri.Anagrafiche.RegistriDb>();

					// The reply has to be a single JSON object. A parse failure becomes a 500
					// RSA_EXCEPTION.
					Chilkat.JsonObject registro = new Chilkat.JsonObject();
					if (!registro.Load(json))
					{
						throw new Helpers.RsaException(Helpers.RsaException.ConversioneJsonMsg, Helpers.RsaException.ConversioneJsonErr);
					}

					// The connection is opened only after the remote call and the parse have
					// succeeded.
					using (OdbcConnection connection = new OdbcConnection(Helpers.DbUtils.GetConnectionString(0)))
					{
						connection.Open();
						OdbcCommand cmd = new OdbcCommand() { Connection = connection };

						object sql_res = null;

						Helpers.DbMessage action = Helpers.DbMessage.DB_INSERT;

						Models.Rentri.Anagrafiche.RegistriDb reg = new Models.Rentri.Anagrafiche.RegistriDb();
						// Search is keyed on the identificativo inside the reply rather than the
						// route value, so the local row follows whatever key the server returns.
						if (Models.Rentri.Anagrafiche.RegistriDb.Search(ref cmd, registro.StringOf("identificativo"), ref reg))
						{
							action = Helpers.DbMessage.DB_UPDATE;
						}

						// As in ElencoRegistri, a null identificativo or descrizione would make
						// Trim throw and end as a generic 500.
						reg.rre_identificativo = registro.StringOf("identificativo").Trim();
						reg.rre_descrizione = registro.StringOf("descrizione").Trim();
						// Each date is set to null before the optional read. On an update, a date
						// the server no longer sends is therefore cleared instead of kept from the
						// stored row.
						reg.rre_data_creazione = null;
						if (registro.StringOf("data_creazione") != null)
						{
							Chilkat.CkDateTime date = new Chilkat.CkDateTime();
							registro.DateOf("data_creazione", date);
							reg.rre_data_creazione = date.GetAsDateTime(false);
						}
						reg.rre_data_chiusura = null;
						if (registro.StringOf("data_chiusura") != null)
						{
							Chilkat.CkDateTime date = new Chilkat.CkDateTime();
							registro.DateOf("data_chiusura", date);
							reg.rre_data_chiusura = date.GetAsDateTime(false);
						}
						reg.rre_data_modifica = null;
						if (registro.StringOf("data_modifica") != null)
						{
							Chilkat.CkDateTime date = new Chilkat.CkDateTime();
							registro.DateOf("data_modifica", date);
							reg.rre_data_modifica = date.GetAsDateTime(false);
						}
						// A missing optional text is stored as an empty string.
						reg.rre_num_iscr_associazione = registro.StringOf("num_iscr_associazione") != null ? registro.StringOf("num_iscr_associazione").Trim() : "";
						reg.rre_identificativo_associazione = registro.StringOf("identificativo_associazione") != null ? registro.StringOf("identificativo_associazione").Trim() : "";
						reg.rre_num_iscr_sito = registro.StringOf("num_iscr_sito") != null ? registro.StringOf("num_iscr_sito").Trim() : "";
						reg.rre_identificativo_operatore_sito = registro.StringOf("identificativo_operatore_sito") != null ? registro.StringOf("identificativo_operatore_sito").Trim() : "";
						reg.rre_operatore_sito = registro.StringOf("operatore_sito") != null ? registro.StringOf("operatore_sito").Trim() : "";
						reg.rre_ipa_operatore_sito = registro.StringOf("ipa_operatore_sito") != null ? registro.StringOf("ipa_operatore_sito").Trim() : "";
						reg.rre_cu_aoo_sito = registro.StringOf("cu_aoo_sito") != null ? registro.StringOf("cu_aoo_sito").Trim() : "";
						reg.rre_cuu_sito = registro.StringOf("cuu_sito") != null ? registro.StringOf("cuu_sito").Trim() : "";

						// The activity flags are cleared and then set from the attivita list with
						// the same matching rules as ElencoRegistri.
						reg.rre_centro_raccolta = false;
						reg.rre_produzione = false;
						reg.rre_recupero = false;
						reg.rre_smaltimento = false;
						reg.rre_trasporto = false;
						reg.rre_intermediazione = false;
						Chilkat.JsonArray attivita = registro.ArrayOf("attivita");
						if (attivita != null)
						{
							for (int i = 0; i < attivita.Size; i++)
							{
								string value = attivita.StringAt(i).Trim();
								if (String.Compare(value, "CentroRaccolta", StringComparison.CurrentCulture) == 0)
									reg.rre_centro_raccolta = true;
								if (String.Compare(value, "Produzione", StringComparison.CurrentCulture) == 0)
									reg.rre_produzione = true;
								if (String.Compare(value, "Recupero", StringComparison.CurrentCulture) == 0)
									reg.rre_recupero = true;
								if (String.Compare(value, "Smaltimento", StringComparison.CurrentCulture) == 0)
									reg.rre_smaltimento = true;
								if (String.Compare(value, "Trasporto", StringComparison.CurrentCulture) == 0)
									reg.rre_trasporto = true;
								if (String.Compare(value, "IntermediazioneSenzaDetenzione", StringComparison.CurrentCulture) == 0)
									reg.rre_intermediazione = true;
							}
						}

						// The codes are rebuilt as a comma-separated string, so ["A", "B"] becomes
						// "A,B" and blank leading entries add no comma.
						reg.rre_attivita_rec_smalt = "";
						Chilkat.JsonArray attivita_rec_smalt = registro.ArrayOf("attivita_rec_smalt");
						if (attivita_rec_smalt != null)
						{
							for (int i = 0; i < attivita_rec_smalt.Size; i++)
							{
								string value = attivita_rec_smalt.StringAt(i).Trim();
								if (String.IsNullOrWhiteSpace(reg.rre_attivita_rec_smalt))
								{
									reg.rre_attivita_rec_smalt += value;
								}
								else
								{
									reg.rre_attivita_rec_smalt += "," + value;
								}
							}
						}

						reg.rre_stato = registro.StringOf("stato") != null ? registro.StringOf("stato").Trim() : "";
						reg.rre_uso_locale = registro.BoolOf("uso_locale");
						reg.rre_progressivo_inziale_locale = registro.IntOf("progressivo_inziale_locale");

						// Insert or update according to what Search found.
						Helpers.DbUtils.SqlWrite<Models.Rentri.Anagrafiche.RegistriDb, object>(ref cmd, Models.Rentri.Anagrafiche.RegistriDb.Write, action, ref reg, ref sql_res);

						if (res.Data == null)
							res.Data = new List<Models.Rentri.Anagrafiche.RegistriDb>();
						// Exactly one record is added, and RecordsTotal is incremented once.
						res.Data.Add(reg);
						res.RecordsTotal += 1;

						connection.Close();
						return res;
					}



				}
			}
			catch (Helpers.RsaException rsaerr)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (OdbcException odbcerr)
			{
				int err_num = 0;
				if (odbcerr.Errors.Count > 0)
				{
					err_num = odbcerr.Errors[0].NativeError;
				}
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, err_num, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}

			catch (HttpResponseException htmlexp)
			{
				string mess = "Generata HttpResponseException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (Exception generalExcp)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, generalExcp.Message, generalExcp.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
		}


		/// <summary>
		/// POST that creates a register on the remote service from the first record in the request
		/// body, then returns the server's version through DatiRegistro, which also writes it to
		/// the local table. Only the site number, description and the two activity lists are sent.
		/// </summary>
		[HttpPost]
		[Route("api/rentri/anagrafiche/registri/post")]
		public async Task<Helpers.FacileJson<Models.Rentri.Anagrafiche.RegistriDb>> NuovoRegistro([FromBody] Helpers.FacileJson<Models.Rentri.Anagrafiche.RegistriDb> value)
		{
			Helpers.DbUtils.RentriSetupCheck(Request);

			try
			{
				X509Certificate2 cert = new X509Certificate2(Helpers.DbUtils.GetStartupOptions().RentriCertPath, Helpers.DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
				string alg;
				if (cert.PublicKey.Oid.FriendlyName == "RSA")
				{
					alg = SecurityAlgorithms.RsaSha256;
				}
				else if (cert.PublicKey.Oid.FriendlyName == "ECC")
				{
					alg = SecurityAlgorithms.EcdsaSha256;
				}
				else
				{
					throw new InvalidOperationException("Unsupported key algorithm");
				}
				string api = Helpers.DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/operatore/registri";
				string jti = System.Guid.NewGuid().ToString();
				// Only Data[0] is used, and any further records are ignored. A null body or an
				// empty Data list makes this line throw, which the generic catch reports as a 500.
				Models.Rentri.Anagrafiche.RegistriDb reg = value.Data[0];
				// attivita_registro
				Chilkat.JsonArray attivita_registro = new Chilkat.JsonArray();
				// The flags become activity strings in a fixed order, the same strings the
				// download mapping recognizes. For example, rre_produzione and rre_trasporto true
				// give ["Produzione","Trasporto"]. AddStringAt with -1 appends to the end.
				if (reg.rre_centro_raccolta)
				{
					attivita_registro.AddStringAt(-1, "CentroRaccolta");
				}
				if (reg.rre_produzione)
				{
					attivita_registro.AddStringAt(-1, "Produzione");
				}
				if (reg.rre_recupero)
				{
					attivita_registro.AddStringAt(-1, "Recupero");
				}
				if (reg.rre_smaltimento)
				{
					attivita_registro.AddStringAt(-1, "Smaltimento");
				}
				if (reg.rre_trasporto)
				{
					attivita_registro.AddStringAt(-1, "Trasporto");
				}
				if (reg.rre_intermediazione)
				{
					attivita_registro.AddStringAt(-1, "IntermediazioneSenzaDetenzione");
				}

				// attivita_rec_smalt

				Chilkat.JsonArray attivita_rec_smalt = new Chilkat.JsonArray();
				// The comma list becomes a JSON array. A null field gives an empty array, and
				// RemoveEmptyEntries drops empty pieces, so "A,,B" sends ["A","B"]. Pieces are not
				// trimmed, so "A, B" sends "A" and " B".
				foreach (string tmp in (new List<string>((reg.rre_attivita_rec_smalt ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)))){
					attivita_rec_smalt.AddStringAt(-1, tmp);
				}
				//body
				Chilkat.JsonObject jreg = new Chilkat.JsonObject();
				// num_iscr_sito comes from the RentriNumIscizioneSito setting, not from the
				// submitted record, so every register created here belongs to that configured
				// site.
				jreg.AddStringAt(-1, "num_iscr_sito", Helpers.DbUtils.GetStartupOptions().RentriNumIscizioneSito);
				jreg.AddStringAt(-1, "descrizione", reg.rre_descrizione);
				jreg.AddArrayCopyAt(-1, "attivita", attivita_registro);
				jreg.AddArrayCopyAt(-1, "attivita_rec_smalt", attivita_rec_smalt);
				// The body is pretty-printed, logged and sent. The digest is taken over these
				// exact bytes, so the body must not be rebuilt or re-serialized after content is
				// created.
				jreg.EmitCompact = false;
				Log.Information(jreg.Emit());

				StringContent content = new StringContent(jreg.Emit(), Encoding.UTF8, "application/json");

				JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
				SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
				{
					AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
					Audience = Helpers.DbUtils.GetStartupOptions().RentriAud,
					Issuer = Helpers.DbUtils.GetStartupOptions().RentriCertIssuer,
					Claims = new Dictionary<string, object> { { "jti", jti } },
					SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
				};

				// The bearer token is made before the signed_headers claim is added.
				string id_auth = token_handler.CreateToken(token_descriptor);


				using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
				{
					// Unlike the GET actions, this digest covers a real body, and the same content
					// object is the one posted below.
					byte[] hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
					string digest = "SHA-256=" + Convert.ToBase64String(hash);
					// preparo  signed headers
					var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
					// content-type is signed as application/json; charset=utf-8, matching the
					// header StringContent sends with the body.
					token_descriptor.Claims.Add("signed_headers", signed_headers);

					string api_sign = token_handler.CreateToken(token_descriptor);

					HttpResponseMessage res = await new HttpClient
					{

						DefaultRequestHeaders = {
							{ "Authorization", "Bearer " + id_auth }, 
							{ "Digest", digest },
							{ "Agid-JWT-Signature", api_sign.ToString() },
							{"Accept","application/json, application/problem+json"}
						}
					}.PostAsync(api, content);

					if (!(res.IsSuccessStatusCode))
					{
						String json = "";
						// Only a 400 reply has its body read and appended after the reason phrase,
						// so the server's validation details reach the caller. Other error
						// statuses carry just the code and reason.
						if (res.StatusCode == HttpStatusCode.BadRequest)
						{
							json = await res.Content.ReadAsStringAsync();
						}
						throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase + " " + json);
					}

					string json_res = await res.Content.ReadAsStringAsync();
					Chilkat.JsonObject jreg_ins = new Chilkat.JsonObject();
					// The creation reply has to be a JSON object, or RsaException is raised.
					if (!jreg_ins.Load(json_res))
					{
						throw new Helpers.RsaException(Helpers.RsaException.ConversioneJsonMsg, Helpers.RsaException.ConversioneJsonErr);
					}
	
					// The identificativo assigned by the server is the key for the follow-up read.
					string identificativo = jreg_ins.StringOf("identificativo").Trim();

					
					// The nested call repeats RentriSetupCheck, loads the certificate again and
					// sends a fresh GET. Any exception it throws re-enters the catch blocks of
					// this method.
					return await DatiRegistro(identificativo);
					
				}
			}
			catch (Helpers.RsaException rsaerr)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (OdbcException odbcerr)
			{
				int err_num = 0;
				if (odbcerr.Errors.Count > 0)
				{
					err_num = odbcerr.Errors[0].NativeError;
				}
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, err_num, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}

			catch (CryptographicException)
			{
				// Here CryptographicException and HttpException are rethrown without being logged.
				throw;
			}
			catch (HttpException)
			{
				throw;
			}
			catch (HttpResponseException htmlexp)
			{
				string mess = "Generata HttpResponseException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (Exception generalExcp)
			{
				// Anything else, including an empty or null request body, becomes a 500.
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, generalExcp.Message, generalExcp.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
		}

		/// <summary>
		/// PUT that updates the description and attivita_rec_smalt codes of an existing register
		/// addressed by codice. The optional force segment adds a flag to the body. It returns the
		/// server's stored version through DatiRegistro, which also updates the local row.
		/// </summary>
		[HttpPut]
		[Route("api/rentri/anagrafiche/registri/put/{codice}")]
		[Route("api/rentri/anagrafiche/registri/put/{codice}/{force}")]
		public async Task<Helpers.FacileJson<Models.Rentri.Anagrafiche.RegistriDb>> ModificaRegistro(string codice, [FromBody] Helpers.FacileJson<Models.Rentri.Anagrafiche.RegistriDb> value, bool force = false)
		{
			Helpers.DbUtils.RentriSetupCheck(Request);

			// The body checks run before the try, so these 400 responses skip the catch blocks.
			if (value == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}

			if (value.Data == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			}
			// Data has to agree with RecordsTotal and hold exactly one record. One item with
			// RecordsTotal 2 fails this check, and two items with RecordsTotal 2 pass it but fail
			// the next.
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
				X509Certificate2 cert = new X509Certificate2(Helpers.DbUtils.GetStartupOptions().RentriCertPath, Helpers.DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
				string alg;
				if (cert.PublicKey.Oid.FriendlyName == "RSA")
				{
					alg = SecurityAlgorithms.RsaSha256;
				}
				else if (cert.PublicKey.Oid.FriendlyName == "ECC")
				{
					alg = SecurityAlgorithms.EcdsaSha256;
				}
				else
				{
					throw new InvalidOperationException("Unsupported key algorithm");
				}
				// codice is trimmed for the path and for the identity check below.
				string api = Helpers.DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/operatore/registri/" + codice.Trim();
				string jti = System.Guid.NewGuid().ToString();
				// Only Data[0] is sent, and the count checks above guarantee it is the only
				// record.
				Models.Rentri.Anagrafiche.RegistriDb reg = value.Data[0];
				//compatibilità dati
				if (String.Compare(reg.rre_identificativo, codice.Trim()) != 0)
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
				}
				//salvataggio
				// attivita_rec_smalt
				Chilkat.JsonArray attivita_rec_smalt = new Chilkat.JsonArray();
				// The comma list is split as in NuovoRegistro: null gives an empty array, empty
				// pieces are dropped and pieces are not trimmed.
				foreach (string tmp in (new List<string>((reg.rre_attivita_rec_smalt ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)))) {
					attivita_rec_smalt.AddStringAt(-1, tmp);
				}
				//body
				Chilkat.JsonObject jreg = new Chilkat.JsonObject();
				// Only descrizione and attivita_rec_smalt go into the body. The activity flags and
				// the other fields of the record are not sent.
				jreg.AddStringAt(-1, "descrizione", reg.rre_descrizione);
				jreg.AddArrayCopyAt(-1, "attivita_rec_smalt", attivita_rec_smalt);
				// When force is false, the key is left out altogether rather than sent as false.
				if (force) {
					jreg.AddBoolAt(-1, "forza_salvataggio_attivita_rec_smalt", true);
				}
				jreg.EmitCompact = false;
				// The logged text and the sent body come from the same object, and the digest is
				// taken from the content built next.
				Log.Information(jreg.Emit());

				StringContent content = new StringContent(jreg.Emit(), Encoding.UTF8, "application/json");

				JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
				SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
				{
					AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
					Audience = Helpers.DbUtils.GetStartupOptions().RentriAud,
					Issuer = Helpers.DbUtils.GetStartupOptions().RentriCertIssuer,
					Claims = new Dictionary<string, object> { { "jti", jti } },
					SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
				};

				// The bearer token is made before signed_headers is added.
				string id_auth = token_handler.CreateToken(token_descriptor);


				using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
				{
					// The digest covers the PUT body that is actually sent.
					byte[] hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
					string digest = "SHA-256=" + Convert.ToBase64String(hash);
					// preparo  signed headers
					var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
					token_descriptor.Claims.Add("signed_headers", signed_headers);

					string api_sign = token_handler.CreateToken(token_descriptor);

					HttpResponseMessage res = await new HttpClient
					{

						DefaultRequestHeaders = {
							{ "Authorization", "Bearer " + id_auth },
							{ "Digest", digest },
							{ "Agid-JWT-Signature", api_sign.ToString() },
							{"Accept","application/json, application/problem+json"}
						}
					}.PutAsync(api, content);

					if (!(res.IsSuccessStatusCode))
					{
						String json = "";
						// Only a 400 reply has its body appended to the reason phrase.
						if (res.StatusCode == HttpStatusCode.BadRequest)
						{
							json = await res.Content.ReadAsStringAsync();
						}
						throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase + " " + json);
					}

					string json_res = await res.Content.ReadAsStringAsync();
					Chilkat.JsonObject jreg_upd = new Chilkat.JsonObject();
					// The update reply has to be a JSON object.
					if (!jreg_upd.Load(json_res))
					{
						throw new Helpers.RsaException(Helpers.RsaException.ConversioneJsonMsg, Helpers.RsaException.ConversioneJsonErr);
					}
					// The identificativo returned by the server, not codice, drives the refresh
					// through DatiRegistro.
					string identificativo = jreg_upd.StringOf("identificativo").Trim();
					return await DatiRegistro(identificativo);
				}
			}
			catch (Helpers.RsaException rsaerr)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (OdbcException odbcerr)
			{
				int err_num = 0;
				if (odbcerr.Errors.Count > 0)
				{
					err_num = odbcerr.Errors[0].NativeError;
				}
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, err_num, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (CryptographicException)
			{
				// This rethrows without logging, as in NuovoRegistro.
				throw;
			}
			catch (HttpException)
			{
				throw;
			}
			catch (HttpResponseException htmlexp)
			{
				string mess = "Generata HttpResponseException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (Exception generalExcp)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, generalExcp.Message, generalExcp.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
		}

		/// <summary>
		/// DELETE for a register on the remote service by codice. On success it returns the result
		/// of a full ElencoRegistri sync instead of the deleted record.
		/// </summary>
		[HttpDelete]
		[Route("api/rentri/anagrafiche/registri/delete/{codice}")]
		public async Task<Helpers.FacileJson<Models.Rentri.Anagrafiche.RegistriDb>> EliminaRegistro(string codice)
		{
			Helpers.DbUtils.RentriSetupCheck(Request);

			// A blank codice is a 400, raised before the try.
			if (string.IsNullOrWhiteSpace(codice))
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}
			try
			{
				X509Certificate2 cert = new X509Certificate2(Helpers.DbUtils.GetStartupOptions().RentriCertPath, Helpers.DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
				string alg;
				if (cert.PublicKey.Oid.FriendlyName == "RSA")
				{
					alg = SecurityAlgorithms.RsaSha256;
				}
				else if (cert.PublicKey.Oid.FriendlyName == "ECC")
				{
					alg = SecurityAlgorithms.EcdsaSha256;
				}
				else
				{
					throw new InvalidOperationException("Unsupported key algorithm");
				}
				// The path is the same resource URL that DatiRegistro reads and ModificaRegistro
				// updates.
				string api = Helpers.DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/operatore/registri/" + codice.Trim();
				string jti = System.Guid.NewGuid().ToString();

				// This empty body only feeds the digest and content-type claim, and DeleteAsync
				// sends no content.
				StringContent content = new StringContent("", Encoding.UTF8, "application/json");

				JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
				SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
				{
					AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
					Audience = Helpers.DbUtils.GetStartupOptions().RentriAud,
					Issuer = Helpers.DbUtils.GetStartupOptions().RentriCertIssuer,
					Claims = new Dictionary<string, object> { { "jti", jti } },
					SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
				};

				string id_auth = token_handler.CreateToken(token_descriptor);


				using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
				{
					byte[] hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
					string digest = "SHA-256=" + Convert.ToBase64String(hash);
					// preparo  signed headers
					var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
					token_descriptor.Claims.Add("signed_headers", signed_headers);

					// The signature token is passed as a string directly here, without the
					// ToString call the other actions make.
					string api_sign = token_handler.CreateToken(token_descriptor);

					HttpResponseMessage res = await new HttpClient
					{

						DefaultRequestHeaders = {
							{ "Authorization", "Bearer " + id_auth }, 
							{ "Digest", digest },
							{ "Agid-JWT-Signature", api_sign },
							{"Accept","application/json, application/problem+json"}
						}
					}.DeleteAsync(api);

					if (!(res.IsSuccessStatusCode))
					{
						string json = "";
						// The body of a 400 reply is appended to the reason phrase, and other
						// failures carry only status and reason.
						if (res.StatusCode == HttpStatusCode.BadRequest)
						{
							json = await res.Content.ReadAsStringAsync();
						}
						throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase + " " + json);
					}
					// The follow-up sync downloads the registers of every local unit again and
					// writes them. It runs inside this try, so its failures are reported by the
					// catches below.
					return await ElencoRegistri();
				}
			}
			catch (Helpers.RsaException rsaerr)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (OdbcException odbcerr)
			{
				int err_num = 0;
				if (odbcerr.Errors.Count > 0)
				{
					err_num = odbcerr.Errors[0].NativeError;
				}
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, err_num, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}

			catch (CryptographicException cryptexp)
			{
				string mess = "Generata CryptographicException non gestita : " + cryptexp.GetType().FullName + ": " + cryptexp.Message + "\n" + cryptexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpException htmlexp)
			{
				string mess = "Generata HttpException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (HttpResponseException htmlexp)
			{
				string mess = "Generata HttpResponseException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (Exception generalExcp)
			{
				// Unmatched errors, including any from the follow-up sync that are not handled
				// above, end as a 500.
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, generalExcp.Message, generalExcp.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
		}


		/// <summary>
		/// GET for the sites of an operator. Each site is inserted or updated in the local units
		/// table keyed on num_iscr_sito, and the method returns every record it wrote.
		/// ElencoRegistri reads admin.unita_locali to choose which sites to query for registers.
		/// </summary>
		[HttpGet]
		[Route("api/rentri/anagrafiche/unita-locali-download")]
		public async Task<Helpers.FacileJson<Models.Rentri.Anagrafiche.UnitaLocaliDb>> ElencoUnitaLocaliDownload(string operatore = "")
		{
			Helpers.DbUtils.RentriSetupCheck(Request);

			try
			{
				// A blank operatore query value falls back to RentriNumIscizione, so a call
				// without the parameter downloads the configured operator's sites.
				if (String.IsNullOrWhiteSpace(operatore)){
					operatore = Helpers.DbUtils.GetStartupOptions().RentriNumIscizione;
				}
				X509Certificate2 cert = new X509Certificate2(Helpers.DbUtils.GetStartupOptions().RentriCertPath, Helpers.DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
				string alg;
				if (cert.PublicKey.Oid.FriendlyName == "RSA")
				{
					alg = SecurityAlgorithms.RsaSha256;
				}
				else if (cert.PublicKey.Oid.FriendlyName == "ECC")
				{
					alg = SecurityAlgorithms.EcdsaSha256;
				}
				else
				{
					throw new InvalidOperationException("Unsupported key algorithm");
				}
				// The operator is trimmed before it goes into the path.
				string api = Helpers.DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/operatore/" + operatore.Trim() + "/siti";
				string jti = System.Guid.NewGuid().ToString();
				StringContent content = new StringContent("", Encoding.UTF8, "application/json");
				JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
				SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
				{
					AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
					Audience = Helpers.DbUtils.GetStartupOptions().RentriAud,
					Issuer = Helpers.DbUtils.GetStartupOptions().RentriCertIssuer,
					Claims = new Dictionary<string, object> { { "jti", jti } },
					SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
				};

				string id_auth = token_handler.CreateToken(token_descriptor);
				using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
				{
					byte[] hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
					string digest = "SHA-256=" + Convert.ToBase64String(hash);
					// preparo  signed headers
					var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
					token_descriptor.Claims.Add("signed_headers", signed_headers);

					string api_sign = token_handler.CreateToken(token_descriptor);

					HttpResponseMessage response = await new HttpClient
					{

						DefaultRequestHeaders = {
							{ "Authorization", "Bearer " + id_auth },
							{ "Digest", digest },
							{ "Agid-JWT-Signature", api_sign },
							{"Accept","application/json, application/problem+json"}
						}
					}.GetAsync(api);

					// A remote failure is reported before any database work.
					if (!(response.IsSuccessStatusCode))
					{
						throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
					}
					string json = await response.Content.ReadAsStringAsync();
					Helpers.FacileJson<Models.Rentri.Anagrafiche.UnitaLocaliDb> res = new Helpers.FacileJson<Models.Rentri.Anagrafiche.UnitaLocaliDb>();

					// The reply has to be a JSON array of site objects, or RsaException is raised
					// and returned as a 500.
					Chilkat.JsonArray jarray = new Chilkat.JsonArray();
					if (!jarray.Load(json))
					{
						throw new Helpers.RsaException(Helpers.RsaException.ConversioneJsonMsg, Helpers.RsaException.ConversioneJsonErr);
					}

					// One connection and command serve all the Search and SqlWrite calls of this
					// download.
					using (OdbcConnection connection = new OdbcConnection(Helpers.DbUtils.GetConnectionString(0)))
					{
						connection.Open();
						OdbcCommand cmd = new OdbcCommand() { Connection = connection };

						// sql_res is passed by reference to each SqlWrite.
						object sql_res = null;

						for (int counter = 0; counter < jarray.Size; counter++)
						{
							Chilkat.JsonObject unita = jarray.ObjectAt(counter);

							Helpers.DbMessage action = Helpers.DbMessage.DB_INSERT;

							Models.Rentri.Anagrafiche.UnitaLocaliDb ul = new Models.Rentri.Anagrafiche.UnitaLocaliDb();
							// Search by num_iscr_sito decides between insert and update, and fills
							// ul when a stored row exists.
							if (Models.Rentri.Anagrafiche.UnitaLocaliDb.Search(ref cmd, unita.StringOf("num_iscr_sito"), ref ul))
							{
								action = Helpers.DbMessage.DB_UPDATE;
							}
							// num_iscr_sito is trimmed without a null check, so a site object
							// lacking it would throw and end as a 500.
							ul.rul_num_iscr_sito = unita.StringOf("num_iscr_sito").Trim();
							// Optional strings default to an empty string when the key is missing.
							ul.rul_num_iscr_operatore = unita.StringOf("num_iscr_operatore") != null ? unita.StringOf("num_iscr_operatore").Trim() : "";
							ul.rul_denominazione_operatore = unita.StringOf("denominazione_operatore") != null ? unita.StringOf("denominazione_operatore").Trim() : "";
							ul.rul_identificativo_operatore = unita.StringOf("identificativo_operatore") != null ? unita.StringOf("identificativo_operatore").Trim() : "";
							ul.rul_ipa_operatore = unita.StringOf("ipa_operatore") != null ? unita.StringOf("ipa_operatore").Trim() : "";
							ul.rul_nome = unita.StringOf("nome") != null ? unita.StringOf("nome").Trim() : "";
							// Typed accessors for the boolean and integer fields.
							ul.rul_is_sede_legale = unita.BoolOf("is_sede_legale");
							ul.rul_comune_id = unita.StringOf("comune_id") != null ? unita.StringOf("comune_id").Trim() : "";
							ul.rul_provincia_id = unita.StringOf("provincia_id") != null ? unita.StringOf("provincia_id").Trim() : "";
							ul.rul_indirizzo = unita.StringOf("indirizzo") != null ? unita.StringOf("indirizzo").Trim() : "";
							ul.rul_civico = unita.StringOf("civico") != null ? unita.StringOf("civico").Trim() : "";
							ul.rul_cciaari = unita.StringOf("cciaari") != null ? unita.StringOf("cciaari").Trim() : "";
							ul.rul_progressivo_ri = unita.IntOf("progressivo_ri");
							ul.rul_cu_aoo = unita.StringOf("cu_aoo") != null ? unita.StringOf("cu_aoo").Trim() : "";
							ul.rul_cuu = unita.StringOf("cuu") != null ? unita.StringOf("cuu").Trim() : "";

							//Gestione attività
							ul.rul_centro_raccolta = false;
							ul.rul_produzione = false;
							ul.rul_recupero = false;
							ul.rul_smaltimento = false;
							ul.rul_trasporto = false;
							ul.rul_intermediazione = false;
							// The six flags were cleared just above so stored values do not
							// survive. Each trimmed entry is then matched case-sensitively under
							// the current culture, so ["Recupero"] sets only rul_recupero, and
							// unknown entries change nothing.
							Chilkat.JsonArray attivita = unita.ArrayOf("attivita");
							if (attivita != null)
							{
								for (int i = 0; i < attivita.Size; i ++)
								{
									string attvalore = attivita.StringAt(i).Trim();
									if (String.Compare(attvalore, "CentroRaccolta", StringComparison.CurrentCulture) == 0) ul.rul_centro_raccolta = true;
									if (String.Compare(attvalore, "Produzione", StringComparison.CurrentCulture) == 0) ul.rul_produzione = true;
									if (String.Compare(attvalore, "Recupero", StringComparison.CurrentCulture) == 0) ul.rul_recupero = true;
									if (String.Compare(attvalore, "Smaltimento", StringComparison.CurrentCulture) == 0) ul.rul_smaltimento = true;
									if (String.Compare(attvalore, "Trasporto", StringComparison.CurrentCulture) == 0) ul.rul_trasporto = true;
									if (String.Compare(attvalore, "IntermediazioneSenzaDetenzione", StringComparison.CurrentCulture) == 0) ul.rul_intermediazione = true;
								}
							}
							
							// Dates are reset to null first and filled only when present.
							// GetAsDateTime(false) returns UTC, so a cancellation date dropped by
							// the server is cleared on update.
							ul.rul_data_iscrizione = null;
							if (unita.StringOf("data_iscrizione") != null)
							{
								Chilkat.CkDateTime date = new Chilkat.CkDateTime();
								unita.DateOf("data_iscrizione", date);
								ul.rul_data_iscrizione = date.GetAsDateTime(false);
							}
							ul.rul_data_cancellazione = null;
							if (unita.StringOf("data_cancellazione") != null)
							{
								Chilkat.CkDateTime date = new Chilkat.CkDateTime();
								unita.DateOf("data_cancellazione", date);
								ul.rul_data_cancellazione = date.GetAsDateTime(false);
							}
							// Insert or update according to action, on the shared command.
							Helpers.DbUtils.SqlWrite<Models.Rentri.Anagrafiche.UnitaLocaliDb, object>(ref cmd, Models.Rentri.Anagrafiche.UnitaLocaliDb.Write, action, ref ul, ref sql_res);

							// Data is created on the first site, and RecordsTotal counts the sites
							// written.
							if (res.Data == null)
								res.Data = new List<Models.Rentri.Anagrafiche.UnitaLocaliDb>();
							res.Data.Add(ul);
							res.RecordsTotal += 1;
						}
						connection.Close();
					}

					// With an empty remote array, Data stays as FacileJson creates it and nothing
					// is written.
					return res;
				}
			}
			catch (Helpers.RsaException rsaerr)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (OdbcException odbcerr)
			{
				int err_num = 0;
				if (odbcerr.Errors.Count > 0)
				{
					err_num = odbcerr.Errors[0].NativeError;
				}
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, err_num, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}

			catch (HttpResponseException htmlexp)
			{
				string mess = "Generata HttpResponseException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (Exception generalExcp)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, generalExcp.Message, generalExcp.StackTrace);
				// Certificate and HttpException errors have no separate catch here and come back
				// as a 500.
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
		}

		/// <summary>
		/// GET for one site of the configured operator by codice. The site is inserted or updated
		/// in the local units table with the same field mapping as ElencoUnitaLocaliDownload and
		/// returned as the only record.
		/// </summary>
		[HttpGet]
		[Route("api/rentri/anagrafiche/unita-locali-download/{codice}")]
		public async Task<Helpers.FacileJson<Models.Rentri.Anagrafiche.UnitaLocaliDb>> UnitaUnitaLocali(string codice)
		{
			Helpers.DbUtils.RentriSetupCheck(Request);

			try
			{
				X509Certificate2 cert = new X509Certificate2(Helpers.DbUtils.GetStartupOptions().RentriCertPath, Helpers.DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
				string alg;
				if (cert.PublicKey.Oid.FriendlyName == "RSA")
				{
					alg = SecurityAlgorithms.RsaSha256;
				}
				else if (cert.PublicKey.Oid.FriendlyName == "ECC")
				{
					alg = SecurityAlgorithms.EcdsaSha256;
				}
				else
				{
					throw new InvalidOperationException("Unsupported key algorithm");
				}
				// The operator comes from RentriNumIscizione, and codice is trimmed into the site
				// segment.
				string api = Helpers.DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/operatore/"+ Helpers.DbUtils.GetStartupOptions().RentriNumIscizione+"/siti/"+codice.Trim();
				string jti = System.Guid.NewGuid().ToString();
				StringContent content = new StringContent("", Encoding.UTF8, "application/json");
				JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
				SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
				{
					AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
					Audience = Helpers.DbUtils.GetStartupOptions().RentriAud,
					Issuer = Helpers.DbUtils.GetStartupOptions().RentriCertIssuer,
					Claims = new Dictionary<string, object> { { "jti", jti } },
					SigningCredentials = alg == SecurityAlgorithms.RsaSha256 ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
				};

				string id_auth = token_handler.CreateToken(token_descriptor);
				using (SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
				{
					byte[] hash = sha256.ComputeHash(await content.ReadAsByteArrayAsync());
					string digest = "SHA-256=" + Convert.ToBase64String(hash);
					// preparo  signed headers
					var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
					token_descriptor.Claims.Add("signed_headers", signed_headers);

					string api_sign = token_handler.CreateToken(token_descriptor);

					HttpResponseMessage response = await new HttpClient
					{

						DefaultRequestHeaders = {
							{ "Authorization", "Bearer " + id_auth }, 
							{ "Digest", digest },
							{ "Agid-JWT-Signature", api_sign },
							{"Accept","application/json, application/problem+json"}
						}
					}.GetAsync(api);

					// A remote failure is reported before the database is opened.
					if (!(response.IsSuccessStatusCode))
					{
						throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
					}
					string json = await response.Content.ReadAsStringAsync();
					Helpers.FacileJson<Models.Rentri.Anagrafiche.UnitaLocaliDb> res = new Helpers.FacileJson<Models.Rentri.Anagrafiche.UnitaLocaliDb>();

					// The reply has to be a single JSON object rather than an array.
					Chilkat.JsonObject unita = new Chilkat.JsonObject();
					if (!unita.Load(json))
					{
						throw new Helpers.RsaException(Helpers.RsaException.ConversioneJsonMsg, Helpers.RsaException.ConversioneJsonErr);
					}
					
					// The connection is opened only after a successful remote call and parse.
					using (OdbcConnection connection = new OdbcConnection(Helpers.DbUtils.GetConnectionString(0)))
					{
						connection.Open();
						OdbcCommand cmd = new OdbcCommand() { Connection = connection };

						object sql_res = null;

							Helpers.DbMessage action = Helpers.DbMessage.DB_INSERT;

							Models.Rentri.Anagrafiche.UnitaLocaliDb ul = new Models.Rentri.Anagrafiche.UnitaLocaliDb();
							// Search by the num_iscr_sito in the reply decides between insert and
							// update.
							if (Models.Rentri.Anagrafiche.UnitaLocaliDb.Search(ref cmd, unita.StringOf("num_iscr_sito"), ref ul))
							{
								action = Helpers.DbMessage.DB_UPDATE;
							}
							// This key is trimmed without a null check, as in the list download.
							ul.rul_num_iscr_sito = unita.StringOf("num_iscr_sito").Trim();
							ul.rul_num_iscr_operatore = unita.StringOf("num_iscr_operatore") != null ? unita.StringOf("num_iscr_operatore").Trim() : "";
							ul.rul_denominazione_operatore = unita.StringOf("denominazione_operatore") != null ? unita.StringOf("denominazione_operatore").Trim() : "";
							ul.rul_identificativo_operatore = unita.StringOf("identificativo_operatore") != null ? unita.StringOf("identificativo_operatore").Trim() : "";
							ul.rul_ipa_operatore = unita.StringOf("ipa_operatore") != null ? unita.StringOf("ipa_operatore").Trim() : "";
							ul.rul_nome = unita.StringOf("nome") != null ? unita.StringOf("nome").Trim() : "";
							ul.rul_is_sede_legale = unita.BoolOf("is_sede_legale");
							ul.rul_comune_id = unita.StringOf("comune_id") != null ? unita.StringOf("comune_id").Trim() : "";
							ul.rul_provincia_id = unita.StringOf("provincia_id") != null ? unita.StringOf("provincia_id").Trim() : "";
							ul.rul_indirizzo = unita.StringOf("indirizzo") != null ? unita.StringOf("indirizzo").Trim() : "";
							ul.rul_civico = unita.StringOf("civico") != null ? unita.StringOf("civico").Trim() : "";
							ul.rul_cciaari = unita.StringOf("cciaari") != null ? unita.StringOf("cciaari").Trim() : "";
							ul.rul_progressivo_ri = unita.IntOf("progressivo_ri");
							ul.rul_cu_aoo = unita.StringOf("cu_aoo") != null ? unita.StringOf("cu_aoo").Trim() : "";
							ul.rul_cuu = unita.StringOf("cuu") != null ? unita.StringOf("cuu").Trim() : "";

							//Gestione attività
							ul.rul_centro_raccolta = false;
							ul.rul_produzione = false;
							ul.rul_recupero = false;
							ul.rul_smaltimento = false;
							ul.rul_trasporto = false;
							ul.rul_intermediazione = false;
							// The activity flags are cleared and then set from the attivita list
							// with the same matching rules as the list download.
							Chilkat.JsonArray attivita = unita.ArrayOf("attivita");
							if (attivita != null)
							{
								for (int i = 0; i < attivita.Size; i++)
								{
									string attvalore = attivita.StringAt(i).Trim();
									if (String.Compare(attvalore, "CentroRaccolta", StringComparison.CurrentCulture) == 0) ul.rul_centro_raccolta = true;
									if (String.Compare(attvalore, "Produzione", StringComparison.CurrentCulture) == 0) ul.rul_produzione = true;
									if (String.Compare(attvalore, "Recupero", StringComparison.CurrentCulture) == 0) ul.rul_recupero = true;
									if (String.Compare(attvalore, "Smaltimento", StringComparison.CurrentCulture) == 0) ul.rul_smaltimento = true;
									if (String.Compare(attvalore, "Trasporto", StringComparison.CurrentCulture) == 0) ul.rul_trasporto = true;
									if (String.Compare(attvalore, "IntermediazioneSenzaDetenzione", StringComparison.CurrentCulture) == 0) ul.rul_intermediazione = true;
								}
							}

							// Dates are reset to null before the optional read, so dates the
							// server omits are cleared on update.
							ul.rul_data_iscrizione = null;
							if (unita.StringOf("data_iscrizione") != null)
							{
								Chilkat.CkDateTime date = new Chilkat.CkDateTime();
								unita.DateOf("data_iscrizione", date);
								ul.rul_data_iscrizione = date.GetAsDateTime(false);
							}
							ul.rul_data_cancellazione = null;
							if (unita.StringOf("data_cancellazione") != null)
							{
								Chilkat.CkDateTime date = new Chilkat.CkDateTime();
								unita.DateOf("data_cancellazione", date);
								ul.rul_data_cancellazione = date.GetAsDateTime(false);
							}
						// A single insert or update for this site.
						Helpers.DbUtils.SqlWrite<Models.Rentri.Anagrafiche.UnitaLocaliDb, object>(ref cmd, Models.Rentri.Anagrafiche.UnitaLocaliDb.Write, action, ref ul, ref sql_res);
						
							if (res.Data == null)
								res.Data = new List<Models.Rentri.Anagrafiche.UnitaLocaliDb>();
							// Exactly one record is added, and RecordsTotal is incremented once.
							res.Data.Add(ul);
							res.RecordsTotal += 1;
						
						connection.Close();
					}
					return res;
				
				}
			}
			catch (Helpers.RsaException rsaerr)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaerr.GetError(), rsaerr.Message, rsaerr.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
			catch (OdbcException odbcerr)
			{
				int err_num = 0;
				if (odbcerr.Errors.Count > 0)
				{
					err_num = odbcerr.Errors[0].NativeError;
				}
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, err_num, odbcerr.Message, odbcerr.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}

			catch (HttpResponseException htmlexp)
			{
				string mess = "Generata HttpResponseException non gestita : " + htmlexp.GetType().FullName + ": " + htmlexp.Message + "\n" + htmlexp.StackTrace + "\n\n";
				Log.Error(mess);
				throw;
			}
			catch (Exception generalExcp)
			{
				Helpers.RsaResponse err_res = new Helpers.RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, generalExcp.Message, generalExcp.StackTrace);
				// Unmatched errors become a 500 in RsaResponse form.
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err_res);
			}
		}

	}
}
