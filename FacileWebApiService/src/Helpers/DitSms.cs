namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// SMS provider of the company options (dit_sms_provider).
    /// </summary>
    public enum DitSmsProvider : short
    {
        SMS_PROVIDER_IT = 0
    }

    /// <summary>
    /// SMS gateway of the company options (dit_sms_gateway); ZallaDexSmS turns each into the
    /// provider's gateway code.
    /// </summary>
    public enum DitSmsGateway : short
    {
        SMS_GATEWAY_l = 0,
        SMS_GATEWAY_N = 1,
        SMS_GATEWAY_X = 2,
        SMS_GATEWAY_W = 3
    }
}
