/*
 * Holds one row of company settings, one property per setting, and loads it from admin.ditte by
 * company code. Search works either on a command the caller already owns or, when given none, on a
 * connection it opens for the given year and closes before returning. It builds a one-parameter
 * SELECT, optionally adds the lock clause from DbUtils, and runs it. Each returned row is handed
 * to DbUtils.SqlRead to fill the caller's object. The boolean result says only whether a matching
 * row exists, whether or not the object was filled.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// Company settings: one row of admin.ditte per company (dit_codice), read by
    /// DbUtils.GetImpoOptions() for the company named in Startup.Ditta.
    /// </summary>
    public class DitteDb
    {
        /// <summary>
        /// Company code that Search matches against in its WHERE clause.
        /// </summary>
        public int dit_codice { get; set; }
        public int dit_anno { get; set; }
        public string dit_desc { get; set; }
        public string dit_indirizzo { get; set; }
        public string dit_cap { get; set; }
        public string dit_citta { get; set; }
        public string dit_prov { get; set; }
        public string dit_naz { get; set; }
        public string dit_piva { get; set; }
        public string dit_codfis { get; set; }
        public string dit_tel { get; set; }
        public string dit_email { get; set; }
        public string dit_fax { get; set; }
        public string dit_smtp_replyto { get; set; }
        public string dit_cod_regime { get; set; }
        public int dit_listino { get; set; }
        public int dit_listino_tra { get; set; }
        public bool dit_calc_prezzi_per_qta { get; set; }
        public double dit_quotazione { get; set; }
        public int dit_dep_attivo { get; set; }
        public int dit_cod_iva { get; set; }
        public int dit_cod_iva_ese { get; set; }
        public int dit_cod_mis { get; set; }
        public int dit_iva_age { get; set; }
        public int dit_iva_spese { get; set; }
        public int dit_iva_inc { get; set; }
        public int dit_rib_cod_iva { get; set; }
        public int dit_trat_cod_iva { get; set; }
        public double dit_trat_perc_bolli { get; set; }
        public double dit_bolli { get; set; }
        public bool dit_sco_iva_esc { get; set; }
        public bool dit_no_scorporo { get; set; }
        public bool dit_nocalc_sostituzioni { get; set; }
        public int dit_scoart { get; set; }
        public int dit_obbligo_rep { get; set; }
        public int dit_disableass { get; set; }
        public int dit_codbil { get; set; }
        public int dit_tra_pre { get; set; }
        public int dit_mas_cli { get; set; }
        public int dit_mas_for { get; set; }
        public int dit_mas_ban { get; set; }
        public int dit_con_ban { get; set; }
        public int dit_con_anomalie { get; set; }
        public int dit_con_autofat { get; set; }
        public int dit_con_cre { get; set; }
        public int dit_con_effetti { get; set; }
        public int dit_con_inc { get; set; }
        public int dit_con_pagam { get; set; }
        public int dit_con_resi { get; set; }
        public int dit_con_ricevute { get; set; }
        public int dit_con_vendite { get; set; }
        public int dit_mag_acq_no { get; set; }
        public int dit_mag_acquisti { get; set; }
        public int dit_mag_ord_for { get; set; }
        public int dit_mag_resi { get; set; }
        public int dit_mag_ven_no { get; set; }
        public int dit_mag_vendite { get; set; }
        public int dit_cau_carpro { get; set; }
        public int dit_cau_scapro { get; set; }
        public int dit_cau_sfipro { get; set; }
        public int dit_sez_pro_forma { get; set; }
        public int dit_cli_start { get; set; }
        public int dit_cli_stop { get; set; }
        public int dit_for_start { get; set; }
        public int dit_for_stop { get; set; }
        public string dit_reg_car { get; set; }
        public string dit_reg_cre_pa { get; set; }
        public string dit_reg_fat_pa { get; set; }
        public string dit_reg_oro { get; set; }
        public string dit_reg_prt { get; set; }
        public string dit_reg_sco { get; set; }
        public int dit_reg_unico { get; set; }
        public int dit_suffisso_doc { get; set; }
        public short dit_num_ecr { get; set; }
        public int dit_acc_mod { get; set; }
        public int dit_auf_mod { get; set; }
        public int dit_ddt_mod { get; set; }
        public int dit_fat_mod { get; set; }
        public int dit_fpf_mod { get; set; }
        public int dit_ord_mod { get; set; }
        public int dit_pre_mod { get; set; }
        public int dit_sol_mod { get; set; }
        public double dit_ddt_spese { get; set; }
        public double dit_fat_spese { get; set; }
        public double dit_spetra { get; set; }
        public double dit_spetra_imp_0 { get; set; }
        public double dit_spetra_imp_1 { get; set; }
        public double dit_spetra_imp_2 { get; set; }
        public double dit_spetra_imp_3 { get; set; }
        public double dit_spetra_imp_4 { get; set; }
        public double dit_spetra_per_0 { get; set; }
        public double dit_spetra_per_1 { get; set; }
        public double dit_spetra_per_2 { get; set; }
        public double dit_spetra_per_3 { get; set; }
        public double dit_spetra_per_4 { get; set; }
        public double dit_interessi_mora { get; set; }
        public double dit_aliquota_enasarco_0 { get; set; }
        public double dit_aliquota_enasarco_1 { get; set; }
        public double dit_aliquota_enasarco_2 { get; set; }
        public double dit_aliquota_enasarco_3 { get; set; }
        public double dit_massimale_enasarco_0 { get; set; }
        public double dit_massimale_enasarco_1 { get; set; }
        public double dit_massimale_enasarco_2 { get; set; }
        public double dit_massimale_enasarco_3 { get; set; }
        public double dit_totale_enasarco { get; set; }
        public double dit_aliquota_enasarco_pre_0 { get; set; }
        public double dit_aliquota_enasarco_pre_1 { get; set; }
        public double dit_aliquota_enasarco_pre_2 { get; set; }
        public double dit_aliquota_enasarco_pre_3 { get; set; }
        public double dit_massimale_enasarco_pre_0 { get; set; }
        public double dit_massimale_enasarco_pre_1 { get; set; }
        public double dit_massimale_enasarco_pre_2 { get; set; }
        public double dit_massimale_enasarco_pre_3 { get; set; }
        public double dit_totale_enasarco_pre { get; set; }
        public int dit_ean { get; set; }
        public int dit_ean_naz { get; set; }
        public int dit_ean_pro { get; set; }
        public short dit_ta1 { get; set; }
        public short dit_ta2 { get; set; }
        public short dit_ta3 { get; set; }
        public bool dit_gest_seriali { get; set; }
        public bool dit_usa_lotti { get; set; }
        public bool dit_esi_locked { get; set; }
        public bool dit_mov_fpf { get; set; }
        public bool dit_ofo_frazionabili { get; set; }
        public bool dit_provvigione_scontrini { get; set; }
        public bool dit_send_sms_nuovi_cli { get; set; }
        public short dit_sms_provider { get; set; }
        public short dit_sms_gateway { get; set; }
        public string dit_sms_server { get; set; }
        public string dit_sms_password { get; set; }
        public string dit_sms_sender { get; set; }
        public string dit_digithub_server { get; set; }
        public int dit_digithub_port { get; set; }
        public bool dit_digithub_tls { get; set; }
        public bool dit_digithub_passive { get; set; }
        /// <summary>
        /// Nullable, so the value can be absent instead of being forced to a default date.
        /// </summary>
        public DateTime? dit_last_update { get; set; }

        /// <summary>
        /// Reads the company row of codice into dit; with no command it opens a connection to the
        /// database of anno.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, int anno, ref DitteDb dit, bool writeLock = false)
        {
            // With no command, Search opens a connection for the database of anno and calls itself
            // once with a fresh command. The connection is disposed after that call returns, so
            // the reader has already been closed by then.
            if (cmd == null)
            {
                using (var dbc = new OdbcConnection(DbUtils.GetConnectionString(anno)))
                {
                    dbc.Open();
                    // The inner call gets a non-null command, so it skips this branch and runs the
                    // query directly.
                    var dbCommand = new OdbcCommand { Connection = dbc };
                    return Search(ref dbCommand, codice, anno, ref dit, writeLock);
                }
            }
            // A single positional placeholder, bound by the one parameter added below.
            string sql = "SELECT * FROM admin.ditte WHERE dit_codice = ?";
            // With writeLock the lock text from DbUtils is appended to the query. Without it, the
            // row is read plainly.
            if (writeLock)
                sql += DbUtils.GetSearchLockString();
            // The query is passed through DbUtils.QueryAdapt together with 1, which matches the
            // one placeholder, before it is set on the command.
            cmd.CommandText = DbUtils.QueryAdapt(sql, 1);
            // A caller-supplied command may still carry parameters from an earlier query. ODBC
            // binds parameters by position, not by the "@codice" name, so leftovers would shift
            // the binding unless they are cleared first.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            OdbcDataReader reader = cmd.ExecuteReader();
            // HasRows is read before any row is consumed. A true result therefore means a matching
            // row exists, even when dit is null and nothing gets copied.
            bool result = reader.HasRows;
            // Passing a null dit turns Search into an existence check, because the loop stops
            // before Read is called. When dit is set, every returned row goes to SqlRead with the
            // same object.
            while (dit != null && reader.Read())
                DbUtils.SqlRead(ref reader, ref dit);
            // The reader is closed so the caller's command can run its next query.
            reader.Close();
            // For example, a code with no row returns false and leaves dit exactly as it was
            // passed in.
            return result;
        }
    }
}
