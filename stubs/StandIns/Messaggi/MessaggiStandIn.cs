// Stand-in for the messaging service that the payment links' SMS and WhatsApp messages go to
// (Startup.MessaggiUrl, POST /api/messaggi/send with the Basic credentials of
// Startup.MessaggiAuth): checks the credentials and keeps each message it takes (a MessaggiDb).
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using StandIns.Http;

namespace StandIns.Messaggi
{
    public class MessaggiStandIn : HttpStandIn
    {
        private readonly string _credentials;

        /// <summary>Messages taken, as sent (msg_tipo, msg_numtel, link, azienda, token ...).</summary>
        public List<JObject> Messages { get; } = new List<JObject>();

        public MessaggiStandIn(int port, string credentials) : base("messaggi", port)
        {
            _credentials = credentials;
        }

        protected override StandInResponse Handle(StandInRequest request)
        {
            if (request.Method != "POST" || request.Path != "/api/messaggi/send")
                return StandInResponse.Json(404, new { error = "unknown resource " + request.Method + " " + request.Path });
            if (string.IsNullOrEmpty(_credentials) || request.Header("Authorization") != "Basic " + _credentials)
                return StandInResponse.Json(401, new { error = "invalid credentials" });
            var msg = request.Json() as JObject;
            if (string.IsNullOrWhiteSpace((string)msg?["msg_numtel"]) || string.IsNullOrWhiteSpace((string)msg["link"]))
                return StandInResponse.Json(400, new { error = "msg_numtel and link are required" });
            Messages.Add(msg);
            msg["msg_codice"] = Messages.Count;
            return StandInResponse.Json(200, msg);
        }
    }
}
