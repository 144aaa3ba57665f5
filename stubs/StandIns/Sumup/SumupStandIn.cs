// Stand-in for the SumUp API (cfg/sumup.json SumupUrl): hosted checkouts (pay by link), the
// merchant's card readers and their checkouts, and the transaction history. A checkout stays
// PENDING until a test pays it (MarkPaid or POST /_standin/paid/{checkoutId}); a card presented
// on a reader is declined (FAILED) unless a test lets the reader approve
// (ApproveReaderPayments or POST /_standin/approve/{readerId}); a successful transaction can be
// refunded.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using StandIns.Http;

namespace StandIns.Sumup
{
    public class SumupStandIn : HttpStandIn
    {
        private readonly string _apiKey;
        private readonly string _merchantCode;
        /// <summary>
        /// All checkouts, readers and transactions live only in this object's memory and are lost
        /// with it, unlike SumUp, which keeps them on its own servers.
        /// </summary>
        private readonly Dictionary<string, JObject> _checkouts = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _readers = new Dictionary<string, JObject>();
        private readonly HashSet<string> _approving = new HashSet<string>();
        private readonly List<JObject> _transactions = new List<JObject>();
        private int _next = 1;

        public SumupStandIn(int port, string apiKey, string merchantCode) : base("sumup", port)
        {
            _apiKey = apiKey;
            _merchantCode = merchantCode;
        }

        public bool MarkPaid(string checkoutId)
        {
            lock (this)
                return Pay(checkoutId);
        }

        public void ApproveReaderPayments(string readerId, bool approve = true)
        {
            lock (this)
            {
                if (approve) _approving.Add(readerId); else _approving.Remove(readerId);
            }
        }

        private bool Pay(string checkoutId)
        {
            if (!_checkouts.TryGetValue(checkoutId, out var checkout) || (string)checkout["status"] != "PENDING")
                return false;
            // The transaction is always recorded in EUR, whatever currency the checkout was
            // created with, whereas SumUp charges a checkout in its own currency.
            var tx = NewTransaction((double)checkout["amount"], "SUCCESSFUL", "ECOM", null);
            checkout["status"] = "PAID";
            checkout["transaction_code"] = tx["transaction_code"];
            checkout["transaction_id"] = tx["id"];
            ((JArray)checkout["transactions"]).Add(new JObject
            {
                ["id"] = tx["id"], ["transaction_code"] = tx["transaction_code"], ["amount"] = tx["amount"], ["currency"] = "EUR",
                ["timestamp"] = tx["timestamp"], ["status"] = "SUCCESSFUL", ["payment_type"] = "ECOM", ["installments_count"] = 1,
                ["merchant_code"] = _merchantCode, ["vat_amount"] = 0.0, ["tip_amount"] = 0.0, ["entry_mode"] = "CUSTOMER_ENTRY",
                ["auth_code"] = tx["auth_code"], ["internal_id"] = tx["internal_id"],
            });
            return true;
        }

        private JObject NewTransaction(double amount, string status, string paymentType, string clientTransactionId)
        {
            int n = _next++;
            DateTime now = DateTime.UtcNow;
            var tx = new JObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["client_transaction_id"] = clientTransactionId ?? Guid.NewGuid().ToString(),
                ["transaction_code"] = "TX" + n.ToString("D8"),
                ["amount"] = amount,
                ["currency"] = "EUR",
                ["timestamp"] = Iso(now),
                ["local_time"] = Iso(now),
                ["status"] = status,
                ["simple_status"] = status,
                ["payment_type"] = paymentType,
                ["installments_count"] = 1,
                ["merchant_code"] = _merchantCode,
                ["vat_amount"] = 0.0,
                ["tip_amount"] = 0.0,
                ["entry_mode"] = paymentType == "POS" ? "CHIP" : "CUSTOMER_ENTRY",
                ["auth_code"] = status == "SUCCESSFUL" ? (100000 + n).ToString() : null,
                ["internal_id"] = 1000000 + n,
                ["product_summary"] = "Stand-in sale",
                ["username"] = "standin@example.invalid",
                ["verification_method"] = "none",
                ["products"] = new JArray(),
                ["vat_rates"] = new JArray(),
                ["transaction_events"] = new JArray(),
                ["links"] = new JArray(),
                ["events"] = new JArray(),
                ["tax_enabled"] = false,
            };
            _transactions.Add(tx);
            return tx;
        }

        private static StandInResponse Error(int status, string code, string message, string param = null) =>
            StandInResponse.Json(status, new JObject { ["message"] = message, ["error_code"] = code, ["param"] = param });

        protected override StandInResponse Handle(StandInRequest request)
        {
            var seg = request.Segments();
            if (seg.Length == 3 && seg[0] == "_standin" && request.Method == "POST")
            {
                if (seg[1] == "paid")
                    return Pay(seg[2]) ? StandInResponse.Json(200, new { paid = seg[2] }) : Error(404, "NOT_FOUND", "Checkout not found or not pending");
                if (seg[1] == "approve")
                {
                    _approving.Add(seg[2]);
                    return StandInResponse.Json(200, new { approving = seg[2] });
                }
            }

            // The test routes above are matched before the Bearer key is checked, so they need no
            // Authorization header; SumUp itself has no such routes.
            if (request.Header("Authorization") != "Bearer " + _apiKey)
                return Error(401, "UNAUTHORIZED", "The user is not authorized to make the request.");

            // /v0.1/checkouts[/{id}]
            if (seg.Length >= 2 && seg[0] == "v0.1" && seg[1] == "checkouts")
            {
                if (seg.Length == 2 && request.Method == "POST")
                {
                    var body = request.Json() as JObject;
                    if (body?["amount"] == null || (double)body["amount"] <= 0)
                        return Error(400, "INVALID_AMOUNT", "Amount must be greater than 0", "amount");
                    if ((string)body["merchant_code"] != _merchantCode)
                        return Error(404, "NOT_FOUND", "The merchant was not found", "merchant_code");
                    string reference = (string)body["checkout_reference"];
                    if (string.IsNullOrEmpty(reference))
                        return Error(400, "INVALID_REQUEST_DATA", "checkout_reference is required", "checkout_reference");
                    if (_checkouts.Values.Any(c => (string)c["checkout_reference"] == reference))
                        return Error(409, "DUPLICATED_CHECKOUT", "Checkout with this checkout reference and pay to email already exists");
                    string id = Guid.NewGuid().ToString();
                    DateTime now = DateTime.UtcNow;
                    // merchant_name is fixed text here, where SumUp returns the merchant's own
                    // name.
                    var checkout = new JObject
                    {
                        ["checkout_reference"] = reference,
                        ["amount"] = Math.Round((double)body["amount"], 2),
                        ["currency"] = (string)body["currency"] ?? "EUR",
                        ["merchant_code"] = _merchantCode,
                        ["description"] = (string)body["description"],
                        ["id"] = id,
                        ["status"] = "PENDING",
                        ["hosted_checkout_url"] = $"http://127.0.0.1:{Port}/pay/{id}",
                        ["date"] = Iso(now),
                        ["valid_until"] = Iso(now.AddDays(1)),
                        ["merchant_name"] = "Stand-in merchant",
                        ["transactions"] = new JArray(),
                    };
                    _checkouts[id] = checkout;
                    return StandInResponse.Json(201, checkout);
                }
                if (seg.Length == 3 && (request.Method == "GET" || request.Method == "DELETE"))
                {
                    if (!_checkouts.TryGetValue(seg[2], out var checkout))
                        return Error(404, "NOT_FOUND", "Checkout with the given ID was not found.");
                    if (request.Method == "DELETE")
                    {
                        if ((string)checkout["status"] != "PENDING")
                            return Error(409, "CHECKOUT_ALREADY_PROCESSED", "The resource state forbids the request.");
                        checkout["status"] = "EXPIRED";
                    }
                    return StandInResponse.Json(200, checkout);
                }
            }

            // /v0.1/merchants/{code}/readers...
            if (seg.Length >= 4 && seg[0] == "v0.1" && seg[1] == "merchants" && seg[3] == "readers")
            {
                if (seg[2] != _merchantCode)
                    return Error(404, "NOT_FOUND", "The merchant was not found");
                if (seg.Length == 4 && request.Method == "GET")
                    return StandInResponse.Json(200, new JObject { ["items"] = new JArray(_readers.Values.Select(r => r.DeepClone())) });
                if (seg.Length == 4 && request.Method == "POST")
                {
                    var body = request.Json() as JObject;
                    string code = (string)body?["pairing_code"];
                    if (string.IsNullOrWhiteSpace(code) || code.Length < 8 || code.Length > 9)
                        return Error(400, "INVALID_REQUEST_DATA", "pairing_code must be 8 or 9 characters", "pairing_code");
                    // Any 8 or 9 character code pairs without a device, and the reader id is built
                    // from the code, so pairing the same code twice gives 409; SumUp pairs only a
                    // code shown on a real reader.
                    string id = "rdr_" + code.ToUpperInvariant();
                    if (_readers.ContainsKey(id))
                        return Error(409, "CONFLICT", "The reader is already paired");
                    string now = Iso(DateTime.UtcNow);
                    var reader = new JObject
                    {
                        ["id"] = id,
                        ["name"] = string.IsNullOrEmpty((string)body["name"]) ? "Reader " + code.ToUpperInvariant() : (string)body["name"],
                        ["device"] = new JObject { ["identifier"] = "SN" + code.ToUpperInvariant(), ["model"] = "solo" },
                        ["status"] = "paired",
                        ["created_at"] = now,
                        ["updated_at"] = now,
                    };
                    _readers[id] = reader;
                    return StandInResponse.Json(201, reader);
                }
                if (seg.Length >= 5 && !_readers.ContainsKey(seg[4]))
                    return Error(404, "NOT_FOUND", "Reader not found");
                if (seg.Length == 5)
                {
                    var reader = _readers[seg[4]];
                    if (request.Method == "GET")
                        return StandInResponse.Json(200, reader);
                    if (request.Method == "PATCH")
                    {
                        string name = (string)(request.Json() as JObject)?["name"];
                        if (string.IsNullOrWhiteSpace(name))
                            return Error(400, "INVALID_REQUEST_DATA", "name is required", "name");
                        reader["name"] = name;
                        reader["updated_at"] = Iso(DateTime.UtcNow);
                        return StandInResponse.Json(200, reader);
                    }
                    if (request.Method == "DELETE")
                    {
                        _readers.Remove(seg[4]);
                        return StandInResponse.Empty(200);
                    }
                }
                if (seg.Length == 6 && seg[5] == "checkout" && request.Method == "POST")
                {
                    var body = request.Json() as JObject;
                    var total = body?["total_amount"] as JObject;
                    if (total?["value"] == null || (double)total["value"] <= 0)
                        return Error(400, "INVALID_AMOUNT", "total_amount.value must be greater than 0", "total_amount");
                    int minor = (int?)total["minor_unit"] ?? 2;
                    double amount = Math.Round((double)total["value"] / Math.Pow(10, minor), 2);
                    string clientId = Guid.NewGuid().ToString();
                    NewTransaction(amount, _approving.Contains(seg[4]) ? "SUCCESSFUL" : "FAILED", "POS", clientId);
                    return StandInResponse.Json(201, new JObject { ["data"] = new JObject { ["client_transaction_id"] = clientId } });
                }
                // Terminate is accepted and changes nothing, unlike SumUp, where it stops the
                // checkout running on the reader.
                if (seg.Length == 6 && seg[5] == "terminate" && request.Method == "POST")
                    return StandInResponse.Empty(202);
            }

            // POST /v0.1/me/refund/{txn_id}: refunds a successful transaction (the amount, or all of it)
            if (seg.Length == 4 && seg[0] == "v0.1" && seg[1] == "me" && seg[2] == "refund" && request.Method == "POST")
            {
                var tx = _transactions.FirstOrDefault(t => (string)t["id"] == seg[3]);
                if (tx == null)
                    return Error(404, "NOT_FOUND", "Transaction with the given ID was not found.");
                if ((string)tx["simple_status"] != "SUCCESSFUL")
                    return Error(409, "CONFLICT", "The transaction is " + (string)tx["simple_status"] + " and cannot be refunded");
                double amount = (double?)(request.Json() as JObject)?["amount"] ?? (double)tx["amount"];
                if (amount <= 0 || amount > (double)tx["amount"] + 0.001)
                    return Error(400, "INVALID_AMOUNT", "The amount is not valid for this transaction", "amount");
                tx["simple_status"] = amount < (double)tx["amount"] - 0.001 ? "PARTIALLY_REFUNDED" : "REFUNDED";
                return StandInResponse.Empty(204);
            }

            // /v2.1/merchants/{code}/transaction/history and /transactions?client_transaction_id=
            if (seg.Length == 5 && seg[0] == "v2.1" && seg[1] == "merchants" && seg[3] == "transaction" && seg[4] == "history" && request.Method == "GET")
            {
                if (seg[2] != _merchantCode)
                    return Error(404, "NOT_FOUND", "The merchant was not found");
                return StandInResponse.Json(200, new JObject { ["items"] = new JArray(_transactions.Select(t => t.DeepClone())) });
            }
            if (seg.Length == 4 && seg[0] == "v2.1" && seg[1] == "merchants" && seg[3] == "transactions" && request.Method == "GET")
            {
                if (seg[2] != _merchantCode)
                    return Error(404, "NOT_FOUND", "The merchant was not found");
                request.Query.TryGetValue("client_transaction_id", out var clientId);
                request.Query.TryGetValue("id", out var txId);
                request.Query.TryGetValue("transaction_code", out var txCode);
                var tx = _transactions.FirstOrDefault(t => (clientId != null && (string)t["client_transaction_id"] == clientId)
                    || (txId != null && (string)t["id"] == txId) || (txCode != null && (string)t["transaction_code"] == txCode));
                if (tx == null)
                    return Error(404, "NOT_FOUND", "Transaction with the given ID was not found.");
                return StandInResponse.Json(200, tx);
            }

            return Error(404, "NOT_FOUND", "Unknown resource " + request.Method + " " + request.Path);
        }
    }
}
