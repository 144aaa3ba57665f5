/*
 * Base class for Web API controllers that turns a status code plus any object into an
 * HttpResponseException whose body is that object as JSON, logging each one with Serilog. The
 * exception is returned rather than thrown, so the caller has to throw it.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;

namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// Base class for all EVREREN api controllers.
    /// </summary>
    public class RsaApiController : ApiController
    {

        private static readonly ILogger Log = Serilog.Log.ForContext<RsaApiController>();
        protected HttpResponseException CreateHttpResponseException(HttpStatusCode statusCode, object responseObj)
        {
            try
            {
                const string HttpErrorMessage = "Generata HttpResponseException con status {StatusCode} e contenuto: {ResponseJson}";
                string responseJson = JsonConvert.SerializeObject(responseObj);
                Log.Error(HttpErrorMessage, statusCode, responseJson);

                // Without a request context no content negotiation is available, so the body is
                // serialized to UTF-8 JSON by hand.
                if (Request != null)
                {
                    return new HttpResponseException(Request.CreateResponse(statusCode, responseObj));
                }
                else
                {
                    var bytecontent = JsonConvert.SerializeObject(responseObj);
                    return new HttpResponseException(new HttpResponseMessage(statusCode)
                    {
                        Content = new StringContent(bytecontent, Encoding.UTF8, "application/json")
                    });
                }
            }
            catch (Exception ex)
            {
                // If serialization or building the response fails, a 500 response with a
                // plain-text message takes the place of the intended one.
                Log.Error(ex, "Errore nella generazione della HttpResponseException per status {StatusCode} con oggetto: {@ResponseObj}", statusCode, responseObj);

                return new HttpResponseException(new HttpResponseMessage(HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent("Errore nella generazione della risposta dell'eccezione: " + ex.Message, Encoding.UTF8, "text/plain")
                });
            }
        }
    }
}
