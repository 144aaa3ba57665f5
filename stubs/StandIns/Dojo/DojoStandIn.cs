// Stand-in for the Dojo API (cfg/dojo.json DojoUrl): payment intents (pay by link), terminals
// and terminal sessions. Intents stay unpaid (Created) and terminal sessions wait for the card
// (Initiated) until a test pays them through MarkPaid / CompleteSession or
// POST /_standin/paid/{intentId} and POST /_standin/session/{sessionId}/{status}.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using StandIns.Http;

namespace StandIns.Dojo
{
    /// <summary>
    /// Handle routes each request by its method and path segments over three in-memory stores:
    /// intents and sessions keyed by id, and the terminals built once in the constructor. Payment
    /// intent and terminal session ids come from one shared counter, so a session created right
    /// after the first intent gets ts_sandbox_000002. A session stays Initiated until SetSession
    /// changes it, and setting it to Captured also captures its linked intent through Pay, which
    /// only changes an intent still in Created. A new session for a terminal is refused while
    /// another session with the same terminal id is Initiated.
    /// </summary>
    public class DojoStandIn : HttpStandIn
    {
        private readonly string _apiKey;
        private readonly Dictionary<string, JObject> _intents = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _sessions = new Dictionary<string, JObject>();
        private readonly List<JObject> _terminals = new List<JObject>();
        private int _next = 1;

        public DojoStandIn(int port, string apiKey, params string[] terminalIds) : base("dojo", port)
        {
            _apiKey = apiKey;
            foreach (var tid in terminalIds)
                _terminals.Add(new JObject
                {
                    ["id"] = "tm_" + tid,
                    ["status"] = "Available",
                    ["properties"] = new JObject { ["tid"] = tid },
                    ["updatedAt"] = Iso(DateTime.UtcNow),
                });
        }

        /// <summary>A test's own call: the intent was paid by the customer.</summary>
        public bool MarkPaid(string intentId)
        {
            lock (this)
                return Pay(intentId);
        }

        /// <summary>A test's own call: the card on the terminal ended the session (Captured, Declined ...).</summary>
        public bool CompleteSession(string sessionId, string status)
        {
            lock (this)
                return SetSession(sessionId, status);
        }

        private bool Pay(string intentId)
        {
            if (!_intents.TryGetValue(intentId, out var intent) || (string)intent["status"] != "Created")
                return false;
            intent["status"] = "Captured";
            intent["updatedAt"] = Iso(DateTime.UtcNow);
            return true;
        }

        private bool SetSession(string sessionId, string status)
        {
            if (!_sessions.TryGetValue(sessionId, out var session))
                return false;
            session["status"] = status;
            session["updatedAt"] = Iso(DateTime.UtcNow);
            ((JArray)session["statusEvents"]).Add(new JObject { ["createdAt"] = Iso(DateTime.UtcNow), ["debugMessage"] = "", ["status"] = status });
            string intentId = (string)session["details"]["sale"]["paymentIntentId"];
            if (status == "Captured")
                Pay(intentId);
            return true;
        }

        private static StandInResponse Error(int status, string title, string detail, string instance) =>
            StandInResponse.Json(status, new JObject
            {
                ["type"] = "https://docs.dojo.tech/errors/" + status,
                ["title"] = title,
                ["status"] = status,
                ["detail"] = detail,
                ["instance"] = instance,
            });

        protected override StandInResponse Handle(StandInRequest request)
        {
            var seg = request.Segments();
            // The /_standin control routes are matched before the key and version checks, so a
            // test reaches them without credentials; the real Dojo API has no such routes.
            if (seg.Length >= 3 && seg[0] == "_standin" && request.Method == "POST")
            {
                if (seg[1] == "paid" && Pay(seg[2]))
                    return StandInResponse.Json(200, new { paid = seg[2] });
                if (seg[1] == "session" && seg.Length == 4 && SetSession(seg[2], seg[3]))
                    return StandInResponse.Json(200, new { session = seg[2], status = seg[3] });
                return Error(404, "Not Found", "unknown intent or session", request.Path);
            }

            if (request.Header("Authorization") != "Basic " + _apiKey)
                return Error(401, "Unauthorized", "Invalid API key", request.Path);
            if (string.IsNullOrEmpty(request.Header("version")))
                return Error(400, "Bad Request", "The version header is required", request.Path);

            // POST /payment-intents
            if (request.Method == "POST" && request.Path == "/payment-intents")
            {
                var body = request.Json() as JObject;
                var amount = body?["amount"] as JObject;
                if (amount == null || amount["value"] == null)
                    return Error(400, "Bad Request", "amount.value is required", request.Path);
                long value = MinorUnits(amount["value"]);
                if (value <= 0)
                    return Error(400, "Bad Request", "amount.value must be greater than 0", request.Path);
                string id = "pi_sandbox_" + (_next++).ToString("D6");
                DateTime now = DateTime.UtcNow;
                var money = new JObject { ["value"] = value, ["currency_code"] = (string)amount["currencyCode"] ?? "EUR" };
                var intent = new JObject
                {
                    ["id"] = id,
                    ["captureMode"] = (string)body["captureMode"] ?? "Auto",
                    ["cardHolderNotPresent"] = false,
                    ["clientSessionSecretExpirationDate"] = Iso(now.AddMinutes(30)),
                    ["status"] = "Created",
                    ["paymentMethods"] = new JArray("Card", "Wallet"),
                    ["amount"] = money,
                    ["totalAmount"] = money.DeepClone(),
                    ["refundedAmount"] = 0,
                    ["createdAt"] = Iso(now),
                    ["updatedAt"] = Iso(now),
                    ["reference"] = (string)body["reference"],
                    ["description"] = (string)body["description"],
                    ["itemLines"] = new JArray(),
                    ["taxLines"] = new JArray(),
                    ["paymentSource"] = "payment-links",
                    ["expireAt"] = Iso(now.AddDays(1)),
                    ["paymentEvents"] = new JArray(),
                    ["paymentLink"] = $"http://127.0.0.1:{Port}/pay/{id}",
                    ["terminalSessionHistory"] = new JArray(),
                };
                _intents[id] = intent;
                return StandInResponse.Json(200, intent);
            }

            // GET / DELETE /payment-intents/{id}
            if (seg.Length == 2 && seg[0] == "payment-intents" && (request.Method == "GET" || request.Method == "DELETE"))
            {
                if (!_intents.TryGetValue(seg[1], out var intent))
                    return Error(404, "Not Found", "Payment intent " + seg[1] + " not found", request.Path);
                if (request.Method == "DELETE")
                {
                    if ((string)intent["status"] != "Created")
                        return Error(409, "Conflict", "Payment intent is " + (string)intent["status"] + " and cannot be cancelled", request.Path);
                    intent["status"] = "Canceled";
                    intent["updatedAt"] = Iso(DateTime.UtcNow);
                }
                return StandInResponse.Json(200, intent);
            }

            // GET /terminals
            if (request.Method == "GET" && request.Path == "/terminals")
                return StandInResponse.Json(200, new JArray(_terminals.Select(t => t.DeepClone())));

            // POST /terminal-sessions
            if (request.Method == "POST" && request.Path == "/terminal-sessions")
            {
                var body = request.Json() as JObject;
                string terminalId = (string)body?["terminalId"];
                string intentId = (string)body?["details"]?["sale"]?["paymentIntentId"];
                if (!_terminals.Any(t => (string)t["id"] == terminalId || (string)t["properties"]["tid"] == terminalId))
                    return Error(404, "Not Found", "Terminal " + terminalId + " not found", request.Path);
                if (intentId == null || !_intents.TryGetValue(intentId, out var intent))
                    return Error(400, "Bad Request", "details.sale.paymentIntentId is not a payment intent", request.Path);
                if (_sessions.Values.Any(s => (string)s["terminalId"] == terminalId && (string)s["status"] == "Initiated"))
                    return Error(409, "Conflict", "Terminal " + terminalId + " is busy", request.Path);
                string id = "ts_sandbox_" + (_next++).ToString("D6");
                DateTime now = DateTime.UtcNow;
                var session = new JObject
                {
                    ["createdAt"] = Iso(now),
                    ["details"] = new JObject { ["sale"] = new JObject { ["paymentIntentId"] = intentId }, ["sessionType"] = (string)body["details"]["sessionType"] ?? "Sale" },
                    ["expireAt"] = Iso(now.AddMinutes(5)),
                    ["id"] = id,
                    ["notificationEvents"] = new JArray(),
                    ["status"] = "Initiated",
                    ["statusEvents"] = new JArray(new JObject { ["createdAt"] = Iso(now), ["debugMessage"] = "", ["status"] = "Initiated" }),
                    ["terminalId"] = terminalId,
                    ["updatedAt"] = Iso(now),
                };
                _sessions[id] = session;
                return StandInResponse.Json(200, session);
            }

            // GET /terminal-sessions/{id}: the session with the customer receipt of its state
            if (request.Method == "GET" && seg.Length == 2 && seg[0] == "terminal-sessions")
            {
                if (!_sessions.TryGetValue(seg[1], out var session))
                    return Error(404, "Not Found", "Terminal session " + seg[1] + " not found", request.Path);
                var answer = (JObject)session.DeepClone();
                answer["receipt"] = Receipt(session);
                return StandInResponse.Json(200, answer);
            }

            // PUT /terminal-sessions/{id}/cancel
            if (request.Method == "PUT" && seg.Length == 3 && seg[0] == "terminal-sessions" && seg[2] == "cancel")
            {
                if (!_sessions.TryGetValue(seg[1], out var session))
                    return Error(404, "Not Found", "Terminal session " + seg[1] + " not found", request.Path);
                if ((string)session["status"] != "Initiated")
                    return Error(409, "Conflict", "Terminal session is " + (string)session["status"] + " and cannot be cancelled", request.Path);
                SetSession(seg[1], "Canceled");
                return StandInResponse.Json(200, session);
            }

            return Error(404, "Not Found", "Unknown resource " + request.Method + " " + request.Path, request.Path);
        }

        private JObject Receipt(JObject session)
        {
            var intent = _intents[(string)session["details"]["sale"]["paymentIntentId"]];
            long value = (long)intent["amount"]["value"];
            JObject Line(string align, string text) => new JObject
            {
                ["lineType"] = "Text",
                ["text"] = new JObject { ["align"] = align, ["size"] = "Normal", ["emphasisBold"] = false, ["value"] = text },
            };
            return new JObject
            {
                ["lines"] = new JArray(
                    Line("AlignCenter", "DOJO STAND-IN"),
                    Line("AlignLeft", "TID " + (string)session["terminalId"]),
                    Line("AlignLeft", (string)session["details"]["sessionType"]),
                    Line("AlignRight", "EUR " + (value / 100) + "," + (value % 100).ToString("D2")),
                    Line("AlignCenter", ((string)session["status"]).ToUpperInvariant())),
            };
        }
    }
}
