using System;
using System.Collections.Generic;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// Defaults to empty strings, so a setting missing from the configuration reads as "" rather
    /// than null.
    /// </summary>
    public class PaypalOptions
    {
        public string PaypalUrl
        {
            get;
            set;
        } = "";
        public string PaypalClientId
        {
            get;
            set;
        } = "";
        public string PaypalClientSecret
        {
            get;
            set;
        } = "";
    }

    public class PaymentSource
    {
        public Paypal paypal { get; set; }
    }

    public class Name
    {
        public string given_name { get; set; }
        public string surname { get; set; }
    }

    public class PhoneNumber
    {
        public string national_number { get; set; }
    }

    public class StoredCredential
    {
        public string payment_initiator { get; set; }
        public string usage { get; set; }
        public string usage_pattern { get; set; }
    }

    public class PaypalAmount
    {
        public string currency_code { get; set; }
        /// <summary>
        /// A string, so the decimal amount travels exactly as written with no floating-point
        /// rounding.
        /// </summary>
        public string value { get; set; }
    }

    public class Payee
    {
        public string email_address { get; set; }
        public string merchant_id { get; set; }
    }

    public class Shipping
    {
        public FullName name { get; set; }
        public Address address { get; set; }
    }

    public class FullName
    {
        public string full_name { get; set; }
    }

    public class Payments
    {
        public List<Authorization> authorizations { get; set; }
    }

    public class Authorization
    {
        public string status { get; set; }
        public string id { get; set; }
        public Amount amount { get; set; }
        public SellerProtection seller_protection { get; set; }
        /// <summary>
        /// These times are non-nullable, so a missing value deserializes as DateTime.MinValue, not
        /// null.
        /// </summary>
        public DateTime expiration_time { get; set; }
        public List<Link> links { get; set; }
        public DateTime create_time { get; set; }
        public DateTime update_time { get; set; }
    }

    public class SellerProtection
    {
        public string status { get; set; }
        /// <summary>
        /// Null when the response omits the list, so check it before iterating.
        /// </summary>
        public List<string> dispute_categories { get; set; }
    }

    public class Phone
    {
        public PhoneNumber phone_number { get; set; }
    }


    public class PaypalGetResponse
    {
        /*
            PAYER_ACTION_REQUIRED
            COMPLETED
            SAVED
        */
        public string payment_link { get; set; } = "";
        /*
            COMPLETED
            PAYER_ACTION_REQUIRED
            VOIDED
        */
        public string status { get; set; } = "";
        /// <summary>
        /// Defaults to "", so a response with no QR still serializes as a string.
        /// </summary>
        public string qr { get; set; } = "";
    }

    public class PaypalVoidResponse
    {
        public string token { get; set; } = "";
        public string merchantReference { get; set; } = "";
        /// <summary>
        /// Null until a void time is known.
        /// </summary>
        public DateTime? voidedAt { get; set; }
    }

    // https://developer.paypal.com/docs/api/orders/v2/#error
    public class PaypalErrorResponse
    {
        // The error name. For handling errors, programmatically use the issue field.
        // Example: VALIDATION_ERROR
        public string name { get; set; }
        // An array of additional details about the error.
        public List<ErrorDetail> details { get; set; }
        // A human-readable description of the error.
        // This field is intended for the developer to understand the error and is not intended for display in the UI.
        // Example: The requested resource could not be found.
        public string message { get; set; }
        // The PayPal internal ID. Used for correlation purposes.
        public string debug_id { get; set; }
        // An array of HATEOAS links related to this error. 
        // Specifically, to a support page that explains the error.”
        public List<Link> links { get; set; }
    }
}
