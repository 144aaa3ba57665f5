/*
 * Holds the Klarna settings (base URL and API token) and the JSON shapes exchanged with that
 * service. It covers the pay-by-link session reply with payment method categories, asset URLs and
 * a distribution result URL. It also covers the get and void replies and the error body. The
 * lowercase snake_case property names match the JSON field names directly, and the nullable
 * members allow for fields missing from a reply.
 */
using System;
using System.Collections.Generic;

namespace FacileWebApiService.Models
{
    public class KlarnaOptions
    {
        public string KlarnaUrl
        {
            get;
            set;
        } = "";
        public string KlarnaApiToken
        {
            get;
            set;
        } = "";
    }

    /// <summary>
    /// Every member is nullable, so callers must check session_id, status and the nested lists
    /// before use.
    /// </summary>
    public class KlarnaPayByLinkResponse
    {
        public string? session_id { get; set; }
        public List<PaymentMethodCategory>? payment_method_categories { get; set; }
        public Distribution? distribution { get; set; }
        public string? status { get; set; }
    }

    public class PaymentMethodCategory
    {
        public string? identifier { get; set; }
        public string? name { get; set; }
        public AssetUrls? asset_urls { get; set; }
    }

    public class AssetUrls
    {
        public string? descriptive { get; set; }
        public string? standard { get; set; }
    }

    public class Distribution
    {
        public string? result_url { get; set; }
    }



    /// <summary>
    /// Unlike the session reply, these fields default to empty strings, so they are never null
    /// after construction.
    /// </summary>
    public class KlarnaGetResponse
    {
        /*
            payment can be paid
        */
        public string payment_link { get; set; } = "";
        /*
			deprecated,
            paid or verification-required
        */
        public string status { get; set; } = "";
        /*
			deprecated,
            qr code
        */
        public string qr { get; set; } = "";
    }

    public class KlarnaVoidResponse
    {
        /*
            deprecated
        */
        public string token { get; set; } = "";
        /*
			deprecated
        */
        public string merchantReference { get; set; } = "";
        /*
			deprecated
        */
        public DateTime? voidedAt { get; set; }
    }

    // https://docs.klarna.com/api-reference/error-responses/
    public class KlarnaErrorResponse
    {
        /*
			Human-readable description of the error
        */
        public string? error_code { get; set; }
        /*
			Field with validation error
        */
        public List<string>? error_messages { get; set; }
        /*
			Description of error
        */
        public string? error_message { get; set; }
    }

}
