/*
 * Recomputes one document row's derived totals in place (tare, weight, discounts, net and taxable
 * amounts, overall reduction) and returns a per-unit amount. A command is needed only for the
 * VAT-rate lookup; when none is passed, a connection is opened and the method calls itself once
 * with a command on it.
 */
namespace FacileWebApiService.Extensions;

using FacileWebApiService.Models;
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

/// <summary>
/// Extensions for base FatRow s and derived downloadable FatRow s
/// </summary>
public static class FatRowExtensions
{
    /// <summary>
    /// Recalc a row of a document
    /// </summary>
    /// <param name="rig">row to be recalculated</param>
    /// <param name="cmd"> OdbcCommand cmd</param>
    public static double Recalc(this FatRowDb rig, ref OdbcCommand? cmd)
    {
        if (cmd == null)
        {
            using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
            {
                connection.Open();
                cmd = new OdbcCommand()
                {
                    Connection = connection
                };
                var ret = Recalc(rig, ref cmd);
                return (ret);
            }
        }
        else
        {
            double sco1, scoval2, scoval3, scoval4, scoval5, scoval6, scoval7, prezzo_net;

            // Tare is rebuilt when forced or when a packaging part is non-zero: altre 0.5, colli 4
            // and imballo 0.2 give 1.3; otherwise the stored tare is kept.
            if (rig.rig_tara_recalc || !rig.rig_tara_altre.TestIfZero(3) || !rig.rig_tara_imballo.TestIfZero(3))
            {
                rig.rig_tara = rig.rig_tara_altre + rig.rig_colli * rig.rig_tara_imballo;
            }

            // Each of the seven discounts applies to the price left after the previous ones, so
            // price 100 with 10% then 5% gives 10 and 4.5, a net of 85.5.
            sco1 = rig.rig_prezzo * (rig.rig_sconto1 / 100d);
            scoval2 = (rig.rig_prezzo - sco1) * (rig.rig_sconto2 / 100d);
            scoval3 = (rig.rig_prezzo - sco1 - scoval2) * (rig.rig_sconto3 / 100d);
            scoval4 = (rig.rig_prezzo - sco1 - scoval2 - scoval3) * (rig.rig_sconto4 / 100d);
            scoval5 = (rig.rig_prezzo - sco1 - scoval2 - scoval3 - scoval4) * (rig.rig_sconto5 / 100d);
            scoval6 = (rig.rig_prezzo - sco1 - scoval2 - scoval3 - scoval4 - scoval5) * (rig.rig_sconto6 / 100d);
            scoval7 = (rig.rig_prezzo - sco1 - scoval2 - scoval3 - scoval4 - scoval5 - scoval6) * (rig.rig_sconto7 / 100d);

            rig.rig_tot_peso = rig.rig_qta * rig.rig_coef_mol * rig.rig_coef_mol2 * rig.rig_peso;
            // Percentage discounts count on quantity net of tare; the flat value discount and the
            // discount on the free-goods quantity are then added before rounding.
            rig.rig_tot_sconto = ((rig.rig_qta - rig.rig_tara) * rig.rig_coef_mol * rig.rig_coef_mol2 * (sco1 + scoval2 + scoval3 + scoval4 + scoval5 + scoval6 + scoval7));
            rig.rig_tot_sconto += rig.rig_scovalore;
            rig.rig_tot_sconto += rig.rig_scomerce * rig.rig_coef_mol * rig.rig_coef_mol2 * (sco1 + scoval2 + scoval3 + scoval4 + scoval5 + scoval6 + scoval7);
            rig.rig_tot_sconto = Math.Round(rig.rig_tot_sconto, 2, MidpointRounding.AwayFromZero);

            prezzo_net = rig.rig_prezzo - sco1 - scoval2 - scoval3 - scoval4 - scoval5 - scoval6 - scoval7;
            // Billable quantity excludes both tare and free goods, extra charges are added per
            // unit, and the flat discount is subtracted once from the total.
            rig.rig_importo = Math.Round((rig.rig_qta - rig.rig_tara - rig.rig_scomerce) * rig.rig_coef_mol * rig.rig_coef_mol2 * (prezzo_net + rig.rig_spese) -
                                         rig.rig_scovalore, 2, MidpointRounding.AwayFromZero);

            rig.rig_sco_iva_esc = 0;
            
            rig.rig_importo_impo = rig.rig_importo;
            // When prices include VAT, the rate is looked up and stripped, so 122 at 22% becomes
            // 100; if the lookup fails, the amount stays VAT-inclusive.
            if (rig.rig_iva_inclusa != 0)
            {
                CodivaDb aliquota = new CodivaDb();
                if (FacileWebApiService.Models.CodivaDb.Search(ref cmd, rig.rig_iva, ref aliquota, false))
                {
                    rig.rig_importo_impo = Math.Round(rig.rig_importo_impo / (1d + aliquota.iva_aliq / 100d), 2, MidpointRounding.AwayFromZero);
                }
            }
            // Same quantities and flat discount at list price, with no percentage discounts; this
            // is the base for the overall reduction.
            double importo_iva_sconteggio = Math.Round((rig.rig_qta - rig.rig_tara - rig.rig_scomerce) * rig.rig_coef_mol * rig.rig_coef_mol2 * (rig.rig_prezzo + rig.rig_spese) - rig.rig_scovalore,
                2, MidpointRounding.AwayFromZero);

            if (!importo_iva_sconteggio.TestIfZero(4))
            {
                // Overall reduction in percent of taxable against gross: 80 against 100 gives 20.
                // With a zero gross it stays 0.
                rig.rig_sco_iva_esc = (float)(100 - ((rig.rig_importo_impo / importo_iva_sconteggio) * 100));
            }

            // With a non-zero quantity the result is the rounded amount per unit; otherwise the
            // gross amount is returned.
            if (!rig.rig_qta.TestIfZero(3))
            {
                return Math.Round(rig.rig_importo / rig.rig_qta, 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                return (importo_iva_sconteggio);
            }
        }
    }
}
