// Stand-in for the Scalapay in-store API (cfg/scalapay.json ScalapayUrl): pay-by-link orders,
// QR-code (pre-approval code) orders, order status and void. A pay-by-link order stays
// IN_PROGRESS (unpaid) until a test approves it (MarkPaid or POST /_standin/paid/{token}); a
// pre-approval code is declined unless a test registered it (ApproveCode or
// POST /_standin/code/{code}).
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using StandIns.Http;

namespace StandIns.Scalapay
{
    public class ScalapayStandIn : HttpStandIn
    {
        private readonly string _apiKey;
        private readonly Dictionary<string, JObject> _orders = new Dictionary<string, JObject>();
        private readonly HashSet<string> _approvedCodes = new HashSet<string>();
        private int _next = 1;

        public ScalapayStandIn(int port, string apiKey) : base("scalapay", port)
        {
            _apiKey = apiKey;
        }

        public bool MarkPaid(string token)
        {
            lock (this)
                return Approve(token);
        }

        public void ApproveCode(string preApprovalCode)
        {
            lock (this)
                _approvedCodes.Add(preApprovalCode);
        }

        private bool Approve(string token)
        {
            if (!_orders.TryGetValue(token, out var o) || (string)o["status"] != "IN_PROGRESS")
                return false;
            o["status"] = "APPROVED";
            return true;
        }

        private static StandInResponse Error(int status, string code, string message) =>
            StandInResponse.Json(status, new JObject
            {
                ["errorCode"] = code,
                ["errorId"] = Guid.NewGuid().ToString("N").Substring(0, 16),
                ["httpStatusCode"] = status,
                ["message"] = message,
            });

        private static double? Amount(JObject body)
        {
            var total = body?["totalAmount"] as JObject;
            if (total == null || !double.TryParse((string)total["amount"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double a))
                return null;
            return a;
        }

        protected override StandInResponse Handle(StandInRequest request)
        {
            var seg = request.Segments();
            if (seg.Length == 3 && seg[0] == "_standin" && request.Method == "POST")
            {
                if (seg[1] == "paid")
                    return Approve(seg[2]) ? StandInResponse.Json(200, new { paid = seg[2] }) : Error(404, "NOT_FOUND", "order not found or not in progress");
                if (seg[1] == "code")
                {
                    _approvedCodes.Add(seg[2]);
                    return StandInResponse.Json(200, new { approved = seg[2] });
                }
            }

            if (request.Header("Authorization") != "Bearer " + _apiKey)
                return Error(401, "UNAUTHORIZED", "Invalid API key");

            // POST /v2/instore/paybylink/orders
            if (request.Method == "POST" && request.Path == "/v2/instore/paybylink/orders")
            {
                var body = request.Json() as JObject;
                double? amount = Amount(body);
                if (amount == null || amount < 5)
                    return Error(422, "VALIDATION_ERROR", "totalAmount.amount must be at least 5.00");
                var channels = body["extensions"]?["type"]?["link"]?["notification"]?["channels"] as JArray;
                if (channels == null || channels.Count == 0)
                    return Error(422, "VALIDATION_ERROR", "extensions.type.link.notification.channels must name sms or email");
                // Tokens come from one counter shared by both order kinds, so the first order gets
                // SP00000001 and the next SP00000002; Scalapay issues its own tokens.
                string token = "SP" + (_next++).ToString("D8");
                DateTime expires = DateTime.UtcNow.AddDays(1);
                _orders[token] = new JObject
                {
                    ["token"] = token,
                    ["status"] = "IN_PROGRESS",
                    ["amount"] = amount,
                    ["merchantReference"] = null,
                    ["kind"] = "paybylink",
                };
                return StandInResponse.Json(200, new JObject
                {
                    ["token"] = token,
                    ["checkoutUrl"] = $"http://127.0.0.1:{Port}/checkout/{token}",
                    ["expires"] = Iso(expires),
                });
            }

            // POST /v1/instore/orders (QR code / pre-approval code)
            if (request.Method == "POST" && request.Path == "/v1/instore/orders")
            {
                var body = request.Json() as JObject;
                double? amount = Amount(body);
                if (amount == null || amount < 5)
                    return Error(422, "VALIDATION_ERROR", "totalAmount.amount must be at least 5.00");
                string code = (string)body["preApprovalCode"];
                if (string.IsNullOrWhiteSpace(code))
                    return Error(422, "VALIDATION_ERROR", "preApprovalCode is required");
                if (string.IsNullOrWhiteSpace((string)body["merchantReference"]))
                    return Error(422, "VALIDATION_ERROR", "merchantReference is required");
                string token = "SP" + (_next++).ToString("D8");
                // Scalapay judges a pre-approval code itself; here a code is approved only if a
                // test registered it first, and Remove makes that registration good for one order
                // only.
                string status = _approvedCodes.Remove(code) ? "APPROVED" : "DECLINED";
                _orders[token] = new JObject
                {
                    ["token"] = token,
                    ["status"] = status,
                    ["amount"] = amount,
                    ["merchantReference"] = (string)body["merchantReference"],
                    ["kind"] = "instore",
                };
                return StandInResponse.Json(200, new JObject { ["token"] = token, ["requestId"] = (string)body["requestId"], ["status"] = status });
            }

            // GET /v1/instore/orders/{token}
            if (request.Method == "GET" && seg.Length == 4 && seg[0] == "v1" && seg[1] == "instore" && seg[2] == "orders")
            {
                if (!_orders.TryGetValue(seg[3], out var order))
                    return Error(404, "NOT_FOUND", "Order " + seg[3] + " not found");
                return StandInResponse.Json(200, new JObject { ["token"] = order["token"], ["status"] = order["status"] });
            }

            // POST /v2/instore/paybylink/orders/{token}/void
            if (request.Method == "POST" && seg.Length == 6 && seg[0] == "v2" && seg[2] == "paybylink" && seg[3] == "orders" && seg[5] == "void")
            {
                if (!_orders.TryGetValue(seg[4], out var order) || (string)order["kind"] != "paybylink")
                    return Error(404, "NOT_FOUND", "Order " + seg[4] + " not found");
                if ((string)order["status"] != "IN_PROGRESS")
                    return Error(422, "VALIDATION_ERROR", "Order is " + (string)order["status"] + " and cannot be voided");
                order["status"] = "VOIDED";
                return StandInResponse.Json(200, new JObject
                {
                    ["token"] = order["token"],
                    ["merchantReference"] = (string)order["merchantReference"] ?? "",
                    ["voidedAt"] = Iso(DateTime.UtcNow),
                });
            }

            return Error(404, "NOT_FOUND", "Unknown resource " + request.Method + " " + request.Path);
        }
    }
}
