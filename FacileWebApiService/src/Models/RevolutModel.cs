/*
 * Shapes for a Revolut order service: RevolutOptions holds the URL and token, RevolutResponse
 * describes an order, and RevolutErrorResponse holds a message, a code and a numeric timestamp.
 */
using System;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// Revolut POS model
    /// </summary>
    public class RevolutOptions
    {
        public string RevolutUrl { get; set; } = "";
        public string RevolutApiToken { get; set; } = "";
    }


    /// <summary>
    /// Revolut Payment Order Response
    /// </summary>
    public class RevolutResponse
    {
        public string id { get; set; }
        public string token { get; set; }
        public string type { get; set; }
        public string state { get; set; }
        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }
        /// <summary>
        /// amount and outstanding_amount are decimal, so both keep exact values rather than binary
        /// floating-point approximations.
        /// </summary>
        public decimal amount { get; set; }
        public string currency { get; set; }
        public decimal outstanding_amount { get; set; }
        public string capture_mode { get; set; }
        public string checkout_url { get; set; }
        public string enforce_challenge { get; set; }
    }


    /// <summary>
    /// Revolut Response Error types
    /// </summary>
    public class RevolutErrorResponse
    {
        public string message { get; set; }
        public string code { get; set; }
        public long timestamp { get; set; }
    }
}
