/*
 * Drives the bills-of-materials (distinte) and payment-batch (distintepag) endpoints against rows
 * inserted straight into the database with ApiFixture.Sql. Results are checked both in the API
 * answers and through Count, which queries the tables directly. Product seeds an article with a
 * two-row bill. Warehouse sets the section, deposit, causals and company options a production post
 * needs. It writes them both to admin.ditte and to the object DbUtils.GetImpoOptions returns. The
 * production test calls Warehouse, Product, getjoinedbyid and post in that order, since the post
 * resends the header that getjoinedbyid built.
 */
using System;
using System.Data.Odbc;
using System.Net.Http;
using System.Threading.Tasks;
using FacileWebApiService.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FacileWebApiService.Tests
{
    /// <summary>
    /// Bills of materials (distinte) and payment batches (distinte di pagamento). Articles, bill
    /// rows, orders and batches have no endpoint that makes them here: they are inserted in SQL.
    /// </summary>
    [Collection("api")]
    public class ContabDistinteTests
    {
        private readonly ApiFixture _api;
        public ContabDistinteTests(ApiFixture api) { _api = api; }

        /// <summary>
        /// Opens its own ODBC connection for each query and converts the single scalar to long, so
        /// a PostgreSQL bigint COUNT(*) fits. The connection is closed when the using ends.
        /// </summary>
        private long Count(string sql)
        {
            using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
            {
                conn.Open();
                return Convert.ToInt64(new OdbcCommand(sql, conn).ExecuteScalar());
            }
        }

        /// <summary>
        /// A product with a two-line bill: flour (priced from its last purchase) and water.
        /// </summary>
        private string Product(string code)
        {
            // The product and its two components take the given code with suffixes F and A.
            // Flour's last purchase price is 2 and water's is 0.5, the prices the production cost
            // is built from.
            _api.Sql($@"INSERT INTO admin.artanag (ana_codice, ana_desc1, ana_deleted, ana_no_eti_print, ana_ult_pr_acquisto, ana_iva, ana_tag, ana_gest_lotti) VALUES
                ('{code}', 'PRODOTTO {code}', 0, 0, 0, 0, 0, false), ('{code}F', 'FARINA', 0, 1, 2, 0, 0, false), ('{code}A', 'ACQUA', 0, 1, 0.5, 0, 0, false)");
            // Both bill rows are for 10 pieces. Flour needs 5 with a waste of 1, and water needs 3
            // with none.
            _api.Sql($@"INSERT INTO admin.distinta (dis_master, dis_slave, dis_idx, dis_qta, dis_sfrido, dis_qta_prod) VALUES
                ('{code}', '{code}F', 1, 5, 1, 10), ('{code}', '{code}A', 2, 3, 0, 10)");
            return code;
        }

        /// <summary>
        /// The warehouse settings a production load needs: section 1, a supplier receipt causal
        /// (the load's) and the production causals, in the company row.
        /// </summary>
        private void Warehouse()
        {
            // The WHERE NOT EXISTS inserts can run again in later tests without duplicate-key
            // failures.
            _api.Sql("INSERT INTO admin.sezioni (sez_codice, sez_desc) SELECT 1, 'SEDE' WHERE NOT EXISTS (SELECT 1 FROM admin.sezioni WHERE sez_codice = 1)");
            _api.Sql("INSERT INTO admin.depositi (dep_codice, dep_desc) SELECT 91, 'PRODUZIONE' WHERE NOT EXISTS (SELECT 1 FROM admin.depositi WHERE dep_codice = 91)");
            // Causals 91 to 94 are deleted and reinserted, so every run starts from the same four
            // definitions.
            _api.Sql("DELETE FROM admin.caumaga1 WHERE cau_codice BETWEEN 91 AND 94");
            _api.Sql(@"INSERT INTO admin.caumaga1 (cau_codice, cau_desc, cau_relaz_1, cau_relaz_2, cau_tipo_0) VALUES
                (91, 'CARICO', 1, 0, 1), (92, 'CARICO PRODUZIONE', 1, 1, 1), (93, 'SCARICO PRODUZIONE', 0, 1, 1), (94, 'SFRIDO', 0, 1, 1)");
            _api.Sql("UPDATE admin.ditte SET dit_mag_acq_no = 91, dit_cau_carpro = 92, dit_cau_scapro = 93, dit_cau_sfipro = 94");
            // The service reads these options from the object DbUtils.GetImpoOptions returns, so
            // the same codes are set there as in admin.ditte. The refusal test below changes this
            // object alone.
            var dit = DbUtils.GetImpoOptions();
            dit.dit_mag_acq_no = 91; dit.dit_cau_carpro = 92; dit.dit_cau_scapro = 93; dit.dit_cau_sfipro = 94;
        }

        [Fact]
        public async Task Bill_list_and_bill_with_its_load_header()
        {
            Warehouse();
            string code = Product("DIS1");
            // With inlinecount=true the answer carries RecordsTotal, and the search on the
            // description must find only this product.
            var (status, body) = await _api.Get("api/distinte/getjoined?search=PRODOTTO DIS1&inlinecount=true");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["RecordsTotal"]);
            Assert.Equal(code, (string)body["Data"][0]["ana_codice"]);

            (status, body) = await _api.Get($"api/distinte/getjoinedbyid/0/0/{code}");
            Assert.True(status == 200, body?.ToString());
            JToken head = body["Data"][0];
            Assert.Equal("PRODOTTO DIS1", (string)head["ana_desc1"]);
            Assert.Equal(10, (double)head["dis_qta_prod"]);
            Assert.Equal(2, ((JArray)head["rows"]).Count);
            Assert.Equal("FARINA", (string)head["rows"][0]["ana_desc1"]);
            // A load header is made for the production, under a free number.
            Assert.NotEqual(0, (int)head["num_car"]);
            Assert.Equal(1, Count($"SELECT COUNT(*) FROM admin.testate1 WHERE tes_num = {head["num_car"]}"));
            (status, body) = await _api.Get("api/distinte/getjoinedbyid/0/0/NONE");
            Assert.Equal(0, (int)body["RecordsTotal"]);
        }

        [Fact]
        public async Task Fabbisogno_prints_the_needs_of_an_order()
        {
            int anno = DateTime.Today.Year;
            // A type-1 document numbered 9101 for the current year, with no rows, is enough for
            // the report to print.
            _api.Sql($"INSERT INTO admin.fatture2 (fat_anno, fat_tipo, fat_n_doc, fat_d_doc, fat_registro) VALUES ({anno}, 1, 9101, CURRENT_DATE, 'A')");
            var (status, body) = await _api.Get($"api/distinte/fabbisogno/{anno}/1/9101");
            Assert.True(status == 200, body?.ToString());
            // rep_data is base64. Its decoded bytes must start with the PDF signature.
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)body["Data"][0]["rep_data"])));
            (status, _) = await _api.Get($"api/distinte/fabbisogno/{anno}/1/9102");
            // A number with no document answers 500.
            Assert.Equal(500, status);
        }

        [Fact]
        public async Task Production_loads_the_product_and_unloads_the_components()
        {
            Warehouse();
            string code = Product("DIS2");
            // The production load always names supplier 3842.
            _api.Sql("INSERT INTO admin.fornito1 (for_codice, for_desc) SELECT 3842, 'PRODUZIONE' WHERE NOT EXISTS (SELECT 1 FROM admin.fornito1 WHERE for_codice = 3842)");
            // The header is taken as getjoinedbyid built it, so its num_car is the load number the
            // movements are checked against.
            JToken head = (await _api.Get($"api/distinte/getjoinedbyid/0/0/{code}")).Body["Data"][0];
            int car = (int)head["num_car"];
            head["data"] = DateTime.Today;
            head["cod_dep"] = 91;
            // Ten pieces are produced, matching the bill's dis_qta_prod of 10, and the flour row
            // keeps 5.
            head["dis_qta_prodotta"] = 10;
            head["rows"][0]["dis_qta"] = 5;
            var (status, body) = await _api.Send(HttpMethod.Post, "api/distinte/post", ApiFixture.Rows(head));
            Assert.True(status == 200, body?.ToString());
            // One load of the product at the cost of its components (5 x 2 + 1 x 2 + 3 x 0.5 over
            // 10 pieces), one unload of each component and one of the flour's waste.
            Assert.Equal(1, Count($"SELECT COUNT(*) FROM admin.movimen2 WHERE mov_num_car = {car} AND mov_codice = '{code}' AND mov_quantita = 10 AND mov_cau = 92 AND ABS(mov_prezzo - 1.35) < 0.001"));
            // Flour's unload at causal 93 is 4 and its waste at causal 94 is 1, together the row's
            // 5. Water unloads its full 3 with no waste row.
            Assert.Equal(1, Count($"SELECT COUNT(*) FROM admin.movimen2 WHERE mov_codice = '{code}F' AND mov_cau = 93 AND mov_quantita = 4"));
            Assert.Equal(1, Count($"SELECT COUNT(*) FROM admin.movimen2 WHERE mov_codice = '{code}F' AND mov_cau = 94 AND mov_quantita = 1"));
            Assert.Equal(1, Count($"SELECT COUNT(*) FROM admin.movimen2 WHERE mov_codice = '{code}A' AND mov_cau = 93 AND mov_quantita = 3"));

            // Without the production causals the load is refused.
            DbUtils.GetImpoOptions().dit_cau_sfipro = 0;
            (status, _) = await _api.Send(HttpMethod.Post, "api/distinte/post", ApiFixture.Rows(head));
            Assert.Equal(400, status);
            DbUtils.GetImpoOptions().dit_cau_sfipro = 94;
        }

        [Fact]
        public async Task Payment_batches_list_and_get_with_rows()
        {
            _api.Sql("INSERT INTO admin.clienti1 (cli_codice, cli_desc) VALUES (9201, 'CLIENTE DISTINTA')");
            // Batch 9201 names client 9201 and has two rows. Batch 9202 names no client, so a
            // search on the client description finds only 9201.
            _api.Sql("INSERT INTO admin.scapaghe (dsp_relaz, dsp_codice, dsp_clifor, dsp_totale) VALUES (0, 9201, 9201, 250), (0, 9202, 0, 10)");
            _api.Sql("INSERT INTO admin.scapagro (dsr_relaz, dsr_codice, dsr_idx) VALUES (0, 9201, 1), (0, 9201, 2)");
            var (status, body) = await _api.Get("api/distintepag/getjoined?search=DISTINTA&inlinecount=true");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(1, (int)body["RecordsTotal"]);
            Assert.Equal("CLIENTE DISTINTA", (string)body["Data"][0]["cli_desc"]);
            (status, body) = await _api.Get("api/distintepag/getjoined?top=1&skip=1&filter=dsp_codice >= 9201");
            Assert.Equal(9202, (int)body["Data"][0]["dsp_codice"]);

            (status, body) = await _api.Get("api/distintepag/getjoinedbyid/0/9201");
            Assert.True(status == 200, body?.ToString());
            Assert.Equal(250, (double)body["Data"][0]["dsp_totale"]);
            Assert.Equal(2, ((JArray)body["Data"][0]["dsr_list"]).Count);
            (status, _) = await _api.Get("api/distintepag/getjoinedbyid/1/9201");
            Assert.Equal(404, status);
        }
    }
}
