/*
 * Shapes for the SumUp payment service. SumupOptions adds a merchant code to the URL and token,
 * and SumupResponse describes a hosted checkout together with its transactions.
 * SumupGetReadersResponse lists card readers, and SumupReaderBody is a charge request with an
 * amount, card type and description. SumupCheckoutResponse wraps a client transaction id under
 * data, and SumupTransactionResponse gives the full detail of a transaction. The classes only hold
 * data and refer to each other by property type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// Sumup POS model
    /// </summary>

    public class SumupOptions
    {
        public string SumupUrl { get; set; } = "";
        public string SumupApiToken { get; set; } = "";
        public string SumupMerchantCode { get; set; } = "";
    }

    /// <summary>
    /// Sumup Payment Order Response
    /// </summary>

    public class SumupResponse
    {
        public string checkout_reference { get; set; }
        public double amount { get; set; }
        public string currency { get; set; }
        public string merchant_code { get; set; }
        public string description { get; set; }
        public string return_url { get; set; }
        public string id { get; set; }
        public string status { get; set; }
        public string hosted_checkout_url { get; set; }
        public DateTime date { get; set; }
        public DateTime valid_until { get; set; }
        public string customer_id { get; set; }
        public Mandate mandate { get; set; }
        /// <summary>
        /// transactions lists the payments recorded against the checkout, each with its own code,
        /// status and amounts.
        /// </summary>
        public List<Transaction> transactions { get; set; }
        public string transaction_code { get; set; }
        public string transaction_id { get; set; }
        public string merchant_name { get; set; }
        public string redirect_url { get; set; }
        public PaymentInstrument payment_instrument { get; set; }
    }

    public class Mandate
    {
        public string type { get; set; }
        public string status { get; set; }
        public string merchant_code { get; set; }
    }

    public class Transaction
    {
        public string id { get; set; }
        public string transaction_code { get; set; }
        public double amount { get; set; }
        public string currency { get; set; }
        public DateTime timestamp { get; set; }
        public string status { get; set; }
        public string payment_type { get; set; }
        /// <summary>
        /// In Transaction only installments_count is nullable, so a missing VAT or tip reads as 0
        /// here, whereas in SumupTransactionResponse it stays null.
        /// </summary>
        public int? installments_count { get; set; }
        public string merchant_code { get; set; }
        public double vat_amount { get; set; }
        public double tip_amount { get; set; }
        public string entry_mode { get; set; }
        public string auth_code { get; set; }
        public long internal_id { get; set; }
    }

    public class PaymentInstrument
    {
        public string token { get; set; }
    }

    /// <summary>
    /// Sumup Get Reader Response
    /// </summary>

    public class SumupGetReadersResponse
    {
        public List<SumupReaderResponse> items { get; set; }
    }

    public class SumupReaderResponse
    {
        public string id { get; set; }
        public string name { get; set; }
        public SumupDevice device { get; set; }
        public string status { get; set; }
        /// <summary>
        /// Reader timestamps are kept as strings, unlike the DateTime fields elsewhere in this
        /// file.
        /// </summary>
        public string created_at { get; set; }
        public string updated_at { get; set; }
    }

    public class SumupDevice
    {
        public string identifier { get; set; }
        public string model { get; set; }
    }

    /// <summary>
    /// Sumup charge body request
    /// </summary>

    public class SumupReaderBody
    {
        public double amount { get; set; }
        public string card_type { get; set; }
        public string desc { get; set; }
    }

    /// <summary>
    /// Sumup Payment Order Response
    /// </summary>

    public class SumupCheckoutResponse
    {
        /// <summary>
        /// client_transaction_id sits one level down under data and matches the field of the same
        /// name in SumupTransactionResponse.
        /// </summary>
        public SumupData data { get; set; }
    }

    /// <summary>
    /// Sumup Data object
    /// </summary>
    
    public class SumupData
    {
        public string client_transaction_id { get; set; }
    }

    /// <summary>
    /// Sumup Transaction Response
    /// </summary>

    public class SumupTransactionResponse
    {
        public string id { get; set; }
        public string client_transaction_id { get; set; }
        public string transaction_code { get; set; }
        public double amount { get; set; }
        public string currency { get; set; }
        public DateTime timestamp { get; set; }
        public string status { get; set; }
        public string payment_type { get; set; }
        public int? installments_count { get; set; }
        public string merchant_code { get; set; }
        /// <summary>
        /// Most optional numbers here are nullable, so an absent value stays null; amount and
        /// internal_id are not nullable and default to 0.
        /// </summary>
        public double? vat_amount { get; set; }
        public double? tip_amount { get; set; }
        public string entry_mode { get; set; }
        public string auth_code { get; set; }
        public long internal_id { get; set; }
        public string product_summary { get; set; }
        public double? payouts_total { get; set; }
        public double? payouts_received { get; set; }
        public string payout_plan { get; set; }
        public string username { get; set; }
        public double? lat { get; set; }
        public double? lon { get; set; }
        public double? horizontal_accuracy { get; set; }
        public string simple_payment_type { get; set; }
        public string verification_method { get; set; }
        /// <summary>
        /// card reuses the Card class declared with the Dojo models.
        /// </summary>
        public Card card { get; set; }
        public DateTime local_time { get; set; }
        public string payout_type { get; set; }
        public List<SumupProduct> products { get; set; }
        /// <summary>
        /// The vat_rates entries are nullable doubles, so the list can hold a null rate.
        /// </summary>
        public List<double?> vat_rates { get; set; }
        public List<SumupTransactionEvent> transaction_events { get; set; }
        public string simple_status { get; set; }
        public List<SumupLink> links { get; set; }
        public List<SumupEvent> events { get; set; }
        public SumupLocation location { get; set; }
        public bool? tax_enabled { get; set; }
    }

    public class SumupLink
    {
        public string href { get; set; }
        /// <summary>
        /// Each link carries its own amount limits next to href, rel and type.
        /// </summary>
        public double max_amount { get; set; }
        public double min_amount { get; set; }
        public string rel { get; set; }
        public string type { get; set; }
    }
}
