// Stand-in for the PayPal REST API (cfg/paypal.json PaypalUrl): OAuth2 client-credentials tokens
// and Orders v2 (create, get, capture). An order stays CREATED (unpaid) until a test approves it
// as the payer would (Approve or POST /_standin/approve/{orderId}); only an approved order can be
// captured.
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using StandIns.Http;

namespace StandIns.Paypal
{
    /// <summary>
    /// Holds issued bearer tokens and orders per instance. The token route checks Basic client
    /// credentials and a client_credentials grant, every other API route needs a Bearer token this
    /// instance issued, and the /_standin/approve route skips both checks. Orders move from CREATED
    /// to APPROVED through ApproveLocked, which also attaches a fixed payer, then to COMPLETED on
    /// capture, and View returns a copy with links that fit the current status. Issued tokens stay
    /// valid for the life of the instance even though the reply states expires_in 32400, while real
    /// PayPal tokens expire.
    /// </summary>
    public class PaypalStandIn : HttpStandIn
    {
        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly Dictionary<string, JObject> _orders = new Dictionary<string, JObject>();
        private int _next = 1;

        public PaypalStandIn(int port, string clientId, string clientSecret) : base("paypal", port)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
        }

        public bool Approve(string orderId)
        {
            lock (this)
                return ApproveLocked(orderId);
        }

        private bool ApproveLocked(string orderId)
        {
            if (!_orders.TryGetValue(orderId, out var order) || (string)order["status"] != "CREATED")
                return false;
            order["status"] = "APPROVED";
            order["payment_source"] = new JObject
            {
                ["paypal"] = new JObject
                {
                    ["email_address"] = "buyer@example.invalid",
                    ["account_id"] = "STANDINBUYER1",
                    ["account_status"] = "VERIFIED",
                    ["name"] = new JObject { ["given_name"] = "Stand", ["surname"] = "In" },
                },
            };
            return true;
        }

        private static StandInResponse Error(int status, string name, string message, string issue = null) =>
            StandInResponse.Json(status, new JObject
            {
                ["name"] = name,
                ["message"] = message,
                ["debug_id"] = Guid.NewGuid().ToString("N").Substring(0, 13),
                ["details"] = issue == null ? new JArray() : new JArray(new JObject { ["issue"] = issue, ["description"] = message }),
                ["links"] = new JArray(new JObject { ["href"] = "https://developer.paypal.com/docs/api/orders/v2/#error-" + (issue ?? name), ["rel"] = "information_link", ["method"] = "GET" }),
            });

        private JArray Links(string id, string status)
        {
            string self = $"http://127.0.0.1:{Port}/v2/checkout/orders/{id}";
            var links = new JArray(new JObject { ["href"] = self, ["rel"] = "self", ["method"] = "GET" });
            if (status == "CREATED")
                links.Add(new JObject { ["href"] = $"http://127.0.0.1:{Port}/checkoutnow?token={id}", ["rel"] = "approve", ["method"] = "GET" });
            if (status == "APPROVED")
                links.Add(new JObject { ["href"] = self + "/capture", ["rel"] = "capture", ["method"] = "POST" });
            return links;
        }

        private JObject View(JObject order)
        {
            var view = (JObject)order.DeepClone();
            view["links"] = Links((string)order["id"], (string)order["status"]);
            return view;
        }

        protected override StandInResponse Handle(StandInRequest request)
        {
            var seg = request.Segments();
            if (seg.Length == 3 && seg[0] == "_standin" && seg[1] == "approve" && request.Method == "POST")
                return ApproveLocked(seg[2]) ? StandInResponse.Json(200, new { approved = seg[2] }) : Error(404, "RESOURCE_NOT_FOUND", "order not found or not CREATED");

            // POST /v1/oauth2/token
            if (request.Method == "POST" && request.Path == "/v1/oauth2/token")
            {
                string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_clientId + ":" + _clientSecret));
                if (request.Header("Authorization") != expected)
                    return StandInResponse.Json(401, new JObject { ["error"] = "invalid_client", ["error_description"] = "Client Authentication failed" });
                if (!request.Body.Contains("grant_type=client_credentials"))
                    return StandInResponse.Json(400, new JObject { ["error"] = "unsupported_grant_type", ["error_description"] = "Grant Type is NULL" });
                string token = "A21AA" + Guid.NewGuid().ToString("N");
                _tokens.Add(token);
                return StandInResponse.Json(200, new JObject
                {
                    ["scope"] = "https://uri.paypal.com/services/payments/payment",
                    ["access_token"] = token,
                    ["token_type"] = "Bearer",
                    ["app_id"] = "APP-STANDIN",
                    ["expires_in"] = 32400,
                    ["nonce"] = Iso(DateTime.UtcNow) + Guid.NewGuid().ToString("N").Substring(0, 8),
                });
            }

            string auth = request.Header("Authorization") ?? "";
            if (!auth.StartsWith("Bearer ") || !_tokens.Contains(auth.Substring(7)))
                return Error(401, "AUTHENTICATION_FAILURE", "Authentication failed due to invalid authentication credentials or a missing Authorization header.");

            // POST /v2/checkout/orders
            if (request.Method == "POST" && request.Path == "/v2/checkout/orders")
            {
                var body = request.Json() as JObject;
                string intent = (string)body?["intent"];
                if (intent != "CAPTURE" && intent != "AUTHORIZE")
                    return Error(400, "INVALID_REQUEST", "Request is not well-formed, syntactically incorrect, or violates schema.", "INVALID_PARAMETER_VALUE");
                var units = body["purchase_units"] as JArray;
                var amount = units != null && units.Count > 0 ? units[0]["amount"] as JObject : null;
                if (amount == null || !decimal.TryParse((string)amount["value"], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal value) || value <= 0)
                    return Error(422, "UNPROCESSABLE_ENTITY", "The requested action could not be performed, semantically incorrect, or failed business validation.", "AMOUNT_NOT_POSITIVE");
                string id = DateTime.UtcNow.ToString("yyMMdd") + "STANDIN" + (_next++).ToString("D5");
                var order = new JObject
                {
                    ["id"] = id,
                    ["intent"] = intent,
                    ["status"] = "CREATED",
                    ["purchase_units"] = units.DeepClone(),
                    ["create_time"] = Iso(DateTime.UtcNow),
                };
                _orders[id] = order;
                return StandInResponse.Json(201, new JObject { ["id"] = id, ["status"] = "CREATED", ["links"] = Links(id, "CREATED") });
            }

            // GET /v2/checkout/orders/{id} and POST /v2/checkout/orders/{id}/capture
            if (seg.Length >= 4 && seg[0] == "v2" && seg[1] == "checkout" && seg[2] == "orders")
            {
                if (!_orders.TryGetValue(seg[3], out var order))
                    return Error(404, "RESOURCE_NOT_FOUND", "The specified resource does not exist.", "INVALID_RESOURCE_ID");
                if (seg.Length == 4 && request.Method == "GET")
                    return StandInResponse.Json(200, View(order));
                if (seg.Length == 5 && seg[4] == "capture" && request.Method == "POST")
                {
                    string status = (string)order["status"];
                    if (status == "COMPLETED")
                        return Error(422, "UNPROCESSABLE_ENTITY", "The requested action could not be performed, semantically incorrect, or failed business validation.", "ORDER_ALREADY_CAPTURED");
                    if (status != "APPROVED")
                        return Error(422, "UNPROCESSABLE_ENTITY", "The requested action could not be performed, semantically incorrect, or failed business validation.", "ORDER_NOT_APPROVED");
                    order["status"] = "COMPLETED";
                    // The reply is the stored order with COMPLETED status and links. It carries no
                    // purchase_units payments.captures entries, which a real PayPal capture
                    // response includes.
                    return StandInResponse.Json(201, View(order));
                }
            }

            return Error(404, "RESOURCE_NOT_FOUND", "Unknown resource " + request.Method + " " + request.Path);
        }
    }
}
