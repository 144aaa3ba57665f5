/*
 * Request and response shapes for EFT POS terminals reached by IP address and TCP port.
 * EftPosOptions lists the configured terminals, EftPaymentBody carries a payment request, and the
 * other classes hold the payment, preauthorization, close, totals and error replies.
 */
using System.Collections.Generic;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// EftPos response options
    /// </summary>

    public class EftPosOptions
    {
        /// <summary>
        /// The list starts out empty, so until terminals are added, code that iterates it finds
        /// none rather than null.
        /// </summary>
        public List<EftPosOption> EftPos { get; set; } = new List<EftPosOption>();
    }

    public class EftPosOption
    {
        public short id { get; set; }
        public int type { get; set; }
        public string terminal_id { get; set; } = "";
        public string desc { get; set; } = "";
        public string ip_address { get; set; } = "";
        public int tcp_port { get; set; }
    }

    /// <summary>
    /// Payment body request 
    /// </summary>

    public class EftPaymentBody
    {
        public string cassa_id { get; set; }
        public string stan { get; set; }
        public string preauth_code { get; set; }
        public bool gt_additonal_data { get; set; }
        public bool is_card_inserted { get; set; }
        /// <summary>
        /// text_to_print defaults to an empty string, while the other strings stay null unless set;
        /// amount is a double.
        /// </summary>
        public string text_to_print { get; set; } = string.Empty;
        public short payment_type { get; set; }
        public double amount { get; set; }
        public bool extended_res { get; set; }
        public bool force_new_report { get; set; }
    }

    /// <summary>
    /// Payment response
    /// </summary>

    public class EftPaymentResponse
    {
        public string card_pan { get; set; }
        public string transaction_type { get; set; }
        public string auth_code { get; set; }
        public string transaction_date { get; set; }
        public string online_id { get; set; }
        public string acquirer_id { get; set; }
        public string stan { get; set; }
        /// <summary>
        /// Amounts, dates and exchange-rate values come back as strings rather than numbers;
        /// currency_exc is the only boolean in this class.
        /// </summary>
        public string amount { get; set; }
        public bool currency_exc{ get; set; }
        public string exc_rate { get; set; }
        public string exc_code { get; set; }
        public string exc_amount { get; set; }
        public string exc_precision { get; set; }
    }

    /// <summary>
    /// Preauth response
    /// </summary>

    public class EftPreauthResponse
    {
        public string preauth_code { get; set; }
        public string receipt { get; set; }
    }

    /// <summary>
    /// Close response
    /// </summary>

    public class EftCloseResponse
    {
        /// <summary>
        /// The close reply returns both pos_total and host_total as doubles, whereas the totals
        /// reply has only pos_total.
        /// </summary>
        public double pos_total { get; set; }
        public double host_total { get; set; }
    }

    /// <summary>
    /// Payment totals response
    /// </summary>

    public class EftTotalsResponse
    {
        public double pos_total { get; set; }
    }

    /// <summary>
    /// Payment error response
    /// </summary>

    public class EftPaymentErrorResponse
    {
        /// <summary>
        /// Unlike every other member in this file, message is a public field rather than an
        /// auto-property.
        /// </summary>
        public string message;
    }
}
