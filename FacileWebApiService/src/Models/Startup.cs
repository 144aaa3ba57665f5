/*
 * Holds the service's startup settings: database connection, SMTP, file paths, external service
 * addresses and credentials, HTTP ports, logging switches, and default ditta, anno, deposito and
 * sezione values. Most string settings start as empty strings, so readers can use them without
 * null checks. RentriNumIscizione, RentriNumIscizioneSito, AppName and LogName have no initializer
 * and stay null until set.
 */
namespace FacileWebApiService.Models
{
    public class Startup
    {
        public string Host { get; set; } = "";
        public int DbPort { get; set; }
        /// <summary>
        /// DbType and DbPort are plain integers, so any meaning of their values lies with the code
        /// that reads them.
        /// </summary>
        public int DbType { get; set; }
        public string Archivio { get; set; } = "";
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
        public string OdbcDriver { get; set; } = "";
        public string EmailTemplate { get; set; } = "";
        public string SmtpServer { get; set; } = "";
        public string SmtpUser { get; set; } = "";
        public string SmtpPassword { get; set; } = "";
        public string Registro { get; set; } = "";
        public string SmsText { get; set; } = "";
        public string ReportPath { get; set; } = "";
        public string TemplatePath { get; set; } = "";
        public string EsitiFaePath { get; set; } = "";
        public string AutofattureFaePath { get; set; } = "";
        public string QrCodePath { get; set; } = "";
        public string RentriCertPath { get; set; } = "";
        public string RentriCertFirmaPath { get; set; } = "";
        public string RentriCertPassword { get; set; } = "";
        public string RentriCertIssuer { get; set; } = "";
        public string RentriAud { get; set; } = "";
        public string RentriUrl { get; set; } = "";
        public string OpenApiKey { get; set; } = "";
        public string WhatsappApiToken { get; set; } = "";
        public string WhatsappNumberId { get; set; } = "";
        /// <summary>
        /// Addresses of the SMS gateway (ZallaDexSmS) and of the central login register (api/user,
        /// LoginDevUrl in developer mode).
        /// </summary>
        public string SmsUrl { get; set; } = "";
        public string LoginUrl { get; set; } = "";
        public string LoginDevUrl { get; set; } = "";
        /// <summary>
        /// Address of the messaging service the payment links' SMS and WhatsApp messages go to
        /// (api/messaggi/send) and its Basic credentials (base64 of user:password).
        /// </summary>
        public string MessaggiUrl { get; set; } = "";
        public string MessaggiAuth { get; set; } = "";

        /// <summary>
        /// Numeric and boolean settings from here on default to 0 and false unless assigned, so a
        /// missing port or switch reads as zero or off.
        /// </summary>
        public int          HttpPort { get; set; }
        public int          HttpsPort { get; set; }
        /// <summary>
        /// LogRequest, LogResponse and LogResponseBody are independent switches, each false unless
        /// explicitly set.
        /// </summary>
        public bool         LogRequest { get; set; }
        public bool         LogResponse { get; set; }
        public bool         LogResponseBody { get; set; }
        public int          SmtpPort { get; set; }
        public bool         SmtpSsl { get; set; }
        public int          Ditta { get; set; }
        public int          Anno { get; set; }
        public int          Deposito { get; set; }
        public int          Sezione { get; set; }
        public int          CacheUtenti { get; set; }
        public int          DurataToken { get; set; }
        public bool         UpdateScontrini { get; set; }
        public string       RentriNumIscizione { get; set; }
        public string       RentriNumIscizioneSito { get; set; }
        public bool         RentriProduttoreFirAuto { get; set; }
        public string       AppName { get; set; }
        public string       LogName { get; set; }
    }
}
