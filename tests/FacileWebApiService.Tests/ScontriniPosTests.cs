/*
 * Drives the point-of-sale, scale and energy-audit endpoints through the shared ApiFixture and
 * checks their answers against device behaviour set on Outside.Set. Ok and Refused wrap
 * ApiFixture.Send: Ok asserts success and unwraps the payload, while Refused only reports status
 * and message. The tests flip shared switches, pos.Approve and Chilkat.Global.AcceptUnlock, and
 * reset them in finally blocks, so later tests in the "api" collection start with refusal as the
 * default.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FacileWebApiService.Helpers;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// The POS terminal (api/eftpos), the scales (api/bilance) and the energy audit
    /// (api/enauditenergy) against their stand-ins.
    /// </summary>
    [Collection("api")]
    public class ScontriniPosTests
    {
        private readonly ApiFixture _api;
        /// <summary>
        /// Outside.Set is shared state, so anything a test changes on it is seen by every test that
        /// runs afterwards.
        /// </summary>
        private readonly StandInSet _out = Outside.Set;
        public ScontriniPosTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Fails with the url, status and raw answer in the message, then returns
        /// answer["Data"][0], so it expects every successful answer to wrap its result in a Data
        /// array.
        /// </summary>
        private async Task<JToken> Ok(HttpMethod method, string url, object body = null)
        {
            var (status, answer) = await _api.Send(method, url, body);
            Assert.True(status == 200, url + " " + status + " " + answer);
            return answer["Data"][0];
        }

        private async Task<(int Status, string Message)> Refused(string url, object body)
        {
            var (status, answer) = await _api.Send(HttpMethod.Post, url, body);
            // The answer can be a bare JSON string (a JValue) or an object carrying a "message"
            // property; if the answer is null, the message is null.
            return (status, answer is JValue ? (string)answer : (string)answer?["message"]);
        }

        [Fact]
        public async Task Pos_pays_reverses_preauthorises_and_closes_the_day()
        {
            // Single also asserts that exactly one terminal is configured.
            var pos = _out.Pos.Single();
            Assert.Equal("Terminale operativo", (string)await Ok(HttpMethod.Get, "api/eftpos/status/1"));
            Assert.Equal("Stampa su ECR disabilitata", (string)await Ok(HttpMethod.Post, "api/eftpos/printecr/false/1"));
            // Closing the day first means the totals checked later count only this test's own
            // operations.
            await Ok(HttpMethod.Post, "api/eftpos/close/1", new { cassa_id = "1" });

            // The card is refused until the test lets it through.
            pos.Approve = false;
            Assert.Equal((400, "TRANSAZIONE RIFIUTATA"), await Refused("api/eftpos/payment/1", new { cassa_id = "1", amount = 12.34 }));
            // Requests for another terminal meanwhile do not steer this one's commands.
            var payment = Refused("api/eftpos/payment/1", new { cassa_id = "1", amount = 12.34 });
            // Polls terminal 9, which always answers 500, for as long as the declined payment is
            // pending, to show that those requests leave terminal 1's command in progress alone.
            while (!payment.IsCompleted)
                Assert.Equal(500, (await _api.Get("api/eftpos/status/9")).Status);
            Assert.Equal((400, "TRANSAZIONE RIFIUTATA"), await payment);
            pos.Approve = true;
            // The finally block puts Approve back to false even when an assertion fails.
            try
            {
                string receipt = (string)await Ok(HttpMethod.Post, "api/eftpos/payment/1", new { cassa_id = "1", amount = 12.34 });
                // Newlines are removed so the regexes still match when the receipt wraps a field
                // across lines; the six-digit STAN read here is checked in lastresult, which
                // writes it as "STAN: ".
                string flat = receipt.Replace("\n", "");
                Assert.Contains("IMPORTO EUR 12,34", flat);
                string stan = Regex.Match(flat, @"STAN (\d{6})").Groups[1].Value;
                Assert.Contains("STAN: " + stan, (string)await Ok(HttpMethod.Post, "api/eftpos/lastresult/1", new { cassa_id = "1" }));
                Assert.Equal(receipt, (string)await Ok(HttpMethod.Post, "api/eftpos/reprint/1", new { cassa_id = "1" }));
                // The final argument compares to two decimal places.
                Assert.Equal(12.34, (double)(await Ok(HttpMethod.Post, "api/eftpos/totals/1", new { cassa_id = "1" }))["pos_total"], 2);

                Assert.Equal("OPERAZIONE AVVENUTA CON SUCCESSO", (string)await Ok(HttpMethod.Post, "api/eftpos/reversal/1", new { cassa_id = "1", stan }));
                // A second reversal of the same STAN is refused, which shows the first reversal
                // consumed it.
                Assert.Equal((400, "STAN NON TROVATO"), await Refused("api/eftpos/reversal/1", new { cassa_id = "1", stan }));

                // Pre-authorises 50, raises it by 10 and closes it at the resulting 60; closing
                // the same code a second time answers 500.
                string pre = ((string)await Ok(HttpMethod.Post, "api/eftpos/preauth/1", new { cassa_id = "1", amount = 50 })).Replace("\n", "");
                string code = Regex.Match(pre, @"PREAUT\. (\d{9})").Groups[1].Value;
                await Ok(HttpMethod.Post, "api/eftpos/preauth/increase/1", new { cassa_id = "1", amount = 10, preauth_code = code });
                await Ok(HttpMethod.Post, "api/eftpos/preauth/close/1", new { cassa_id = "1", amount = 60, preauth_code = code });
                Assert.Equal(500, (await Refused("api/eftpos/preauth/close/1", new { cassa_id = "1", amount = 60, preauth_code = code })).Status);
                await Ok(HttpMethod.Post, "api/eftpos/cardverify/1", new { cassa_id = "1" });

                JToken close = await Ok(HttpMethod.Post, "api/eftpos/close/1", new { cassa_id = "1" });
                // Both totals equal 60 because the 12.34 payment was reversed, leaving only the
                // closed pre-authorisation of 50 + 10.
                Assert.Equal(60.0, (double)close["pos_total"], 2);
                Assert.Equal(60.0, (double)close["host_total"], 2);
            }
            finally
            {
                pos.Approve = false;
            }

            // A body missing either cassa_id or amount is rejected with 400.
            Assert.Equal(400, (await Refused("api/eftpos/payment/1", new { amount = 1 })).Status);
            Assert.Equal(400, (await Refused("api/eftpos/payment/1", new { cassa_id = "1" })).Status);
            Assert.Equal(500, (await _api.Get("api/eftpos/status/9")).Status);
        }

        [Fact]
        public async Task Scales_are_listed_and_weigh_behind_the_licence()
        {
            var (status, body) = await _api.Get("api/bilance/get");
            // Exactly scale codes 1 and 2 are listed, in that order.
            Assert.Equal(new[] { 1, 2 }, body["Data"].Select(b => (int)b["codice"]));

            // The transpallet scale is read through Chilkat, whose licence check refuses.
            (status, body) = await _api.Get("api/bilance/getpeso/1");
            // Without the unlock, scale 1 answers 409, while scale 2 reports ChilkatInvalidErr in
            // its error field.
            Assert.Equal(409, status);
            (status, body) = await _api.Get("api/bilance/getpeso/2");
            Assert.Equal(RsaException.ChilkatInvalidErr, (int)body["error"]);

            Chilkat.Global.AcceptUnlock = true;
            try
            {
                // The entry keyed 18111 supplies scale 1's reading; when the same weight is sent
                // with "US", the endpoint returns InvalidWeightErr.
                _out.TpwpScales[18111].Put(12.345);
                Assert.Equal(12.345, (double)(await Ok(HttpMethod.Get, "api/bilance/getpeso/1"))["peso"], 3);
                _out.TpwpScales[18111].Put(12.345, "US");
                (status, body) = await _api.Get("api/bilance/getpeso/1");
                Assert.Equal(RsaException.InvalidWeightErr, (int)body["error"]);

                // Scale 2 is scale 1 of a remote site, asked through its API.
                _out.RemoteScales[1].Put(3.5);
                Assert.Equal(3.5, (double)(await Ok(HttpMethod.Get, "api/bilance/getpeso/2"))["peso"], 3);
                (status, body) = await _api.Get("api/bilance/getpeso/9");
                // A scale code that is not listed gives NotFoundErr.
                Assert.Equal(RsaException.NotFoundErr, (int)body["error"]);
            }
            finally
            {
                Chilkat.Global.AcceptUnlock = false;
            }
        }

        [Fact]
        public async Task Energy_audit_is_refused_without_the_licence()
        {
            var (status, body) = await _api.Get("api/enauditenergy/get/2026-01-01/2026-01-02/HOUR");
            Assert.Equal(500, status);
            Assert.Equal(RsaException.ChilkatInvalidErr, (int)body["error"]);
        }

        [Fact]
        public async Task Energy_audit_readings_behind_the_licence()
        {
            Chilkat.Global.AcceptUnlock = true;
            try
            {
                var (status, body) = await _api.Get("api/enauditenergy/get/2026-01-01/2026-01-02/HOUR");
                Assert.True(status == 200, status + " " + body);
                // The body is itself a JSON string that must be parsed again; one day split hourly
                // gives 24 data entries.
                Assert.Equal(24, JToken.Parse((string)body)["data"].Count());
                (status, body) = await _api.Get("api/enauditenergy/get/2026-01-01/2026-01-01");
                Assert.Equal(400, status);
            }
            finally
            {
                Chilkat.Global.AcceptUnlock = false;
            }
        }
    }
}
