using System.Collections.Generic;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// PayPal order (Orders v2) as returned by create, get and capture: the payer approves it at
    /// the link whose rel is "approve".
    /// </summary>
    public class PaypalPayByLinkResponse
    {
        public string id { get; set; }
        /*
            CREATED
            PAYER_ACTION_REQUIRED
            APPROVED
            COMPLETED
            VOIDED
        */
        public string status { get; set; }
        public PaymentSource payment_source { get; set; }
        public List<Link> links { get; set; }
    }

    /// <summary>
    /// The PayPal account that pays the order.
    /// </summary>
    public class Paypal
    {
        public string email_address { get; set; }
        public string account_id { get; set; }
        public string account_status { get; set; }
        public Name name { get; set; }
        public PhoneNumber phone_number { get; set; }
    }

    /// <summary>
    /// HATEOAS link of a PayPal answer.
    /// </summary>
    public class Link
    {
        public string href { get; set; }
        public string rel { get; set; }
        public string method { get; set; }
    }

    /// <summary>
    /// One entry of the details of a PayPal error.
    /// </summary>
    public class ErrorDetail
    {
        public string field { get; set; }
        public string value { get; set; }
        public string location { get; set; }
        public string issue { get; set; }
        public string description { get; set; }
    }
}
