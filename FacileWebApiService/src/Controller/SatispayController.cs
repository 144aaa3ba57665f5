/*
 * Exposes four HTTP endpoints that forward payment operations to the Satispay g_business payments
 * API: create a payment, change one by id, read one by id, and list pending ones. Each endpoint
 * reads the host from satispay.json through GetSatispayOptions, then signs its request.
 * CreateDigest hashes the JSON body, GET requests use the fixed empty-body digest instead, and
 * GetAuthorizationHeader joins method, path, host, date and digest into a string that SignData
 * signs with RSA-SHA256. The Date and Digest values that are signed must also be sent unchanged as
 * headers. Payment creation can also send the returned redirect link by SMS and by email. Results
 * come back in a FacileJson envelope, and failures become HttpResponseException replies that carry
 * an RsaResponse.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Newtonsoft.Json;
using Serilog;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Accepts cross-origin calls from any origin, with any header and any method, on every route
    /// below; the base RsaApiController supplies CreateHttpResponseException and Request.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class SatispayController : RsaApiController
    {
        /// <summary>
        /// Serves as the Digest for both GET endpoints, which send no body. The same constant goes
        /// into the signed string and into the Digest header, so the two always match.
        /// </summary>
        private const string EmptyBodyDigest = "SHA-256=47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU="; // digest del body vuoto

        /// <summary>
        /// Creates a payment of the requested flow type and amount in euros, optionally bound to a
        /// token. Afterwards it sends the payment's redirect_url by SMS when a phone number is
        /// given, and by email when both an address and an email template folder are set. It
        /// returns the created payment as the single record.
        /// </summary>
        [HttpPost]
        // POST: api/satispay/createpayment
        [Route("api/satispay/createpayment")]
        public async Task<FacileJson<SatispayResponse>> Post(CreateBody value)
        {
            try
            {
                // Fetch Satispay host configuration
                var satispayhost = GetSatispayOptions();
                // A missing satispay.json leaves SatispayUrl empty, which is caught by the check
                // just below; a file missing a required field makes GetSatispayOptions throw
                // RsaException instead, which the RsaException catch turns into a 500.
                string host = satispayhost.SatispayUrl?.ToString();

                if (string.IsNullOrWhiteSpace(host))
                {
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Satispay non trovato");
                }

                // Only these exact, case-sensitive flow names pass; any other value, including
                // null, gets a 400.
                string[] paymentType = { "HOTP_AUTH", "MATCH_CODE", "REFUND" };

                if (value == null)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
                }
                // The value null check has to come first, because this line reads value.type.
                if (!paymentType.Contains(value.type))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Tipo flusso pagamento non valido");
                }

                // Define payload structure
                var requestBodyDict = new Dictionary<string, object>
                {
                    { "flow", value.type },
                    { "amount_unit", (long)Math.Round(value.amount * 100, MidpointRounding.AwayFromZero) },
                    { "currency", "EUR" }
                };

                // Aggiunta condizionale di 'token'
                if (!string.IsNullOrWhiteSpace(value.token))
                {
                    // The token key is left out of the JSON entirely when it is blank, rather than
                    // sent as an empty or null value.
                    requestBodyDict.Add("token", value.token);
                }
                // Serialize request body
                string requestBodyJson = System.Text.Json.JsonSerializer.Serialize(requestBodyDict);

                // Create digest
                string digest = CreateDigest(requestBodyJson);
                // Format "r" gives the RFC 1123 form with a GMT suffix. The same string is signed
                // and sent in the Date header, so it is computed once and reused.
                string date = DateTime.UtcNow.ToString("r");
                // The slug is empty because the signed request-target must equal the path posted
                // below, /g_business/v1/payments, with nothing after it.
                string authorizationHeader = GetAuthorizationHeader("post", "", digest, date, host);

                // Setup HttpClient request
                var content = new StringContent(requestBodyJson, Encoding.UTF8, "application/json");

                // Send Satispay request
                var url = "https://" + host + "/g_business/v1/payments";
                // A new client is built for each call, and its default headers carry the signature
                // data; Content-Type comes from the StringContent instead.
                var httpClient = new HttpClient
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", authorizationHeader },
                        { "Digest", digest },
                        { "Date", date },
                        { "Accept", "application/json" }
                    }
                };
                // The exact requestBodyJson that was hashed is the body sent here, so the digest
                // stays valid; re-serializing the dictionary between the two steps could change
                // the bytes.
                var res = await httpClient.PostAsync(url, content);

                // Handle response
                var responseBody = await res.Content.ReadAsStringAsync();

                // The Satispay status code is passed through to the caller, and the reply body is
                // read as a SatispayErrorResponse to take its message.
                if (!res.IsSuccessStatusCode)
                {
                    var error = System.Text.Json.JsonSerializer.Deserialize<SatispayErrorResponse>(responseBody);
                    RsaResponse risposta = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Satispay Error: " + error.message);
                    throw CreateHttpResponseException(res.StatusCode, risposta);
                }

                // The payment already exists at Satispay from this point, so an SMS or email
                // failure further down still makes the call return an error after the payment was
                // created.
                var response = System.Text.Json.JsonSerializer.Deserialize<SatispayResponse>(responseBody);

                // The SMS goes out only when a phone number is present; msg_tipo, the token and
                // the company description from DbUtils.GetImpoOptions travel with the link to the
                // messaging service.
                if (!string.IsNullOrWhiteSpace(value.phoneNumber))
                {
                    // Prepara il corpo della richiesta per l'invio del messaggio
                    var jsonPayload = new MessaggiDb
                    {
                        msg_tipo = value.tipoMsg,
                        msg_numtel = value.phoneNumber,
                        link = response.redirect_url,
                        azienda = DbUtils.GetImpoOptions().dit_desc,
                        token = value.token
                    };

                    // Serialized with System.Text.Json, so property names go out exactly as
                    // written in MessaggiDb.
                    var smscontent = new StringContent(System.Text.Json.JsonSerializer.Serialize(jsonPayload), Encoding.UTF8, "application/json");

                    // URL dell'endpoint di invio messaggi
                    var smsUrl = DbUtils.GetStartupOptions().MessaggiUrl + "/api/messaggi/send";

                    // Configura l'header con le credenziali
                    var smsAuthorizationHeader = "Basic " + DbUtils.GetStartupOptions().MessaggiAuth;

                    // Configura HttpClient
                    var smshttpClient = new HttpClient
                    {
                        DefaultRequestHeaders =
                    {
                        { "Authorization", smsAuthorizationHeader },
                        { "Accept", "application/json" }
                    }
                    };

                    // Effettua la chiamata API
                    var smsRes = await smshttpClient.PostAsync(smsUrl, smscontent);

                    // A non-success reply from the messaging service becomes a 500 whose text
                    // includes that service's raw body; because of the order of steps, the email
                    // below is then not sent.
                    if (!smsRes.IsSuccessStatusCode)
                    {
                        var errorBody = await smsRes.Content.ReadAsStringAsync();
                        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Sms Error: " + errorBody);
                    }
                }

                // INVIO EMAIL
                if (!string.IsNullOrWhiteSpace(DbUtils.GetStartupOptions().EmailTemplate) && !string.IsNullOrWhiteSpace(value.email))
                {
                    // Expects EmailTemplate to name a folder. It is trimmed and joined with a
                    // backslash to the fixed file name payment_link_template.html, and a missing
                    // file throws here, which ends in a 500 through the generic catch.
                    var EmailText = File.ReadAllText(DbUtils.GetStartupOptions().EmailTemplate.Trim() + "\\payment_link_template.html");
                    Recipients recipient = new Recipients();

                    // The same company record supplies both the ~azienda~ text and the sender name
                    // and reply-to address.
                    var azienda = DbUtils.GetImpoOptions();

                    recipient.email_adress = value.email;
                    recipient.friendly_name = "Satispay PayByLink";
                    // The template must contain the ~image~, ~azienda~ and ~link~ placeholders;
                    // Replace swaps every occurrence, and a placeholder that is absent just leaves
                    // the text unchanged.
                    EmailText = EmailText.Replace("~image~", DbUtils.GetIcon("satispay"));
                    EmailText = EmailText.Replace("~azienda~", azienda.dit_desc);
                    EmailText = EmailText.Replace("~link~", response.redirect_url);
                    EmailMessages email = new EmailMessages();

                    email.subject = "Richiesta PayByLink";
                    email.message = EmailText;
                    // Produces a sender of the form "Company <reply-to address>", both taken from
                    // the company record.
                    email.from = azienda.dit_desc + " <" + azienda.dit_smtp_replyto + ">";
                    email.to = new List<Recipients>();
                    email.to.Add(recipient);

                    EmailMessages.Send(email);
                }

                // The envelope always holds exactly one record here, so RecordsTotal is fixed at
                // 1.
                var result = new FacileJson<SatispayResponse>();
                if (result.Data == null)
                    result.Data = new List<SatispayResponse>();
                result.Data.Add(response);
                result.RecordsTotal = 1;

                return result;
            }
            catch (RsaException exc)
            {
                // Carries the error code and stack trace of the RsaException inside an
                // RsaResponse, always with status 500.
                RsaResponse risposta = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exc.GetError(), exc.Message, exc.GetStackTrace());
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, risposta));
            }
            catch (OdbcException exc)
            {
                // Takes the native code of the first ODBC error, or leaves 0 when the exception
                // lists no errors.
                int ErrNo = 0;
                if (exc.Errors.Count > 0)
                {
                    ErrNo = exc.Errors[0].NativeError;
                }
                RsaResponse risposta = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ErrNo, exc.Message, exc.StackTrace);
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, risposta));
            }
            catch (HttpResponseException exc)
            {
                // Gestione delle HttpResponseException
                Log.Error("Generata HttpResponseException non gestita : " + exc.GetType().FullName + ": " + exc.Message + "\n" + exc.StackTrace + "\n\n"); // errore stampato su file
                // Rethrows with the original status and body, so replies built earlier, such as
                // 400s or Satispay errors, reach the client unchanged.
                throw;
            }
            catch (Exception exc)
            {
                // Any other exception, for example from JSON parsing or the network, becomes a 500
                // GENERIC_EXCEPTION reply.
                RsaResponse risposta = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, risposta));
            }
        }

        /// <summary>
        /// Sends an action for an existing payment, taken from value.action, and returns the
        /// updated payment.
        /// </summary>
        [HttpPut]
        // PUT: api/satispay/updatepayment/5
        [Route("api/satispay/updatepayment/{paymentId}")]
        public async Task<FacileJson<SatispayResponse>> Put(string paymentId, [FromBody] UpdateBody value)
        {
            // Fetch Satispay host configuration
            var satispayhost = GetSatispayOptions();
            // In this method the configuration read and the input checks run before the try, so
            // anything they throw, including an RsaException for bad configuration, skips the
            // catch blocks below and is not logged by them.
            string host = satispayhost.SatispayUrl?.ToString();

            if (string.IsNullOrWhiteSpace(host))
            {
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Satispay non trovato");
            }
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (string.IsNullOrWhiteSpace(paymentId))
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non impostato");
            }
            // Uri.EscapeDataString leaves "." and ".." as they are, and URI handling would read
            // them as path navigation, so the path actually requested would differ from the signed
            // one.
            if (paymentId == "." || paymentId == "..")
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non valido");
            }

            // From here on, failures are mapped by the same catch chain that Post uses.
            try
            {
                // Define payload structure
                var requestBodyDict = new Dictionary<string, object>
                {
                    { "action", value.action }
                };
                // The JSON body has only the action key; with value.action null, System.Text.Json
                // writes it as null.
                string requestBodyJson = System.Text.Json.JsonSerializer.Serialize(requestBodyDict);

                string digest = CreateDigest(requestBodyJson);
                string date = DateTime.UtcNow.ToString("r");
                // Escaping the id keeps characters such as "/" or "?" from changing the path. The
                // escaped form is used in both the signature and the URL, so they agree; for
                // example, id "a/b" becomes "/a%2Fb".
                string slug = "/" + Uri.EscapeDataString(paymentId);
                // The signed request-target becomes "put /g_business/v1/payments/{escaped id}",
                // which matches the URL built below.
                string authorizationHeader = GetAuthorizationHeader("put", slug, digest, date, host);

                var content = new StringContent(requestBodyJson, Encoding.UTF8, "application/json");

                // Send Satispay request
                var url = "https://" + host + "/g_business/v1/payments" + slug;
                // Uses the same header set as creation; the digest covers the action JSON that is
                // sent below.
                var httpClient = new HttpClient
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", authorizationHeader },
                        { "Digest", digest },
                        { "Date", date },
                        { "Accept", "application/json" }
                    }
                };
                // The body hashed above is the body sent here, unchanged.
                var res = await httpClient.PutAsync(url, content);

                // Handle response
                var responseBody = await res.Content.ReadAsStringAsync();

                // A null error object leaves an empty message after the prefix, because of the
                // null-conditional access.
                if (!res.IsSuccessStatusCode)
                {
                    var error = System.Text.Json.JsonSerializer.Deserialize<SatispayErrorResponse>(responseBody);
                    RsaResponse risposta = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Satispay Error: " + error?.message);
                    throw CreateHttpResponseException(res.StatusCode, risposta);
                }

                // Wraps the single updated payment returned by Satispay.
                var response = System.Text.Json.JsonSerializer.Deserialize<SatispayResponse>(responseBody);

                var result = new FacileJson<SatispayResponse>();
                if (result.Data == null)
                    result.Data = new List<SatispayResponse>();
                result.Data.Add(response);
                result.RecordsTotal = 1;

                return result;
            }
            catch (RsaException exc)
            {
                RsaResponse risposta = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exc.GetError(), exc.Message, exc.GetStackTrace());
                // Only exceptions thrown inside the try arrive here.
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, risposta));
            }
            catch (OdbcException exc)
            {
                int ErrNo = 0;
                if (exc.Errors.Count > 0)
                {
                    ErrNo = exc.Errors[0].NativeError;
                }
                RsaResponse risposta = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ErrNo, exc.Message, exc.StackTrace);
                // Failures take the same ODBC mapping as in Post, with 0 when no errors are
                // listed.
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, risposta));
            }
            catch (HttpResponseException exc)
            {
                // Gestione delle HttpResponseException
                Log.Error("Generata HttpResponseException non gestita : " + exc.GetType().FullName + ": " + exc.Message + "\n" + exc.StackTrace + "\n\n"); // errore stampato su file
                // Validation replies thrown before the try do not pass through here, so they are
                // not logged.
                throw;
            }
            catch (Exception exc)
            {
                RsaResponse risposta = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                // The status is 500 whatever the original exception type was.
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, risposta));
            }
        }

        /// <summary>
        /// Reads one payment by its Satispay id and returns it as the single record.
        /// </summary>
        [HttpGet]
        // GET: api/satispay/getpaymentbyid/5
        [Route("api/satispay/getpaymentbyid/{paymentId}")]
        public async Task<FacileJson<SatispayResponse>> GetById(string paymentId)
        {
            try
            {
                // Fetch Satispay host configuration
                var satispayhost = GetSatispayOptions();
                // Here the configuration read sits inside the try, so configuration errors come
                // back as RSA_EXCEPTION 500 replies.
                string host = satispayhost.SatispayUrl?.ToString();

                if (string.IsNullOrWhiteSpace(host))
                {
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Satispay non trovato");
                }

                if (string.IsNullOrWhiteSpace(paymentId))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non impostato");
                }
                // Rejects dot segments for the same reason as in Put, before the id is escaped.
                if (paymentId == "." || paymentId == "..")
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "paymentId non valido");
                }

                // The date string must be the same one placed in the header below, so it is
                // computed once.
                string date = DateTime.UtcNow.ToString("r");
                string slug = "/" + Uri.EscapeDataString(paymentId);
                // The "get" verb and the escaped slug yield the request-target "get
                // /g_business/v1/payments/{escaped id}"; the fixed digest is signed here because
                // there is no body.
                string authorizationHeader = GetAuthorizationHeader("get", slug, EmptyBodyDigest, date, host);

                // Send Satispay request
                var url = "https://" + host + "/g_business/v1/payments" + slug;
                // GetAsync sends no body, so the Digest header carries the same constant that was
                // signed.
                var httpClient = new HttpClient
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", authorizationHeader },
                        { "Digest", EmptyBodyDigest },
                        { "Date", date },
                        { "Accept", "application/json" }
                    }
                };
                // The URL path must stay identical to the signed request-target, apart from scheme
                // and host.
                var res = await httpClient.GetAsync(url);

                // Handle response
                var responseBody = await res.Content.ReadAsStringAsync();

                // Passes Satispay's status, such as a 404 for an unknown id, back to the caller
                // with its message.
                if (!res.IsSuccessStatusCode)
                {
                    var error = System.Text.Json.JsonSerializer.Deserialize<SatispayErrorResponse>(responseBody);
                    RsaResponse risposta = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Satispay Error: " + error?.message);
                    throw CreateHttpResponseException(res.StatusCode, risposta);
                }

                // Deserializes the single payment that is returned as the only record.
                var response = System.Text.Json.JsonSerializer.Deserialize<SatispayResponse>(responseBody);

                var result = new FacileJson<SatispayResponse>();
                if (result.Data == null)
                    result.Data = new List<SatispayResponse>();
                result.Data.Add(response);
                result.RecordsTotal = 1;

                return result;
            }
            catch (RsaException exc)
            {
                // The status is 500 with an RSA_EXCEPTION body.
                RsaResponse risposta = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exc.GetError(), exc.Message, exc.GetStackTrace());
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, risposta));
            }
            catch (OdbcException exc)
            {
                // Holds the native code of the first ODBC error, or 0 if there is none.
                int ErrNo = 0;
                if (exc.Errors.Count > 0)
                {
                    ErrNo = exc.Errors[0].NativeError;
                }
                RsaResponse risposta = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ErrNo, exc.Message, exc.StackTrace);
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, risposta));
            }
            catch (HttpResponseException exc)
            {
                // Gestione delle HttpResponseException
                Log.Error("Generata HttpResponseException non gestita : " + exc.GetType().FullName + ": " + exc.Message + "\n" + exc.StackTrace + "\n\n"); // errore stampato su file
                // Keeps the status and body built earlier.
                throw;
            }
            catch (Exception exc)
            {
                RsaResponse risposta = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                // Any other failure becomes a 500 GENERIC_EXCEPTION.
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, risposta));
            }
        }

        /// <summary>
        /// Lists the payments that Satispay reports as PENDING and returns all of them at once,
        /// with RecordsTotal set to their count.
        /// </summary>
        [HttpGet]
        // GET: api/satispay/getpayments
        [Route("api/satispay/getpayments")]
        public async Task<FacileJson<SatispayResponse>> Get()
        {
            try
            {
                // Fetch Satispay host configuration
                var satispayhost = GetSatispayOptions();
                // The configuration is read inside the try, so configuration errors map to
                // RSA_EXCEPTION.
                string host = satispayhost.SatispayUrl?.ToString();

                if (string.IsNullOrWhiteSpace(host))
                {
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Host Satispay non trovato");
                }

                string date = DateTime.UtcNow.ToString("r");
                // The query string is part of the request-target, so it goes into both the signed
                // string and the URL; "get /g_business/v1/payments?status=PENDING" is what gets
                // signed.
                string slug = "?status=PENDING"; // Aggiunta di `?status=PENDING` per applicare il filtro
                // Uses the fixed body digest, because the GET sends no body.
                string authorizationHeader = GetAuthorizationHeader("get", slug, EmptyBodyDigest, date, host);

                // Send Satispay request
                var url = "https://" + host + "/g_business/v1/payments" + slug;
                // These are the same signature headers that the single-payment GET sends.
                var httpClient = new HttpClient
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", authorizationHeader },
                        { "Digest", EmptyBodyDigest },
                        { "Date", date },
                        { "Accept", "application/json" }
                    }
                };
                // The URL carries the same query that was signed.
                var res = await httpClient.GetAsync(url);

                // Handle response
                var responseBody = await res.Content.ReadAsStringAsync();

                // Non-success statuses are passed through with the message from Satispay's error
                // body.
                if (!res.IsSuccessStatusCode)
                {
                    var error = System.Text.Json.JsonSerializer.Deserialize<SatispayErrorResponse>(responseBody);
                    RsaResponse risposta = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "Satispay Error: " + error.message);
                    throw CreateHttpResponseException(res.StatusCode, risposta);
                }

                // The list reply is wrapped in an object whose data field holds the payments.
                var response = System.Text.Json.JsonSerializer.Deserialize<SatispayGetAllResponse>(responseBody);

                // A new envelope starts with Data unset, so the payment list from Satispay is
                // taken over directly.
                var result = new FacileJson<SatispayResponse>();
                if (result.Data == null)
                    result.Data = response.data;
                // Counts the entries in data; with no pending payments the count is 0.
                result.RecordsTotal = response.data.Count;

                return result;
            }
            catch (RsaException exc)
            {
                RsaResponse risposta = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exc.GetError(), exc.Message, exc.GetStackTrace());
                // The status is 500 with RSA details.
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, risposta));
            }
            catch (OdbcException exc)
            {
                int ErrNo = 0;
                if (exc.Errors.Count > 0)
                {
                    ErrNo = exc.Errors[0].NativeError;
                }
                RsaResponse risposta = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ErrNo, exc.Message, exc.StackTrace);
                // Uses the first native ODBC code, or 0.
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, risposta));
            }
            catch (HttpResponseException exc)
            {
                // Gestione delle HttpResponseException
                Log.Error("Generata HttpResponseException non gestita : " + exc.GetType().FullName + ": " + exc.Message + "\n" + exc.StackTrace + "\n\n"); // errore stampato su file
                // The status and body are preserved for the client.
                throw;
            }
            catch (Exception exc)
            {
                RsaResponse risposta = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exc.Message, exc.StackTrace);
                // Anything else becomes a 500 GENERIC_EXCEPTION.
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, risposta));
            }
        }

        //----------------------------------------------------------------------------------------------
        public static SatispayOptions GetSatispayOptions()
        {
            // Loads the Satispay settings from cfg\satispay.json under the program path, and the
            // file is read again on every call. A missing file returns an options object with
            // every field unset, while a file that is present must provide the URL, key id and
            // private key, or an RsaException names the first one missing.
            string configFilePath = DbUtils.GetProgramPath() + @"\cfg\satispay.json";

            // Initialize an empty object to hold the configuration
            var config = new SatispayOptions();

            // Check if the file exists
            if (File.Exists(configFilePath))
            {
                using (StreamReader reader = new StreamReader(configFilePath))
                {
                    config = JsonConvert.DeserializeObject<SatispayOptions>(reader.ReadToEnd());

                    if (string.IsNullOrWhiteSpace(config.SatispayUrl))
                    {
                        throw new RsaException("L'url API di Satispay non è presente nel file di configurazione");
                    }
                    if (string.IsNullOrWhiteSpace(config.SatispayKeyId))
                    {
                        throw new RsaException("Il KeyId di Satispay non è presente nel file di configurazione");
                    }
                    if (string.IsNullOrWhiteSpace(config.SatispayPrivateKey))
                    {
                        throw new RsaException("La PrivateKey di Satispay non è presente nel file di configurazione");
                    }
                }
            }

            return config;
        }

        // Genera il Digest (SHA-256) del body
        private static string CreateDigest(string body)
        {
            // Hashes the UTF-8 bytes of the exact body string. The result reads "SHA-256="
            // followed by the Base64 of the 32-byte hash, the form the Digest header and the
            // signing string both use.
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(body));
            return "SHA-256=" + Convert.ToBase64String(hash);
        }

        // Firma il digest usando la chiave privata (RSA)
        public static string SignData(string data, string privateKey)
        {
            // Decodifica la chiave privata Base64
            var privateKeyDerBytes = Convert.FromBase64String(privateKey);

            // Carica la chiave privata
            var key = new Chilkat.PrivateKey();
            // privateKey must be the Base64 of a DER-encoded PKCS#8 key, without PEM header lines;
            // invalid Base64 already throws FormatException at the decode above.
            bool success = key.LoadPkcs8(privateKeyDerBytes);
            if (success != true)
                throw new Exception(key.LastErrorText);

            // Inizializza RSA e carica la chiave
            var rsa = new Chilkat.Rsa();
            // Every Chilkat step reports failure through its return value, and LastErrorText is
            // then thrown as a plain Exception, which the endpoints map to a 500
            // GENERIC_EXCEPTION.
            success = rsa.ImportPrivateKeyObj(key);
            if (success != true)
                throw new Exception(rsa.LastErrorText);

            // Imposta la codifica del risultato
            rsa.EncodingMode = "base64";

            // Firma la stringa usando SHA-256
            string signature = rsa.SignStringENC(data, "sha256");
            // SignStringENC hashes the text with SHA-256, signs it with the RSA key and returns
            // the signature Base64-encoded, because of EncodingMode; it returns null on failure.
            if (signature == null)
                throw new Exception(rsa.LastErrorText);

            // Returns the Base64 signature that goes into the signature field of the Authorization
            // header.
            return signature;
        }

        // Genera l'Authorization header
        private static string GetAuthorizationHeader(string method, string slug, string digest, string date, string host)
        {
            // Stringa da firmare
            string requestTarget = $"(request-target): {method} /g_business/v1/payments{slug}\n" +
                                   $"host: {host}\n" +
                                   $"date: {date}\n" +
                                   $"digest: {digest}";

            // The signing string above follows the HTTP Signatures layout: one "name: value" line
            // per signed header, joined with \n and with no trailing newline, in the same order as
            // the headers list in the returned value. Changing the order or the text in either
            // place makes verification fail. Both values below come from separate reads of the
            // configuration file.
            string privateKey = GetSatispayOptions().SatispayPrivateKey;
            string keyId = GetSatispayOptions().SatispayKeyId;


            if (string.IsNullOrWhiteSpace(privateKey))
            {
                throw new Exception("La privateKey è nulla o vuota");
            }

            if (string.IsNullOrWhiteSpace(keyId))
            {
                throw new Exception("Il keyId è nulla o vuota");
            }

            // For a GET by id "abc", the signed text starts with "(request-target): get
            // /g_business/v1/payments/abc", followed by the host, date and digest lines.
            string signature = SignData(requestTarget, privateKey);

            // Authorization Signature
            return $"Signature keyId=\"{keyId}\", algorithm=\"rsa-sha256\", headers=\"(request-target) host date digest\", signature=\"{signature}\"";
        }
    }
}
