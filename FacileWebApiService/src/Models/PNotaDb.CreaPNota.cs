/*
 * Builds a new journal entry (PNotaDb) in memory from an invoice (FattureDb) and its options
 * (ContFat), and holds the query text and lookups shared with the rest of the PNotaDb partial
 * class. CreaPNota runs in a fixed order: it takes a blank entry, fills numbering, dates and
 * document number, loads the accounting reason to set register and VAT flags, draws a protocol
 * number for that register and year, and then copies the VAT lines. Extra VAT lines for stamp duty
 * and art. 15 amounts go into the first slot whose VAT code is 0. Every lookup runs on one shared
 * OdbcCommand; when the caller passes none, a private connection is opened for the call. Two small
 * record types, PNotaImmaginiDb and PNotaIvaDb, each offer a Search by code that follows the same
 * connection and reader pattern.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Web;
using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;
using Newtonsoft.Json;

#endregion

namespace FacileWebApiService.Models
{
    public partial class PNotaDb
    {
        #region Methods

        /// <summary>
        /// Three of these names are columns that JoinQuery computes or takes from joined tables
        /// rather than from pnota1 itself (cli_for, pag_desc, sca_data); row_list is not produced
        /// by either query here.
        /// </summary>
        private static readonly List<string> ExcludeFields = new List<string>()
        {
            "cli_for",
            "pag_desc",
            "sca_data",
            "row_list"
        };
        /// <summary>
        /// Selects every pnota1 column plus a counterpart description chosen by pno_rel: 0 takes
        /// the customer description, 1 the supplier description, and any other value an empty
        /// string. Each LEFT JOIN also tests pno_rel, so a customer code is never matched against
        /// the supplier table or the reverse. Rows with no matching counterpart or payment are
        /// still returned, with nulls in the joined columns. sca_data comes back as a null column.
        /// There is no WHERE clause in the text.
        /// </summary>
        private static readonly string JoinQuery = @"
			SELECT pnota1.*,
			CASE
				WHEN pno_rel = 0 THEN cli_desc
				WHEN pno_rel = 1 THEN for_desc
				ELSE ''
			END AS cli_for, pag_desc, sca_data = null
			FROM admin.pnota1
			LEFT JOIN admin.clienti1 ON (pno_cli_for = cli_codice AND pno_rel = 0)
			LEFT JOIN admin.fornito1 ON (pno_cli_for = for_codice AND pno_rel = 1)
			LEFT JOIN admin.pagament ON pno_pag = pag_codice
		";

        /// <summary>
        /// Uses the same FROM and JOIN clauses as JoinQuery, so a filter written against the joined
        /// columns of one also fits the other.
        /// </summary>
        private static readonly string CountQuery = @"
			SELECT COUNT(*)
			FROM admin.pnota1
			LEFT JOIN admin.clienti1 ON (pno_cli_for = cli_codice AND pno_rel = 0)
			LEFT JOIN admin.fornito1 ON (pno_cli_for = for_codice AND pno_rel = 1)
			LEFT JOIN admin.pagament ON pno_pag = pag_codice
		";


        /// <summary>
        /// Reads the entry again by its own pno_codice through Search, writing the result back into
        /// pno, and passes joined on unchanged. A false result from Search becomes a not-found
        /// RsaException, so after a normal return pno holds the stored row.
        /// </summary>
        private static void Reload(ref OdbcCommand cmd, ref PNotaDb pno, bool joined = false)
        {
            if (!Search(ref cmd, pno.pno_codice, ref pno, joined))
            {
                throw (new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr));
            }
        }

        /// <summary>
        /// Fills a new PNotaDb from the invoice fat and the options fil. The caller's fat is also
        /// changed, because fat_tot_anticipi is set to 0. Lookups of the reason, payment and VAT
        /// codes that fail throw RsaException part-way through the method. A missing stamp or
        /// exemption VAT code in the options also throws RsaException.
        /// </summary>
        public static void CreaPNota(ref OdbcCommand cmd, ref FattureDb fat, ref ContFat fil)
        {
            // Se non viene passata una connessiona al db, ne crea una nuova
            if (cmd == null)
            {
                // With no caller command, it opens a private connection and re-enters with it. The
                // connection is disposed on return.
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var cmd2 = new OdbcCommand { Connection = conn };

                    // The recursive call takes the else branch, so every lookup in that call
                    // shares cmd2 and its connection.
                    CreaPNota(ref cmd2, ref fat, ref fil);
                    conn.Close();
                }
            }
            else
            {
                // TOTALEANTICIPI
                var tot_acconto = 0.0;
                // The advance total is always reset to 0 on the caller's invoice, whatever it held
                // before.
                fat.fat_tot_anticipi = tot_acconto;

                // pno starts from Blank, so any field not set below keeps the value Blank gave it,
                // and that includes pno_codice.
                var pno             = new PNotaDb(); Blank(ref cmd, ref pno);
                var cau             = new CauContDb();

                // Imposta tipo documento
                pno.pno_tipo = fat.fat_tipo;

                //----------------------------------------------------------------------
                // Codice Prima Nota
                //----------------------------------------------------------------------

                // se viene passato il codice di prima nota esistente
                if (fat.fat_num_pnota != 0)
                {
                    // A null target is passed, so this Search call is used only for its found or
                    // not-found result.
                    PNotaDb pnota = null;

                    // cerca se la pnota fornita esiste, altrimenti crea una nuova
                    if (!Search(ref cmd, fat.fat_num_pnota, ref pnota))
                    {
                        // The requested number is reused only when no entry has it yet. If one
                        // already exists, pno_codice keeps its value from Blank. A fat_num_pnota
                        // of 0 skips the check entirely.
                        pno.pno_codice = fat.fat_num_pnota;
                    }
                }
                //----------------------------------------------------------------------
                // Data e numero documento
                //----------------------------------------------------------------------

                if (fil.data == null)
                {
                    // With no date in the options, the registration date equals the document date.
                    pno.pno_data = fat.fat_d_doc;
                }
                else
                {
                    // Convert.ToDateTime throws if fil.data cannot be read as a date, and that
                    // ends the whole call.
                    pno.pno_data = Convert.ToDateTime(fil.data);
                }

                // The document date always comes from the invoice, even when the registration date
                // was taken from fil.data.
                pno.pno_data_doc = fat.fat_d_doc;

                // The document number is built from invoice type, number, register and document
                // date together, so changing any of these changes pno_doc.
                pno.pno_doc = DbUtils.GetDecoratedNumDoc(fat.fat_tipo, fat.fat_n_doc, fat.fat_registro, fat.fat_d_doc);

                pno.pno_data_pag = fat.fat_d_diversa;    // Viene usata la fat_d_diversa per la scadenza
                // The section is needed before GetProt, which uses it to choose the protocol
                // sequence.
                pno.pno_sez = fat.fat_sez;

                //----------------------------------------------------------------------
                // Datti la CassaContabileDb, recupera la CauContDb
                //----------------------------------------------------------------------

                if (!CauContDb.Search(ref cmd, fat.fat_con, ref cau))
                {
                    // Without the accounting reason the entry has no register or VAT settings, so
                    // the method stops here.
                    throw (new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr));

                }

                // Type 10 only sets the self-invoice flag. Type 13 is handled below by overriding
                // the reason description.
                if (fat.fat_tipo == 10)
                {
                    pno.pno_autofattura = true;  //le autofatture da ATTIVA/PASSIVA non le trovo in FattureBlank, ma in posteDb
                }

                pno.pno_cau = cau.cac_codice;           // Causale
                pno.pno_des_cau = cau.cac_desc;         // Descrizione causale
                if (fat.fat_tipo == 13)                 // Caso particolare di fattura proForma
                {
                    // This must come after the assignment from cac_desc above, or the fixed text
                    // would be overwritten.
                    pno.pno_des_cau = "EMESSA FATTURA PRO FORMA";
                }
                pno.pno_reg = cau.cac_reg;
                pno.pno_cau_iva = cau.cac_iva;
                pno.pno_cau_riv = cau.cac_riv;
                pno.pno_split_payment = cau.cac_split_payment;

                // The protocol depends on the section, the year of the registration date and the
                // register from the reason, so this call must follow all three assignments.
                // Example: a section 1 entry dated in 2023 on register 2 asks GetProt for section
                // 1, year 2023, register 2.
                pno.pno_prot = GetProt(ref cmd, pno.pno_sez, pno.pno_data.Year, pno.pno_reg);

                //----------------------------------------------------------------------
                // Importi
                //----------------------------------------------------------------------

                if (pno.pno_cau_iva != 0)
                {
                    // Copies the four invoice VAT lines into slots 0 to 3. The taxable amount adds
                    // the line's apportioned amount: importo 100 with ripartizione 20 gives
                    // pno_impo 120. The tax is copied from fat_importo_iva and is not recomputed
                    // from the rate. The loop and all steps after it run only when the reason has
                    // cac_iva not equal to 0, so with cac_iva 0 no VAT, stamp or art. 15 lines are
                    // written.
                    for (var i = 0; i < 4; i++)
                    {
                        if (i == 0)
                        {
                            pno.pno_iva_0 = fat.fat_cod_iva_0;
                            pno.pno_tip_0 = fat.fat_tipo_iva_0;
                            pno.pno_impo_0 = fat.fat_importo_0 + fat.fat_ripartizione_0;
                            pno.pno_aliq_0 = fat.fat_aliquota_0;
                            pno.pno_imposta_0 = fat.fat_importo_iva_0;
                            pno.pno_ind_0 = 0;
                            // A fat_credito of 1 flips the sign of amount and tax, so 120 and 26.4
                            // become -120 and -26.4. Negating pno_ind leaves it 0 here, since it
                            // was just set to 0.
                            if (fat.fat_credito == 1)
                            {
                                pno.pno_impo_0 = -pno.pno_impo_0;
                                pno.pno_imposta_0 = -pno.pno_imposta_0;
                                pno.pno_ind_0 = -pno.pno_ind_0;
                            }
                        }
                        else if (i == 1)
                        {
                            pno.pno_iva_1 = fat.fat_cod_iva_1;
                            pno.pno_tip_1 = fat.fat_tipo_iva_1;
                            pno.pno_impo_1 = fat.fat_importo_1 + fat.fat_ripartizione_1;
                            pno.pno_aliq_1 = fat.fat_aliquota_1;
                            pno.pno_imposta_1 = fat.fat_importo_iva_1;
                            pno.pno_ind_1 = 0;
                            if (fat.fat_credito == 1)
                            {
                                pno.pno_impo_1 = -pno.pno_impo_1;
                                pno.pno_imposta_1 = -pno.pno_imposta_1;
                                pno.pno_ind_1 = -pno.pno_ind_1;
                            }
                        }
                        else if (i == 2)
                        {
                            pno.pno_iva_2 = fat.fat_cod_iva_2;
                            pno.pno_tip_2 = fat.fat_tipo_iva_2;
                            pno.pno_impo_2 = fat.fat_importo_2 + fat.fat_ripartizione_2;
                            pno.pno_aliq_2 = fat.fat_aliquota_2;
                            pno.pno_imposta_2 = fat.fat_importo_iva_2;
                            pno.pno_ind_2 = 0;
                            if (fat.fat_credito == 1)
                            {
                                pno.pno_impo_2 = -pno.pno_impo_2;
                                pno.pno_imposta_2 = -pno.pno_imposta_2;
                                pno.pno_ind_2 = -pno.pno_ind_2;
                            }
                        }
                        else
                        {
                            pno.pno_iva_3 = fat.fat_cod_iva_3;
                            pno.pno_tip_3 = fat.fat_tipo_iva_3;
                            pno.pno_impo_3 = fat.fat_importo_3 + fat.fat_ripartizione_3;
                            pno.pno_aliq_3 = fat.fat_aliquota_3;
                            pno.pno_imposta_3 = fat.fat_importo_iva_3;
                            pno.pno_ind_3 = 0;
                            if (fat.fat_credito == 1)
                            {
                                pno.pno_impo_3 = -pno.pno_impo_3;
                                pno.pno_imposta_3 = -pno.pno_imposta_3;
                                pno.pno_ind_3 = -pno.pno_ind_3;
                            }
                        }
                    }   // fine loop dei codici iva

                    // Aggiunge IVA Bolli (non viene presa dagli importi bolli)
                    if (!fat.fat_bolli_eff.TestIfZero(2))
                    {
                        // Recupera IVA Bolli dalle Opzioni, per RiBa o per Tratta secondo il tipo di pagamento
                        var aux = new PagamentiDb();
                        // civa receives the VAT code for stamp duty. The code is chosen by payment
                        // type below and must exist in the VAT table, or the method throws.
                        var civa = new CodivaDb();

                        // The invoice's payment code must exist. Its type decides which option
                        // supplies the stamp VAT code.
                        if (!PagamentiDb.Search(ref cmd, fat.fat_pag, ref aux))
                        {
                            throw (new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr));
                        }

                        // Payment type 2 takes the RiBa option code. Every other type takes the
                        // bill (tratta) option code.
                        if (aux.pag_tipo_pag == 2)
                        {
                            // RiBa
                            if (DbUtils.GetImpoOptions().dit_rib_cod_iva == 0)
                            {
                                // A code of 0 means the option is not set, and that gives its own
                                // error instead of a not-found one.
                                throw (new RsaException(RsaException.IvaBolliRibaMsg, RsaException.IvaBolliRibaErr));
                            }
                            else
                            {
                                // GetImpoOptions is called again here. The code it returns must
                                // name an existing VAT code.
                                if (!CodivaDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_rib_cod_iva, ref civa))
                                {
                                    throw (new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr));
                                }
                            }
                        }
                        else
                        {
                            // Tratta
                            if (DbUtils.GetImpoOptions().dit_trat_cod_iva == 0)
                            {
                                // As in the RiBa branch, an unset option code raises a dedicated
                                // error before any lookup.
                                throw (new RsaException(RsaException.IvaBolliTratteMsg, RsaException.IvaBolliTratteErr));
                            }
                            else
                            {
                                if (!CodivaDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_trat_cod_iva, ref civa))
                                {
                                    throw (new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr));
                                }
                            }
                        }

                        // Inserisce in elenco iva
                        for (var i = 0; i < 7; i++)
                        {
                            // Each step checks one slot. A slot with a non-zero VAT code is
                            // skipped with continue, and the first slot whose code is 0 takes the
                            // stamp line, after which break ends the loop. Example: invoice lines
                            // fill slots 0 and 1 and slot 2 has code 0, so the stamp goes into
                            // slot 2. Slots 4 to 6 are not set from the invoice in this method, so
                            // they are tested against their values from Blank. If all seven codes
                            // are non-zero, no stamp line is added and nothing is thrown.
                            if (i == 0)
                            {
                                // A slot counts as free on its VAT code alone. Any amounts in a
                                // slot with code 0 are replaced.
                                if (pno.pno_iva_0 != 0)
                                {
                                    continue;
                                }
                                // The stamp line has rate and tax 0. The taxable amount is the
                                // full stamp amount, and pno_ind comes from the VAT code's
                                // iva_inded.
                                pno.pno_iva_0 = civa.iva_codice;
                                pno.pno_tip_0 = civa.iva_tip;
                                pno.pno_impo_0 = fat.fat_bolli_eff;
                                pno.pno_aliq_0 = 0;
                                pno.pno_imposta_0 = 0;
                                // For a credit invoice, amount and pno_ind are negated but tax
                                // stays 0. For example, stamps of 2 become -2.
                                pno.pno_ind_0 = civa.iva_inded;
                                if (fat.fat_credito == 1)
                                {
                                    pno.pno_impo_0 = -pno.pno_impo_0;
                                    pno.pno_ind_0 = -pno.pno_ind_0;
                                }
                                // break stops after the first free slot, so the stamp line is
                                // written once.
                                break;
                            }
                            if (i == 1)
                            {
                                if (pno.pno_iva_1 != 0)
                                {
                                    continue;
                                }
                                pno.pno_iva_1 = civa.iva_codice;
                                pno.pno_tip_1 = civa.iva_tip;
                                pno.pno_impo_1 = fat.fat_bolli_eff;
                                pno.pno_aliq_1 = 0;
                                pno.pno_imposta_1 = 0;
                                pno.pno_ind_1 = civa.iva_inded;
                                if (fat.fat_credito == 1)
                                {
                                    pno.pno_impo_1 = -pno.pno_impo_1;
                                    pno.pno_ind_1 = -pno.pno_ind_1;
                                }
                                break;
                            }
                            if (i == 2)
                            {
                                if (pno.pno_iva_2 != 0)
                                {
                                    continue;
                                }
                                pno.pno_iva_2 = civa.iva_codice;
                                pno.pno_tip_2 = civa.iva_tip;
                                pno.pno_impo_2 = fat.fat_bolli_eff;
                                pno.pno_aliq_2 = 0;
                                pno.pno_imposta_2 = 0;
                                pno.pno_ind_2 = civa.iva_inded;
                                if (fat.fat_credito == 1)
                                {
                                    pno.pno_impo_2 = -pno.pno_impo_2;
                                    pno.pno_ind_2 = -pno.pno_ind_2;
                                }
                                break;
                            }
                            if (i == 3)
                            {
                                if (pno.pno_iva_3 != 0)
                                {
                                    continue;
                                }
                                pno.pno_iva_3 = civa.iva_codice;
                                pno.pno_tip_3 = civa.iva_tip;
                                pno.pno_impo_3 = fat.fat_bolli_eff;
                                pno.pno_aliq_3 = 0;
                                pno.pno_imposta_3 = 0;
                                pno.pno_ind_3 = civa.iva_inded;
                                if (fat.fat_credito == 1)
                                {
                                    pno.pno_impo_3 = -pno.pno_impo_3;
                                    pno.pno_ind_3 = -pno.pno_ind_3;
                                }
                                break;
                            }
                            if (i == 4)
                            {
                                if (pno.pno_iva_4 != 0)
                                {
                                    continue;
                                }
                                pno.pno_iva_4 = civa.iva_codice;
                                pno.pno_tip_4 = civa.iva_tip;
                                pno.pno_impo_4 = fat.fat_bolli_eff;
                                pno.pno_aliq_4 = 0;
                                pno.pno_imposta_4 = 0;
                                pno.pno_ind_4 = civa.iva_inded;
                                if (fat.fat_credito == 1)
                                {
                                    pno.pno_impo_4 = -pno.pno_impo_4;
                                    pno.pno_ind_4 = -pno.pno_ind_4;
                                }
                                break;
                            }
                            if (i == 5)
                            {
                                if (pno.pno_iva_5 != 0)
                                {
                                    continue;
                                }
                                pno.pno_iva_5 = civa.iva_codice;
                                pno.pno_tip_5 = civa.iva_tip;
                                pno.pno_impo_5 = fat.fat_bolli_eff;
                                pno.pno_aliq_5 = 0;
                                pno.pno_imposta_5 = 0;
                                pno.pno_ind_5 = civa.iva_inded;
                                if (fat.fat_credito == 1)
                                {
                                    pno.pno_impo_5 = -pno.pno_impo_5;
                                    pno.pno_ind_5 = -pno.pno_ind_5;
                                }
                                break;
                            }
                            if (i == 6)
                            {
                                if (pno.pno_iva_6 != 0)
                                {
                                    continue;
                                }
                                pno.pno_iva_6 = civa.iva_codice;
                                pno.pno_tip_6 = civa.iva_tip;
                                pno.pno_impo_6 = fat.fat_bolli_eff;
                                pno.pno_aliq_6 = 0;
                                pno.pno_imposta_6 = 0;
                                pno.pno_ind_6 = civa.iva_inded;
                                if (fat.fat_credito == 1)
                                {
                                    pno.pno_impo_6 = -pno.pno_impo_6;
                                    pno.pno_ind_6 = -pno.pno_ind_6;
                                }
                                break;
                            }
                        }   // fine aggiunta iva bolli
                    }

                    // Aggiunge IVA esente per gli importi art. 15 (non viene presa dagli importi ripartizione)
                    if (!fat.fat_art15.TestIfZero(2))
                    {
                        // civa receives the exemption VAT code from the options. It is loaded only
                        // when the invoice has a non-zero art. 15 amount.
                        var civa = new CodivaDb();
                        // An option value of 0 raises the dedicated exemption error before any
                        // lookup.
                        if (DbUtils.GetImpoOptions().dit_cod_iva_ese == 0)
                        {
                            throw (new RsaException(RsaException.IvaEsenteMsg, RsaException.IvaEsenteErr));
                        }
                        else
                        {
                            // The configured exemption code must exist in the VAT table, or a
                            // not-found error is thrown.
                            if (!CodivaDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_cod_iva_ese, ref civa))
                            {
                                throw (new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr));
                            }
                        }
                        // Inserisce in elenco iva
                        for (var i = 0; i < 7; i++)
                        {
                            // Same first-free-slot search as for stamps. It runs after that
                            // search, so when both amounts are present the art. 15 line takes the
                            // next slot with code 0. Example: invoice lines in slots 0 to 2 and
                            // stamps in slot 3 put art. 15 in slot 4.
                            if (i == 0)
                            {
                                // The occupied check looks only at pno_iva_0, as in the stamp
                                // loop.
                                if (pno.pno_iva_0 != 0)
                                {
                                    continue;
                                }
                                // The art. 15 line carries its amount with rate and tax 0, and
                                // pno_ind comes from the exemption code's iva_inded.
                                pno.pno_iva_0 = civa.iva_codice;
                                pno.pno_tip_0 = civa.iva_tip;
                                // The taxable amount is fat_art15 alone and is not added to any
                                // existing line.
                                pno.pno_impo_0 = fat.fat_art15;
                                pno.pno_aliq_0 = 0;
                                pno.pno_imposta_0 = 0;
                                pno.pno_ind_0 = civa.iva_inded;
                                if (fat.fat_credito == 1)
                                {
                                    pno.pno_impo_0 = -pno.pno_impo_0;
                                    pno.pno_ind_0 = -pno.pno_ind_0;
                                }
                                // break ensures one art. 15 line. If all seven slots are taken,
                                // the amount is not added.
                                break;
                            }
                            if (i == 1)
                            {
                                if (pno.pno_iva_1 != 0)
                                {
                                    continue;
                                }
                                pno.pno_iva_1 = civa.iva_codice;
                                pno.pno_tip_1 = civa.iva_tip;
                                pno.pno_impo_1 = fat.fat_art15;
                                pno.pno_aliq_1 = 0;
                                pno.pno_imposta_1 = 0;
                                pno.pno_ind_1 = civa.iva_inded;
                                if (fat.fat_credito == 1)
                                {
                                    pno.pno_impo_1 = -pno.pno_impo_1;
                                    pno.pno_ind_1 = -pno.pno_ind_1;
                                }
                                break;
                            }
                            if (i == 2)
                            {
                                if (pno.pno_iva_2 != 0)
                                {
                                    continue;
                                }
                                pno.pno_iva_2 = civa.iva_codice;
                                pno.pno_tip_2 = civa.iva_tip;
                                pno.pno_impo_2 = fat.fat_art15;
                                pno.pno_aliq_2 = 0;
                                pno.pno_imposta_2 = 0;
                                pno.pno_ind_2 = civa.iva_inded;
                                if (fat.fat_credito == 1)
                                {
                                    pno.pno_impo_2 = -pno.pno_impo_2;
                                    pno.pno_ind_2 = -pno.pno_ind_2;
                                }
                                break;
                            }
                            if (i == 3)
                            {
                                if (pno.pno_iva_3 != 0)
                                {
                                    continue;
                                }
                                pno.pno_iva_3 = civa.iva_codice;
                                pno.pno_tip_3 = civa.iva_tip;
                                pno.pno_impo_3 = fat.fat_art15;
                                pno.pno_aliq_3 = 0;
                                pno.pno_imposta_3 = 0;
                                pno.pno_ind_3 = civa.iva_inded;
                                if (fat.fat_credito == 1)
                                {
                                    pno.pno_impo_3 = -pno.pno_impo_3;
                                    pno.pno_ind_3 = -pno.pno_ind_3;
                                }
                                break;
                            }
                            if (i == 4)
                            {
                                if (pno.pno_iva_4 != 0)
                                {
                                    continue;
                                }
                                pno.pno_iva_4 = civa.iva_codice;
                                pno.pno_tip_4 = civa.iva_tip;
                                pno.pno_impo_4 = fat.fat_art15;
                                pno.pno_aliq_4 = 0;
                                pno.pno_imposta_4 = 0;
                                pno.pno_ind_4 = civa.iva_inded;
                                if (fat.fat_credito == 1)
                                {
                                    pno.pno_impo_4 = -pno.pno_impo_4;
                                    pno.pno_ind_4 = -pno.pno_ind_4;
                                }
                                break;
                            }
                            if (i == 5)
                            {
                                if (pno.pno_iva_5 != 0)
                                {
                                    continue;
                                }
                                pno.pno_iva_5 = civa.iva_codice;
                                pno.pno_tip_5 = civa.iva_tip;
                                pno.pno_impo_5 = fat.fat_art15;
                                pno.pno_aliq_5 = 0;
                                pno.pno_imposta_5 = 0;
                                pno.pno_ind_5 = civa.iva_inded;
                                if (fat.fat_credito == 1)
                                {
                                    pno.pno_impo_5 = -pno.pno_impo_5;
                                    pno.pno_ind_5 = -pno.pno_ind_5;
                                }
                                break;
                            }
                            if (i == 6)
                            {
                                if (pno.pno_iva_6 != 0)
                                {
                                    continue;
                                }
                                pno.pno_iva_6 = civa.iva_codice;
                                pno.pno_tip_6 = civa.iva_tip;
                                pno.pno_impo_6 = fat.fat_art15;
                                pno.pno_aliq_6 = 0;
                                pno.pno_imposta_6 = 0;
                                pno.pno_ind_6 = civa.iva_inded;
                                if (fat.fat_credito == 1)
                                {
                                    pno.pno_impo_6 = -pno.pno_impo_6;
                                    pno.pno_ind_6 = -pno.pno_ind_6;
                                }
                                break;
                            }
                        }   // fine aggiunta iva art. 15
                    }
                }
            }
        }
        #endregion
    }
    /// <summary>
    /// Holds the columns of one row read from the table named by GetTableName. Its Search finds a
    /// row by pni_codice.
    /// </summary>
    public class PNotaImmaginiDb
    {
        #region Properties
        public Int16 pni_flag { get; set; }
        public Int32 pni_codice { get; set; }
        public Int16 pni_tipo { get; set; }
        public Int16 pni_formato { get; set; }
        public Int32 pni_sez { get; set; }
        public string pni_unused { get; set; }
        public string pni_user { get; set; }
        public DateTime? pni_last_update { get; set; }
        #endregion Properties

        #region Methods
        /// <summary>
        /// The constructor runs DbUtils.Initialize on the new instance, so properties start from
        /// the values Initialize sets rather than the plain C# defaults.
        /// </summary>
        public PNotaImmaginiDb() { var pni = this; DbUtils.Initialize(ref pni); }

        /// <summary>
        /// The same table name appears written out in the query in Search.
        /// </summary>
        public static string GetTableName() { return ("admin.pnotaim1"); }

        /// <summary>
        /// Returns whether a row with pni_codice equal to codice exists, and copies it into pni
        /// when pni is not null. writeLock adds the lock clause from DbUtils to the query.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref PNotaImmaginiDb pni, bool writeLock = false)
        {
            // pni is reset even when nothing is found, so a false result leaves it initialized
            // rather than holding earlier data.
            if (pni != null) { DbUtils.Initialize(ref pni); }

            // Code 0 returns true without a query, so pni stays just initialized and the caller
            // cannot tell this from a found row.
            if (codice == 0) { return (true); }

            // With no command given, Search opens its own connection and calls itself once with a
            // new command. The using block disposes the connection when the result is returned.
            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var cmd2 = new OdbcCommand() { Connection = conn };
                    var res = Search(ref cmd2, codice, ref pni, writeLock);
                    conn.Close();

                    return (res);
                }
            }
            else
            {
                // The ? placeholder is filled by position from the single parameter added below.
                // The parameter name is not used for matching.
                string cmdS = "SELECT * FROM admin.pnotaim1 WHERE pni_codice = ?";
                // The lock clause is added before QueryAdapt, so the adapted text includes it.
                if (writeLock) { cmdS += DbUtils.GetSearchLockString(); }
                // QueryAdapt runs on the text before it is set, so the stored CommandText is the
                // adapted form.
                cmd.CommandText = DbUtils.QueryAdapt(cmdS);
                // The command may be shared with earlier calls, so parameters from the last query
                // are removed first.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", System.Data.Odbc.OdbcType.Int).Value = codice;

                // The reader must be closed before the same command and connection can run another
                // query. The dr.Close below does that on the normal path.
                var dr = cmd.ExecuteReader();
                // HasRows is read before any Read, so the result reflects whether a match exists
                // even when pni is null and nothing is read.
                var res = dr.HasRows;
                // A null pni skips reading, so the call works as an existence check. If several
                // rows match, each is read into pni in turn and the last one wins.
                while (pni != null && dr.Read())
                {
                    DbUtils.SqlRead(ref dr, ref pni);
                }
                // Closing here frees the shared command for the next lookup by the caller.
                dr.Close();

                return (res);
            }
        }
        #endregion Methods
    }
    /// <summary>
    /// Holds the columns of one row read from the table named by GetTableName. Search finds a row
    /// by piv_codice.
    /// </summary>
    public class PNotaIvaDb
    {
        #region Properties
        public int piv_codice { get; set; }
        public int piv_idx { get; set; }
        public DateTime? piv_data { get; set; }
        public int piv_iva { get; set; }
        public int piv_tip { get; set; }
        public double piv_impo { get; set; }
        public double piv_aliq { get; set; }
        public double piv_imposta { get; set; }
        public double piv_ind { get; set; }
        public double piv_impo_beni_rivendita { get; set; }
        public double piv_impo_altri_acquisti { get; set; }
        public double piv_impo_ricavi_fatture { get; set; }
        public double piv_impo_corrispettivi { get; set; }
        public double piv_impo_indetraibile { get; set; }
        public double piv_impo_ventilato { get; set; }
        public double piv_iva_beni_rivendita { get; set; }
        public double piv_iva_altri_acquisti { get; set; }
        public double piv_iva_ricavi_fatture { get; set; }
        public double piv_iva_corrispettivi { get; set; }
        public double piv_iva_indetraibile { get; set; }
        public double piv_iva_ventilato { get; set; }
        public int piv_reg { get; set; }
        public int piv_sez { get; set; }
        public string piv_user { get; set; }
        public DateTime? piv_last_update { get; set; }
        public double piv_iva_split_payment { get; set; }
        #endregion Properties

        #region Methods
        /// <summary>
        /// As with PNotaImmaginiDb, the constructor applies DbUtils.Initialize to the new instance.
        /// </summary>
        public PNotaIvaDb() { var piv = this; DbUtils.Initialize(ref piv); }

        public static string GetTableName() { return "admin.pnotaiv1"; }
        public static string GetTableDescription() { return "Movimenti Iva Prima Nota"; }

        /// <summary>
        /// Same contract as PNotaImmaginiDb.Search. It returns whether any row has piv_codice equal
        /// to codice, fills piv when it is not null, and returns true for code 0 without a query.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref PNotaIvaDb piv, bool writeLock = false)
        {
            // piv is reset before the query, so fields from an earlier search do not remain when
            // no row matches.
            if (piv != null) { DbUtils.Initialize(ref piv); }

            // Returns true with piv just initialized, and no query is run.
            if (codice == 0) { return (true); }

            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var cmd2 = new OdbcCommand() { Connection = conn };
                    var res = Search(ref cmd2, codice, ref piv, writeLock);
                    conn.Close();

                    return (res);
                }
            }
            else
            {
                // TOP 1 limits the result to one row. With no ORDER BY, which of several rows
                // sharing piv_codice is returned is not fixed by this query.
                string cmdS = "SELECT TOP 1 * FROM admin.pnotaiv1 WHERE piv_codice = ?";
                if (writeLock) { cmdS += DbUtils.GetSearchLockString(); }
                cmd.CommandText = DbUtils.QueryAdapt(cmdS);
                cmd.Parameters.Clear();
                // The parameter is bound by position to the single ? in the query text.
                cmd.Parameters.Add("@codice", System.Data.Odbc.OdbcType.Int).Value = codice;

                var dr = cmd.ExecuteReader();
                var res = dr.HasRows;
                // With TOP 1 the loop reads at most one row into piv. A null piv skips reading and
                // only HasRows is reported.
                while (piv != null && dr.Read())
                {
                    DbUtils.SqlRead(ref dr, ref piv);
                }
                dr.Close();

                return (res);
            }
        }
        #endregion Methods
    }
}
