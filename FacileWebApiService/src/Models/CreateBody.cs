using System;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// Satispay payment request: type is the flow (HOTP_AUTH, MATCH_CODE, REFUND), amount is in
    /// euro and is sent in cents; the link is sent by SMS or WhatsApp to phoneNumber and by email
    /// to email when they are set.
    /// </summary>
    public class CreateBody
    {
        public string type { get; set; } = "";
        public double amount { get; set; }
        public string token { get; set; } = "";
        public String phoneNumber { get; set; } = "";
        public string email { get; set; } = "";
        public Int16 tipoMsg { get; set; }
    }
}
