/*
 * Checks the dashboard widget routes, the cyretor delivery list, the query runner and report
 * printing against rows each test inserts straight into the admin tables with ApiFixture.Sql. When
 * a widget sums over a whole table, the test reads it once before inserting and asserts only the
 * difference, using Num so that a missing Data or field counts as 0. When a widget groups by a key
 * the test owns (RPTREG, RPTB, RPT), the test picks that group with Single and asserts absolute
 * values. Rows are dated from today, so the year and month buckets they land in follow the clock.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// Dashboard widgets over rows of other parts' tables (made in SQL), then the query runner and
    /// printing. Totals over whole tables are checked as the change a test's own rows make.
    /// </summary>
    [Collection("api")]
    public class ReportsWidgetTests
    {
        private readonly ApiFixture _api;
        /// <summary>
        /// Both values are read once when the class loads and are spliced into the SQL. Rows dated
        /// Today fall in the current year and month that the widgets report.
        /// </summary>
        private static readonly int Year = DateTime.Today.Year;
        private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");
        public ReportsWidgetTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Returns 0 when Data is JSON null or the field is null, so a before/after difference
        /// still works when the table had no rows before. For example, no Data before and num 2
        /// after gives 2.
        /// </summary>
        private static double Num(JToken body, string field, int row = 0) =>
            body["Data"].Type == JTokenType.Null ? 0 : (double?)body["Data"][row][field] ?? 0;

        [Fact]
        public async Task Rentri_registers_and_paper_fir_count_by_state()
        {
            _api.Sql("INSERT INTO admin.registri_rentri (rre_identificativo, rre_descrizione) VALUES ('RPTREG', 'REGISTRO PROVA')");
            // cop_id 1 and 6 are inserted only if missing, so rows already in the table do not
            // make this insert fail.
            _api.Sql("INSERT INTO admin.codici_eer (eer_id, eer_code) VALUES (901, '01.01.01'); INSERT INTO admin.cauoperaz (cop_id) VALUES (1), (6) ON CONFLICT DO NOTHING");
            // Three movements of register RPTREG. The first has no transaction id, the second has
            // T1 and esito 2, and the third has T2 and esito 1 and is annulled.
            _api.Sql($@"INSERT INTO admin.regcarsca (rcs_registro, rcs_anno, rcs_codice, rcs_cop, rcs_eer, rcs_quantita, rcs_peso_verificato, rcs_transaction_id, rcs_esito, rcs_annullato, rcs_rettificato) VALUES
                ('RPTREG', {Year}, 1, 1, 901, 10, 0, '', 0, false, false), ('RPTREG', {Year}, 2, 6, 901, 4, 3.5, 'T1', 2, false, false),
                ('RPTREG', {Year}, 3, 6, 901, 9, 0, 'T2', 1, true, false)");
            var (status, body) = await _api.Get("api/widget/movimenti-registri");
            Assert.True(status == 200, body?.ToString());
            JToken reg = body["Data"].Single(r => (string)r["rre_identificativo"] == "RPTREG");
            // The fields are read in a fixed order so the expected array lines up. The three
            // inserted rows, one of them annulled, give mov_tot 2.
            Assert.Equal(new[] { 2, 1, 1, 1, 0 }, new[] { "mov_tot", "mov_non_inviati", "mov_inviati", "mov_accettati", "mov_respinti" }.Select(f => (int)reg[f]));
            // details_list has one line per EER code followed by TOTALE. Its qta_sca of 4 is the
            // second row's quantity alone: neither the first row's 10 nor the annulled row's 9 is
            // in it.
            Assert.Equal(new[] { "01.01.01", "TOTALE" }, reg["details_list"].Select(d => (string)d["eer_code"]));
            Assert.Equal(4.0, (double)reg["details_list"][1]["qta_sca"]);

            _api.Sql("INSERT INTO admin.firblocchi (blo_blocco, blo_descrizione) VALUES ('RPTB', 'BLOCCO PROVA')");
            // Three paper forms of block RPTB: one dated today with nothing filled in, one dated
            // today with transaction and number that is annulled, and one dated last year. The
            // widget gives fir_totali 2 and 1 each for fir_da_vidimare, fir_vidimati and
            // fir_annullati.
            _api.Sql($@"INSERT INTO admin.fircartaceo (fir_id, fir_blocco, fir_transaction_id, fir_numero, fir_data_emissione, fir_annullato) VALUES
                (901, 'RPTB', '', '', '{Today}', false), (902, 'RPTB', 'T', 'N1', '{Today}', true), (903, 'RPTB', '', '', '{Year - 1}-06-01', false)");
            (status, body) = await _api.Get("api/widget/fir-cartacei");
            Assert.True(status == 200, body?.ToString());
            JToken blo = body["Data"].Single(r => (string)r["fir_blocco"] == "RPTB");
            Assert.Equal(new[] { 2, 1, 1, 1 }, new[] { "fir_totali", "fir_da_vidimare", "fir_vidimati", "fir_annullati" }.Select(f => (int)blo[f]));
        }

        [Fact]
        public async Task Recurring_invoices_and_due_dates_sum_what_is_open()
        {
            // Snapshot taken before the inserts, because rows already in these tables may count
            // toward the totals.
            var (_, before) = await _api.Get("api/widget/fatturericorrenti");
            _api.Sql("INSERT INTO admin.fatricor (fri_codice, fri_enabled) VALUES (901, true), (902, false)");
            // Of these amounts only 50 and 25 count, giving num +2 and totale +75. The 70 belongs
            // to 902, whose fatricor row is disabled; the 90 has man_mese 0; the 30 on the next
            // line already has a man_last_fat_data of today.
            _api.Sql($"INSERT INTO admin.manutenz (man_lic, man_anno, man_mese, man_importo) VALUES (901, 0, 1, 50), (901, {Year}, 1, 25), (902, 0, 1, 70), (901, 0, 0, 90)");
            _api.Sql($"INSERT INTO admin.manutenz (man_lic, man_anno, man_mese, man_importo, man_last_fat_data) VALUES (901, 0, 1, 30, '{Today}')");
            var (status, body) = await _api.Get("api/widget/fatturericorrenti");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(2, Num(body, "num") - Num(before, "num"));
            Assert.Equal(75, Num(body, "totale") - Num(before, "totale"), 6);

            (_, before) = await _api.Get("api/widget/scadenze/1");
            // Formats a date offset from today as a SQL literal; for example, d(-10) gives the
            // date ten days ago.
            string d(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
            // Unpaid entries of 100 (ten days past), 40 (in 3 days) and 7 (in 30 days), plus a
            // paid 1000. totale grows by 147, scaduto by the 100 and scadere by the 40 only; the
            // paid row adds nothing.
            _api.Sql($@"INSERT INTO admin.scadenze (sca_relaz, sca_num, sca_data, sca_importo, sca_pagato) VALUES
                (1, 901, '{d(-10)}', 100, 0), (1, 902, '{d(3)}', 40, 0), (1, 903, '{d(30)}', 7, 0), (1, 904, '{d(-10)}', 1000, 1)");
            (status, body) = await _api.Get("api/widget/scadenze/1");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(new[] { 147.0, 100, 40 }, new[] { "totale", "scaduto", "scadere" }.Select(f => Num(body, f) - Num(before, f)));
        }

        [Fact]
        public async Task Sales_turnover_and_cash_by_month()
        {
            // Zero-based month index into each series' data array; March gives 2.
            int month = DateTime.Today.Month - 1;
            _api.Sql("INSERT INTO admin.artanag (ana_codice, ana_desc1, ana_test, ana_esc_statistiche, ana_gest_seriali) VALUES ('RPTVEN', 'ARTICOLO VENDUTO', 1, false, false)");
            // Upserts cause 901 with cau_ven_flag 1 and cau_vvenduto_1 1, overwriting whatever
            // values an earlier insert left on that code.
            _api.Sql("INSERT INTO admin.caumaga1 (cau_codice, cau_ven_flag, cau_vvenduto_1, cau_vvenduto_2) VALUES (901, 1, 1, 0) ON CONFLICT (cau_codice) DO UPDATE SET cau_ven_flag = 1, cau_vvenduto_1 = 1, cau_vvenduto_2 = 0");
            var (_, before) = await _api.Get("api/widget/vendutoultimitreanni");
            _api.Sql($"INSERT INTO admin.storico1 (mov_anno, mov_serial, mov_data, mov_cau, mov_codice, mov_rel, mov_cli_for, mov_totale) VALUES ({Year}, 9901, '{Today}', 901, 'RPTVEN', 0, 0, 12.5)");
            var (status, body) = await _api.Get("api/widget/vendutoultimitreanni");
            Assert.True(status == 200, body?.ToString());
            // The first series is the current year, named by its number as text.
            Assert.Equal(Year.ToString(), (string)body["Data"][0]["name"]);
            Assert.Equal(12.5, (double)body["Data"][0]["data"][month] - (double)before["Data"][0]["data"][month], 6);

            // Three invoices of register RPT: 100.555 with fat_status 1, 40 with fat_credito 1,
            // and 1000 with fat_status 0. The month's value is 100.555 − 40 = 60.555, returned as
            // 60.56. So the credit row is subtracted and the status 0 row is left out.
            _api.Sql($@"INSERT INTO admin.fatture2 (fat_anno, fat_tipo, fat_n_doc, fat_registro, fat_d_doc, fat_status, fat_credito, fat_totale_imponibile) VALUES
                ({Year}, 0, 9901, 'RPT', '{Today}', 1, 0, 100.555), ({Year}, 0, 9902, 'RPT', '{Today}', 3, 1, 40), ({Year}, 0, 9903, 'RPT', '{Today}', 0, 0, 1000)");
            (status, body) = await _api.Get("api/widget/fatturatoultimitreanni");
            Assert.True(status == 200, body?.ToString());
            JToken reg = body["Data"].Single(r => (string)r["registro"] == "RPT");
            Assert.Equal(60.56, (double)reg["data"][month], 6);

            (_, before) = await _api.Get("api/widget/incassi");
            // dsp_relaz 0 feeds tot_incassi and dsp_relaz 1 feeds tot_pagamenti. Rows dated today
            // land at index 11 of each array, not at the month index used above.
            _api.Sql($"INSERT INTO admin.scapaghe (dsp_relaz, dsp_codice, dsp_data, dsp_totale) VALUES (0, 9901, '{Today}', 80.5), (1, 9902, '{Today}', 30)");
            (status, body) = await _api.Get("api/widget/incassi");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(80.5, (double)body["Data"][0]["tot_incassi"][11] - (double)before["Data"][0]["tot_incassi"][11], 6);
            Assert.Equal(30, (double)body["Data"][0]["tot_pagamenti"][11] - (double)before["Data"][0]["tot_pagamenti"][11], 6);
        }

        [Fact]
        public async Task Article_info_by_code_or_barcode_and_machines_to_deliver()
        {
            _api.Sql("INSERT INTO admin.artanag (ana_codice, ana_desc1, ana_test, ana_esc_statistiche, ana_gest_seriali) VALUES ('RPTART', 'MACCHINA PROVA', 1, false, false)");
            _api.Sql("INSERT INTO admin.listini1 (lis_codice, lis_art, lis_netto) VALUES (0, 'RPTART', 12.5); INSERT INTO admin.barcode (bar_barcode, bar_codart) VALUES ('RPT8001', 'RPTART')");
            // The lower-case code still finds RPTART, and ana_listino comes from the listini1 row
            // with lis_codice 0. The barcode RPT8001 resolves to the same article. An unknown
            // value answers with RecordsTotal 0.
            var (status, body) = await _api.Get("api/widget/infoarticolo/rptart");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("MACCHINA PROVA", (string)body["Data"][0]["ana_desc1"]);
            Assert.Equal(12.5, (double)body["Data"][0]["ana_listino"]);
            (_, body) = await _api.Get("api/widget/infoarticolo/RPT8001");
            Assert.Equal("RPTART", (string)body["Data"][0]["ana_codice"]);
            (_, body) = await _api.Get("api/widget/infoarticolo/NESSUNO");
            Assert.Equal(0, (int)body["RecordsTotal"]);

            _api.Sql("INSERT INTO admin.artanag (ana_codice, ana_desc1, ana_test) VALUES ('RPTALT', 'ALTRA MACCHINA', 1)");
            _api.Sql($"INSERT INTO admin.storico1 (mov_anno, mov_serial, mov_data, mov_codice, mov_rel, mov_cli_for) VALUES ({Year}, 9911, '{Today}', 'RPTART', 0, 0), ({Year}, 9912, '{Today}', 'RPTART', 0, 0), ({Year}, 9913, '{Today}', 'RPTALT', 0, 0)");
            (status, body) = await _api.Get("api/cyretor/macchinedaconsegnare?search=rptart&inlinecount=true&top=1");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(2, (int)body["RecordsTotal"]);
            Assert.Equal(9911, (int)body["Data"].Single()["mov_serial"]);
            (status, body) = await _api.Get("api/cyretor/macchinedaconsegnare?search=rptart&joined=true");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal("MACCHINA PROVA", (string)body["Data"][0]["ana_desc1"]);
        }

        [Fact]
        public async Task Rentals_count_resources_rented_and_not_returned()
        {
            // Two resources of fleet 7. 9901 has a rental whose nol_stop is five days ahead and no
            // outgoing DDT. 9902 has a rental whose nol_stop was five days ago, with nol_n_ddt_out
            // 1 dated twenty days ago.
            _api.Sql("INSERT INTO admin.risorse (ris_codice, ris_tipo, ris_dep, ris_flotta, ris_tipologia, ris_stato, ris_valore, ris_locked) VALUES (9901, 1, 0, 7, 1, 0, 1000, false), (9902, 1, 0, 7, 1, 0, 500, false)");
            _api.Sql($"INSERT INTO admin.risnolo (nol_anno, nol_cno, nol_codice, nol_tipo_ris, nol_cod_ris, nol_tipo_nolo, nol_stop, nol_n_ddt_in, nol_n_ddt_out, nol_d_ddt_out) VALUES ({Year}, 1, 1, 1, 9901, 2, '{DateTime.Today.AddDays(5):yyyy-MM-dd}', 0, 0, NULL), ({Year}, 2, 2, 1, 9902, 2, '{DateTime.Today.AddDays(-5):yyyy-MM-dd}', 0, 1, '{DateTime.Today.AddDays(-20):yyyy-MM-dd}')");
            var (status, body) = await _api.Get("api/widget/noleggi");
            Assert.True(status == 200, body?.ToString());
            JToken data = body["Data"][0];
            // ris_totale_risorse is summed over all of fleet 7's rows to give 2. The noleggiate
            // and mancato_rientro lists each hold one row for the fleet, with a count of 1.
            Assert.Equal(2, data["risorse"].Where(r => (int)r["ris_flotta"] == 7).Sum(r => (int)r["ris_totale_risorse"]));
            Assert.Equal(1, (int)data["noleggiate"].Single(r => (int)r["ris_flotta"] == 7)["ris_risorse_noleggiate"]);
            Assert.Equal(1, (int)data["mancato_rientro"].Single(r => (int)r["ris_flotta"] == 7)["ris_mancati_rientri"]);
        }

        [Fact]
        public async Task Query_runs_the_sample_select_with_its_parameters()
        {
            _api.Sql("INSERT INTO admin.zone (zon_codice, zon_desc) VALUES (9901, 'ZONA REPORT')");
            // api/query/get returns a sample query object with its parameters. The test sets the
            // second parameter to "ZONA REP%" and sends the object back, and exactly one row, zone
            // 9901, must come back.
            var (status, query) = await _api.Get("api/query/get");
            Assert.Equal(200, status);
            query["parameters"][1]["value"] = "ZONA REP%";
            var (_, body) = await _api.Send(HttpMethod.Post, "api/query/execute", query);
            Assert.Equal(9901, (int)body["Data"].Single()["zon_codice"]);

            // The ? is filled from parameters in order. The scalar comes back as Data[0].result.
            var count = new { query = "SELECT COUNT(*) FROM admin.zone WHERE zon_codice = ?", parameters = new[] { new { name = "c", type = 10, value = 9901 } } };
            (status, body) = await _api.Send(HttpMethod.Post, "api/query/executescalar", count);
            Assert.Equal(1, (int)body["Data"][0]["result"]);
            // Only a SELECT is run.
            (status, body) = await _api.Send(HttpMethod.Post, "api/query/execute", new { query = "DELETE FROM admin.zone WHERE zon_codice = 9901" });
            // The DELETE returns no rows, and the count below shows that zone 9901 is still there.
            Assert.Equal(0, (int)body["RecordsTotal"]);
            (_, body) = await _api.Send(HttpMethod.Post, "api/query/executescalar", count);
            Assert.Equal(1, (int)body["Data"][0]["result"]);

            (status, body) = await _api.Send(HttpMethod.Post, "api/query/execute", new { query = "SELECT * FROM admin.nessuna" });
            Assert.Equal(500, status);
            Assert.Equal(1, (int)body["type"]);
            (status, _) = await _api.Send(HttpMethod.Post, "api/query/executescalar", null);
            Assert.Equal(400, status);
            // The placeholder actions of the controller.
            (status, body) = await _api.Get("api/query/get/5");
            Assert.Equal("value", (string)body);
            (status, _) = await _api.Send(HttpMethod.Delete, "api/query/delete/5");
            Assert.Equal(204, status);
        }

        /// <summary>
        /// Builds a print request for a report file name, with one selection formula, five
        /// parameters of different types (the last one tied to subreport "righe") and one sort
        /// field. type and value change only the first parameter.
        /// </summary>
        private static object Print(string name, string type = "NUMBER", object value = null) => new
        {
            name, title = "Elenco zone", orientation = "landscape",
            selList = new[] { new { select = "{zone.zon_codice} > 0", subreport = "" } },
            parList = new object[] { new { name = "Anno", type, pVal = value ?? 2026 }, new { name = "Dal", type = "DATE", pVal = "2026-01-01T00:00:00" },
                new { name = "Ora", type = "TIME", pVal = "2026-01-01T10:30:00" }, new { name = "Cod", type = "LONG", pVal = 5 }, new { name = "Nota", type = "STRING", pVal = "x", subreport = "righe" } },
            sortList = new[] { new { name = "{zone.zon_desc}", direction = 1 } },
        };

        [Fact]
        public async Task Print_exports_the_report_as_pdf()
        {
            // The PDF comes back base64-encoded in rep_data, and decoding it as ASCII is enough to
            // see the header and the page box. The page box is wider than it is tall, as the
            // landscape orientation asks. No file with the rep_name name is left in the temp
            // directory.
            var (status, body) = await _api.Send(HttpMethod.Post, "api/reports/post", Print("elenco.rpt"));
            Assert.True(status == 200, body?.ToString());
            string file = (string)body["Data"][0]["rep_name"];
            string pdf = Encoding.ASCII.GetString(Convert.FromBase64String((string)body["Data"][0]["rep_data"]));
            Assert.StartsWith("%PDF", pdf);
            Assert.Contains("/MediaBox[0 0 841.89 595.28]", pdf);
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), file)));

            (status, body) = await _api.Send(HttpMethod.Post, "api/reports/post", Print("elenco.rpt", "BOOLEAN", true));
            Assert.Equal(500, status);
            Assert.Equal(0, (int)body["type"]);
            (status, body) = await _api.Send(HttpMethod.Post, "api/reports/post", Print("nessuno.rpt"));
            Assert.Equal(500, status);
            Assert.Equal(2, (int)body["type"]);
        }
    }
}
