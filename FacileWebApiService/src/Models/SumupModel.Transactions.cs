using System;
using System.Collections.Generic;

namespace FacileWebApiService.Models
{
    public class SumupCard
    {
        /// <summary>
        /// Kept as a string, so leading zeros in the digits are not lost.
        /// </summary>
        public string? last_4_digits { get; set; }
        public string? payment_account_reference { get; set; }
        public string? type { get; set; }
    }

    public class SumupProduct
    {
        public string? name { get; set; }
        /// <summary>
        /// All amounts are nullable, so a field missing from the JSON stays null instead of
        /// becoming 0.
        /// </summary>
        public double? price { get; set; }
        public double? vat_rate { get; set; }
        public double? single_vat_amount { get; set; }
        public double? price_with_vat { get; set; }
        public double? vat_amount { get; set; }
        public int? quantity { get; set; }
        public double? total_price { get; set; }
        public double? total_with_vat { get; set; }
    }

    // Event
    public class SumupTransactionEvent
    {
        /// <summary>
        /// Non-nullable, so a missing id deserializes as 0.
        /// </summary>
        public long id { get; set; }
        public string? event_type { get; set; }
        public string? status { get; set; }
        public double? amount { get; set; }
        public string? due_date { get; set; }
        public string? date { get; set; }
        public int? installment_number { get; set; }
        /// <summary>
        /// Parsed into DateTime; a missing or null value stays null.
        /// </summary>
        public DateTime? timestamp { get; set; }
    }

    public class SumupEvent
    {
        public long id { get; set; }
        public string? transaction_id { get; set; }
        public string? type { get; set; }
        public string? status { get; set; }
        public string? payout_reference { get; set; }
        /// <summary>
        /// Unlike the other amounts, this one is not nullable, so a missing amount reads as 0.
        /// </summary>
        public double amount { get; set; }
        public DateTime? timestamp { get; set; }
        public double? fee_amount { get; set; }
        public int? installment_number { get; set; }
        public double? deducted_amount { get; set; }
        public double? deducted_fee_amount { get; set; }
    }

    public class SumupLocation
    {
        public double? lat { get; set; }
        public double? lon { get; set; }
        public double? horizontal_accuracy { get; set; }
    }

    public class SumupGetTransactionResponse
    {
        /// <summary>
        /// Null when the response has no items field, so check it before iterating.
        /// </summary>
        public List<SumupTransactionResponse>? items { get; set; }
    }

    public class SumupTransactionBody
    {
        /// <summary>
        /// The only field sent in the body, so the JSON carries just the amount.
        /// </summary>
        public double amount { get; set; }
    }


    /*
         * https://developer.sumup.com/docs/online-payments/checkouts/process-checkout/#http-errors
         * Status	Code
           400	INVALID_REQUEST_DATA
           401	UNAUTHORIZED
           402	INSUFFICIENT_FUNDS
           403	PERMISSION_DENIED
           403	REQUEST_NOT_ALLOWED
           403	REQUEST_BLOCKED
           404	NOT_FOUND
           406	CHANNEL_NOT_CONFIGURED
           409	CHECKOUT_ALREADY_PROCESSED
           409	TERMINAL_UNREACHABLE
           409	TERMINAL_BUSY
           400	MISSING_DESCRIPTION
           400	INVALID_AMOUNT
           409	CHECKOUT_DETAILS_NOT_VALIDATED
           424	TRANSACTION_FAILED
           424	TRANSACTION_REVERSED
           500	SERVER_ERROR
         */
    public class SumupErrorResponse
    {
        // HTTP 400, INVALID_REQUEST_DATARequest parameters failed validation. Amount value below minimum.
        // HTTP 400, INVALID_REQUEST_DATA Request parameters failed validation. Amount cannot be negative.
        // HTTP 401, UNAUTHORIZED The user is not authorized to make the request.(Invalid token)
        // HTTP 402, INSUFFICIENT_FUNDS The merchant has not enough balance to fulfill the transaction.
        // HTTP 403, PERMISSION_DENIED It is possible to use only one of two identifiers: merchant_code or pay_to_email.
        // HTTP 403, PERMISSION_DENIED It is not possible to use neither merchant_code nor pay_to_email.
        // HTTP 403, REQUEST_NOT_ALLOWED When user profile was not found.
        // HTTP 403, REQUEST_BLOCKED The merchant has been blocked due to illegal or inappropriate sales.
        // HTTP 404, NOT_FOUND The merchant was not found(404)
        // HTTP 404, NOT_FOUND Checkout with the given ID was not found."
        // HTTP 404, NOT_FOUND Client with the given ID was not found."
        // HTTP 404, NOT_FOUND Transaction with the given ID was not found."
        // HTTP 406, CHANNEL_NOT_CONFIGURED The merchant has no email-profile created.
        // HTTP 409, CHECKOUT_ALREADY_PROCESSED The resource state forbids the request.
        // HTTP 409, TERMINAL_UNREACHABLE
        // HTTP 409, TERMINAL_BUSY
        // HTTP 400, MISSING_DESCRIPTION
        // HTTP 400, INVALID_AMOUNT
        // HTTP 409, CHECKOUT_DETAILS_NOT_VALIDATED
        // HTTP 424, TRANSACTION_FAILED
        // HTTP 424, TRANSACTION_REVERSED
        // HTTP 500, SERVER_ERROR
        public string? message { get; set; }
        /// <summary>
        /// Names the request field that failed validation when the error concerns one field;
        /// otherwise it may be absent.
        /// </summary>
        public string? param { get; set; }
        /// <summary>
        /// The code string, such as INVALID_AMOUNT, is more reliable to branch on than the HTTP
        /// status, since several codes share one status.
        /// </summary>
        public string? error_code { get; set; }
    }


}
