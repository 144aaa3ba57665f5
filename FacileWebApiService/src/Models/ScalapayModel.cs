/*
 * Holds the Scalapay settings (base URL, API token, merchant id) and the request and reply shapes
 * for two flows, pay-by-link and QR code. Each flow has its own body and reply type, and shared
 * reply types report a status by token and a void. The error shape carries an error code and id, a
 * message and the HTTP status. All string members start as empty strings apart from those in the
 * error type.
 */
using System;

namespace FacileWebApiService.Models
{
    public class ScalapayOptions
    {
        public string ScalapayUrl
        {
            get;
            set;
        } = "";
        public string ScalapayApiToken
        {
            get;
            set;
        } = "";
        public string ScalapayMerchantId
        {
            get;
            set;
        } = "";
    }

    /// <summary>
    /// amount is a double, so callers formatting it for the service must handle rounding. tipoMsg
    /// is an Int16 passed through as is.
    /// </summary>
    public class PayByLinkBody
    {
        public double amount { get; set; }
        public String phoneNumber { get; set; } = "";
        public string token { get; set; } = "";
        public string email { get; set; } = "";
        public Int16 tipoMsg { get; set; }
    }

    public class PayByLinkResponse
    {
        public string token { get; set; } = "";
        public string checkoutUrl { get; set; } = "";
        /// <summary>
        /// expires is nullable and stays null when the reply carries no expiry.
        /// </summary>
        public DateTime? expires { get; set; }
    }

    public class QrcodeResponse
    {
        public string token { get; set; } = "";
        public string requestId { get; set; } = "";
        /*
         * APPROVED, DECLINED, EXPIRED
         */
        public string status { get; set; } = "";
    }

    public class QrCodeBody
    {
        public double amount { get; set; }
        public string qrcode { get; set; } = "";
        public string operatorId { get; set; } = "";
        public string orderId { get; set; } = "";
    }

    /// <summary>
    /// The status list in the comment above token describes status; IN_PROGRESS appears here but
    /// not in the QR code reply.
    /// </summary>
    public class GetScalaPayResponse
    {
        /*
         * APPROVED, IN_PROGRESS, DECLINED, EXPIRED
         */
        public string token { get; set; } = "";
        public string status { get; set; } = "";
    }

    public class VoidScalaPayResponse
    {
        public string token { get; set; } = "";
        public string merchantReference { get; set; } = "";
        public DateTime? voidedAt { get; set; }
    }
    public class ScalapayErrorResponse
    {
        /*
         * VALIDATION_ERROR hh mid:FrontOffice
         */        
        public string errorCode { get; set; }
        /// <summary>
        /// These members have no default value, unlike the rest of the file, so they can be null
        /// when the error body omits them.
        /// </summary>
        public string errorId { get; set; }
        public string message { get; set; }
        /*
         * 422
         */
         public int httpStatusCode { get; set; }
         /*
         * {
                "errorCode": "VALIDATION_ERROR",
                "errorId": "a40512fbc6453bbb",
                "httpStatusCode": 422,
                "message": "hh mid:FrontOffice"
            }
         */
    }

}
