/*
 * Shapes for talking to Ingenico POS terminals through a service at PosIngenicoUrl: version,
 * terminal list and status replies, a payment request body, and payment and totals replies. Every
 * reply carries a success flag next to the terminal's own result fields. Apart from the lists and
 * those flags, every value is a string, including amounts, ports and times.
 */
using System;
using System.Collections.Generic;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// Pos Ingenico
    /// </summary>
    
    public class PosIngenicoOptions
    {
        public string PosIngenicoUrl { get; set; } = "";
    }

    public class PosIngenicoVersionResponse
    {
        public string EcrVersion { get; set; }
        public bool success { get; set; }
    }

    public class PosIngenicGetResponse
    {
        /// <summary>
        /// posList holds one entry per terminal; each PosIngenico carries a PosId and TerminalId
        /// matching the fields of PosIgenicoPaymentBody, plus its address, port, MAC and scan time.
        /// </summary>
        public List<PosIngenico> posList { get; set; }
        public bool success { get; set; }
    }

    public class PosIngenicStatusResponse
    {
        public string Action { get; set; }
        public string TerminalId { get; set; }
        public string PosTime { get; set; }
        public string PosStatus { get; set; }
        public string TextStatus { get; set; }
        public List<string> SwRelease { get; set; }
        public string LicenseTerminalId { get; set; }
        public string LicenseCustomer { get; set; }
        public string ActLicenseExpireDateion { get; set; }
        public string ActionResult { get; set; }
        public bool success { get; set; }
    }

    public class PosIngenico
    {
        public string PosId { get; set; }
        public string TerminalId { get; set; }
        public string ScanTime { get; set; }
        public string PosStatus { get; set; }
        public string PosIpAddr { get; set; }
        public string PosPort { get; set; }
        public string MacAddr { get; set; }
    }

    public class PosIgenicoPaymentBody
    {
        /// <summary>
        /// Every field is a string, so Amount travels as text; the reversal, preauthorization and
        /// authorization fields sit in the same body as the basic payment fields.
        /// </summary>
        public string PosId { get; set; }
        public string TerminalId { get; set; }
        public string Amount { get; set; }
        public string EcrId { get; set; }
        public string Stan { get; set; }
        public string PreAuthorizationCode { get; set; }
        public string ReversalType { get; set; }
        public string ReversalDate { get; set; }
        public string ReversalCard{ get; set; }
        public string AcquirerId { get; set; }
        public string AuthorizationCode { get; set; }
        public string ContractCode { get; set; }
        public string PrintReceipt { get; set; }
    }

    public class PosIngenicoPaymentResponse
    {
        public string Action { get; set; }
        public string TerminalId { get; set; }
        /// <summary>
        /// TransactionResult, ActionCode and ActionResult report the outcome next to success;
        /// Receipt holds the receipt text, and the License fields describe the terminal licence.
        /// </summary>
        public string TransactionResult { get; set; }
        public string CardPAN { get; set; }
        public string TransactionType { get; set; }
        public string AuthorizationCode { get; set; }
        public string PreAuthorizationCode { get; set; }
        public string TransactionTime { get; set; }
        public string Ampunt { get; set; }
        public string ActionCode { get; set; }
        public string CardType { get; set; }
        public string AcquirerId { get; set; }
        public string Stan { get; set; }
        public string ProgressiveNumber { get; set; }
        public string ActionResult { get; set; }
        public string Receipt { get; set; }
        public string LicenseTerminalId { get; set; }
        public string LicenseCustomer { get; set; }
        public string LicenseExpireDate { get; set; }
        public bool success { get; set; }
    }

    public class PosIngenicoTotalsResponse
    {
        public string Action { get; set; }
        public string TerminalId { get; set; }
        public string TransactionResult { get; set; }
        /// <summary>
        /// PosTotal and HostTotal are strings here, unlike the double totals in EftCloseResponse;
        /// FailureReason accompanies a failed totals request.
        /// </summary>
        public string PosTotal { get; set; }
        public string HostTotal { get; set; }
        public string ActionCode { get; set; }
        public string ActionResult { get; set; }
        public string Receipt { get; set; }
        public string FailureReason { get; set; }
        public string LicenseTerminalId { get; set; }
        public string LicenseCustomer { get; set; }
        public string LicenseExpireDate { get; set; }
        public bool success { get; set; }
    }

}
