/*
 * Exposes HTTP endpoints that relay requests to an external payment API whose host and token come
 * from cfg\dojo.json, and wraps each reply in a FacileJson envelope. Every action reads these
 * options through GetDojoOptions, builds a fresh HttpClient with the same authorization, version
 * and partner headers, and calls the API. On a non-2xx reply, the body becomes an
 * HttpResponseException that carries the remote status code. Post creates a payment intent and can
 * also send its link by SMS through the messages service and by email from an HTML template;
 * TerminalPayment reuses Post to get an intent before opening a terminal session, and
 * TerminalStatus renders the receipt into fixed-width text written to a file. All actions share
 * one catch chain that maps RsaException, OdbcException and other failures to 500 while letting
 * HttpResponseException through unchanged.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http.Cors;
using System.Web.Http;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Any origin may call every action of this controller, with any header and any method.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class DojoController : RsaApiController
    {
        /// <summary>
        /// Creates a payment intent for value.amount and returns it as the single item of a
        /// FacileJson. The steps run in a fixed order: configuration and input checks, the intent
        /// request, then the optional SMS and email, which both need the paymentLink from the
        /// intent. A failure in either of those last two therefore happens after the intent already
        /// exists. TerminalPayment calls this method directly with only amount set.
        /// </summary>
        [HttpPost, Route("api/dojo/paybylink")]
        public async Task<FacileJson<DojoResponse>> Post([FromBody]PayByLinkBody value)
        {
            try
            {
                // The host is read before the body is checked, so bad configuration is reported as
                // 500 even for an empty request. GetDojoOptions throws RsaException when the file
                // lacks URL or token, and that exception is mapped to 500 below.
                String dojoHost = GetDojoOptions().DojoUrl;
                if(String.IsNullOrWhiteSpace(dojoHost))
                {
                    // A blank host means there is no usable configuration, which is reported as
                    // 500 with a plain message rather than an RsaResponse.
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Dojo non trovato");
                }
                
                // A request without a JSON body binds as null and is rejected here with 400 before
                // any remote call.
                if (value == null)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
                }
                // The configured token is sent verbatim after the Basic scheme, so the file has to
                // hold the credential already in the form the API accepts.
                String basicAuthToken = "Basic " + GetDojoOptions().DojoApiToken;
                // The amount is sent in minor units: it is multiplied by 100 and rounded with
                // midpoints away from zero, so 12.34 becomes 1234 and a hundredfold value of
                // 1234.5 becomes 1235. The currency is always EUR.
                Dictionary<String, Object> dict = new Dictionary<string, object>
                {
                    { "value", (long)Math.Round(value.amount * 100, MidpointRounding.AwayFromZero) },
                    { "currencyCode", "EUR" }                    
                };
                // Request body for the intents endpoint, with automatic capture. The reference is
                // a new GUID on every call, so no two calls ever send the same reference.
                Dictionary<String, Object> dict1 = new Dictionary<string, object>
                {  
                    { "amount",dict },
                    { "captureMode", "Auto" },
                    { "reference", Guid.NewGuid().ToString() }
                };
                // System.Text.Json writes the nested dictionaries as nested objects:
                // {"amount":{"value":1234,"currencyCode":"EUR"},"captureMode":"Auto","reference":"<guid>"}.
                String json = JsonSerializer.Serialize(dict1);
                HttpContent content = new StringContent(json, Encoding.UTF8, "application/json");
                String url = dojoHost + "/payment-intents";

                // A new client is created per request and carries all headers as defaults. The
                // same five headers (authorization, JSON accept, a fixed API version, and the
                // software-house and reseller identifiers) are repeated in every action of this
                // controller.
                HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", basicAuthToken);
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                httpClient.DefaultRequestHeaders.Add("version", "2024-02-05");
                httpClient.DefaultRequestHeaders.Add("software-house-id", "Example Software");
                httpClient.DefaultRequestHeaders.Add("reseller-id", "Example Software");

                // The body is read before the status is checked so that the error branch below can
                // use it.
                HttpResponseMessage res = await httpClient.PostAsync(url, content);
                String responseString = await res.Content.ReadAsStringAsync();
                // IsSuccessStatusCode accepts any 2xx status, not only 200.
                if (!res.IsSuccessStatusCode)  //se status code da dojo è diverso da OK ( 200) - 1) parsare la stringa di risposta in un oggetto DojoError, 2) lanciare HttpResponseException
                {
                    if (String.IsNullOrWhiteSpace(responseString))  //se non esiste una stringa di errore, lancia HttpResponseException e termina
                    {
                        // The remote status code and reason phrase are forwarded rather than
                        // replaced with 500, so a 401 from the API reaches the caller as 401.
                        throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                    }
                    // If the error body is not valid JSON, Deserialize throws, and the generic
                    // catch turns the failure into a 500 instead of the remote status.
                    DojoErrorResponse responseObj = JsonSerializer.Deserialize<DojoErrorResponse>(responseString); //parso stringa di risposta in un oggetto
                    // Only the detail field is kept: it is serialized back to JSON text and
                    // prefixed with "Dojo Error: ". The response uses GENERIC_EXCEPTION with code
                    // 0 and an empty stack trace.
                    RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Dojo Error: " + JsonSerializer.Serialize(responseObj.detail), "", null, null, null); 
                    throw CreateHttpResponseException(res.StatusCode, response);
                }
                
                DojoResponse dResponse = JsonSerializer.Deserialize<DojoResponse>(responseString); //parso stringa di risposta in un oggetto

                // The SMS step runs only when a non-blank phone number was given. It sends the
                // link from the intent, the company description from the impo options, and the
                // caller's token and message type.
                if (!String.IsNullOrWhiteSpace(value.phoneNumber))
                {
                    MessaggiDb messaggio = new MessaggiDb();
                    messaggio.msg_tipo = value.tipoMsg;
                    messaggio.msg_numtel = value.phoneNumber;
                    messaggio.link = dResponse.paymentLink;
                    messaggio.azienda = DbUtils.GetImpoOptions().dit_desc;
                    messaggio.token = value.token;

                    String json_messaggio = JsonSerializer.Serialize(messaggio);
                    // The messages service URL and its Basic credential come from the startup
                    // options, not from dojo.json.
                    String msg_url = DbUtils.GetStartupOptions().MessaggiUrl + "/api/messaggi/send";
                    String basicAuthTokenMsg = "Basic " + DbUtils.GetStartupOptions().MessaggiAuth;

                    HttpContent cMessaggio = new StringContent(json_messaggio, Encoding.UTF8, "application/json");
                    // A second client is created for the messages service so that the payment API
                    // headers are not sent to it.
                    httpClient = new HttpClient();
                    httpClient.DefaultRequestHeaders.Add("Authorization", basicAuthTokenMsg);
                    httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

                    res = await httpClient.PostAsync(msg_url, cMessaggio);
                    
                    // Any non-2xx reply from the messages service becomes a 500 whose message
                    // carries the raw response text. The payment intent created above is left in
                    // place.
                    if (!res.IsSuccessStatusCode)
                    {
                        String response = await res.Content.ReadAsStringAsync();
                        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Sms Error: " + response);
                    }
                }
                // The email is sent only when a template folder is configured and the caller gave
                // an email address; if either is blank, the step is skipped without error.
                if(!String.IsNullOrWhiteSpace(DbUtils.GetStartupOptions().EmailTemplate) && !String.IsNullOrWhiteSpace(value.email))
                {
                    String mailBody = String.Empty;
                    // The template is always email_signature.html inside the configured folder. A
                    // missing file throws and ends as a 500 from the generic catch, after the
                    // intent and any SMS have already gone out.
                    mailBody = File.ReadAllText(DbUtils.GetStartupOptions().EmailTemplate.Trim() + @"\email_signature.html");

                    Recipients to = new Recipients();
                    DitteDb dittaDb = DbUtils.GetImpoOptions();
                    to.email_adress = value.email;
                    to.friendly_name = "Dojo PayByLink";

                    // String.Replace swaps every occurrence of each placeholder: the icon from
                    // DbUtils.GetIcon, the company description and the payment link.
                    mailBody = mailBody.Replace("~image~", DbUtils.GetIcon("dojo"));
                    mailBody = mailBody.Replace("~azienda~", dittaDb.dit_desc);
                    mailBody = mailBody.Replace("~link~", dResponse.paymentLink);

                    EmailMessages sendmail = new EmailMessages();
                    sendmail.subject = "Richiesta PayByLink";
                    sendmail.message = mailBody;
                    // The sender is formatted as "description <reply-to address>" from the same
                    // company record used in the template.
                    sendmail.from = dittaDb.dit_desc + " <" + dittaDb.dit_smtp_replyto + ">";
                    sendmail.to = new List<Recipients>();
                    sendmail.to.Add(to);
                    // The outcome of Send is not inspected, so the action returns the intent
                    // whatever Send does, as long as it does not throw.
                    EmailMessages.Send(sendmail);
                }

                // The null check lets this work whether or not the FacileJson constructor creates
                // Data. The envelope always holds exactly one intent, matching RecordsTotal = 1.
                FacileJson<DojoResponse> fResponse = new FacileJson<DojoResponse>();
                if (fResponse.Data == null)
                    fResponse.Data = new List<DojoResponse>();
                
                fResponse.Data.Add(dResponse);
                fResponse.RecordsTotal = 1;
                return fResponse;
            }
            catch (RsaException ex)
            {
                // An RsaException, such as one for a config file lacking URL or token, becomes a
                // 500 carrying the exception's own error code and stack trace.
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                // The native code of the first ODBC error is reported, or 0 when the error
                // collection is empty.
                int errorCode = 0;
                if (ex.Errors.Count > 0)
                {
                    errorCode = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errorCode, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                // This method throws HttpResponseException itself for validation and remote
                // errors. That catch must come before the generic one so the chosen status code
                // survives; here the exception is only logged and then rethrown unchanged.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Everything else becomes a 500 with GENERIC_EXCEPTION and code 0, including
                // network failures from HttpClient, JSON parse errors and file errors.
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Fetches one payment intent by id and returns it as the single item of a FacileJson.
        /// Configuration checks, headers, error mapping and the catch chain match Post.
        /// </summary>
        [HttpGet, Route("api/dojo/getpaymentbyid/{paymentId}")]
        public async Task<FacileJson<DojoResponse>> GetById(String paymentId)
        {
            try
            {
                String dojoHost = GetDojoOptions().DojoUrl;
                if (String.IsNullOrWhiteSpace(dojoHost))
                {
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Dojo non trovato");
                }

                //valori da inserire in input
                if (String.IsNullOrWhiteSpace(paymentId))
                {
                    // A blank id is rejected with 400 before any request is made.
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non impostato");
                }

                String basicAuthToken = "Basic " + GetDojoOptions().DojoApiToken;
                // PathSegment escapes the id so it stays one URL segment, e.g. "a/b" is sent as
                // "a%2Fb", and it rejects "." and "..".
                String url = dojoHost + "/payment-intents/" + PathSegment(paymentId);
                
                HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", basicAuthToken);
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                httpClient.DefaultRequestHeaders.Add("version", "2024-02-05");
                httpClient.DefaultRequestHeaders.Add("software-house-id", "Example Software");
                httpClient.DefaultRequestHeaders.Add("reseller-id", "Example Software");

                // A GET has no body; as in Post, the reply is read before the status check.
                HttpResponseMessage res = await httpClient.GetAsync(url);
                String responseString = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)  //se status code da dojo è diverso da OK ( 200) - 1) parsare la stringa di risposta in un oggetto DojoError, 2) lanciare HttpResponseException
                {
                    if (String.IsNullOrWhiteSpace(responseString))  //se non esiste una stringa di errore, lancia HttpResponseException e termina
                    {
                        throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                    }
                    DojoErrorResponse responseObj = JsonSerializer.Deserialize<DojoErrorResponse>(responseString); //parso stringa di risposta in un oggetto
                    // Same mapping as Post: the remote status is kept and the detail text goes
                    // into the message.
                    RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Dojo Error: " + JsonSerializer.Serialize(responseObj.detail), "", null, null, null);
                    throw CreateHttpResponseException(res.StatusCode, response);
                }
                
                DojoResponse dResponse = JsonSerializer.Deserialize<DojoResponse>(responseString); //parso stringa di risposta in un oggetto
                
                FacileJson<DojoResponse> fResponse = new FacileJson<DojoResponse>();
                if (fResponse.Data == null)
                    fResponse.Data = new List<DojoResponse>();
                
                fResponse.Data.Add(dResponse);
                fResponse.RecordsTotal = 1;
                return fResponse;
            }
            catch (RsaException ex)
            {
                // As in Post, configuration errors raised as RsaException end as 500.
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int errorCode = 0;
                if (ex.Errors.Count > 0)
                {
                    errorCode = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errorCode, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }
        
        /// <summary>
        /// Sends DELETE for the given payment intent and returns the intent object from the reply
        /// in a FacileJson. The rest of the flow mirrors GetById.
        /// </summary>
        [HttpDelete, Route("api/dojo/cancel/{paymentId}")]
        public async Task<FacileJson<DojoResponse>> Cancel(String paymentId)
        {
            try
            {
                String dojoHost = GetDojoOptions().DojoUrl;
                if (String.IsNullOrWhiteSpace(dojoHost))
                {
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Dojo non trovato");
                }

                //valori da inserire in input
                if (String.IsNullOrWhiteSpace(paymentId))
                {
                    // A blank id stops here with 400, so PathSegment below only sees non-blank
                    // text.
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non impostato");
                }
                
                String basicAuthToken = "Basic " + GetDojoOptions().DojoApiToken;
                // The same escaping as in GetById keeps the id inside one path segment.
                String url = dojoHost + "/payment-intents/" + PathSegment(paymentId);

                HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", basicAuthToken);
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                httpClient.DefaultRequestHeaders.Add("version", "2024-02-05");
                httpClient.DefaultRequestHeaders.Add("software-house-id", "Example Software");
                httpClient.DefaultRequestHeaders.Add("reseller-id", "Example Software");

                // Whatever the success body contains is deserialized as a DojoResponse. An empty
                // success body makes Deserialize throw, which ends as 500.
                HttpResponseMessage res = await httpClient.DeleteAsync(url);
                String responseString = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)  //se status code da dojo è diverso da OK ( 200) - 1) parsare la stringa di risposta in un oggetto DojoError, 2) lanciare HttpResponseException
                {
                    if (String.IsNullOrWhiteSpace(responseString))  //se non esiste una stringa di errore, lancia HttpResponseException e termina
                    {
                        throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                    }
                    DojoErrorResponse responseObj = JsonSerializer.Deserialize<DojoErrorResponse>(responseString); //parso stringa di risposta in un oggetto
                    RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Dojo Error: " + JsonSerializer.Serialize(responseObj.detail), "", null, null, null);
                    throw CreateHttpResponseException(res.StatusCode, response);
                }
                
                DojoResponse dResponse = JsonSerializer.Deserialize<DojoResponse>(responseString); //parso stringa di risposta in un oggetto
                
                FacileJson<DojoResponse> fResponse = new FacileJson<DojoResponse>();
                if (fResponse.Data == null)
                    fResponse.Data = new List<DojoResponse>();
                
                fResponse.Data.Add(dResponse);
                fResponse.RecordsTotal = 1;
                return fResponse;
            }
            catch (RsaException ex)
            {
                // Same handler chain as in Post, so a cancel error keeps the remote status only
                // when it arrives as HttpResponseException.
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int errorCode = 0;
                if (ex.Errors.Count > 0)
                {
                    errorCode = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errorCode, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }
        
        /// <summary>
        /// Lists the terminals returned by the API and returns them all in one FacileJson, with
        /// RecordsTotal set to their count. The action takes no input, so only the host check can
        /// reject a request before the call.
        /// </summary>
        [HttpGet, Route("api/dojo/terminal/get")]
        public async Task<FacileJson<DojoTerminal>> Terminals()
        {
            try
            {
                String dojoHost = GetDojoOptions().DojoUrl;
                if (String.IsNullOrWhiteSpace(dojoHost))
                {
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Dojo non trovato");
                }
                
                String basicAuthToken = "Basic " + GetDojoOptions().DojoApiToken;
                // No id is appended, so PathSegment is not needed for this URL.
                String url = dojoHost + "/terminals";

                HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", basicAuthToken);
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                httpClient.DefaultRequestHeaders.Add("version", "2024-02-05");
                httpClient.DefaultRequestHeaders.Add("software-house-id", "Example Software");
                httpClient.DefaultRequestHeaders.Add("reseller-id", "Example Software");

                HttpResponseMessage res = await httpClient.GetAsync(url);
                String responseString = await res.Content.ReadAsStringAsync();
                if(!res.IsSuccessStatusCode)  //se status code da dojo è diverso da OK ( 200) - 1) parsare la stringa di risposta in un oggetto DojoError, 2) lanciare HttpResponseException
                {
                    if (String.IsNullOrWhiteSpace(responseString))  //se non esiste una stringa di errore, lancia HttpResponseException e termina
                    {
                        throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                    }
                    DojoErrorResponse responseObj = JsonSerializer.Deserialize<DojoErrorResponse>(responseString);
                    RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Dojo Error: " + JsonSerializer.Serialize(responseObj.detail), "", null, null, null);
                    throw CreateHttpResponseException(res.StatusCode, response);
                }
                // The raw reply is embedded as the value of a data property so it binds to
                // DojoTerminalsResponse.data. For example, a body [{...},{...}] becomes {"data":
                // [{...},{...}]} and RecordsTotal is 2. If data comes out null, the Count access
                // throws and the generic handler returns 500.
                responseString = "{\"data\": " + responseString + "}";
                DojoTerminalsResponse dResponse = JsonSerializer.Deserialize<DojoTerminalsResponse>(responseString); //parso stringa di risposta in un oggetto
                
                return new FacileJson<DojoTerminal>
                {
                    Data = dResponse.data,
                    RecordsTotal = dResponse.data.Count
                };
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int errorCode = 0;
                if (ex.Errors.Count > 0)
                {
                    errorCode = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errorCode, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        /// <summary>
        /// Starts a card sale on a terminal. It first obtains a payment intent for value.amount
        /// through Post, then opens a terminal session for that intent and returns the session in a
        /// FacileJson. The two remote calls happen in this order, so a failure in the second leaves
        /// the intent from the first in place.
        /// </summary>
        [HttpPost, Route("api/dojo/terminal/payment/{terminalId}")]
        public async Task<FacileJson<DojoTerminalPaymentRespose>> TerminalPayment([FromBody]PayByLinkBody value, String terminalId)
        {
            try
            {
                String dojoHost = GetDojoOptions().DojoUrl;
                if (String.IsNullOrWhiteSpace(dojoHost))
                {
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Dojo non trovato");
                }

                if (value == null)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
                }
                String basicAuthToken = "Basic " + GetDojoOptions().DojoApiToken;   //per generare paymentLink
                //genero link di pagamento
                PayByLinkBody request = new PayByLinkBody { amount = value.amount };
                // Only amount is copied, so phoneNumber and email are null and Post sends no SMS
                // or email. Errors from Post arrive as HttpResponseException with their status
                // code kept; they are logged once in Post and again here.
                FacileJson<DojoResponse> deserializedResponse = await Post(request);

                //body richiesta creazione pagamento
                Dictionary<String, Object> dict1 = new Dictionary<string, object>
                {
                    { "paymentIntentId",  deserializedResponse.Data[0].id }
                };
                // Data[0] is always present because Post adds exactly one intent to its envelope
                // before returning.
                Dictionary<String, Object> dict = new Dictionary<string, object>
                {  
                    { "sale",dict1 },
                    { "sessionType", "Sale" }
                };
                // The nesting gives {"terminalId": ..., "details": {"sale": {"paymentIntentId":
                // ...}, "sessionType": "Sale"}}. The terminalId goes into the body, not the URL,
                // so it is not passed through PathSegment.
                Dictionary<String, Object> dict2 = new Dictionary<string, object>
                {
                    { "terminalId", terminalId },  
                    { "details",dict }
                };
                String json = JsonSerializer.Serialize(dict2);
                
                //chiamata
                String url = dojoHost + "/terminal-sessions";
                HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", basicAuthToken);
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                httpClient.DefaultRequestHeaders.Add("version", "2024-02-05");
                httpClient.DefaultRequestHeaders.Add("software-house-id", "Example Software");
                httpClient.DefaultRequestHeaders.Add("reseller-id", "Example Software");

                HttpContent content = new StringContent(json, Encoding.UTF8, "application/json");
                // The session is created with POST to /terminal-sessions; the reply is read before
                // the status check as in the other actions.
                HttpResponseMessage res = await httpClient.PostAsync(url, content);
                String responseString = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)  //se status code da dojo è diverso da OK ( 200) - 1) parsare la stringa di risposta in un oggetto DojoErrorResponse, 2) lanciare HttpResponseException
                {
                    if (String.IsNullOrWhiteSpace(responseString))  //se non esiste una stringa di errore, lancia HttpResponseException e termina
                    {
                        throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                    }
                    DojoErrorResponse responseObj = JsonSerializer.Deserialize<DojoErrorResponse>(responseString); //parso stringa di risposta in un oggetto
                    RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Dojo Error: " + JsonSerializer.Serialize(responseObj.detail), "", null, null, null);
                    throw CreateHttpResponseException(res.StatusCode, response);
                }
                
                // The created session is deserialized as DojoTerminalPaymentRespose, the same type
                // that TerminalStatus and TerminalCancel return.
                DojoTerminalPaymentRespose dResponse = JsonSerializer.Deserialize<DojoTerminalPaymentRespose>(responseString); //parso stringa di risposta in un oggetto
                
                FacileJson<DojoTerminalPaymentRespose> fResponse = new FacileJson<DojoTerminalPaymentRespose>();
                if (fResponse.Data == null)
                    fResponse.Data = new List<DojoTerminalPaymentRespose>();
                
                fResponse.Data.Add(dResponse);
                fResponse.RecordsTotal = 1;
                return fResponse;
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int errorCode = 0;
                if (ex.Errors.Count > 0)
                {
                    errorCode = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errorCode, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }
        
        /// <summary>
        /// Fetches a terminal session, builds a plain-text receipt from its receipt lines, writes
        /// that text to a file under the program's Log folder, and returns the session with
        /// receiptString filled in. The id is checked only by PathSegment, which rejects null, "."
        /// and "..".
        /// </summary>
        [HttpGet, Route("api/dojo/terminal/status/{terminalSessionId}")]
        public async Task<FacileJson<DojoTerminalPaymentRespose>> TerminalStatus(String terminalSessionId)
        {
            try
            {
                //prendere host dalla configurazione, se la stringa è vuota lancio eccezione
                String dojoHost = GetDojoOptions().DojoUrl;
                if (String.IsNullOrWhiteSpace(dojoHost))
                {
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Dojo non trovato");
                }

                String basicAuthToken = "Basic " + GetDojoOptions().DojoApiToken;
                HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", basicAuthToken);
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                httpClient.DefaultRequestHeaders.Add("version", "2024-02-05");
                httpClient.DefaultRequestHeaders.Add("software-house-id", "Example Software");
                httpClient.DefaultRequestHeaders.Add("reseller-id", "Example Software");
                // A null id makes PathSegment throw a 400, which passes through the
                // HttpResponseException catch unchanged.
                String url = dojoHost + "/terminal-sessions/" + PathSegment(terminalSessionId);

                HttpResponseMessage res = await httpClient.GetAsync(url);
                String responseString = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)  //se status code da dojo è diverso da OK ( 200) - 1) parsare la stringa di risposta in un oggetto DojoErrorResponse, 2) lanciare HttpResponseException
                {
                    if (String.IsNullOrWhiteSpace(responseString))  //se non esiste una stringa di errore, lancia HttpResponseException e termina
                    {
                        throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                    }
                    DojoErrorResponse responseObj = JsonSerializer.Deserialize<DojoErrorResponse>(responseString); //parso stringa di risposta in un oggetto
                    RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Dojo Error: " + JsonSerializer.Serialize(responseObj.detail), "", null, null, null);
                    throw CreateHttpResponseException(res.StatusCode, response);
                }
                
                DojoTerminalPaymentRespose dResponse = JsonSerializer.Deserialize<DojoTerminalPaymentRespose>(responseString); //parso stringa di risposta in un oggetto
                // Each receipt line is padded to a 24-character column according to its align
                // value and ends with a newline. The session needs receipt.lines; without it, this
                // loop throws and the action returns 500.
                foreach (ReceiptLine line in dResponse.receipt.lines)
                {
                    String newline = line.text.value;
                    // The three checks are separate ifs, but the align values are distinct, so at
                    // most one applies; any other value leaves the text unpadded. PadLeft and
                    // PadRight leave text longer than 24 characters as it is.
                    if (line.text.align == "AlignCenter")
                    {
                        // PadCenter comes from the project's string extensions and is given the
                        // same 24-column width.
                        newline = newline.PadCenter(24);
                    }
                    if (line.text.align == "AlignLeft")
                    {
                        newline = newline.PadRight(24);
                    }
                    if (line.text.align == "AlignRight")
                    {
                        // Right alignment pads on the left: "TOTAL" becomes 19 spaces followed by
                        // "TOTAL".
                        newline = newline.PadLeft(24);
                    }
                    newline += "\n";

                    // If receiptString starts null, concatenation treats it as empty. The text
                    // grows by one padded line for each receipt line.
                    dResponse.receiptString += newline;
                }
                // The file name uses the session id, so each status call rewrites the same file
                // with the current receipt. A missing Log folder makes WriteAllText throw, and the
                // action then returns 500 even though the remote call succeeded.
                File.WriteAllText(DbUtils.GetProgramPath() + "\\Log\\dojoreceipt_" + dResponse.id + ".txt", dResponse.receiptString);

                FacileJson<DojoTerminalPaymentRespose> fResponse = new FacileJson<DojoTerminalPaymentRespose>();
                if (fResponse.Data == null)
                    fResponse.Data = new List<DojoTerminalPaymentRespose>();

                fResponse.Data.Add(dResponse);
                fResponse.RecordsTotal = 1;
                return fResponse;
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int errorCode = 0;
                if (ex.Errors.Count > 0)
                {
                    errorCode = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errorCode, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }
        
        /// <summary>
        /// Asks the API to cancel a terminal session with PUT to /terminal-sessions/{id}/cancel and
        /// returns the session from the reply in a FacileJson.
        /// </summary>
        [HttpDelete, Route("api/dojo/terminal/cancel/{terminalSessionId}")]
        public async Task<FacileJson<DojoTerminalPaymentRespose>> TerminalCancel(String terminalSessionId)
        {
            try
            {
                String dojoHost = GetDojoOptions().DojoUrl;
                if (String.IsNullOrWhiteSpace(dojoHost))
                {
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Dojo non trovato");
                }

                if (String.IsNullOrWhiteSpace(terminalSessionId))
                {
                    // Unlike TerminalStatus, a blank id is rejected here with 400 before
                    // PathSegment is reached.
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "terminalSessionId non impostato");
                }
                
                String basicAuthToken = "Basic " + GetDojoOptions().DojoApiToken;
                String url = dojoHost + "/terminal-sessions/" + PathSegment(terminalSessionId) + "/cancel";

                // The PUT carries an empty body with a JSON content type.
                HttpContent content = new StringContent("", Encoding.UTF8, "application/json");
                HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", basicAuthToken);
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                httpClient.DefaultRequestHeaders.Add("version", "2024-02-05");
                httpClient.DefaultRequestHeaders.Add("software-house-id", "Example Software");
                httpClient.DefaultRequestHeaders.Add("reseller-id", "Example Software");

                
                HttpResponseMessage res = await httpClient.PutAsync(url, content);
                String responseString = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)  //se status code da dojo è diverso da OK ( 200) - 1) parsare la stringa di risposta in un oggetto DojoErrorResponse, 2) lanciare HttpResponseException
                {
                    if (String.IsNullOrWhiteSpace(responseString))  //se non esiste una stringa di errore, lancia HttpResponseException e termina
                    {
                        throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                    }
                    DojoErrorResponse responseObj = JsonSerializer.Deserialize<DojoErrorResponse>(responseString); //parso stringa di risposta in un oggetto
                    RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Dojo Error: " + JsonSerializer.Serialize(responseObj.detail), "", null, null, null);
                    throw CreateHttpResponseException(res.StatusCode, response);
                }
                
                // The reply to the cancel call is read as a session, the same shape TerminalStatus
                // returns, but without building a receipt.
                DojoTerminalPaymentRespose dResponse = JsonSerializer.Deserialize<DojoTerminalPaymentRespose>(responseString); //parso stringa di risposta in un oggetto
                
                FacileJson<DojoTerminalPaymentRespose> fResponse = new FacileJson<DojoTerminalPaymentRespose>();
                if (fResponse.Data == null)
                    fResponse.Data = new List<DojoTerminalPaymentRespose>();

                fResponse.Data.Add(dResponse);
                fResponse.RecordsTotal = 1;
                return fResponse;
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int errorCode = 0;
                if (ex.Errors.Count > 0)
                {
                    errorCode = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errorCode, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }
        
        /*  UTILITY  */
        private String PathSegment(String id)
        {
            // Makes an id usable as one URL path segment. Null is rejected, and so are "." and
            // "..": dots are not percent-encoded, so these would pass escaping unchanged and be
            // treated as dot segments that change the target path. Everything else is
            // percent-encoded, e.g. "a b/c" becomes "a%20b%2Fc". The 400 is raised as
            // HttpResponseException and reaches the caller with that status.
            if (id == null || id == "." || id == "..")
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Identificativo non valido");
            }
            return Uri.EscapeDataString(id);
        }

        /// <summary>
        /// Reads cfg\dojo.json under the program path on every call with no caching; each action
        /// calls it twice directly, once for the host and once for the token. When the file is
        /// absent, a newly constructed DojoOptions is returned without checks, and the actions'
        /// blank-host test decides what follows. When the file is present, a blank URL or token
        /// throws RsaException, which the actions turn into 500.
        /// </summary>
        public static DojoOptions GetDojoOptions()
        {
            String configPath = DbUtils.GetProgramPath() + "\\cfg\\dojo.json";
            DojoOptions retVal = new DojoOptions();
            if (File.Exists(configPath))
            {
                using (StreamReader sr = new StreamReader(configPath))
                {
                    // Newtonsoft.Json is used here while the rest of the controller uses
                    // System.Text.Json; under Newtonsoft's defaults, property names in the file
                    // bind case-insensitively.
                    retVal = JsonConvert.DeserializeObject<DojoOptions>(sr.ReadToEnd());

                    // These checks run only for an existing file. A file with a blank URL
                    // therefore yields an RsaException, while a missing file reaches the caller
                    // through its own blank-host check instead.
                    if (String.IsNullOrWhiteSpace(retVal.DojoUrl))
                    { throw new RsaException("L'url API di Dojo non è presente nel file di configurazione", 0, 656, "C:\\SourceRoot\\FacileWepApiServices\\FacileWebApiService\\Controller\\DojoController.cs", "GetDojoOptions"); }
                    if (String.IsNullOrWhiteSpace(retVal.DojoApiToken))
                    { throw new RsaException("L'API Token di Dojo non è presente nel file di configurazione", 0, 657, "C:\\SourceRoot\\FacileWepApiServices\\FacileWebApiService\\Controller\\DojoController.cs", "GetDojoOptions"); }
                }
            }
            return retVal;
        }
    }
    
}
