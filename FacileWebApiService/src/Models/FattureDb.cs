/*
 * Maps one document header of admin.fatture2 and runs its lifecycle on a command supplied by the
 * caller. It covers reads, optionally joined with holder, agent and payment names, as well as
 * numbering and defaults for a new document and every write through Write. Write first rereads the
 * stored row under a lock, compares its update stamp with the caller's, and validates references.
 * It then inserts, updates, changes status or deletes. Moving into or out of a confirmed state
 * calls Generate or UnGenerate, which add or remove warehouse movements, instalments and
 * commissions on that same command. Each step replaces the command's text and parameters, so every
 * reader is closed before the next statement.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;

using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Document header (table admin.fatture2): invoices, delivery notes, orders, quotations and
	/// the other document types, keyed by year, type and number. The rows are FatRowDb.
	/// Stored status: 0 acquired (editable), 1 confirmed (warehouse movements, instalments and
	/// commissions generated), 2 cancelled, 3 order fulfilled, 4 order partly fulfilled.
	/// </summary>
	public partial class FattureDb
	{
		// *******************************   TESTATA DOCUMENTO   ************************
		public int fat_anno { get; set; }
		/// <summary>
		/// Document type, 0 to 15, which Write enforces. It forms the key together with fat_anno
		/// and fat_n_doc. GetRel treats 9, 10, 11 and 14 as supplier documents. Only 7 and 9 are
		/// accepted by DB_CHIUDI and DB_APRI.
		/// </summary>
		public short fat_tipo { get; set; }
		/// <summary>
		/// Stored number, allocated inside the register's range by GetNextNumber.
		/// DbUtils.GetShowedNumDoc gives its shown form, and Write recovers a blank register from
		/// it.
		/// </summary>
		public int fat_n_doc { get; set; }
		/// <summary>
		/// Register chosen by Blank: the caller's, else the startup option, else A. It is trimmed
		/// and upper-cased.
		/// </summary>
		public string fat_registro { get; set; }
		public DateTime fat_d_doc { get; set; }
		public TimeSpan? fat_time { get; set; }
		/// <summary>
		/// Stored status 0 to 4, as listed in the class summary. DB_UPDATE ignores the incoming
		/// value and derives the new one from the stored status and the status argument.
		/// </summary>
		public short fat_status { get; set; }
		/// <summary>
		/// 0 means customer and 1 means supplier. It picks the table fat_inte refers to, both in
		/// JoinQuery and in Write's existence check.
		/// </summary>
		public short fat_rel { get; set; }
		/// <summary>
		/// Holder code. 0 means none, and Write then skips the existence check.
		/// </summary>
		public int fat_inte { get; set; }
		public int fat_dest { get; set; }
		public int fat_cod_lca { get; set; }
		public int fat_cod_car { get; set; }
		/// <summary>
		/// Payment code, checked in Write when not 0.
		/// </summary>
		public int fat_pag { get; set; }
		public int fat_ban { get; set; }
		public int fat_age { get; set; }
		public int fat_cnc { get; set; }
		public double fat_agz_perc { get; set; }
		/// <summary>
		/// Warehouse reason. With 0, confirmation generates no movements.
		/// </summary>
		public int fat_mag { get; set; }
		public int fat_con { get; set; }
		/// <summary>
		/// Section: type 13 takes it from the company options, others from the accounting reason.
		/// If still 0, it comes from the startup options, else 1.
		/// </summary>
		public int fat_sez { get; set; }
		public int fat_cms { get; set; }
		public int fat_cco { get; set; }
		public int fat_listino { get; set; }
		public int fat_iva_cli { get; set; }
		public short fat_tipo_ven { get; set; }
		public short fat_tab_ope { get; set; }
		/// <summary>
		/// When this is 0, Write clears fat_tab_ope.
		/// </summary>
		public int fat_cod_ope { get; set; }
		public int fat_dep_origine { get; set; }
		public int fat_imb { get; set; }
		public int fat_tra { get; set; }
		public int fat_vet_0 { get; set; }
		public int fat_vet_1 { get; set; }
		public DateTime? fat_data_vet_0 { get; set; }
		public DateTime? fat_data_vet_1 { get; set; }
		public TimeSpan fat_ora_vet_0 { get; set; }
		public TimeSpan fat_ora_vet_1 { get; set; }
		public DateTime? fat_data_tras { get; set; }
		public TimeSpan fat_ora_tras { get; set; }
		public string fat_porto_desc { get; set; }
		public string fat_destinazione { get; set; }
		public string fat_annotaz { get; set; }
		public string fat_prot_ord { get; set; }
		public DateTime? fat_d_ord { get; set; }
		public DateTime? fat_d_consegna { get; set; }
		public DateTime? fat_d_diversa { get; set; }
		public string fat_gruppo { get; set; }
		public int fat_rag { get; set; }
		public int fat_cura_0 { get; set; }
		public int fat_cura_1 { get; set; }
		public int fat_cura_2 { get; set; }
		public int fat_colli { get; set; }
		public double fat_peso { get; set; }
		public string fat_peso_mis { get; set; }
		public int fat_recalc_colli { get; set; }
		public int fat_recalc_peso { get; set; }
		public bool fat_recalc_trasp { get; set; }
		public bool fat_recalc_incef { get; set; }
		public bool fat_recalc_varie { get; set; }
		public bool fat_recalc_spese { get; set; }
		public bool fat_recalc_bolli { get; set; }
		public int fat_calc_abbuoni { get; set; }
		public bool fat_sco_iva_esc { get; set; }
		public int fat_scorporo { get; set; }
		/// <summary>
		/// Set to 1 by Blank for types 14 and 15. The XML export turns 1 into TipoDocumento TD04.
		/// </summary>
		public int fat_credito { get; set; }
		public int fat_bolli { get; set; }
		public int fat_spese { get; set; }
		public int fat_imp { get; set; }
		public int fat_tabacchi { get; set; }
		public bool fat_com { get; set; }
		public bool fat_rie { get; set; }
		public bool fat_rel_des { get; set; }
		public bool fat_in_transito { get; set; }
		public bool fat_ord_in_arrivo { get; set; }
		/// <summary>
		/// Gives EsigibilitaIVA S in every exported VAT summary.
		/// </summary>
		public bool fat_split_payment { get; set; }
		public bool fat_ungen_scad { get; set; }
		public bool fat_anno_enasarco_pre { get; set; }
		public bool fat_locked { get; set; }
		public int fat_printed { get; set; }
		public short fat_stato_anomalia { get; set; }
		public int fat_num_pnota { get; set; }
		/// <summary>
		/// Number returned by the hub, stored only after a successful send.
		/// </summary>
		public int fat_num_fe { get; set; }
		/// <summary>
		/// Send time of the e-invoice. While set, ExportToXml refuses to send again unless
		/// force_send is set.
		/// </summary>
		public DateTime? fat_invio_hub_pa { get; set; }
		public int fat_status_pa { get; set; }
		public DateTime? fat_status_dt { get; set; }
		public DateTime? fat_sync_time { get; set; }
		/// <summary>
		/// Concurrency stamp. Write compares it with the stored row before any change, so a caller
		/// must hold the value from its last read.
		/// </summary>
		public DateTime? fat_last_update { get; set; }

		// Totali
		public double fat_sconto { get; set; }
		public float fat_tot_sconto { get; set; }
		public double fat_tot_merce { get; set; }
		public double fat_tot_netto { get; set; }
		public double fat_tot_qta { get; set; }
		public double fat_tot_qevasa { get; set; }
		public double fat_tot_tara { get; set; }
		public int fat_righe { get; set; }
		public double fat_tot_costo { get; set; }
		public double fat_tot_commiss { get; set; }
		public double fat_provvigione { get; set; }
		public double fat_tot_prov_age { get; set; }
		public double fat_tot_prov_cpr { get; set; }
		public double fat_tot_accise { get; set; }
		public double fat_tot_conai { get; set; }
		public double fat_tot_raee { get; set; }
		public double fat_tot_contrassegni { get; set; }
		public double fat_imballo { get; set; }
		public double fat_varie { get; set; }
		public double fat_inc_eff { get; set; }
		public double fat_bolli_eff { get; set; }
		public double fat_bolli_corpo { get; set; }
		public double fat_art15 { get; set; }
		public double fat_abbuoni { get; set; }
		public double fat_anticipo { get; set; }
		public double fat_tot_anticipi { get; set; }
		public double fat_omaggi { get; set; }
		public double fat_cassa { get; set; }
		public double fat_ritenuta_acconto { get; set; }
		public double fat_detrazioni { get; set; }
		public double fat_tot_non_docum { get; set; }
		public double fat_imponibile { get; set; }
		public double fat_totale_imponibile { get; set; }
		public double fat_tot_esente { get; set; }
		public double fat_tot_esclusa { get; set; }
		public double fat_tot_non_imp { get; set; }
		public double fat_tot_iva { get; set; }
		public double fat_tot_fattura { get; set; }
		/// <summary>
		/// When this is zero within two decimals, the XML has no DatiPagamento section.
		/// </summary>
		public double fat_tot_pagare { get; set; }
		public double fat_com_imponibile { get; set; }
		public double fat_com_iva { get; set; }
		public double fat_com_importo { get; set; }
		public double fat_totale_enasarco { get; set; }

		// Castelletto IVA (4 aliquote)
		public int fat_cod_iva_0 { get; set; }
		public int fat_cod_iva_1 { get; set; }
		public int fat_cod_iva_2 { get; set; }
		public int fat_cod_iva_3 { get; set; }
		public string fat_desc_iva_0 { get; set; }
		public string fat_desc_iva_1 { get; set; }
		public string fat_desc_iva_2 { get; set; }
		public string fat_desc_iva_3 { get; set; }
		public int fat_tipo_iva_0 { get; set; }
		public int fat_tipo_iva_1 { get; set; }
		public int fat_tipo_iva_2 { get; set; }
		public int fat_tipo_iva_3 { get; set; }
		public double fat_aliquota_0 { get; set; }
		public double fat_aliquota_1 { get; set; }
		public double fat_aliquota_2 { get; set; }
		public double fat_aliquota_3 { get; set; }
		public double fat_imponibile_0 { get; set; }
		public double fat_imponibile_1 { get; set; }
		public double fat_imponibile_2 { get; set; }
		public double fat_imponibile_3 { get; set; }
		public double fat_importo_0 { get; set; }
		public double fat_importo_1 { get; set; }
		public double fat_importo_2 { get; set; }
		public double fat_importo_3 { get; set; }
		public double fat_importo_iva_0 { get; set; }
		public double fat_importo_iva_1 { get; set; }
		public double fat_importo_iva_2 { get; set; }
		public double fat_importo_iva_3 { get; set; }
		public float fat_dec_iva_0 { get; set; }
		public float fat_dec_iva_1 { get; set; }
		public float fat_dec_iva_2 { get; set; }
		public float fat_dec_iva_3 { get; set; }
		/// <summary>
		/// Added to the matching fat_importo_n to form the exported taxable amount.
		/// </summary>
		public double fat_ripartizione_0 { get; set; }
		public double fat_ripartizione_1 { get; set; }
		public double fat_ripartizione_2 { get; set; }
		public double fat_ripartizione_3 { get; set; }
		public double fat_aliquota_cas_0 { get; set; }
		public double fat_aliquota_cas_1 { get; set; }
		public double fat_aliquota_cas_2 { get; set; }
		public double fat_aliquota_cas_3 { get; set; }
		public double fat_importo_cas_0 { get; set; }
		public double fat_importo_cas_1 { get; set; }
		public double fat_importo_cas_2 { get; set; }
		public double fat_importo_cas_3 { get; set; }
		public double fat_aliquota_rit_0 { get; set; }
		public double fat_aliquota_rit_1 { get; set; }
		public double fat_aliquota_rit_2 { get; set; }
		public double fat_aliquota_rit_3 { get; set; }
		public float fat_perc_rit_0 { get; set; }
		public float fat_perc_rit_1 { get; set; }
		public float fat_perc_rit_2 { get; set; }
		public float fat_perc_rit_3 { get; set; }
		public double fat_importo_rit_0 { get; set; }
		public double fat_importo_rit_1 { get; set; }
		public double fat_importo_rit_2 { get; set; }
		public double fat_importo_rit_3 { get; set; }
		public double fat_aliquota_enasarco_0 { get; set; }
		public double fat_aliquota_enasarco_1 { get; set; }
		public double fat_aliquota_enasarco_2 { get; set; }
		public double fat_aliquota_enasarco_3 { get; set; }
		public double fat_importo_enasarco_0 { get; set; }
		public double fat_importo_enasarco_1 { get; set; }
		public double fat_importo_enasarco_2 { get; set; }
		public double fat_importo_enasarco_3 { get; set; }

		// Scadenze (12 rate)
		public DateTime? fat_sca_0 { get; set; }
		public DateTime? fat_sca_1 { get; set; }
		public DateTime? fat_sca_2 { get; set; }
		public DateTime? fat_sca_3 { get; set; }
		public DateTime? fat_sca_4 { get; set; }
		public DateTime? fat_sca_5 { get; set; }
		public DateTime? fat_sca_6 { get; set; }
		public DateTime? fat_sca_7 { get; set; }
		public DateTime? fat_sca_8 { get; set; }
		public DateTime? fat_sca_9 { get; set; }
		public DateTime? fat_sca_10 { get; set; }
		public DateTime? fat_sca_11 { get; set; }
		public double fat_sca_imp_0 { get; set; }
		public double fat_sca_imp_1 { get; set; }
		public double fat_sca_imp_2 { get; set; }
		public double fat_sca_imp_3 { get; set; }
		public double fat_sca_imp_4 { get; set; }
		public double fat_sca_imp_5 { get; set; }
		public double fat_sca_imp_6 { get; set; }
		public double fat_sca_imp_7 { get; set; }
		public double fat_sca_imp_8 { get; set; }
		public double fat_sca_imp_9 { get; set; }
		public double fat_sca_imp_10 { get; set; }
		public double fat_sca_imp_11 { get; set; }

		// Campi di join (intestatario, agente, pagamento)
		public string cli_desc { get; set; }
		public string cli_email { get; set; }
		/// <summary>
		/// Customer value only: for a supplier holder JoinQuery returns an empty string. Like all
		/// join fields, it is filled only by joined reads and never written.
		/// </summary>
		public string inte_cod_ipa { get; set; }
		public string inte_cod_fae { get; set; }
		public string inte_pec { get; set; }
		public string inte_naz_doc { get; set; }
		public string age_desc { get; set; }
		public string pag_desc { get; set; }

		// Campi di calcolo (non su database): imponibile ivato per aliquota negli scorpori
		public double des_imponibile_ivato_0 { get; set; }
		public double des_imponibile_ivato_1 { get; set; }
		public double des_imponibile_ivato_2 { get; set; }
		public double des_imponibile_ivato_3 { get; set; }

		/// <summary>
		/// The four VAT slots of the header (fat_*_0 .. fat_*_3).
		/// </summary>
		public enum FatIvaFieldsEnum
		{
			IVA_0 = 0,
			IVA_1 = 1,
			IVA_2 = 2,
			IVA_3 = 3
		}

		/// <summary>
		/// Every new instance passes through DbUtils.Initialize, the same reset Search and Blank
		/// apply. this is copied first because a class's this cannot be passed by ref.
		/// </summary>
		public FattureDb()
		{
			FattureDb self = this;
			DbUtils.Initialize(ref self);
		}


		// *******************************   CODA   **************************************
		static readonly List<string> ExcludeFields =
			new List<string>
			{
				"cli_desc", "cli_email", "inte_cod_ipa", "inte_cod_fae", "inte_pec", "inte_naz_doc", "age_desc", "pag_desc",
				"des_imponibile_ivato_0", "des_imponibile_ivato_1", "des_imponibile_ivato_2", "des_imponibile_ivato_3"
			};

		/// <summary>
		/// Holder columns come from clienti1 when fat_rel is 0 and from fornito1 otherwise. Each
		/// LEFT JOIN carries its own fat_rel condition, so a missing holder, agent or payment
		/// leaves nulls instead of dropping the header.
		/// </summary>
		static readonly string JoinQuery =
			@"
			SELECT fatture2.*,
			CASE WHEN fat_rel = 0 THEN clienti1.cli_desc ELSE fornito1.for_desc END AS cli_desc,
			CASE WHEN fat_rel = 0 THEN clienti1.cli_email ELSE fornito1.for_email END AS cli_email,
			CASE WHEN fat_rel = 0 THEN clienti1.cli_cod_ipa ELSE '' END AS inte_cod_ipa,
			CASE WHEN fat_rel = 0 THEN clienti1.cli_cod_destinatario ELSE '' END AS inte_cod_fae,
			CASE WHEN fat_rel = 0 THEN clienti1.cli_pec ELSE fornito1.for_pec END AS inte_pec,
			CASE WHEN fat_rel = 0 THEN clienti1.cli_naz_doc ELSE fornito1.for_naz_doc END AS inte_naz_doc,
			agenti1.age_desc, pagament.pag_desc
			FROM admin.fatture2
			LEFT JOIN admin.clienti1 ON (fat_rel = 0 AND fat_inte = cli_codice)
			LEFT JOIN admin.fornito1 ON (fat_rel = 1 AND fat_inte = for_codice)
			LEFT JOIN admin.agenti1 ON (fat_age = age_codice)
			LEFT JOIN admin.pagament ON (fat_pag = pag_codice)
			";

		public static string GetJoinQuery()
		{
			return JoinQuery;
		}

		/// <summary>
		/// Returns the shared static list itself, not a copy.
		/// </summary>
		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}

		public static string GetTableName()
		{
			return "admin.fatture2";
		}

		/// <summary>
		/// Reads one header by year, type and number into fat. With a null fat only the existence
		/// is tested. With a null cmd a connection of its own is opened. joined adds the holder,
		/// agent and payment descriptions; writeLock locks the plain row for the caller's
		/// transaction.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int anno, short tipo, int numdoc, ref FattureDb fat, bool joined = false, bool writeLock = false)
		{
			// Without a command, a connection is opened for this one read and closed afterwards.
			// Any lock is held only on that connection.
			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand tempCmd = new OdbcCommand() { Connection = conn };
					bool result = Search(ref tempCmd, anno, tipo, numdoc, ref fat, joined, writeLock);
					conn.Close();
					return result;
				}
			}

			// Initialized first, so a failed search leaves fat reset rather than holding older
			// values.
			if (fat != null)
				DbUtils.Initialize(ref fat);

			string sql;
			if (joined)
				sql = JoinQuery + " WHERE fat_anno = ? AND fat_tipo = ? AND fat_n_doc = ?";
			else
				sql = "SELECT * FROM admin.fatture2 WHERE fat_anno = ? AND fat_tipo = ? AND fat_n_doc = ?";

			// Only the plain query can be locked; a joined read never is.
			if (writeLock && !joined)
				sql += DbUtils.GetSearchLockString();

			cmd.CommandText = DbUtils.QueryAdapt(sql);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
			cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;
			cmd.Parameters.Add("@numdoc", OdbcType.Int).Value = numdoc;

			bool found;
			using (OdbcDataReader reader = cmd.ExecuteReader())
			{
				// Copied because a using variable is read-only and cannot be passed by ref.
				OdbcDataReader rd = reader;
				found = rd.Read();
				// Only the first row is read. Plain reads skip the join-only names, which the
				// plain table lacks; joined reads fill them too.
				if (found && fat != null)
				{
					if (joined)
						DbUtils.SqlRead(ref rd, ref fat);
					else
						DbUtils.SqlRead(ref rd, ref fat, ExcludeFields);
				}
			}
			return found;
		}

		/// <summary>
		/// Reads the stored header back so that the values set by the database are returned.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref FattureDb fat, bool joined)
		{
			// Throws DeletedErr when the row is no longer there.
			if (!Search(ref cmd, fat.fat_anno, fat.fat_tipo, fat.fat_n_doc, ref fat, joined))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
		}

		/// <summary>
		/// Relation of a document type: 1 (supplier) for supplier orders, self-invoices, supplier
		/// delivery notes and anomaly reports, 0 (customer) otherwise.
		/// </summary>
		private static short GetRel(short tipo)
		{
			switch (tipo)
			{
				case 9:
				case 10:
				case 11:
				case 14:
					return 1;
				default:
					return 0;
			}
		}

		/// <summary>
		/// Next free number of the register for year and type: the highest number inside the
		/// register's range plus one, or the first number of the range.
		/// </summary>
		public static int GetNextNumber(ref OdbcCommand cmd, int anno, short tipo, string registro)
		{
			// MAX is limited to the register's range, so registers of the same year and type
			// number independently. For example, with a range of 1000 to 1999 and 1004 stored, the
			// result is 1005.
			cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(fat_n_doc), 0) AS num FROM admin.fatture2 WHERE fat_anno = ? AND fat_tipo = ? AND fat_n_doc BETWEEN ? AND ?");
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
			cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;
			cmd.Parameters.Add("@min", OdbcType.Int).Value = DbUtils.GetFirstRegNumber(registro);
			cmd.Parameters.Add("@max", OdbcType.Int).Value = DbUtils.GetLastRegNumber(registro);
			int num = Convert.ToInt32(cmd.ExecuteScalar());
			// An empty range gives GetFirstRegNumber + 1. For example, a first number of 0 yields
			// 1.
			if (num == 0)
				return 1 + DbUtils.GetFirstRegNumber(registro);
			return num + 1;
		}

		/// <summary>
		/// Resets fat to a new header of the given type: year (anno, else the year already in fat,
		/// else the company year), register (the one in fat, else the configured one, else A), the
		/// next free number, today's date, and the company defaults for the type's reasons.
		/// </summary>
		public static void Blank(ref OdbcCommand cmd, ref FattureDb fat, short tipo, int anno = 0)
		{
			// Same pattern as Search: a temporary connection when no command is given.
			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand tempCmd = new OdbcCommand() { Connection = conn };
					Blank(ref tempCmd, ref fat, tipo, anno);
					conn.Close();
					return;
				}
			}

			if (fat == null)
				fat = new FattureDb();

			DitteDb dit = DbUtils.GetImpoOptions();
			// Year and register are taken before DbUtils.Initialize runs, so the caller's values
			// are kept.
			if (anno == 0)
				anno = fat.fat_anno != 0 ? fat.fat_anno : dit.dit_anno;
			string registro = fat.fat_registro?.Trim().ToUpper();
			if (string.IsNullOrWhiteSpace(registro))
				registro = DbUtils.GetStartupOptions().Registro?.Trim().ToUpper();
			if (string.IsNullOrWhiteSpace(registro))
				registro = "A";

			DbUtils.Initialize(ref fat);
			DateTime now = DateTime.Now;
			fat.fat_anno = anno;
			fat.fat_tipo = tipo;
			fat.fat_registro = registro;
			fat.fat_rel = GetRel(tipo);
			// Today for the current year, else the last day of anno. For example, a blank for the
			// previous year is dated 31 December of that year.
			fat.fat_d_doc = anno == now.Year ? now.Date : new DateTime(anno, 12, 31);
			// The time is kept to whole seconds.
			fat.fat_time = new TimeSpan(now.Hour, now.Minute, now.Second);
			fat.fat_d_diversa = fat.fat_d_doc;
			fat.fat_listino = dit.dit_listino;
			fat.fat_cura_2 = 1;
			fat.fat_rel_des = true;
			fat.fat_recalc_colli = 1;
			fat.fat_recalc_peso = 1;
			fat.fat_recalc_trasp = true;
			fat.fat_recalc_incef = true;
			fat.fat_recalc_varie = true;
			fat.fat_recalc_spese = true;
			fat.fat_recalc_bolli = true;
			if (dit.dit_anno >= 2002)
				fat.fat_calc_abbuoni = 1;
			// Types 5 and 9 keep the initialized value.
			if (tipo != 5 && tipo != 9)
				fat.fat_sco_iva_esc = dit.dit_sco_iva_esc;

			// Reason codes by type, where 0 means none. Types 6, 8, 11 and 15 get neither kind. 7
			// and 9 get only a warehouse reason, and 10, 12 and 14 only an accounting one.
			int mag = 0;
			int con = 0;
			switch (tipo)
			{
				case 0:
				case 1:
				case 2:
				case 3:
				case 4:
					mag = dit.dit_mag_vendite;
					con = dit.dit_con_vendite;
					break;
				case 5:
					mag = dit.dit_mag_vendite;
					con = dit.dit_con_ricevute;
					break;
				case 6:
					fat.fat_rag = 1;
					fat.fat_scorporo = dit.dit_iva_inc;
					break;
				case 7:
					mag = dit.dit_mag_ven_no;
					break;
				case 9:
					mag = dit.dit_mag_ord_for;
					fat.fat_rag = dit.dit_ofo_frazionabili ? 1 : 0;
					fat.fat_ord_in_arrivo = true;
					break;
				case 10:
					con = dit.dit_con_autofat;
					break;
				case 12:
					con = dit.dit_con_vendite;
					break;
				case 13:
					mag = dit.dit_mov_fpf ? dit.dit_mag_ven_no : dit.dit_mag_vendite;
					con = dit.dit_con_vendite;
					fat.fat_sez = dit.dit_sez_pro_forma;
					break;
				case 14:
					con = dit.dit_con_anomalie;
					fat.fat_credito = 1;
					break;
				case 15:
					fat.fat_credito = 1;
					break;
			}

			CauMagaDb cau = new CauMagaDb();
			// A reason is copied only if it exists. An unknown configured code leaves fat_mag or
			// fat_con at 0.
			if (mag != 0 && CauMagaDb.Search(ref cmd, mag, ref cau))
			{
				fat.fat_mag = cau.cau_codice;
				fat.fat_in_transito = cau.cau_in_transito;
			}
			CauContDb cac = new CauContDb();
			if (con != 0 && CauContDb.Search(ref cmd, con, ref cac))
			{
				fat.fat_con = cac.cac_codice;
				// The accounting reason's section applies only if type 13 has not set one already.
				if (fat.fat_sez == 0)
					fat.fat_sez = cac.cac_sez;
			}
			if (fat.fat_sez == 0)
				fat.fat_sez = DbUtils.GetStartupOptions().Sezione != 0 ? DbUtils.GetStartupOptions().Sezione : 1;

			// Numbering runs last, on the final year and register. The number is only computed
			// here; if another insert takes it first, Write's insert throws DuplicateErr.
			fat.fat_n_doc = GetNextNumber(ref cmd, fat.fat_anno, tipo, registro);
		}

		/// <summary>
		/// Status an order should have from its rows: 3 when every row is fulfilled (qevasa >=
		/// qta), 4 when some row is partly fulfilled, 1 otherwise.
		/// </summary>
		public static short CheckOrderStatus(ref OdbcCommand cmd, FattureDb fat)
		{
			// For example, rows (qta 5, evasa 5) and (qta 3, evasa 0) give 4, and both fully
			// served give 3. A document with no rows, or no quantity served, gives 1. An evasa
			// above qta counts as fulfilled.
			bool evasoTotale = true;
			bool evasoParziale = false;
			bool righe = false;
			cmd.CommandText = DbUtils.QueryAdapt("SELECT rig_qta, rig_qevasa FROM admin.fatrow2 WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ?");
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = fat.fat_anno;
			cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = fat.fat_tipo;
			cmd.Parameters.Add("@num", OdbcType.Int).Value = fat.fat_n_doc;
			using (OdbcDataReader reader = cmd.ExecuteReader())
			{
				while (reader.Read())
				{
					righe = true;
					// Null quantities count as 0.
					double qta = reader.IsDBNull(0) ? 0 : Convert.ToDouble(reader.GetValue(0));
					double qevasa = reader.IsDBNull(1) ? 0 : Convert.ToDouble(reader.GetValue(1));
					if (qevasa > 0.0)
						evasoParziale = true;
					if (qta > qevasa)
						evasoTotale = false;
				}
			}
			if (righe && evasoTotale)
				return 3;
			if (evasoParziale)
				return 4;
			return 1;
		}

		/// <summary>
		/// Single entry point for header changes; every branch runs on the caller's command.
		/// DB_INSERT / DB_ADD / DB_BULK_INS insert the header (a taken number throws DuplicateErr).
		/// DB_UPDATE writes the header and moves the status by the code in status: 0 keeps it,
		/// 1 confirms (generates movements, instalments and commissions), 2 steps back (a confirmed
		/// document becomes cancelled, a cancelled or fulfilled one acquired again), 3 and 4 mark
		/// an order fulfilled or partly fulfilled. DB_REWRITE stores the header with fat_status set
		/// to status. DB_CHIUDI closes an order (status 3), DB_APRI reopens it (4 when partly
		/// fulfilled, else 1). DB_DELETE / DB_CLEAR remove the document with its rows.
		/// </summary>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref FattureDb fat, ref short status, bool joined = false)
		{
			// Trimmed first, so the checks below see trimmed values.
			DbUtils.Trim(ref fat);

			// A missing year falls back to the company year before the key is used.
			if (fat.fat_anno == 0)
				fat.fat_anno = DbUtils.GetImpoOptions().dit_anno;

			if (fat.fat_cod_ope == 0)
				fat.fat_tab_ope = 0;

			// A blank register is recovered from the stored number.
			if (string.IsNullOrWhiteSpace(fat.fat_registro))
				fat.fat_registro = DbUtils.GetRegistroFromStoredNumDoc(fat.fat_n_doc);

			// Stored header. Only the lock read below fills it, and the status and delete branches
			// use it in place of the caller's copy.
			FattureDb corr = new FattureDb();

			// Concurrency check: the stored header is read under a write lock and its last-update
			// stamp must equal the one the caller loaded.
			switch (msg)
			{
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
				case DbMessage.DB_REWRITE:
				case DbMessage.DB_CHIUDI:
				case DbMessage.DB_APRI:
					if (!Search(ref cmd, fat.fat_anno, fat.fat_tipo, fat.fat_n_doc, ref corr, false, true))
						throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
					if (corr.fat_last_update != fat.fat_last_update)
						throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
					break;
			}

			// Holder and payment must exist; code 0 means none.
			switch (msg)
			{
				case DbMessage.DB_INSERT:
				case DbMessage.DB_ADD:
				case DbMessage.DB_BULK_INS:
				case DbMessage.DB_UPDATE:
					// Types outside 0 to 15 are rejected on insert and update.
					if (fat.fat_tipo < 0 || fat.fat_tipo > 15)
						throw new RsaException(RsaException.InvalidTipoDocMsg, RsaException.InvalidTipoDocErr);
					if (fat.fat_inte != 0)
					{
						if (fat.fat_rel == 0)
						{
							ClientiDb cli = null;
							if (!ClientiDb.Search(ref cmd, fat.fat_inte, ref cli))
								throw new RsaException(RsaException.ClientiMsg + $" Cod. {fat.fat_inte}", RsaException.ClientiErr);
						}
						else
						{
							FornitoriDb forn = null;
							if (!FornitoriDb.Search(ref cmd, fat.fat_inte, ref forn))
								throw new RsaException(RsaException.FornitoriMsg + $" Cod. {fat.fat_inte}", RsaException.FornitoriErr);
						}
					}
					if (fat.fat_pag != 0)
					{
						PagamentiDb pag = null;
						if (!PagamentiDb.Search(ref cmd, fat.fat_pag, ref pag))
							throw new RsaException(RsaException.PagamentiMsg, RsaException.PagamentiErr);
					}
					break;
			}

			switch (msg)
			{
				case DbMessage.DB_INSERT:
				case DbMessage.DB_ADD:
				case DbMessage.DB_BULK_INS:
					try
					{
						// DB_ADD and DB_BULK_INS build the same INSERT as DB_INSERT, leaving out
						// the join-only fields.
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref fat, GetTableName(), null, ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException ex)
					{
						// Only a duplicate-key failure is translated; other ODBC errors propagate
						// unchanged.
						if (DbUtils.IsDupKeyErr(ex))
							throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
						throw;
					}
					// Reloaded so the caller gets the values set by the database, including the
					// new update stamp.
					Reload(ref cmd, ref fat, joined);
					break;

				case DbMessage.DB_UPDATE:
					// The incoming status is ignored, and the transition starts from the stored
					// one. A status of 0, or any code not handled below, keeps it.
					fat.fat_status = corr.fat_status;
					// For example, stored 1 with status 2 removes the generation and gives 2.
					// Stored 2 with status 2 gives 0, and stored 0 with status 1 generates and
					// gives 1.
					switch (status)
					{
						case 1:
							// Conferma: a document already confirmed is generated again.
							if (corr.fat_status == 1 || corr.fat_status == 3 || corr.fat_status == 4)
								UnGenerate(ref cmd, corr);
							// Old data is removed through the stored header, and new data is
							// generated from the values about to be written.
							Generate(ref cmd, ref fat);
							fat.fat_status = 1;
							break;
						case 2:
							// Annulla: one step back.
							if (corr.fat_status == 1)
							{
								UnGenerate(ref cmd, corr);
								fat.fat_status = 2;
							}
							else if (corr.fat_status == 3 || corr.fat_status == 4)
							{
								UnGenerate(ref cmd, corr);
								fat.fat_status = 0;
							}
							else
							{
								fat.fat_status = 0;
							}
							break;
						case 3:
						case 4:
							// From 0 or 2 the document is generated first. From 1, 3 or 4 the
							// existing generation stays.
							if (corr.fat_status == 0 || corr.fat_status == 2)
								Generate(ref cmd, ref fat);
							fat.fat_status = status;
							break;
					}
					// Update reloads the header, returning the new stamp.
					Update(ref cmd, ref fat, joined);
					break;

				case DbMessage.DB_REWRITE:
					// Nothing is generated or removed; the status is stored as given.
					fat.fat_status = status;
					Update(ref cmd, ref fat, joined);
					break;

				case DbMessage.DB_CHIUDI:
					if (fat.fat_tipo != 7 && fat.fat_tipo != 9)
						throw new RsaException(RsaException.InvalidTipoDocMsg, RsaException.InvalidTipoDocErr);
					fat.fat_status = 3;
					Update(ref cmd, ref fat, joined);
					break;

				case DbMessage.DB_APRI:
					if (fat.fat_tipo != 7 && fat.fat_tipo != 9)
						throw new RsaException(RsaException.InvalidTipoDocMsg, RsaException.InvalidTipoDocErr);
					// Any result other than 1 gives 4. A reopened order is therefore 4 whenever
					// CheckOrderStatus finds any fulfilment, even a full one.
					fat.fat_status = CheckOrderStatus(ref cmd, fat) == 1 ? (short)1 : (short)4;
					Update(ref cmd, ref fat, joined);
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// Generated data is removed before the document itself is deleted.
					if (corr.fat_status == 1 || corr.fat_status == 3 || corr.fat_status == 4)
						UnGenerate(ref cmd, corr);

					FatSerialDb.RemoveSerialFat(ref cmd, corr);

					// Dependent tables go first and the header last. All four are deleted by the
					// same year, type and number.
					foreach (string table in new[] { "admin.fatinteg WHERE itg_anno = ? AND itg_tipo = ? AND itg_n_doc = ?",
													 "admin.prelebox WHERE prl_anno = ? AND prl_tipo = ? AND prl_n_doc = ?",
													 "admin.fatrow2 WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ?",
													 "admin.fatture2 WHERE fat_anno = ? AND fat_tipo = ? AND fat_n_doc = ?" })
					{
						cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM " + table);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = corr.fat_anno;
						cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = corr.fat_tipo;
						cmd.Parameters.Add("@numdoc", OdbcType.Int).Value = corr.fat_n_doc;
						cmd.ExecuteNonQuery();
					}
					break;

				// Any other message is refused.
				default:
					throw new RsaException(RsaException.MethodNotAllowedMsg, RsaException.InvalidDocStatusErr);
			}
		}

		private static void Update(ref OdbcCommand cmd, ref FattureDb fat, bool joined)
		{
			// The key parameters are appended after those built by SqlCommand. This follows the
			// WHERE placeholders, because ODBC binds ? by position.
			cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref fat, GetTableName(), "WHERE fat_anno = ? AND fat_tipo = ? AND fat_n_doc = ?", ExcludeFields);
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = fat.fat_anno;
			cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = fat.fat_tipo;
			cmd.Parameters.Add("@numdoc", OdbcType.Int).Value = fat.fat_n_doc;
			cmd.ExecuteNonQuery();
			Reload(ref cmd, ref fat, joined);
		}

		/// <summary>
		/// Confirmation of the document: a warehouse movement for each article row (with the
		/// document's warehouse reason), then instalments and agent commissions.
		/// </summary>
		private static void Generate(ref OdbcCommand cmd, ref FattureDb fat)
		{
			// Movements come first, then instalments, then commissions, all on the same command.
			GenMovimenti(ref cmd, fat);
			ScadenzeDb.GenScadenze(ref cmd, ref fat);
			ProvvigioniDb.GenProvvigione(ref cmd, fat);
		}

		/// <summary>
		/// Undoes the confirmation: movements, unpaid instalments and commissions of the stored
		/// document are removed.
		/// </summary>
		private static void UnGenerate(ref OdbcCommand cmd, FattureDb corr)
		{
			UnGenMovimenti(ref cmd, corr);
			ScadenzeDb.UnGenScadenze(ref cmd, corr);
			ProvvigioniDb.UnGenProvvigione(ref cmd, corr);
		}

		private static void GenMovimenti(ref OdbcCommand cmd, FattureDb fat)
		{
			// With no warehouse reason there is nothing to move.
			if (fat.fat_mag == 0)
				return;

			CauMagaDb cau = new CauMagaDb();
			if (!CauMagaDb.Search(ref cmd, fat.fat_mag, ref cau))
				throw new RsaException(RsaException.CaumagaMsg, RsaException.CaumagaErr);

			List<FatRowDb> rows = ReadRows(ref cmd, fat);

			// Serials continue from the highest of the year, and each movement takes the next one.
			// For example, 120 stored gives 121, 122 and so on.
			cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(mov_serial), 0) FROM admin.movimen2 WHERE mov_anno = ?");
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = fat.fat_anno;
			int serial = Convert.ToInt32(cmd.ExecuteScalar());

			// numRow counts skipped rows too, so mov_row is the row's position in the document.
			int numRow = 0;
			foreach (FatRowDb rig in rows)
			{
				numRow++;
				// Rows without article or depot, rows marked rig_unmove, and rows with zero
				// quantity make no movement.
				if (string.IsNullOrWhiteSpace(rig.rig_art) || rig.rig_dep == 0 || rig.rig_unmove != 0 || rig.rig_qta.TestIfZero())
					continue;

				MovimentiDb mov = new MovimentiDb();
				mov.mov_anno = fat.fat_anno;
				mov.mov_serial = ++serial;
				mov.mov_tip_doc = fat.fat_tipo;
				mov.mov_cod_doc = fat.fat_n_doc;
				mov.mov_row = numRow;
				mov.mov_data = fat.fat_d_doc;
				mov.mov_d_doc = fat.fat_d_doc;
				mov.mov_n_doc = DbUtils.GetShowedNumDoc(fat.fat_n_doc) + "/" + fat.fat_registro;
				if (fat.fat_time.HasValue)
					mov.mov_time = fat.fat_time.Value;
				mov.mov_rel = fat.fat_rel;
				mov.mov_cli_for = fat.fat_inte;
				mov.mov_dst = fat.fat_dest;
				mov.mov_age = fat.fat_age;
				mov.mov_cau = fat.fat_mag;
				mov.mov_sez = fat.fat_sez;
				mov.mov_pag = fat.fat_pag;
				mov.mov_tipo_ven = fat.fat_tipo_ven;
				mov.mov_tab_ope = fat.fat_tab_ope;
				mov.mov_cod_ope = fat.fat_cod_ope;
				// Row values win over the header's when not 0.
				mov.mov_cms = rig.rig_cms != 0 ? rig.rig_cms : fat.fat_cms;
				mov.mov_cco = rig.rig_cco != 0 ? rig.rig_cco : fat.fat_cco;
				mov.mov_dep = rig.rig_dep;
				mov.mov_codice = rig.rig_art;
				mov.mov_mis = rig.rig_mis;
				mov.mov_iva = rig.rig_iva;
				mov.mov_quantita = rig.rig_qta;
				// Combined coefficient, the same product the XML export uses for quantities.
				mov.mov_coef_mol = (rig.rig_coef_mol.TestIfZero() ? 1.0 : rig.rig_coef_mol) * (rig.rig_coef_mol2.TestIfZero() ? 1.0 : rig.rig_coef_mol2);
				mov.mov_prezzo = rig.rig_prezzo;
				mov.mov_sco1 = rig.rig_sconto1;
				mov.mov_sco2 = (float)rig.rig_sconto2;
				mov.mov_sco3 = (float)rig.rig_sconto3;
				mov.mov_sco4 = rig.rig_sconto4;
				mov.mov_sco5 = rig.rig_sconto5;
				mov.mov_sco6 = rig.rig_sconto6;
				mov.mov_sco7 = rig.rig_sconto7;
				mov.mov_sco = fat.fat_sconto;
				mov.mov_colli = rig.rig_colli;
				mov.mov_tara = rig.rig_tara;
				mov.mov_tara_recalc = rig.rig_tara_recalc;
				mov.mov_tara_altre = rig.rig_tara_altre;
				mov.mov_tara_imballo = rig.rig_tara_imballo;
				mov.mov_gest_lotto = rig.rig_gest_lotto;
				mov.mov_lotto = rig.rig_lotto;
				mov.mov_sscc = rig.rig_sscc;
				mov.mov_gtin = rig.rig_gtin;
				mov.mov_scadenza = rig.rig_scadenza;
				mov.mov_prezfor = rig.rig_prezfor;
				mov.mov_accise = rig.rig_accise;
				mov.mov_contrassegni = rig.rig_contrassegni;
				mov.mov_raee = rig.rig_raee;
				mov.mov_conai = rig.rig_conai;
				mov.mov_storico = 1;
				mov.mov_note = rig.rig_newdes;

				// Serials are attached only when the reason manages them and the row has some.
				SerialParam sep = null;
				if (cau.cau_gest_seriali != 0)
				{
					List<SerialEdit> serials = new List<SerialEdit>();
					FatSerialDb.ReadSerialFat(ref cmd, rig, ref serials);
					if (serials.Count > 0)
					{
						sep = new SerialParam();
						sep.sheet = 0;
						sep.row = 0;
						sep.gest = cau.cau_gest_seriali;
						sep.qta = mov.mov_quantita;
						sep.arr_ser = serials;
					}
				}

				// Recalc runs before insert so the movement is stored with its computed fields.
				MovimentiDb.Recalc(ref mov, false);
				MovimentiDb.Write(ref cmd, DbMessage.DB_INSERT, ref mov, ref sep);
			}
		}

		/// <summary>
		/// The rows of the document, in insertion order.
		/// </summary>
		private static List<FatRowDb> ReadRows(ref OdbcCommand cmd, FattureDb fat)
		{
			List<FatRowDb> rows = new List<FatRowDb>();
			// Rows come in insertion date and time order.
			cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.fatrow2 WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? ORDER BY rig_anno, rig_tipo, rig_n_doc, rig_d_ins, rig_t_ins");
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = fat.fat_anno;
			cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = fat.fat_tipo;
			cmd.Parameters.Add("@numdoc", OdbcType.Int).Value = fat.fat_n_doc;
			// The reader is closed before return so the same command can run the next statement.
			OdbcDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				FatRowDb rig = new FatRowDb();
				DbUtils.SqlRead(ref reader, ref rig, FatRowDb.GetJoinExcludeFields());
				rows.Add(rig);
			}
			reader.Close();
			return rows;
		}

		private static void UnGenMovimenti(ref OdbcCommand cmd, FattureDb fat)
		{
			List<MovimentiDb> movs = new List<MovimentiDb>();
			// Movements are read in serial order.
			cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.movimen2 WHERE mov_anno = ? AND mov_tip_doc = ? AND mov_cod_doc = ? ORDER BY mov_anno, mov_serial");
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = fat.fat_anno;
			cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = fat.fat_tipo;
			cmd.Parameters.Add("@numdoc", OdbcType.Int).Value = fat.fat_n_doc;
			OdbcDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				MovimentiDb mov = new MovimentiDb();
				DbUtils.SqlRead(ref reader, ref mov, MovimentiDb.GetJoinExcludeFields());
				movs.Add(mov);
			}
			// All movements are read before any delete, because the command cannot issue DB_CLEAR
			// while its reader is still open.
			reader.Close();

			foreach (MovimentiDb m in movs)
			{
				MovimentiDb mov = m;
				SerialParam sep = null;
				MovimentiDb.Write(ref cmd, DbMessage.DB_CLEAR, ref mov, ref sep);
			}
		}
	}
}
