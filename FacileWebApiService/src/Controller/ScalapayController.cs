/*
 * Exposes four HTTP endpoints that relay requests to Scalapay's in-store API and wrap each reply
 * in a FacileJson envelope holding one record. They create a pay-by-link order, create an order
 * from a pre-approval QR code, read an order by id, and void a pay-by-link order. Every action
 * first reads settings through GetScalapayOptions, which loads a JSON file on each call. Each
 * action then validates its input, builds a JSON body from nested dictionaries, and sends it with
 * a fresh HttpClient carrying a Bearer token. Errors are turned into HTTP responses by four catch
 * blocks shared in the same order by every action. The pay-by-link action can also forward the
 * checkout URL to a separate messaging service when WhatsApp delivery is requested.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Newtonsoft.Json;
using Serilog;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// The CORS attribute applies to every action in the class and allows requests from any origin,
    /// with any header and any method.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class ScalapayController : RsaApiController
    {
        // POST: api/scalapay/paybylink
        [HttpPost]
        [Route("api/scalapay/paybylink")]
        public async Task<FacileJson<PayByLinkResponse>> Post([FromBody] PayByLinkBody value)
        {
            // The HttpResponseException catch sits before the general Exception catch, so a
            // response exception thrown inside the try keeps its own status code instead of being
            // rewrapped as a 500.
            try
            {
                // GetScalapayOptions can throw RsaException when the file lacks a field, which the
                // first catch reports as a 500. When the file is absent it returns unchecked
                // defaults, and this blank-URL check catches that case.
                string adr = GetScalapayOptions().ScalapayUrl;
                if (string.IsNullOrWhiteSpace(adr))
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Scalapay non trovato");

                // Input checks run only after the configuration check, so a misconfigured server
                // answers 500 even when the body is also invalid.
                if (value == null)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
                // The lower bound is inclusive: an amount of exactly 5 passes and 4.99 is
                // rejected.
                if (value.amount < 5)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Inserire un importo maggiore o uguale a 5 euro");

                // The "sms" channel is added only when a non-blank phone number comes with the SMS
                // message type. With the WhatsApp type, the phone number is left out of Scalapay's
                // notification and is used later for the messaging call instead.
                var channels = new List<string>();
                if (!string.IsNullOrWhiteSpace(value.phoneNumber) && value.tipoMsg == (int)MsgType.SMS)
                    channels.Add("sms");
                if (!string.IsNullOrWhiteSpace(value.email))
                    channels.Add("email");

                var notification = new Dictionary<string, object>
                    {
                        { "preferredLanguage", "italiano" },
                        { "channels", channels }
                    };

                // This check uses IsNullOrEmpty while the channel check above uses
                // IsNullOrWhiteSpace. A phone number made only of spaces with the SMS type
                // therefore gets phone fields here but no "sms" channel.
                if (!string.IsNullOrEmpty(value.phoneNumber) && value.tipoMsg == (int)MsgType.SMS)
                {
                    notification.Add("phoneCountryCode", "+39");
                    notification.Add("phoneNumber", value.phoneNumber);
                }
                if (!string.IsNullOrEmpty(value.email))
                    notification.Add("emailAddress", value.email);

                // The dictionaries nest from the inside out, giving
                // extensions.type.link.notification in the serialized JSON.
                var link = new Dictionary<string, object>
                    {
                        { "notification", notification }
                    };

                var type = new Dictionary<string, object>
                    {
                        { "link", link }
                    };

                var extensions = new Dictionary<string, object>
                    {
                        { "type", type }
                    };

                // Fixed two decimals with the invariant culture always gives a dot separator
                // whatever the server locale, so 12.5 is sent as "12.50" and never as "12,50".
                var body = new Dictionary<string, object>
                    {
                        { "amount", value.amount.ToString("F2", CultureInfo.InvariantCulture) },
                        { "currency", "EUR" }
                    };

                // The reported platform version is the version of the running assembly, turned to
                // text with Version.ToString.
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                var pluginDetails = new Dictionary<string, object>
                    {
                        { "platform", "Facile - Northwind Labs" },
                        { "platformVersion", version.ToString() }
                    };

                // The top-level keys are totalAmount, extensions and pluginDetails.
                // System.Text.Json writes dictionary keys as given, so the casing here is exactly
                // what goes over the wire.
                var requestBody = new Dictionary<string, object>
                    {
                        { "totalAmount", body },
                        { "extensions", extensions },
                        { "pluginDetails", pluginDetails }
                    };

                string jsonRequestBody = JsonSerializer.Serialize(requestBody);
                // The token is read from a fresh GetScalapayOptions call, which reads the file
                // again.
                var token = $"Bearer {GetScalapayOptions().ScalapayApiToken}";
                var dataContent = new StringContent(jsonRequestBody, Encoding.UTF8, "application/json");

                // ScalapayUrl is joined as is, so a trailing slash in the configured URL yields a
                // double slash before "v2".
                var endpoint = $"{adr}/v2/instore/paybylink/orders";

                var headers = new Dictionary<string, string>
                {
                    { "Authorization", token },
                    { "Accept", "application/json" }
                };

                // The client is disposed at the end of the method. It is reused below for the
                // messaging call, which is why its default headers are reset there.
                using var client = new HttpClient();
                foreach (var h in headers)
                    client.DefaultRequestHeaders.Add(h.Key, h.Value);

                // The body is read before the status is checked, because both the error branch and
                // the success branch need it.
                var res = await client.PostAsync(endpoint, dataContent);
                var responseBody = await res.Content.ReadAsStringAsync();

                if (!res.IsSuccessStatusCode)
                {
                    // The error body is parsed as JSON for its message field. A non-JSON body
                    // makes the deserializer throw, and the general catch then reports a 500
                    // instead of Scalapay's own status.
                    var error = JsonSerializer.Deserialize<ScalapayErrorResponse>(responseBody);
                    // The upstream status code is passed through to the caller, with the Scalapay
                    // message wrapped in an RsaResponse.
                    var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, $"Scalapay Error: {error.message}", "");
                    throw CreateHttpResponseException(res.StatusCode, resp);
                }

                // System.Text.Json matches property names case-sensitively by default, so
                // PayByLinkResponse properties must match the JSON names exactly or they stay
                // unset.
                var response = JsonSerializer.Deserialize<PayByLinkResponse>(responseBody);

                // This branch runs only after Scalapay has accepted the order. A failure here
                // leaves the created pay-by-link order in place at Scalapay and still returns an
                // error to the caller.
                if (!string.IsNullOrWhiteSpace(value.phoneNumber) && value.tipoMsg == (int)MsgType.WHATSAPP)
                {
                    dataContent = new StringContent(
                        JsonSerializer.Serialize(new MessaggiDb()
                        {
                            msg_tipo = value.tipoMsg,
                            msg_numtel = value.phoneNumber,
                            link = response.checkoutUrl,
                            azienda = DbUtils.GetImpoOptions().dit_desc,
                            token = value.token
                        }),
                        Encoding.UTF8, "application/json");
                    // The messaging URL and its Basic credentials come from the startup options
                    // rather than from scalapay.json.
                    endpoint = DbUtils.GetStartupOptions().MessaggiUrl + "/api/messaggi/send";
                    token = "Basic " + DbUtils.GetStartupOptions().MessaggiAuth;

                    // Clearing is required because Authorization takes a single value, and adding
                    // a second one to DefaultRequestHeaders would throw. Clearing also removes the
                    // Scalapay Bearer token so it is not sent to the messaging service.
                    client.DefaultRequestHeaders.Clear();
                    var headers2 = new Dictionary<string, string>
                    {
                        { "Authorization", token },
                        { "Accept", "application/json" }
                    };
                    foreach (var h in headers2)
                        client.DefaultRequestHeaders.Add(h.Key, h.Value);

                    // The messaging response body is read only on failure. On success it is
                    // ignored, and the Scalapay response is what the caller receives.
                    res = await client.PostAsync(endpoint, dataContent);

                    if (!res.IsSuccessStatusCode)
                    {
                        responseBody = await res.Content.ReadAsStringAsync();
                        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, $"Sms Error: {responseBody}");
                    }
                }

                // Data is created only if the FacileJson constructor left it null, then holds
                // exactly one item, which matches RecordsTotal.
                var json = new FacileJson<PayByLinkResponse>();
                if (json.Data == null)
                    json.Data = new List<PayByLinkResponse>();
                json.Data.Add(response);
                json.RecordsTotal = 1;

                return json;
            }
            catch (RsaException xe)
            {
                // RsaException carries its own error code and stack trace accessors, and these go
                // into the response instead of the standard exception properties.
                var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, xe.GetError(), xe.Message, xe.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException xe)
            {
                // The native code comes from the first ODBC error only, and it stays 0 when the
                // error collection is empty.
                int nativeErr = 0;
                if (xe.Errors.Count > 0)
                    nativeErr = xe.Errors[0].NativeError;
                var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, xe.Message, xe.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException xe)
            {
                // The log message is written before rethrowing. A bare throw keeps the original
                // status code and response content for the caller.
                Log.Error($"Generata HttpResponseException non gestita : {xe.GetType().FullName}: {xe.Message}\n{xe.StackTrace}\n\n");
                throw; // preserve the stack trace
            }
            catch (Exception xe)
            {
                // Any other failure, such as a network error from HttpClient or a JSON parse
                // error, is reported as a 500 holding the exception message and stack trace.
                var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, xe.Message, xe.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }

        // POST: api/scalapay/qrcode
        [HttpPost]
        [Route("api/scalapay/qrcode")]
        public async Task<FacileJson<QrcodeResponse>> Post([FromBody] QrCodeBody value)
        {
            // This handler follows the same configuration, validation, send and wrap sequence as
            // the pay-by-link action, without notification extensions or messaging.
            try
            {
                string adr = GetScalapayOptions().ScalapayUrl;
                if (string.IsNullOrWhiteSpace(adr))
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Scalapay non trovato");

                if (value == null)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
                // operatorId and orderId are required here because they become merchantOperatorId
                // and merchantReference in the request. The qrcode value is not checked and may be
                // sent as null.
                if (string.IsNullOrWhiteSpace(value.operatorId))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'operatorId non può essere vuoto");
                if (string.IsNullOrWhiteSpace(value.orderId))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'orderId non può essere vuoto");
                if (value.amount < 5)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Inserire un importo maggiore o uguale a 5 euro");

                var body = new Dictionary<string, object>
                    {
                        { "amount", value.amount.ToString("F2", CultureInfo.InvariantCulture) },
                        { "currency", "EUR" }
                    };

                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                var pluginDetails = new Dictionary<string, object>
                    {
                        { "platform", "Facile - Northwind Labs" },
                        { "platformVersion", version.ToString() }
                    };

                // requestId carries the configured merchant id, and preApprovalCode carries the
                // scanned QR value.
                var requestBody = new Dictionary<string, object>
                    {
                        { "totalAmount", body },
                        { "preApprovalCode", value.qrcode },
                        { "requestId", GetScalapayOptions().ScalapayMerchantId },
                        { "merchantOperatorId", value.operatorId },
                        { "merchantReference", value.orderId },
                        { "pluginDetails", pluginDetails }
                    };

                string jsonRequestBody = JsonSerializer.Serialize(requestBody);
                var token = $"Bearer {GetScalapayOptions().ScalapayApiToken}";
                var dataContent = new StringContent(jsonRequestBody, Encoding.UTF8, "application/json");

                // Order creation from a QR code goes to the v1 in-store endpoint, whereas
                // pay-by-link uses v2.
                var endpoint = $"{adr}/v1/instore/orders";

                var headers = new Dictionary<string, string>
                {
                    { "Authorization", token },
                    { "Accept", "application/json" }
                };

                using var client = new HttpClient();
                foreach (var h in headers)
                    client.DefaultRequestHeaders.Add(h.Key, h.Value);

                var res = await client.PostAsync(endpoint, dataContent);
                var responseBody = await res.Content.ReadAsStringAsync();

                // Error handling matches the pay-by-link action: Scalapay's status code is passed
                // through, with its message in an RsaResponse.
                if (!res.IsSuccessStatusCode)
                {
                    var error = JsonSerializer.Deserialize<ScalapayErrorResponse>(responseBody);
                    var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, $"Scalapay Error: {error.message}", "");
                    throw CreateHttpResponseException(res.StatusCode, resp);
                }

                // The success body is mapped to QrcodeResponse and wrapped as a single record.
                var response = JsonSerializer.Deserialize<QrcodeResponse>(responseBody);

                var json = new FacileJson<QrcodeResponse>();
                if (json.Data == null)
                    json.Data = new List<QrcodeResponse>();
                json.Data.Add(response);
                json.RecordsTotal = 1;

                return json;
            }
            catch (RsaException xe)
            {
                var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, xe.GetError(), xe.Message, xe.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException xe)
            {
                int nativeErr = 0;
                if (xe.Errors.Count > 0)
                    nativeErr = xe.Errors[0].NativeError;
                var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, xe.Message, xe.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException xe)
            {
                Log.Error($"Generata HttpResponseException non gestita : {xe.GetType().FullName}: {xe.Message}\n{xe.StackTrace}\n\n");
                throw; // preserve the stack trace
            }
            catch (Exception xe)
            {
                var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, xe.Message, xe.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }

        // GET: api/scalapay/getpaymentbyid/{paymentId}
        [HttpGet]
        [Route("api/scalapay/getpaymentbyid/{paymentId}")]
        public async Task<FacileJson<GetScalaPayResponse>> GetById(string paymentId)
        {
            try
            {
                string adr = GetScalapayOptions().ScalapayUrl;
                if (string.IsNullOrWhiteSpace(adr))
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Scalapay non trovato");

                // paymentId comes from the route segment, so a blank or missing value is rejected
                // with 400 before any upstream call.
                if (string.IsNullOrWhiteSpace(paymentId))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non impostato");

                // EscapeDataString leaves dots unescaped, and URI handling collapses dot segments.
                // ".." would make "/v1/instore/orders/.." resolve to "/v1/instore/", so it is
                // rejected to keep the request on the orders path.
                if (paymentId == "." || paymentId == "..")
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non valido");

                var token = $"Bearer {GetScalapayOptions().ScalapayApiToken}";
                // Escaping keeps characters such as "/" or "?" in the id from changing the path or
                // adding a query string.
                var endpoint = $"{adr}/v1/instore/orders/{Uri.EscapeDataString(paymentId)}";

                var headers = new Dictionary<string, string>
                {
                    { "Authorization", token },
                    { "Accept", "application/json" }
                };

                using var client = new HttpClient();
                foreach (var h in headers)
                    client.DefaultRequestHeaders.Add(h.Key, h.Value);

                // This is a plain GET with no body. Only the Bearer token and Accept headers are
                // sent.
                var res = await client.GetAsync(endpoint);
                var responseBody = await res.Content.ReadAsStringAsync();

                if (!res.IsSuccessStatusCode)
                {
                    var error = JsonSerializer.Deserialize<ScalapayErrorResponse>(responseBody);
                    var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, $"Scalapay Error: {error.message}", "");
                    throw CreateHttpResponseException(res.StatusCode, resp);
                }

                // The order details are deserialized into GetScalaPayResponse and returned as one
                // record.
                var response = JsonSerializer.Deserialize<GetScalaPayResponse>(responseBody);

                var json = new FacileJson<GetScalaPayResponse>();
                if (json.Data == null)
                    json.Data = new List<GetScalaPayResponse>();
                json.Data.Add(response);
                json.RecordsTotal = 1;

                return json;
            }
            catch (RsaException xe)
            {
                var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, xe.GetError(), xe.Message, xe.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException xe)
            {
                int nativeErr = 0;
                if (xe.Errors.Count > 0)
                    nativeErr = xe.Errors[0].NativeError;
                var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, xe.Message, xe.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException xe)
            {
                Log.Error($"Generata HttpResponseException non gestita : {xe.GetType().FullName}: {xe.Message}\n{xe.StackTrace}\n\n");
                throw; // preserve the stack trace
            }
            catch (Exception xe)
            {
                var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, xe.Message, xe.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }

        // DELETE: api/scalapay/cancel/{paymentId}
        [HttpDelete]
        [Route("api/scalapay/cancel/{paymentId}")]
        public async Task<FacileJson<VoidScalaPayResponse>> Cancel(string paymentId)
        {
            try
            {
                string adr = GetScalapayOptions().ScalapayUrl;
                if (string.IsNullOrWhiteSpace(adr))
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Scalapay non trovato");

                if (string.IsNullOrWhiteSpace(paymentId))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non impostato");

                // The same dot-segment guard applies: ".." would turn
                // ".../paybylink/orders/../void" into ".../paybylink/void".
                if (paymentId == "." || paymentId == "..")
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non valido");

                var token = $"Bearer {GetScalapayOptions().ScalapayApiToken}";
                // The route into this action uses HTTP DELETE, but the upstream void call is a
                // POST to the order's void sub-path.
                var endpoint = $"{adr}/v2/instore/paybylink/orders/{Uri.EscapeDataString(paymentId)}/void";

                // This client is created without a using block, unlike in the other actions, and
                // headers are added one at a time.
                var client = new HttpClient();
                client.DefaultRequestHeaders.Add("Authorization", token);
                client.DefaultRequestHeaders.Add("Accept", "application/json");

                // The void body holds only requestId, set to the configured merchant id.
                var requestBody = new Dictionary<string, object>
                    {
                        { "requestId", GetScalapayOptions().ScalapayMerchantId }
                    };

                string jsonRequestBody = JsonSerializer.Serialize(requestBody);
                var dataContent = new StringContent(jsonRequestBody, Encoding.UTF8, "application/json");

                // Error and success handling after this call matches the other actions, with the
                // result mapped to VoidScalaPayResponse.
                var res = await client.PostAsync(endpoint, dataContent);
                var responseBody = await res.Content.ReadAsStringAsync();

                if (!res.IsSuccessStatusCode)
                {
                    var error = JsonSerializer.Deserialize<ScalapayErrorResponse>(responseBody);
                    var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, $"Scalapay Error: {error.message}", "");
                    throw CreateHttpResponseException(res.StatusCode, resp);
                }

                var response = JsonSerializer.Deserialize<VoidScalaPayResponse>(responseBody);

                var json = new FacileJson<VoidScalaPayResponse>();
                if (json.Data == null)
                    json.Data = new List<VoidScalaPayResponse>();
                json.Data.Add(response);
                json.RecordsTotal = 1;

                return json;
            }
            catch (RsaException xe)
            {
                var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, xe.GetError(), xe.Message, xe.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException xe)
            {
                int nativeErr = 0;
                if (xe.Errors.Count > 0)
                    nativeErr = xe.Errors[0].NativeError;
                var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, xe.Message, xe.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException xe)
            {
                Log.Error($"Generata HttpResponseException non gestita : {xe.GetType().FullName}: {xe.Message}\n{xe.StackTrace}\n\n");
                throw; // preserve the stack trace
            }
            catch (Exception xe)
            {
                var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, xe.Message, xe.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }

        /// <summary>
        /// Every action calls this method and reads the file again on each call, often more than
        /// once per request. Changes to the file therefore apply on the next call without a
        /// restart.
        /// </summary>
        public static ScalapayOptions GetScalapayOptions()
        {
            // The path is built with a backslash separator under the program path returned by
            // DbUtils.GetProgramPath.
            string jsonFileName = DbUtils.GetProgramPath() + @"\cfg\scalapay.json";
            var options = new ScalapayOptions();
            // When the file does not exist, none of the checks below run, and the default
            // ScalapayOptions instance is returned as is.
            if (File.Exists(jsonFileName))
            {
                using (var reader = new StreamReader(jsonFileName))
                {
                    // Newtonsoft.Json matches property names case-insensitively by default, so the
                    // file's keys need not match the property casing exactly.
                    options = JsonConvert.DeserializeObject<ScalapayOptions>(reader.ReadToEnd());

                    // Each required field is checked in turn, and the first blank one throws
                    // RsaException, which the calling action turns into a 500 response.
                    if (string.IsNullOrWhiteSpace(options.ScalapayUrl))
                        throw new RsaException("L'url API di Scalapay non è presente nel file di configurazione");
                    if (string.IsNullOrWhiteSpace(options.ScalapayApiToken))
                        throw new RsaException("L'API Token di Scalapay non è presente nel file di configurazione");
                    if (string.IsNullOrWhiteSpace(options.ScalapayMerchantId))
                        throw new RsaException("Il MerchantId di Scalapay non è presente nel file di configurazione");
                }

            }

            // The returned options have passed all three checks only when the file existed.
            return options;
        }
    }
}
