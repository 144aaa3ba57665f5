/*
 * Recomputes an invoice's totals from its stored rows and builds display forms of its document
 * number. FatCalcola loads the rows, may rewrite some of them, and sums row amounts into at most
 * four slots keyed by iva code. It then fills each slot's rate, ritenuta, cassa and enasarco and
 * calls GetTotali. GetTotali spreads the non-documented charges over the slots, computes per-slot
 * iva and the document, payable and com totals, then clears and shifts empty slots. Both share one
 * CodivaDb list as a lookup cache, and a null command makes either open its own connection and
 * call itself again.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System;
using System.Data.Odbc;
using System.Collections.Generic;

namespace FacileWebApiService.Extensions
{
    /// <summary>
    /// Holds only static members: extension methods on FattureDb and two number formatters.
    /// GetTotali reads the slot fields that FatCalcola fills (codes, imponibili, rates,
    /// importo_cas, des_imponibile_ivato, fat_scorporo). Called on its own, it works on whatever
    /// slot values the invoice already holds. FatCalcola always ends by calling it with its own
    /// cache and command.
    /// </summary>
    public static class FattureExtensions
    {
        /// <summary>
        /// Threshold for fat_tot_esente in GetTotali. dit_bolli is added to fat_bolli_eff only when
        /// fat_tot_esente is greater than this value and the difference is not zero at two decimals
        /// per TestIfZero. A total equal to it, or above it only by what TestIfZero treats as zero,
        /// adds nothing.
        /// </summary>
        static readonly double LIMITE_BOLLO = 77.47;

        /// <summary>
        /// Calcola i totali del documento e, se il documento è a scorporo, scorpora l'iva dai totali.
        /// Nota: il codice del 1° rigo non ripartibile diventerà fat_cod_iva_0. Id 2° rigo non ripartibile
        /// il fat_cod_iva_1. 3° non ripartibile il fat_cod_iva_2. 4° fat_cod_iva_3. Tutti gli altri se sono
        /// ripartibili vengono contabilizzati nei rispettivi 4 fat_cod_iva_? in proporzione.
        /// </summary>
        /// <param name="cmd"> Connessione al database </param>
        public static void GetTotali(this FattureDb fat, List<CodivaDb> ivaArr, ref OdbcCommand? cmd)
        {
            int i;
            // Per-slot cassa amount. It is kept apart from the fat_ripartizione fields because the
            // charge split below assigns those fields outright. rip[i] is added to its slot only
            // after the split, so the cassa amount is taxed at the slot rate together with the
            // slot's share of charges.
            double[] rip = new double[4];

            // With no command, opens a connection from DbUtils.GetConnectionString(0, false),
            // wraps it in a new command and calls itself with it. Because cmd is passed by ref,
            // the caller gets that command back. The using statement disposes its connection as
            // soon as this branch ends.
            if (cmd == null)
            {
                using OdbcConnection con = new(DbUtils.GetConnectionString(0, false));
                con.Open();
                cmd = new()
                {
                    Connection = con
                };
                GetTotali(fat, ivaArr, ref cmd);
            }
            else
            {
                // 15/09/2009 Registrazione presi dall'array
                if (ivaArr == null)
                {
                    // A null list is replaced with a local one. The list parameter is not by ref,
                    // so records fetched here stay in that local list and the caller never sees
                    // them. With the list FatCalcola passes in, every code it already fetched is
                    // found without another query.
                    ivaArr = new List<CodivaDb>();
                }

                // 10/02/2004 Divisa ridistribuzione su bollo
                fat.fat_tot_merce = 0;
                // Everything accumulated with += further down starts from zero here.
                // fat_tot_sconto is not reset: the merce-minus-netto difference near the end is
                // added to whatever value the caller left in it, which FatCalcola prepares from
                // the rows' rig_tot_sconto.
                fat.fat_tot_netto = 0;
                fat.fat_imponibile = 0;
                fat.fat_tot_esente = 0;
                fat.fat_tot_esclusa = 0;
                fat.fat_tot_non_imp = 0;
                fat.fat_totale_imponibile = 0;
                fat.fat_tot_iva = 0;
                fat.fat_tot_fattura = 0;
                fat.fat_tot_pagare = 0;
                fat.fat_com_importo = 0;

                // First pass over the four slots. It clears each fat_ripartizione and, when the
                // slot's importo_cas is non-zero at two decimals, fetches the slot's iva record
                // and stores round(imponibile × iva_cassa / 100, 2) in rip. Example: imponibile
                // 1000.00 with iva_cassa 4 gives rip 40.00. A slot whose importo_cas is zero keeps
                // rip at 0, even if its code has a cassa rate.
                for (i = 0; i < 4; i++)
                {
                    rip[i] = 0;
                    switch ((FattureDb.FatIvaFieldsEnum)i)
                    {
                        case FattureDb.FatIvaFieldsEnum.IVA_0:
                            fat.fat_ripartizione_0 = 0;
                            // 01/12/2017: Cassa previdenziale solo se importo cassa diverso da zero
                            if (!fat.fat_importo_cas_0.TestIfZero(2))
                            {
                                // Cache lookup used for every iva record in this file. Scan the
                                // list by iva_codice and take the first match. On a miss, query
                                // CodivaDb.Search on cmd and throw RsaException NotFound when it
                                // reports failure. Otherwise append the record, so later lookups
                                // for the same code skip the query, here or in a caller sharing
                                // the list.
                                CodivaDb codivaF = new();
                                bool cdvArrFnd = false;
                                foreach (CodivaDb cdvArrFndObj in ivaArr)
                                {
                                    if (cdvArrFndObj.iva_codice == fat.fat_cod_iva_0)
                                    {
                                        cdvArrFnd = true;
                                        codivaF = cdvArrFndObj;
                                        break;
                                    }
                                }
                                if (!cdvArrFnd)
                                {
                                    if (!CodivaDb.Search(ref cmd, fat.fat_cod_iva_0, ref codivaF))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }
                                    else
                                    {
                                        ivaArr.Add(codivaF);
                                    }
                                }

                                // Rounded to two decimals with midpoints away from zero, the usual
                                // money rounding in this file. An exact 12.345 would become 12.35
                                // and -12.345 would become -12.35, though a double may not hold
                                // such a value exactly.
                                rip[i] = Math.Round(fat.fat_imponibile_0 * (codivaF.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                            }
                            break;
                        // Slot 1 repeats slot 0 step for step with fat_cod_iva_1,
                        // fat_importo_cas_1 and fat_imponibile_1. A record fetched here is
                        // appended to the shared list like the others.
                        case FattureDb.FatIvaFieldsEnum.IVA_1:
                            fat.fat_ripartizione_1 = 0;
                            if (!fat.fat_importo_cas_1.TestIfZero(2))
                            {
                                CodivaDb codiv = new();
                                bool cdvArrFnd = false;
                                foreach (CodivaDb cdvArrFndObj in ivaArr)
                                {
                                    if (cdvArrFndObj.iva_codice == fat.fat_cod_iva_1)
                                    {
                                        cdvArrFnd = true;
                                        codiv = cdvArrFndObj;
                                        break;
                                    }
                                }
                                if (!cdvArrFnd)
                                {
                                    if (!CodivaDb.Search(ref cmd, fat.fat_cod_iva_1, ref codiv))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }
                                    else
                                    {
                                        ivaArr.Add(codiv);
                                    }
                                }

                                rip[i] = Math.Round(fat.fat_imponibile_1 * (codiv.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                            }
                            break;
                        // Slot 2, same steps on its own fields; a missing code still throws
                        // NotFound even if an earlier slot succeeded, leaving fat partly reset.
                        case FattureDb.FatIvaFieldsEnum.IVA_2:
                            fat.fat_ripartizione_2 = 0;
                            if (!fat.fat_importo_cas_2.TestIfZero(2))
                            {
                                CodivaDb codivi = new();
                                bool cdvArrFnd = false;
                                foreach (CodivaDb cdvArrFndObj in ivaArr)
                                {
                                    if (cdvArrFndObj.iva_codice == fat.fat_cod_iva_2)
                                    {
                                        cdvArrFnd = true;
                                        codivi = cdvArrFndObj;
                                        break;
                                    }
                                }
                                if (!cdvArrFnd)
                                {
                                    if (!CodivaDb.Search(ref cmd, fat.fat_cod_iva_2, ref codivi))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }
                                    else
                                    {
                                        ivaArr.Add(codivi);
                                    }
                                }

                                rip[i] = Math.Round(fat.fat_imponibile_2 * (codivi.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                            }
                            break;
                        // Slot 3, the last position, same steps on its own fields.
                        case FattureDb.FatIvaFieldsEnum.IVA_3:
                            fat.fat_ripartizione_3 = 0;
                            if (!fat.fat_importo_cas_3.TestIfZero(2))
                            {
                                CodivaDb codivaT = new();
                                bool cdvArrFnd = false;
                                foreach (CodivaDb cdvArrFndObj in ivaArr)
                                {
                                    if (cdvArrFndObj.iva_codice == fat.fat_cod_iva_3)
                                    {
                                        cdvArrFnd = true;
                                        codivaT = cdvArrFndObj;
                                        break;
                                    }
                                }
                                if (!cdvArrFnd)
                                {
                                    if (!CodivaDb.Search(ref cmd, fat.fat_cod_iva_3, ref codivaT))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }
                                    else
                                    {
                                        ivaArr.Add(codivaT);
                                    }
                                }

                                rip[i] = Math.Round(fat.fat_imponibile_3 * (codivaT.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                            }
                            break;
                    }
                }

                // Arrotondo conai, raee e accise
                fat.fat_tot_conai = Math.Round(fat.fat_tot_conai, 2, MidpointRounding.AwayFromZero);
                // FatCalcola sums these four per row as unit value × qta × both coefficients
                // without rounding, so they are rounded only here. GetTotali itself adds none of
                // them into the document totals.
                fat.fat_tot_raee = Math.Round(fat.fat_tot_raee, 2, MidpointRounding.AwayFromZero);
                fat.fat_tot_accise = Math.Round(fat.fat_tot_accise, 2, MidpointRounding.AwayFromZero);
                fat.fat_tot_contrassegni = Math.Round(fat.fat_tot_contrassegni, 2, MidpointRounding.AwayFromZero);

                // L'iva viene calcolata fuori dal ciclo for

                double totale = fat.fat_imponibile_0 + fat.fat_imponibile_1 + fat.fat_imponibile_2 + fat.fat_imponibile_3;

                // Each recalc flag zeroes its charge so the code below can rebuild it. With a flag
                // off, the stored charge is kept and still flows into fat_tot_non_docum. No branch
                // below changes such a charge, because every rebuild also tests the same flag.
                if (fat.fat_recalc_trasp)
                {
                    fat.fat_imballo = 0;
                }

                if (fat.fat_recalc_incef)
                {
                    fat.fat_inc_eff = 0;
                }

                if (fat.fat_recalc_varie)
                {
                    fat.fat_varie = 0;
                }

                // 07/12/2006 - Aggiunto art.15 alle spese non documentate
                if (fat.fat_recalc_spese)
                {
                    // Nothing later in this method adds to fat_art15. With fat_recalc_spese set,
                    // it therefore contributes zero to fat_tot_fattura. With the flag off, its
                    // stored value is added to fat_tot_fattura as is, outside fat_tot_non_docum
                    // and untaxed.
                    fat.fat_art15 = 0;
                }

                if (fat.fat_recalc_bolli)
                {
                    // fat_bolli_eff can then grow in three places, each also gated on
                    // fat_recalc_bolli: the payment's pag_tot_bolli, dit_bolli when fat_tot_esente
                    // passes LIMITE_BOLLO, and a percentage for payments with pag_tipo_pag 4. It
                    // reaches fat_tot_fattura only when fat_bolli is non-zero.
                    fat.fat_bolli_eff = 0;
                }

                // 30/09/2005 - Consegna immediata DDT
                if (fat.fat_tipo == 2)
                {
                    // For fat_tipo 2 with fat_spese set, only the dit_ddt_spese charge is added to
                    // fat_varie. The transport, dit_fat_spese, payment and bolli steps below apply
                    // only to fat_tipo 0, 4 and 5, so these two branches never both run for one
                    // invoice.
                    if (fat.fat_spese != 0)
                    {
                        if (fat.fat_recalc_varie)
                        {
                            fat.fat_varie += DbUtils.GetImpoOptions().dit_ddt_spese;
                        }
                    }
                }

                // For fat_tipo 0, 4 and 5, charges are rebuilt only when fat_credito is zero. With
                // fat_credito set, fat_imballo, fat_varie, fat_inc_eff and fat_bolli_eff keep the
                // zero or stored value left above.
                if (fat.fat_tipo == 0 || fat.fat_tipo == 4 || fat.fat_tipo == 5)
                {
                    // 30/12/2004 - In caso di reso non mette le spese imballo e varie
                    if (fat.fat_credito == 0)
                    {
                        if (fat.fat_spese != 0)
                        {
                            if (fat.fat_recalc_trasp)
                            {
                                // Tiered transport percentage. totScontato is the signed sum of
                                // the four imponibili less fat_sconto percent. The five
                                // dit_spetra_imp thresholds are tried in index order; the first
                                // one that totScontato does not exceed supplies its
                                // dit_spetra_per. If none matches, aliqua stays 0. Example:
                                // imponibili 1000 with fat_sconto 10 give 900; thresholds 500 then
                                // 1000 pick dit_spetra_per_1.
                                double aliqua = 0;
                                double totScontato = totale - totale * (fat.fat_sconto / 100);
                                int imb;
                                for (imb = 0; imb < 5; imb++)
                                {
                                    double imp, ali;
                                    switch (imb)
                                    {
                                        case 0:
                                            imp = DbUtils.GetImpoOptions().dit_spetra_imp_0;
                                            ali = DbUtils.GetImpoOptions().dit_spetra_per_0;
                                            break;
                                        case 1:
                                            imp = DbUtils.GetImpoOptions().dit_spetra_imp_1;
                                            ali = DbUtils.GetImpoOptions().dit_spetra_per_1;
                                            break;
                                        case 2:
                                            imp = DbUtils.GetImpoOptions().dit_spetra_imp_2;
                                            ali = DbUtils.GetImpoOptions().dit_spetra_per_2;
                                            break;
                                        case 3:
                                            imp = DbUtils.GetImpoOptions().dit_spetra_imp_3;
                                            ali = DbUtils.GetImpoOptions().dit_spetra_per_3;
                                            break;
                                        default:
                                            imp = DbUtils.GetImpoOptions().dit_spetra_imp_4;
                                            ali = DbUtils.GetImpoOptions().dit_spetra_per_4;
                                            break;
                                    }

                                    if (totScontato <= imp)
                                    {
                                        aliqua = ali;
                                        break;
                                    }
                                }
                                // Example: totScontato 900 and a 3 percent tier give 27.00, then
                                // the fixed dit_spetra is added on top. The fixed part is charged
                                // even when no tier matched and aliqua stayed 0.
                                fat.fat_imballo = Math.Round(totScontato * (aliqua / 100), 2, MidpointRounding.AwayFromZero);
                                fat.fat_imballo += DbUtils.GetImpoOptions().dit_spetra;
                            }
                            if (fat.fat_recalc_varie)
                            {
                                // Guarded by the same flag that zeroed fat_varie, and the fat_tipo
                                // 2 addition can't run for these types, so fat_varie ends equal to
                                // dit_fat_spese here.
                                fat.fat_varie += DbUtils.GetImpoOptions().dit_fat_spese;
                            }
                        }
                        if (fat.fat_recalc_incef || fat.fat_recalc_bolli)
                        {
                            // 15/09/2009 - Incameramento effetti su pagamenti senza vista e ricavo record da array privato
                            PagamentiDb pagArrFnd = new();
                            // The payment record is fetched whenever either flag is set, even if
                            // fat_spese and fat_bolli are both zero, so a missing fat_pag throws
                            // NotFound in that case too.
                            if (!PagamentiDb.Search(ref cmd, fat.fat_pag, ref pagArrFnd))
                            {
                                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                            }
                            if (fat.fat_spese != 0 && pagArrFnd.pag_banche != 0 && fat.fat_recalc_incef)
                            {
                                // fat_inc_eff is assigned, not added, the payment's
                                // pag_tot_banche, and only when fat_spese is set and pag_banche is
                                // non-zero. fat_bolli_eff instead grows by pag_tot_bolli, and
                                // later steps may add more to it.
                                fat.fat_inc_eff = pagArrFnd.pag_tot_banche;
                            }
                            if (fat.fat_bolli != 0 && pagArrFnd.pag_bolli != 0 && fat.fat_recalc_bolli)
                            {
                                fat.fat_bolli_eff += pagArrFnd.pag_tot_bolli;
                            }
                        }
                    }
                }

                // Only fat_imballo, fat_varie and fat_inc_eff are spread over the slots and taxed.
                // fat_art15, fat_bolli_eff and fat_cassa are added to fat_tot_fattura separately
                // further down and carry no iva of their own here.
                fat.fat_tot_non_docum = fat.fat_imballo + fat.fat_varie + fat.fat_inc_eff;

                // With dit_iva_spese equal to 0, the charges are split over the slots in
                // proportion to their imponibili. With a code set, the whole amount goes to the
                // slot carrying that code, or to the first empty slot, which then takes that code.
                if (DbUtils.GetImpoOptions().dit_iva_spese == 0)
                {
                    // 23/09/2008: ripartizine spese in base al totale del documento
                    if (!totale.TestIfZero(2))
                    {
                        // Contemplo anche eventuali righe negative con segno meno davanti all'imponibile
                        if (fat.fat_imponibile_0 < 0)
                            totale += Math.Abs(fat.fat_imponibile_0);
                        // Each negative imponibile's magnitude is added to totale; the slot 0
                        // check just above does the same. This turns totale into the sum of the
                        // positive slots only. Example: slots 1000 and -200 start totale at 800
                        // and end it at 1000, so the shares become 1.0 and -0.2 of
                        // fat_tot_non_docum.
                        if (fat.fat_imponibile_1 < 0)
                            totale += Math.Abs(fat.fat_imponibile_1);
                        if (fat.fat_imponibile_2 < 0)
                            totale += Math.Abs(fat.fat_imponibile_2);
                        if (fat.fat_imponibile_3 < 0)
                            totale += Math.Abs(fat.fat_imponibile_3);
                        // If totale is zero after the adjustment, the whole amount goes to slot 0
                        // without any split. A single slot of -100 is such a case: it ends at -100
                        // + 100 = 0.
                        if (!totale.TestIfZero(2))
                        {
                            // Each slot's share is fat_tot_non_docum × imponibile / totale,
                            // brought to two decimals by NumericExtensions.MyFloor. Example:
                            // charges 10.00 over imponibili 100 and 200 give 3.333… and 6.666….
                            // Whatever MyFloor leaves, the difference to 10.00 is computed below
                            // and added to one slot, so the shares sum to fat_tot_non_docum.
                            fat.fat_ripartizione_0 = fat.fat_tot_non_docum * (fat.fat_imponibile_0 / totale);
                            fat.fat_ripartizione_0 = NumericExtensions.MyFloor(fat.fat_ripartizione_0, 2);

                            fat.fat_ripartizione_1 = fat.fat_tot_non_docum * (fat.fat_imponibile_1 / totale);
                            fat.fat_ripartizione_1 = NumericExtensions.MyFloor(fat.fat_ripartizione_1, 2);

                            fat.fat_ripartizione_2 = fat.fat_tot_non_docum * (fat.fat_imponibile_2 / totale);
                            fat.fat_ripartizione_2 = NumericExtensions.MyFloor(fat.fat_ripartizione_2, 2);

                            fat.fat_ripartizione_3 = fat.fat_tot_non_docum * (fat.fat_imponibile_3 / totale);
                            fat.fat_ripartizione_3 = NumericExtensions.MyFloor(fat.fat_ripartizione_3, 2);
                        }
                        else
                        {
                            fat.fat_ripartizione_0 = fat.fat_tot_non_docum;
                        }
                    }

                    /*
                    Calcolo l'arrotondamento nella ripartizione spese rispetto all'imponibile documento che di solito e 0.01
                    da aggiungere alla ripartizione più alta riguardante aliquota massima su imponibile documento più alto
                    */
                    totale = fat.fat_ripartizione_0 + fat.fat_ripartizione_1 + fat.fat_ripartizione_2 + fat.fat_ripartizione_3;
                    // Leftover is the charges minus the shares already assigned. When the sum of
                    // imponibili was zero at two decimals, no share was set above and every
                    // fat_ripartizione is still 0 from the first pass. In that case the leftover
                    // is the whole of fat_tot_non_docum, and all of it goes to the slot chosen
                    // next.
                    totale = fat.fat_tot_non_docum - totale;
                    // Picks the slot for the leftover. Slot 0 is the default; a later slot
                    // replaces it only if its aliquota is strictly higher and its imponibile is
                    // non-zero. Ties keep the lower slot, and slot 0 stays chosen even with a zero
                    // imponibile. Example: aliquote 10, 22, 22 on non-zero imponibili pick slot 1.
                    int j = 0;
                    double maxali = fat.fat_aliquota_0;
                    for (i = 1; i < 4; i++)
                    {
                        double tmpali, tmpimpo;
                        switch ((FattureDb.FatIvaFieldsEnum)i)
                        {
                            case FattureDb.FatIvaFieldsEnum.IVA_1:
                                tmpali = fat.fat_aliquota_1;
                                tmpimpo = fat.fat_imponibile_1;
                                break;
                            case FattureDb.FatIvaFieldsEnum.IVA_2:
                                tmpali = fat.fat_aliquota_2;
                                tmpimpo = fat.fat_imponibile_2;
                                break;
                            default:
                                tmpali = fat.fat_aliquota_3;
                                tmpimpo = fat.fat_imponibile_3;
                                break;
                        }

                        if (tmpali > maxali && !tmpimpo.TestIfZero(2))
                        {
                            j = i;
                            maxali = tmpali;
                        }
                    }

                    // The default arm covers j equal to 3. j never leaves 0..3, because it starts
                    // at 0 and the loop only assigns it values 1 to 3.
                    switch ((FattureDb.FatIvaFieldsEnum)j)
                    {
                        case FattureDb.FatIvaFieldsEnum.IVA_0:
                            fat.fat_ripartizione_0 += totale;
                            break;
                        case FattureDb.FatIvaFieldsEnum.IVA_1:
                            fat.fat_ripartizione_1 += totale;
                            break;
                        case FattureDb.FatIvaFieldsEnum.IVA_2:
                            fat.fat_ripartizione_2 += totale;
                            break;
                        default:
                            fat.fat_ripartizione_3 += totale;
                            break;
                    }
                }
                else
                {
                    // Only the first slot, in order 0 to 3, whose code equals dit_iva_spese takes
                    // the whole fat_tot_non_docum. The other fat_ripartizione fields keep the 0
                    // set in the first pass, and no leftover correction is needed.
                    bool shownameIvaSpese = false;
                    if (fat.fat_cod_iva_0 == DbUtils.GetImpoOptions().dit_iva_spese)
                    {
                        fat.fat_ripartizione_0 = fat.fat_tot_non_docum;
                        shownameIvaSpese = true;
                    }
                    else if (fat.fat_cod_iva_1 == DbUtils.GetImpoOptions().dit_iva_spese)
                    {
                        fat.fat_ripartizione_1 = fat.fat_tot_non_docum;
                        shownameIvaSpese = true;
                    }
                    else if (fat.fat_cod_iva_2 == DbUtils.GetImpoOptions().dit_iva_spese)
                    {
                        fat.fat_ripartizione_2 = fat.fat_tot_non_docum;
                        shownameIvaSpese = true;
                    }
                    else if (fat.fat_cod_iva_3 == DbUtils.GetImpoOptions().dit_iva_spese)
                    {
                        fat.fat_ripartizione_3 = fat.fat_tot_non_docum;
                        shownameIvaSpese = true;
                    }

                    // Reached when no slot carries dit_iva_spese and there are charges to place.
                    // The first slot with code 0 is given dit_iva_spese with its description, type
                    // and, for iva_tip 1, its rate, and takes the whole amount. With all four
                    // slots occupied, TroppiErr is thrown. Zero charges add no slot.
                    if (!shownameIvaSpese && !fat.fat_tot_non_docum.TestIfZero(NumericExtensions.DecPlaces.TOT_DECIMAL_PLACES))
                    {
                        if (fat.fat_cod_iva_0 == 0)
                        {
                            CodivaDb codiv = new();
                            bool cdvArrFnd = false;
                            foreach (CodivaDb cdvArrFndObj in ivaArr)
                            {
                                if (cdvArrFndObj.iva_codice == DbUtils.GetImpoOptions().dit_iva_spese)
                                {
                                    cdvArrFnd = true;
                                    codiv = cdvArrFndObj;
                                    break;
                                }
                            }
                            if (!cdvArrFnd)
                            {
                                if (!CodivaDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_iva_spese, ref codiv))
                                {
                                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                }
                                else
                                {
                                    ivaArr.Add(codiv);
                                }
                            }

                            fat.fat_cod_iva_0 = codiv.iva_codice;
                            fat.fat_desc_iva_0 = codiv.iva_desc;
                            fat.fat_tipo_iva_0 = codiv.iva_tip;
                            // Only iva_tip 1 sets the rate. For other types the slot's aliquota
                            // keeps its current value, which is 0 for a slot FatCalcola left
                            // empty, so those charges carry no iva.
                            if (codiv.iva_tip == 1)
                            {
                                fat.fat_aliquota_0 = codiv.iva_aliq;
                            }

                            fat.fat_ripartizione_0 = fat.fat_tot_non_docum;
                        }
                        else if (fat.fat_cod_iva_1 == 0)
                        {
                            // Same as the slot 0 branch, used when slot 0 is occupied and slot 1
                            // is empty; the fetched record is shared through the list.
                            CodivaDb codiv = new();
                            bool cdvArrFnd = false;
                            foreach (CodivaDb cdvArrFndObj in ivaArr)
                            {
                                if (cdvArrFndObj.iva_codice == DbUtils.GetImpoOptions().dit_iva_spese)
                                {
                                    cdvArrFnd = true;
                                    codiv = cdvArrFndObj;
                                    break;
                                }
                            }
                            if (!cdvArrFnd)
                            {
                                if (!CodivaDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_iva_spese, ref codiv))
                                {
                                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                }
                                else
                                {
                                    ivaArr.Add(codiv);
                                }
                            }
                            fat.fat_cod_iva_1 = codiv.iva_codice;
                            fat.fat_desc_iva_1 = codiv.iva_desc;
                            fat.fat_tipo_iva_1 = codiv.iva_tip;
                            if (codiv.iva_tip == 1)
                            {
                                fat.fat_aliquota_1 = codiv.iva_aliq;
                            }

                            fat.fat_ripartizione_1 = fat.fat_tot_non_docum;
                        }
                        else if (fat.fat_cod_iva_2 == 0)
                        {
                            // Same for slot 2, used when slots 0 and 1 are both occupied.
                            CodivaDb codiv = new();
                            bool cdvArrFnd = false;
                            foreach (CodivaDb cdvArrFndObj in ivaArr)
                            {
                                if (cdvArrFndObj.iva_codice == DbUtils.GetImpoOptions().dit_iva_spese)
                                {
                                    cdvArrFnd = true;
                                    codiv = cdvArrFndObj;
                                    break;
                                }
                            }
                            if (!cdvArrFnd)
                            {
                                if (!CodivaDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_iva_spese, ref codiv))
                                {
                                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                }
                                else
                                {
                                    ivaArr.Add(codiv);
                                }
                            }
                            fat.fat_cod_iva_2 = codiv.iva_codice;
                            fat.fat_desc_iva_2 = codiv.iva_desc;
                            fat.fat_tipo_iva_2 = codiv.iva_tip;
                            if (codiv.iva_tip == 1)
                            {
                                fat.fat_aliquota_2 = codiv.iva_aliq;
                            }

                            fat.fat_ripartizione_2 = fat.fat_tot_non_docum;
                        }
                        else if (fat.fat_cod_iva_3 == 0)
                        {
                            // Same for slot 3, the last free position; past it TroppiErr is
                            // thrown.
                            CodivaDb codiv = new();
                            bool cdvArrFnd = false;
                            foreach (CodivaDb cdvArrFndObj in ivaArr)
                            {
                                if (cdvArrFndObj.iva_codice == DbUtils.GetImpoOptions().dit_iva_spese)
                                {
                                    cdvArrFnd = true;
                                    codiv = cdvArrFndObj;
                                    break;
                                }
                            }
                            if (!cdvArrFnd)
                            {
                                if (!CodivaDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_iva_spese, ref codiv))
                                {
                                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                }
                                else
                                {
                                    ivaArr.Add(codiv);
                                }
                            }

                            fat.fat_cod_iva_3 = codiv.iva_codice;
                            fat.fat_desc_iva_3 = codiv.iva_desc;
                            fat.fat_tipo_iva_3 = codiv.iva_tip;
                            if (codiv.iva_tip == 1)
                            {
                                fat.fat_aliquota_3 = codiv.iva_aliq;
                            }

                            fat.fat_ripartizione_3 = fat.fat_tot_non_docum;
                        }
                        else
                        {
                            throw new RsaException(RsaException.TroppiMsg, RsaException.TroppiErr);
                        }
                    }
                }

                // Per-slot pass, repeated for slots 1 to 3 below. An empty code leaves the slot's
                // importo at 0 and skips the slot. Otherwise the cassa amount joins the slot's
                // charges and fat_tot_merce gets the imponibile cut to two decimals. The
                // discounted importo and its iva are computed, and both feed the document totals.
                fat.fat_importo_0 = 0;
                if (fat.fat_cod_iva_0 != 0)
                {
                    // The cassa amount from the first pass joins the charges here, so it is taxed
                    // at the slot rate. The cassa FatCalcola already added to fat_ripartizione was
                    // cleared in the first pass and does not count twice.
                    fat.fat_ripartizione_0 += rip[0];
                    fat.fat_tot_merce += NumericExtensions.MyFloor(fat.fat_imponibile_0, 2);
                    if (fat.fat_scorporo != 0)
                    {
                        // In scorporo, the net importo is rebuilt from the gross
                        // des_imponibile_ivato less fat_sconto percent, divided by 1 +
                        // aliquota/100. quadra is the gross recomputed from the rounded net minus
                        // the real gross. Example at 22%: gross 0.47 gives net round(0.3852…) =
                        // 0.39, and 0.39 × 1.22 = 0.4758 rounds to 0.48, so quadra 0.01 goes into
                        // fat_dec_iva_0. A zero quadra leaves fat_dec_iva_0 unchanged.
                        fat.fat_importo_0 = Math.Round(fat.des_imponibile_ivato_0 - (fat.des_imponibile_ivato_0 * fat.fat_sconto / 100), 2, MidpointRounding.AwayFromZero);
                        // 28/05/2010 Se l'operazione è rimasta la stessa si recupera dalle impostazioni il corretto limite in decimali
                        // per l'arrotondamento (vedi ottimizzazione in FatCalcola)
                        double tmpTot = fat.fat_importo_0;
                        fat.fat_importo_0 = Math.Round(fat.fat_importo_0 / (1 + (fat.fat_aliquota_0 / 100)), 2, MidpointRounding.AwayFromZero);
                        double quadra = Math.Round(fat.fat_importo_0 * (1 + (fat.fat_aliquota_0 / 100)), 2, MidpointRounding.AwayFromZero);
                        quadra -= tmpTot;
                        quadra = Math.Round(quadra, 2, MidpointRounding.AwayFromZero);
                        if (!quadra.TestIfZero(2))
                        {
                            fat.fat_dec_iva_0 = (float)quadra;
                        }
                    }
                    else
                    {
                        // Outside scorporo, the importo is the imponibile less fat_sconto percent,
                        // left unrounded until after its iva. Example: 1000.00 with fat_sconto 2.5
                        // gives 975.00.
                        fat.fat_importo_0 = fat.fat_imponibile_0 - (fat.fat_imponibile_0 * fat.fat_sconto / 100);
                    }

                    // Iva is charged on the importo plus the slot's charges and cassa. Example:
                    // importo 975.00 and fat_ripartizione 50.00 at 22% give 225.50.
                    fat.fat_importo_iva_0 = Math.Round((fat.fat_importo_0 + fat.fat_ripartizione_0) * fat.fat_aliquota_0 / 100, 2, MidpointRounding.AwayFromZero);
                    if (fat.fat_scorporo != 0)
                    {
                        // In scorporo, the stored fat_dec_iva is taken off the iva, then the slot
                        // is checked against the discounted gross. Any difference of at most 0.01,
                        // negative ones included, is removed from both the iva and fat_dec_iva. In
                        // the 0.47 example, iva round(0.39 × 0.22) = 0.09 minus 0.01 gives 0.08,
                        // and 0.39 + 0.08 equals 0.47, so nothing more changes.
                        fat.fat_importo_iva_0 -= fat.fat_dec_iva_0;
                        double tmpTot = fat.fat_importo_iva_0 + fat.fat_importo_0;
                        double um = Math.Round(fat.des_imponibile_ivato_0 - (fat.des_imponibile_ivato_0 * fat.fat_sconto / 100), 2, MidpointRounding.AwayFromZero);
                        tmpTot = Math.Round(tmpTot - um, 2, MidpointRounding.AwayFromZero);
                        // A shortfall such as -0.02 passes this test and is added to the iva and
                        // fat_dec_iva; a surplus above 0.01 is left in place.
                        if (tmpTot <= 0.01)
                        {
                            fat.fat_importo_iva_0 -= tmpTot;
                            fat.fat_dec_iva_0 -= (float)tmpTot;
                        }
                    }
                    // The importo is rounded only after its iva, so outside scorporo the iva above
                    // used the unrounded discounted value.
                    fat.fat_importo_0 = Math.Round(fat.fat_importo_0, 2, MidpointRounding.AwayFromZero);

                    // Calcolo totale imponibile
                    switch (fat.fat_tipo_iva_0)
                    {
                        // tipo_iva 3 and 6 add the slot's importo plus charges to fat_tot_non_imp,
                        // 4 to fat_tot_esclusa, and 2 to fat_tot_esente. Every other type,
                        // including 1 and 0, goes to fat_imponibile. Every arm also adds the same
                        // amount to fat_totale_imponibile.
                        case 3:
                        case 6:
                            fat.fat_tot_non_imp += (fat.fat_importo_0 + fat.fat_ripartizione_0);
                            fat.fat_totale_imponibile += (fat.fat_importo_0 + fat.fat_ripartizione_0);
                            break;
                        case 4:
                            fat.fat_tot_esclusa += (fat.fat_importo_0 + fat.fat_ripartizione_0);
                            fat.fat_totale_imponibile += (fat.fat_importo_0 + fat.fat_ripartizione_0);
                            break;
                        case 2:
                            fat.fat_tot_esente += (fat.fat_importo_0 + fat.fat_ripartizione_0);
                            fat.fat_totale_imponibile += (fat.fat_importo_0 + fat.fat_ripartizione_0);
                            break;
                        default:
                            fat.fat_imponibile += (fat.fat_importo_0 + fat.fat_ripartizione_0);
                            // 24/11/2007 - Spese +IVA Servizio DHL
                            fat.fat_totale_imponibile += (fat.fat_importo_0 + fat.fat_ripartizione_0);
                            break;
                    }

                    // Totali documento
                    fat.fat_tot_netto += fat.fat_importo_0;
                    // fat_tot_netto and fat_tot_fattura receive only the importo. The charges and
                    // cassa in fat_ripartizione reach fat_tot_fattura later through
                    // fat_tot_non_docum and fat_cassa, and the iva through fat_tot_iva.
                    fat.fat_tot_iva += fat.fat_importo_iva_0;
                    fat.fat_tot_fattura += fat.fat_importo_0;
                    // scomp bloccato
                    if (fat.fat_scorporo != 0)
                    {
                        // In scorporo, fat_tot_merce and fat_tot_netto are grossed up by the
                        // slot's iva so both hold gross figures. tot2 is their running difference
                        // over all slots so far, taken before fat_dec_iva is subtracted.
                        // fat_dec_iva always comes off fat_tot_merce, and off fat_tot_netto only
                        // when that difference is zero at two decimals, so two equal totals stay
                        // equal.
                        fat.fat_tot_merce += Math.Round(fat.fat_imponibile_0 * fat.fat_aliquota_0 / 100, 2, MidpointRounding.AwayFromZero);
                        fat.fat_tot_netto += Math.Round(fat.fat_importo_0 * fat.fat_aliquota_0 / 100, 2, MidpointRounding.AwayFromZero);
                        double tot2 = fat.fat_tot_merce - fat.fat_tot_netto;
                        fat.fat_tot_merce -= fat.fat_dec_iva_0;
                        if (tot2.TestIfZero(2))
                            fat.fat_tot_netto -= fat.fat_dec_iva_0;
                    }
                }

                // Slot 1 repeats slot 0 step for step with its own fields. tot2 here still
                // compares the running document totals, which already include slot 0.
                fat.fat_importo_1 = 0;
                if (fat.fat_cod_iva_1 != 0)
                {
                    fat.fat_ripartizione_1 += rip[1];
                    fat.fat_tot_merce += NumericExtensions.MyFloor(fat.fat_imponibile_1, 2);
                    if (fat.fat_scorporo != 0)
                    {
                        fat.fat_importo_1 = Math.Round(fat.des_imponibile_ivato_1 - (fat.des_imponibile_ivato_1 * fat.fat_sconto / 100), 2, MidpointRounding.AwayFromZero);
                        double tmpTot = fat.fat_importo_1;
                        fat.fat_importo_1 = Math.Round(fat.fat_importo_1 / (1 + (fat.fat_aliquota_1 / 100)), 2, MidpointRounding.AwayFromZero);
                        double quadra = Math.Round(fat.fat_importo_1 * (1 + (fat.fat_aliquota_1 / 100)), 2, MidpointRounding.AwayFromZero);
                        quadra -= tmpTot;
                        quadra = Math.Round(quadra, 2, MidpointRounding.AwayFromZero);
                        if (!quadra.TestIfZero(2))
                        {
                            fat.fat_dec_iva_1 = (float)quadra;
                        }
                    }
                    else
                    {
                        fat.fat_importo_1 = fat.fat_imponibile_1 - (fat.fat_imponibile_1 * fat.fat_sconto / 100);
                    }

                    fat.fat_importo_iva_1 = Math.Round((fat.fat_importo_1 + fat.fat_ripartizione_1) * fat.fat_aliquota_1 / 100, 2, MidpointRounding.AwayFromZero);
                    if (fat.fat_scorporo != 0)
                    {
                        fat.fat_importo_iva_1 -= fat.fat_dec_iva_1;
                        double tmpTot = fat.fat_importo_iva_1 + fat.fat_importo_1;
                        double um = Math.Round(fat.des_imponibile_ivato_1 - (fat.des_imponibile_ivato_1 * fat.fat_sconto / 100), 2, MidpointRounding.AwayFromZero);
                        tmpTot = Math.Round(tmpTot - um, 2, MidpointRounding.AwayFromZero);
                        if (tmpTot <= 0.01)
                        {
                            fat.fat_importo_iva_1 -= tmpTot;
                            fat.fat_dec_iva_1 -= (float)tmpTot;
                        }
                    }
                    fat.fat_importo_1 = Math.Round(fat.fat_importo_1, 2, MidpointRounding.AwayFromZero);

                    switch (fat.fat_tipo_iva_1)
                    {
                        case 3:
                        case 6:
                            fat.fat_tot_non_imp += (fat.fat_importo_1 + fat.fat_ripartizione_1);
                            fat.fat_totale_imponibile += (fat.fat_importo_1 + fat.fat_ripartizione_1);
                            break;
                        case 4:
                            fat.fat_tot_esclusa += (fat.fat_importo_1 + fat.fat_ripartizione_1);
                            fat.fat_totale_imponibile += (fat.fat_importo_1 + fat.fat_ripartizione_1);
                            break;
                        case 2:
                            fat.fat_tot_esente += (fat.fat_importo_1 + fat.fat_ripartizione_1);
                            fat.fat_totale_imponibile += (fat.fat_importo_1 + fat.fat_ripartizione_1);
                            break;
                        default:
                            fat.fat_imponibile += (fat.fat_importo_1 + fat.fat_ripartizione_1);
                            // 24/11/2007 - Spese +IVA Servizio DHL
                            fat.fat_totale_imponibile += (fat.fat_importo_1 + fat.fat_ripartizione_1);
                            break;
                    }

                    fat.fat_tot_netto += fat.fat_importo_1;
                    fat.fat_tot_iva += fat.fat_importo_iva_1;
                    fat.fat_tot_fattura += fat.fat_importo_1;
                    // scomp bloccato
                    if (fat.fat_scorporo != 0)
                    {
                        fat.fat_tot_merce += Math.Round(fat.fat_imponibile_1 * fat.fat_aliquota_1 / 100, 2, MidpointRounding.AwayFromZero);
                        fat.fat_tot_netto += Math.Round(fat.fat_importo_1 * fat.fat_aliquota_1 / 100, 2, MidpointRounding.AwayFromZero);
                        double tmpTot2 = fat.fat_tot_merce - fat.fat_tot_netto;
                        fat.fat_tot_merce -= fat.fat_dec_iva_1;
                        if (tmpTot2.TestIfZero(2))
                            fat.fat_tot_netto -= fat.fat_dec_iva_1;
                    }
                }

                // Slot 2, same steps; its scorporo correction again works on the running totals of
                // the slots before it.
                fat.fat_importo_2 = 0;
                if (fat.fat_cod_iva_2 != 0)
                {
                    fat.fat_ripartizione_2 += rip[2];
                    fat.fat_tot_merce += NumericExtensions.MyFloor(fat.fat_imponibile_2, 2);
                    if (fat.fat_scorporo != 0)
                    {
                        fat.fat_importo_2 = Math.Round(fat.des_imponibile_ivato_2 - (fat.des_imponibile_ivato_2 * fat.fat_sconto / 100), 2, MidpointRounding.AwayFromZero);
                        double tmpTot = fat.fat_importo_2;
                        fat.fat_importo_2 = Math.Round(fat.fat_importo_2 / (1 + (fat.fat_aliquota_2 / 100)), 2, MidpointRounding.AwayFromZero);
                        double quadra = Math.Round(fat.fat_importo_2 * (1 + (fat.fat_aliquota_2 / 100)), 2, MidpointRounding.AwayFromZero);
                        quadra -= tmpTot;
                        quadra = Math.Round(quadra, 2, MidpointRounding.AwayFromZero);
                        if (!quadra.TestIfZero(2))
                        {
                            fat.fat_dec_iva_2 = (float)quadra;
                        }
                    }
                    else
                    {
                        fat.fat_importo_2 = fat.fat_imponibile_2 - (fat.fat_imponibile_2 * fat.fat_sconto / 100);
                    }

                    fat.fat_importo_iva_2 = Math.Round((fat.fat_importo_2 + fat.fat_ripartizione_2) * fat.fat_aliquota_2 / 100, 2, MidpointRounding.AwayFromZero);
                    if (fat.fat_scorporo != 0)
                    {
                        fat.fat_importo_iva_2 -= fat.fat_dec_iva_2;
                        double tmpTot = fat.fat_importo_iva_2 + fat.fat_importo_2;
                        double um = Math.Round(fat.des_imponibile_ivato_2 - (fat.des_imponibile_ivato_2 * fat.fat_sconto / 100), 2, MidpointRounding.AwayFromZero);
                        tmpTot = Math.Round(tmpTot - um, 2, MidpointRounding.AwayFromZero);
                        if (tmpTot <= 0.01)
                        {
                            fat.fat_importo_iva_2 -= tmpTot;
                            fat.fat_dec_iva_2 -= (float)tmpTot;
                        }
                    }
                    fat.fat_importo_2 = Math.Round(fat.fat_importo_2, 2, MidpointRounding.AwayFromZero);

                    switch (fat.fat_tipo_iva_2)
                    {
                        case 3:
                        case 6:
                            fat.fat_tot_non_imp += (fat.fat_importo_2 + fat.fat_ripartizione_2);
                            fat.fat_totale_imponibile += (fat.fat_importo_2 + fat.fat_ripartizione_2);
                            break;
                        case 4:
                            fat.fat_tot_esclusa += (fat.fat_importo_2 + fat.fat_ripartizione_2);
                            fat.fat_totale_imponibile += (fat.fat_importo_2 + fat.fat_ripartizione_2);
                            break;
                        case 2:
                            fat.fat_tot_esente += (fat.fat_importo_2 + fat.fat_ripartizione_2);
                            fat.fat_totale_imponibile += (fat.fat_importo_2 + fat.fat_ripartizione_2);
                            break;
                        default:
                            fat.fat_imponibile += (fat.fat_importo_2 + fat.fat_ripartizione_2);
                            // 24/11/2007 - Spese +IVA Servizio DHL
                            fat.fat_totale_imponibile += (fat.fat_importo_2 + fat.fat_ripartizione_2);
                            break;
                    }

                    fat.fat_tot_netto += fat.fat_importo_2;
                    fat.fat_tot_iva += fat.fat_importo_iva_2;
                    fat.fat_tot_fattura += fat.fat_importo_2;
                    // scomp bloccato
                    if (fat.fat_scorporo != 0)
                    {
                        fat.fat_tot_merce += Math.Round(fat.fat_imponibile_2 * fat.fat_aliquota_2 / 100, 2, MidpointRounding.AwayFromZero);
                        fat.fat_tot_netto += Math.Round(fat.fat_importo_2 * fat.fat_aliquota_2 / 100, 2, MidpointRounding.AwayFromZero);
                        double tmpTot2 = fat.fat_tot_merce - fat.fat_tot_netto;
                        fat.fat_tot_merce -= fat.fat_dec_iva_2;
                        if (tmpTot2.TestIfZero(2))
                            fat.fat_tot_netto -= fat.fat_dec_iva_2;
                    }
                }

                // Slot 3, same steps, completing the per-slot contributions before the
                // document-level adjustments.
                fat.fat_importo_3 = 0;
                if (fat.fat_cod_iva_3 != 0)
                {
                    fat.fat_ripartizione_3 += rip[3];
                    fat.fat_tot_merce += NumericExtensions.MyFloor(fat.fat_imponibile_3, 2);
                    if (fat.fat_scorporo != 0)
                    {
                        fat.fat_importo_3 = Math.Round(fat.des_imponibile_ivato_3 - (fat.des_imponibile_ivato_3 * fat.fat_sconto / 100), 2, MidpointRounding.AwayFromZero);
                        double tmpTot = fat.fat_importo_3;
                        fat.fat_importo_3 = Math.Round(fat.fat_importo_3 / (1 + (fat.fat_aliquota_3 / 100)), 2, MidpointRounding.AwayFromZero);
                        double quadra = Math.Round(fat.fat_importo_3 * (1 + (fat.fat_aliquota_3 / 100)), 2, MidpointRounding.AwayFromZero);
                        quadra -= tmpTot;
                        quadra = Math.Round(quadra, 2, MidpointRounding.AwayFromZero);
                        if (!quadra.TestIfZero(2))
                        {
                            fat.fat_dec_iva_3 = (float)quadra;
                        }
                    }
                    else
                    {
                        fat.fat_importo_3 = fat.fat_imponibile_3 - (fat.fat_imponibile_3 * fat.fat_sconto / 100);
                    }

                    fat.fat_importo_iva_3 = Math.Round((fat.fat_importo_3 + fat.fat_ripartizione_3) * fat.fat_aliquota_3 / 100, 2, MidpointRounding.AwayFromZero);
                    if (fat.fat_scorporo != 0)
                    {
                        fat.fat_importo_iva_3 -= fat.fat_dec_iva_3;
                        double tmpTot = fat.fat_importo_iva_3 + fat.fat_importo_3;
                        double um = Math.Round(fat.des_imponibile_ivato_3 - (fat.des_imponibile_ivato_3 * fat.fat_sconto / 100), 2, MidpointRounding.AwayFromZero);
                        tmpTot = Math.Round(tmpTot - um, 2, MidpointRounding.AwayFromZero);
                        if (tmpTot <= 0.01)
                        {
                            fat.fat_importo_iva_3 -= tmpTot;
                            fat.fat_dec_iva_3 -= (float)tmpTot;
                        }
                    }
                    fat.fat_importo_3 = Math.Round(fat.fat_importo_3, 2, MidpointRounding.AwayFromZero);

                    switch (fat.fat_tipo_iva_3)
                    {
                        case 3:
                        case 6:
                            fat.fat_tot_non_imp += (fat.fat_importo_3 + fat.fat_ripartizione_3);
                            fat.fat_totale_imponibile += (fat.fat_importo_3 + fat.fat_ripartizione_3);
                            break;
                        case 4:
                            fat.fat_tot_esclusa += (fat.fat_importo_3 + fat.fat_ripartizione_3);
                            fat.fat_totale_imponibile += (fat.fat_importo_3 + fat.fat_ripartizione_3);
                            break;
                        case 2:
                            fat.fat_tot_esente += (fat.fat_importo_3 + fat.fat_ripartizione_3);
                            fat.fat_totale_imponibile += (fat.fat_importo_3 + fat.fat_ripartizione_3);
                            break;
                        default:
                            fat.fat_imponibile += (fat.fat_importo_3 + fat.fat_ripartizione_3);
                            // 24/11/2007 - Spese +IVA Servizio DHL
                            fat.fat_totale_imponibile += (fat.fat_importo_3 + fat.fat_ripartizione_3);
                            break;
                    }

                    fat.fat_tot_netto += fat.fat_importo_3;
                    fat.fat_tot_iva += fat.fat_importo_iva_3;
                    fat.fat_tot_fattura += fat.fat_importo_3;
                    // scomp bloccato
                    if (fat.fat_scorporo != 0)
                    {
                        fat.fat_tot_merce += Math.Round(fat.fat_imponibile_3 * fat.fat_aliquota_3 / 100, 2, MidpointRounding.AwayFromZero);
                        fat.fat_tot_netto += Math.Round(fat.fat_importo_3 * fat.fat_aliquota_3 / 100, 2, MidpointRounding.AwayFromZero);
                        double tmpTot2 = fat.fat_tot_merce - fat.fat_tot_netto;
                        fat.fat_tot_merce -= fat.fat_dec_iva_3;
                        if (tmpTot2.TestIfZero(2))
                            fat.fat_tot_netto -= fat.fat_dec_iva_3;
                    }
                }

                // Raises a positive fat_tot_merce that fell below fat_tot_netto, so the difference
                // added to fat_tot_sconto at the end isn't negative. Example: 99.99 against 100.00
                // becomes 100.00. A zero or negative fat_tot_merce is left as is.
                if (fat.fat_tot_merce > 0 && fat.fat_tot_merce < fat.fat_tot_netto)
                    fat.fat_tot_merce = fat.fat_tot_netto;

                // Uses fat_tot_esente only, the sum of tipo_iva 2 slots; non-imponibile and
                // excluded amounts don't count. dit_bolli is added at most once per call, whatever
                // the number of such slots.
                if (fat.fat_recalc_bolli && fat.fat_tot_esente > LIMITE_BOLLO && !(fat.fat_tot_esente - LIMITE_BOLLO).TestIfZero(2))
                {
                    fat.fat_bolli_eff += DbUtils.GetImpoOptions().dit_bolli;
                }

                // Same document types as the charge rebuild above; the second payment fetch
                // happens only with fat_credito zero, fat_bolli non-zero and the bolli recalc flag
                // set.
                if (fat.fat_tipo == 0 || fat.fat_tipo == 4 || fat.fat_tipo == 5)
                {
                    if (fat.fat_credito == 0 && fat.fat_bolli != 0 && fat.fat_recalc_bolli)
                    {
                        PagamentiDb pagArrFnd = new();
                        if (!PagamentiDb.Search(ref cmd, fat.fat_pag, ref pagArrFnd))
                        {
                            throw new RsaException(RsaException.NoTagliaMsg, RsaException.NotFoundErr);
                        }

                        // For pag_tipo_pag 4, a dit_trat_perc_bolli percentage of the running
                        // total is added to fat_bolli_eff. fat_tot_fattura holds only the slot
                        // importi at this point, so the base is importi + charges + iva + art15 +
                        // bolli so far, without fat_cassa. Example: 1000 + 50 + 231 + 0 + 2 = 1283
                        // at 1 percent adds 12.83.
                        if (pagArrFnd.pag_tipo_pag == 4)
                        {
                            double bol = fat.fat_tot_fattura + fat.fat_tot_non_docum + fat.fat_tot_iva + fat.fat_art15 + fat.fat_bolli_eff;
                            bol = Math.Round(bol * (DbUtils.GetImpoOptions().dit_trat_perc_bolli / 100), 2, MidpointRounding.AwayFromZero);
                            fat.fat_bolli_eff += bol;
                        }
                    }
                }

                // Final document total: slot importi plus charges, iva, art15 and cassa, plus
                // fat_bolli_eff only when fat_bolli is non-zero, minus fat_omaggi. Example: 1000 +
                // 50 + 231 + 0 + 0 + bolli 2 gives 1283.00.
                fat.fat_tot_fattura += fat.fat_tot_non_docum + fat.fat_tot_iva + fat.fat_art15 + fat.fat_cassa;
                if (fat.fat_bolli != 0)
                {
                    fat.fat_tot_fattura += fat.fat_bolli_eff;
                }
                fat.fat_tot_fattura -= fat.fat_omaggi;
                // The payable amount subtracts abbuoni, anticipo, ritenuta_acconto,
                // totale_enasarco and detrazioni from the document total. With split payment, the
                // whole fat_tot_iva comes off as well. Example: 1283.00 with ritenuta 200.00 and
                // split payment on iva 231.00 leaves 852.00.
                fat.fat_tot_pagare = fat.fat_tot_fattura - fat.fat_abbuoni - fat.fat_anticipo - fat.fat_ritenuta_acconto - fat.fat_totale_enasarco - fat.fat_detrazioni;
                // 09/05/18 - Aggiunto meno iva se split payment (senza solutore)
                if (fat.fat_split_payment)
                {
                    fat.fat_tot_pagare -= fat.fat_tot_iva;
                }
                // Adds merce minus netto to the stored fat_tot_sconto rather than assigning it, so
                // the result depends on the value the caller left there. FatCalcola resets it and
                // adds the rows' rig_tot_sconto first.
                fat.fat_tot_sconto += (float)(fat.fat_tot_merce - fat.fat_tot_netto);

                // With fat_rie false, the com fields are rebuilt from zero. With it true they keep
                // their values, except fat_com_importo, which was zeroed at the start of this
                // method and stays 0.
                if (!fat.fat_rie)
                {
                    fat.fat_com_imponibile = 0;
                    fat.fat_com_iva = 0;
                    fat.fat_com_importo = 0;
                    if (fat.fat_com)
                    {
                        // The rate comes from the dit_iva_age record and applies only when its
                        // iva_tip is 1; any other type gives com iva 0.
                        CodivaDb codiv = new();
                        bool cdvArrFnd = false;
                        foreach (CodivaDb cdvArrFndObj in ivaArr)
                        {
                            if (cdvArrFndObj.iva_codice == DbUtils.GetImpoOptions().dit_iva_age)
                            {
                                cdvArrFnd = true;
                                codiv = cdvArrFndObj;
                                break;
                            }
                        }
                        if (!cdvArrFnd)
                        {
                            if (!CodivaDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_iva_age, ref codiv))
                            {
                                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                            }
                            else
                            {
                                ivaArr.Add(codiv);
                            }
                        }
                        double aliq = 0;
                        if (codiv.iva_tip == 1)
                        {
                            aliq = codiv.iva_aliq;
                        }
                        // The base is fat_tot_fattura when fat_imp is non-zero, otherwise
                        // fat_totale_imponibile. Example: fat_totale_imponibile 1000.00 with
                        // fat_agz_perc 5 gives 50.00; at 22% the iva is 11.00, so fat_com_importo
                        // is 61.00.
                        if (fat.fat_imp != 0)
                        {
                            fat.fat_com_imponibile = Math.Round(fat.fat_tot_fattura * (fat.fat_agz_perc / 100), 2, MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            fat.fat_com_imponibile = Math.Round(fat.fat_totale_imponibile * (fat.fat_agz_perc / 100), 2, MidpointRounding.AwayFromZero);
                        }
                        fat.fat_com_iva = Math.Round(fat.fat_com_imponibile * (aliq / 100), 2, MidpointRounding.AwayFromZero);
                        fat.fat_com_importo = fat.fat_com_imponibile + fat.fat_com_iva;
                    }
                }

                // 23/02/2010 - Se tipo fattura diverso da vendita non viene scritto codice iva
                if (fat.fat_tipo != 0 && fat.fat_tipo != 4)
                {
                    // 22/06/2016: Su arrotondamento spese
                    if (fat.fat_cod_iva_0 != 0)
                    {
                        // Runs for every fat_tipo other than 0 and 4. A slot's code, rate, type
                        // and description are cleared only when its charges, imponibile, importo
                        // and iva are all zero at two decimals. Clearing the code lets the
                        // shifting step below move later slots into it.
                        bool azzera = fat.fat_ripartizione_0.TestIfZero(2);
                        if (!fat.fat_imponibile_0.TestIfZero(2))
                        {
                            azzera = false;
                        }
                        if (!fat.fat_importo_0.TestIfZero(2))
                        {
                            azzera = false;
                        }
                        if (!fat.fat_importo_iva_0.TestIfZero(2))
                        {
                            azzera = false;
                        }
                        if (azzera)
                        {
                            fat.fat_cod_iva_0 = 0;
                            fat.fat_aliquota_0 = 0;
                            fat.fat_tipo_iva_0 = 0;
                            fat.fat_desc_iva_0 = string.Empty;
                        }
                    }
                    if (fat.fat_cod_iva_1 != 0)
                    {
                        bool azzera = fat.fat_ripartizione_1.TestIfZero(2);
                        if (!fat.fat_imponibile_1.TestIfZero(2))
                        {
                            azzera = false;
                        }
                        if (!fat.fat_importo_1.TestIfZero(2))
                        {
                            azzera = false;
                        }
                        if (!fat.fat_importo_iva_1.TestIfZero(2))
                        {
                            azzera = false;
                        }
                        if (azzera)
                        {
                            fat.fat_cod_iva_1 = 0;
                            fat.fat_aliquota_1 = 0;
                            fat.fat_tipo_iva_1 = 0;
                            fat.fat_desc_iva_1 = string.Empty;
                        }
                    }
                    if (fat.fat_cod_iva_2 != 0)
                    {
                        bool azzera = fat.fat_ripartizione_2.TestIfZero(2);
                        if (!fat.fat_imponibile_2.TestIfZero(2))
                        {
                            azzera = false;
                        }
                        if (!fat.fat_importo_2.TestIfZero(2))
                        {
                            azzera = false;
                        }
                        if (!fat.fat_importo_iva_2.TestIfZero(2))
                        {
                            azzera = false;
                        }
                        if (azzera)
                        {
                            fat.fat_cod_iva_2 = 0;
                            fat.fat_aliquota_2 = 0;
                            fat.fat_tipo_iva_2 = 0;
                            fat.fat_desc_iva_2 = string.Empty;
                        }
                    }
                    if (fat.fat_cod_iva_3 != 0)
                    {
                        bool azzera = fat.fat_ripartizione_3.TestIfZero(2);
                        if (!fat.fat_imponibile_3.TestIfZero(2))
                        {
                            azzera = false;
                        }
                        if (!fat.fat_importo_3.TestIfZero(2))
                        {
                            azzera = false;
                        }
                        if (!fat.fat_importo_iva_3.TestIfZero(2))
                        {
                            azzera = false;
                        }
                        if (azzera)
                        {
                            fat.fat_cod_iva_3 = 0;
                            fat.fat_aliquota_3 = 0;
                            fat.fat_tipo_iva_3 = 0;
                            fat.fat_desc_iva_3 = string.Empty;
                        }
                    }
                }

                // Spostamento delle ripartizioni a 0
                if (fat.fat_cod_iva_0 == 0)
                {
                    // Single pass that moves each later slot down by one position when the slot
                    // before it is empty. Only code, charges, imponibile, importo, rate, iva, type
                    // and description move. fat_dec_iva, the cas, rit and enasarco fields and
                    // des_imponibile_ivato stay where they were. Example: codes [0, A, 0, B] end
                    // as [A, 0, B, 0].
                    fat.fat_cod_iva_0 = fat.fat_cod_iva_1;
                    fat.fat_ripartizione_0 = fat.fat_ripartizione_1;
                    fat.fat_imponibile_0 = fat.fat_imponibile_1;
                    fat.fat_importo_0 = fat.fat_importo_1;
                    fat.fat_aliquota_0 = fat.fat_aliquota_1;
                    fat.fat_importo_iva_0 = fat.fat_importo_iva_1;
                    fat.fat_tipo_iva_0 = fat.fat_tipo_iva_1;
                    fat.fat_desc_iva_0 = fat.fat_desc_iva_1;
                    fat.fat_cod_iva_1 = 0;
                    fat.fat_ripartizione_1 = 0;
                    fat.fat_imponibile_1 = 0;
                    fat.fat_importo_1 = 0;
                    fat.fat_aliquota_1 = 0;
                    fat.fat_importo_iva_1 = 0;
                    fat.fat_tipo_iva_1 = 0;
                    fat.fat_desc_iva_1 = string.Empty;
                }

                // Works on the result of the previous move, so a slot shifted into position 0 is
                // not checked again here.
                if (fat.fat_cod_iva_1 == 0)
                {
                    fat.fat_cod_iva_1 = fat.fat_cod_iva_2;
                    fat.fat_ripartizione_1 = fat.fat_ripartizione_2;
                    fat.fat_imponibile_1 = fat.fat_imponibile_2;
                    fat.fat_importo_1 = fat.fat_importo_2;
                    fat.fat_aliquota_1 = fat.fat_aliquota_2;
                    fat.fat_importo_iva_1 = fat.fat_importo_iva_2;
                    fat.fat_tipo_iva_1 = fat.fat_tipo_iva_2;
                    fat.fat_desc_iva_1 = fat.fat_desc_iva_2;
                    fat.fat_cod_iva_2 = 0;
                    fat.fat_ripartizione_2 = 0;
                    fat.fat_imponibile_2 = 0;
                    fat.fat_importo_2 = 0;
                    fat.fat_aliquota_2 = 0;
                    fat.fat_importo_iva_2 = 0;
                    fat.fat_tipo_iva_2 = 0;
                    fat.fat_desc_iva_2 = string.Empty;
                }

                if (fat.fat_cod_iva_2 == 0)
                {
                    fat.fat_cod_iva_2 = fat.fat_cod_iva_3;
                    fat.fat_ripartizione_2 = fat.fat_ripartizione_3;
                    fat.fat_imponibile_2 = fat.fat_imponibile_3;
                    fat.fat_importo_2 = fat.fat_importo_3;
                    fat.fat_aliquota_2 = fat.fat_aliquota_3;
                    fat.fat_importo_iva_2 = fat.fat_importo_iva_3;
                    fat.fat_tipo_iva_2 = fat.fat_tipo_iva_3;
                    fat.fat_desc_iva_2 = fat.fat_desc_iva_3;
                    fat.fat_cod_iva_3 = 0;
                    fat.fat_ripartizione_3 = 0;
                    fat.fat_imponibile_3 = 0;
                    fat.fat_importo_3 = 0;
                    fat.fat_aliquota_3 = 0;
                    fat.fat_importo_iva_3 = 0;
                    fat.fat_tipo_iva_3 = 0;
                    fat.fat_desc_iva_3 = string.Empty;
                }
            }
        }

        /// <summary>
        /// Rebuilds the invoice from its stored rows and finishes by calling GetTotali on the same
        /// command and iva cache. Rows are read once into a list; a row rewritten here is saved to
        /// the database and also kept updated in the list. cmd is passed by value, so unlike
        /// GetTotali the caller's reference is never replaced.
        /// </summary>
        public static void FatCalcola(this FattureDb fat, OdbcCommand? cmd)
        {
            // stringtemp ends holding the ordinally greatest trimmed rig_peso_mis among rows
            // counted for weight. first stays true until fat_scorporo has been decided. commagg
            // says whether commissions are computed; it turns false when there is no agent,
            // fat_rel is 1 or fat_tipo is 7.
            string stringtemp = "";
            bool first = true, commagg = true;
            ClientiDb client1 = new();
            AgentiDb agente1 = new();
            List<FatRowDb> fatRowArr = new();
            List<CodivaDb> ivaArr = new();

            // Same self-call as in GetTotali: a fresh connection, a command on it, then a second
            // call that does the work. The connection is disposed when this branch ends, after
            // GetTotali has also run inside it.
            if (cmd == null)
            {
                using OdbcConnection con = new(DbUtils.GetConnectionString(0, false));
                con.Open();
                cmd = new()
                {
                    Connection = con
                };
                FatCalcola(fat, cmd);
            }
            else
            {
                // fat_scorporo is decided afresh by the first row with a non-zero quantity or
                // price. It may be forced back to 0 after the row loop.
                fat.fat_scorporo = 0;

                if (fat.fat_age == 0)
                {
                    commagg = false;
                }
                if (fat.fat_rel == 1)
                {
                    commagg = false;
                }
                if (fat.fat_tipo == 7)
                {
                    commagg = false;
                }
                if (commagg)
                {
                    // Agent and client are needed only for commissions. A missing one throws
                    // NotFound even if no row would end up with a commission.
                    if (!AgentiDb.Search(ref cmd, fat.fat_age, ref agente1, false, false))
                    {
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                    }
                    if (!ClientiDb.Search(ref cmd, fat.fat_inte, ref client1, false, false))
                    {
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                    }
                }

                // 30/06/2009 - Divisione tra eventuali clausole su riga
                cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.fatrow2 WHERE rig_tipo = ? AND rig_n_doc = ? ORDER BY rig_tipo, rig_n_doc, rig_d_ins, rig_t_ins");
                // ODBC '?' placeholders bind by position, not by name, so the two parameters must
                // stay in the order tipo then n_doc. The ORDER BY on insertion date and time
                // matters: the first qualifying row sets fat_scorporo, and iva codes take the four
                // slots in the order they first appear.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = fat.fat_tipo;
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = fat.fat_n_doc;
                // All rows are buffered into fatRowArr, and the reader is closed before the same
                // cmd is reused for lookups and row rewrites.
                OdbcDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    // Carico dinamicamente tutti i campi presenti nella risposta
                    FatRowDb rowTmp = new();
                    // Each row object is initialised, then filled from whatever columns the reader
                    // returns, skipping the join fields that FatRowDb.GetJoinExcludeFields lists.
                    DbUtils.Initialize(ref rowTmp, false);
                    DbUtils.SqlRead(ref dr, ref rowTmp, FatRowDb.GetJoinExcludeFields(), false);
                    fatRowArr.Add(rowTmp);
                }
                dr.Close();

                // Every slot field is zeroed because later steps add to several of them with +=,
                // among them fat_importo_rit, fat_importo_cas, fat_importo_enasarco,
                // fat_ripartizione and des_imponibile_ivato. The fat_perc_rit fields are not in
                // this list; they keep their stored value unless a slot with ritenuta sets them.
                fat.fat_cod_iva_0 = 0;
                fat.fat_ripartizione_0 = 0;
                fat.fat_imponibile_0 = 0;
                fat.fat_importo_0 = 0;
                fat.fat_aliquota_0 = 0;
                fat.fat_importo_iva_0 = 0;
                fat.fat_tipo_iva_0 = 0;
                fat.fat_dec_iva_0 = 0;
                fat.fat_aliquota_cas_0 = 0;
                fat.fat_importo_cas_0 = 0;
                fat.fat_aliquota_rit_0 = 0;
                fat.fat_importo_rit_0 = 0;
                fat.fat_desc_iva_0 = "";
                fat.des_imponibile_ivato_0 = 0;
                fat.fat_aliquota_enasarco_0 = 0;
                fat.fat_importo_enasarco_0 = 0;

                fat.fat_cod_iva_1 = 0;
                fat.fat_ripartizione_1 = 0;
                fat.fat_imponibile_1 = 0;
                fat.fat_importo_1 = 0;
                fat.fat_aliquota_1 = 0;
                fat.fat_importo_iva_1 = 0;
                fat.fat_tipo_iva_1 = 0;
                fat.fat_dec_iva_1 = 0;
                fat.fat_aliquota_cas_1 = 0;
                fat.fat_importo_cas_1 = 0;
                fat.fat_aliquota_rit_1 = 0;
                fat.fat_importo_rit_1 = 0;
                fat.fat_desc_iva_1 = "";
                fat.des_imponibile_ivato_1 = 0;
                fat.fat_aliquota_enasarco_1 = 0;
                fat.fat_importo_enasarco_1 = 0;

                fat.fat_cod_iva_2 = 0;
                fat.fat_ripartizione_2 = 0;
                fat.fat_imponibile_2 = 0;
                fat.fat_importo_2 = 0;
                fat.fat_aliquota_2 = 0;
                fat.fat_importo_iva_2 = 0;
                fat.fat_tipo_iva_2 = 0;
                fat.fat_dec_iva_2 = 0;
                fat.fat_aliquota_cas_2 = 0;
                fat.fat_importo_cas_2 = 0;
                fat.fat_aliquota_rit_2 = 0;
                fat.fat_importo_rit_2 = 0;
                fat.fat_desc_iva_2 = "";
                fat.des_imponibile_ivato_2 = 0;
                fat.fat_aliquota_enasarco_2 = 0;
                fat.fat_importo_enasarco_2 = 0;

                fat.fat_cod_iva_3 = 0;
                fat.fat_ripartizione_3 = 0;
                fat.fat_imponibile_3 = 0;
                fat.fat_importo_3 = 0;
                fat.fat_aliquota_3 = 0;
                fat.fat_importo_iva_3 = 0;
                fat.fat_tipo_iva_3 = 0;
                fat.fat_dec_iva_3 = 0;
                fat.fat_aliquota_cas_3 = 0;
                fat.fat_importo_cas_3 = 0;
                fat.fat_aliquota_rit_3 = 0;
                fat.fat_importo_rit_3 = 0;
                fat.fat_desc_iva_3 = "";
                fat.des_imponibile_ivato_3 = 0;
                fat.fat_aliquota_enasarco_3 = 0;
                fat.fat_importo_enasarco_3 = 0;

                // Document totals start at zero. The rows add to fat_righe, the quantity, tara,
                // sconto, conai, raee, accise, contrassegni, cost and commission totals. The slots
                // add ritenuta, cassa, enasarco and omaggi.
                fat.fat_righe = 0;
                fat.fat_tot_merce = 0;
                fat.fat_tot_netto = 0;
                fat.fat_imponibile = 0;
                fat.fat_tot_esente = 0;
                fat.fat_tot_esclusa = 0;
                fat.fat_tot_non_imp = 0;
                fat.fat_totale_imponibile = 0;
                fat.fat_tot_iva = 0;
                fat.fat_tot_fattura = 0;
                fat.fat_tot_pagare = 0;
                fat.fat_tot_prov_age = 0;
                fat.fat_tot_prov_cpr = 0;
                fat.fat_provvigione = 0;
                fat.fat_tot_costo = 0;
                fat.fat_tot_commiss = 0;
                fat.fat_omaggi = 0;
                fat.fat_tot_qta = 0;
                fat.fat_tot_tara = 0;
                fat.fat_tot_qevasa = 0;
                fat.fat_ritenuta_acconto = 0;
                fat.fat_cassa = 0;
                fat.fat_tot_sconto = 0;
                fat.fat_tot_conai = 0;
                fat.fat_tot_raee = 0;
                fat.fat_tot_accise = 0;
                fat.fat_tot_contrassegni = 0;
                fat.fat_dep_origine = 0;
                fat.fat_totale_enasarco = 0;
                fat.fat_anno_enasarco_pre = false;
                fat.fat_bolli_corpo = 0;

                // Colli and peso are reset only when their recalc flag is 1. Otherwise the stored
                // values stay, and the row loop adds nothing to them because it checks the same
                // flags.
                if (fat.fat_recalc_colli == 1)
                {
                    fat.fat_colli = 0;
                }

                if (fat.fat_recalc_peso == 1)
                {
                    fat.fat_peso = 0;
                }

                // fat_abbuoni is cleared only when the options year is at least 2002, fat_tipo is
                // not 2, fat_calc_abbuoni is 1 and fat_rel is 0. The row loop may set it again
                // from a substitute row when the year, fat_calc_abbuoni and fat_rel tests hold,
                // whatever the type.
                if (DbUtils.GetImpoOptions().dit_anno >= 2002)
                {
                    if (fat.fat_tipo != 2 && fat.fat_calc_abbuoni == 1 && fat.fat_rel == 0)
                    {
                        fat.fat_abbuoni = 0;
                    }
                }

                // 25/01/2019 - Aggiunta riga su opzione che stoppa lo scorporo sulle righe con sconto
                // Controllo che tutto quello che è riportato su "Seleziona opzioni di calcolo" (tasto Opzioni"
                // e non Scorpora fatture) sia falso perchè in caso contrario lo scorporo dovrà essere spento
                if (DbUtils.GetImpoOptions().dit_iva_inc == 1 && !DbUtils.GetImpoOptions().dit_sco_iva_esc && DbUtils.GetImpoOptions().dit_no_scorporo && fat.fat_tipo != 5)
                {
                    // Converts every iva-inclusive row to net prices and saves it: the flag is
                    // cleared, rig_prezzo and rig_prezfor are divided by 1 + iva_aliq/100 to five
                    // decimals, and the row is recalculated. Example: rig_prezzo 122 at 22%
                    // becomes 100.00000. Runs only when dit_iva_inc is 1, dit_sco_iva_esc is
                    // false, dit_no_scorporo is true and fat_tipo is not 5. Converted rows can
                    // then no longer set fat_scorporo to 1.
                    for (int i = 0; i < fatRowArr.Count; i++)
                    {
                        if (fatRowArr[i].rig_iva_inclusa == 1)
                        {
                            FatRowDb rowTmp = fatRowArr[i];
                            CodivaDb cdv = new();
                            SerialParam? serialClause = null;
                            bool cdvArrFnd = false;
                            // The flag is cleared on the copy before any lookup. A NotFound thrown
                            // for its code leaves the list entry and the stored row untouched.
                            rowTmp.rig_iva_inclusa = 0;
                            foreach (CodivaDb cdvArrFndObj in ivaArr)
                            {
                                if (cdvArrFndObj.iva_codice == rowTmp.rig_iva)
                                {
                                    cdvArrFnd = true;
                                    cdv = cdvArrFndObj;
                                    break;
                                }
                            }
                            if (!cdvArrFnd)
                            {
                                if (!CodivaDb.Search(ref cmd, rowTmp.rig_iva, ref cdv))
                                {
                                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                }
                                else
                                {
                                    ivaArr.Add(cdv);
                                }
                            }
                            // iva_aliq is used whatever the record's iva_tip, unlike the slot
                            // rates, which are set only for iva_tip 1.
                            rowTmp.rig_prezzo = Math.Round(rowTmp.rig_prezzo / (1 + (cdv.iva_aliq / 100)), 5, MidpointRounding.AwayFromZero);
                            rowTmp.rig_prezfor = Math.Round(rowTmp.rig_prezfor / (1 + cdv.iva_aliq / 100), 5, MidpointRounding.AwayFromZero);
                            // Recalc runs on the net prices before the write, so the row's own
                            // derived fields are saved consistent with them.
                            rowTmp.Recalc(ref cmd);
                            // Without a transaction on cmd, the row goes through DbUtils.SqlWrite.
                            // With one, FatRowDb.Write gets cmd itself, which carries that
                            // transaction.
                            if (cmd.Transaction == null)
                            {
                                DbUtils.SqlWrite(FatRowDb.Write, DbMessage.DB_REWRITE, ref rowTmp, ref serialClause, false);
                            }
                            else
                            {
                                FatRowDb.Write(ref cmd, DbMessage.DB_REWRITE, ref rowTmp, ref serialClause, false);
                            }
                            // The converted row is stored back into the list so the main loop
                            // below works on the net prices.
                            fatRowArr[i] = rowTmp;
                        }
                    }
                }

                // Main pass over the rows in query order. For each row it accumulates per-row
                // totals and fetches the iva record. It also handles fat_scorporo, commissions and
                // a possible row rewrite, then the row amount, cost, slot assignment, colli and
                // weight.
                foreach (FatRowDb rigo in fatRowArr)
                {
                    FatRowDb rowTmp = rigo;

                    // fat_dep_origine takes the first non-zero rig_dep; a row with rig_dep 0
                    // leaves it unset, so the next row tries again.
                    if (fat.fat_dep_origine == 0)
                    {
                        fat.fat_dep_origine = rowTmp.rig_dep;
                    }

                    fat.fat_righe += rowTmp.rig_righe;
                    fat.fat_tot_qta += rowTmp.rig_qta;
                    fat.fat_tot_tara += rowTmp.rig_tara;
                    fat.fat_tot_qevasa += rowTmp.rig_qevasa;
                    // rig_tot_sconto is narrowed to float before being summed, like the difference
                    // GetTotali adds later.
                    fat.fat_tot_sconto += (float)rowTmp.rig_tot_sconto;
                    // Unit value × rig_qta × both coefficients, summed unrounded; GetTotali rounds
                    // them to two decimals.
                    fat.fat_tot_conai += rowTmp.rig_conai * rowTmp.rig_qta * rowTmp.rig_coef_mol * rowTmp.rig_coef_mol2;
                    fat.fat_tot_raee += rowTmp.rig_raee * rowTmp.rig_qta * rowTmp.rig_coef_mol * rowTmp.rig_coef_mol2;
                    fat.fat_tot_accise += rowTmp.rig_accise * rowTmp.rig_qta * rowTmp.rig_coef_mol * rowTmp.rig_coef_mol2;
                    fat.fat_tot_contrassegni += rowTmp.rig_contrassegni * rowTmp.rig_qta * rowTmp.rig_coef_mol * rowTmp.rig_coef_mol2;

                    // Old commission values are kept so that, once recomputed, any change that
                    // TestIfZero at five decimals notices triggers a rewrite of the row.
                    float provapp = rowTmp.rig_provvig;
                    double totPro = rowTmp.rig_tot_prov_age;
                    float pro = rowTmp.rig_prov_cpr;
                    double prot = rowTmp.rig_tot_prov_cpr;

                    // The three row totals are cleared before the commission branch. A row that
                    // gets no commission ends with zeros, while its rig_provvig and rig_prov_cpr
                    // keep their old values. A previously non-zero total then shows up as a
                    // difference and causes a rewrite.
                    rowTmp.rig_tot_prov_age = 0;
                    rowTmp.rig_tot_prov_cpr = 0;
                    rowTmp.rig_tot_prov = 0;

                    CodivaDb ptrIva = new();
                    bool cdvArrFnd = false;
                    foreach (CodivaDb cdvArrFndObj in ivaArr)
                    {
                        if (cdvArrFndObj.iva_codice == rowTmp.rig_iva)
                        {
                            cdvArrFnd = true;
                            ptrIva = cdvArrFndObj;
                            break;
                        }
                    }
                    if (!cdvArrFnd)
                    {
                        if (!CodivaDb.Search(ref cmd, rowTmp.rig_iva, ref ptrIva))
                        {
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                        }
                        else
                        {
                            ivaArr.Add(ptrIva);
                        }
                    }

                    // Calcola prezzo in base all'iva inclusa
                    if (first)
                    {
                        // The first row with a non-zero quantity (three decimals) or price (five
                        // decimals) decides fat_scorporo from its rig_iva_inclusa. Rows with both
                        // zero neither decide it nor are checked.
                        if (!NumericExtensions.TestIfZero(rowTmp.rig_qta, 3) || !NumericExtensions.TestIfZero(rowTmp.rig_prezzo, 5))
                        {
                            first = false;
                            fat.fat_scorporo = rowTmp.rig_iva_inclusa;
                        }
                    }
                    if (!NumericExtensions.TestIfZero(rowTmp.rig_qta, 3) || !NumericExtensions.TestIfZero(rowTmp.rig_prezzo, 5))
                    {
                        // Every later row with a quantity or price must match that choice,
                        // otherwise MixedErr is thrown.
                        if (rowTmp.rig_iva_inclusa != fat.fat_scorporo)
                        {
                            throw new RsaException(RsaException.MixedMsg, RsaException.MixedErr);
                        }
                    }
                    double part;
                    // part is the net unit price used only for commissions. For inclusive rows, an
                    // options year below 2002 floors to two decimals. Later years round 100 ×
                    // price / (1 + rate) to two decimals and divide by 100, which keeps four
                    // decimals. Example: rig_prezzo 10 at 22% gives 8.19 before 2002 and 8.1967
                    // afterwards.
                    if (rowTmp.rig_iva_inclusa == 1)
                    {
                        part = 1 + (ptrIva.iva_aliq / 100);
                        if (DbUtils.GetImpoOptions().dit_anno < 2002)
                        {
                            part = Math.Floor(100 * (rowTmp.rig_prezzo / part)) / 100;
                        }
                        else
                        {
                            part = Math.Round(100 * (rowTmp.rig_prezzo / part), 2, MidpointRounding.AwayFromZero) / 100;
                        }
                    }
                    else
                    {
                        part = rowTmp.rig_prezzo;
                    }

                    // 27/05/2010 - Fine Provvigione su prezzo pieno se artsole e rig_prezzo ricalcolato
                    // 20/04/2017: Se articolo sostitutivo provvigioni e sconti agente non calcolati
                    if (commagg && rowTmp.rig_sost == 0 && ptrIva.iva_omaggi == 0)
                    {
                        // Commissions are computed only with an agent, on rows with rig_sost 0
                        // whose iva record has iva_omaggi 0. The article must exist, or NotFound
                        // is thrown.
                        ArtAnagDb artra = new();
                        if (!ArtAnagDb.Search(ref cmd, rowTmp.rig_art, ref artra, false, false))
                        {
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                        }

                        // impsca is the row's net price less the article's ana_sconto_agente
                        // percent. It is the floor compared later against the fully discounted
                        // price.
                        double impsca = Math.Round(part - (part * artra.ana_sconto_agente / 100), 5, MidpointRounding.AwayFromZero);
                        // 27/02/2012 - Gestione Sconto agente in base all'articolo
                        double impsco1 = Math.Round(part * (rowTmp.rig_sconto1 / 100), 5, MidpointRounding.AwayFromZero);
                        // Row discounts cascade: each applies to what the previous ones left, at
                        // five decimals, and rig_spese is added at the end. Example: part 100 with
                        // sconto1 10 and sconto2 5 loses 10, then 4.5, so part becomes 85.5 plus
                        // rig_spese.
                        double impsco2 = Math.Round((part - impsco1) * (rowTmp.rig_sconto2 / 100), 5, MidpointRounding.AwayFromZero);
                        double impsco3 = Math.Round((part - impsco1 - impsco2) * (rowTmp.rig_sconto3 / 100), 5, MidpointRounding.AwayFromZero);
                        double impsco4 = Math.Round((part - impsco1 - impsco2 - impsco3) * (rowTmp.rig_sconto4 / 100), 5, MidpointRounding.AwayFromZero);
                        double impsco5 = Math.Round((part - impsco1 - impsco2 - impsco3 - impsco4) * (rowTmp.rig_sconto5 / 100), 5, MidpointRounding.AwayFromZero);
                        double impsco6 = Math.Round((part - impsco1 - impsco2 - impsco3 - impsco4 - impsco5) * (rowTmp.rig_sconto6 / 100), 5, MidpointRounding.AwayFromZero);
                        double impsco7 = Math.Round((part - impsco1 - impsco2 - impsco3 - impsco4 - impsco5 - impsco6) * (rowTmp.rig_sconto7 / 100), 5, MidpointRounding.AwayFromZero);
                        part = Math.Round(part - impsco1 - impsco2 - impsco3 - impsco4 - impsco5 - impsco6 - impsco7
                                                   + rowTmp.rig_spese, 5, MidpointRounding.AwayFromZero);
                        // Commission base: part × both coefficients × (qta − tara − scomerce) −
                        // scovalore, to two decimals, then less fat_sconto percent. Example: 85.5
                        // × (10 − 0 − 1) − 5 = 764.50; fat_sconto 2 takes off 15.29, leaving
                        // 749.21.
                        double impr = Math.Round(part * rowTmp.rig_coef_mol * rowTmp.rig_coef_mol2 * (rowTmp.rig_qta - rowTmp.rig_tara - rowTmp.rig_scomerce) - rowTmp.rig_scovalore, 2, MidpointRounding.AwayFromZero);

                        // SCONTO FINALE
                        double importo = Math.Round(impr * (fat.fat_sconto / 100), 5, MidpointRounding.AwayFromZero);
                        impr = Math.Round(impr - importo, 2, MidpointRounding.AwayFromZero);

                        // Commissions are computed only when the discounted price has not fallen
                        // below impsca. Example: part 100 and ana_sconto_agente 20 give impsca 80.
                        // A discounted 85.5 qualifies; a discounted 75 does not, and the row's
                        // totals stay zero.
                        if (impsca <= part || fat.fat_age == 0)
                        {
                            // Provvigioni Agente
                            if (agente1.age_da == "CAT_MER" && rowTmp.rig_scomerce == 0 && rowTmp.rig_scovalore == 0)
                            {
                                // CAT_MER mode applies only to rows with no scomerce and no
                                // scovalore; a CAT_MER row with either falls through to the last
                                // branch below. The percentage comes from CatMercDb.GetProvvigione
                                // on the CatMercDb record of the article's ana_mer. It is given
                                // the combined discount of fat_sconto and the seven row discounts.
                                CatMercDb catmrc = new();
                                CatMercDb.Search(ref cmd, artra.ana_mer, ref catmrc);
                                double TotDiscount = CatMercDb.GetTotalDiscount(fat.fat_sconto, rowTmp.rig_sconto1, rowTmp.rig_sconto2, rowTmp.rig_sconto3, rowTmp.rig_sconto4, rowTmp.rig_sconto5, rowTmp.rig_sconto6, rowTmp.rig_sconto7);
                                rowTmp.rig_provvig = (float)CatMercDb.GetProvvigione(catmrc, TotDiscount);
                                rowTmp.rig_tot_prov_cpr = 0;
                                // Every branch posts the same way: the row's agent total is impr ×
                                // percentage / 100 at five decimals, and the row totals are added
                                // to the invoice's cpr, agent and overall commission totals.
                                // Example: impr 749.21 at 5 percent gives 37.4605.
                                rowTmp.rig_tot_prov_age = Math.Round(impr * (rowTmp.rig_provvig / 100), 5, MidpointRounding.AwayFromZero);
                                rowTmp.rig_tot_prov = rowTmp.rig_tot_prov_cpr + rowTmp.rig_tot_prov_age;

                                fat.fat_tot_prov_cpr += rowTmp.rig_tot_prov_cpr;
                                fat.fat_tot_prov_age += rowTmp.rig_tot_prov_age;
                                fat.fat_provvigione += rowTmp.rig_tot_prov;
                            }
                            else if (agente1.age_da == "ARTICOLO")
                            {
                                // Calcolo provvigioni dai dettanti dell'articolo
                                if (artra.ana_scaglione_agente > 0 && artra.ana_scaglione_agente <= 15)
                                {
                                    // ARTICOLO mode: an ana_scaglione_agente n between 1 and 15
                                    // selects the agent's age_pro_(n−1), so 3 picks age_pro_2.
                                    // Outside that range nothing is set and the row's totals stay
                                    // zero.
                                    rowTmp.rig_provvig = artra.ana_scaglione_agente switch
                                    {
                                        1 => (float)agente1.age_pro_0,
                                        2 => (float)agente1.age_pro_1,
                                        3 => (float)agente1.age_pro_2,
                                        4 => (float)agente1.age_pro_3,
                                        5 => (float)agente1.age_pro_4,
                                        6 => (float)agente1.age_pro_5,
                                        7 => (float)agente1.age_pro_6,
                                        8 => (float)agente1.age_pro_7,
                                        9 => (float)agente1.age_pro_8,
                                        10 => (float)agente1.age_pro_9,
                                        11 => (float)agente1.age_pro_10,
                                        12 => (float)agente1.age_pro_11,
                                        13 => (float)agente1.age_pro_12,
                                        14 => (float)agente1.age_pro_13,
                                        15 => (float)agente1.age_pro_14,
                                        _ => 0,
                                    };

                                    rowTmp.rig_tot_prov_cpr = 0;
                                    rowTmp.rig_tot_prov_age = Math.Round(impr * (rowTmp.rig_provvig / 100), 5, MidpointRounding.AwayFromZero);
                                    rowTmp.rig_tot_prov = rowTmp.rig_tot_prov_cpr + rowTmp.rig_tot_prov_age;

                                    fat.fat_tot_prov_cpr += rowTmp.rig_tot_prov_cpr;
                                    fat.fat_tot_prov_age += rowTmp.rig_tot_prov_age;
                                    fat.fat_provvigione += rowTmp.rig_tot_prov;
                                }
                            }
                            else if (agente1.age_da == "CLIENTE")
                            {
                                // 13/06/2010 - Provvigioni per clienti a provvigioni
                                if (client1.cli_scaglione > 0 && client1.cli_scaglione <= 15)
                                {
                                    // CLIENTE mode uses the same mapping, driven by the client's
                                    // cli_scaglione, with the same zero result outside 1 to 15.
                                    rowTmp.rig_provvig = client1.cli_scaglione switch
                                    {
                                        1 => (float)agente1.age_pro_0,
                                        2 => (float)agente1.age_pro_1,
                                        3 => (float)agente1.age_pro_2,
                                        4 => (float)agente1.age_pro_3,
                                        5 => (float)agente1.age_pro_4,
                                        6 => (float)agente1.age_pro_5,
                                        7 => (float)agente1.age_pro_6,
                                        8 => (float)agente1.age_pro_7,
                                        9 => (float)agente1.age_pro_8,
                                        10 => (float)agente1.age_pro_9,
                                        11 => (float)agente1.age_pro_10,
                                        12 => (float)agente1.age_pro_11,
                                        13 => (float)agente1.age_pro_12,
                                        14 => (float)agente1.age_pro_13,
                                        15 => (float)agente1.age_pro_14,
                                        _ => 0,
                                    };

                                    rowTmp.rig_tot_prov_cpr = 0;
                                    rowTmp.rig_tot_prov_age = Math.Round(impr * (rowTmp.rig_provvig / 100), 5, MidpointRounding.AwayFromZero);
                                    rowTmp.rig_tot_prov = rowTmp.rig_tot_prov_cpr + rowTmp.rig_tot_prov_age;

                                    fat.fat_tot_prov_cpr += rowTmp.rig_tot_prov_cpr;
                                    fat.fat_tot_prov_age += rowTmp.rig_tot_prov_age;
                                    fat.fat_provvigione += rowTmp.rig_tot_prov;
                                }
                            }
                            else if (agente1.age_da == "CLI_PRO")
                            {
                                // CLI_PRO mode picks the client percentage by fat_tipo_ven: 1
                                // gives cli_pr2, 2 gives cli_pr4, 3 gives cli_pr3, and any other
                                // value gives cli_pr1.
                                rowTmp.rig_provvig = fat.fat_tipo_ven switch
                                {
                                    1 => client1.cli_pr2,
                                    2 => client1.cli_pr4,
                                    3 => client1.cli_pr3,
                                    _ => client1.cli_pr1,
                                };

                                rowTmp.rig_tot_prov_cpr = 0;
                                rowTmp.rig_tot_prov_age = Math.Round(impr * (float)rowTmp.rig_provvig / 100, 5, MidpointRounding.AwayFromZero);
                                rowTmp.rig_tot_prov = rowTmp.rig_tot_prov_cpr + rowTmp.rig_tot_prov_age;

                                fat.fat_tot_prov_cpr += rowTmp.rig_tot_prov_cpr;
                                fat.fat_tot_prov_age += rowTmp.rig_tot_prov_age;
                                fat.fat_provvigione += rowTmp.rig_tot_prov;
                            }
                            else
                            {
                                // Reached for any other age_da value, and for CAT_MER rows with
                                // scomerce or scovalore. iter stays true unless a per-weight
                                // amount is found; in that case the listino percentage path is
                                // skipped.
                                bool iter = true;
                                if (artra.ana_complistino == 3 && fat.fat_tipo_ven != 0 && !NumericExtensions.TestIfZero(artra.ana_comp_age, 5))
                                {
                                    // Listino chilo
                                    iter = false;
                                    // Per-weight commission, reached only with ana_complistino 3,
                                    // a non-zero fat_tipo_ven and a non-zero ana_comp_age. fm
                                    // scales rig_peso by its trimmed, upper-cased unit: GG. and
                                    // GR. 0.001, HG. 0.1, KG. 1, Q. 100, T. 1000, empty 0, any
                                    // other 1. Example: peso 500 GR. with qta 10 gives 5, and
                                    // ana_comp_age 0.20 makes 1.00.
                                    double fm = 1;
                                    string peso_mis = rowTmp.rig_peso_mis.Trim().ToUpper();
                                    if (peso_mis == "")
                                    {
                                        fm = 0;
                                    }
                                    if (peso_mis == "GG.")
                                    {
                                        fm = 0.001;
                                    }
                                    if (peso_mis == "GR.")
                                    {
                                        fm = 0.001;
                                    }
                                    if (peso_mis == "HG.")
                                    {
                                        fm = 0.1;
                                    }
                                    if (peso_mis == "KG.")
                                    {
                                        fm = 1;
                                    }
                                    if (peso_mis == "Q.")
                                    {
                                        fm = 100;
                                    }
                                    if (peso_mis == "T.")
                                    {
                                        fm = 1000;
                                    }

                                    // The weight base ignores price, discounts, tara and scomerce;
                                    // only peso, quantity and coefficients count.
                                    double newimp = rowTmp.rig_peso * rowTmp.rig_qta * rowTmp.rig_coef_mol * rowTmp.rig_coef_mol2 * fm;
                                    rowTmp.rig_tot_prov_cpr = 0;
                                    rowTmp.rig_tot_prov_age = Math.Round(artra.ana_comp_age * newimp, 5, MidpointRounding.AwayFromZero);
                                    rowTmp.rig_tot_prov = rowTmp.rig_tot_prov_cpr + rowTmp.rig_tot_prov_age;

                                    fat.fat_tot_prov_cpr += rowTmp.rig_tot_prov_cpr;
                                    fat.fat_tot_prov_age += rowTmp.rig_tot_prov_age;
                                    fat.fat_provvigione += rowTmp.rig_tot_prov;
                                }
                                // 01/06/2012 - Provvigioni su agganci Nella componente magaz commissioni di agg
                                if (artra.ana_complistino == 4 && fat.fat_tipo_ven != 0)
                                {
                                    // ana_complistino 4 looks up an AgganciDb record by the
                                    // article's ana_for_abituale, fat_inte and fat_dest. Its
                                    // agg_comp_age replaces ana_comp_age in the same per-weight
                                    // formula. With agg_comp_age zero at five decimals, iter stays
                                    // true and the listino path runs.
                                    AgganciDb aggArrFnd = new();
                                    AgganciDb.Search(ref cmd, artra.ana_for_abituale, fat.fat_inte, fat.fat_dest, ref aggArrFnd, false, false);
                                    if (!NumericExtensions.TestIfZero(aggArrFnd.agg_comp_age, 5))
                                    {
                                        // Agganci
                                        iter = false;
                                        double fm = 1;
                                        string peso_mis = rowTmp.rig_peso_mis.Trim().ToUpper();
                                        if (peso_mis == "")
                                        {
                                            fm = 0;
                                        }
                                        if (peso_mis == "GG.")
                                        {
                                            fm = 0.001;
                                        }
                                        if (peso_mis == "GR.")
                                        {
                                            fm = 0.001;
                                        }
                                        if (peso_mis == "HG.")
                                        {
                                            fm = 0.1;
                                        }
                                        if (peso_mis == "KG.")
                                        {
                                            fm = 1;
                                        }
                                        if (peso_mis == "Q.")
                                        {
                                            fm = 100;
                                        }
                                        if (peso_mis == "T.")
                                        {
                                            fm = 1000;
                                        }

                                        double newimp = rowTmp.rig_peso * rowTmp.rig_qta * rowTmp.rig_coef_mol * rowTmp.rig_coef_mol2 * fm;
                                        rowTmp.rig_tot_prov_cpr = 0;
                                        rowTmp.rig_tot_prov_age = Math.Round(aggArrFnd.agg_comp_age * newimp, 5, MidpointRounding.AwayFromZero);
                                        rowTmp.rig_tot_prov = rowTmp.rig_tot_prov_cpr + rowTmp.rig_tot_prov_age;

                                        fat.fat_tot_prov_cpr += rowTmp.rig_tot_prov_cpr;
                                        fat.fat_tot_prov_age += rowTmp.rig_tot_prov_age;
                                        fat.fat_provvigione += rowTmp.rig_tot_prov;
                                    }
                                }
                                // 26/ 01 / 2012 - Gestione provvigioni riga su listino
                                if (iter)
                                {
                                    // Listino path. A row with no rig_provvig and a non-blank
                                    // article takes both percentages from the ListiniDb record for
                                    // fat_listino, with the same fat_tipo_ven mapping (1 to pr2, 2
                                    // to pr4, 3 to pr3, else pr1). A row that already has
                                    // rig_provvig keeps it and its rig_prov_cpr.
                                    if (NumericExtensions.TestIfZero(rowTmp.rig_provvig, 2) && rowTmp.rig_art.Trim() != "")
                                    {
                                        ListiniDb lisArrFnd = new();
                                        ListiniDb.Search(ref cmd, rowTmp.rig_art, fat.fat_listino, ref lisArrFnd, false, false);
                                        switch (fat.fat_tipo_ven)
                                        {
                                            case 1:
                                                rowTmp.rig_provvig = lisArrFnd.lis_pr2;
                                                rowTmp.rig_prov_cpr = lisArrFnd.lis_cpr_pr2;
                                                break;

                                            case 2:
                                                rowTmp.rig_provvig = lisArrFnd.lis_pr4;
                                                rowTmp.rig_prov_cpr = lisArrFnd.lis_cpr_pr4;
                                                break;

                                            case 3:
                                                rowTmp.rig_provvig = lisArrFnd.lis_pr3;
                                                rowTmp.rig_prov_cpr = lisArrFnd.lis_cpr_pr3;
                                                break;

                                            default:
                                                rowTmp.rig_provvig = lisArrFnd.lis_pr1;
                                                rowTmp.rig_prov_cpr = lisArrFnd.lis_cpr_pr1;
                                                break;
                                        }
                                    }
                                    // This is the only branch that can give rig_tot_prov_cpr a
                                    // non-zero value; both totals use the same impr base. Example:
                                    // impr 749.21 at 5 and 1 percent give 37.4605 and 7.4921.
                                    rowTmp.rig_tot_prov_age = Math.Round(impr * (rowTmp.rig_provvig / 100), 5, MidpointRounding.AwayFromZero);
                                    rowTmp.rig_tot_prov_cpr = Math.Round(impr * (rowTmp.rig_prov_cpr / 100), 5, MidpointRounding.AwayFromZero);
                                    rowTmp.rig_tot_prov = rowTmp.rig_tot_prov_cpr + rowTmp.rig_tot_prov_age;

                                    fat.fat_tot_prov_cpr += rowTmp.rig_tot_prov_cpr;
                                    fat.fat_tot_prov_age += rowTmp.rig_tot_prov_age;
                                    fat.fat_provvigione += rowTmp.rig_tot_prov;
                                }
                            }
                        }
                    }

                    // Differences between old and new commission values. Any non-zero at five
                    // decimals, or a rig_inte different from fat_inte, causes the row to be
                    // rewritten. Example: rig_tot_prov_age 50.00 before and 52.10 now leaves
                    // -2.10, so the row is saved.
                    provapp -= rowTmp.rig_provvig;
                    totPro -= rowTmp.rig_tot_prov_age;
                    pro -= rowTmp.rig_prov_cpr;
                    prot -= rowTmp.rig_tot_prov_cpr;

                    // 20/10/2010 - Provo update su riga fattura per le provvigioni qualora intestatario fattura
                    // ne abbia spenta una.
                    if (!NumericExtensions.TestIfZero(provapp, 5) || !NumericExtensions.TestIfZero(totPro, 5) || !NumericExtensions.TestIfZero(pro, 5) || !NumericExtensions.TestIfZero(prot, 5) || (fat.fat_inte != rowTmp.rig_inte))
                    {
                        SerialParam? serialClause = null;
                        // rig_inte is set to fat_inte before the write, so every rewritten row
                        // carries the invoice's fat_inte.
                        rowTmp.rig_inte = fat.fat_inte;
                        if (cmd.Transaction == null)
                        {
                            // Same write choice as in the conversion loop: the helper without a
                            // transaction, cmd itself with one. The later trim of rig_peso_mis
                            // happens after this write and is not saved.
                            DbUtils.SqlWrite(FatRowDb.Write, DbMessage.DB_REWRITE, ref rowTmp, ref serialClause, false);
                        }
                        else
                        {
                            FatRowDb.Write(ref cmd, DbMessage.DB_REWRITE, ref rowTmp, ref serialClause, false);
                        }
                    }

                    // Calcola importi riga
                    double impsco10 = Math.Round(rowTmp.rig_prezzo * (rowTmp.rig_sconto1 / 100), 5, MidpointRounding.AwayFromZero);
                    // Row amount: the same five-decimal discount cascade as for commissions, but
                    // on the stored rig_prezzo and without fat_sconto, which GetTotali applies per
                    // slot. Example: 100 with sconto1 10 and sconto2 5 leaves 85.5 plus rig_spese.
                    double impsco20 = Math.Round((rowTmp.rig_prezzo - impsco10) * (rowTmp.rig_sconto2 / 100), 5, MidpointRounding.AwayFromZero);
                    double impsco30 = Math.Round((rowTmp.rig_prezzo - impsco10 - impsco20) * (rowTmp.rig_sconto3 / 100), 5, MidpointRounding.AwayFromZero);
                    double impsco40 = Math.Round((rowTmp.rig_prezzo - impsco10 - impsco20 - impsco30) * (rowTmp.rig_sconto4 / 100), 5, MidpointRounding.AwayFromZero);
                    double impsco50 = Math.Round((rowTmp.rig_prezzo - impsco10 - impsco20 - impsco30 - impsco40) * (rowTmp.rig_sconto5 / 100), 5, MidpointRounding.AwayFromZero);
                    double impsco60 = Math.Round((rowTmp.rig_prezzo - impsco10 - impsco20 - impsco30 - impsco40 - impsco50) * (rowTmp.rig_sconto6 / 100), 5, MidpointRounding.AwayFromZero);
                    double impsco70 = Math.Round((rowTmp.rig_prezzo - impsco10 - impsco20 - impsco30 - impsco40 - impsco50 - impsco60) * (rowTmp.rig_sconto7 / 100), 5, MidpointRounding.AwayFromZero);
                    double ultpreg = Math.Round(rowTmp.rig_prezzo - impsco10 - impsco20 - impsco30 - impsco40 - impsco50 - impsco60 - impsco70 + rowTmp.rig_spese, 5, MidpointRounding.AwayFromZero);

                    // With fat_sco_iva_esc on, dit_iva_inc 1 and dit_no_scorporo off, the cascade
                    // is replaced by a single rig_sco_iva_esc percent. Example: 100 at 10 percent
                    // gives 90 plus rig_spese.
                    if (fat.fat_sco_iva_esc && DbUtils.GetImpoOptions().dit_iva_inc == 1 && !DbUtils.GetImpoOptions().dit_no_scorporo)
                    {
                        ultpreg = Math.Round(rowTmp.rig_prezzo - (rowTmp.rig_prezzo * rowTmp.rig_sco_iva_esc / 100) + rowTmp.rig_spese, 5, MidpointRounding.AwayFromZero);
                    }

                    // Row total to two decimals: (qta − tara − scomerce) × both coefficients ×
                    // unit − scovalore. Example: 85.5 × 9 − 5 = 764.50.
                    ultpreg = Math.Round((rowTmp.rig_qta - rowTmp.rig_tara - rowTmp.rig_scomerce) * rowTmp.rig_coef_mol * rowTmp.rig_coef_mol2 * ultpreg - rowTmp.rig_scovalore, 2, MidpointRounding.AwayFromZero);

                    bool nocalcolo = false;
                    // Substitute rows, with options year from 2002, fat_calc_abbuoni 1 and fat_rel
                    // 0. fat_abbuoni is set, not added, to the row total, grossed up by the rate
                    // for net rows, so the last such row wins. Example: 100.00 at 22% gives
                    // 122.00.
                    if (DbUtils.GetImpoOptions().dit_anno >= 2002)
                    {
                        if (fat.fat_calc_abbuoni == 1 && rowTmp.rig_sost != 0 && fat.fat_rel == 0)
                        {
                            if (!DbUtils.GetImpoOptions().dit_nocalc_sostituzioni)
                            {
                                fat.fat_abbuoni = (rowTmp.rig_iva_inclusa == 0) ? Math.Round(ultpreg * (1 + (ptrIva.iva_aliq / 100)), 2, MidpointRounding.AwayFromZero) : ultpreg;
                            }
                            else
                            {
                                // With dit_nocalc_sostituzioni set, fat_abbuoni becomes 0, and
                                // nocalcolo keeps this row out of every slot while its cost and
                                // commiss still count.
                                fat.fat_abbuoni = 0;
                                nocalcolo = true;
                            }
                        }
                    }
                    {
                        // Cost uses rig_ultpracq, or rig_prezfor for fat_tipo 2 with fat_tipo_ven
                        // 1 to 3.
                        double ultpreg2 = rowTmp.rig_ultpracq;
                        if (fat.fat_tipo == 2)
                        {
                            if (fat.fat_tipo_ven == 1 || fat.fat_tipo_ven == 2 || fat.fat_tipo_ven == 3)
                            {
                                ultpreg2 = rowTmp.rig_prezfor;
                            }
                        }

                        // The unit cost is taken net of iva when inclusive prices are off-scorporo
                        // or dit_sco_iva_esc is set. Example: 12.20 at 22% becomes 10.00000.
                        if ((DbUtils.GetImpoOptions().dit_iva_inc == 1 && DbUtils.GetImpoOptions().dit_no_scorporo) || DbUtils.GetImpoOptions().dit_sco_iva_esc)
                        {
                            ultpreg2 = Math.Round(ultpreg2 / (1 + (ptrIva.iva_aliq / 100)), 5, MidpointRounding.AwayFromZero);
                        }

                        // Cost and commiss use qta − tara, without scomerce, unlike the row total.
                        // Both are summed unrounded and rounded after the loop.
                        fat.fat_tot_costo = fat.fat_tot_costo + ((rowTmp.rig_qta - rowTmp.rig_tara) * ultpreg2);
                        fat.fat_tot_commiss = fat.fat_tot_commiss + (rowTmp.rig_commiss * (rowTmp.rig_qta - rowTmp.rig_tara));

                        if (!nocalcolo)
                        {
                            // A row joins the first slot whose code equals its rig_iva or is still
                            // empty, so codes take slots in the order they first appear. Example:
                            // codes A, B, A, C, D fill four slots, and a fifth distinct code
                            // throws TroppiErr. Any row reaching this step needs a non-zero
                            // rig_iva, even with a zero total; otherwise IvaZeroErr is thrown, or
                            // TroppiErr when all four slots are taken.
                            if (fat.fat_cod_iva_0 == rowTmp.rig_iva || fat.fat_cod_iva_0 == 0)
                            {
                                if (rowTmp.rig_iva == 0)
                                {
                                    throw new RsaException(RsaException.IvaZeroMsg, RsaException.IvaZeroErr);
                                }
                                fat.fat_cod_iva_0 = rowTmp.rig_iva;
                                fat.fat_imponibile_0 += ultpreg;
                                if (fat.fat_scorporo == 1)
                                {
                                    // des_imponibile_ivato collects the gross sum only in
                                    // scorporo; GetTotali rebuilds the slot's net importo from it.
                                    fat.des_imponibile_ivato_0 += ultpreg;
                                }
                                // Aggiungo a bollo corpo documento
                                if (rowTmp.rig_bolli)
                                {
                                    // Rows flagged rig_bolli add their total to fat_bolli_corpo;
                                    // neither method here reads it again.
                                    fat.fat_bolli_corpo += ultpreg;
                                }
                            }
                            else if (fat.fat_cod_iva_1 == rowTmp.rig_iva || fat.fat_cod_iva_1 == 0)
                            {
                                if (rowTmp.rig_iva == 0)
                                {
                                    throw new RsaException(RsaException.IvaZeroMsg, RsaException.IvaZeroErr);
                                }
                                // Same checks for slot 1, reached when slot 0 holds a different
                                // code.
                                fat.fat_cod_iva_1 = rowTmp.rig_iva;
                                fat.fat_imponibile_1 += ultpreg;
                                if (fat.fat_scorporo == 1)
                                {
                                    fat.des_imponibile_ivato_1 += ultpreg;
                                }
                                // Aggiungo a bollo corpo documento
                                if (rowTmp.rig_bolli)
                                {
                                    fat.fat_bolli_corpo += ultpreg;
                                }
                            }
                            else if (fat.fat_cod_iva_2 == rowTmp.rig_iva || fat.fat_cod_iva_2 == 0)
                            {
                                if (rowTmp.rig_iva == 0)
                                {
                                    throw new RsaException(RsaException.IvaZeroMsg, RsaException.IvaZeroErr);
                                }
                                fat.fat_cod_iva_2 = rowTmp.rig_iva;
                                fat.fat_imponibile_2 += ultpreg;
                                if (fat.fat_scorporo == 1)
                                {
                                    fat.des_imponibile_ivato_2 += ultpreg;
                                }
                                // Aggiungo a bollo corpo documento
                                if (rowTmp.rig_bolli)
                                {
                                    fat.fat_bolli_corpo += ultpreg;
                                }
                            }
                            else if (fat.fat_cod_iva_3 == rowTmp.rig_iva || fat.fat_cod_iva_3 == 0)
                            {
                                if (rowTmp.rig_iva == 0)
                                {
                                    throw new RsaException(RsaException.IvaZeroMsg, RsaException.IvaZeroErr);
                                }
                                fat.fat_cod_iva_3 = rowTmp.rig_iva;
                                fat.fat_imponibile_3 += ultpreg;
                                if (fat.fat_scorporo == 1)
                                {
                                    fat.des_imponibile_ivato_3 += ultpreg;
                                }
                                // Aggiungo a bollo corpo documento
                                if (rowTmp.rig_bolli)
                                {
                                    fat.fat_bolli_corpo += ultpreg;
                                }
                            }
                            else
                            {
                                throw new RsaException(RsaException.TroppiMsg, RsaException.TroppiErr);
                            }
                        }

                        // 03/06/2010 - non storico ed escludo reso
                        if (fat.fat_credito == 0)
                        {
                            // 03/09/2009 Colli e peso solo se non credito
                            if (fat.fat_recalc_colli == 1)
                            {
                                // Colli and weight count only when fat_credito is zero and the
                                // matching recalc flag is 1.
                                fat.fat_colli += rowTmp.rig_colli;
                            }
                            // The trimmed unit is kept in stringtemp when it sorts after the
                            // current one by ordinal comparison. For the units used here, the
                            // ordinal order Gg., Gr., Hg., Kg., Q., T. follows unit size, so
                            // stringtemp ends with the largest one seen. A lower-case value such
                            // as kg. sorts after all of them.
                            rowTmp.rig_peso_mis = rowTmp.rig_peso_mis.Trim();
                            if (string.CompareOrdinal(stringtemp, rowTmp.rig_peso_mis) < 0)
                            {
                                stringtemp = rowTmp.rig_peso_mis;
                            }
                            // Weight per unit in the Gr. base: Gg. and Gr. × 1, Hg. × 100, Kg. ×
                            // 1000, Q. × 100000, T. × 1000000. Matching is case-sensitive, so any
                            // other spelling gives 0 and the row adds no weight. Example: Kg. with
                            // rig_peso 2 gives 2000.
                            double tmpPeso = 0;

                            if (rowTmp.rig_peso_mis == "Gg.")
                            {
                                tmpPeso = rowTmp.rig_peso;
                            }
                            else if (rowTmp.rig_peso_mis == "Gr.")
                            {
                                tmpPeso = rowTmp.rig_peso;
                            }
                            else if (rowTmp.rig_peso_mis == "Hg.")
                            {
                                tmpPeso = rowTmp.rig_peso * 100;
                            }
                            else if (rowTmp.rig_peso_mis == "Kg.")
                            {
                                tmpPeso = rowTmp.rig_peso * 1000;
                            }
                            else if (rowTmp.rig_peso_mis == "Q.")
                            {
                                tmpPeso = rowTmp.rig_peso * 100000;
                            }
                            else if (rowTmp.rig_peso_mis == "T.")
                            {
                                tmpPeso = rowTmp.rig_peso * 1000000;
                            }
                            if (fat.fat_recalc_peso == 1)
                            {
                                // fat_peso accumulates in that base and is converted to
                                // stringtemp's unit after the loop.
                                fat.fat_peso += rowTmp.rig_coef_mol * rowTmp.rig_coef_mol2 * rowTmp.rig_qta * tmpPeso;
                            }
                        }
                    }
                }
                // Scorporo is switched off after the loop for the single-discount mode. The slot
                // division below is then skipped, and GetTotali treats the slot amounts as net.
                // des_imponibile_ivato may already hold sums, but GetTotali reads it only in
                // scorporo.
                if (fat.fat_sco_iva_esc && DbUtils.GetImpoOptions().dit_iva_inc == 1 && !DbUtils.GetImpoOptions().dit_no_scorporo)
                {
                    fat.fat_scorporo = 0;
                }

                // The first slot with an enasarco code fixes fat_anno_enasarco_pre. Every later
                // enasarco slot must match it, or AnnoEnasarcoErr is thrown.
                bool first_ali = true;

                // 1.12.00 - Verifico iva 0
                CodivaDb codiv = new();
                // The rate is set only for iva_tip 1. Any other type leaves it 0, so GetTotali
                // charges no iva on that slot.
                fat.fat_aliquota_0 = 0;
                if (fat.fat_cod_iva_0 != 0)
                {
                    bool cdvArrFnd = false;
                    foreach (CodivaDb cdvArrFndObj in ivaArr)
                    {
                        if (cdvArrFndObj.iva_codice == fat.fat_cod_iva_0)
                        {
                            cdvArrFnd = true;
                            codiv = cdvArrFndObj;
                            break;
                        }
                    }
                    if (!cdvArrFnd)
                    {
                        if (!CodivaDb.Search(ref cmd, fat.fat_cod_iva_0, ref codiv))
                        {
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                        }
                        else
                        {
                            ivaArr.Add(codiv);
                        }
                    }
                    fat.fat_desc_iva_0 = codiv.iva_desc;
                    fat.fat_tipo_iva_0 = codiv.iva_tip;
                    if (codiv.iva_tip == 1)
                    {
                        fat.fat_aliquota_0 = codiv.iva_aliq;

                        // 09/09/2004 - Scorporo Aliquota
                        if (fat.fat_scorporo == 1)
                        {
                            // 22/01/2002 - se vecchia impostazione usa la mygfloor
                            if (DbUtils.GetImpoOptions().dit_anno < 2002)
                            {
                                // Before 2002, the gross slot is divided by 1 + rate and cut to
                                // two decimals by MyFloor, and no fat_dec_iva is recorded.
                                fat.fat_imponibile_0 = fat.fat_imponibile_0 / (1 + (codiv.iva_aliq / 100));
                                fat.fat_imponibile_0 = NumericExtensions.MyFloor(fat.fat_imponibile_0, 2);
                            }
                            else
                            {
                                // 28/05/2010 Se l'operazione è rimasta la stessa si recupera dalle impostazioni il corretto limite in decimali
                                // per l'arrotondamento (vedi ottimizzazione in FatCalcola)
                                double tmpTot = fat.fat_imponibile_0;
                                // From 2002, the net is rounded, and quadra (the rounded gross
                                // from that net minus the real gross) goes into fat_dec_iva_0 when
                                // non-zero. Example at 22%: gross 0.47 gives net 0.39 and quadra
                                // 0.01. GetTotali recomputes this from des_imponibile_ivato and
                                // fat_sconto and may overwrite it.
                                fat.fat_imponibile_0 = Math.Round(fat.fat_imponibile_0 / (1 + (codiv.iva_aliq / 100)), 2, MidpointRounding.AwayFromZero);
                                double quadra = Math.Round(fat.fat_imponibile_0 * (1 + (codiv.iva_aliq / 100)), 2, MidpointRounding.AwayFromZero);
                                quadra -= tmpTot;
                                // Unlike GetTotali, quadra is not rounded again before the zero
                                // test, so TestIfZero sees the raw double difference.
                                if (!quadra.TestIfZero(2))
                                {
                                    fat.fat_dec_iva_0 = (float)quadra;
                                }
                            }
                        }
                    }

                    // Ritenuta = imponibile × iva_ritenuta_perc/100 × iva_ritenuta/100, rounded.
                    // It is added to the slot and to fat_ritenuta_acconto, which GetTotali
                    // subtracts from the payable total. Example: 1000.00 with perc 100 and
                    // ritenuta 20 gives 200.00. The base is the imponibile before fat_sconto.
                    if (!codiv.iva_ritenuta.TestIfZero(2))
                    {
                        fat.fat_aliquota_rit_0 = codiv.iva_ritenuta;
                        fat.fat_perc_rit_0 = codiv.iva_ritenuta_perc;
                        fat.fat_importo_rit_0 += Math.Round(fat.fat_imponibile_0 * (codiv.iva_ritenuta_perc / 100) * (codiv.iva_ritenuta / 100), 2, MidpointRounding.AwayFromZero);
                        fat.fat_ritenuta_acconto += Math.Round(fat.fat_imponibile_0 * (codiv.iva_ritenuta_perc / 100) * (codiv.iva_ritenuta / 100), 2, MidpointRounding.AwayFromZero);
                    }

                    // Cassa = imponibile × iva_cassa/100, rounded, added to the slot's
                    // importo_cas, to fat_cassa and to fat_ripartizione. GetTotali clears
                    // fat_ripartizione and recomputes the amount when importo_cas is non-zero,
                    // while fat_cassa goes into fat_tot_fattura. Example: 1000.00 at 4 gives
                    // 40.00.
                    if (!codiv.iva_cassa.TestIfZero(2))
                    {
                        fat.fat_aliquota_cas_0 = codiv.iva_cassa;
                        fat.fat_importo_cas_0 += Math.Round(fat.fat_imponibile_0 * (codiv.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                        fat.fat_cassa += Math.Round(fat.fat_imponibile_0 * (codiv.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                        fat.fat_ripartizione_0 += Math.Round(fat.fat_imponibile_0 * (codiv.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                    }

                    // 22/02/2011 - inserito enasarco su documenti di vendita e conto lavoro
                    if (codiv.iva_enasarco)
                    {
                        // Enasarco: the DitteDb record for dit_codice and dit_anno is fetched
                        // again for each such slot; a missing record throws NotFound.
                        fat.fat_aliquota_enasarco_0 = 0;
                        double massimale;
                        DitteDb dit = new();
                        if (!DitteDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_codice, DbUtils.GetImpoOptions().dit_anno, ref dit, false))
                        {
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                        }

                        if (first_ali)
                        {
                            first_ali = false;
                            fat.fat_anno_enasarco_pre = codiv.iva_anno_enasarco_pre;
                        }

                        if (codiv.iva_anno_enasarco_pre != fat.fat_anno_enasarco_pre)
                        {
                            throw new RsaException(RsaException.AnnoEnasarcoMsg, RsaException.AnnoEnasarcoErr);
                        }

                        fat.fat_anno_enasarco_pre = codiv.iva_anno_enasarco_pre;

                        if (!fat.fat_anno_enasarco_pre)
                        {
                            // massimale is the highest of the four ceilings, whatever their order.
                            // The pre variant below uses its own ceilings, rates and running
                            // total.
                            massimale = dit.dit_massimale_enasarco_0;
                            if (massimale < dit.dit_massimale_enasarco_1)
                            {
                                massimale = dit.dit_massimale_enasarco_1;
                            }
                            if (massimale < dit.dit_massimale_enasarco_2)
                            {
                                massimale = dit.dit_massimale_enasarco_2;
                            }
                            if (massimale < dit.dit_massimale_enasarco_3)
                            {
                                massimale = dit.dit_massimale_enasarco_3;
                            }
                            // The rate comes from the first bracket whose ceiling is above the
                            // DitteDb running total; with that total at or over all four ceilings,
                            // the rate stays 0. Example: ceilings 5000 and 10000 with a running
                            // total of 6000 pick dit_aliquota_enasarco_1.
                            if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_0)
                            {
                                fat.fat_aliquota_enasarco_0 = dit.dit_aliquota_enasarco_0;
                            }
                            else if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_1)
                            {
                                fat.fat_aliquota_enasarco_0 = dit.dit_aliquota_enasarco_1;
                            }
                            else if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_2)
                            {
                                fat.fat_aliquota_enasarco_0 = dit.dit_aliquota_enasarco_2;
                            }
                            else if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_3)
                            {
                                fat.fat_aliquota_enasarco_0 = dit.dit_aliquota_enasarco_3;
                            }
                        }
                        else
                        {
                            massimale = dit.dit_massimale_enasarco_pre_0;
                            if (massimale < dit.dit_massimale_enasarco_pre_1)
                            {
                                massimale = dit.dit_massimale_enasarco_pre_1;
                            }
                            if (massimale < dit.dit_massimale_enasarco_pre_2)
                            {
                                massimale = dit.dit_massimale_enasarco_pre_2;
                            }
                            if (massimale < dit.dit_massimale_enasarco_pre_3)
                            {
                                massimale = dit.dit_massimale_enasarco_pre_3;
                            }
                            if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_0)
                            {
                                fat.fat_aliquota_enasarco_0 = dit.dit_aliquota_enasarco_pre_0;
                            }
                            else if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_1)
                            {
                                fat.fat_aliquota_enasarco_0 = dit.dit_aliquota_enasarco_pre_1;
                            }
                            else if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_2)
                            {
                                fat.fat_aliquota_enasarco_0 = dit.dit_aliquota_enasarco_pre_2;
                            }
                            else if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_3)
                            {
                                fat.fat_aliquota_enasarco_0 = dit.dit_aliquota_enasarco_pre_3;
                            }
                        }

                        // The amount is capped so that this invoice's fat_totale_enasarco plus it
                        // doesn't exceed massimale. Example: imponibile 2000.00 at 8.5 gives
                        // 170.00; with massimale 10000 and fat_totale_enasarco 9900, it becomes
                        // 100.
                        fat.fat_importo_enasarco_0 += Math.Round(fat.fat_imponibile_0 * (fat.fat_aliquota_enasarco_0 / 100), 2, MidpointRounding.AwayFromZero);
                        if (fat.fat_totale_enasarco + fat.fat_importo_enasarco_0 > massimale)
                        {
                            fat.fat_importo_enasarco_0 = massimale - fat.fat_totale_enasarco;
                        }

                        fat.fat_totale_enasarco += fat.fat_importo_enasarco_0;
                    }

                    // Omaggi slots add their imponibile less fat_sconto percent, rounded, to
                    // fat_omaggi, which GetTotali subtracts from fat_tot_fattura. Example: 200.00
                    // with fat_sconto 10 adds 180.00.
                    if (codiv.iva_omaggi == 1)
                    {
                        // Salvo nella descrizione il testo che indica l'iva
                        fat.fat_desc_iva_0 = codiv.iva_desc;
                        fat.fat_omaggi += Math.Round(fat.fat_imponibile_0 - (fat.fat_imponibile_0 * fat.fat_sconto / 100), 2, MidpointRounding.AwayFromZero);
                    }
                }

                // 1. 12.00 - Verifico iva 1
                codiv = new();
                // Slots 1 to 3 repeat slot 0 on their own fields: lookup, description, type, rate
                // and scorporo division, ritenuta, cassa, enasarco against the shared first_ali
                // check, and omaggi.
                fat.fat_aliquota_1 = 0;
                if (fat.fat_cod_iva_1 != 0)
                {
                    bool cdvArrFnd = false;
                    foreach (CodivaDb cdvArrFndObj in ivaArr)
                    {
                        if (cdvArrFndObj.iva_codice == fat.fat_cod_iva_1)
                        {
                            cdvArrFnd = true;
                            codiv = cdvArrFndObj;
                            break;
                        }
                    }
                    if (!cdvArrFnd)
                    {
                        if (!CodivaDb.Search(ref cmd, fat.fat_cod_iva_1, ref codiv))
                        {
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                        }
                        else
                        {
                            ivaArr.Add(codiv);
                        }
                    }
                    fat.fat_desc_iva_1 = codiv.iva_desc;
                    fat.fat_tipo_iva_1 = codiv.iva_tip;
                    if (codiv.iva_tip == 1)
                    {
                        fat.fat_aliquota_1 = codiv.iva_aliq;

                        // 09/12/2004 - Scorporo Aliquota
                        if (fat.fat_scorporo == 1)
                        {
                            if (DbUtils.GetImpoOptions().dit_anno < 2002)
                            {
                                fat.fat_imponibile_1 = fat.fat_imponibile_1 / (1 + (codiv.iva_aliq / 100));
                                fat.fat_imponibile_1 = NumericExtensions.MyFloor(fat.fat_imponibile_1, 2);
                            }
                            else
                            {
                                // 28/05/2010 Se l'operazione è rimasta la stessa si recupera dalle impostazioni il corretto limite in decimali
                                // per l'arrotondamento (vedi ottimizzazione in FatCalcola)
                                double tmpTot = fat.fat_imponibile_1;
                                fat.fat_imponibile_1 = Math.Round(fat.fat_imponibile_1 / (1 + (codiv.iva_aliq / 100)), 2, MidpointRounding.AwayFromZero);
                                double quadra = Math.Round(fat.fat_imponibile_1 * (1 + (codiv.iva_aliq / 100)), 2, MidpointRounding.AwayFromZero);
                                quadra -= tmpTot;
                                if (!quadra.TestIfZero(2))
                                {
                                    fat.fat_dec_iva_1 = (float)quadra;
                                }
                            }
                        }
                    }

                    if (!codiv.iva_ritenuta.TestIfZero(2))
                    {
                        fat.fat_aliquota_rit_1 = codiv.iva_ritenuta;
                        fat.fat_perc_rit_1 = codiv.iva_ritenuta_perc;
                        fat.fat_importo_rit_1 += Math.Round(fat.fat_imponibile_1 * (codiv.iva_ritenuta_perc / 100) * (codiv.iva_ritenuta / 100), 2, MidpointRounding.AwayFromZero);
                        fat.fat_ritenuta_acconto += Math.Round(fat.fat_imponibile_1 * (codiv.iva_ritenuta_perc / 100) * (codiv.iva_ritenuta / 100), 2, MidpointRounding.AwayFromZero);
                    }

                    if (!codiv.iva_cassa.TestIfZero(2))
                    {
                        fat.fat_aliquota_cas_1 = codiv.iva_cassa;
                        fat.fat_importo_cas_1 += Math.Round(fat.fat_imponibile_1 * (codiv.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                        fat.fat_cassa += Math.Round(fat.fat_imponibile_1 * (codiv.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                        fat.fat_ripartizione_1 += Math.Round(fat.fat_imponibile_1 * (codiv.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                    }

                    // 22/02/2011 - inserito enasarco su documenti di vendita e conto lavoro
                    if (codiv.iva_enasarco)
                    {
                        // Same enasarco steps for slot 1. fat_totale_enasarco already includes
                        // slot 0, so the cap here leaves only what remains under massimale.
                        fat.fat_aliquota_enasarco_1 = 0;
                        double massimale;
                        DitteDb dit = new();
                        if (!DitteDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_codice, DbUtils.GetImpoOptions().dit_anno, ref dit, false))
                        {
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                        }

                        if (first_ali)
                        {
                            first_ali = false;
                            fat.fat_anno_enasarco_pre = codiv.iva_anno_enasarco_pre;
                        }

                        if (codiv.iva_anno_enasarco_pre != fat.fat_anno_enasarco_pre)
                        {
                            throw new RsaException(RsaException.AnnoEnasarcoMsg, RsaException.AnnoEnasarcoErr);
                        }

                        if (!fat.fat_anno_enasarco_pre)
                        {
                            massimale = dit.dit_massimale_enasarco_0;
                            if (massimale < dit.dit_massimale_enasarco_1)
                            {
                                massimale = dit.dit_massimale_enasarco_1;
                            }
                            if (massimale < dit.dit_massimale_enasarco_2)
                            {
                                massimale = dit.dit_massimale_enasarco_2;
                            }
                            if (massimale < dit.dit_massimale_enasarco_3)
                            {
                                massimale = dit.dit_massimale_enasarco_3;
                            }
                            if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_0)
                            {
                                fat.fat_aliquota_enasarco_1 = dit.dit_aliquota_enasarco_0;
                            }
                            else if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_1)
                            {
                                fat.fat_aliquota_enasarco_1 = dit.dit_aliquota_enasarco_1;
                            }
                            else if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_2)
                            {
                                fat.fat_aliquota_enasarco_1 = dit.dit_aliquota_enasarco_2;
                            }
                            else if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_3)
                            {
                                fat.fat_aliquota_enasarco_1 = dit.dit_aliquota_enasarco_3;
                            }
                        }
                        else
                        {
                            massimale = dit.dit_massimale_enasarco_pre_0;
                            if (massimale < dit.dit_massimale_enasarco_pre_1)
                            {
                                massimale = dit.dit_massimale_enasarco_pre_1;
                            }
                            if (massimale < dit.dit_massimale_enasarco_pre_2)
                            {
                                massimale = dit.dit_massimale_enasarco_pre_2;
                            }
                            if (massimale < dit.dit_massimale_enasarco_pre_3)
                            {
                                massimale = dit.dit_massimale_enasarco_pre_3;
                            }
                            if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_0)
                            {
                                fat.fat_aliquota_enasarco_1 = dit.dit_aliquota_enasarco_pre_0;
                            }
                            else if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_1)
                            {
                                fat.fat_aliquota_enasarco_1 = dit.dit_aliquota_enasarco_pre_1;
                            }
                            else if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_2)
                            {
                                fat.fat_aliquota_enasarco_1 = dit.dit_aliquota_enasarco_pre_2;
                            }
                            else if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_3)
                            {
                                fat.fat_aliquota_enasarco_1 = dit.dit_aliquota_enasarco_pre_3;
                            }
                        }

                        fat.fat_importo_enasarco_1 += Math.Round(fat.fat_imponibile_1 * (fat.fat_aliquota_enasarco_1 / 100), 2, MidpointRounding.AwayFromZero);
                        if (fat.fat_totale_enasarco + fat.fat_importo_enasarco_1 > massimale)
                        {
                            fat.fat_importo_enasarco_1 = massimale - fat.fat_totale_enasarco;
                        }

                        fat.fat_totale_enasarco += fat.fat_importo_enasarco_1;
                    }

                    if (codiv.iva_omaggi == 1)
                    {
                        // Salvo nella descrizione il testo che indica l'iva
                        fat.fat_desc_iva_1 = codiv.iva_desc;
                        fat.fat_omaggi += Math.Round(fat.fat_imponibile_1 - (fat.fat_imponibile_1 * fat.fat_sconto / 100), 2, MidpointRounding.AwayFromZero);
                    }
                }

                // 1.17.00 - Verifico iva 2
                codiv = new();
                // Slot 2, same steps; its ritenuta, cassa and omaggi also add to the document-wide
                // fields shared with the other slots.
                fat.fat_aliquota_2 = 0;
                if (fat.fat_cod_iva_2 != 0)
                {
                    bool cdvArrFnd = false;
                    foreach (CodivaDb cdvArrFndObj in ivaArr)
                    {
                        if (cdvArrFndObj.iva_codice == fat.fat_cod_iva_2)
                        {
                            cdvArrFnd = true;
                            codiv = cdvArrFndObj;
                            break;
                        }
                    }
                    if (!cdvArrFnd)
                    {
                        if (!CodivaDb.Search(ref cmd, fat.fat_cod_iva_2, ref codiv))
                        {
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                        }
                        else
                        {
                            ivaArr.Add(codiv);
                        }
                    }
                    fat.fat_desc_iva_2 = codiv.iva_desc;
                    fat.fat_tipo_iva_2 = codiv.iva_tip;
                    if (codiv.iva_tip == 1)
                    {
                        fat.fat_aliquota_2 = codiv.iva_aliq;

                        // 09/12/2004 - Scorporo Aliquota
                        if (fat.fat_scorporo == 1)
                        {
                            if (DbUtils.GetImpoOptions().dit_anno < 2002)
                            {
                                fat.fat_imponibile_2 = fat.fat_imponibile_2 / (1 + (codiv.iva_aliq / 100));
                                fat.fat_imponibile_2 = NumericExtensions.MyFloor(fat.fat_imponibile_2, 2);
                            }
                            else
                            {
                                // 28/05/2010 Se l'operazione è rimasta la stessa si recupera dalle impostazioni il corretto limite in decimali
                                // per l'arrotondamento (vedi ottimizzazione in FatCalcola
                                double tmpTot = fat.fat_imponibile_2;
                                fat.fat_imponibile_2 = Math.Round(fat.fat_imponibile_2 / (1 + (codiv.iva_aliq / 100)), 2, MidpointRounding.AwayFromZero);
                                double quadra = Math.Round(fat.fat_imponibile_2 * (1 + (codiv.iva_aliq / 100)), 2, MidpointRounding.AwayFromZero);
                                quadra -= tmpTot;
                                if (!quadra.TestIfZero(2))
                                {
                                    fat.fat_dec_iva_2 = (float)quadra;
                                }
                            }
                        }
                    }

                    if (!codiv.iva_ritenuta.TestIfZero(2))
                    {
                        fat.fat_aliquota_rit_2 = codiv.iva_ritenuta;
                        fat.fat_perc_rit_2 = codiv.iva_ritenuta_perc;
                        fat.fat_importo_rit_2 += Math.Round(fat.fat_imponibile_2 * (codiv.iva_ritenuta_perc / 100) * (codiv.iva_ritenuta / 100), 2, MidpointRounding.AwayFromZero);
                        fat.fat_ritenuta_acconto += Math.Round(fat.fat_imponibile_2 * (codiv.iva_ritenuta_perc / 100) * (codiv.iva_ritenuta / 100), 2, MidpointRounding.AwayFromZero);
                    }

                    if (!codiv.iva_cassa.TestIfZero(2))
                    {
                        fat.fat_aliquota_cas_2 = codiv.iva_cassa;
                        fat.fat_importo_cas_2 += Math.Round(fat.fat_imponibile_2 * (codiv.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                        fat.fat_cassa += Math.Round(fat.fat_imponibile_2 * (codiv.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                        fat.fat_ripartizione_2 += Math.Round(fat.fat_imponibile_2 * (codiv.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                    }

                    // 22/02/2011 - inserito enasarco su documenti di vendita e conto lavoro
                    if (codiv.iva_enasarco)
                    {
                        fat.fat_aliquota_enasarco_2 = 0;
                        double massimale;
                        DitteDb dit = new();
                        if (!DitteDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_codice, DbUtils.GetImpoOptions().dit_anno, ref dit, false))
                        {
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                        }

                        if (first_ali)
                        {
                            first_ali = false;
                            fat.fat_anno_enasarco_pre = codiv.iva_anno_enasarco_pre;
                        }

                        if (codiv.iva_anno_enasarco_pre != fat.fat_anno_enasarco_pre)
                        {
                            throw new RsaException(RsaException.AnnoEnasarcoMsg, RsaException.AnnoEnasarcoErr);
                        }

                        if (!fat.fat_anno_enasarco_pre)
                        {
                            massimale = dit.dit_massimale_enasarco_0;
                            if (massimale < dit.dit_massimale_enasarco_1)
                            {
                                massimale = dit.dit_massimale_enasarco_1;
                            }
                            if (massimale < dit.dit_massimale_enasarco_2)
                            {
                                massimale = dit.dit_massimale_enasarco_2;
                            }
                            if (massimale < dit.dit_massimale_enasarco_3)
                            {
                                massimale = dit.dit_massimale_enasarco_3;
                            }
                            if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_0)
                            {
                                fat.fat_aliquota_enasarco_2 = dit.dit_aliquota_enasarco_0;
                            }
                            else if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_1)
                            {
                                fat.fat_aliquota_enasarco_2 = dit.dit_aliquota_enasarco_1;
                            }
                            else if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_2)
                            {
                                fat.fat_aliquota_enasarco_2 = dit.dit_aliquota_enasarco_2;
                            }
                            else if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_3)
                            {
                                fat.fat_aliquota_enasarco_2 = dit.dit_aliquota_enasarco_3;
                            }
                        }
                        else
                        {
                            massimale = dit.dit_massimale_enasarco_pre_0;
                            if (massimale < dit.dit_massimale_enasarco_pre_1)
                            {
                                massimale = dit.dit_massimale_enasarco_pre_1;
                            }
                            if (massimale < dit.dit_massimale_enasarco_pre_2)
                            {
                                massimale = dit.dit_massimale_enasarco_pre_2;
                            }
                            if (massimale < dit.dit_massimale_enasarco_pre_3)
                            {
                                massimale = dit.dit_massimale_enasarco_pre_3;
                            }
                            if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_0)
                            {
                                fat.fat_aliquota_enasarco_2 = dit.dit_aliquota_enasarco_pre_0;
                            }
                            else if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_1)
                            {
                                fat.fat_aliquota_enasarco_2 = dit.dit_aliquota_enasarco_pre_1;
                            }
                            else if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_2)
                            {
                                fat.fat_aliquota_enasarco_2 = dit.dit_aliquota_enasarco_pre_2;
                            }
                            else if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_3)
                            {
                                fat.fat_aliquota_enasarco_2 = dit.dit_aliquota_enasarco_pre_3;
                            }
                        }

                        fat.fat_importo_enasarco_2 += Math.Round(fat.fat_imponibile_2 * (fat.fat_aliquota_enasarco_2 / 100), 2, MidpointRounding.AwayFromZero);
                        if (fat.fat_totale_enasarco + fat.fat_importo_enasarco_2 > massimale)
                        {
                            fat.fat_importo_enasarco_2 = massimale - fat.fat_totale_enasarco;
                        }

                        fat.fat_totale_enasarco += fat.fat_importo_enasarco_2;
                    }

                    if (codiv.iva_omaggi == 1)
                    {
                        // Salvo nella descrizione il testo che indica l'iva
                        fat.fat_desc_iva_2 = codiv.iva_desc;
                        fat.fat_omaggi += Math.Round(fat.fat_imponibile_2 - (fat.fat_imponibile_2 * fat.fat_sconto / 100), 2, MidpointRounding.AwayFromZero);
                    }
                }

                // 1. 12.00 - Verifico iva 3
                codiv = new();
                // Slot 3, same steps, the last slot considered before weight conversion and the
                // hand-off to GetTotali.
                fat.fat_aliquota_3 = 0;
                if (fat.fat_cod_iva_3 != 0)
                {
                    bool cdvArrFnd = false;
                    foreach (CodivaDb cdvArrFndObj in ivaArr)
                    {
                        if (cdvArrFndObj.iva_codice == fat.fat_cod_iva_3)
                        {
                            cdvArrFnd = true;
                            codiv = cdvArrFndObj;
                            break;
                        }
                    }
                    if (!cdvArrFnd)
                    {
                        if (!CodivaDb.Search(ref cmd, fat.fat_cod_iva_3, ref codiv))
                        {
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                        }
                        else
                        {
                            ivaArr.Add(codiv);
                        }
                    }
                    fat.fat_desc_iva_3 = codiv.iva_desc;
                    fat.fat_tipo_iva_3 = codiv.iva_tip;
                    if (codiv.iva_tip == 1)
                    {
                        fat.fat_aliquota_3 = codiv.iva_aliq;

                        // 09/12/2004 - Scorporo Aliquota
                        if (fat.fat_scorporo == 1)
                        {
                            if (DbUtils.GetImpoOptions().dit_anno < 2002)
                            {
                                fat.fat_imponibile_3 = fat.fat_imponibile_3 / (1 + (codiv.iva_aliq / 100));
                                fat.fat_imponibile_3 = NumericExtensions.MyFloor(fat.fat_imponibile_3, 2);
                            }
                            else
                            {
                                // 28/05/2010 Se l'operazione è rimasta la stessa si recupera dalle impostazioni il corretto limite in decimali
                                // per l'arrotondamento (vedi ottimizzazione in FatCalcola
                                double tmpTot = fat.fat_imponibile_3;
                                fat.fat_imponibile_3 = Math.Round(fat.fat_imponibile_3 / (1 + (codiv.iva_aliq / 100)), 2, MidpointRounding.AwayFromZero);
                                double quadra = Math.Round(fat.fat_imponibile_3 * (1 + (codiv.iva_aliq / 100)), 2, MidpointRounding.AwayFromZero);
                                quadra -= tmpTot;
                                if (!quadra.TestIfZero(2))
                                {
                                    fat.fat_dec_iva_3 = (float)quadra;
                                }
                            }
                        }
                    }

                    if (!codiv.iva_ritenuta.TestIfZero(2))
                    {
                        fat.fat_aliquota_rit_3 = codiv.iva_ritenuta;
                        fat.fat_perc_rit_3 = codiv.iva_ritenuta_perc;
                        fat.fat_importo_rit_3 += Math.Round(fat.fat_imponibile_3 * (codiv.iva_ritenuta_perc / 100) * (codiv.iva_ritenuta / 100), 2, MidpointRounding.AwayFromZero);
                        fat.fat_ritenuta_acconto += Math.Round(fat.fat_imponibile_3 * (codiv.iva_ritenuta_perc / 100) * (codiv.iva_ritenuta / 100), 2, MidpointRounding.AwayFromZero);
                    }

                    if (!codiv.iva_cassa.TestIfZero(2))
                    {
                        fat.fat_aliquota_cas_3 = codiv.iva_cassa;
                        fat.fat_importo_cas_3 += Math.Round(fat.fat_imponibile_3 * (codiv.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                        fat.fat_cassa += Math.Round(fat.fat_imponibile_3 * (codiv.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                        fat.fat_ripartizione_3 += Math.Round(fat.fat_imponibile_3 * (codiv.iva_cassa / 100), 2, MidpointRounding.AwayFromZero);
                    }

                    // 22/02/2011 - inserito enasarco su documenti di vendita e conto lavoro
                    if (codiv.iva_enasarco)
                    {
                        fat.fat_aliquota_enasarco_3 = 0;
                        double massimale;
                        DitteDb dit = new();
                        if (!DitteDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_codice, DbUtils.GetImpoOptions().dit_anno, ref dit, false))
                        {
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                        }

                        if (first_ali)
                        {
                            first_ali = false;
                            fat.fat_anno_enasarco_pre = codiv.iva_anno_enasarco_pre;
                        }

                        if (codiv.iva_anno_enasarco_pre != fat.fat_anno_enasarco_pre)
                        {
                            throw new RsaException(RsaException.AnnoEnasarcoMsg, RsaException.AnnoEnasarcoErr);
                        }

                        if (!fat.fat_anno_enasarco_pre)
                        {
                            massimale = dit.dit_massimale_enasarco_0;
                            if (massimale < dit.dit_massimale_enasarco_1)
                            {
                                massimale = dit.dit_massimale_enasarco_1;
                            }
                            if (massimale < dit.dit_massimale_enasarco_2)
                            {
                                massimale = dit.dit_massimale_enasarco_2;
                            }
                            if (massimale < dit.dit_massimale_enasarco_3)
                            {
                                massimale = dit.dit_massimale_enasarco_3;
                            }
                            if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_0)
                            {
                                fat.fat_aliquota_enasarco_3 = dit.dit_aliquota_enasarco_0;
                            }
                            else if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_1)
                            {
                                fat.fat_aliquota_enasarco_3 = dit.dit_aliquota_enasarco_1;
                            }
                            else if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_2)
                            {
                                fat.fat_aliquota_enasarco_3 = dit.dit_aliquota_enasarco_2;
                            }
                            else if (dit.dit_totale_enasarco < dit.dit_massimale_enasarco_3)
                            {
                                fat.fat_aliquota_enasarco_3 = dit.dit_aliquota_enasarco_3;
                            }
                        }
                        else
                        {
                            massimale = dit.dit_massimale_enasarco_pre_0;
                            if (massimale < dit.dit_massimale_enasarco_pre_1)
                            {
                                massimale = dit.dit_massimale_enasarco_pre_1;
                            }
                            if (massimale < dit.dit_massimale_enasarco_pre_2)
                            {
                                massimale = dit.dit_massimale_enasarco_pre_2;
                            }
                            if (massimale < dit.dit_massimale_enasarco_pre_3)
                            {
                                massimale = dit.dit_massimale_enasarco_pre_3;
                            }
                            if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_0)
                            {
                                fat.fat_aliquota_enasarco_3 = dit.dit_aliquota_enasarco_pre_0;
                            }
                            else if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_1)
                            {
                                fat.fat_aliquota_enasarco_3 = dit.dit_aliquota_enasarco_pre_1;
                            }
                            else if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_2)
                            {
                                fat.fat_aliquota_enasarco_3 = dit.dit_aliquota_enasarco_pre_2;
                            }
                            else if (dit.dit_totale_enasarco_pre < dit.dit_massimale_enasarco_pre_3)
                            {
                                fat.fat_aliquota_enasarco_3 = dit.dit_aliquota_enasarco_pre_3;
                            }
                        }

                        fat.fat_importo_enasarco_3 += Math.Round(fat.fat_imponibile_3 * (fat.fat_aliquota_enasarco_3 / 100), 2, MidpointRounding.AwayFromZero);
                        if (fat.fat_totale_enasarco + fat.fat_importo_enasarco_3 > massimale)
                        {
                            fat.fat_importo_enasarco_3 = massimale - fat.fat_totale_enasarco;
                        }

                        fat.fat_totale_enasarco += fat.fat_importo_enasarco_3;
                    }

                    if (codiv.iva_omaggi == 1)
                    {
                        // Salvo nella descrizione il testo che indica l'iva
                        fat.fat_desc_iva_3 = codiv.iva_desc;
                        fat.fat_omaggi += Math.Round(fat.fat_imponibile_3 - (fat.fat_imponibile_3 * fat.fat_sconto / 100), 2, MidpointRounding.AwayFromZero);
                    }
                }

                // 03/09/2009 Colli e peso solo se non credito
                if (fat.fat_credito == 0 && fat.fat_recalc_peso == 1)
                {
                    // Converts fat_peso from the Gr. base to stringtemp's unit. Empty, Gg. or Gr.
                    // keep Gr.; Hg. divides by 100, Kg. by 1000 and Q. by 100000. Any other
                    // non-empty value becomes T. and divides by 1000000. Example: rows of 500 Gr.
                    // and 2 Kg. sum to 2500 and end as 2.5 Kg.
                    if (stringtemp == "" || stringtemp == "Gg." || stringtemp == "Gr.")
                    {
                        fat.fat_peso_mis = "Gr.";
                    }
                    else if (stringtemp == "Hg.")
                    {
                        fat.fat_peso_mis = "Hg.";
                        fat.fat_peso /= 100;
                    }
                    else if (stringtemp == "Kg.")
                    {
                        fat.fat_peso_mis = "Kg.";
                        fat.fat_peso /= 1000;
                    }
                    else if (stringtemp == "Q.")
                    {
                        fat.fat_peso_mis = "Q.";
                        fat.fat_peso /= 100000;
                    }
                    else if (stringtemp != "")
                    {
                        fat.fat_peso_mis = "T.";
                        fat.fat_peso /= 1000000;
                    }
                }

                // Rounded only now, so per-row commissions at five decimals and row costs are
                // summed without intermediate rounding.
                fat.fat_provvigione = Math.Round(fat.fat_provvigione, 2, MidpointRounding.AwayFromZero);
                fat.fat_tot_costo = Math.Round(fat.fat_tot_costo, 2, MidpointRounding.AwayFromZero);
                fat.fat_tot_commiss = Math.Round(fat.fat_tot_commiss, 2, MidpointRounding.AwayFromZero);

                // Totals are computed with the same cache and command. GetTotali takes cmd by ref,
                // but since it is non-null here it leaves it unchanged.
                fat.GetTotali(ivaArr, ref cmd);
            }
        }

        /// <summary>
        /// Builds the printed document number from the shown number, the register and data.Year
        /// minus 2000, written without padding. The layout comes from dit_suffisso_doc on dx, or on
        /// the options record when dx is null. The register appears when dit_reg_unico is 0, or for
        /// a type 0 document in dit_reg_fat_pa or dit_reg_cre_pa.
        /// </summary>
        public static void GetDecoratedNumDoc(short tipo, int num, string reg, DateTime data, ref string numdoc, DitteDb? dx = null)
        {
            // numdoc must not be null even though its incoming value is discarded; it is reset to
            // empty before the layout is chosen.
            if (numdoc == null)
            {
                throw new ArgumentNullException(nameof(numdoc));
            }
            // dx lets a caller supply a specific DitteDb; otherwise the options from
            // DbUtils.GetImpoOptions are used.
            DitteDb dit = dx ?? DbUtils.GetImpoOptions();

            numdoc = "";

            // Documento di vendita corrente
            bool ven_curr = false;

            // 1. Determina se il documento è di vendita
            if (tipo == 0)
            {
                // Only type 0 documents in dit_reg_fat_pa or dit_reg_cre_pa count. They always
                // show the register, whatever dit_reg_unico says.
                if (reg == dit.dit_reg_fat_pa || reg == dit.dit_reg_cre_pa)
                {
                    ven_curr = true;
                }
            }

            // 2. In base al suffisso scelto forma la base del numdoc
            switch (dit.dit_suffisso_doc)
            {
                // 1-> pppppp/rrr-yy
                // 2-> pppppp/rrr/yy
                // 3-> pppppp-yy/rrr
                // 4-> pppppp/yy/rrr
                // 0-> pppppp/rrr
                case 1:
                    // The non-short-circuit | evaluates both operands but gives the same result as
                    // ||. Example for layout 1: shown number N, register A and year offset 5 give
                    // N/A-5, or N-5 without the register.
                    if ((dit.dit_reg_unico == 0) | ven_curr)
                    {
                        numdoc = $"{DbUtils.GetShowedNumDoc(num)}/{reg}-{data.Year - 2000}";
                    }
                    else
                    {
                        numdoc = $"{DbUtils.GetShowedNumDoc(num)}-{data.Year - 2000}";
                    }
                    break;
                case 2:
                    // Layout 2 example: N/A/5 with the register, N/5 without.
                    if ((dit.dit_reg_unico == 0) | ven_curr)
                    {
                        numdoc = $"{DbUtils.GetShowedNumDoc(num)}/{reg}/{data.Year - 2000}";
                    }
                    else
                    {
                        numdoc = $"{DbUtils.GetShowedNumDoc(num)}/{data.Year - 2000}";
                    }
                    break;
                case 3:
                    // Layout 3 places the year before the register: N-5/A, or N-5.
                    if ((dit.dit_reg_unico == 0) | ven_curr)
                    {
                        numdoc = $"{DbUtils.GetShowedNumDoc(num)}-{data.Year - 2000}/{reg}";
                    }
                    else
                    {
                        numdoc = $"{DbUtils.GetShowedNumDoc(num)}-{data.Year - 2000}";
                    }
                    break;
                case 4:
                    // Layout 4 example: N/5/A with the register, N/5 without.
                    if ((dit.dit_reg_unico == 0) | ven_curr)
                    {
                        numdoc = $"{DbUtils.GetShowedNumDoc(num)}/{data.Year - 2000}/{reg}";
                    }
                    else
                    {
                        numdoc = $"{DbUtils.GetShowedNumDoc(num)}/{data.Year - 2000}";
                    }
                    break;
                default:
                    // Layout 0 and any unlisted value: number and register only, with no year.
                    if ((dit.dit_reg_unico == 0) | ven_curr)
                    {
                        numdoc = $"{DbUtils.GetShowedNumDoc(num)}/{reg}";
                    }
                    else
                    {
                        numdoc = $"{DbUtils.GetShowedNumDoc(num)}";
                    }
                    break;
            }
            // Trims leading and trailing whitespace of the whole result; the separators inside
            // stay.
            numdoc = numdoc.Trim();
        }

        /// <summary>
        /// Same number as GetDecoratedNumDoc with every '/' turned into '-', so N/A/5 in layout 2
        /// becomes N-A-5, then trimmed again.
        /// </summary>
        public static void GetDepuratedNumDoc(short tipo, int num, string reg, DateTime data, ref string numdoc, DitteDb? dx = null)
        {
            FattureExtensions.GetDecoratedNumDoc(tipo, num, reg, data, ref numdoc, dx);
            numdoc = numdoc.Replace('/', '-');
            numdoc = numdoc.Trim();
        }
    }
}
