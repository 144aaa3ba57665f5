namespace FacileWebApiService.Models
{
    /// <summary>
    /// EnAudit energy data service: base address (cfg\enaudit.json).
    /// </summary>
    public class EnAuditOptions
    {
        public string EnAuditUrl { get; set; } = "";
    }
}
