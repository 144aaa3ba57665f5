/*
 * Exposes a POST endpoint, reachable on two routes, that authenticates the caller and, on success,
 * returns a report result built by XmlProcess.ReadXml4Result. Any exception is logged, and the
 * result built so far is returned without being rethrown.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.ViewModel;
using Newtonsoft.Json;
using Serilog;

namespace FacileWebApiService.Controller.Rentri.Registri
{
    public partial class RegistroCarScaDbController : RsaApiController
    {
        private static string _codiceFiscale = string.Empty;

        /// <summary>
        /// Richiede dal db i dati del Registro Carichi e Scarichi
        /// </summary>
        /// <param name="_params"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("api/rentri/registro_car_sca_db")]
        [Route("api/formulari_e_registri/registro_car_sca_db")]
        public async Task<FacileJson<Reports>> Post(Dictionary<string, string> _params)
        {
            string xml = String.Empty;
            string numeroRegistro = String.Empty;
            string ragioneSociale = String.Empty;
            string usernameRentri = String.Empty;
            // Starts as a new, empty result, so that one is returned when authentication does not
            // succeed or an exception occurs.
            FacileJson<Reports> fJson = new FacileJson<Reports>();
            try
            {
                var controllerName = ControllerContext.ControllerDescriptor.ControllerName;
                // Reads the portal user from _params before authentication, because it later
                // replaces the authenticated user name.
                var utentePortale = GetRentriPortalUser(_params);
                EmitLog(RentriEventType.Rentri_Registro_Car_Sca_Db.ToString());
                var esito = await GetAuthenticatedUser(controllerName, _params, System.Reflection.MethodBase.GetCurrentMethod());
                // Saves the authenticated name before NomeUtente is overwritten with the portal
                // user.
                usernameRentri = esito.facileJson.Data.NomeUtente;
                esito.facileJson.Data.NomeUtente = utentePortale;
                // Only a Success status leads to reading a result; any other status returns the
                // empty one.
                if (esito.facileJson.ExecutionStatus == (int)ExecutionStatus.Success)
                {
                    fJson = XmlProcess.ReadXml4Result(xml);                    
                }
            }
            catch (Exception ex) { Log.Error(string.Format("Errore : {0}", ex.Message)); }
            return fJson;
        }
    }
}
