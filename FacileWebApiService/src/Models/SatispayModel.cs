using System;
using System.Collections.Generic;

namespace FacileWebApiService.Models
{
   
    /// <summary>
    /// Empty-string defaults, so missing configuration reads as "" rather than null.
    /// </summary>
    public class SatispayOptions
    {
        public string SatispayUrl
        {
            get;
            set;
        } = "";
        public string SatispayKeyId
        {
            get;
            set;
        } = "";
        public string SatispayPrivateKey
        {
            get;
            set;
        } = "";
    }

    public class UpdateBody
    {
        /// <summary>
        /// The action requested for an existing payment. The provider rejects transitions the
        /// payment's current state does not allow.
        /// </summary>
        public string action { get; set; } = "";
    }
    public class SatispayGetAllResponse
    {
        /// <summary>
        /// True when more results exist beyond this page.
        /// </summary>
        public bool has_more { get; set; }
        /// <summary>
        /// Initialized, so code can iterate over it even when the response omits data. An explicit
        /// null in the JSON still sets it to null.
        /// </summary>
        public List<SatispayResponse> data { get; set; } = new List<SatispayResponse>(); // Inizializzato
    }

    public class SatispayResponse
    {
        public string? id { get; set; }
        public string? code_identifier { get; set; }
        public string? type { get; set; }
        /// <summary>
        /// An integer, so the amount carries no floating-point rounding.
        /// </summary>
        public int amount_unit { get; set; }
        public string? currency { get; set; }
        public string? status { get; set; }
        public bool expired { get; set; }
        /// <summary>
        /// Typed as object because the content is arbitrary JSON; the deserializer decides the
        /// runtime type.
        /// </summary>
        public object? metadata { get; set; } // here cannot be specified any type
        public Party? sender { get; set; }
        public Receiver? receiver { get; set; }
        /// <summary>
        /// Non-nullable, so a missing date reads as DateTime.MinValue.
        /// </summary>
        public DateTime insert_date { get; set; }
        public DateTime expire_date { get; set; }
        public string? flow { get; set; }
        public string? redirect_url { get; set; }
    }

    public class Party
    {
        public string? id { get; set; }
        public string? type { get; set; }
        public string? name { get; set; }
    }

    public class Receiver
    {
        public string? id { get; set; }
        public string? type { get; set; }
    }

    public class SatispayErrorResponse
    {
        /*
        c/197616953/payments
        {
            "code": 1616,
            "wlt": "INVALID_ACTION",
            "message": "modify: expired -> expired is a valid Action, but transition from expired via modify is not allowed"
        }
        https://authservices.satispay.com/g_business/v1/payments/16732ca7-927d-4bb4-967b-e69fb4fa5a30
        {
            "code": 1604,
            "wlt": "APIresource_not_found",
            "message": "Requested Payment not found"
        }
        https://authservices.satispay.com/g_business/v1/payments/16732ca7-927d-4bb4-967b-e69fb4fa5a30
        {
            "code": 1901,
            "wlt": "INIT_AUTHENTICATION_FAILURE",
            "message": "unable to init authentication: check apt_key2 credentials, and enable NoOp to skip authentication requests"
        }
        */
        public int code { get; set; }

        /// <summary>
        /// wlt holds a symbolic name beside the numeric code, as the samples show.
        /// </summary>
        public string wlt { get; set; } = "";
        public string message { get; set; } = "";
    }
}
