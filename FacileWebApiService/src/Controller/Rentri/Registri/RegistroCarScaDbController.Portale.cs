// Stand-in for the RENTRI portal sign-in layer that RegistroCarScaDbController.Registro.cs calls (a
// sign-in service: not rebuilt). No portal user signs in here, so every request is answered as not
// authenticated and the action returns its empty result.
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using FacileWebApiService.Helpers;
using Serilog;

namespace FacileWebApiService.Helpers
{
    public enum ExecutionStatus { Success = 0, Failed = 1 }

    public enum RentriEventType { Rentri_Registro_Car_Sca_Db }

    public class PortalUser
    {
        public string NomeUtente { get; set; } = "";
    }

    public class PortalResult
    {
        public int ExecutionStatus { get; set; } = (int)Helpers.ExecutionStatus.Failed;
        public PortalUser Data { get; set; } = new PortalUser();
    }

    public class PortalAuthentication
    {
        public PortalResult facileJson { get; set; } = new PortalResult();
    }

    public static class XmlProcess
    {
        /// <summary>
        /// The register file as a report: its name and its text in base64; nothing for no text.
        /// </summary>
        public static FacileJson<Reports> ReadXml4Result(string xml)
        {
            var result = new FacileJson<Reports> { Data = new List<Reports>() };
            if (!string.IsNullOrWhiteSpace(xml))
            {
                result.Data.Add(new Reports { rep_name = "registro_car_sca.xml", rep_data = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(xml)) });
                result.RecordsTotal = 1;
            }
            return result;
        }
    }
}

namespace FacileWebApiService.Controller.Rentri.Registri
{
    public partial class RegistroCarScaDbController
    {
        private static string GetRentriPortalUser(Dictionary<string, string> parameters)
        {
            return parameters != null && parameters.TryGetValue("utente", out string user) ? user : "";
        }

        private static void EmitLog(string eventType)
        {
            Log.Information("RENTRI {Event}", eventType);
        }

        private static Task<PortalAuthentication> GetAuthenticatedUser(string controller, Dictionary<string, string> parameters, MethodBase method)
        {
            return Task.FromResult(new PortalAuthentication());
        }
    }
}
