/*
 * Exposes HTTP endpoints that pass payment requests through to the Sumup REST API. The operations
 * are hosted-checkout payment links, checkout lookup and cancellation, card-reader pairing,
 * listing, renaming and removal, reader checkouts, transaction history and lookup, and refunds.
 * Each action first reads its connection settings through GetSumupOptions, then sends one
 * bearer-authenticated request and, when the reply is not a success, parses the error body and
 * rethrows it with the upstream status code. Successful results are wrapped in a FacileJson
 * envelope whose Data list and RecordsTotal describe the records returned. The pay-by-link action
 * can also forward the link to a messaging service and by email, and the reader checkout polls
 * GetTransactionById until the transaction settles or two minutes pass.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Models;
using FacileWebApiService.Helpers;
using Serilog;
using System.Net.Http;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// The CORS attribute admits any origin, header and method; the base RsaApiController supplies
    /// CreateHttpResponseException, which every action uses to build its error replies.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class SumupController : RsaApiController
	{
		// POST api/Sumup/paybylink
		[HttpPost]
		[Route("api/sumup/paybylink")]
		public async Task<FacileJson<SumupResponse>> Post([FromBody] PayByLinkBody value)
		{
			// Creates a hosted checkout and optionally sends its link by message and by email. The
			// HttpResponseException clause below sits ahead of the catch-all Exception clause, so
			// the deliberate 400s and upstream status codes thrown inside this try are logged and
			// rethrown unchanged instead of being rewrapped as generic 500s.
			try
			{
				// GetSumupOptions returns a default object when the config file is absent, so an
				// empty URL here means no file and gives a 500. A file that lacks URL, token or
				// merchant code makes GetSumupOptions throw RsaException instead, which the first
				// catch turns into a 500 of type RSA_EXCEPTION.
				var apiUrl = GetSumupOptions().SumupUrl;
				if (string.IsNullOrWhiteSpace(apiUrl))
				{
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Sumup non trovato");
				}

				// The config check runs first, so a missing configuration is reported as 500 even
				// when the body is also missing; only a null body with valid config yields 400.
				if (value == null)
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
				}

				// Enabling the hosted checkout is what makes the reply carry hosted_checkout_url,
				// the link later passed to the message service and into the email template.
				var hostedCheckout = new Dictionary<string,object>()
				{
					{ "enabled", true }
				};

				// A fresh GUID is used as checkout_reference on every call, so repeating the same
				// request creates a new, separate checkout each time. The amount is passed
				// unchanged, with no ×100 minor-unit conversion like the reader checkout uses, and
				// currency is fixed to EUR. GetSumupOptions is called again here, so the config
				// file is read once more.
				var requestModel = new Dictionary<string, object>() {
					{"checkout_reference", Guid.NewGuid().ToString()},
					{"amount", value.amount },
					{"currency", "EUR" },
					{"merchant_code", GetSumupOptions().SumupMerchantCode},
					{"hosted_checkout", hostedCheckout }
				};
				// The nested dictionary serializes as a nested object, giving a body shaped like
				// {"checkout_reference":"…","amount":12.5,"currency":"EUR","merchant_code":"…","hosted_checkout":{"enabled":true}}.
				var serializedBody = JsonSerializer.Serialize(requestModel);
				var auth = "Bearer " + GetSumupOptions().SumupApiToken;
				
				var content = new StringContent(serializedBody, Encoding.UTF8, "application/json");
				// The path is appended directly to SumupUrl, so the configured URL is expected
				// without a trailing slash.
				var address = apiUrl + "/v0.1/checkouts";

				// Headers put on DefaultRequestHeaders apply to every request this client sends;
				// here there is just the one POST below.
				HttpClient httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("Authorization", auth);
				httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

				HttpResponseMessage response = await httpClient.PostAsync(address, content);
				// The body is read before the status is checked because both the error path and
				// the success path need to parse it.
				var res = await response.Content.ReadAsStringAsync();
				
				// On failure the body is read as SumupErrorResponse and its message is serialized
				// back to JSON, so a string message appears in quotes after "Sumup Error: ". The
				// upstream status is forwarded, so a 401 from the API reaches the caller as 401.
				if(!response.IsSuccessStatusCode)
                {
					SumupErrorResponse resErr = JsonSerializer.Deserialize<SumupErrorResponse>(res);
					RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Sumup Error: "+ JsonSerializer.Serialize(resErr.message), "", null, null, null);
					throw CreateHttpResponseException(response.StatusCode, err);
				}
				// Parsed only after the status check, so resObj is the created checkout that the
				// link and the returned record come from.
				var resObj = JsonSerializer.Deserialize<SumupResponse>(res);

				// The message step runs only when a non-blank phone number is given, and only
				// after the checkout already exists upstream, so a failure here returns an error
				// for a checkout that was still created.
				if (!string.IsNullOrWhiteSpace(value.phoneNumber)) { 
					// Builds the payload for the messaging service: message type, phone number and
					// token come from the request, the link from the new checkout, and the company
					// name from DbUtils.GetImpoOptions().dit_desc.
					var messageModel = new MessaggiDb
					{
						msg_tipo = value.tipoMsg,
						msg_numtel = value.phoneNumber,
						link = resObj.hosted_checkout_url,
						azienda = DbUtils.GetImpoOptions().dit_desc,
						token = value.token
					};

					var content2 = new StringContent(JsonSerializer.Serialize(messageModel), Encoding.UTF8, "application/json");

					// The messaging endpoint comes from the startup options, not from the Sumup
					// config, and is reached at MessaggiUrl + "/api/messaggi/send".
					var address2 = DbUtils.GetStartupOptions().MessaggiUrl + "/api/messaggi/send";
					// MessaggiAuth is placed right after "Basic ", so the configured value must
					// already be the encoded credential string.
					var auth2 = "Basic " + DbUtils.GetStartupOptions().MessaggiAuth;

					HttpClient httpClient2 = new HttpClient();
					httpClient2.DefaultRequestHeaders.Add("Authorization", auth2);
					httpClient2.DefaultRequestHeaders.Add("Accept", "application/json");

					// The response variable is reused; any failure from the messaging service is
					// reported as 500 with its raw body after "Sms Error: ", whatever status it
					// actually returned.
					response = await httpClient2.PostAsync(address2, content2);
					if (!response.IsSuccessStatusCode)
					{
						var error = await response.Content.ReadAsStringAsync();
						throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Sms Error: " + error);
					}
				}

				// The email is sent only when both a template folder is configured and the caller
				// gave an address; if either is blank the step is skipped without error.
				if (!string.IsNullOrWhiteSpace(DbUtils.GetStartupOptions().EmailTemplate) && !string.IsNullOrWhiteSpace(value.email))
				{
					// The folder setting is trimmed and joined with a backslash to the fixed file
					// name payment_link_template.html. A missing file makes ReadAllText throw,
					// which the catch-all turns into a generic 500.
					string emailContent = System.IO.File.ReadAllText(DbUtils.GetStartupOptions().EmailTemplate.Trim() + "\\payment_link_template.html");
					Recipients recipient = new Recipients();
					DitteDb ditta = DbUtils.GetImpoOptions();
					// The reply-to address is required because it forms the From header below;
					// this check runs after the template has already been read.
					if (string.IsNullOrWhiteSpace(ditta.dit_smtp_replyto))
					{
						throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Indirizzo Reply-To non impostato per la ditta");
					}

					recipient.email_adress = value.email;
					recipient.friendly_name = "Sumup PayByLink";

					// Each placeholder is swapped with String.Replace, which changes every
					// occurrence, so the template may use ~image~, ~azienda~ or ~link~ more than
					// once.
					emailContent = emailContent.Replace("~image~", DbUtils.GetIcon("sumup"));
					emailContent = emailContent.Replace("~azienda~", ditta.dit_desc);
					emailContent = emailContent.Replace("~link~", resObj.hosted_checkout_url);

					EmailMessages emailSubject = new EmailMessages();
					emailSubject.subject = "Richiesta PayByLink";
					emailSubject.message = emailContent;
					// From combines the company description as display name with the reply-to
					// address in angle brackets.
					emailSubject.from = ditta.dit_desc + " <" + ditta.dit_smtp_replyto + ">";
					emailSubject.to = new List<Recipients>();
					emailSubject.to.Add(recipient);

					// The call is synchronous, and any exception it raises passes through the
					// catch chain below.
					EmailMessages.Send(emailSubject);
				}
				// The envelope for a single result carries one record and sets RecordsTotal to 1.
				var json = new FacileJson<SumupResponse>();
				// -------------- init Data -------------------
				if (json.Data == null)
					json.Data = new List<SumupResponse>();

				json.Data.Add(resObj);
				json.RecordsTotal = 1;
				return json;
			}
			catch (RsaException ex)
			{
				// RsaException, raised for instance by GetSumupOptions for a missing token, keeps
				// its own error code and stack trace but is always answered with 500.
				RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (OdbcException exDb)
			{
				// Only the first ODBC error's native code is reported; with an empty error
				// collection the code stays 0.
				int err = 0;
				if (exDb.Errors.Count > 0)
				{
					err = exDb.Errors[0].NativeError;
				}
				RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exDb.Message, exDb.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (HttpResponseException ex)
			{
				// Logged and rethrown with a bare throw so the original status code and stack are
				// kept.
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				// Any other failure, such as a JSON parse error or a network exception, becomes a
				// 500 of type GENERIC_EXCEPTION with the exception's message and stack trace.
				RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
		}

		// GET api/sumup/getpaymentbyid/{paymentId}
		[HttpGet]
		[Route("api/sumup/getpaymentbyid/{paymentId}")]
		public async Task<FacileJson<SumupResponse>> GetById (string paymentId)
		{
			// Looks up one checkout by id, using the same config check, error mapping and catch
			// chain as the pay-by-link action.
			try
			{
				var apiUrl = GetSumupOptions().SumupUrl;
				if (string.IsNullOrWhiteSpace(apiUrl))
				{
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Sumup non trovato");
				}

				// A blank or missing paymentId is rejected with 400 before any request is sent,
				// but only after the config check.
				if(string.IsNullOrWhiteSpace(paymentId))
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non impostato");
				}

				var auth = "Bearer " + GetSumupOptions().SumupApiToken;
				// The id is appended as a path segment of the checkouts collection, the same
				// address Cancel uses with DELETE.
				var address = apiUrl + "/v0.1/checkouts/" + paymentId;

				HttpClient httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("Authorization", auth);
				httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

				HttpResponseMessage response = await httpClient.GetAsync(address);
				var res = await response.Content.ReadAsStringAsync();
				
				if(!response.IsSuccessStatusCode)
				{
					SumupErrorResponse resErr = JsonSerializer.Deserialize<SumupErrorResponse>(res);
					RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Sumup Error: " + JsonSerializer.Serialize(resErr.message), "", null, null, null);
					throw CreateHttpResponseException(response.StatusCode, err);
				}
				// The lookup result is mapped to the same SumupResponse type the creation call
				// returns, so callers read both the same way.
				var resObj = JsonSerializer.Deserialize<SumupResponse>(res);
				var json = new FacileJson<SumupResponse>();
				// -------------- init Data -------------------
				if (json.Data == null)
					json.Data = new List<SumupResponse>();

				json.Data.Add(resObj);
				json.RecordsTotal = 1;
				return json;
			}
			catch (RsaException ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (OdbcException exDb)
			{
				int err = 0;
				if (exDb.Errors.Count > 0)
				{
					err = exDb.Errors[0].NativeError;
				}
				RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exDb.Message, exDb.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
		}

		// DELETE api/sumup/cancel/{paymentId}
		[HttpDelete]
		[Route("api/sumup/cancel/{paymentId}")]
		public async Task<FacileJson<SumupResponse>> Cancel (string paymentId)
		{
			// Cancels a checkout by sending DELETE to its address and returns the checkout record
			// that comes back.
			try
			{
				var apiUrl = GetSumupOptions().SumupUrl;
				if (string.IsNullOrWhiteSpace(apiUrl))
				{
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Sumup non trovato");
				}

				// As in GetById, a blank id gives 400 before any call upstream.
				if (string.IsNullOrWhiteSpace(paymentId))
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non impostato");
				}

				var auth = "Bearer " + GetSumupOptions().SumupApiToken;
				var address = apiUrl + "/v0.1/checkouts/" + paymentId;

				HttpClient httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("Authorization", auth);
				httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

				// Uses the same checkout address as GetById, but with the DELETE verb.
				HttpResponseMessage response = await httpClient.DeleteAsync(address);
				var res = await response.Content.ReadAsStringAsync();
				
				var resObj = JsonSerializer.Deserialize<SumupResponse>(res);
				// Error handling matches the other actions: the upstream status is forwarded with
				// the serialized error message.
				if(!response.IsSuccessStatusCode)
				{
					SumupErrorResponse resErr = JsonSerializer.Deserialize<SumupErrorResponse>(res);
					RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Sumup Error: " + JsonSerializer.Serialize(resErr.message), "", null, null, null);
					throw CreateHttpResponseException(response.StatusCode, err);
				}
				var json = new FacileJson<SumupResponse>();
				// -------------- init Data -------------------
				if (json.Data == null)
					json.Data = new List<SumupResponse>();

				// The deserialized reply is returned as the single record.
				json.Data.Add(resObj);
				json.RecordsTotal = 1;
				return json;
			}
			catch (RsaException ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (OdbcException exDb)
			{
				int err = 0;
				if (exDb.Errors.Count > 0)
				{
					err = exDb.Errors[0].NativeError;
				}
				RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exDb.Message, exDb.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
		}

		// GET: api/sumup/reader/get
		[HttpGet]
		[Route("api/sumup/reader/get")]
		public async Task<FacileJson<SumupReaderResponse>> GetReaders()
		{
			// Lists every card reader registered under the configured merchant code.
			try
			{
				var apiUrl = GetSumupOptions().SumupUrl;
				if (string.IsNullOrWhiteSpace(apiUrl))
				{
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Sumup non trovato");
				}

				var auth = "Bearer " + GetSumupOptions().SumupApiToken;
				// Reader addresses are built from the merchant code in the config, so every reader
				// call works only on that one merchant.
				var address = apiUrl + "/v0.1/merchants/" + GetSumupOptions().SumupMerchantCode + "/readers";

				HttpClient httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("Authorization", auth);
				httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

				HttpResponseMessage response = await httpClient.GetAsync(address);
				var res = await response.Content.ReadAsStringAsync();
				
				if(!response.IsSuccessStatusCode)
                {
					SumupErrorResponse resErr = JsonSerializer.Deserialize<SumupErrorResponse>(res);
					RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Sumup Error: " + JsonSerializer.Serialize(resErr.message), "", null, null, null);
					throw CreateHttpResponseException(response.StatusCode, err);
				}
				// The list reply is a wrapper whose items hold the readers; a reply without items
				// would make the next lines throw and end as a generic 500.
				var resObj = JsonSerializer.Deserialize<SumupGetReadersResponse>(res);
				var json = new FacileJson<SumupReaderResponse>();
				// -------------- init Data -------------------
				if (json.Data == null)
					json.Data = new List<SumupReaderResponse>();

				// RecordsTotal equals the number of readers returned, e.g. 3 items give
				// RecordsTotal 3 and three entries in Data.
				json.RecordsTotal = resObj.items.Count;
				resObj.items.ForEach(reader => json.Data.Add(reader));
				return json;
			}
			catch (RsaException ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (OdbcException exDb)
			{
				int err = 0;
				if (exDb.Errors.Count > 0)
				{
					err = exDb.Errors[0].NativeError;
				}
				RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exDb.Message, exDb.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
		}

		// GET api/sumup/reader/getbyid/{readerId}
		[HttpGet]
		[Route("api/sumup/reader/getbyid/{readerId}")]
		public async Task<FacileJson<SumupReaderResponse>> GetReaderById(string readerId)
		{
			// Fetches one reader of the configured merchant by its id.
			try
			{
				var apiUrl = GetSumupOptions().SumupUrl;
				if (string.IsNullOrWhiteSpace(apiUrl))
				{
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Sumup non trovato");
				}

				var auth = "Bearer " + GetSumupOptions().SumupApiToken;
				// The reader id becomes the last path segment under the merchant's readers
				// collection.
				var address = apiUrl + "/v0.1/merchants/" + GetSumupOptions().SumupMerchantCode + "/readers/" + readerId;

				HttpClient httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("Authorization", auth);
				httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

				HttpResponseMessage response = await httpClient.GetAsync(address);
				var res = await response.Content.ReadAsStringAsync();
				
				if(!response.IsSuccessStatusCode)
				{
					SumupErrorResponse resErr = JsonSerializer.Deserialize<SumupErrorResponse>(res);
					RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Sumup Error: " + JsonSerializer.Serialize(resErr.message), "", null, null, null);
					throw CreateHttpResponseException(response.StatusCode, err);
				}
				
				// The single reader is returned as a one-record envelope.
				var resObj = JsonSerializer.Deserialize<SumupReaderResponse>(res);
				var json = new FacileJson<SumupReaderResponse>();
				// -------------- init Data -------------------
				if (json.Data == null)
					json.Data = new List<SumupReaderResponse>();

				json.Data.Add(resObj);
				json.RecordsTotal = 1;
				return json;
			}
			catch (RsaException ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (OdbcException exDb)
			{
				int err = 0;
				if (exDb.Errors.Count > 0)
				{
					err = exDb.Errors[0].NativeError;
				}
				RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exDb.Message, exDb.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
		}

		// POST api/sumup/reader/pair/{pairCode}/{name}
		[HttpPost]
		[Route("api/sumup/reader/pair/{pairCode}")]
		[Route("api/sumup/reader/pair/{pairCode}/{name}")]
		public async Task<FacileJson<SumupReaderResponse>> Post(string pairCode, string name="")
		{
			// Pairs a new reader by POSTing to the merchant's readers collection. Two routes map
			// here, so the name segment is optional.
			try
			{
				var apiUrl = GetSumupOptions().SumupUrl;
				if (string.IsNullOrWhiteSpace(apiUrl))
				{
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Sumup non trovato");
				}

				// When the short route is used, name keeps its default "" and is sent as an empty
				// string, not left out.
				var requestModel = new Dictionary<string, object>() {
					{"pairing_code", pairCode},
					{"name", name }
				};
				var serializedBody = JsonSerializer.Serialize(requestModel);
				var auth = "Bearer " + GetSumupOptions().SumupApiToken;

				var content = new StringContent(serializedBody, Encoding.UTF8, "application/json");
				// Pairing posts to the collection address that GetReaders reads with GET.
				var address = apiUrl + "/v0.1/merchants/" + GetSumupOptions().SumupMerchantCode + "/readers";

				HttpClient httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("Authorization", auth);
				httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

				HttpResponseMessage response = await httpClient.PostAsync(address, content);
				var res = await response.Content.ReadAsStringAsync();

				if(!response.IsSuccessStatusCode)
				{
					SumupErrorResponse resErr = JsonSerializer.Deserialize<SumupErrorResponse>(res);
					RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Sumup Error: " + JsonSerializer.Serialize(resErr.message), "", null, null, null);
					throw CreateHttpResponseException(response.StatusCode, err);
				}
				
				// The reply describes the newly paired reader and is returned as one record.
				var resObj = JsonSerializer.Deserialize<SumupReaderResponse>(res);
				var json = new FacileJson<SumupReaderResponse>();
				// -------------- init Data -------------------
				if (json.Data == null)
					json.Data = new List<SumupReaderResponse>();

				json.Data.Add(resObj);
				json.RecordsTotal = 1;
				return json;
			}
			catch(RsaException ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (OdbcException exDb)
			{
				int err = 0;
				if (exDb.Errors.Count > 0)
				{
					err = exDb.Errors[0].NativeError;
				}
				RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exDb.Message, exDb.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
		}

		// PUT api/sumup/reader/update/5
		[HttpPut]
		[Route("api/sumup/reader/update/{readerId}")]
		public async Task<FacileJson<SumupReaderResponse>> Patch(string readerId, [FromBody] SumupReaderResponse value)
		{
			// Renames a reader. The route accepts PUT from callers, but upstream the change is
			// sent as PATCH.
			try
			{
				var apiUrl = GetSumupOptions().SumupUrl;
				if (string.IsNullOrWhiteSpace(apiUrl))
				{
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Sumup non trovato");
				}

				// A null body is rejected with 400, after the config check.
				if (value == null)
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
				}

				// Only name is taken from the body; any other fields of the posted
				// SumupReaderResponse are ignored.
				var requestModel = new Dictionary<string, object>() {
					{"name", value.name }
				};
				var serializedBody = JsonSerializer.Serialize(requestModel);
				var auth = "Bearer " + GetSumupOptions().SumupApiToken;

				var content = new StringContent(serializedBody, Encoding.UTF8, "application/json");
				var address = apiUrl + "/v0.1/merchants/" + GetSumupOptions().SumupMerchantCode + "/readers/" + readerId;

				HttpClient httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("Authorization", auth);
				httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

				// The request message is built by hand so that the verb can be PATCH.
				var request = new HttpRequestMessage(new HttpMethod("PATCH"), address) { Content = content };
				HttpResponseMessage response = await httpClient.SendAsync(request);
				var res = await response.Content.ReadAsStringAsync();
				
				if(!response.IsSuccessStatusCode)
				{
					SumupErrorResponse resErr = JsonSerializer.Deserialize<SumupErrorResponse>(res);
					RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Sumup Error: " + JsonSerializer.Serialize(resErr.message), "", null, null, null);
					throw CreateHttpResponseException(response.StatusCode, err);
				}
				// The updated reader from the reply is returned as one record.
				var resObj = JsonSerializer.Deserialize<SumupReaderResponse>(res);
				var json = new FacileJson<SumupReaderResponse>();
				// -------------- init Data -------------------
				if (json.Data == null)
					json.Data = new List<SumupReaderResponse>();

				json.Data.Add(resObj);
				json.RecordsTotal = 1;
				return json;
			}
			catch (RsaException ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (OdbcException exDb)
			{
				int err = 0;
				if (exDb.Errors.Count > 0)
				{
					err = exDb.Errors[0].NativeError;
				}
				RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exDb.Message, exDb.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
		}

		// DELETE api/sumup/reader/delete/{readerId}
		[HttpDelete]
		[Route("api/sumup/reader/delete/{readerId}")]
		public async Task<FacileJson<string>> DeleteReader(string readerId)
		{
			// Removes a reader from the merchant and, on success, returns one string record
			// instead of an object.
			try
			{
				var apiUrl = GetSumupOptions().SumupUrl;
				if (string.IsNullOrWhiteSpace(apiUrl))
				{
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Sumup non trovato");
				}

				var auth = "Bearer " + GetSumupOptions().SumupApiToken;
				var address = apiUrl + "/v0.1/merchants/" + GetSumupOptions().SumupMerchantCode + "/readers/" + readerId;

				HttpClient httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("Authorization", auth);
				httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

				// DELETE targets the same per-reader address used by GetReaderById and the rename.
				HttpResponseMessage response = await httpClient.DeleteAsync(address);
				var res = await response.Content.ReadAsStringAsync();

				if(!response.IsSuccessStatusCode)
				{
					SumupErrorResponse resErr = JsonSerializer.Deserialize<SumupErrorResponse>(res);
					RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Sumup Error: " + JsonSerializer.Serialize(resErr.message), "", null, null, null);
					throw CreateHttpResponseException(response.StatusCode, err);
				}
				
				var json = new FacileJson<string>();
				// -------------- init Data -------------------
				if (json.Data == null)
					json.Data = new List<string>();

				// This action returns "Success" with a capital S, while Terminate and the refund
				// return lowercase "success", so callers that compare the text must match each one
				// exactly.
				json.Data.Add("Success");
				json.RecordsTotal = 1;
				return json;
			}
			catch (RsaException ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (OdbcException exDb)
			{
				int err = 0;
				if (exDb.Errors.Count > 0)
				{
					err = exDb.Errors[0].NativeError;
				}
				RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exDb.Message, exDb.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
		}

		// POST api/sumup/reader/checkout/{readerId}
		[HttpPost]
		[Route("api/sumup/reader/checkout/{readerId}")]
		public async Task<FacileJson<SumupTransactionResponse>> Post([FromBody] SumupReaderBody value, string readerId)
		{
			// Starts a card payment on a reader, then waits for its outcome by polling the
			// transaction lookup.
			try
			{
				var apiUrl = GetSumupOptions().SumupUrl;
				if (string.IsNullOrWhiteSpace(apiUrl))
				{
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Sumup non trovato");
				}

				// A null body gives 400, after the config check.
				if (value == null)
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
				}

				// amount must be multiply by 100 because Sumup use minor unit
				var amodel = new Dictionary<string, object>(){
					{ "value", (long)Math.Round(value.amount * 100.0, MidpointRounding.AwayFromZero) },
					{ "currency", "EUR" },
					{ "minor_unit", 2 }
				};

				// total_amount nests the minor-unit object above. For example, 19.99 × 100.0 comes
				// out as 1998.999… in double arithmetic, and rounding brings it to 1999, sent with
				// minor_unit 2; an exact half such as 12.345 → 1234.5 rounds away from zero to
				// 1235. Null card_type or description are written as JSON null, since default
				// serializer options keep nulls.
				var requestModel = new Dictionary<string, object>() {
					{"total_amount", amodel },
					{"card_type", value.card_type }, //optional
					{"description", value.desc } //optional
				};
				var serializedBody = JsonSerializer.Serialize(requestModel);
				var auth = "Bearer " + GetSumupOptions().SumupApiToken;

				var content = new StringContent(serializedBody, Encoding.UTF8, "application/json");
				// The checkout is posted to the reader's own checkout sub-resource, so readerId
				// picks the terminal that takes the card.
				var address = apiUrl + "/v0.1/merchants/" + GetSumupOptions().SumupMerchantCode + "/readers/" + readerId + "/checkout";

				HttpClient httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("Authorization", auth);
				httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

				HttpResponseMessage response = await httpClient.PostAsync(address, content);
				var res = await response.Content.ReadAsStringAsync();
				
				if(!response.IsSuccessStatusCode)
				{
					SumupErrorResponse resErr = JsonSerializer.Deserialize<SumupErrorResponse>(res);
					RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Sumup Error: " + JsonSerializer.Serialize(resErr.message), "", null, null, null);
					throw CreateHttpResponseException(response.StatusCode, err);
				}
				// Only data.client_transaction_id from this reply is used below, as the key for
				// finding the transaction.
				var resObj = JsonSerializer.Deserialize<SumupCheckoutResponse>(res);

				// Wait for the end of the transaction, two minutes at most: then the last state read is returned
				var totggg = new SumupTransactionResponse();
				// The first poll waits 1500 ms, giving the terminal time to register the payment;
				// later polls wait 500 ms.
				var isFirstTime = true;
				// The deadline uses local wall-clock time and is fixed once, before the first
				// poll.
				var waitUntil = DateTime.Now.AddMinutes(2);
				// Polling continues while no transaction has been found (id still null) or it is
				// still PENDING, and the deadline has not passed. For example: not found at 1.5 s,
				// PENDING at 2.0 s, a final status at 2.5 s ends the loop after three lookups. On
				// timeout, the last state read is returned, which may be an empty object.
				while ((totggg.id == null || totggg.status == "PENDING") && DateTime.Now < waitUntil)
				{
					await Task.Delay(isFirstTime ? 1500 : 500);
					// Calls the lookup action directly and takes the single record it always adds.
					// Any failure there ends the wait and propagates through this method's catch
					// chain.
					totggg = (await GetTransactionById(resObj.data.client_transaction_id)).Data[0];
					isFirstTime = false;
				}


				var json = new FacileJson<SumupTransactionResponse>();
				// -------------- init Data -------------------
				if (json.Data == null)
					json.Data = new List<SumupTransactionResponse>();


				// The returned record may still show PENDING, or have a null id, when the two
				// minutes ran out first.
				json.Data.Add(totggg);
				json.RecordsTotal = 1;
				return json;
			}
			catch (RsaException ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (OdbcException exDb)
			{
				int err = 0;
				if (exDb.Errors.Count > 0)
				{
					err = exDb.Errors[0].NativeError;
				}
				RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exDb.Message, exDb.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
		}

		// POST api/sumup/reader/terminate/{readerId}
		[HttpPost]
		[Route("api/sumup/reader/terminate/{readerId}")]
		public async Task<FacileJson<string>> Terminate(string readerId)
		{
			// Asks a reader to stop its current operation, then returns a fixed "success" string.
			try
			{
				var apiUrl = GetSumupOptions().SumupUrl;
				if (string.IsNullOrWhiteSpace(apiUrl))
				{
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Sumup non trovato");
				}

				var auth = "Bearer " + GetSumupOptions().SumupApiToken;

				// The POST carries an empty body labelled as JSON, since this endpoint takes no
				// parameters.
				var content = new StringContent("", Encoding.UTF8, "application/json");
				var address = apiUrl + "/v0.1/merchants/" + GetSumupOptions().SumupMerchantCode + "/readers/" + readerId + "/terminate";

				HttpClient httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("Authorization", auth);
				httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

				HttpResponseMessage response = await httpClient.PostAsync(address, content);
				var res = await response.Content.ReadAsStringAsync();

				if(!response.IsSuccessStatusCode)
				{
					SumupErrorResponse resErr = JsonSerializer.Deserialize<SumupErrorResponse>(res);
					RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Sumup Error: " + JsonSerializer.Serialize(resErr.message), "", null, null, null);
					throw CreateHttpResponseException(response.StatusCode, err);
				}
				
				var json = new FacileJson<string>();
				// -------------- init Data -------------------
				if (json.Data == null)
					json.Data = new List<string>();

				// A success here means only that the API accepted the request, not that a running
				// payment ended in any particular state.
				json.Data.Add("success");
				json.RecordsTotal = 1;
				return json;
			}
			catch (RsaException ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (OdbcException exDb)
			{
				int err = 0;
				if (exDb.Errors.Count > 0)
				{
					err = exDb.Errors[0].NativeError;
				}
				RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exDb.Message, exDb.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
		}

		// GET: api/sumup/transaction/get
		[HttpGet]
		[Route("api/sumup/transaction/get")]
		public async Task<FacileJson<SumupTransactionResponse>> GetTransaction()
		{
			// Reads the merchant's transaction history, at the v2.1 path used by both transaction
			// lookups.
			try
			{
				var apiUrl = GetSumupOptions().SumupUrl;
				if (string.IsNullOrWhiteSpace(apiUrl))
				{
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Sumup non trovato");
				}

				var auth = "Bearer " + GetSumupOptions().SumupApiToken;
				var address = apiUrl + "/v2.1/merchants/" + GetSumupOptions().SumupMerchantCode + "/transaction/history";

				HttpClient httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("Authorization", auth);
				httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

				HttpResponseMessage response = await httpClient.GetAsync(address);
				var res = await response.Content.ReadAsStringAsync();
				
				if(!response.IsSuccessStatusCode)
                {
					SumupErrorResponse resErr = JsonSerializer.Deserialize<SumupErrorResponse>(res);
					RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Sumup Error: " + JsonSerializer.Serialize(resErr.message), "", null, null, null);
					throw CreateHttpResponseException(response.StatusCode, err);
				}
				// The reply is a wrapper with an items list; only the items are passed on.
				var resObj = JsonSerializer.Deserialize<SumupGetTransactionResponse>(res);
				var json = new FacileJson<SumupTransactionResponse>();
				// -------------- init Data -------------------
				if (json.Data == null)
					json.Data = new List<SumupTransactionResponse>();

				// RecordsTotal is the count of items in this single response, which is taken as it
				// comes, with no paging.
				json.RecordsTotal = resObj.items.Count;
				resObj.items.ForEach(transaction => json.Data.Add(transaction));
				return json;
			}
			catch (RsaException ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (OdbcException exDb)
			{
				int err = 0;
				if (exDb.Errors.Count > 0)
				{
					err = exDb.Errors[0].NativeError;
				}
				RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exDb.Message, exDb.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
		}

		// GET api/sumup/transaction/getbyid/{transactionId}
		[HttpGet]
		[Route("api/sumup/transaction/getbyid/{transactionId}")]
		public async Task<FacileJson<SumupTransactionResponse>> GetTransactionById(string transactionId)
		{
			// Finds a transaction by the client_transaction_id that a reader checkout reports,
			// which lets the checkout action poll it.
			try
			{
				var apiUrl = GetSumupOptions().SumupUrl;
				if (string.IsNullOrWhiteSpace(apiUrl))
				{
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Sumup non trovato");
				}

				var auth = "Bearer " + GetSumupOptions().SumupApiToken;
				// The id is sent as a query parameter, not as a path segment, so the lookup is
				// keyed by client transaction id rather than by the transaction's own id.
				var address = apiUrl + "/v2.1/merchants/" + GetSumupOptions().SumupMerchantCode + "/transactions?client_transaction_id=" + transactionId;

				HttpClient httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("Authorization", auth);
				httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

				HttpResponseMessage response = await httpClient.GetAsync(address);
				var res = await response.Content.ReadAsStringAsync();
				
				if(!response.IsSuccessStatusCode)
				{
					SumupErrorResponse resErr = JsonSerializer.Deserialize<SumupErrorResponse>(res);
					RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Sumup Error: " + JsonSerializer.Serialize(resErr.message), "", null, null, null);
					throw CreateHttpResponseException(response.StatusCode, err);
				}

				// The reply is parsed as one transaction object; the checkout polling depends on
				// its id and status fields.
				var resObj = JsonSerializer.Deserialize<SumupTransactionResponse>(res);
				var json = new FacileJson<SumupTransactionResponse>();
				// -------------- init Data -------------------
				if (json.Data == null)
					json.Data = new List<SumupTransactionResponse>();

				json.RecordsTotal = 1;
				json.Data.Add(resObj);
				return json;
			}
			catch (RsaException ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (OdbcException exDb)
			{
				int err = 0;
				if (exDb.Errors.Count > 0)
				{
					err = exDb.Errors[0].NativeError;
				}
				RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exDb.Message, exDb.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
		}

		// POST api/sumup/transaction/refund/{transactionId}
		[HttpPost]
		[Route("api/sumup/transaction/refund/{transactionId}")]
		public async Task<FacileJson<string>> Post([FromBody] SumupTransactionBody value, string transactionId)
		{
			// Refunds a transaction, in part or in full depending on the amount given, and returns
			// a fixed "success" string.
			try
			{
				var apiUrl = GetSumupOptions().SumupUrl;
				if (string.IsNullOrWhiteSpace(apiUrl))
				{
					throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Sumup non trovato");
				}

				// A null body gives 400, after the config check.
				if (value == null)
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
				}

				// The amount is sent as given, with no minor-unit conversion, unlike the reader
				// checkout.
				var requestModel = new Dictionary<string, object>() {
					{"amount", value.amount }
				};
				var serializedBody = JsonSerializer.Serialize(requestModel);
				var auth = "Bearer " + GetSumupOptions().SumupApiToken;

				var content = new StringContent(serializedBody, Encoding.UTF8, "application/json");
				// The refund address takes no merchant code; only the transaction id picks the
				// target.
				var address = apiUrl + "/v0.1/me/refund/" + transactionId;

				HttpClient httpClient = new HttpClient();
				httpClient.DefaultRequestHeaders.Add("Authorization", auth);
				httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

				HttpResponseMessage response = await httpClient.PostAsync(address, content);
				var res = await response.Content.ReadAsStringAsync();
				
				if(!response.IsSuccessStatusCode)
				{
					SumupErrorResponse resErr = JsonSerializer.Deserialize<SumupErrorResponse>(res);
					RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Sumup Error: " + JsonSerializer.Serialize(resErr.message), "", null, null, null);
					throw CreateHttpResponseException(response.StatusCode, err);
				}
				var json = new FacileJson<string>();
				// -------------- init Data -------------------
				if (json.Data == null)
					json.Data = new List<string>();

				// On success only the fixed string is returned; the API's reply body is not passed
				// back.
				json.RecordsTotal = 1;
				json.Data.Add("success");
				return json;
			}
			catch (RsaException ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (OdbcException exDb)
			{
				int err = 0;
				if (exDb.Errors.Count > 0)
				{
					err = exDb.Errors[0].NativeError;
				}
				RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exDb.Message, exDb.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
			catch (HttpResponseException ex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
			}
		}

		/// <summary>
		/// Loads the Sumup settings from cfg\sumup.json under the program path each time it is
		/// called, so a request that calls it several times reads the file several times and sees
		/// edits at once. A missing file yields default-constructed options, which the actions
		/// catch through their empty-URL check. A file without URL, token or merchant code throws
		/// RsaException, checked in that order.
		/// </summary>
		public static SumupOptions GetSumupOptions()
        {
			// The path is joined with backslashes, in the Windows style.
			var filePath = DbUtils.GetProgramPath() + "\\cfg\\sumup.json";
			SumupOptions sumuOptions = new SumupOptions();
			if (File.Exists(filePath))
            {
				using (StreamReader r = new StreamReader(filePath))
				{
					string json = r.ReadToEnd();
					// This config is parsed with Newtonsoft.Json, while the API traffic uses
					// System.Text.Json, so attribute-based property mapping on SumupOptions
					// follows Newtonsoft rules.
					sumuOptions = Newtonsoft.Json.JsonConvert.DeserializeObject<SumupOptions>(json);

					if (string.IsNullOrWhiteSpace(sumuOptions.SumupUrl))
					{
						throw new RsaException("L'url API di Sumup non è presente nel file di configurazione");
					}

					if (string.IsNullOrWhiteSpace(sumuOptions.SumupApiToken))
					{
						throw new RsaException("L'API Token di Sumup non è presente nel file di configurazione");
					}

					if (string.IsNullOrWhiteSpace(sumuOptions.SumupMerchantCode))
					{
						throw new RsaException("Il MerchantCode di Sumup non è presente nel file di configurazione");
					}
				}
			}

			// When the file exists and passes all three checks, the parsed options are returned;
			// otherwise the unchanged default instance is returned.
			return sumuOptions;		

		}
	}
}
