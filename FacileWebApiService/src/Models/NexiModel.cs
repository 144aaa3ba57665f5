/*
 * Shapes for a Nexi payment-link service. NexiOptions holds the URL and token, both empty by
 * default; NexiResponse wraps the link details with a security token, and NexiErrorResponse holds
 * one error code and description.
 */
namespace FacileWebApiService.Models
{
    /// <summary>
    /// Nexi POS API
    /// </summary>

    public class NexiOptions
    {
        public string NexiUrl { get; set; } = "";
        public string NexiApiToken { get; set; } = "";
    }

    public class NexiResponse
    {
        public NexiPaymentLinkDetails paymentLink { get; set; }
        public string securityToken { get; set; }
    }

    public class NexiPaymentLinkDetails
    {
        public string amount { get; set; }
        public string expirationDate { get; set; }
        public string link { get; set; }
        public string linkId { get; set; }
        public string paidByOperationId { get; set; }
        public string status { get; set; }
    }

    public class NexiErrorResponse
    {
        /// <summary>
        /// errors is a single object, not a list.
        /// </summary>
        public NexiErrorType errors {get; set;}
    }

    public class NexiErrorType
    {
        public string code { get;set; }
        public string  description { get;set; }
    }
}
