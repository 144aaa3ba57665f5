using System.Collections.Generic;

namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// One bank account (sotcon under the company's bank ledger) of the financial dashboard, with
    /// its balance, open due dates, open orders and the total they give.
    /// </summary>
    public class BancheCruscotto
    {
        public int cru_codice { get; set; }
        public string cru_desc { get; set; }
        public double cru_saldo { get; set; }
        public double cru_sca_att { get; set; }
        public double cru_ord_cli { get; set; }
        public double cru_sca_pas { get; set; }
        public double cru_ord_for { get; set; }
        public double cru_totale { get; set; }
        public BancheCruscotto()
        {
            BancheCruscotto e = this;
            Helpers.DbUtils.Initialize(ref e, false);
        }
    }

    /// <summary>
    /// Financial dashboard (api/scadenze/cruscotto): bank balances, open receivable and payable
    /// due dates (all, certain, overdue), circulating credit and open orders, with a row a bank.
    /// </summary>
    public class CruscottoFinanziario
    {
        public double saldo_ban { get; set; }
        public double sca_att { get; set; }
        public double sca_att_certe { get; set; }
        public double sca_att_sof { get; set; }
        public double sca_pas { get; set; }
        public double sca_pas_certe { get; set; }
        public double sca_pas_sof { get; set; }
        public double credito_circolante { get; set; }
        public double tot_ordini_cli { get; set; }
        public double tot_ordini_for { get; set; }
        public List<BancheCruscotto> rows { get; set; }
        public CruscottoFinanziario()
        {
            CruscottoFinanziario e = this;
            Helpers.DbUtils.Initialize(ref e, false);
            rows = new List<BancheCruscotto>();
        }
    }
}
