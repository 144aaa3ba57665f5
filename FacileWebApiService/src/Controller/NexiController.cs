/*
 * Proxies three Nexi pay-by-link operations over HTTP: creating a link, reading one by id, and
 * cancelling one. Each action reads its settings through GetNexiOptions and builds its own
 * HttpClient carrying the API key, a fresh correlation id and a JSON Accept header. A non-success
 * upstream reply becomes an HttpResponseException with the upstream status and body. Creating a
 * link can also forward it to a messaging service by phone number and send it by email from an
 * HTML template. Each action ends in the same catch chain, which maps errors to RsaResponse
 * payloads.
 */
namespace FacileWebApiService.Controller
{
    using FacileWebApiService.Helpers;
    using FacileWebApiService.Models;
    using Newtonsoft.Json;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.Data.Odbc;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Text.Json;
    using System.Threading.Tasks;
    using System.Web.Http;
    using System.Web.Http.Cors;

    /// <summary>
    /// Allows calls from any origin, with any header and any method.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class NexiController : RsaApiController
    {
        /// <summary>
        /// Creates a link, then optionally sends it by SMS and email, and returns it as the single
        /// element of a FacileJson list. The amount is turned into cents with midpoint rounding
        /// away from zero: 0.125 becomes 12.5 and then 13, where default banker's rounding would
        /// give 12.
        /// </summary>
        [HttpPost]
        [Route("api/nexi/paybylink")]
        public async Task<FacileJson<NexiPaymentLinkDetails>> Post([FromBody] PayByLinkBody value)
        {
            try
            {
                // Settings are read from disk on every call. A configuration error raised inside
                // GetNexiOptions is an RsaException and ends in the RsaException handler below as
                // a 500.
                var nexiUrl = GetNexiOptions().NexiUrl;
                if (string.IsNullOrWhiteSpace(nexiUrl))
                {
                    // Thrown inside the try, so it reaches the HttpResponseException handler, is
                    // logged and keeps this status.
                    throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Nexi non trovato");
                }

                // Runs after the URL check, so a missing configuration reports 500 even when the
                // body is also missing.
                if (value == null)
                {
                    throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
                }

                // The order id is the current local tick count written as a decimal string.
                var order = new Dictionary<string, object>
                {
                    ["orderId"] = DateTime.Now.Ticks.ToString(),
                    ["amount"] = (long)Math.Round(value.amount * 100, MidpointRounding.AwayFromZero),   //centesimi
                    ["currency"] = "EUR"
                };

                // Repeats the cents amount from the order; the two values must stay equal.
                var paymentSession = new Dictionary<string, object>
                {
                    ["amount"] = (long)Math.Round(value.amount * 100, MidpointRounding.AwayFromZero),   //centesimi
                    ["language"] = "ita",
                    ["captureType"] = "IMPLICIT"
                };

                // The expiry is one day after the local time, written in round-trip "O" format,
                // which for local times includes the UTC offset.
                var payload = new Dictionary<string, object>
                {
                    ["order"] = order,
                    ["paymentSession"] = paymentSession,
                    ["expirationDate"] = $"{DateTime.Now.AddDays(1):O}"
                };

                // Dictionary keys are serialized exactly as written, so the upstream field names
                // are the literal strings above.
                var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                StringContent jsonContent = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                var requestUrl = $"{nexiUrl}/v2/orders/paybylink";

                // Headers added to DefaultRequestHeaders go with every request made by this
                // client, which is why the SMS step clears them before reusing it.
                HttpClient httpClient = new HttpClient();

                httpClient.DefaultRequestHeaders.Add("X-Api-Key", GetNexiOptions().NexiApiToken);
                httpClient.DefaultRequestHeaders.Add("Correlation-Id", Guid.NewGuid().ToString());
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

                HttpResponseMessage res = await httpClient.PostAsync(requestUrl, jsonContent);
                var strRes = await res.Content.ReadAsStringAsync();

                // The body has already been read, so the upstream error text and status code are
                // passed to the caller unchanged, behind a fixed prefix.
                if (!res.IsSuccessStatusCode)
                {
                    ExceptionsType type = ExceptionsType.GENERIC_EXCEPTION;
                    var message = "Sumup Error: " + strRes;
                    RsaResponse rsaResponse = new RsaResponse(type, 0, message, "");
                    throw this.CreateHttpResponseException(res.StatusCode, rsaResponse);
                }

                // System.Text.Json matches property names case-sensitively by default. If
                // paymentLink is missing from the reply, the later uses throw
                // NullReferenceException, which the generic handler turns into a 500.
                var response = System.Text.Json.JsonSerializer.Deserialize<NexiResponse>(strRes);

                // The SMS step runs only when a non-blank phone number was supplied.
                if (!string.IsNullOrWhiteSpace(value.phoneNumber))
                {
                    var msgn = new MessaggiDb
                    {
                        msg_tipo = value.tipoMsg,
                        msg_numtel = value.phoneNumber,
                        link = response.paymentLink.link,
                        azienda = DbUtils.GetImpoOptions().dit_desc,
                        token = value.token
                    };

                    // The variables for the Nexi request are reused for the messaging request.
                    jsonPayload = System.Text.Json.JsonSerializer.Serialize(msgn);
                    jsonContent = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    
                    requestUrl = DbUtils.GetStartupOptions().MessaggiUrl + "/api/messaggi/send";
                    var header = "Basic " + DbUtils.GetStartupOptions().MessaggiAuth;
                    
                    // Clearing removes the Nexi API key and correlation id so they are not sent to
                    // the messaging service; Accept is added again afterwards.
                    httpClient.DefaultRequestHeaders.Clear();
                    httpClient.DefaultRequestHeaders.Add("Authorization", header);
                    httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

                    res = await httpClient.PostAsync(requestUrl, jsonContent);

                    // The link already exists at Nexi at this point, so a messaging failure still
                    // returns 500 to the caller.
                    if (!res.IsSuccessStatusCode)
                    {
                        strRes = await res.Content.ReadAsStringAsync();
                        throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, "Sms Error: " + strRes);
                    }
                }

                // The email is sent only when both a template directory and a recipient address
                // are set.
                if (!string.IsNullOrWhiteSpace(DbUtils.GetStartupOptions().EmailTemplate)
                    && !string.IsNullOrWhiteSpace(value.email))
                {
                    // EmailTemplate is treated as a directory. A missing template file makes
                    // ReadAllText throw, and the generic handler returns that as a 500.
                    var template = DbUtils.GetStartupOptions().EmailTemplate.Trim() + "\\payment_link_template.html";
                    var body = File.ReadAllText(template);

                    //== INVIO MAIL ========================================
                    var to = new Recipients();
                    var azienda = DbUtils.GetImpoOptions();
                    to.email_adress = value.email;
                    to.friendly_name = "Nexi PayByLink";

                    // Fills the ~image~, ~azienda~ and ~link~ placeholders of the template by
                    // plain string replacement.
                    body = body.Replace("~image~", DbUtils.GetIcon("nexi"));
                    body = body.Replace("~azienda~", azienda.dit_desc);
                    body = body.Replace("~link~", response.paymentLink.link);

                    EmailMessages message = new EmailMessages();
                    message.subject = "Richiesta PayByLink";
                    message.message = body;
                    // The sender is written as "Name <address>" from the company description and
                    // reply-to settings.
                    message.from = azienda.dit_desc + " <" + azienda.dit_smtp_replyto + ">";
                    message.to = new List<Recipients>();
                    message.to.Add(to);
                    EmailMessages.Send(message);
                }

                // The Data list is created only if the constructor left it null, so the result
                // always holds exactly the one link.
                var result = new FacileJson<NexiPaymentLinkDetails>();
                if (result.Data == null)
                {
                    result.Data = new List<NexiPaymentLinkDetails>();
                }
                result.Data.Add(response.paymentLink);
                result.RecordsTotal = 1;
                return result;
            }
            catch (RsaException re)
            {
                // Also covers the configuration checks in GetNexiOptions.
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, re.GetError(), re.Message, re.GetStackTrace());
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException oe)
            {
                // Uses the native code of the first ODBC error, or 0 when the collection is empty.
                int nativeError = 0;
                if (oe.Errors.Count > 0)
                {
                    nativeError = oe.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, oe.Message, oe.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException hre)
            {
                // HttpResponseException derives from Exception. Without this handler, the generic
                // handler below would rewrap these exceptions as 500 and lose the status set
                // earlier. Here they are only logged and rethrown.
                Log.Error($"Generata HttpResponseException non gestita : {hre.GetType().FullName}: {hre.Message}\n{hre.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Any other failure becomes a 500 whose payload holds the exception message and
                // stack trace.
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
        }

        /// <summary>
        /// Reads one link from Nexi by id and returns it the same way Post does, with the same
        /// validation and error mapping.
        /// </summary>
        [HttpGet]
        [Route("api/nexi/getpaymentbyid/{paymentId}")]
        public async Task<FacileJson<NexiPaymentLinkDetails>> GetById(string paymentId)
        {
            try
            {
                var nexiUrl = GetNexiOptions().NexiUrl;
                if (string.IsNullOrWhiteSpace(nexiUrl))
                {
                    throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Nexi non trovato");
                }
                if (string.IsNullOrWhiteSpace(paymentId))
                {
                    // A blank route segment is rejected before any upstream call is made.
                    throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non impostato");
                }

                // Escaping keeps the id a single path segment, so "a/b" is sent as "a%2Fb".
                var requestUrl = $"{nexiUrl}/v1/orders/paybylink/{Uri.EscapeDataString(paymentId)}";

                // The client carries the same headers as the creation call, including a new
                // correlation id.
                HttpClient httpClient = new HttpClient();

                httpClient.DefaultRequestHeaders.Add("X-Api-Key", GetNexiOptions().NexiApiToken);
                httpClient.DefaultRequestHeaders.Add("Correlation-Id", Guid.NewGuid().ToString());
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

                HttpResponseMessage res = await httpClient.GetAsync(requestUrl);
                var strRes = await res.Content.ReadAsStringAsync();

                if (!res.IsSuccessStatusCode)
                {
                    ExceptionsType type = ExceptionsType.GENERIC_EXCEPTION;
                    var message = "Sumup Error: " + strRes;
                    RsaResponse rsaResponse = new RsaResponse(type, 0, message, "");
                    throw this.CreateHttpResponseException(res.StatusCode, rsaResponse);
                }

                // On success, the paymentLink property of the reply is the only value returned.
                var response = System.Text.Json.JsonSerializer.Deserialize<NexiResponse>(strRes);

                var result = new FacileJson<NexiPaymentLinkDetails>();
                if (result.Data == null)
                {
                    result.Data = new List<NexiPaymentLinkDetails>();
                }
                // The result holds exactly this one element.
                result.Data.Add(response.paymentLink);
                result.RecordsTotal = 1;
                return result;
            }
            catch (RsaException re)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, re.GetError(), re.Message, re.GetStackTrace());
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException oe)
            {
                int nativeError = 0;
                if (oe.Errors.Count > 0)
                {
                    nativeError = oe.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, oe.Message, oe.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException hre)
            {
                Log.Error($"Generata HttpResponseException non gestita : {hre.GetType().FullName}: {hre.Message}\n{hre.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
        }

        /// <summary>
        /// An HTTP DELETE on this API becomes a POST to the upstream "cancels" resource for the
        /// given id.
        /// </summary>
        [HttpDelete]
        [Route("api/nexi/cancel/{paymentId}")]
        public async Task<FacileJson<string>> Cancel(string paymentId)
        {
            try
            {
                var nexiUrl = GetNexiOptions().NexiUrl;
                if (string.IsNullOrWhiteSpace(nexiUrl))
                {
                    throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Nexi non trovato");
                }
                if (string.IsNullOrWhiteSpace(paymentId))
                {
                    throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non impostato");
                }

                // The id is escaped the same way as in GetById.
                var requestUrl = $"{nexiUrl}/v1/paybylink/{Uri.EscapeDataString(paymentId)}/cancels";

                HttpClient httpClient = new HttpClient();

                httpClient.DefaultRequestHeaders.Add("X-Api-Key", GetNexiOptions().NexiApiToken);
                httpClient.DefaultRequestHeaders.Add("Correlation-Id", Guid.NewGuid().ToString());
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

                // Nexi receives an empty body labelled as JSON.
                StringContent jsonContent = new StringContent("", Encoding.UTF8, "application/json");

                HttpResponseMessage res = await httpClient.PostAsync(requestUrl, jsonContent);
                var strRes = await res.Content.ReadAsStringAsync();

                // Upstream errors are mapped the same way as in Post.
                if (!res.IsSuccessStatusCode)
                {
                    ExceptionsType type = ExceptionsType.GENERIC_EXCEPTION;
                    var message = "Sumup Error: " + strRes;
                    RsaResponse rsaResponse = new RsaResponse(type, 0, message, "");
                    throw this.CreateHttpResponseException(res.StatusCode, rsaResponse);
                }

                // The raw upstream reply text is returned as a single string, with no
                // deserialization.
                var result = new FacileJson<string>();
                if (result.Data == null)
                {
                    result.Data = new List<string>();
                }
                result.Data.Add(strRes);
                result.RecordsTotal = 1;
                return result;
            }
            catch (RsaException re)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, re.GetError(), re.Message, re.GetStackTrace());
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (OdbcException oe)
            {
                int nativeError = 0;
                if (oe.Errors.Count > 0)
                {
                    nativeError = oe.Errors[0].NativeError;
                }
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, oe.Message, oe.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
            catch (HttpResponseException hre)
            {
                Log.Error($"Generata HttpResponseException non gestita : {hre.GetType().FullName}: {hre.Message}\n{hre.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
            }
        }

        /// <summary>
        /// Loads the Nexi settings from cfg\nexi.json under the program path. When the file exists,
        /// both the URL and the token must be non-blank, or an RsaException is thrown. When the
        /// file is absent, a new NexiOptions instance is returned without any checks, and the
        /// callers' URL check handles it.
        /// </summary>
        public static NexiOptions GetNexiOptions()
        {
            // The path is built with a backslash separator.
            var startupFile = DbUtils.GetProgramPath() + "\\cfg\\nexi.json";
            NexiOptions options = new NexiOptions();
            if (File.Exists(startupFile))
            {
                using (StreamReader file = new StreamReader(startupFile))
                {
                    var value = file.ReadToEnd();
                    // Newtonsoft is used here, while the request payloads use System.Text.Json.
                    options = JsonConvert.DeserializeObject<NexiOptions>(value);
                    if (string.IsNullOrWhiteSpace(options.NexiUrl))
                    {
                        throw new RsaException("L'url API di Nexi non è presente nel file di configurazione");
                    }
                    if (string.IsNullOrWhiteSpace(options.NexiApiToken))
                    {
                        throw new RsaException("L'API Token di Nexi non è presente nel file di configurazione");
                    }
                }
            }

            // Each call builds a new instance, so edits to the file take effect on the next
            // request.
            return options;
        }
    }
}
