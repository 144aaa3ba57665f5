/*
 * Exercises the service's payment, messaging and card-terminal routes against the services that
 * Outside starts from the cfg directory. Between calls, the tests steer those services through
 * StandInSet handles such as MarkPaid, Approve and CompleteSession. Outside starts them lazily,
 * once per process, after trusting the HTTPS certificate they present, so the first test to read
 * Outside.Set pays for the start-up. Each test follows a payment through create, read and a state
 * change such as cancel or capture. It then checks the statuses returned for invalid moves,
 * unknown ids and bad bodies.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// The stand-ins of the payment services, POS, scales and energy audit, started once in this
    /// process on the ports of the test's cfg/*.json.
    /// </summary>
    internal static class Outside
    {
        /// <summary>
        /// Lazy runs this body only on the first read of Set. The directory, the certificate trust
        /// and the start therefore happen once, however many test instances read it.
        /// </summary>
        private static readonly Lazy<StandInSet> _set = new Lazy<StandInSet>(() =>
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The service writes its POS and terminal receipts in Log beside the program.
            Directory.CreateDirectory(Path.Combine(dir, "Log"));
            // Satispay is reached over HTTPS: this process trusts the stand-in's certificate. Mono's
            // HttpClient checks the chain itself (its trust anchors), .NET asks ServicePointManager.
            var cert = new X509Certificate2(Path.Combine(dir, "Satispay", "standin-cert.pfx"), "");
            // Decides by comparing the presented certificate's hash with the loaded certificate's
            // hash. ServicePointManager holds this callback for the whole process, replacing any
            // earlier one.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => c != null && c.GetCertHashString() == cert.GetCertHashString();
            // The type lookup succeeds only on Mono, where reflection sets the default
            // TrustAnchors to this one certificate. On .NET it returns null, and only the callback
            // above applies.
            Type mono = Type.GetType("Mono.Security.Interface.MonoTlsSettings, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            if (mono != null)
                mono.GetProperty("TrustAnchors").SetValue(mono.GetProperty("DefaultSettings").GetValue(null), new X509CertificateCollection(new X509Certificate[] { cert }));
            // Started after the trust settings, so the first HTTPS call already finds them in
            // place.
            return StandInSet.Start(Path.Combine(dir, "cfg"));
        });

        public static StandInSet Set => _set.Value;
    }

    [Collection("api")]
    public class ScontriniPagamentiTests
    {
        private readonly ApiFixture _api;
        /// <summary>
        /// Reading Outside.Set while each instance is built ensures the services are running before
        /// any test of the class sends a request.
        /// </summary>
        private readonly StandInSet _out = Outside.Set;
        public ScontriniPagamentiTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// When the answer is not 200, fails with the URL, the status and the body. Otherwise
        /// returns only the Data array for the test to index.
        /// </summary>
        private async Task<JToken> Ok(HttpMethod method, string url, object body = null)
        {
            var (status, answer) = await _api.Send(method, url, body);
            Assert.True(status == 200, url + " " + status + " " + answer);
            return answer["Data"];
        }

        private async Task<int> Status(HttpMethod method, string url, object body = null) => (await _api.Send(method, url, body)).Status;

        [Fact]
        public async Task Nexi_link_is_created_read_and_cancelled()
        {
            JToken link = (await Ok(HttpMethod.Post, "api/nexi/paybylink", new { amount = 12.5 }))[0];
            // The amount goes out in cents as text, so 12.5 becomes "1250".
            Assert.Equal("1250", (string)link["amount"]);
            string id = (string)link["linkId"];
            Assert.Equal("ACTIVE", (string)(await Ok(HttpMethod.Get, "api/nexi/getpaymentbyid/" + id))[0]["status"]);
            // MarkPaid changes the link's state on the service side only, and the next read
            // through the API reports PAID.
            _out.Nexi.MarkPaid(id);
            Assert.Equal("PAID", (string)(await Ok(HttpMethod.Get, "api/nexi/getpaymentbyid/" + id))[0]["status"]);
            // A paid link cannot be cancelled; the service's status comes back.
            Assert.Equal(400, await Status(HttpMethod.Delete, "api/nexi/cancel/" + id));

            id = (string)(await Ok(HttpMethod.Post, "api/nexi/paybylink", new { amount = 3 }))[0]["linkId"];
            // A link that was never paid can be cancelled. Here Data[0] is a string containing
            // CANCELLED, not an object.
            Assert.Contains("CANCELLED", (string)(await Ok(HttpMethod.Delete, "api/nexi/cancel/" + id))[0]);
            // An unknown link id answers 404, and a zero amount answers 400.
            Assert.Equal(404, await Status(HttpMethod.Get, "api/nexi/getpaymentbyid/L99999999"));
            Assert.Equal(400, await Status(HttpMethod.Post, "api/nexi/paybylink", new { amount = 0 }));
        }

        [Fact]
        public async Task Link_with_a_phone_number_is_sent_to_the_messaging_service()
        {
            // Counted before the call, so the check holds even when earlier tests left messages.
            int before = _out.Messaggi.Messages.Count;
            JToken link = (await Ok(HttpMethod.Post, "api/nexi/paybylink", new { amount = 5, phoneNumber = "3331234567", tipoMsg = 0 }))[0];
            Assert.Equal(before + 1, _out.Messaggi.Messages.Count);
            Assert.Equal("3331234567", (string)_out.Messaggi.Messages.Last()["msg_numtel"]);
            // The message carries the phone number as msg_numtel and the same link URL the API
            // returned.
            Assert.Equal((string)link["link"], (string)_out.Messaggi.Messages.Last()["link"]);
        }

        [Fact]
        public async Task Dojo_link_and_terminal_session()
        {
            // A link starts Created and cancels to Canceled. A second cancel of the same id gets
            // 409, and an unknown id gets 404.
            JToken intent = (await Ok(HttpMethod.Post, "api/dojo/paybylink", new { amount = 20 }))[0];
            string id = (string)intent["id"];
            Assert.Equal("Created", (string)intent["status"]);
            Assert.Equal("Created", (string)(await Ok(HttpMethod.Get, "api/dojo/getpaymentbyid/" + id))[0]["status"]);
            Assert.Equal("Canceled", (string)(await Ok(HttpMethod.Delete, "api/dojo/cancel/" + id))[0]["status"]);
            Assert.Equal(409, await Status(HttpMethod.Delete, "api/dojo/cancel/" + id));
            Assert.Equal(404, await Status(HttpMethod.Get, "api/dojo/getpaymentbyid/pi_none"));

            // Single requires exactly one terminal in the list; the sessions below use its id.
            JToken terminal = (await Ok(HttpMethod.Get, "api/dojo/terminal/get")).Single();
            string tid = (string)terminal["id"];
            JToken session = (await Ok(HttpMethod.Post, "api/dojo/terminal/payment/" + tid, new { amount = 7.5 }))[0];
            string sid = (string)session["id"];
            Assert.Equal("Initiated", (string)session["status"]);
            // CompleteSession ends the session on the service side with the given status. The
            // receipt then shows the amount with a decimal comma: 7.5 appears as EUR 7,50.
            _out.Dojo.CompleteSession(sid, "Captured");
            session = (await Ok(HttpMethod.Get, "api/dojo/terminal/status/" + sid))[0];
            Assert.Equal("Captured", (string)session["status"]);
            Assert.Contains("EUR 7,50", (string)session["receiptString"]);
            // A captured session cannot be cancelled (409), while a new session that is still
            // Initiated cancels to Canceled. An unknown terminal such as T0 gets 404.
            Assert.Equal(409, await Status(HttpMethod.Delete, "api/dojo/terminal/cancel/" + sid));

            sid = (string)(await Ok(HttpMethod.Post, "api/dojo/terminal/payment/" + tid, new { amount = 1 }))[0]["id"];
            Assert.Equal("Canceled", (string)(await Ok(HttpMethod.Delete, "api/dojo/terminal/cancel/" + sid))[0]["status"]);
            Assert.Equal(404, await Status(HttpMethod.Post, "api/dojo/terminal/payment/T0", new { amount = 1 }));
        }

        [Fact]
        public async Task Sumup_checkout_readers_and_transactions()
        {
            // A checkout starts PENDING. Once marked paid it answers PAID and refuses cancel with
            // 409, while an unpaid checkout cancels to EXPIRED.
            JToken checkout = (await Ok(HttpMethod.Post, "api/sumup/paybylink", new { amount = 15.3 }))[0];
            string id = (string)checkout["id"];
            Assert.Equal("PENDING", (string)checkout["status"]);
            _out.Sumup.MarkPaid(id);
            checkout = (await Ok(HttpMethod.Get, "api/sumup/getpaymentbyid/" + id))[0];
            Assert.Equal("PAID", (string)checkout["status"]);
            Assert.Equal(409, await Status(HttpMethod.Delete, "api/sumup/cancel/" + id));
            id = (string)(await Ok(HttpMethod.Post, "api/sumup/paybylink", new { amount = 2 }))[0]["id"];
            Assert.Equal("EXPIRED", (string)(await Ok(HttpMethod.Delete, "api/sumup/cancel/" + id))[0]["status"]);

            // The pairing code and the reader name are both route segments. Without a name the
            // pair call answers 400.
            JToken reader = (await Ok(HttpMethod.Post, "api/sumup/reader/pair/ABCD1234/banco"))[0];
            string rid = (string)reader["id"];
            Assert.Equal("banco", (string)reader["name"]);
            Assert.Contains(await Ok(HttpMethod.Get, "api/sumup/reader/get"), r => (string)r["id"] == rid);
            // The whole reader token is sent back with only the name changed, and both the answer
            // and a later read show the new name.
            reader["name"] = "cassa 2";
            Assert.Equal("cassa 2", (string)(await Ok(HttpMethod.Put, "api/sumup/reader/update/" + rid, reader))[0]["name"]);
            Assert.Equal("cassa 2", (string)(await Ok(HttpMethod.Get, "api/sumup/reader/getbyid/" + rid))[0]["name"]);

            // The reader's payment (declined unless the test lets it through) is awaited.
            _out.Sumup.ApproveReaderPayments(rid);
            // Returns the transaction: SUCCESSFUL, with amount 9.9 compared to two decimal places.
            // Its id, client_transaction_id and transaction_code feed the calls below.
            JToken tx = (await Ok(HttpMethod.Post, "api/sumup/reader/checkout/" + rid, new { amount = 9.9, desc = "scontrino" }))[0];
            Assert.Equal("SUCCESSFUL", (string)tx["status"]);
            Assert.Equal(9.9, (double)tx["amount"], 2);
            await Ok(HttpMethod.Post, "api/sumup/reader/terminate/" + rid);

            Assert.Contains(await Ok(HttpMethod.Get, "api/sumup/transaction/get"), t => (string)t["id"] == (string)tx["id"]);
            // Transactions are looked up by client_transaction_id but refunded by id. A full
            // refund turns simple_status to REFUNDED, and a second refund gets 409.
            string byId = "api/sumup/transaction/getbyid/" + tx["client_transaction_id"];
            Assert.Equal((string)tx["transaction_code"], (string)(await Ok(HttpMethod.Get, byId))[0]["transaction_code"]);
            await Ok(HttpMethod.Post, "api/sumup/transaction/refund/" + tx["id"], new { amount = 9.9 });
            Assert.Equal("REFUNDED", (string)(await Ok(HttpMethod.Get, byId))[0]["simple_status"]);
            Assert.Equal(409, await Status(HttpMethod.Post, "api/sumup/transaction/refund/" + tx["id"], new { amount = 9.9 }));

            // After delete, the reader's id answers 404.
            await Ok(HttpMethod.Delete, "api/sumup/reader/delete/" + rid);
            Assert.Equal(404, await Status(HttpMethod.Get, "api/sumup/reader/getbyid/" + rid));
            Assert.Equal(400, await Status(HttpMethod.Post, "api/sumup/reader/pair/X1"));
        }

        [Fact]
        public async Task Satispay_payment_is_created_accepted_and_listed()
        {
            // Amounts are sent in euros and read back in amount_unit cents, so 4.2 becomes 420.
            JToken pay = (await Ok(HttpMethod.Post, "api/satispay/createpayment", new { type = "MATCH_CODE", amount = 4.2 }))[0];
            string id = (string)pay["id"];
            Assert.Equal("PENDING", (string)pay["status"]);
            Assert.Equal(420, (int)pay["amount_unit"]);
            // The list holds the payments still pending.
            Assert.Contains(await Ok(HttpMethod.Get, "api/satispay/getpayments"), p => (string)p["id"] == id);
            Assert.Equal("ACCEPTED", (string)(await Ok(HttpMethod.Put, "api/satispay/updatepayment/" + id, new { action = "ACCEPT" }))[0]["status"]);
            Assert.Equal("ACCEPTED", (string)(await Ok(HttpMethod.Get, "api/satispay/getpaymentbyid/" + id))[0]["status"]);
            // getpayments can answer with a null Data, so ?? supplies an empty JArray for
            // DoesNotContain.
            Assert.DoesNotContain(await Ok(HttpMethod.Get, "api/satispay/getpayments") ?? new JArray(), p => (string)p["id"] == id);

            // An accepted payment can no longer be cancelled (400), and a body with type CASH is
            // refused with 400.
            Assert.Equal(400, await Status(HttpMethod.Put, "api/satispay/updatepayment/" + id, new { action = "CANCEL" }));
            Assert.Equal(400, await Status(HttpMethod.Post, "api/satispay/createpayment", new { type = "CASH", amount = 1 }));
            Assert.Equal(404, await Status(HttpMethod.Get, "api/satispay/getpaymentbyid/none"));
        }

        [Fact]
        public async Task Scalapay_link_qrcode_read_and_void()
        {
            // With an email, 4.99 is refused with 400 while 120 is accepted below, so the refusal
            // depends on the amount. 120 without an email gets 422.
            Assert.Equal(400, await Status(HttpMethod.Post, "api/scalapay/paybylink", new { amount = 4.99, email = "cliente@example.invalid" }));
            // The link goes out by the channel the body names (Scalapay sends the mail).
            Assert.Equal(422, await Status(HttpMethod.Post, "api/scalapay/paybylink", new { amount = 120 }));
            JToken link = (await Ok(HttpMethod.Post, "api/scalapay/paybylink", new { amount = 120, email = "cliente@example.invalid" }))[0];
            string token = (string)link["token"];
            Assert.False(string.IsNullOrEmpty((string)link["checkoutUrl"]));
            Assert.Equal("IN_PROGRESS", (string)(await Ok(HttpMethod.Get, "api/scalapay/getpaymentbyid/" + token))[0]["status"]);
            // After cancel, the status only has to differ from IN_PROGRESS.
            await Ok(HttpMethod.Delete, "api/scalapay/cancel/" + token);
            Assert.NotEqual("IN_PROGRESS", (string)(await Ok(HttpMethod.Get, "api/scalapay/getpaymentbyid/" + token))[0]["status"]);

            // The customer's pre-approval code is declined until the test approves it.
            var qr = new { amount = 60, qrcode = "PRE123", operatorId = "OP1", orderId = "SCO-1" };
            Assert.Equal("DECLINED", (string)(await Ok(HttpMethod.Post, "api/scalapay/qrcode", qr))[0]["status"]);
            _out.Scalapay.ApproveCode("PRE123");
            // The same qr body sent again after ApproveCode gives an APPROVED order, whose token
            // the read route accepts. Leaving out operatorId gives 400.
            JToken order = (await Ok(HttpMethod.Post, "api/scalapay/qrcode", qr))[0];
            Assert.Equal("APPROVED", (string)order["status"]);
            Assert.Equal("APPROVED", (string)(await Ok(HttpMethod.Get, "api/scalapay/getpaymentbyid/" + order["token"]))[0]["status"]);
            Assert.Equal(400, await Status(HttpMethod.Post, "api/scalapay/qrcode", new { amount = 60, qrcode = "PRE123", orderId = "SCO-1" }));
        }

        [Fact]
        public async Task Paypal_order_is_captured_once_approved()
        {
            JToken order = (await Ok(HttpMethod.Post, "api/paypal/paybylink", new { amount = 33.3 }))[0];
            string id = (string)order["id"];
            Assert.Equal("CREATED", (string)order["status"]);
            Assert.Equal("CREATED", (string)(await Ok(HttpMethod.Get, "api/paypal/getpaymentbyid/" + id))[0]["status"]);
            // A capture before approval answers 422. After Approve, the same capture completes the
            // order.
            Assert.Equal(422, await Status(HttpMethod.Post, "api/paypal/capture/" + id));
            _out.Paypal.Approve(id);
            Assert.Equal("COMPLETED", (string)(await Ok(HttpMethod.Post, "api/paypal/capture/" + id))[0]["status"]);
            Assert.Equal(404, await Status(HttpMethod.Get, "api/paypal/getpaymentbyid/NONE"));
        }
    }
}
