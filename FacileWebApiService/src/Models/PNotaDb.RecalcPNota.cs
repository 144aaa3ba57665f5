/*
 * Recalculates a PNotaDb entry in place. It starts from the entry's seven numbered slots (fields
 * ending _0 to _6) and rebuilds the per-slot split fields and the entry-level totals, then sets
 * the amount of each row in row_list. When no command is passed, it opens its own ODBC connection
 * and calls itself once with a command bound to that connection. Otherwise it hands the caller's
 * command to one CodivaDb.Search per slot, and the iva_noriv and iva_omaggi values of each result
 * steer how that slot is split and counted. Local running sums built in the slot loop feed the
 * document total, the rounding difference and the row amounts. The row pass then writes values
 * into rows by row_imputaz and totals them into pno_dare and pno_avere by row_tipo.
 */
using System;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public partial class PNotaDb
    {
        /// <summary>
        /// Changes pno and the rows in pno.row_list; the method returns nothing. cauCons, cauResa,
        /// bolli and art15 default to 0, so a caller that omits them gets rows with row_imputaz 8,
        /// 9 and 10 set to 0, and non_26 is not reduced. aggiorna decides whether pno_tot_doc is
        /// overwritten with the computed total, or kept with the gap stored in pno_tot_arr.
        /// </summary>
        public static void RecalcPNota(
            ref System.Data.Odbc.OdbcCommand cmd, 
            ref PNotaDb pno, 
            bool aggiorna, 
            double cauCons = 0d, 
            double cauResa = 0d,
            double bolli = 0d,
            double art15 = 0d)
        {
            // A null cmd makes the method build a connection just for this call. A non-null cmd is
            // handed unchanged to CodivaDb.Search for each slot; this method neither opens nor
            // closes its connection in that case.
            if (cmd == null)
            {
                // The connection string comes from DbUtils.GetConnectionString. The using block
                // disposes the connection even if the recursive call throws.
                using (System.Data.Odbc.OdbcConnection cn = new System.Data.Odbc.OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // Opened before the recursive call because the else branch runs every
                    // CodivaDb.Search on this connection.
                    cn.Open();
                    // cmd2 is a local variable, so the caller's cmd is still null when this
                    // returns, and a later call with that same cmd opens a fresh connection again.
                    // The results still reach the caller because PNotaDb is a class and its
                    // instance is changed in place.
                    var cmd2 = new System.Data.Odbc.OdbcCommand { Connection = cn };
                    // This has to run inside the using block. CodivaDb.Search runs on cmd2, and
                    // once the block ends cn is disposed and cmd2 can no longer reach the database.
                    RecalcPNota(ref cmd2, ref pno, aggiorna, cauCons, cauResa, bolli, art15);
                    // Closes explicitly before the using block disposes the connection. If the
                    // recursive call throws, this line is skipped and disposal alone closes it.
                    cn.Close();
                }
            }
            else
            {
                // Running sums for this pass only. non_26 collects every slot's pno_impo_N, and
                // later has cauCons, bolli and art15 taken off. total collects pno_impo_N plus
                // pno_imposta_N per slot, or pno_imposta_N alone where iva_omaggi is nonzero.
                // passivo and impo split the pno_impo_N values by sign, and ivaNegativa and
                // ivaPositiva split the pno_imposta_N values by sign.
                double total = 0, non_26 = 0, passivo = 0, impo = 0, ivaNegativa = 0, ivaPositiva = 0;
                // The entry totals are zeroed first because both loops below only add to them with
                // +=. Without this, a second call on the same pno would add every slot and row
                // again on top of the old totals. pno_tot_squ, pno_dare and pno_avere are filled
                // only by the row loop at the end.
                pno.pno_tot_det = 0;
                pno.pno_tot_ind = 0;
                pno.pno_tot_squ = 0;
                pno.pno_dare = 0;
                pno.pno_avere = 0;

                // pno_tot_iva receives every pno_imposta_N. Each pno_impo_N goes into exactly one
                // of the other five totals, chosen by that slot's pno_tip_N.
                pno.pno_tot_imp = 0;
                pno.pno_tot_iva = 0;
                pno.pno_tot_esente = 0;
                pno.pno_tot_non_imp = 0;
                pno.pno_tot_non_sog = 0;
                pno.pno_tot_non_82 = 0;

                // Seven passes, one per numbered slot; the switch on i picks the block for that
                // slot. The seven blocks are identical apart from the field suffix, so a change to
                // the slot logic has to be made in all seven cases or the slots will be computed
                // differently. Every pass calls CodivaDb.Search once, so each recalculation makes
                // seven lookups even when most slots hold zero.
                for (int i = 0; i < 7; i++)
                {
                    switch (i)
                    {
                        case 0:
                            // A fresh CodivaDb is created for each slot, so values from one slot's
                            // lookup cannot carry over into the next. Only iva_noriv and
                            // iva_omaggi are read from it below.
                            CodivaDb iv0 = new CodivaDb();
                            // The slot's pno_iva_0 is passed as the search value and iv0 by ref.
                            // Whatever iv0 holds afterwards decides the split field chosen for
                            // pno_reg 2 and 6 (via iva_noriv) and how the slot counts toward total
                            // (via iva_omaggi).
                            CodivaDb.Search(ref cmd, pno.pno_iva_0, ref iv0);

                            // All per-slot split fields are cleared before the pno_reg switch sets
                            // some of them. So a pno_reg value other than 2, 3, 4, 6 or 7 leaves
                            // all of them at 0. Also, when pno_reg changes between calls, the
                            // fields the new value does not touch cannot keep values from an
                            // earlier calculation.
                            pno.pno_impo_beni_rivendita_0 = 0;
                            pno.pno_impo_altri_acquisti_0 = 0;
                            pno.pno_impo_ricavi_fatture_0 = 0;
                            pno.pno_impo_corrispettivi_0 = 0;
                            pno.pno_impo_indetraibile_0 = 0;
                            pno.pno_impo_ventilato_0 = 0;

                            // The pno_iva_*_0 fields mirror the pno_impo_*_0 fields but are built
                            // from pno_imposta_0. pno_iva_split_payment_0 is set only in the
                            // pno_reg 3 branch.
                            pno.pno_iva_beni_rivendita_0 = 0;
                            pno.pno_iva_altri_acquisti_0 = 0;
                            pno.pno_iva_ricavi_fatture_0 = 0;
                            pno.pno_iva_corrispettivi_0 = 0;
                            pno.pno_iva_indetraibile_0 = 0;
                            pno.pno_iva_ventilato_0 = 0;
                            pno.pno_iva_split_payment_0 = 0;

                            // pno_imposta_0 is divided by the percentage pno_ind_0. The share
                            // pno_imposta_0 * pno_ind_0 / 100 is rounded to 2 decimals with
                            // midpoints away from zero and added to pno_tot_ind. The rest is taken
                            // as a difference and added here, so the two parts add back to
                            // pno_imposta_0. Example: with pno_ind_0 = 100 and pno_imposta_0 = 22,
                            // the share is 22 and pno_tot_det gets 0; with pno_ind_0 = 0, all 22
                            // goes to pno_tot_det. This runs for every pno_reg, unlike the split
                            // below.
                            pno.pno_tot_det += pno.pno_imposta_0 - System.Math.Round(pno.pno_imposta_0 * (pno.pno_ind_0 / 100), 2, MidpointRounding.AwayFromZero);
                            // The same rounded share as in the line above, computed again rather
                            // than stored. Both expressions must stay identical, or pno_tot_det
                            // and pno_tot_ind stop adding up to the slot's pno_imposta_0.
                            pno.pno_tot_ind += System.Math.Round(pno.pno_imposta_0 * (pno.pno_ind_0 / 100), 2, MidpointRounding.AwayFromZero);

                            // pno_reg picks which per-slot fields receive the slot. Values 2 and 6
                            // split the slot by pno_ind_0, 3 and 7 copy it to the ricavi_fatture
                            // fields, and 4 copies it to the corrispettivi fields. Any other value
                            // fills none of them, so they keep the zeros set above.
                            switch (pno.pno_reg)
                            {
                                case 2:
                                case 6:
                                    // An iva_noriv of 0 sends the slot to the beni_rivendita
                                    // fields; any other value sends it to the altri_acquisti
                                    // fields. In both branches the pno_ind_0 share goes to the
                                    // indetraibile fields.
                                    if (iv0.iva_noriv == 0)
                                    {
                                        // Each pair is split by the same rule as pno_tot_det and
                                        // pno_tot_ind: the rounded share goes to the indetraibile
                                        // field and the remainder goes here. Example: with
                                        // pno_impo_0 = 100 and pno_ind_0 = 0, beni_rivendita gets
                                        // 100 and indetraibile gets 0.
                                        pno.pno_impo_beni_rivendita_0 = pno.pno_impo_0 - System.Math.Round(pno.pno_impo_0 * (pno.pno_ind_0 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_impo_indetraibile_0 = System.Math.Round(pno.pno_impo_0 * (pno.pno_ind_0 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_beni_rivendita_0 = pno.pno_imposta_0 - System.Math.Round(pno.pno_imposta_0 * (pno.pno_ind_0 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_indetraibile_0 = System.Math.Round(pno.pno_imposta_0 * (pno.pno_ind_0 / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    else
                                    {
                                        // Mirrors the branch above with altri_acquisti in place of
                                        // beni_rivendita; the indetraibile fields are computed
                                        // identically in both branches.
                                        pno.pno_impo_altri_acquisti_0 = pno.pno_impo_0 - System.Math.Round(pno.pno_impo_0 * (pno.pno_ind_0 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_impo_indetraibile_0 = System.Math.Round(pno.pno_impo_0 * (pno.pno_ind_0 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_altri_acquisti_0 = pno.pno_imposta_0 - System.Math.Round(pno.pno_imposta_0 * (pno.pno_ind_0 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_indetraibile_0 = System.Math.Round(pno.pno_imposta_0 * (pno.pno_ind_0 / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    break;
                                case 3:
                                case 7:
                                    // Whole amounts, with no pno_ind_0 split. For pno_reg 3 and 7
                                    // the indetraibile fields stay 0 even when pno_ind_0 is
                                    // nonzero, although pno_tot_ind has still taken its share
                                    // above.
                                    pno.pno_impo_ricavi_fatture_0 = pno.pno_impo_0;
                                    pno.pno_iva_ricavi_fatture_0 = pno.pno_imposta_0;
                                    // Only pno_reg 3 with pno_split_payment set copies
                                    // pno_imposta_0 into the split payment field. pno_reg 7 never
                                    // does, even when the flag is set.
                                    if ((pno.pno_reg == 3) && pno.pno_split_payment)
                                    {
                                        pno.pno_iva_split_payment_0 = pno.pno_imposta_0;
                                    }
                                    break;
                                case 4:
                                    // pno_reg 4 copies both values whole, again with no pno_ind_0
                                    // split.
                                    pno.pno_impo_corrispettivi_0 = pno.pno_impo_0;
                                    pno.pno_iva_corrispettivi_0 = pno.pno_imposta_0;
                                    break;
                            }

                            // Sign split: a negative pno_impo_0 adds to passivo, a positive one
                            // adds to impo, and zero adds to neither. So passivo is never above 0
                            // and impo never below 0; the rows with imputation 13 and 15 later
                            // take their absolute values.
                            if (pno.pno_impo_0 < 0)
                            {
                                passivo = passivo + pno.pno_impo_0;
                            }
                            if (pno.pno_impo_0 > 0)
                            {
                                impo = impo + pno.pno_impo_0;
                            }

                            // The same sign split for pno_imposta_0, into ivaNegativa and
                            // ivaPositiva, which are used by row imputations 14 and 16.
                            if (pno.pno_imposta_0 < 0)
                            {
                                ivaNegativa = ivaNegativa + pno.pno_imposta_0;
                            }
                            if (pno.pno_imposta_0 > 0)
                            {
                                ivaPositiva = ivaPositiva + pno.pno_imposta_0;
                            }
                            // pno_tot_iva is a net sum that keeps signs. Example: slots of +22 and
                            // -22 give 0 here, while ivaPositiva is 22 and ivaNegativa is -22.
                            pno.pno_tot_iva = pno.pno_tot_iva + pno.pno_imposta_0;

                            // Each slot goes into exactly one bucket. pno_tip_0 values 2, 3, 4 and
                            // 6 have their own totals, and every other value, including 0, lands
                            // in pno_tot_imp. So the five bucket totals together equal the sum of
                            // the seven pno_impo_N.
                            switch (pno.pno_tip_0)
                            {
                                case 2:
                                    pno.pno_tot_esente += pno.pno_impo_0;
                                    break;
                                case 3:
                                    pno.pno_tot_non_imp += pno.pno_impo_0;
                                    break;
                                case 4:
                                    pno.pno_tot_non_sog += pno.pno_impo_0;
                                    break;
                                case 6:
                                    pno.pno_tot_non_82 += pno.pno_impo_0;
                                    break;
                                default:
                                    pno.pno_tot_imp += pno.pno_impo_0;
                                    break;
                            }

                            // Both branches add pno_impo_0 to non_26; only total differs. Example:
                            // with pno_impo_0 = 100 and pno_imposta_0 = 22, total grows by 122
                            // when iva_omaggi is 0 and by 22 otherwise. So with iva_omaggi set,
                            // the amount is left out of total but still reaches non_26.
                            if (iv0.iva_omaggi == 0)
                            {
                                non_26 = non_26 + pno.pno_impo_0;
                                total = total + (pno.pno_impo_0 + pno.pno_imposta_0);
                            }
                            else
                            {
                                non_26 = non_26 + pno.pno_impo_0;
                                total = total + pno.pno_imposta_0;
                            }

                            break;
                        // Slot 1 follows the same steps as slot 0 on the _1 fields, with its own
                        // lookup on pno_iva_1 into iv1.
                        case 1:
                            CodivaDb iv1 = new CodivaDb();
                            CodivaDb.Search(ref cmd, pno.pno_iva_1, ref iv1);

                            pno.pno_impo_beni_rivendita_1 = 0;
                            pno.pno_impo_altri_acquisti_1 = 0;
                            pno.pno_impo_ricavi_fatture_1 = 0;
                            pno.pno_impo_corrispettivi_1 = 0;
                            pno.pno_impo_indetraibile_1 = 0;
                            pno.pno_impo_ventilato_1 = 0;

                            pno.pno_iva_beni_rivendita_1 = 0;
                            pno.pno_iva_altri_acquisti_1 = 0;
                            pno.pno_iva_ricavi_fatture_1 = 0;
                            pno.pno_iva_corrispettivi_1 = 0;
                            pno.pno_iva_indetraibile_1 = 0;
                            pno.pno_iva_ventilato_1 = 0;
                            pno.pno_iva_split_payment_1 = 0;

                            pno.pno_tot_det += pno.pno_imposta_1 - System.Math.Round(pno.pno_imposta_1 * (pno.pno_ind_1 / 100), 2, MidpointRounding.AwayFromZero);
                            pno.pno_tot_ind += System.Math.Round(pno.pno_imposta_1 * (pno.pno_ind_1 / 100), 2, MidpointRounding.AwayFromZero);

                            switch (pno.pno_reg)
                            {
                                case 2:
                                case 6:
                                    if (iv1.iva_noriv == 0)
                                    {
                                        pno.pno_impo_beni_rivendita_1 = pno.pno_impo_1 - System.Math.Round(pno.pno_impo_1 * (pno.pno_ind_1 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_impo_indetraibile_1 = System.Math.Round(pno.pno_impo_1 * (pno.pno_ind_1 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_beni_rivendita_1 = pno.pno_imposta_1 - System.Math.Round(pno.pno_imposta_1 * (pno.pno_ind_1 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_indetraibile_1 = System.Math.Round(pno.pno_imposta_1 * (pno.pno_ind_1 / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    else
                                    {
                                        pno.pno_impo_altri_acquisti_1 = pno.pno_impo_1 - System.Math.Round(pno.pno_impo_1 * (pno.pno_ind_1 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_impo_indetraibile_1 = System.Math.Round(pno.pno_impo_1 * (pno.pno_ind_1 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_altri_acquisti_1 = pno.pno_imposta_1 - System.Math.Round(pno.pno_imposta_1 * (pno.pno_ind_1 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_indetraibile_1 = System.Math.Round(pno.pno_imposta_1 * (pno.pno_ind_1 / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    break;
                                case 3:
                                case 7:
                                    pno.pno_impo_ricavi_fatture_1 = pno.pno_impo_1;
                                    pno.pno_iva_ricavi_fatture_1 = pno.pno_imposta_1;
                                    if ((pno.pno_reg == 3) && pno.pno_split_payment)
                                    {
                                        pno.pno_iva_split_payment_1 = pno.pno_imposta_1;
                                    }
                                    break;
                                case 4:
                                    pno.pno_impo_corrispettivi_1 = pno.pno_impo_1;
                                    pno.pno_iva_corrispettivi_1 = pno.pno_imposta_1;
                                    break;
                            }

                            if (pno.pno_impo_1 < 0)
                            {
                                passivo = passivo + pno.pno_impo_1;
                            }
                            if (pno.pno_impo_1 > 0)
                            {
                                impo = impo + pno.pno_impo_1;
                            }

                            if (pno.pno_imposta_1 < 0)
                            {
                                ivaNegativa = ivaNegativa + pno.pno_imposta_1;
                            }
                            if (pno.pno_imposta_1 > 0)
                            {
                                ivaPositiva = ivaPositiva + pno.pno_imposta_1;
                            }
                            pno.pno_tot_iva = pno.pno_tot_iva + pno.pno_imposta_1;

                            // pno_tip_1 is read whatever pno_reg is, so the bucket totals are
                            // filled for every pno_reg, including values that the pno_reg switch
                            // leaves unhandled.
                            switch (pno.pno_tip_1)
                            {
                                case 2:
                                    pno.pno_tot_esente += pno.pno_impo_1;
                                    break;
                                case 3:
                                    pno.pno_tot_non_imp += pno.pno_impo_1;
                                    break;
                                case 4:
                                    pno.pno_tot_non_sog += pno.pno_impo_1;
                                    break;
                                case 6:
                                    pno.pno_tot_non_82 += pno.pno_impo_1;
                                    break;
                                default:
                                    pno.pno_tot_imp += pno.pno_impo_1;
                                    break;
                            }

                            if (iv1.iva_omaggi == 0)
                            {
                                non_26 = non_26 + pno.pno_impo_1;
                                // Unlike slot 0, this adds the two values one after the other
                                // rather than as a parenthesised pair; the result matches up to
                                // double rounding.
                                total = total + pno.pno_impo_1 + pno.pno_imposta_1;
                            }
                            else
                            {
                                non_26 = non_26 + pno.pno_impo_1;
                                total = total + pno.pno_imposta_1;
                            }

                            break;
                        // Slot 2 is handled like slot 0 on the _2 fields, with its lookup on
                        // pno_iva_2.
                        case 2:
                            CodivaDb iv2 = new CodivaDb();
                            CodivaDb.Search(ref cmd, pno.pno_iva_2, ref iv2);

                            pno.pno_impo_beni_rivendita_2 = 0;
                            pno.pno_impo_altri_acquisti_2 = 0;
                            pno.pno_impo_ricavi_fatture_2 = 0;
                            pno.pno_impo_corrispettivi_2 = 0;
                            pno.pno_impo_indetraibile_2 = 0;
                            pno.pno_impo_ventilato_2 = 0;

                            pno.pno_iva_beni_rivendita_2 = 0;
                            pno.pno_iva_altri_acquisti_2 = 0;
                            pno.pno_iva_ricavi_fatture_2 = 0;
                            pno.pno_iva_corrispettivi_2 = 0;
                            pno.pno_iva_indetraibile_2 = 0;
                            pno.pno_iva_ventilato_2 = 0;
                            pno.pno_iva_split_payment_2 = 0;

                            pno.pno_tot_det += pno.pno_imposta_2 - System.Math.Round(pno.pno_imposta_2 * (pno.pno_ind_2 / 100), 2, MidpointRounding.AwayFromZero);
                            pno.pno_tot_ind += System.Math.Round(pno.pno_imposta_2 * (pno.pno_ind_2 / 100), 2, MidpointRounding.AwayFromZero);

                            switch (pno.pno_reg)
                            {
                                case 2:
                                case 6:
                                    if (iv2.iva_noriv == 0)
                                    {
                                        // Example: with pno_ind_2 = 100, the whole pno_impo_2 goes
                                        // to pno_impo_indetraibile_2 and pno_impo_beni_rivendita_2
                                        // gets 0.
                                        pno.pno_impo_beni_rivendita_2 = pno.pno_impo_2 - System.Math.Round(pno.pno_impo_2 * (pno.pno_ind_2 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_impo_indetraibile_2 = System.Math.Round(pno.pno_impo_2 * (pno.pno_ind_2 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_beni_rivendita_2 = pno.pno_imposta_2 - System.Math.Round(pno.pno_imposta_2 * (pno.pno_ind_2 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_indetraibile_2 = System.Math.Round(pno.pno_imposta_2 * (pno.pno_ind_2 / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    else
                                    {
                                        pno.pno_impo_altri_acquisti_2 = pno.pno_impo_2 - System.Math.Round(pno.pno_impo_2 * (pno.pno_ind_2 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_impo_indetraibile_2 = System.Math.Round(pno.pno_impo_2 * (pno.pno_ind_2 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_altri_acquisti_2 = pno.pno_imposta_2 - System.Math.Round(pno.pno_imposta_2 * (pno.pno_ind_2 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_indetraibile_2 = System.Math.Round(pno.pno_imposta_2 * (pno.pno_ind_2 / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    break;
                                case 3:
                                case 7:
                                    pno.pno_impo_ricavi_fatture_2 = pno.pno_impo_2;
                                    pno.pno_iva_ricavi_fatture_2 = pno.pno_imposta_2;
                                    if ((pno.pno_reg == 3) && pno.pno_split_payment)
                                    {
                                        pno.pno_iva_split_payment_2 = pno.pno_imposta_2;
                                    }
                                    break;
                                case 4:
                                    pno.pno_impo_corrispettivi_2 = pno.pno_impo_2;
                                    pno.pno_iva_corrispettivi_2 = pno.pno_imposta_2;
                                    break;
                            }

                            if (pno.pno_impo_2 < 0)
                            {
                                passivo = passivo + pno.pno_impo_2;
                            }
                            if (pno.pno_impo_2 > 0)
                            {
                                impo = impo + pno.pno_impo_2;
                            }

                            if (pno.pno_imposta_2 < 0)
                            {
                                ivaNegativa = ivaNegativa + pno.pno_imposta_2;
                            }
                            if (pno.pno_imposta_2 > 0)
                            {
                                ivaPositiva = ivaPositiva + pno.pno_imposta_2;
                            }
                            pno.pno_tot_iva = pno.pno_tot_iva + pno.pno_imposta_2;

                            switch (pno.pno_tip_2)
                            {
                                case 2:
                                    pno.pno_tot_esente += pno.pno_impo_2;
                                    break;
                                case 3:
                                    pno.pno_tot_non_imp += pno.pno_impo_2;
                                    break;
                                case 4:
                                    pno.pno_tot_non_sog += pno.pno_impo_2;
                                    break;
                                case 6:
                                    pno.pno_tot_non_82 += pno.pno_impo_2;
                                    break;
                                default:
                                    pno.pno_tot_imp += pno.pno_impo_2;
                                    break;
                            }

                            if (iv2.iva_omaggi == 0)
                            {
                                non_26 = non_26 + pno.pno_impo_2;
                                total = total + pno.pno_impo_2 + pno.pno_imposta_2;
                            }
                            else
                            {
                                non_26 = non_26 + pno.pno_impo_2;
                                total = total + pno.pno_imposta_2;
                            }

                            break;
                        // Slot 3 is handled like slot 0 on the _3 fields. Each slot reads its own
                        // lookup result, so under the same pno_reg two slots with different
                        // pno_iva_N values can land in different split fields.
                        case 3:
                            CodivaDb iv3 = new CodivaDb();
                            CodivaDb.Search(ref cmd, pno.pno_iva_3, ref iv3);

                            pno.pno_impo_beni_rivendita_3 = 0;
                            pno.pno_impo_altri_acquisti_3 = 0;
                            pno.pno_impo_ricavi_fatture_3 = 0;
                            pno.pno_impo_corrispettivi_3 = 0;
                            pno.pno_impo_indetraibile_3 = 0;
                            pno.pno_impo_ventilato_3 = 0;

                            pno.pno_iva_beni_rivendita_3 = 0;
                            pno.pno_iva_altri_acquisti_3 = 0;
                            pno.pno_iva_ricavi_fatture_3 = 0;
                            pno.pno_iva_corrispettivi_3 = 0;
                            pno.pno_iva_indetraibile_3 = 0;
                            pno.pno_iva_ventilato_3 = 0;
                            pno.pno_iva_split_payment_3 = 0;

                            pno.pno_tot_det += pno.pno_imposta_3 - System.Math.Round(pno.pno_imposta_3 * (pno.pno_ind_3 / 100), 2, MidpointRounding.AwayFromZero);
                            pno.pno_tot_ind += System.Math.Round(pno.pno_imposta_3 * (pno.pno_ind_3 / 100), 2, MidpointRounding.AwayFromZero);

                            switch (pno.pno_reg)
                            {
                                case 2:
                                case 6:
                                    if (iv3.iva_noriv == 0)
                                    {
                                        pno.pno_impo_beni_rivendita_3 = pno.pno_impo_3 - System.Math.Round(pno.pno_impo_3 * (pno.pno_ind_3 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_impo_indetraibile_3 = System.Math.Round(pno.pno_impo_3 * (pno.pno_ind_3 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_beni_rivendita_3 = pno.pno_imposta_3 - System.Math.Round(pno.pno_imposta_3 * (pno.pno_ind_3 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_indetraibile_3 = System.Math.Round(pno.pno_imposta_3 * (pno.pno_ind_3 / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    else
                                    {
                                        pno.pno_impo_altri_acquisti_3 = pno.pno_impo_3 - System.Math.Round(pno.pno_impo_3 * (pno.pno_ind_3 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_impo_indetraibile_3 = System.Math.Round(pno.pno_impo_3 * (pno.pno_ind_3 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_altri_acquisti_3 = pno.pno_imposta_3 - System.Math.Round(pno.pno_imposta_3 * (pno.pno_ind_3 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_indetraibile_3 = System.Math.Round(pno.pno_imposta_3 * (pno.pno_ind_3 / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    break;
                                case 3:
                                case 7:
                                    pno.pno_impo_ricavi_fatture_3 = pno.pno_impo_3;
                                    pno.pno_iva_ricavi_fatture_3 = pno.pno_imposta_3;
                                    if ((pno.pno_reg == 3) && pno.pno_split_payment)
                                    {
                                        pno.pno_iva_split_payment_3 = pno.pno_imposta_3;
                                    }
                                    break;
                                case 4:
                                    pno.pno_impo_corrispettivi_3 = pno.pno_impo_3;
                                    pno.pno_iva_corrispettivi_3 = pno.pno_imposta_3;
                                    break;
                            }

                            // A negative amount also lowers the signed sums. Example: pno_impo_3 =
                            // -50 adds -50 to passivo, and lowers both non_26 and the pno_tip_3
                            // bucket by 50.
                            if (pno.pno_impo_3 < 0)
                            {
                                passivo = passivo + pno.pno_impo_3;
                            }
                            if (pno.pno_impo_3 > 0)
                            {
                                impo = impo + pno.pno_impo_3;
                            }

                            if (pno.pno_imposta_3 < 0)
                            {
                                ivaNegativa = ivaNegativa + pno.pno_imposta_3;
                            }
                            if (pno.pno_imposta_3 > 0)
                            {
                                ivaPositiva = ivaPositiva + pno.pno_imposta_3;
                            }
                            pno.pno_tot_iva = pno.pno_tot_iva + pno.pno_imposta_3;

                            switch (pno.pno_tip_3)
                            {
                                case 2:
                                    pno.pno_tot_esente += pno.pno_impo_3;
                                    break;
                                case 3:
                                    pno.pno_tot_non_imp += pno.pno_impo_3;
                                    break;
                                case 4:
                                    pno.pno_tot_non_sog += pno.pno_impo_3;
                                    break;
                                case 6:
                                    pno.pno_tot_non_82 += pno.pno_impo_3;
                                    break;
                                default:
                                    pno.pno_tot_imp += pno.pno_impo_3;
                                    break;
                            }

                            if (iv3.iva_omaggi == 0)
                            {
                                non_26 = non_26 + pno.pno_impo_3;
                                total = total + pno.pno_impo_3 + pno.pno_imposta_3;
                            }
                            else
                            {
                                non_26 = non_26 + pno.pno_impo_3;
                                total = total + pno.pno_imposta_3;
                            }

                            break;
                        // Slot 4 is handled like slot 0 on the _4 fields, with its lookup on
                        // pno_iva_4.
                        case 4:
                            CodivaDb iv4 = new CodivaDb();
                            CodivaDb.Search(ref cmd, pno.pno_iva_4, ref iv4);

                            pno.pno_impo_beni_rivendita_4 = 0;
                            pno.pno_impo_altri_acquisti_4 = 0;
                            pno.pno_impo_ricavi_fatture_4 = 0;
                            pno.pno_impo_corrispettivi_4 = 0;
                            pno.pno_impo_indetraibile_4 = 0;
                            pno.pno_impo_ventilato_4 = 0;

                            pno.pno_iva_beni_rivendita_4 = 0;
                            pno.pno_iva_altri_acquisti_4 = 0;
                            pno.pno_iva_ricavi_fatture_4 = 0;
                            pno.pno_iva_corrispettivi_4 = 0;
                            pno.pno_iva_indetraibile_4 = 0;
                            pno.pno_iva_ventilato_4 = 0;
                            pno.pno_iva_split_payment_4 = 0;

                            // pno_tot_det and pno_tot_ind keep accumulating across slots. Example:
                            // if earlier slots left them at 13.2 and 8.8, a slot 4 with
                            // pno_imposta_4 = 10 and pno_ind_4 = 0 raises pno_tot_det to 23.2 and
                            // leaves pno_tot_ind at 8.8.
                            pno.pno_tot_det += pno.pno_imposta_4 - System.Math.Round(pno.pno_imposta_4 * (pno.pno_ind_4 / 100), 2, MidpointRounding.AwayFromZero);
                            pno.pno_tot_ind += System.Math.Round(pno.pno_imposta_4 * (pno.pno_ind_4 / 100), 2, MidpointRounding.AwayFromZero);

                            switch (pno.pno_reg)
                            {
                                case 2:
                                case 6:
                                    if (iv4.iva_noriv == 0)
                                    {
                                        pno.pno_impo_beni_rivendita_4 = pno.pno_impo_4 - System.Math.Round(pno.pno_impo_4 * (pno.pno_ind_4 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_impo_indetraibile_4 = System.Math.Round(pno.pno_impo_4 * (pno.pno_ind_4 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_beni_rivendita_4 = pno.pno_imposta_4 - System.Math.Round(pno.pno_imposta_4 * (pno.pno_ind_4 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_indetraibile_4 = System.Math.Round(pno.pno_imposta_4 * (pno.pno_ind_4 / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    else
                                    {
                                        pno.pno_impo_altri_acquisti_4 = pno.pno_impo_4 - System.Math.Round(pno.pno_impo_4 * (pno.pno_ind_4 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_impo_indetraibile_4 = System.Math.Round(pno.pno_impo_4 * (pno.pno_ind_4 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_altri_acquisti_4 = pno.pno_imposta_4 - System.Math.Round(pno.pno_imposta_4 * (pno.pno_ind_4 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_indetraibile_4 = System.Math.Round(pno.pno_imposta_4 * (pno.pno_ind_4 / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    break;
                                case 3:
                                case 7:
                                    pno.pno_impo_ricavi_fatture_4 = pno.pno_impo_4;
                                    pno.pno_iva_ricavi_fatture_4 = pno.pno_imposta_4;
                                    if ((pno.pno_reg == 3) && pno.pno_split_payment)
                                    {
                                        pno.pno_iva_split_payment_4 = pno.pno_imposta_4;
                                    }
                                    break;
                                case 4:
                                    pno.pno_impo_corrispettivi_4 = pno.pno_impo_4;
                                    pno.pno_iva_corrispettivi_4 = pno.pno_imposta_4;
                                    break;
                            }

                            if (pno.pno_impo_4 < 0)
                            {
                                passivo = passivo + pno.pno_impo_4;
                            }
                            if (pno.pno_impo_4 > 0)
                            {
                                impo = impo + pno.pno_impo_4;
                            }

                            if (pno.pno_imposta_4 < 0)
                            {
                                ivaNegativa = ivaNegativa + pno.pno_imposta_4;
                            }
                            if (pno.pno_imposta_4 > 0)
                            {
                                ivaPositiva = ivaPositiva + pno.pno_imposta_4;
                            }
                            pno.pno_tot_iva = pno.pno_tot_iva + pno.pno_imposta_4;

                            switch (pno.pno_tip_4)
                            {
                                case 2:
                                    pno.pno_tot_esente += pno.pno_impo_4;
                                    break;
                                case 3:
                                    pno.pno_tot_non_imp += pno.pno_impo_4;
                                    break;
                                case 4:
                                    pno.pno_tot_non_sog += pno.pno_impo_4;
                                    break;
                                case 6:
                                    pno.pno_tot_non_82 += pno.pno_impo_4;
                                    break;
                                default:
                                    pno.pno_tot_imp += pno.pno_impo_4;
                                    break;
                            }

                            if (iv4.iva_omaggi == 0)
                            {
                                non_26 = non_26 + pno.pno_impo_4;
                                total = total + pno.pno_impo_4 + pno.pno_imposta_4;
                            }
                            else
                            {
                                non_26 = non_26 + pno.pno_impo_4;
                                total = total + pno.pno_imposta_4;
                            }

                            break;
                        // Slot 5 is handled like slot 0 on the _5 fields, with its lookup on
                        // pno_iva_5.
                        case 5:
                            CodivaDb iv5 = new CodivaDb();
                            CodivaDb.Search(ref cmd, pno.pno_iva_5, ref iv5);

                            pno.pno_impo_beni_rivendita_5 = 0;
                            pno.pno_impo_altri_acquisti_5 = 0;
                            pno.pno_impo_ricavi_fatture_5 = 0;
                            pno.pno_impo_corrispettivi_5 = 0;
                            pno.pno_impo_indetraibile_5 = 0;
                            pno.pno_impo_ventilato_5 = 0;

                            pno.pno_iva_beni_rivendita_5 = 0;
                            pno.pno_iva_altri_acquisti_5 = 0;
                            pno.pno_iva_ricavi_fatture_5 = 0;
                            pno.pno_iva_corrispettivi_5 = 0;
                            pno.pno_iva_indetraibile_5 = 0;
                            pno.pno_iva_ventilato_5 = 0;
                            pno.pno_iva_split_payment_5 = 0;

                            pno.pno_tot_det += pno.pno_imposta_5 - System.Math.Round(pno.pno_imposta_5 * (pno.pno_ind_5 / 100), 2, MidpointRounding.AwayFromZero);
                            pno.pno_tot_ind += System.Math.Round(pno.pno_imposta_5 * (pno.pno_ind_5 / 100), 2, MidpointRounding.AwayFromZero);

                            switch (pno.pno_reg)
                            {
                                case 2:
                                case 6:
                                    if (iv5.iva_noriv == 0)
                                    {
                                        pno.pno_impo_beni_rivendita_5 = pno.pno_impo_5 - System.Math.Round(pno.pno_impo_5 * (pno.pno_ind_5 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_impo_indetraibile_5 = System.Math.Round(pno.pno_impo_5 * (pno.pno_ind_5 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_beni_rivendita_5 = pno.pno_imposta_5 - System.Math.Round(pno.pno_imposta_5 * (pno.pno_ind_5 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_indetraibile_5 = System.Math.Round(pno.pno_imposta_5 * (pno.pno_ind_5 / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    else
                                    {
                                        pno.pno_impo_altri_acquisti_5 = pno.pno_impo_5 - System.Math.Round(pno.pno_impo_5 * (pno.pno_ind_5 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_impo_indetraibile_5 = System.Math.Round(pno.pno_impo_5 * (pno.pno_ind_5 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_altri_acquisti_5 = pno.pno_imposta_5 - System.Math.Round(pno.pno_imposta_5 * (pno.pno_ind_5 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_indetraibile_5 = System.Math.Round(pno.pno_imposta_5 * (pno.pno_ind_5 / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    break;
                                case 3:
                                case 7:
                                    pno.pno_impo_ricavi_fatture_5 = pno.pno_impo_5;
                                    pno.pno_iva_ricavi_fatture_5 = pno.pno_imposta_5;
                                    // The split payment copy depends on the entry-wide pno_reg and
                                    // pno_split_payment, not on any per-slot setting. Every slot
                                    // of a pno_reg 3 entry with the flag set gets its own copy of
                                    // its pno_imposta value.
                                    if ((pno.pno_reg == 3) && pno.pno_split_payment)
                                    {
                                        pno.pno_iva_split_payment_5 = pno.pno_imposta_5;
                                    }
                                    break;
                                case 4:
                                    pno.pno_impo_corrispettivi_5 = pno.pno_impo_5;
                                    pno.pno_iva_corrispettivi_5 = pno.pno_imposta_5;
                                    break;
                            }

                            if (pno.pno_impo_5 < 0)
                            {
                                passivo = passivo + pno.pno_impo_5;
                            }
                            if (pno.pno_impo_5 > 0)
                            {
                                impo = impo + pno.pno_impo_5;
                            }

                            if (pno.pno_imposta_5 < 0)
                            {
                                ivaNegativa = ivaNegativa + pno.pno_imposta_5;
                            }
                            if (pno.pno_imposta_5 > 0)
                            {
                                ivaPositiva = ivaPositiva + pno.pno_imposta_5;
                            }
                            pno.pno_tot_iva = pno.pno_tot_iva + pno.pno_imposta_5;

                            switch (pno.pno_tip_5)
                            {
                                case 2:
                                    pno.pno_tot_esente += pno.pno_impo_5;
                                    break;
                                case 3:
                                    pno.pno_tot_non_imp += pno.pno_impo_5;
                                    break;
                                case 4:
                                    pno.pno_tot_non_sog += pno.pno_impo_5;
                                    break;
                                case 6:
                                    pno.pno_tot_non_82 += pno.pno_impo_5;
                                    break;
                                default:
                                    pno.pno_tot_imp += pno.pno_impo_5;
                                    break;
                            }

                            if (iv5.iva_omaggi == 0)
                            {
                                non_26 = non_26 + pno.pno_impo_5;
                                total = total + pno.pno_impo_5 + pno.pno_imposta_5;
                            }
                            else
                            {
                                non_26 = non_26 + pno.pno_impo_5;
                                total = total + pno.pno_imposta_5;
                            }
                            break;
                        // Slot 6 is the last one; once this block ends, the local sums and the
                        // entry totals from the slot pass are final.
                        case 6:
                            CodivaDb iv6 = new CodivaDb();
                            CodivaDb.Search(ref cmd, pno.pno_iva_6, ref iv6);

                            pno.pno_impo_beni_rivendita_6 = 0;
                            pno.pno_impo_altri_acquisti_6 = 0;
                            pno.pno_impo_ricavi_fatture_6 = 0;
                            pno.pno_impo_corrispettivi_6 = 0;
                            pno.pno_impo_indetraibile_6 = 0;
                            pno.pno_impo_ventilato_6 = 0;

                            pno.pno_iva_beni_rivendita_6 = 0;
                            pno.pno_iva_altri_acquisti_6 = 0;
                            pno.pno_iva_ricavi_fatture_6 = 0;
                            pno.pno_iva_corrispettivi_6 = 0;
                            pno.pno_iva_indetraibile_6 = 0;
                            pno.pno_iva_ventilato_6 = 0;
                            pno.pno_iva_split_payment_6 = 0;

                            pno.pno_tot_det += pno.pno_imposta_6 - System.Math.Round(pno.pno_imposta_6 * (pno.pno_ind_6 / 100), 2, MidpointRounding.AwayFromZero);
                            pno.pno_tot_ind += System.Math.Round(pno.pno_imposta_6 * (pno.pno_ind_6 / 100), 2, MidpointRounding.AwayFromZero);

                            switch (pno.pno_reg)
                            {
                                case 2:
                                case 6:
                                    if (iv6.iva_noriv == 0)
                                    {
                                        pno.pno_impo_beni_rivendita_6 = pno.pno_impo_6 - System.Math.Round(pno.pno_impo_6 * (pno.pno_ind_6 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_impo_indetraibile_6 = System.Math.Round(pno.pno_impo_6 * (pno.pno_ind_6 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_beni_rivendita_6 = pno.pno_imposta_6 - System.Math.Round(pno.pno_imposta_6 * (pno.pno_ind_6 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_indetraibile_6 = System.Math.Round(pno.pno_imposta_6 * (pno.pno_ind_6 / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    else
                                    {
                                        pno.pno_impo_altri_acquisti_6 = pno.pno_impo_6 - System.Math.Round(pno.pno_impo_6 * (pno.pno_ind_6 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_impo_indetraibile_6 = System.Math.Round(pno.pno_impo_6 * (pno.pno_ind_6 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_altri_acquisti_6 = pno.pno_imposta_6 - System.Math.Round(pno.pno_imposta_6 * (pno.pno_ind_6 / 100), 2, MidpointRounding.AwayFromZero);
                                        pno.pno_iva_indetraibile_6 = System.Math.Round(pno.pno_imposta_6 * (pno.pno_ind_6 / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    break;
                                case 3:
                                case 7:
                                    pno.pno_impo_ricavi_fatture_6 = pno.pno_impo_6;
                                    pno.pno_iva_ricavi_fatture_6 = pno.pno_imposta_6;
                                    if ((pno.pno_reg == 3) && pno.pno_split_payment)
                                    {
                                        pno.pno_iva_split_payment_6 = pno.pno_imposta_6;
                                    }
                                    break;
                                case 4:
                                    pno.pno_impo_corrispettivi_6 = pno.pno_impo_6;
                                    pno.pno_iva_corrispettivi_6 = pno.pno_imposta_6;
                                    break;
                            }

                            if (pno.pno_impo_6 < 0)
                            {
                                passivo = passivo + pno.pno_impo_6;
                            }
                            if (pno.pno_impo_6 > 0)
                            {
                                impo = impo + pno.pno_impo_6;
                            }

                            if (pno.pno_imposta_6 < 0)
                            {
                                ivaNegativa = ivaNegativa + pno.pno_imposta_6;
                            }
                            if (pno.pno_imposta_6 > 0)
                            {
                                ivaPositiva = ivaPositiva + pno.pno_imposta_6;
                            }
                            pno.pno_tot_iva = pno.pno_tot_iva + pno.pno_imposta_6;

                            switch (pno.pno_tip_6)
                            {
                                case 2:
                                    pno.pno_tot_esente += pno.pno_impo_6;
                                    break;
                                case 3:
                                    pno.pno_tot_non_imp += pno.pno_impo_6;
                                    break;
                                case 4:
                                    pno.pno_tot_non_sog += pno.pno_impo_6;
                                    break;
                                case 6:
                                    pno.pno_tot_non_82 += pno.pno_impo_6;
                                    break;
                                default:
                                    pno.pno_tot_imp += pno.pno_impo_6;
                                    break;
                            }

                            // These are the last additions to non_26 and total. Nothing below
                            // changes total, while non_26 still has cauCons, bolli and art15 taken
                            // off.
                            if (iv6.iva_omaggi == 0)
                            {
                                non_26 = non_26 + pno.pno_impo_6;
                                total = total + pno.pno_impo_6 + pno.pno_imposta_6;
                            }
                            else
                            {
                                non_26 = non_26 + pno.pno_impo_6;
                                total = total + pno.pno_imposta_6;
                            }
                            break;
                    }
                }

                // Only cauCons, bolli and art15 are taken off non_26; cauResa is not. Example:
                // slot amounts summing to 100, with cauCons 5, bolli 2 and art15 0, leave non_26
                // at 93. This runs between the slot loop and the row loop, so rows with imputation
                // 2 and 11 see the reduced value, and total is unaffected.
                non_26 -= cauCons;
                non_26 -= bolli;
                non_26 -= art15;

                // When aggiorna is true, pno_tot_doc is replaced by the computed total and
                // pno_tot_arr is 0. When it is false, the caller's pno_tot_doc is kept and
                // pno_tot_arr records the gap to total. Example: 122.01 against a total of 122
                // gives about 0.01 (doubles are not exact), and 121.99 would give about -0.01.
                if (aggiorna) //senza arrotondamento
                {
                    pno.pno_tot_doc = total;
                    pno.pno_tot_arr = 0;
                }
                else
                {
                    // pno_tot_doc is read as the caller left it; this method neither checks nor
                    // rounds it.
                    pno.pno_tot_arr = pno.pno_tot_doc - total;
                }

                // Runs after all totals are final, because rows copy them. Each row's amount is
                // chosen by row_imputaz. A code not listed below, such as 1 or 12, keeps the
                // row_importo the row already had, and that amount still counts toward pno_dare or
                // pno_avere. row_list must not be null, since foreach over a null reference
                // throws.
                foreach (PNotaRowDb row in pno.row_list)
                {
                    // Each listed code writes an absolute value, so the side of the entry is
                    // carried by row_tipo and never by the sign of row_importo.
                    switch (row.row_imputaz)
                    {
                        case 2:
                            row.row_importo = System.Math.Abs(non_26);
                            break;
                        case 3:
                            row.row_importo = System.Math.Abs(pno.pno_tot_iva);
                            break;
                        case 4:
                            // pno_tot_doc here is already the value chosen by aggiorna above.
                            row.row_importo = System.Math.Abs(pno.pno_tot_doc);
                            break;
                        case 5:
                            // When aggiorna is true this is 0, so the row gets 0.
                            row.row_importo = System.Math.Abs(pno.pno_tot_arr);
                            break;
                        case 6:
                            row.row_importo = System.Math.Abs(pno.pno_tot_det);
                            break;
                        case 7:
                            row.row_importo = System.Math.Abs(pno.pno_tot_ind);
                            break;
                        case 8:
                            // For cauCons, the sign is carried by swapping row_tipo: a negative
                            // cauCons turns a D row into an A row and an A row into a D row, while
                            // the amount stays positive. Example: cauCons = -5 on a D row gives
                            // row_importo 5 and row_tipo A. The swap changes the stored row, so
                            // running the recalculation again with the same negative cauCons swaps
                            // it back. A row_tipo other than D or A is left unchanged.
                            row.row_importo = System.Math.Abs(cauCons);
                            if (cauCons < 0 && string.Compare(row.row_tipo, "D") == 0)
                            {
                                row.row_tipo = "A";
                            }
                            else if (cauCons < 0 && string.Compare(row.row_tipo, "A") == 0)
                            {
                                row.row_tipo = "D";
                            }
                            break;
                        case 9:
                            // The same rule as imputation 8, driven by cauResa.
                            row.row_importo = System.Math.Abs(cauResa);
                            if (cauResa < 0 && string.Compare(row.row_tipo, "D") == 0)
                            {
                                row.row_tipo = "A";
                            }
                            else if (cauResa < 0 && string.Compare(row.row_tipo, "A") == 0)
                            {
                                row.row_tipo = "D";
                            }
                            break;
                        case 10:
                            // Uses the difference cauCons - cauResa. Example: cauCons 3 and
                            // cauResa 5 give a difference of -2, so the row gets 2 and D and A are
                            // swapped.
                            row.row_importo = System.Math.Abs(cauCons - cauResa);
                            if (cauCons - cauResa < 0 && string.Compare(row.row_tipo, "D") == 0)
                            {
                                row.row_tipo = "A";
                            }
                            else if (cauCons - cauResa < 0 && string.Compare(row.row_tipo, "A") == 0)
                            {
                                row.row_tipo = "D";
                            }
                            break;
                        case 11:
                            // Adds the two absolute values, not the signed sum. Example: non_26 =
                            // -93 and pno_tot_ind = 8 give 101.
                            row.row_importo = System.Math.Abs(non_26) + System.Math.Abs(pno.pno_tot_ind);
                            break;
                        case 13:
                            // Codes 13 to 16 carry the slot values split by sign, whereas codes 2
                            // and 3 carry net values. So an entry with slot amounts of +100 and
                            // -30 gives 70 for imputation 2 but 30 for 13 and 100 for 15.
                            row.row_importo = System.Math.Abs(passivo);
                            break;
                        case 14:
                            row.row_importo = System.Math.Abs(ivaNegativa);
                            break;
                        case 15:
                            row.row_importo = System.Math.Abs(impo);
                            break;
                        case 16:
                            row.row_importo = System.Math.Abs(ivaPositiva);
                            break;
                    }

                    // Runs after the switch, so a row swapped by imputation 8, 9 or 10 is counted
                    // on its new side. D rows add to pno_dare and raise pno_tot_squ; A rows add to
                    // pno_avere and lower it. After the loop, pno_tot_squ equals pno_dare minus
                    // pno_avere, and 0 means the rows balance. The comparison is case-sensitive,
                    // so any other row_tipo, including a lowercase d or null, counts on neither
                    // side.
                    if (string.Compare(row.row_tipo, "D") == 0)
                    {
                        pno.pno_tot_squ += row.row_importo;
                        pno.pno_dare += row.row_importo;
                    }
                    // D and A cannot both match one row, so each row's row_importo is counted on
                    // at most one side.
                    if (string.Compare(row.row_tipo, "A") == 0)
                    {
                        pno.pno_tot_squ -= row.row_importo;
                        pno.pno_avere += row.row_importo;
                    }
                }


            }
        }
    }
}
