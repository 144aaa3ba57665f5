/*
 * Proxies a read of plant measurements from the EnAudit service. Get unlocks the Chilkat bundle,
 * builds a request against the base URL that GetEnAuditOptions reads from a JSON file, and returns
 * the response body unchanged as a string. Every failure leaves as an HttpResponseException.
 * Errors raised here or in the configuration reach the caller as a 500 carrying an RsaResponse,
 * while a failed HTTP call passes on the remote status code.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Routing;
using System.Data.Odbc;

using Chilkat;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller.EnAuditEnergy
{
    /// <summary>
    /// Any origin, header and method may call this controller from a browser.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class EnAuditController : ApiController
    {
        [HttpGet]
        [Route("api/enauditenergy/get/{start}/{stop}")]
        [Route("api/enauditenergy/get/{start}/{stop}/{granularity}")]
        public string Get(string start, string stop, string granularity="INSTANT")
        {
            string plantID = "PLANT.00000000-0000-0000-0000-000000000000";
            string tokenID = "YOUR_ENAUDIT_API_TOKEN";

            try
            {
                Global glb = new Global();
                bool success;

                // The bundle has to be unlocked before Http is used; a failed unlock becomes a 500
                // through the RsaException handler.
                success = glb.UnlockBundle(DbUtils.GetChilkatUnlock());
                if (!success)
                    throw new RsaException(RsaException.ChilkatInvalidMsg, RsaException.ChilkatInvalidErr);

                Http http = new Http();
                http.AuthToken = tokenID;
                http.SetRequestHeader("Accept", "application/json");
                http.SetRequestHeader("Accept-Encoding", "gzip, deflate, br");
                http.SetRequestHeader("User-Agent", "FacileWebApiServices");
                http.SetRequestHeader("Connection", "keep-alive");

                // Each query value is percent-escaped and a null becomes empty, so a start of "a
                // b" is sent as "a%20b".
                string url = GetEnAuditOptions().EnAuditUrl + "/api/plants/" + plantID + "/data?start=" + Uri.EscapeDataString(start ?? string.Empty) + "&stop=" + Uri.EscapeDataString(stop ?? string.Empty) + "&granularity=" + Uri.EscapeDataString(granularity ?? string.Empty);
                string strGet = http.QuickGetStr(url);

                // On a failed call the remote status code becomes the response status; the catch
                // below passes this exception through unchanged.
                if (!http.LastMethodSuccess)
                    throw new HttpResponseException((HttpStatusCode)http.LastStatus);

                return (strGet);
            }
            catch (RsaException epx)
            {
                var objRet = new RsaResponse(ExceptionsType.RSA_EXCEPTION, epx.GetError(), epx.Message, epx.GetStackTrace());
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, objRet));
            }
            catch (OdbcException exodb)
            {
                int NativeError = 0;
                // Only the first ODBC error supplies the native code; with no errors it stays 0.
                if (exodb.Errors.Count > 0)
                    NativeError = exodb.Errors[0].NativeError;

                var objRet = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, NativeError, exodb.Message, exodb.StackTrace);
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, objRet));
            }
            catch (HttpResponseException)
            {
                // Rethrowing here stops the generic handler from replacing the chosen status with
                // a 500.
                throw;
            }
            catch (Exception exgen)
            {
                var objRet = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, exgen.Message, exgen.StackTrace);
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.InternalServerError, objRet));
            }
        }

        /// <summary>
        /// Reads cfg\enaudit.json under the program path: the base address of the EnAudit service.
        /// </summary>
        public static EnAuditOptions GetEnAuditOptions()
        {
            string file = DbUtils.GetProgramPath() + "\\cfg\\enaudit.json";
            EnAuditOptions options = new EnAuditOptions();
            // When the file exists, its JSON replaces the default options; without the file the
            // defaults go straight to the URL check.
            if (System.IO.File.Exists(file))
            {
                options = Newtonsoft.Json.JsonConvert.DeserializeObject<EnAuditOptions>(System.IO.File.ReadAllText(file));
            }
            // A blank URL raises RsaException, which Get turns into a 500.
            if (string.IsNullOrWhiteSpace(options.EnAuditUrl))
                throw new RsaException("L'url API di EnAudit non è presente nel file di configurazione");
            return options;
        }
    }
}
