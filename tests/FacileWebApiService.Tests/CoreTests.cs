/*
 * Checks the company endpoints through the running service, and calls DbUtils.QueryAdapt directly
 * to check how it rewrites SQL text.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using FacileWebApiService.Helpers;
using Xunit;

namespace FacileWebApiService.Tests
{
    [Collection("api")]
    public class CoreTests
    {
        private readonly ApiFixture _api;
        public CoreTests(ApiFixture api) { _api = api; }

        [Fact]
        public async Task Ditte_answers_the_company_row()
        {
            var (status, body) = await _api.Get("api/ditte/get");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["Data"][0]["dit_codice"]);
            (status, body) = await _api.Get("api/ditte/getcurrentyear");
            Assert.Equal(DateTime.Today.Year, (int)body["Data"][0]);
        }

        [Fact]
        public void QueryAdapt_turns_faircom_paging_into_limit_offset()
        {
            // Paging numbers are appended, so 10 and 20 become LIMIT 10 OFFSET 20. TOP 5 SKIP 2
            // written inside the query moves to the end as LIMIT 5 OFFSET 2. Passing 0 and 0 adds
            // nothing.
            Assert.Equal("SELECT * FROM admin.banche1 LIMIT 10 OFFSET 20", DbUtils.QueryAdapt("SELECT * FROM admin.banche1", 10, 20));
            Assert.Equal("SELECT a FROM t LIMIT 5 OFFSET 2", DbUtils.QueryAdapt("SELECT TOP 5 SKIP 2 a FROM t"));
            Assert.Equal("SELECT a FROM t", DbUtils.QueryAdapt("SELECT a FROM t", 0, 0));
        }

        [Fact]
        public void QueryAdapt_rewrites_faircom_forms_for_postgresql()
        {
            // The select-list form note = '' becomes '' AS note, ISNULL becomes COALESCE and
            // :codice becomes ?. The quoted '00:00:00' and the note = '' test in WHERE stay as
            // written.
            Assert.Equal("SELECT a, '' AS note, COALESCE(b, 0) FROM t WHERE c = ? AND d = '00:00:00' AND note = ''",
                DbUtils.QueryAdapt("SELECT a, note = '', ISNULL(b, 0) FROM t WHERE c = :codice AND d = '00:00:00' AND note = ''"));
        }
    }
}
