/*
 * Exposes three HTTP endpoints that work with PayPal checkout orders: one creates an order and can
 * send its approval link by SMS and email, one reads an order by id, and one captures an order.
 * Each action follows the same path. It reads the PayPal settings from a JSON file, gets an OAuth
 * access token through GetToken, calls the PayPal REST API with a new HttpClient, and wraps the
 * deserialized order in a FacileJson envelope with one record. The settings file is read again on
 * every GetPaypalOptions call, so a single request reads it at least three times. Every failure
 * leaves the action as an HttpResponseException, with an RsaResponse body for RSA, ODBC and other
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Newtonsoft.Json;
using Serilog;
using System.Text.Json;
using System.Text;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// CORS is enabled for any origin, any header and any method on all the routes of this
    /// controller.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class PaypalController : RsaApiController
    {

        /// <summary>
        /// Creates a PayPal order for the amount in the body and returns the order as PayPal sent
        /// it. If the body has a phone number, the order's approval link is also sent by SMS. If an
        /// email template folder is configured and the body has an email, the link is also sent by
        /// email. These sends happen after the order exists, so a failed SMS returns an error even
        /// though the order was created.
        /// </summary>
        [HttpPost, Route("api/paypal/paybylink")]
        public async Task<FacileJson<PaypalPayByLinkResponse>> Post([FromBody] PayByLinkBody value)
        {
            // Validation failures below are thrown as HttpResponseException, so they pass through
            // the HttpResponseException catch and are logged and rethrown unchanged.
            try
            {
                // If the settings file is missing, GetPaypalOptions returns a default-constructed
                // options object. If the file lacks a value, it throws an RsaException, which the
                // first catch turns into a 500.
                var host = GetPaypalOptions().PaypalUrl;
                if (string.IsNullOrWhiteSpace(host))
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Paypal non trovato");

                // The null check runs after the host check, so a missing configuration is reported
                // before a missing body.
                if (value == null)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

                // Each call gets a fresh token, and no token is cached between requests.
                string token = await GetToken(host);

                // The amount is formatted with two decimals in the invariant culture, so 12.5
                // becomes "12.50" and 1234.567 rounds to "1234.57". The invariant culture also
                // keeps the dot as the separator, where a culture such as Italian would give
                // "12,50".
                var amount = new Dictionary<string, object>
                {
                    { "value", value.amount.ToString("F2", CultureInfo.InvariantCulture) },
                    { "currency_code", "EUR" }
                };

                var purchaseUnit = new Dictionary<string, object>
                {
                    { "amount", amount }
                };

                var purchaseUnits = new List<Dictionary<string, object>>
                {
                    purchaseUnit
                };

                // Together these dictionaries serialize to
                // {"intent":"CAPTURE","purchase_units":[{"amount":{"value":"12.50","currency_code":"EUR"}}]},
                // a single purchase unit in euros.
                var body = new Dictionary<string, object>
                {
                    { "intent", "CAPTURE" },
                    { "purchase_units", purchaseUnits }
                };

                // System.Text.Json is used here, while GetPaypalOptions uses Newtonsoft.
                string jsonBody = System.Text.Json.JsonSerializer.Serialize(body);


                string auth = $"Bearer {token}";

                var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                var url = $"{host}/v2/checkout/orders";
                var client = new HttpClient()
                {
                    DefaultRequestHeaders =
                    {
                        {"Authorization", auth },
                        {"Accept", "application/json" }
                    }
                };

                // The response body is read before the status is checked, because both the error
                // path and the success path deserialize it.
                var res = await client.PostAsync(url, content);
                var responseString = await res.Content.ReadAsStringAsync();

                if (!res.IsSuccessStatusCode)
                {
                    // On failure, PayPal's error message is put into the RsaResponse, and PayPal's
                    // own status code is passed through to the caller instead of a 500.
                    var paypalError = System.Text.Json.JsonSerializer.Deserialize<PaypalErrorResponse>(responseString);

                    var errorResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Paypal Error: " + paypalError.message, "");

                    throw CreateHttpResponseException(res.StatusCode, errorResp);
                }

                // Deserializza la risposta in un oggetto PaypalPayByLinkResponse
                var response = System.Text.Json.JsonSerializer.Deserialize<PaypalPayByLinkResponse>(responseString);
                // The approval link is the href of the first link whose rel is "approve". If no
                // such link exists, Find returns null, and reading href throws; the generic catch
                // then turns that into a 500.
                var payment_link = response.links.Find(link => link.rel == "approve").href;

                // The SMS step is skipped for a null, empty or whitespace phone number.
                if (!string.IsNullOrWhiteSpace(value.phoneNumber))
                {
                    // The SMS payload carries the message type, phone number, approval link,
                    // company description and the token from the request body. It is posted as
                    // JSON to the messaging service.
                    var jsonBodySms = System.Text.Json.JsonSerializer.Serialize(new MessaggiDb
                    {
                        msg_tipo = value.tipoMsg,
                        msg_numtel = value.phoneNumber,
                        link = payment_link,
                        azienda = DbUtils.GetImpoOptions().dit_desc,
                        token = value.token
                    });

                    var content1 = new StringContent(jsonBodySms, Encoding.UTF8, "application/json");
                    // The url and auth variables are reused here and now point at the messaging
                    // service with Basic credentials from the startup options.
                    url = DbUtils.GetStartupOptions().MessaggiUrl + "/api/messaggi/send";
                    auth = $"Basic {DbUtils.GetStartupOptions().MessaggiAuth}";

                    client = new HttpClient()
                    {
                        DefaultRequestHeaders =
                        {
                            {"Authorization", auth },
                            {"Accept", "application/json" }
                        }
                    };

                    res = await client.PostAsync(url, content1);
                    // Any non-success status from the messaging service becomes a 500 with the raw
                    // response text appended to "Sms Error: ".
                    if (!res.IsSuccessStatusCode)
                    {
                        var msg = await res.Content.ReadAsStringAsync();
                        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Sms Error: " + msg);
                    }
                }


                // Email is sent only when the template folder setting and the request email are
                // both non-blank.
                if (!string.IsNullOrWhiteSpace(DbUtils.GetStartupOptions().EmailTemplate) && !string.IsNullOrWhiteSpace(value.email))
                {
                    // The template file name is joined to the trimmed folder path with a
                    // backslash, which assumes Windows path separators.
                    string emailContent = File.ReadAllText(DbUtils.GetStartupOptions().EmailTemplate.Trim() + @"\payment_link_template.html");

                    var recipient = new Recipients();
                    var row = DbUtils.GetImpoOptions();
                    recipient.email_adress = value.email;
                    recipient.friendly_name = "Paypal PayByLink";
                    // Replace substitutes every occurrence of each placeholder: ~image~ with the
                    // PayPal icon, ~azienda~ with the company description and ~link~ with the
                    // approval link.
                    emailContent = emailContent.Replace("~image~", DbUtils.GetIcon("paypal"));
                    emailContent = emailContent.Replace("~azienda~", row.dit_desc);
                    emailContent = emailContent.Replace("~link~", payment_link);

                    EmailMessages messageTemplate = new EmailMessages()
                    {
                        subject = $"Richiesta PayByLink",
                        message = emailContent,
                        from = row.dit_desc + " <" + row.dit_smtp_replyto + ">",
                        to = new List<Recipients>()
                    };
                    messageTemplate.to.Add(recipient);

                    EmailMessages.Send(messageTemplate);
                }

                // The envelope always holds exactly one order, so RecordsTotal is fixed at 1. The
                // null check covers a FacileJson constructor that leaves Data unset.
                var output = new FacileJson<PaypalPayByLinkResponse>();
                if (output.Data == null)
                    output.Data = new List<PaypalPayByLinkResponse>();
                output.Data.Add(response);
                output.RecordsTotal = 1;

                return output;
            }
            catch (RsaException ex)
            {
                var error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException ex)
            {
                // The ODBC native error code comes from the first entry in the error list, or is 0
                // when the list is empty.
                int error = 0;
                if (ex.Errors.Count > 0)
                {
                    error = ex.Errors[0].NativeError;
                }

                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex)
            {
                // HttpResponseExceptions, including those thrown on purpose above, are logged with
                // type, message and stack trace and rethrown, so their status and body reach the
                // client.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a deserialization or null-reference error, becomes
                // a 500 with GENERIC_EXCEPTION and native code 0.
                var error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Reads one PayPal order by id and returns it in the same single-record envelope as Post.
        /// Validation, token retrieval, error mapping and exception handling match Post.
        /// </summary>
        [HttpGet, Route("api/paypal/getpaymentbyid/{paymentId}")]
        public async Task<FacileJson<PaypalPayByLinkResponse>> GetById(string paymentId)
        {
            try
            {
                var host = GetPaypalOptions().PaypalUrl;
                if (string.IsNullOrWhiteSpace(host))
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Paypal non trovato");

                // A blank or whitespace id is rejected with 400 before any token request is made.
                if (string.IsNullOrWhiteSpace(paymentId))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non impostato");


                string token = await GetToken(host);

                string auth = $"Bearer {token}";


                // EscapeDataString keeps the id in a single path segment. For example, "a/b"
                // becomes "a%2Fb" instead of adding another path level.
                var url = $"{host}/v2/checkout/orders/{Uri.EscapeDataString(paymentId)}";

                var client = new HttpClient()
                {
                    DefaultRequestHeaders =
                    {
                        {"Authorization", auth },
                        {"Accept", "application/json" }
                    }
                };

                var res = await client.GetAsync(url);
                var responseString = await res.Content.ReadAsStringAsync();

                if (!res.IsSuccessStatusCode)
                {
                    // Error bodies are assumed to be PayPal's JSON error shape, and its message is
                    // forwarded under PayPal's status code.
                    var paypalError = System.Text.Json.JsonSerializer.Deserialize<PaypalErrorResponse>(responseString);

                    var errorResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Paypal Error: " + paypalError.message, "");

                    throw CreateHttpResponseException(res.StatusCode, errorResp);
                }

                // Deserializza la risposta in un oggetto PaypalPayByLinkResponse
                var response = System.Text.Json.JsonSerializer.Deserialize<PaypalPayByLinkResponse>(responseString);


                // The retrieved order is returned as the only record, with RecordsTotal set to 1.
                var output = new FacileJson<PaypalPayByLinkResponse>();
                if (output.Data == null)
                    output.Data = new List<PaypalPayByLinkResponse>();
                output.Data.Add(response);
                output.RecordsTotal = 1;

                return output;
            }
            catch (RsaException ex)
            {
                var error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException ex)
            {
                int error = 0;
                if (ex.Errors.Count > 0)
                {
                    error = ex.Errors[0].NativeError;
                }

                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Captures payment for an approved PayPal order by posting to its capture endpoint. The
        /// capture response is deserialized into the same order type as the other actions.
        /// </summary>
        [HttpPost, Route("api/paypal/capture/{paymentId}")]
        public async Task<FacileJson<PaypalPayByLinkResponse>> Capture(string paymentId)
        {
            try
            {
                var host = GetPaypalOptions().PaypalUrl;
                if (string.IsNullOrWhiteSpace(host))
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Paypal non trovato");

                if (string.IsNullOrWhiteSpace(paymentId))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non impostato");


                string token = await GetToken(host);

                string auth = $"Bearer {token}";


                // The id is escaped as in GetById, and "/capture" is appended to the order path.
                var url = $"{host}/v2/checkout/orders/{Uri.EscapeDataString(paymentId)}/capture";

                var client = new HttpClient()
                {
                    DefaultRequestHeaders =
                    {
                        {"Authorization", auth },
                        {"Accept", "application/json" }
                    }
                };

                // The capture request has an empty body but still declares application/json as its
                // content type.
                var content = new StringContent("", Encoding.UTF8, "application/json");

                var res = await client.PostAsync(url, content);
                var responseString = await res.Content.ReadAsStringAsync();

                if (!res.IsSuccessStatusCode)
                {
                    var paypalError = System.Text.Json.JsonSerializer.Deserialize<PaypalErrorResponse>(responseString);

                    var errorResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Paypal Error: " + paypalError.message, "");

                    // A failed capture, such as one on an order that is not approved, is returned
                    // to the caller with PayPal's status and message.
                    throw CreateHttpResponseException(res.StatusCode, errorResp);
                }

                // Deserializza la risposta in un oggetto PaypalPayByLinkResponse
                var response = System.Text.Json.JsonSerializer.Deserialize<PaypalPayByLinkResponse>(responseString);


                // The capture result is returned as the single record of the envelope.
                var output = new FacileJson<PaypalPayByLinkResponse>();
                if (output.Data == null)
                    output.Data = new List<PaypalPayByLinkResponse>();
                output.Data.Add(response);
                output.RecordsTotal = 1;

                return output;
            }
            catch (RsaException ex)
            {
                var error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException ex)
            {
                int error = 0;
                if (ex.Errors.Count > 0)
                {
                    error = ex.Errors[0].NativeError;
                }

                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Gets an OAuth access token from PayPal using the client-credentials grant. It sends the
        /// client id and secret as Basic credentials and returns the access_token string from the
        /// JSON reply. Because its own HttpResponseExceptions are logged and rethrown, a failed
        /// token request is logged once here and again by the calling action.
        /// </summary>
        private async Task<string> GetToken(string host)
        {
            try
            {
                // The credentials are joined as "clientId:clientSecret" before encoding, which is
                // the form Basic authentication expects.
                var plainText = GetPaypalOptions().PaypalClientId + ":" + GetPaypalOptions().PaypalClientSecret;
                var authToken = plainText.ToBase64();
                var auth = $"Basic {authToken}";

                // Body della richiesta
                var formContent = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type", "client_credentials")
                });
                // The token endpoint is the v1 OAuth path on the same configured host as the order
                // calls.
                var url = host + "/v1/oauth2/token";
                // Invio della richiesta di login
                var loginClient = new HttpClient()
                {
                    DefaultRequestHeaders =
                            {
                                {"Authorization", auth }
                            }
                };

                // The form body holds only grant_type=client_credentials, so no user context is
                // involved in the token.
                var response = await loginClient.PostAsync(url, formContent);
                var responseString = await response.Content.ReadAsStringAsync();

                // A rejected login is passed on with PayPal's status code and reason phrase, not
                // its response body.
                if (!response.IsSuccessStatusCode)
                {
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }
                // Estrae l'access_token dalla risposta
                var loginResponse1 = new Chilkat.JsonObject();
                bool success;

                // If the reply cannot be loaded as JSON, an RsaException is thrown, which the
                // catch below turns into a 500 with RSA_EXCEPTION.
                success = loginResponse1.Load(responseString);
                if (success != true)
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
                }

                // Only the access_token field is read, and other fields of the token reply, such
                // as its lifetime, are ignored.
                string input = loginResponse1.StringOf("access_token");

                return input;
            }
            catch (RsaException ex)
            {
                var error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException ex)
            {
                // Same ODBC mapping as in the actions: the first native error code, or 0 when
                // there is none.
                int error = 0;
                if (ex.Errors.Count > 0)
                {
                    error = ex.Errors[0].NativeError;
                }

                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Loads the PayPal settings from cfg\paypal.json under the program path and deserializes
        /// them with Newtonsoft. It throws an RsaException naming the first of url, client id or
        /// client secret that is blank. When the file does not exist, no check runs and the
        /// default-constructed object is returned.
        /// </summary>
        public static PaypalOptions GetPaypalOptions()
        {
            var file = DbUtils.GetProgramPath() + @"\cfg\paypal.json";
            PaypalOptions paypalOptions = new PaypalOptions();
            // Verifica se il file esiste
            if (File.Exists(file))
            {
                // Legge tutto il contenuto del file
                using (StreamReader reader = new StreamReader(file))
                {
                    // The whole file is read at once. If the JSON text is the literal null,
                    // DeserializeObject returns null and the following property access throws.
                    paypalOptions = JsonConvert.DeserializeObject<PaypalOptions>(reader.ReadToEnd());
                    if (string.IsNullOrWhiteSpace(paypalOptions.PaypalUrl))
                    {
                        throw new RsaException("L'url API di Paypal non è presente nel file di configurazione");
                    }
                    if (string.IsNullOrWhiteSpace(paypalOptions.PaypalClientId))
                    {
                        throw new RsaException("Il Client ID di Paypal non è presente nel file di configurazione");
                    }
                    if (string.IsNullOrWhiteSpace(paypalOptions.PaypalClientSecret))
                    {
                        throw new RsaException("Il Client Secret di Paypal non è presente nel file di configurazione");
                    }
                }

            }

            return paypalOptions;
        }
    }
}
