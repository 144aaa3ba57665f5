/*
 * Sends an SMS to a mobile number through an HTTP gateway, taking the URL, login, password, sender
 * and gateway type from configuration. SendMessage returns false only when the request is
 * unsuccessful or throws. It returns true without sending when SMS for new customers is off, a
 * different provider is chosen, login or password is blank, or the number is not an Italian
 * mobile.
 */
using RestSharp;
using System;
using System.Threading.Tasks;

namespace FacileWebApiService.Helpers
{
    class ZallaDexSmS
    {
        public async Task<bool> SendMessage(string number, string text)
        {
            bool sended = true;

            if (!DbUtils.GetImpoOptions().dit_send_sms_nuovi_cli)
            {
                return true;
            }

            if (DbUtils.GetImpoOptions().dit_sms_provider != (short)DitSmsProvider.SMS_PROVIDER_IT)
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(GetLogin()))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(GetPassword()))
            {
                return true;
            }

            string _number = number;

            // Verifico se è un numero di cellulare nazionale
            if (!number.StartsWith("+39"))
            {
                // Numbers without +39 get it added in front; for example, 3331234567 becomes
                // +393331234567.
                _number = "+39";
                _number += number;
            }

            // Only numbers starting with +393 are sent. Others, such as +3902 landlines, are
            // skipped and reported as success.
            if (!_number.StartsWith("+393"))
            {
                return true;
            }
            try
            {
                var client = new RestClient(DbUtils.GetStartupOptions().SmsUrl);

                var request = new RestRequest("/script/sendsms.php", Method.Get);

                request.AddParameter("Login", GetLogin(), true);
                request.AddParameter("Password", GetPassword(), true);
                request.AddParameter("Mittente", GetSender(), true);
                request.AddParameter("Destinatario", _number, true);
                request.AddParameter("GatewayUtente", GetGateway(), true);
                request.AddParameter("Testo", text, true);

                // The request is built as GET but sent as POST, so RestSharp puts these parameters
                // in the form body.
                request.Method = Method.Post;

                var response = await client.ExecuteAsync(request);

                if (!response.IsSuccessful)
                {
                    sended = false;
                }
            }
            catch (Exception)
            {
                sended = false;
            }

            return sended;
        }

        private string GetLogin()
        {
            return DbUtils.GetImpoOptions().dit_sms_server;
        }

        private string GetPassword()
        {
            return DbUtils.GetImpoOptions().dit_sms_password;
        }

        private string GetSender()
        {
            return DbUtils.GetImpoOptions().dit_sms_sender;
        }

        /// <summary>
        /// Maps the configured gateway to the code the service expects. Any unlisted value falls
        /// back to 1, the same code as SMS_GATEWAY_X.
        /// </summary>
        private string GetGateway()
        {
            string _gateway = "1";

            switch (DbUtils.GetImpoOptions().dit_sms_gateway)
            {
                case (short)DitSmsGateway.SMS_GATEWAY_l:
                    _gateway = "3";
                    break;

                case (short)DitSmsGateway.SMS_GATEWAY_N:
                    _gateway = "0";
                    break;

                case (short)DitSmsGateway.SMS_GATEWAY_X:
                    _gateway = "1";
                    break;

                case (short)DitSmsGateway.SMS_GATEWAY_W:
                    _gateway = "5";
                    break;
                default:
                    break;
            }

            return _gateway;
        }
    }
}
