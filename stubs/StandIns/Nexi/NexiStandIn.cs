// Stand-in for the Nexi XPay pay-by-link API (cfg/nexi.json NexiUrl): creates links, reads them
// back and cancels them. A link stays unpaid (ACTIVE) until a test marks it paid through
// MarkPaid or POST /_standin/paid/{linkId}.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using StandIns.Http;

namespace StandIns.Nexi
{
    /// <summary>
    /// Keeps each created link as a JObject keyed by its linkId, numbered L00000001 onward per
    /// instance, and returns it wrapped with its security token. MarkPaid and the /_standin/paid
    /// route both go through MarkPaidLocked, and MarkPaid takes the same instance lock that Handle
    /// runs under. The control route is matched before the API key and Correlation-Id checks. Here
    /// a link stays ACTIVE past its expirationDate, whereas a real pay-by-link link lapses once
    /// that date passes.
    /// </summary>
    public class NexiStandIn : HttpStandIn
    {
        private readonly string _apiKey;
        private readonly Dictionary<string, JObject> _links = new Dictionary<string, JObject>();
        private int _next = 1;

        public NexiStandIn(int port, string apiKey) : base("nexi", port)
        {
            _apiKey = apiKey;
        }

        /// <summary>A test's own call: the payer paid the link.</summary>
        public bool MarkPaid(string linkId)
        {
            lock (this)
                return MarkPaidLocked(linkId);
        }

        private static StandInResponse Error(int status, string code, string description) =>
            StandInResponse.Json(status, new JObject { ["errors"] = new JObject { ["code"] = code, ["description"] = description } });

        private StandInResponse Link(JObject link) =>
            StandInResponse.Json(200, new JObject { ["paymentLink"] = link, ["securityToken"] = (string)link["securityToken"] });

        protected override StandInResponse Handle(StandInRequest request)
        {
            var seg = request.Segments();
            if (seg.Length == 3 && seg[0] == "_standin" && seg[1] == "paid" && request.Method == "POST")
                return MarkPaidLocked(seg[2]) ? StandInResponse.Json(200, new { paid = seg[2] }) : Error(404, "PS0404", "link not found or not active");

            if (request.Header("X-Api-Key") != _apiKey)
                return Error(401, "PS0401", "Invalid API key");
            if (string.IsNullOrEmpty(request.Header("Correlation-Id")))
                return Error(400, "PS0400", "Correlation-Id header missing");

            // POST /v2/orders/paybylink
            if (request.Method == "POST" && request.Path == "/v2/orders/paybylink")
            {
                var body = request.Json() as JObject;
                var order = body?["order"] as JObject;
                if (order == null || order["amount"] == null)
                    return Error(400, "PS0001", "order.amount is required");
                long amount = MinorUnits(order["amount"]);
                if (amount <= 0)
                    return Error(400, "PS0002", "order.amount must be greater than 0");
                string id = "L" + (_next++).ToString("D8");
                DateTime expires = DateTime.TryParse((string)body["expirationDate"], out var exp) ? exp : DateTime.Now.AddDays(1);
                var link = new JObject
                {
                    ["amount"] = amount.ToString(),
                    ["expirationDate"] = expires.ToString("yyyy-MM-dd'T'HH:mm:ss"),
                    ["link"] = $"http://127.0.0.1:{Port}/pay/{id}",
                    ["linkId"] = id,
                    ["paidByOperationId"] = null,
                    ["status"] = "ACTIVE",
                    ["orderId"] = (string)order["orderId"],
                    ["securityToken"] = Guid.NewGuid().ToString("N"),
                };
                _links[id] = link;
                return Link(link);
            }

            // GET /v1/orders/paybylink/{linkId}
            if (request.Method == "GET" && seg.Length == 4 && seg[0] == "v1" && seg[1] == "orders" && seg[2] == "paybylink")
            {
                if (!_links.TryGetValue(seg[3], out var link))
                    return Error(404, "PS0404", "Payment link not found");
                return Link(link);
            }

            // POST /v1/paybylink/{linkId}/cancels
            if (request.Method == "POST" && seg.Length == 4 && seg[0] == "v1" && seg[1] == "paybylink" && seg[3] == "cancels")
            {
                if (!_links.TryGetValue(seg[2], out var link))
                    return Error(404, "PS0404", "Payment link not found");
                if ((string)link["status"] != "ACTIVE")
                    return Error(400, "PS0409", "Payment link is " + (string)link["status"] + " and cannot be cancelled");
                link["status"] = "CANCELLED";
                return StandInResponse.Json(200, new JObject { ["linkId"] = seg[2], ["status"] = "CANCELLED" });
            }

            return Error(404, "PS0404", "Unknown resource " + request.Method + " " + request.Path);
        }

        private bool MarkPaidLocked(string linkId)
        {
            if (!_links.TryGetValue(linkId, out var link) || (string)link["status"] != "ACTIVE")
                return false;
            link["status"] = "PAID";
            link["paidByOperationId"] = "OP" + linkId;
            return true;
        }
    }
}
