/*
 * Data shapes for the Dojo card-payment service. DojoOptions carries the base URL and API token,
 * both empty by default, and the other classes hold responses for payments, terminal lists,
 * terminal payment sessions and errors. None of them has behaviour; nested objects are linked by
 * property type. For example, DojoResponse holds two Amount objects plus MerchantConfig, Config
 * and Metadata, and DojoTerminalPaymentRespose holds Details, StatusEvent entries and a
 * customerReceipt. The Card class declared here is also the card type used by
 * SumupTransactionResponse.
 */
using System;
using System.Collections.Generic;

namespace FacileWebApiService.Models
{
    public class DojoOptions
    {
        public string DojoUrl { get; set; } = "";
        public string DojoApiToken { get; set; } = "";
    }


    /// <summary>
    /// Dojo Payment Response
    /// </summary>

    public class DojoResponse
    {
        public string id { get; set; }
        public string captureMode { get; set; }
        public bool cardHolderNotPresent { get; set; }
        /// <summary>
        /// The DateTime properties here are non-nullable and have no initializer, so one that is
        /// never assigned keeps DateTime.MinValue.
        /// </summary>
        public DateTime clientSessionSecretExpirationDate { get; set; }
        public string status { get; set; }
        public List<string> paymentMethods { get; set; }
        /// <summary>
        /// amount and totalAmount share the Amount shape of an int value plus a currency code,
        /// while refundedAmount is a bare int with no currency of its own.
        /// </summary>
        public Amount amount { get; set; }
        public Amount totalAmount { get; set; }
        public int refundedAmount { get; set; }
        public DateTime createdAt { get; set; }
        public DateTime updatedAt { get; set; }
        public string reference { get; set; }
        public string description { get; set; }
        /// <summary>
        /// Item lines, tax lines, payment events and terminal history are typed as lists of object,
        /// so their entries have no modelled structure.
        /// </summary>
        public List<object> itemLines { get; set; }
        public List<object> taxLines { get; set; }
        public MerchantConfig merchantConfig { get; set; }
        public Config config { get; set; }
        public string paymentSource { get; set; }
        public DateTime expireAt { get; set; }
        public Metadata metadata { get; set; }
        public List<object> paymentEvents { get; set; }
        public string paymentLink { get; set; }
        public List<object> terminalSessionHistory { get; set; }
    }

    public class Amount
    {
        public int value { get; set; }
        public string currency_code { get; set; }
    }

    public class MerchantConfig
    {
        public SupportedPaymentMethods supported_payment_methods { get; set; }
    }

    public class SupportedPaymentMethods
    {
        public List<string> card_schemes { get; set; }
        public List<string> wallets { get; set; }
    }

    public class Config
    {
        public Branding branding { get; set; }
        public string trading_name { get; set; }
    }

    public class Branding
    {
    }

    public class Metadata
    {
        public string location_id { get; set; }
    }

    /// <summary>
    /// PaymentDetails and PaymentEvent both carry a transaction id, a time and an auth code;
    /// PaymentDetails nests a full Card, while PaymentEvent repeats the card fields flat.
    /// </summary>
    public class PaymentDetails
    {
        public string transaction_id { get; set; }
        public DateTime transaction_date_time { get; set; }
        public string message { get; set; }
        public string auth_code { get; set; }
        public Card card { get; set; }
        public string avs_result { get; set; }
    }

    public class Card
    {
        public string card_number { get; set; }
        public string card_name { get; set; }
        public string expiry_date { get; set; }
        public string card_type { get; set; }
        public string card_funding_type { get; set; }
        public string entry_mode { get; set; }
        public string verification_method { get; set; }
    }

    /// <summary>
    /// BillingAddress and Address have the same eight string fields; ShippingDetails wraps an
    /// Address together with a name.
    /// </summary>
    public class BillingAddress
    {
        public string address1 { get; set; }
        public string address2 { get; set; }
        public string address3 { get; set; }
        public string address4 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string postcode { get; set; }
        public string country_code { get; set; }
    }

    public class ShippingDetails
    {
        public string name { get; set; }
        public Address address { get; set; }
    }

    public class Address
    {
        public string address1 { get; set; }
        public string address2 { get; set; }
        public string address3 { get; set; }
        public string address4 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string postcode { get; set; }
        public string country_code { get; set; }
    }

    public class PaymentEvent
    {
        public string transaction_id { get; set; }
        public DateTime transaction_date_time { get; set; }
        public string event_type { get; set; }
        public string auth_code { get; set; }
        public string card_number { get; set; }
        public string expiry_date { get; set; }
        public string card_type { get; set; }
        public string cardholder_name { get; set; }
        public string payment_method_id { get; set; }
    }

    /// <summary>
    /// Dojo Terminals Response
    /// </summary>
    
    public class DojoTerminalsResponse
    {
        /// <summary>
        /// The terminal list arrives wrapped under data, and each DojoTerminal keeps its tid inside
        /// properties.
        /// </summary>
        public List<DojoTerminal> data { get; set; }
    }

    public class DojoTerminal
    {
        public string id { get; set; }
        public string status { get; set; }
        public DojoTerminalProperty properties { get; set; }
        public DateTime updatedAt { get; set; }
    }

    public class DojoTerminalProperty
    {
        public string tid { get; set; }
    }

    /// <summary>
    /// Dojo Terminal Payment Response
    /// </summary>

    public class DojoTerminalPaymentRespose
    {
        /// <summary>
        /// One terminal payment session. statusEvents holds the status history with debug messages,
        /// details.sale links to a payment intent, receipt is a list of formatted lines, and
        /// receiptString is a separate plain string.
        /// </summary>
        public DateTime createdAt { get; set; }
        public Details details { get; set; }
        public DateTime expireAt { get; set; }
        public string id { get; set; }
        public List<object> notificationEvents { get; set; }
        public string status { get; set; }
        public List<StatusEvent> statusEvents { get; set; }
        public string terminalId { get; set; }
        public customerReceipt receipt { get; set; }
        public DateTime updatedAt { get; set; }
        public string receiptString { get; set; }
    }

    public class Details
    {
        public Sale sale { get; set; }
        public string sessionType { get; set; }
    }

    public class Sale
    {
        public string paymentIntentId { get; set; }
    }

    public class StatusEvent
    {
        public DateTime createdAt { get; set; }
        public string debugMessage { get; set; }
        public string status { get; set; }
    }

    public class customerReceipt
    {
        public List<ReceiptLine> lines { get; set; }
    }

    /// <summary>
    /// Each receipt line has a type and a text block that gives the alignment, size, bold flag and
    /// value to print.
    /// </summary>
    public class ReceiptLine
    {
        public string lineType { get; set; }
        public ReceiptLineText text { get; set; }
    }

    public class ReceiptLineText
    {
        public string align { get; set; }
        public string size { get; set; }
        public bool emphasisBold { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Dojo Response Error types
    /// </summary>
    
    public class DojoErrorResponse
    {
        /// <summary>
        /// The error body has a type, a title, a numeric status, a detail and an instance, in the
        /// problem-details layout.
        /// </summary>
        public string type { get; set; }
        public string title { get; set; }
        public int status { get; set; }
        public string detail { get; set; }
        public string instance { get; set; }
    }
}
