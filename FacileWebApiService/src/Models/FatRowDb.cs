/*
 * Reads, prices, validates and stores the lines of a document in admin.fatrow2, together with
 * display-only extras such as descriptions, list prices, stock and recent sale prices. Each line
 * is addressed by year, type, document number, insert date and insert time. Blank gives a line its
 * defaults, SetupRow fills it from an article, and SetupRow then calls SetupPrice, which applies
 * several price sources in a fixed order so that later ones override earlier ones. Write checks
 * and persists the line according to a DbMessage, and after every insert or update it reloads the
 * line through Search. Search, SetupPrice, SetupRow, UltimeVendite and both Blank overloads open
 * their own connection when given a null command and rerun themselves on it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Text;

using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// One document line plus extra fields used for display. Every field from dep_desc onward
	/// appears in ExcludeFields, so plain reads of admin.fatrow2 and the generated INSERT and
	/// UPDATE statements skip those fields.
	/// </summary>
	public class FatRowDb : ICloneable
	{
		// *******************************   RIGHE DOCUMENTO   ************************
		public short rig_tipo { get; set; }
		/// <summary>
		/// rig_anno, rig_tipo, rig_n_doc, rig_d_ins and rig_t_ins together form the key that every
		/// WHERE clause in this class uses to address one line.
		/// </summary>
		public int rig_n_doc { get; set; }
		public int rig_dep { get; set; }
		public int rig_iva { get; set; }
		public int rig_mis { get; set; }
		public int rig_colli { get; set; }
		/// <summary>
		/// Zero means SetupPrice still divides the price by the article's VAT rate when dit_iva_inc
		/// is set. Rows with rig_tipo 9 and rows in documents of type 10 have it forced to 0.
		/// </summary>
		public int rig_iva_inclusa { get; set; }
		/// <summary>
		/// This and rig_coef_mol2 are quantity multipliers. SetupRow and Write replace 0 with 1,
		/// and a DB_STORNA multiplies the reversed quantity by both.
		/// </summary>
		public double rig_coef_mol { get; set; }
		public double rig_qta { get; set; }
		public double rig_prezzo { get; set; }
		public double rig_sconto1 { get; set; }
		public double rig_sconto2 { get; set; }
		public double rig_sconto3 { get; set; }
		public double rig_peso { get; set; }
		public double rig_tot_sconto { get; set; }
		public double rig_importo { get; set; }
		public double rig_tot_peso { get; set; }
		public double rig_ultpracq { get; set; }
		public int rig_listino { get; set; }
		/// <summary>
		/// Write sets this to 9 for every message except DB_REWRITE and DB_INS.
		/// </summary>
		public short rig_righe { get; set; }
		/// <summary>
		/// When non-zero, SetupRow takes the multiplier and the unit from the article's
		/// ana_coef_mol and ana_mis_mol instead of its base unit.
		/// </summary>
		public int rig_usecoef { get; set; }
		public int rig_unmove { get; set; }
		public string rig_peso_mis { get; set; }
		public string rig_art { get; set; }
		public string rig_note { get; set; }
		public int rig_iva_cli { get; set; }
		public DateTime? rig_d_ins { get; set; }
		/// <summary>
		/// Kept in whole seconds. On a duplicate key during insert, Write adds one second to it and
		/// tries again, so the value stored can differ from the one the caller passed.
		/// </summary>
		public TimeSpan? rig_t_ins { get; set; }
		public double rig_qevasa { get; set; }
		public double rig_prezfor { get; set; }
		public string rig_artfor { get; set; }
		public int rig_num_car { get; set; }
		public short rig_sost { get; set; }
		public string rig_freespace { get; set; }
		public int rig_idxtag { get; set; }
		public int rig_cod_col { get; set; }
		public short rig_tab_col { get; set; }
		public float rig_provvig { get; set; }
		public double rig_commiss { get; set; }
		public float rig_sconto4 { get; set; }
		public float rig_scomerce { get; set; }
		public float rig_scovalore { get; set; }
		public float rig_spese { get; set; }
		public short rig_tab_ope { get; set; }
		public int rig_cod_ope { get; set; }
		public bool rig_gest_lotto { get; set; }
		public string rig_lotto { get; set; }
		public string rig_sscc { get; set; }
		public string rig_gtin { get; set; }
		public DateTime? rig_scadenza { get; set; }
		public double rig_coef_mol2 { get; set; }
		/// <summary>
		/// rig_qta_conf holds the pieces per pack. Write fills it from the article when it is zero
		/// and derives rig_num_conf from it.
		/// </summary>
		public float rig_qta_conf { get; set; }
		public float rig_num_conf { get; set; }
		public double rig_tara { get; set; }
		public double rig_tot_prov { get; set; }
		public int rig_inte { get; set; }
		/// <summary>
		/// Write compares this with the stored row before any update or delete and refuses the
		/// write when the two differ.
		/// </summary>
		public DateTime? rig_last_update { get; set; }
		public float rig_sco_iva_esc { get; set; }
		public double rig_importo_impo { get; set; }
		public string rig_newdes { get; set; }
		public string rig_user { get; set; }
		public bool rig_check_prezzo { get; set; }
		public float rig_accise { get; set; }
		public float rig_contrassegni { get; set; }
		public float rig_raee { get; set; }
		public float rig_conai { get; set; }
		public float rig_sconto5 { get; set; }
		public float rig_sconto6 { get; set; }
		public float rig_sconto7 { get; set; }
		public bool rig_tara_recalc { get; set; }
		public float rig_tara_altre { get; set; }
		public float rig_tara_imballo { get; set; }
		public float rig_prov_cpr { get; set; }
		public double rig_tot_prov_age { get; set; }
		public double rig_tot_prov_cpr { get; set; }
		public short rig_from_tipo { get; set; }
		public int rig_from_anno { get; set; }
		public int rig_from_n_doc { get; set; }
		public DateTime? rig_from_d_doc { get; set; }
		public int rig_cms { get; set; }
		public int rig_cco { get; set; }
		public int rig_box { get; set; }
		public bool rig_bolli { get; set; }
		public double rig_chk_qta_car { get; set; }
		public double rig_chk_qta_fat { get; set; }
		public double rig_chk_val_car { get; set; }
		public double rig_chk_val_fat { get; set; }
		public int rig_colli_evasi { get; set; }
		public int rig_nol { get; set; }
		public int rig_anno { get; set; }					// join fisico
		public string rig_serial { get; set; }
		public bool rig_in_produzione { get; set; }
		public bool rig_auto_remove { get; set; }
		public string rig_polymer { get; set; }
		public bool rig_da_ordinare { get; set; }

		/// <summary>
		/// Filled by the joined queries, by SetupRow or by Blank, and never written back to
		/// admin.fatrow2.
		/// </summary>
		public string dep_desc { get; set; }

		public string mis_desc { get; set; }
		public string mis_abbr { get; set; }

		public string iva_desc { get; set; }

		public string cms_desc { get; set; }
		public string cco_desc { get; set; }
		public short cau_ccosto { get; set; }
		public short cau_commessa { get; set; }

		/// <summary>
		/// Comes from admin.artimag2, only for the image row with img_formato = 1.
		/// </summary>
		public string img_data { get; set; }

		/// <summary>
		/// listino1 to listino3 hold the net prices of price lists 1 to 3 in EditQuery. In SetupRow
		/// they hold lis_prezzo instead.
		/// </summary>
		public double listino1 { get; set; }
		public double listino2 { get; set; }
		public double listino3 { get; set; }
		public double esistenza { get; set; }
		public double disponibilita { get; set; }
		public double ultpracq { get; set; }
		public float qxconf { get; set; }
		public bool ana_gest_seriali { get; set; }
		/// <summary>
		/// UltimeVendite fills slots 0 to 3 with the newest sales first. Slot 4 is only ever set by
		/// JoinQuery.
		/// </summary>
		public DateTime? data_0 { get; set; }
		public DateTime? data_1 { get; set; }
		public DateTime? data_2 { get; set; }
		public DateTime? data_3 { get; set; }
		public DateTime? data_4 { get; set; }
		public double price_0 { get; set; }
		public double price_1 { get; set; }
		public double price_2 { get; set; }
		public double price_3 { get; set; }
		public double price_4 { get; set; }

		/// <summary>
		/// Filled only by a joined Search, and only when serial management is on both for the
		/// company and for the article.
		/// </summary>
		public List<string> serials { get; set; }


		/// <summary>
		/// A new line starts with DbUtils defaults and an empty serial list.
		/// </summary>
		public FatRowDb()
		{
			// C# does not allow this to be passed by ref, so a local copy of the reference is
			// passed. Initialize then works on the same object.
			FatRowDb self = this;
			DbUtils.Initialize(ref self);
			// Set after Initialize so that the list exists whatever Initialize leaves in reference
			// fields.
			serials = new List<string>();
		}



		// *******************************   CODA   **************************************
		static readonly List<string>	ExcludeFields =
			new List<string>
			{
				"dep_desc", "mis_desc", "mis_abbr", "iva_desc", "cms_desc", "cco_desc", "cau_ccosto", "cau_commessa", "img_data", 
				"listino1", "listino2", "listino3", "esistenza", "ultpracq", "qxconf", "data_0", "data_1", "data_2", "data_3", "data_4",
				"price_0", "price_1", "price_2", "price_3", "price_4", "disponibilita", "ana_gest_seriali", "serials"
			};

		/// <summary>
		/// Returns every fatrow2 column plus the extra fields. Extras that are not joined here come
		/// back as typed zeros or NULL, so that a joined SqlRead finds a column for each of them.
		/// Callers append their own WHERE clause.
		/// </summary>
		static readonly string	JoinQuery =
			@"
			SELECT fatrow2.*, dep_desc, mis_desc, mis_abbr, iva_desc, CAST(0 AS SMALLINT) AS cau_ccosto, CAST(0 AS SMALLINT) AS cau_commessa, CAST(0 AS DOUBLE PRECISION) AS listino1, CAST(0 AS DOUBLE PRECISION) AS listino2, 
			CAST(0 AS DOUBLE PRECISION) AS listino3, CAST(0 AS DOUBLE PRECISION) esistenza, CAST(0 AS DOUBLE PRECISION) ultpracq, CAST(0 AS REAL) qxconf, NULL AS data_0, NULL AS data_1, NULL AS data_2, NULL AS data_3, NULL AS data_4, 
			CAST(0 AS DOUBLE PRECISION) AS price_0, CAST(0 AS DOUBLE PRECISION) AS price_1, CAST(0 AS DOUBLE PRECISION) AS price_2, CAST(0 AS DOUBLE PRECISION) AS price_3, CAST(4 AS DOUBLE PRECISION) AS price_4, CAST(4 AS DOUBLE PRECISION) AS disponibilita,
			cms_desc, cco_desc, ana_gest_seriali, img_data
			FROM admin.fatrow2
			LEFT JOIN admin.artanag ON rig_art = ana_codice
			LEFT JOIN admin.depositi ON (rig_dep = dep_codice)
			LEFT JOIN admin.misure ON (rig_mis = mis_codice)
			LEFT JOIN admin.codiva ON (rig_iva = iva_codice)
			LEFT JOIN admin.commesse ON rig_cms = cms_codice
			LEFT JOIN admin.cencosto ON rig_cco = cco_codice
			LEFT JOIN admin.artimag2 ON (rig_art = img_codice AND img_formato = 1)
		";

		/// <summary>
		/// The variant used by Search when editing. It fills list prices 1 to 3, last purchase
		/// price, pieces per pack, and the summed stock of the row's article in the row's deposit.
		/// It also joins the operator table through rig_tab_ope and rig_cod_ope.
		/// </summary>
		static readonly string	EditQuery = 
			@"
			SELECT r.*, dep_desc, l1.lis_netto AS listino1, l2.lis_netto AS listino2, l3.lis_netto AS listino3, ana_ult_pr_acquisto AS ultpracq, ana_pezzi_conf AS qxconf, mis_desc, mis_abbr, iva_desc, cms_desc, cco_desc, ana_gest_seriali,
			(
				SELECT SUM(aco_esist_attuale) 
				FROM admin.artcount
				WHERE aco_codice = r.rig_art AND aco_anno = %ld AND aco_dep = r.rig_dep
			) AS esistenza,  NULL AS data_0, NULL AS data_1, NULL AS data_2, NULL AS data_3, CAST(0 AS DOUBLE PRECISION) AS price_0, CAST(0 AS DOUBLE PRECISION) AS price_1, CAST(0 AS DOUBLE PRECISION) AS price_2, CAST(0 AS DOUBLE PRECISION) AS price_3, img_data
			FROM admin.fatrow2 AS r
			LEFT JOIN admin.depositi ON r.rig_dep = dep_codice
			LEFT JOIN admin.listini1 AS l1 ON r.rig_art = l1.lis_art AND l1.lis_codice = 1
			LEFT JOIN admin.listini1 AS l2 ON r.rig_art = l2.lis_art AND l2.lis_codice = 2
			LEFT JOIN admin.listini1 AS l3 ON r.rig_art = l3.lis_art AND l3.lis_codice = 3
			LEFT JOIN admin.artanag ON r.rig_art = ana_codice
			LEFT JOIN admin.misure ON r.rig_mis = mis_codice
			LEFT JOIN admin.codiva ON r.rig_iva = iva_codice
			LEFT JOIN admin.tabelle AS ope ON r.rig_tab_ope = ope.tab_tipo AND r.rig_cod_ope = ope.tab_codice
			LEFT JOIN admin.commesse ON r.rig_cms = cms_codice
			LEFT JOIN admin.cencosto ON r.rig_cco = cco_codice
			LEFT JOIN admin.artimag2 ON (rig_art = img_codice AND img_formato = 1)
		";


		/// <summary>
		/// The caller appends the WHERE clause, as Search does with the same text.
		/// </summary>
		public static string GetJoinQuery()
		{
			return JoinQuery;
		}

		/// <summary>
		/// Returns the shared static list itself, not a copy. Any change a caller makes to it
		/// affects every later read and write in this class.
		/// </summary>
		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}

		public static string GetTableName()
		{
			return "admin.fatrow2";
		}


		/// <summary>
		/// MemberwiseClone is shallow, so the clone and the original share the same serials list
		/// instance.
		/// </summary>
		public object Clone()
		{
			return (FatRowDb)MemberwiseClone();
		}

		/// <summary>
		/// Loads one line by its full key into rig and returns whether a matching row exists. With
		/// joined, it uses JoinQuery, or EditQuery when edit is also set, and it may load the
		/// serials. writeLock adds the lock clause only to the plain table query. A null rig turns
		/// the call into an existence check.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int anno, Int16 tipo, int codice, DateTime? dIns, TimeSpan? tIns, ref FatRowDb rig, bool joined = false, bool edit = false, bool writeLock = false)
		{
			// Resetting first means that a missing row leaves rig at defaults rather than holding
			// stale values. On a plain read, the excluded fields stay at defaults too.
			if (rig != null)
				DbUtils.Initialize(ref rig);

			// A document number of 0 counts as found without any query being run, and rig stays
			// initialized.
			if(codice == 0)
				return true;

			string sqlCmdText;
			if (cmd == null)
			{
				using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					Conn.Open();
					OdbcCommand tempCmd = new OdbcCommand() { Connection = Conn };
					// The nested call always runs the plain table query with the write lock,
					// whatever joined and edit the caller passed.
					var result = Search(ref tempCmd, anno, tipo, codice, dIns, tIns, ref rig, false, false, true);
					Conn.Close();
					return result;
				}
			}
			else
			{
				// Cleared on every real search so that serials from an earlier line never remain.
				if (rig != null)
					rig.serials = new List<string>();

				if (!joined)
					sqlCmdText = @"
						SELECT *
						FROM admin.fatrow2
						WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? AND rig_d_ins = ? AND rig_t_ins = ?";
				else
				{
					if (edit)
						sqlCmdText = EditQuery + " WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? AND rig_d_ins = ? AND rig_t_ins = ?";
					else
						sqlCmdText = JoinQuery + " WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? AND rig_d_ins = ? AND rig_t_ins = ?";
				}

				// The lock clause goes only on the single-table SELECT, never on the joined ones.
				if (writeLock && !joined)
					sqlCmdText += DbUtils.GetSearchLockString();

				// ODBC binds ? markers by position, so these five parameters must follow the order
				// of the WHERE clause.
				cmd.CommandText = DbUtils.QueryAdapt(sqlCmdText);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
				cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
				cmd.Parameters.Add("@data", OdbcType.Date).Value = dIns;
				cmd.Parameters.Add("@time", OdbcType.Time).Value = tIns;



				OdbcDataReader dbRead = cmd.ExecuteReader();
				// HasRows is taken before reading. With a null rig the loop never runs, and the
				// result only reports existence.
				var HasRows = dbRead.HasRows;
				// If several rows matched, each Read would overwrite rig and the last one would
				// remain.
				while (rig != null && dbRead.Read())
				{
					if (joined)
						DbUtils.SqlRead(ref dbRead, ref rig);
					else
						DbUtils.SqlRead(ref dbRead, ref rig, ExcludeFields);
				}
				dbRead.Close();

				// Serials are fetched only after a joined read that found the row, with
				// dit_gest_seriali on and the article flagged ana_gest_seriali. The key values
				// come from the row just read.
				if (rig != null && HasRows && joined && DbUtils.GetImpoOptions().dit_gest_seriali && rig.ana_gest_seriali)
				{
					// The article code is inlined through SqlQuote. The other six conditions are
					// bound as parameters in the order added below.
					sqlCmdText = "SELECT sft_serial FROM admin.fatseria WHERE sft_anno = ? AND sft_tipo = ? AND sft_n_doc = ? AND sft_d_ins = ? AND sft_t_ins = ? AND sft_dep = ? AND sft_cod_art = " + rig.rig_art.SqlQuote();
					if (writeLock)
						sqlCmdText += DbUtils.GetSearchLockString();

					cmd.CommandText = DbUtils.QueryAdapt(sqlCmdText, 0);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = rig.rig_anno;
					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = rig.rig_tipo;
					cmd.Parameters.Add("@ndoc", OdbcType.Int).Value = rig.rig_n_doc;
					cmd.Parameters.Add("@data", OdbcType.DateTime).Value = rig.rig_d_ins;
					cmd.Parameters.Add("@time", OdbcType.Time).Value = rig.rig_t_ins;
					cmd.Parameters.Add("@dep", OdbcType.Int).Value = rig.rig_dep;

					dbRead = cmd.ExecuteReader();
					while (dbRead.Read())
					{
						// A NULL serial is stored as an empty string, so the list has one entry
						// for each fatseria row.
						string serial = "";
						if (!dbRead.IsDBNull(dbRead.GetOrdinal("sft_serial")))
							serial = dbRead.GetString(dbRead.GetOrdinal("sft_serial")).Trim();

						if (rig.serials == null)
							rig.serials = new List<string>();
						rig.serials.Add(serial);
					}
					dbRead.Close();
				}

				// The result reflects only the main row query, not the serial lookup.
				return HasRows;
			}
		}



		/// <summary>
		/// Sets rig_prezzo and the discounts for an article line, with each stage able to override
		/// the previous one. The order is: price list or last purchase price, sales promotion,
		/// quotation, kit cost from movements, supplier list and purchase promotion, customer
		/// contracts, and finally VAT removal. fat supplies the document context and ana the
		/// article master.
		/// </summary>
		public static void SetupPrice(ref OdbcCommand cmd, FattureDb fat, ArtAnagDb ana, ref FatRowDb rig)
		{
			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand tempCmd = new OdbcCommand() { Connection = conn };
					SetupPrice(ref tempCmd, fat, ana, ref rig);
					conn.Close();
				}
			}
			else
			{
				bool use_vendita = true;

				// Imposta il listino
				if (rig.rig_listino == 0)
				{
					// A line without its own price list takes the document's list. When both are
					// 0, listino stays 0.
					if(fat.fat_listino != 0)
						rig.rig_listino = fat.fat_listino;
				}
				// This local can change in the fallback below. The promotion and contract stages
				// use the changed value, while rig_listino keeps the list that was first chosen.
				int listino = rig.rig_listino;

				// A line without an article gets zero price, discounts and commission, and none of
				// the later stages runs.
				if (string.IsNullOrWhiteSpace(rig.rig_art))
				{
					rig.rig_prezzo = 0.0;
					rig.rig_sconto1 = 0.0;
					rig.rig_sconto2 = 0.0;
					rig.rig_sconto3 = 0.0;
					rig.rig_sconto4 = 0.0f;
					rig.rig_sconto5 = 0.0f;
					rig.rig_sconto6 = 0.0f;
					rig.rig_sconto7 = 0.0f;
					rig.rig_provvig = 0.0f;
					rig.rig_scomerce = 0.0f;
					rig.rig_scovalore = 0.0f; 
					return;
				}

				// With dit_calc_prezzi_per_qta on, the line quantity selects the price band.
				// Otherwise a quantity of 1 is used.
				ListiniDb ultmast = ListiniDb.GetPriceForQta(ref cmd, rig.rig_art, listino, DbUtils.GetImpoOptions().dit_calc_prezzi_per_qta ? rig.rig_qta : 1);
				// The fallback is taken only when a non-zero list gave no entry (lis_codice 0). A
				// line that starts with list 0 keeps use_vendita true and goes straight to the
				// last purchase price.
				if (ultmast.lis_codice == 0 && listino > 0)
					use_vendita = false;

				// fat_tipo_ven 1 uses dit_listino_tra, and values 0, 2 and 3 use dit_listino. Any
				// other value leaves listino at 0, which selects the last purchase price.
				if (!use_vendita)
				{
					listino = 0;
					if (fat.fat_tipo_ven == 0)
						listino = DbUtils.GetImpoOptions().dit_listino;
					if (fat.fat_tipo_ven == 2)
						listino = DbUtils.GetImpoOptions().dit_listino;
					if (fat.fat_tipo_ven == 3)
						listino = DbUtils.GetImpoOptions().dit_listino;
					if (fat.fat_tipo_ven == 1)
						listino = DbUtils.GetImpoOptions().dit_listino_tra;
					ultmast = ListiniDb.GetPriceForQta(ref cmd, rig.rig_art, listino, DbUtils.GetImpoOptions().dit_calc_prezzi_per_qta ? rig.rig_qta : 1);
				}

				// List 0 prices at the article's ana_ult_pr_acquisto with every discount and the
				// commission cleared.
				if (listino == 0)
				{
					rig.rig_prezzo = ana.ana_ult_pr_acquisto;
					rig.rig_sconto1 = 0.0;
					rig.rig_sconto2 = 0.0;
					rig.rig_sconto3 = 0.0;
					rig.rig_sconto4 = 0.0f;
					rig.rig_sconto5 = 0.0f;
					rig.rig_sconto6 = 0.0f;
					rig.rig_sconto7 = 0.0f;
					rig.rig_provvig = 0.0f;
					rig.rig_scomerce = 0.0f;
					rig.rig_scovalore = 0.0f;
				}
				else
				{
					// All discounts are cleared first, so that list discounts replace those of an
					// earlier pricing rather than adding to them.
					rig.rig_prezzo = ultmast.lis_prezzo;
					rig.rig_sconto1 = 0.0;
					rig.rig_sconto2 = 0.0;
					rig.rig_sconto3 = 0.0;
					rig.rig_sconto4 = 0.0f;
					rig.rig_sconto5 = 0.0f;
					rig.rig_sconto6 = 0.0f;
					rig.rig_sconto7 = 0.0f;
					rig.rig_scomerce = 0.0f;
					rig.rig_scovalore = 0.0f;

					// List discounts are copied only when dit_scoart is non-zero and the line is
					// not type 9.
					if (DbUtils.GetImpoOptions().dit_scoart != 0 && rig.rig_tipo != 9)
					{
						rig.rig_sconto1 = ultmast.lis_sco1;
						rig.rig_sconto2 = ultmast.lis_sco2;
						rig.rig_sconto3 = ultmast.lis_sco3;
						rig.rig_sconto4 = ultmast.lis_sco4;
						rig.rig_sconto5 = ultmast.lis_sco5;
						rig.rig_sconto6 = ultmast.lis_sco6;
						rig.rig_sconto7 = ultmast.lis_sco7;
					}

					// The commission columns are chosen by fat_tipo_ven: 0, 1 and 2 map to columns
					// 1, 2 and 3, and any other value maps to column 4.
					switch (fat.fat_tipo_ven)
					{
						case 0:
							rig.rig_provvig = ultmast.lis_pr1;
							rig.rig_prov_cpr = ultmast.lis_cpr_pr1;
							break;

						case 1:
							rig.rig_provvig = ultmast.lis_pr2;
							rig.rig_prov_cpr = ultmast.lis_cpr_pr2;
							break;

						case 2:
							rig.rig_provvig = ultmast.lis_pr3;
							rig.rig_prov_cpr = ultmast.lis_cpr_pr3;
							break;

						default:
							rig.rig_provvig = ultmast.lis_pr4;
							rig.rig_prov_cpr = ultmast.lis_cpr_pr4;
							break;
					}
				}

				// promo
				if(fat.fat_rel == 0)
				{
					// Promotions apply only to documents with fat_rel 0 and sales type 0 or 1.
					if (fat.fat_tipo_ven == 0 || fat.fat_tipo_ven == 1)
					{
						PromoRowDb promorow = new PromoRowDb();
						double prmPrice = 0;
						int prmList = 0;
						// TestArtPromo returns true when a promotion applies, and it fills
						// prmPrice and promorow by reference.
						if (PromoRowDb.TestArtPromo(ref cmd, rig.rig_dep, rig.rig_art, fat.fat_d_doc, fat.fat_inte, listino, ref prmPrice, ref prmList, ref promorow))
						{
							// An additional discount goes into the first empty slot from 1 to 7.
							// For example, with sconto1 = 10 and sconto2 = 0, prm_esito_0 lands in
							// sconto2. When all seven slots are non-zero, nothing changes.
							if (promorow.prm_sco_aggiuntivo && promorow.prm_tipo_offerta == 4)
							{
								if (rig.rig_sconto1 == 0)
									rig.rig_sconto1 = promorow.prm_esito_0;
								else if (rig.rig_sconto2 == 0)
									rig.rig_sconto2 = promorow.prm_esito_0;
								else if (rig.rig_sconto3 == 0)
									rig.rig_sconto3 = promorow.prm_esito_0;
								else if (rig.rig_sconto4 == 0)
									rig.rig_sconto4 = (float)promorow.prm_esito_0;
								else if (rig.rig_sconto5 == 0)
									rig.rig_sconto5 = (float)promorow.prm_esito_0;
								else if (rig.rig_sconto6 == 0)
									rig.rig_sconto6 = (float)promorow.prm_esito_0;
								else if (rig.rig_sconto7 == 0)
									rig.rig_sconto7 = (float)promorow.prm_esito_0;
							}
							else
							{
								// Any other promotion replaces the price with the promo price and
								// clears every discount.
								rig.rig_prezzo = prmPrice;
								rig.rig_sconto1 = 0;
								rig.rig_sconto2 = 0;
								rig.rig_sconto3 = 0;
								rig.rig_sconto4 = 0;
								rig.rig_sconto5 = 0;
								rig.rig_sconto6 = 0;
								rig.rig_sconto7 = 0;
								rig.rig_scomerce = 0;
								rig.rig_scovalore = 0;
							}
						}
					}
				}

				// A quoted article is priced at dit_quotazione plus the customer's
				// cli_lavorazione: 50 + 2 gives 52. Discounts and both commissions are cleared.
				if (ana.ana_quotazione && fat.fat_rel == 0)
				{
					ClientiDb cli = new ClientiDb();
					ClientiDb.Search(ref cmd, fat.fat_inte, ref cli);
					rig.rig_prezzo = DbUtils.GetImpoOptions().dit_quotazione + cli.cli_lavorazione;
					rig.rig_sconto1 = 0.0;
					rig.rig_sconto2 = 0.0;
					rig.rig_sconto3 = 0.0;
					rig.rig_sconto4 = 0.0f;
					rig.rig_sconto5 = 0.0f;
					rig.rig_sconto6 = 0.0f;
					rig.rig_scomerce = 0.0f;
					rig.rig_scovalore = 0.0f;
					rig.rig_provvig = 0.0f;
					rig.rig_prov_cpr = 0.0f;
				}

				// Solo se riga kit
				if (rig.rig_tipo == 9)
				{
					// A kit line starts from the last purchase price.
					rig.rig_prezzo = ana.ana_ult_pr_acquisto;
					rig.rig_provvig = 0;
					if (DbUtils.GetImpoOptions().dit_iva_inc != 0)
					{
						CodivaDb codIva = new CodivaDb();
						CodivaDb.Search(ref cmd, ana.ana_iva, ref codIva);
						// With VAT-inclusive prices, the rate of the article's VAT code is removed
						// and the result is rounded to 5 decimals. For example, 122 at a rate of
						// 22 gives 122 / 1.22 = 100.
						rig.rig_prezzo = Math.Round(ana.ana_ult_pr_acquisto / (1 + (codIva.iva_aliq / 100)), 5, MidpointRounding.AwayFromZero);
					}

					if (rig.rig_tipo == 9)
					{
						// Se kit, ricerca il costo dell'ultimo documento
						rig.rig_sconto1 = 0;
						rig.rig_sconto2 = 0;
						rig.rig_sconto3 = 0;
						rig.rig_sconto4 = 0;
						rig.rig_sconto5 = 0;
						rig.rig_sconto6 = 0;
						rig.rig_sconto7 = 0;
						rig.rig_scovalore = 0;
						rig.rig_scomerce = 0;

						// Purchase movements of the article in the line's deposit with mov_tipo 0,
						// a purchase causal (cau_acq_flag true) and a non-zero price. Each one
						// overwrites price and discounts in the loop below.
						List<MovimentiDb> movList = new List<MovimentiDb>();
						cmd.CommandText = DbUtils.QueryAdapt(@"
						SELECT *
						FROM admin.movimen2
						LEFT JOIN admin.caumaga1 ON mov_cau = cau_codice
						WHERE mov_codice = " + rig.rig_art.SqlQuote() + @" AND mov_dep = ? AND mov_tipo = ? AND cau_acq_flag = ? AND mov_prezzo <> 0
						ORDER BY mov_codice DESC, mov_dep DESC, mov_tipo DESC, mov_rel DESC, mov_data DESC");

						cmd.Parameters.Clear();
						cmd.Parameters.Add("@dep", OdbcType.Int).Value = rig.rig_dep;
						cmd.Parameters.Add("@tipo", OdbcType.Int).Value = 0;
						cmd.Parameters.Add("@flag", OdbcType.Bit).Value = true;
						OdbcDataReader dbRead = cmd.ExecuteReader();
						while (dbRead.Read())
						{
							MovimentiDb mov = new MovimentiDb();
							DbUtils.SqlRead(ref dbRead, ref mov, MovimentiDb.GetJoinExcludeFields());
							movList.Add(mov);
						}
						dbRead.Close();

						// The list is reversed, so every movement overwrites the row and the
						// most recent one wins.
						movList.Reverse();
						foreach (MovimentiDb mov in movList)
						{
							rig.rig_prezzo = mov.mov_prezzo;
							rig.rig_sconto1 = mov.mov_sco;
							rig.rig_sconto2 = mov.mov_sco1;
							rig.rig_sconto3 = mov.mov_sco2;
							rig.rig_sconto4 = mov.mov_sco3;
							rig.rig_sconto5 = mov.mov_sco4;
							rig.rig_sconto6 = mov.mov_sco5;
							rig.rig_sconto7 = mov.mov_sco6;
							// When the first discount is empty, discounts 2 to 8 shift down one
							// slot. For example, mov_sco 0, mov_sco1 5 and mov_sco2 3 give sconto1
							// = 5 and sconto2 = 3, and sconto7 takes mov_sco7.
							if (rig.rig_sconto1 == 0)
							{
								rig.rig_sconto1 = rig.rig_sconto2;
								rig.rig_sconto2 = rig.rig_sconto3;
								rig.rig_sconto3 = rig.rig_sconto4;
								rig.rig_sconto4 = rig.rig_sconto5;
								rig.rig_sconto5 = rig.rig_sconto6;
								rig.rig_sconto6 = rig.rig_sconto7;
								rig.rig_sconto7 = mov.mov_sco7;
							}
							// VAT is removed again for each movement, using the movement's own VAT
							// code or, when that is 0, the article's code.
							if (DbUtils.GetImpoOptions().dit_iva_inc != 0)
							{
								CodivaDb codIva = new CodivaDb();
								CodivaDb.Search(ref cmd, mov.mov_iva != 0 ? mov.mov_iva : ana.ana_iva, ref codIva);
								rig.rig_prezzo = Math.Round(rig.rig_prezzo / (1.0 + (codIva.iva_aliq / 100.0)), 5, MidpointRounding.AwayFromZero);
							}
						}
					}
				}

				// Solo se riga kit componibile o kit nel carico, prende prezzo e sconto da listini fornitore
				if (rig.rig_tipo == 9 || rig.rig_tipo == 11)
				{
					// For lines of type 9 or 11, the supplier price list of the article for the
					// document's counterpart (fat_inte) sets price, discounts, supplier code and
					// pack size. Each row read overwrites the values, so the last one remains.
					cmd.CommandText = DbUtils.QueryAdapt(@"
					SELECT *
					FROM admin.listfor
					WHERE lfo_art = " + rig.rig_art.SqlQuote() + @" AND lfo_forn = ?
					ORDER BY lfo_art, lfo_forn");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codfor", OdbcType.Int).Value = fat.fat_inte;

					OdbcDataReader dbRead = cmd.ExecuteReader();
					while (dbRead.Read())
					{
						ListiniForDb lisFor = new ListiniForDb();
						DbUtils.SqlRead(ref dbRead, ref lisFor);
						rig.rig_artfor = lisFor.lfo_artfor;
						rig.rig_prezzo = lisFor.lfo_prezzo;
						rig.rig_sconto1 = lisFor.lfo_sco1;
						rig.rig_sconto2 = lisFor.lfo_sco2;
						rig.rig_sconto3 = lisFor.lfo_sco3;
						rig.rig_sconto4 = (float)lisFor.lfo_sco4;
						rig.rig_sconto5 = (float)lisFor.lfo_sco5;
						rig.rig_sconto6 = (float)lisFor.lfo_sco6;
						rig.rig_sconto7 = (float)lisFor.lfo_sco7;
						rig.rig_qta_conf = lisFor.lfo_pezzi_conf;
					}
					dbRead.Close();

					// An active purchase promotion, one whose start and stop dates enclose the
					// document date, overrides the supplier prices.
					cmd.CommandText = DbUtils.QueryAdapt(@"
					SELECT *
					FROM admin.promoacq
					WHERE pra_forn = ? AND pra_art = " + rig.rig_art.SqlQuote() + @" AND pra_start <= ? AND pra_stop >= ?
					ORDER BY pra_forn DESC, pra_art DESC, pra_start DESC");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codfor", OdbcType.Int).Value = fat.fat_inte;
					cmd.Parameters.Add("@d_start", OdbcType.DateTime).Value = fat.fat_d_doc;
					cmd.Parameters.Add("@d_stop", OdbcType.DateTime).Value = fat.fat_d_doc;
					dbRead = cmd.ExecuteReader();
					// Only the first row is used. With pra_start sorted descending, that is the
					// promotion that started most recently.
					if (dbRead.Read())
					{
						PromoAcqDb promoAcq = new PromoAcqDb();
						DbUtils.SqlRead(ref dbRead, ref promoAcq);
						rig.rig_prezzo = promoAcq.pra_prezzo;
						rig.rig_sconto1 = promoAcq.pra_sco1;
						rig.rig_sconto2 = promoAcq.pra_sco2;
						rig.rig_sconto3 = promoAcq.pra_sco3;
						rig.rig_sconto4 = promoAcq.pra_sco4;
						rig.rig_sconto5 = promoAcq.pra_sco5;
						rig.rig_sconto6 = promoAcq.pra_sco6;
						rig.rig_sconto7 = promoAcq.pra_sco7;
						rig.rig_scomerce = (float)promoAcq.pra_scomer;
						rig.rig_scovalore = (float)promoAcq.pra_scoval;
					}
					dbRead.Close();
				}

				// contrattualistica (cliente)
				if (fat.fat_rel == 0)
				{
					if (fat.fat_tipo_ven == 0 || fat.fat_tipo_ven == 1)
					{
						// Customer contracts are searched from the most specific to the least:
						// article, merchandise group, department, sector, usual supplier, brand.
						// The first level with a match is used. Each query sorts by year
						// descending and reads only the first row, so the newest year up to
						// fat_anno wins.
						if (listino != 0 && fat.fat_inte != 0)
						{
							// Contracts are looked up only when the document has a counterpart and
							// the line has a non-zero price list.
							ContrattiCliDb ccli = new ContrattiCliDb();
							string temp_query = @"
				SELECT *
				FROM admin.contrcli
				WHERE ccl_cli = ? AND ccl_dep = ? AND ccl_art = " + rig.rig_art.SqlQuote() + @" AND ccl_anno <= ?
				ORDER BY ccl_cli, ccl_dep, ccl_art, ccl_anno DESC";
							bool found = false;
							cmd.CommandText = DbUtils.QueryAdapt(temp_query);
							cmd.Parameters.Clear();
							cmd.Parameters.Add("@codcli", OdbcType.Int).Value = fat.fat_inte;
							cmd.Parameters.Add("@coddep", OdbcType.Int).Value = rig.rig_dep;
							cmd.Parameters.Add("@anno", OdbcType.Int).Value = fat.fat_anno;
							OdbcDataReader dbRead = cmd.ExecuteReader();
							if (dbRead.Read())
							{
								found = true;
								DbUtils.SqlRead(ref dbRead, ref ccli);
							}
							dbRead.Close();

							// A found contract whose type is neither 1 nor 3 changes nothing, and
							// the lower levels are not searched.
							if (found)
							{
								// A type 1 contract gives discounts: three from the contract, with
								// the rest cleared. With ccl_forza_lis, it also forces a price,
								// either the last purchase price when ccl_lis is 0 or the price of
								// list ccl_lis if that entry exists.
								if (ccli.ccl_tipo == 1)
								{
									if (ccli.ccl_forza_lis)
									{
										if (ccli.ccl_lis == 0)
											rig.rig_prezzo = ana.ana_ult_pr_acquisto;
										else
										{
											ListiniDb lis = new ListiniDb();
											if (ListiniDb.Search(ref cmd, rig.rig_art, ccli.ccl_lis, ref lis))
												rig.rig_prezzo = lis.lis_prezzo;
										}
									}

									rig.rig_sconto1 = ccli.ccl_sconto;
									rig.rig_sconto2 = ccli.ccl_sconto2;
									rig.rig_sconto3 = ccli.ccl_sconto3;
									rig.rig_sconto4 = 0;
									rig.rig_sconto5 = 0;
									rig.rig_sconto6 = 0;
									rig.rig_sconto7 = 0;
									rig.rig_scomerce = 0;
									rig.rig_scovalore = 0;
								}
								else if (ccli.ccl_tipo == 3)
								{
									// A type 3 contract stores a net price in ccl_sconto, which
									// becomes the price with every discount cleared.
									rig.rig_prezzo = ccli.ccl_sconto;
									rig.rig_sconto1 = 0;
									rig.rig_sconto2 = 0;
									rig.rig_sconto3 = 0;
									rig.rig_sconto4 = 0;
									rig.rig_sconto5 = 0;
									rig.rig_sconto6 = 0;
									rig.rig_sconto7 = 0;
									rig.rig_scomerce = 0;
									rig.rig_scovalore = 0;
								}
							}
							else
							{
								found = false;
								// ccli is reset before each lower level, so fields from a failed
								// read at the level above cannot leak into it.
								DbUtils.Initialize(ref ccli);
								// A level is skipped when the article has no code for it, which
								// leaves found false and moves on to the next level.
								if (ana.ana_mer != 0)
								{
									temp_query = @"
						SELECT *
						FROM admin.contrcli
						WHERE ccl_cli = ? AND ccl_mer = ? AND ccl_anno <= ?
						ORDER BY ccl_cli, ccl_mer, ccl_anno DESC";
									cmd.CommandText = DbUtils.QueryAdapt(temp_query);
									cmd.Parameters.Clear();
									cmd.Parameters.Add("@codcli", OdbcType.Int).Value = fat.fat_inte;
									cmd.Parameters.Add("@codmer", OdbcType.Int).Value = ana.ana_mer;
									cmd.Parameters.Add("@anno", OdbcType.Int).Value = fat.fat_anno;
									dbRead = cmd.ExecuteReader();
									if (dbRead.Read())
									{
										found = true;
										DbUtils.SqlRead(ref dbRead, ref ccli);
									}
									dbRead.Close();
								}

								if (found)
								{
									if (ccli.ccl_tipo == 1)
									{
										if (ccli.ccl_forza_lis)
										{
											if (ccli.ccl_lis == 0)
												rig.rig_prezzo = ana.ana_ult_pr_acquisto;
											else
											{
												ListiniDb lis = new ListiniDb();
												if (ListiniDb.Search(ref cmd, rig.rig_art, ccli.ccl_lis, ref lis))
													rig.rig_prezzo = lis.lis_prezzo;
											}
										}

										rig.rig_sconto1 = ccli.ccl_sconto;
										rig.rig_sconto2 = ccli.ccl_sconto2;
										rig.rig_sconto3 = ccli.ccl_sconto3;
										rig.rig_sconto4 = 0;
										rig.rig_sconto5 = 0;
										rig.rig_sconto6 = 0;
										rig.rig_sconto7 = 0;
										rig.rig_scomerce = 0;
										rig.rig_scovalore = 0;
									}
									else if (ccli.ccl_tipo == 3)
									{
										rig.rig_prezzo = ccli.ccl_sconto;
										rig.rig_sconto1 = 0;
										rig.rig_sconto2 = 0;
										rig.rig_sconto3 = 0;
										rig.rig_sconto4 = 0;
										rig.rig_sconto5 = 0;
										rig.rig_sconto6 = 0;
										rig.rig_sconto7 = 0;
										rig.rig_scomerce = 0;
										rig.rig_scovalore = 0;
									}
								}
								else
								{
									found = false;
									DbUtils.Initialize(ref ccli);
									// Department level, searched with the same price and discount
									// rules as the levels above.
									if (ana.ana_rep != 0)
									{
										temp_query = @"
							SELECT *
							FROM admin.contrcli
							WHERE ccl_cli = ? AND ccl_rep = ? AND ccl_anno <= :anno
							ORDER BY ccl_cli, ccl_rep, ccl_anno DESC";
										cmd.CommandText = DbUtils.QueryAdapt(temp_query);
										cmd.Parameters.Clear();
										cmd.Parameters.Add("@codcli", OdbcType.Int).Value = fat.fat_inte;
										cmd.Parameters.Add("@codrep", OdbcType.Int).Value = ana.ana_rep;
										cmd.Parameters.Add("@anno", OdbcType.Int).Value = fat.fat_anno;
										dbRead = cmd.ExecuteReader();
										if (dbRead.Read())
										{
											found = true;
											DbUtils.SqlRead(ref dbRead, ref ccli);
										}
										dbRead.Close();
									}

									if (found)
									{
										if (ccli.ccl_tipo == 1)
										{
											if (ccli.ccl_forza_lis)
											{
												if (ccli.ccl_lis == 0)
													rig.rig_prezzo = ana.ana_ult_pr_acquisto;
												else
												{
													ListiniDb lis = new ListiniDb();
													if (ListiniDb.Search(ref cmd, rig.rig_art, ccli.ccl_lis, ref lis))
														rig.rig_prezzo = lis.lis_prezzo;
												}
											}

											rig.rig_sconto1 = ccli.ccl_sconto;
											rig.rig_sconto2 = ccli.ccl_sconto2;
											rig.rig_sconto3 = ccli.ccl_sconto3;
											rig.rig_sconto4 = 0;
											rig.rig_sconto5 = 0;
											rig.rig_sconto6 = 0;
											rig.rig_sconto7 = 0;
											rig.rig_scomerce = 0;
											rig.rig_scovalore = 0;
										}
										else if (ccli.ccl_tipo == 3)
										{
											rig.rig_prezzo = ccli.ccl_sconto;
											rig.rig_sconto1 = 0;
											rig.rig_sconto2 = 0;
											rig.rig_sconto3 = 0;
											rig.rig_sconto4 = 0;
											rig.rig_sconto5 = 0;
											rig.rig_sconto6 = 0;
											rig.rig_sconto7 = 0;
											rig.rig_scomerce = 0;
											rig.rig_scovalore = 0;
										}
									}
									else
									{
										found = false;
										DbUtils.Initialize(ref ccli);
										// Sector level, searched with the same price and discount
										// rules as the levels above.
										if (ana.ana_sta != 0)
										{
											temp_query = @"
								SELECT *
								FROM admin.contrcli
								WHERE ccl_cli = ? AND ccl_sta = ? AND ccl_anno <= ?
								ORDER BY ccl_cli, ccl_sta, ccl_anno DESC";
											cmd.CommandText = DbUtils.QueryAdapt(temp_query);
											cmd.Parameters.Clear();
											cmd.Parameters.Add("@codcli", OdbcType.Int).Value = fat.fat_inte;
											cmd.Parameters.Add("@codsta", OdbcType.Int).Value = ana.ana_sta;
											cmd.Parameters.Add("@anno", OdbcType.Int).Value = fat.fat_anno;
											dbRead = cmd.ExecuteReader();
											if (dbRead.Read())
											{
												found = true;
												DbUtils.SqlRead(ref dbRead, ref ccli);
											}
											dbRead.Close();
										}

										if (found)
										{
											if (ccli.ccl_tipo == 1)
											{
												if (ccli.ccl_forza_lis)
												{
													if (ccli.ccl_lis == 0)
														rig.rig_prezzo = ana.ana_ult_pr_acquisto;
													else
													{
														ListiniDb lis = new ListiniDb();
														if (ListiniDb.Search(ref cmd, rig.rig_art, ccli.ccl_lis, ref lis))
															rig.rig_prezzo = lis.lis_prezzo;
													}
												}

												rig.rig_sconto1 = ccli.ccl_sconto;
												rig.rig_sconto2 = ccli.ccl_sconto2;
												rig.rig_sconto3 = ccli.ccl_sconto3;
												rig.rig_sconto4 = 0;
												rig.rig_sconto5 = 0;
												rig.rig_sconto6 = 0;
												rig.rig_sconto7 = 0;
												rig.rig_scomerce = 0;
												rig.rig_scovalore = 0;
											}
											else if (ccli.ccl_tipo == 3)
											{
												rig.rig_prezzo = ccli.ccl_sconto;
												rig.rig_sconto1 = 0;
												rig.rig_sconto2 = 0;
												rig.rig_sconto3 = 0;
												rig.rig_sconto4 = 0;
												rig.rig_sconto5 = 0;
												rig.rig_sconto6 = 0;
												rig.rig_sconto7 = 0;
												rig.rig_scomerce = 0;
												rig.rig_scovalore = 0;
											}
										}
										else
										{
											found = false;
											DbUtils.Initialize(ref ccli);
											// Usual-supplier level, searched with the same price
											// and discount rules as the levels above.
											if (ana.ana_for_abituale != 0)
											{
												temp_query = @"
									SELECT *
									FROM admin.contrcli
									WHERE ccl_cli = ? AND ccl_forn = ? AND ccl_anno <= ?
									ORDER BY ccl_cli, ccl_forn, ccl_anno DESC";
												cmd.CommandText = DbUtils.QueryAdapt(temp_query);
												cmd.Parameters.Clear();
												cmd.Parameters.Add("@codcli", OdbcType.Int).Value = fat.fat_inte;
												cmd.Parameters.Add("@codfor", OdbcType.Int).Value = ana.ana_for_abituale;
												cmd.Parameters.Add("@anno", OdbcType.Int).Value = fat.fat_anno;
												dbRead = cmd.ExecuteReader();
												if (dbRead.Read())
												{
													found = true;
													DbUtils.SqlRead(ref dbRead, ref ccli);
												}
												dbRead.Close();
											}

											if (found)
											{
												if (ccli.ccl_tipo == 1)
												{
													if (ccli.ccl_forza_lis)
													{
														if (ccli.ccl_lis == 0)
															rig.rig_prezzo = ana.ana_ult_pr_acquisto;
														else
														{
															ListiniDb lis = new ListiniDb();
															if (ListiniDb.Search(ref cmd, rig.rig_art, ccli.ccl_lis, ref lis))
																rig.rig_prezzo = lis.lis_prezzo;
														}
													}

													rig.rig_sconto1 = ccli.ccl_sconto;
													rig.rig_sconto2 = ccli.ccl_sconto2;
													rig.rig_sconto3 = ccli.ccl_sconto3;
													rig.rig_sconto4 = 0;
													rig.rig_sconto5 = 0;
													rig.rig_sconto6 = 0;
													rig.rig_sconto7 = 0;
													rig.rig_scomerce = 0;
													rig.rig_scovalore = 0;
												}
												else if (ccli.ccl_tipo == 3)
												{
													rig.rig_prezzo = ccli.ccl_sconto;
													rig.rig_sconto1 = 0;
													rig.rig_sconto2 = 0;
													rig.rig_sconto3 = 0;
													rig.rig_sconto4 = 0;
													rig.rig_sconto5 = 0;
													rig.rig_sconto6 = 0;
													rig.rig_sconto7 = 0;
													rig.rig_scomerce = 0;
													rig.rig_scovalore = 0;
												}
											}
											else
											{
												found = false;
												DbUtils.Initialize(ref ccli);
												// Brand level, the last one. When nothing matches
												// here, the price from the earlier stages stays.
												if (ana.ana_mar != 0)
												{
													temp_query = @"
										SELECT *
										FROM admin.contrcli
										WHERE ccl_cli = ? AND ccl_mar = ? AND ccl_anno <= ?
										ORDER BY ccl_cli, ccl_mar, ccl_anno DESC";
													cmd.CommandText = DbUtils.QueryAdapt(temp_query);
													cmd.Parameters.Clear();
													cmd.Parameters.Add("@codcli", OdbcType.Int).Value = fat.fat_inte;
													cmd.Parameters.Add("@codmar", OdbcType.Int).Value = ana.ana_mar;
													cmd.Parameters.Add("@anno", OdbcType.Int).Value = fat.fat_anno;
													dbRead = cmd.ExecuteReader();
													if (dbRead.Read())
													{
														found = true;
														DbUtils.SqlRead(ref dbRead, ref ccli);
													}
													dbRead.Close();
												}

												if (found)
												{
													if (ccli.ccl_tipo == 1)
													{
														if (ccli.ccl_forza_lis)
														{
															if (ccli.ccl_lis == 0)
																rig.rig_prezzo = ana.ana_ult_pr_acquisto;
															else
															{
																ListiniDb lis = new ListiniDb();
																if (ListiniDb.Search(ref cmd, rig.rig_art, ccli.ccl_lis, ref lis))
																	rig.rig_prezzo = lis.lis_prezzo;
															}
														}

														rig.rig_sconto1 = ccli.ccl_sconto;
														rig.rig_sconto2 = ccli.ccl_sconto2;
														rig.rig_sconto3 = ccli.ccl_sconto3;
														rig.rig_sconto4 = 0;
														rig.rig_sconto5 = 0;
														rig.rig_sconto6 = 0;
														rig.rig_sconto7 = 0;
														rig.rig_scomerce = 0;
														rig.rig_scovalore = 0;
													}
													else if (ccli.ccl_tipo == 3)
													{
														rig.rig_prezzo = ccli.ccl_sconto;
														rig.rig_sconto1 = 0;
														rig.rig_sconto2 = 0;
														rig.rig_sconto3 = 0;
														rig.rig_sconto4 = 0;
														rig.rig_sconto5 = 0;
														rig.rig_sconto6 = 0;
														rig.rig_sconto7 = 0;
														rig.rig_scomerce = 0;
														rig.rig_scovalore = 0;
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}

				// This last step removes the article's VAT from whatever price the stages above
				// produced, unless the line is flagged VAT-inclusive. For example, 122 at a rate
				// of 22 becomes 100.
				if (DbUtils.GetImpoOptions().dit_iva_inc != 0 && rig.rig_iva_inclusa == 0)
				{
					CodivaDb codIva = new CodivaDb();
					CodivaDb.Search(ref cmd, ana.ana_iva, ref codIva);
					rig.rig_prezzo = Math.Round(rig.rig_prezzo / (1.0 + (codIva.iva_aliq / 100.0)), 5, MidpointRounding.AwayFromZero);
					rig.rig_iva_inclusa = 0;
				}
			}
		}

		/// <summary>
		/// Fills a line from article ana in the context of document fat: description, deposit, VAT,
		/// unit, taxes, pack size and price. It then adds display values (lists 1 to 3, stock, last
		/// purchase price) and finally converts the price to the customer's VAT rate when needed.
		/// rig_dep, rig_iva_cli, rig_usecoef and rig_tipo must be set beforehand.
		/// </summary>
		public static void SetupRow(ref OdbcCommand cmd, FattureDb fat, ArtAnagDb ana, ref FatRowDb rig)
		{
			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand tempCmd = new OdbcCommand() { Connection = conn };
					SetupRow(ref tempCmd, fat, ana, ref rig);
					conn.Close();
				}
			}
			else
			{
				ArtDescDb descRig = new ArtDescDb();
				// The description record is chosen through fat.inte_naz_doc.
				ArtDescDb.GetArtDesc(ref cmd, ana, fat.inte_naz_doc, ref descRig);

				rig.rig_art = ana.ana_codice;
				rig.rig_newdes = descRig.ard_desc1;
				// The second description line is joined with CRLF. Write later strips only
				// trailing CR and LF characters.
				if (!string.IsNullOrWhiteSpace(descRig.ard_desc2))
				{
					rig.rig_newdes += "\r\n";
					rig.rig_newdes += descRig.ard_desc2;
				}

				DepositiDb depTabella = new DepositiDb();
				// The line takes the deposit code returned by the lookup, which replaces the code
				// it had before.
				DepositiDb.Search(ref cmd, rig.rig_dep, ref depTabella);
				rig.rig_dep = depTabella.dep_codice;
				rig.dep_desc = depTabella.dep_desc;

				rig.rig_artfor = ana.ana_cod_fornitore;
				rig.rig_gest_lotto = ana.ana_gest_lotti;
				if (!string.IsNullOrWhiteSpace(ana.ana_codice))
				{
					CodivaDb codIva = new CodivaDb();
					MisureDb misTabella = new MisureDb();
					// For documents of type 10 the line keeps its own rig_iva_inclusa instead of
					// the article's.
					if (fat.fat_tipo != 10)
						rig.rig_iva_inclusa = ana.ana_iva_inclusa;

					// The line's customer VAT code wins. When it does not resolve (iva_codice 0),
					// the article's VAT code is used.
					CodivaDb.Search(ref cmd, rig.rig_iva_cli, ref codIva);
					if (codIva.iva_codice == 0)
						CodivaDb.Search(ref cmd, ana.ana_iva, ref codIva);
					rig.rig_iva = codIva.iva_codice;
					rig.iva_desc = codIva.iva_desc;

					// This changes the caller's ana object, so SetupPrice and ultpracq below see
					// the price without VAT.
					if (ana.ana_iva_inclusa != 0 && rig.rig_tipo == 9)
						ana.ana_ult_pr_acquisto = Math.Round(ana.ana_ult_pr_acquisto / (1.0 + (codIva.iva_aliq / 100.0)), 5, MidpointRounding.AwayFromZero);

					// With rig_usecoef set, the article's multiplier is used. Otherwise the
					// coefficient of the base unit is used.
					if (rig.rig_usecoef != 0)
					{
						rig.rig_coef_mol = ana.ana_coef_mol;
						MisureDb.Search(ref cmd, ana.ana_mis_mol, ref misTabella);
						rig.rig_mis = misTabella.mis_codice;
						rig.mis_desc = misTabella.mis_desc;
						rig.mis_abbr = misTabella.mis_abbr;
					}
					else
					{
						MisureDb.Search(ref cmd, ana.ana_mis, ref misTabella);
						rig.rig_mis = misTabella.mis_codice;
						rig.mis_desc = misTabella.mis_desc;
						rig.mis_abbr = misTabella.mis_abbr;
						rig.rig_coef_mol = misTabella.mis_coef_mol;
					}
				}
				rig.rig_conai = ana.ana_conai;
				rig.rig_raee = ana.ana_raee;
				rig.rig_accise = ana.ana_accise;
				rig.rig_contrassegni = ana.ana_contrassegni;
				rig.rig_qta_conf = ana.ana_pezzi_conf;

				// Must run after the article, deposit and VAT fields above, because SetupPrice
				// reads rig_art, rig_dep, rig_iva_inclusa and the modified ana.
				SetupPrice(ref cmd, fat, ana, ref rig);

				ListiniDb ln1 = new ListiniDb(), ln2 = new ListiniDb(), ln3 = new ListiniDb();
				List<int> depVis = new List<int>();
				List<int> secVis = new List<int>();
				depVis.Clear();
				depVis.Add(rig.rig_dep);
				secVis.Clear();
				secVis.Add(fat.fat_sez);
				// A missing list entry leaves the matching lis_prezzo at its default.
				ListiniDb.Search(ref cmd, ana.ana_codice, 1, ref ln1);
				ListiniDb.Search(ref cmd, ana.ana_codice, 2, ref ln2);
				ListiniDb.Search(ref cmd, ana.ana_codice, 3, ref ln3);
				rig.listino1 = ln1.lis_prezzo;
				rig.listino2 = ln2.lis_prezzo;
				rig.listino3 = ln3.lis_prezzo;
				// Stock is counted for the configured year dit_anno, in the line's deposit and the
				// document's section only.
				rig.esistenza = ArtCounterDb.GetEsistenza(ref cmd, ana.ana_codice, DbUtils.GetImpoOptions().dit_anno, depVis, secVis, 0, 0);

				rig.ultpracq = ana.ana_ult_pr_acquisto;
				rig.qxconf = ana.ana_pezzi_conf;

				if (rig.rig_coef_mol == 0.0)
					rig.rig_coef_mol = 1.0;

				if (rig.rig_coef_mol2 == 0.0)
					rig.rig_coef_mol2 = 1.0;

				// Kit lines are always priced net of VAT.
				if (rig.rig_tipo == 9)
					rig.rig_iva_inclusa = 0;

				// Swaps the article's VAT for the customer's VAT code on documents with fat_rel 0.
				// For example, 122 at 22% gives 122 / 1.22 = 100, and 100 at 10% gives 100 × 1.10
				// = 110. Nothing changes if either code is not found.
				if (DbUtils.GetImpoOptions().dit_iva_inc != 0 && fat.fat_iva_cli != 0 && fat.fat_rel == 0)
				{
					CodivaDb ivaCli = new CodivaDb();
					if(CodivaDb.Search(ref cmd, fat.fat_iva_cli, ref ivaCli))
					{
						CodivaDb ivaArt = new CodivaDb();
						if (CodivaDb.Search(ref cmd, ana.ana_iva, ref ivaArt))
						{
							rig.rig_prezzo = Math.Round(rig.rig_prezzo / (1.0 + (ivaArt.iva_aliq / 100.0)), 5, MidpointRounding.AwayFromZero);
							rig.rig_prezzo = Math.Round(rig.rig_prezzo * (1.0 + (ivaCli.iva_aliq / 100.0)), 5, MidpointRounding.AwayFromZero);
						}
					}
				}
			}
		}



		/// <summary>
		/// Fills data_0 to data_3 and price_0 to price_3 with up to four recent movements of the
		/// line's article from admin.storico1, newest first.
		/// </summary>
		public static void UltimeVendite(ref OdbcCommand cmd, FattureDb fat, ref FatRowDb rig)
		{
			// The slots are cleared before the early returns, so a line without a deposit or an
			// article ends up with empty history.
			rig.data_0 = null;
			rig.data_1 = null;
			rig.data_2 = null;
			rig.data_3 = null;
			rig.price_0 = 0;
			rig.price_1 = 0;
			rig.price_2 = 0;
			rig.price_3 = 0;

			if (rig.rig_dep == 0)
				return;

			if (string.IsNullOrWhiteSpace(rig.rig_art))
				return;

			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand tempCmd = new OdbcCommand() { Connection = conn };
					UltimeVendite(ref tempCmd, fat, ref rig);
					conn.Close();
				}
			}
			else
			{
				// tipo is always 1. rel is 1 for documents of type 9 or 11 and 0 for all other
				// types.
				int rel = 1;
				int tipo = 1;
				if (fat.fat_tipo != 9 && fat.fat_tipo != 11)
				{
					tipo = 1;
					rel = 0;
				}

				string sqlQuery = @"
			SELECT *
			FROM admin.storico1
			WHERE mov_codice = " + rig.rig_art.SqlQuote() + @" AND mov_dep = ? AND mov_tipo = ? AND mov_rel = ? AND mov_cli_for = ?
			ORDER BY mov_data DESC";
				var count = 0;

				// Without a counterpart, the filter becomes mov_cli_for > 0, so movements of any
				// counterpart with a positive code are included.
				if (fat.fat_inte == 0)
					sqlQuery = sqlQuery.Replace("mov_cli_for = ?", "mov_cli_for > ?");
				cmd.CommandText = DbUtils.QueryAdapt(sqlQuery, 4);

				cmd.Parameters.Clear();
				cmd.Parameters.Add("@coddep", OdbcType.Int).Value = rig.rig_dep;
				cmd.Parameters.Add("@tipo", OdbcType.Int).Value = tipo;
				cmd.Parameters.Add("@rel", OdbcType.Int).Value = rel;
				cmd.Parameters.Add("@codcli", OdbcType.Int).Value = fat.fat_inte;

				OdbcDataReader dbRead = cmd.ExecuteReader();
				// Read is called before the count test, so a fifth row is fetched and then
				// discarded before the loop stops.
				while (dbRead.Read() && count < 4)
				{
					MovimentiDb mov = new MovimentiDb();
					DbUtils.SqlRead(ref dbRead, ref mov, MovimentiDb.GetJoinExcludeFields());
					// The stored price is the value returned by MovimentiDb.Recalc for the
					// movement, not mov_prezzo directly.
					var confPrice = MovimentiDb.Recalc(ref mov);
					// The first row (count 0) goes through default into slot 0, and rows 2 to 4
					// fill slots 1 to 3.
					switch (count)
					{
						case 1:
							rig.price_1 = confPrice;
							rig.data_1 = mov.mov_data;
							break;

						case 2:
							rig.price_2 = confPrice;
							rig.data_2 = mov.mov_data;
							break;

						case 3:
							rig.price_3 = confPrice;
							rig.data_3 = mov.mov_data;
							break;

						default:
							rig.price_0 = confPrice;
							rig.data_0 = mov.mov_data;
							break;
					}
					count++;
				}
				dbRead.Close();
			}
		}

		/// <summary>
		/// Resets rig and gives it the defaults of a new line for a document: deposit, VAT code,
		/// unit, causal cost flags, a quantity of 1, multipliers of 1 and the VAT-inclusive
		/// setting. Zero codDep or anno fall back to configured values.
		/// </summary>
		public static void Blank(ref OdbcCommand cmd, int codDep, int anno, short tipo, int nDoc, int codCau, int codLis, int coefMol, int ivaCli, ref FatRowDb rig)
		{
			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand tempCmd = new OdbcCommand() { Connection = conn };
					Blank(ref tempCmd, codDep, anno, tipo, nDoc, codCau, codLis, coefMol, ivaCli, ref rig);
					conn.Close();
				}
			}
			else
			{
				DbUtils.Initialize(ref rig);

				DepositiDb depTabella = new DepositiDb();
				// Tries the requested deposit first. When that deposit does not exist (dep_codice
				// 0), it falls back to the active deposit.
				DepositiDb.Search(ref cmd, codDep != 0 ? codDep : DbUtils.GetImpoOptions().dit_dep_attivo, ref depTabella);
				if (depTabella.dep_codice == 0)
					DepositiDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_dep_attivo, ref depTabella);

				CodivaDb codIva = new CodivaDb();
				CodivaDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_cod_iva, ref codIva);

				MisureDb misUnit = new MisureDb();
				MisureDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_cod_mis, ref misUnit);

				CauMagaDb cau = new CauMagaDb();
				// The causal is read only to copy its cost-centre and job flags to the line.
				CauMagaDb.Search(ref cmd, codCau, ref cau);

				rig.rig_tipo = tipo;
				rig.rig_n_doc = nDoc;
				rig.rig_listino = codLis;
				rig.rig_usecoef = coefMol;
				rig.rig_iva_cli = ivaCli;
				rig.rig_anno = anno != 0 ? anno : DbUtils.GetImpoOptions().dit_anno;
				rig.rig_coef_mol = 1;
				rig.rig_coef_mol2 = 1;
				rig.rig_qta = 1;
				rig.rig_tara_recalc = true;
				rig.rig_dep = depTabella.dep_codice;
				rig.dep_desc = depTabella.dep_desc;
				rig.rig_iva = codIva.iva_codice;
				rig.iva_desc = codIva.iva_desc;
				rig.rig_mis = misUnit.mis_codice;
				rig.mis_desc = misUnit.mis_desc;
				rig.mis_abbr = misUnit.mis_abbr;
                rig.cau_ccosto = cau.cau_ccosto;
                rig.cau_commessa = cau.cau_commessa;
				rig.rig_iva_inclusa = DbUtils.GetImpoOptions().dit_iva_inc;
				if (tipo == 10) // Fattura di Anticipo
					rig.rig_iva_inclusa = 0;
			}
		}

		/// <summary>
		/// Simpler overload that takes every default from configuration, including the active
		/// deposit and list dit_listino, with no customer VAT and no multiplier.
		/// </summary>
		public static void Blank(ref OdbcCommand cmd, ref FatRowDb rig, short tipo, int anno, int numDoc)
		{
			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand tempCmd = new OdbcCommand() { Connection = conn };
					Blank(ref tempCmd, ref rig, tipo, anno, numDoc);
					conn.Close();
				}
			}
			else
			{
				DbUtils.Initialize(ref rig);

				DepositiDb depTabella = new DepositiDb();
				DepositiDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_dep_attivo, ref depTabella);

				CodivaDb codIva = new CodivaDb();
				CodivaDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_cod_iva, ref codIva);

				MisureDb misUnit = new MisureDb();
				MisureDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_cod_mis, ref misUnit);

				rig.rig_tipo = tipo;
				rig.rig_anno = anno;
				rig.rig_n_doc = numDoc;
				rig.rig_listino = DbUtils.GetImpoOptions().dit_listino;
				rig.rig_usecoef = 0;
				rig.rig_iva_cli = 0;
				// The configured dit_anno replaces the anno set a few lines above, so the line
				// ends up with the configured year.
				rig.rig_anno = DbUtils.GetImpoOptions().dit_anno;
				rig.rig_coef_mol = 1;
				rig.rig_coef_mol2 = 1;
				rig.rig_qta = 1;
				rig.rig_tara_recalc = true;
				rig.rig_dep = depTabella.dep_codice;
				rig.dep_desc = depTabella.dep_desc;
				rig.rig_iva = codIva.iva_codice;
				rig.iva_desc = codIva.iva_desc;
				rig.rig_mis = misUnit.mis_codice;
				rig.mis_desc = misUnit.mis_desc;
				rig.mis_abbr = misUnit.mis_abbr;
				rig.rig_iva_inclusa = DbUtils.GetImpoOptions().dit_iva_inc;
				if (tipo == 10) // Fattura di Anticipo
					rig.rig_iva_inclusa = 0;
			}
		}

		/// <summary>
		/// Persists one line according to msg. The steps run in order: concurrency check,
		/// description cleanup, header check and timestamp update, reference validation, Recalc,
		/// default fields, then the SQL for the message. Inserts and updates reload rig through
		/// Reload, using the joined query when joined is set. Failures are raised as RsaException.
		/// </summary>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref FatRowDb rig, ref SerialParam sep, bool joined = false)
		{
			ArtAnagDb ana = new ArtAnagDb();
			FattureDb fat = new FattureDb();
			// Trimmed first so that the empty-string tests and the comparisons below work on
			// trimmed values.
			DbUtils.Trim(ref rig);

			// Imposta l'anno se fornito errato o non impostato
			if (rig.rig_anno == 0)
				rig.rig_anno = DbUtils.GetImpoOptions().dit_anno;

			// Every message except DB_INSERT, DB_ADD_ROW, DB_INS and DB_ADD first reloads the
			// stored line under a write lock. It throws when the line is gone or when its
			// rig_last_update differs from the caller's value.
			switch(msg)
			{
				case DbMessage.DB_INSERT:
				case DbMessage.DB_ADD_ROW:
					break;

				default:
					if (msg != DbMessage.DB_INS && msg != DbMessage.DB_ADD)
					{
						FatRowDb current = new FatRowDb();
						if (!FatRowDb.Search(ref cmd, rig.rig_anno, rig.rig_tipo, rig.rig_n_doc, rig.rig_d_ins, rig.rig_t_ins, ref current, false, false, true))
							throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
						var current_update = current.rig_last_update;
						var to_write_update = rig.rig_last_update;
						if (current_update != to_write_update)
							throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
					}
					break;
			}			

			if (rig.rig_art == null) rig.rig_art = "";
			if (rig.rig_newdes == null) rig.rig_newdes = "";
			// Strips trailing CR and LF characters from the description: "abc\r\n" becomes "abc".
			// The length checks stop the loop on an all-newline text.
			if (rig.rig_newdes.Length > 0)
			{
				var last = rig.rig_newdes.Substring(rig.rig_newdes.Length - 1);
				while ((last == "\n") || (last == "\r"))
				{
					if (rig.rig_newdes.Length == 0) break;
					rig.rig_newdes = rig.rig_newdes.Remove(rig.rig_newdes.Length - 1);
					if (rig.rig_newdes.Length == 0) break;
					last = rig.rig_newdes.Substring(rig.rig_newdes.Length - 1);
				}
			}

			// Every message except DB_REWRITE and DB_INS needs the document header to exist. fat
			// stays blank for those two.
			switch (msg)
			{
				case DbMessage.DB_REWRITE:
				case DbMessage.DB_INS:
					break;

				default:
					if (!FattureDb.Search(ref cmd, rig.rig_anno, rig.rig_tipo, rig.rig_n_doc, ref fat))
					{
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					}

					// A header with a non-zero fat_status blocks the write, unless the message is
					// DB_STORNA or DB_ADD or the service or modify flag is on.
					if (msg != DbMessage.DB_STORNA && msg != DbMessage.DB_ADD && !DbUtils.FlagService() && !DbUtils.FlagModify())
					{
						if (fat.fat_status != 0)
						{
							throw new RsaException(RsaException.StatusMsg, RsaException.StatusErr);
						}
					}
					// Touching the header's fat_last_update marks the document itself as changed
					// whenever one of its lines is written.
					cmd.CommandText = DbUtils.QueryAdapt("UPDATE admin.fatture2 SET fat_last_update = Now() WHERE fat_anno = ? AND fat_tipo = ? AND fat_n_doc = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = rig.rig_anno;
					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = rig.rig_tipo;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = rig.rig_n_doc;
					cmd.ExecuteNonQuery();
					break;
			}

			// Reference checks for DB_INSERT, DB_ADD_ROW, DB_UPDATE, DB_ADD and DB_STORNA:
			// deposit, non-zero and existing VAT, article, unit, operator and lot must all
			// resolve.
			switch (msg)
			{
				case DbMessage.DB_INSERT:
				case DbMessage.DB_ADD_ROW:
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_ADD:
				case DbMessage.DB_STORNA:
					if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_ADD_ROW || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_ADD || msg == DbMessage.DB_STORNA)
					{
						DepositiDb dep = null;
						if (!DepositiDb.Search(ref cmd, rig.rig_dep, ref dep))
						{
							throw new RsaException(RsaException.DepositoMsg, RsaException.DepositoErr);
						}

						CodivaDb codIva = new CodivaDb();
						if (rig.rig_iva == 0)
						{
							throw new RsaException(RsaException.CodivaMsg, RsaException.CodivaErr);
						}
						if (!CodivaDb.Search(ref cmd, rig.rig_iva, ref codIva))
						{
							throw new RsaException(RsaException.CodivaMsg, RsaException.CodivaErr);
						}

						// A line without an article skips the article checks, and ana stays blank.
						if (!string.IsNullOrWhiteSpace(rig.rig_art))
						{
							if (!ArtAnagDb.Search(ref cmd, rig.rig_art, ref ana))
							{
								throw new RsaException(RsaException.ArticoloMsg + " ( " + rig.rig_art + " )", RsaException.ArticoloErr);
							}
							if (rig.rig_qta_conf.TestIfZero())
								rig.rig_qta_conf = ana.ana_pezzi_conf;

							rig.rig_num_conf = 0;
							// The number of packs is rounded to 3 decimals: 10 pieces at 3 per
							// pack gives 3.333. It stays 0 when the pack size is 0.
							if (!rig.rig_qta_conf.TestIfZero())
								rig.rig_num_conf = (float)Math.Round(rig.rig_qta / rig.rig_qta_conf, 3, MidpointRounding.AwayFromZero);

							rig.rig_conai = ana.ana_conai;
							rig.rig_raee = ana.ana_raee;
							rig.rig_accise = ana.ana_accise;
							rig.rig_contrassegni = ana.ana_contrassegni;

							// Stamp-duty articles are accepted only with VAT types 2, 3, 4, 6 or
							// 11. Any other type throws.
							if (ana.ana_bolli)
							{
								switch (codIva.iva_tip)
								{
									case 2:
									case 3:
									case 4:
									case 6:
									case 11:
										rig.rig_bolli = ana.ana_bolli;
										break;
									default:
										throw new RsaException(RsaException.IvaBolliMsg, RsaException.IvaBolliErr);
								}
							}
						}

						MisureDb mis = null;
						if (!MisureDb.Search(ref cmd, rig.rig_mis, ref mis))
						{
							throw new RsaException(RsaException.MisuraMsg, RsaException.MisuraErr);
						}

						TabelleDb operTipo = null;
						if (!TabelleDb.Search(ref cmd, rig.rig_tab_ope, rig.rig_cod_ope, ref operTipo))
						{
							throw new RsaException(RsaException.OperatoreMsg, RsaException.OperatoreErr);
						}

						// The lot must exist only for lot-managed articles whose line names a lot.
						if (ana.ana_gest_lotti && rig.rig_lotto != "")
						{
							LottiDb lotto = null;
							if (!LottiDb.Search(ref cmd, rig.rig_art, rig.rig_lotto, ref lotto))
							{
								throw new RsaException(RsaException.LottoMsg, RsaException.LottoErr);
							}
						}
					}
					break;

				default:
					break;
			}

			switch (msg)
			{
				case DbMessage.DB_INSERT:
				case DbMessage.DB_ADD_ROW:
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_ADD:
					// Recalc runs for the new and updated lines only, before the defaults below
					// and before the SQL.
					if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_ADD_ROW || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_ADD)
					{
						rig.Recalc(ref cmd);
					}
					break;

				default:
					break;
			}

			switch (msg)
			{
				case DbMessage.DB_REWRITE:
				case DbMessage.DB_INS:
					break;

				default:
					// The counterpart comes from the header, which was loaded only for messages
					// other than DB_REWRITE and DB_INS.
					rig.rig_righe = 9;

					if (fat.fat_inte != 0)
						rig.rig_inte = fat.fat_inte;
					break;
			}

			// Falls back to the header's year, then to the configured one.
			if (rig.rig_anno == 0)
				rig.rig_anno = fat.fat_anno != 0 ? fat.fat_anno : DbUtils.GetImpoOptions().dit_anno;

			// A zero colour or operator code also clears its table type, so no type is stored
			// without a code.
			if (rig.rig_cod_col == 0)
				rig.rig_tab_col = 0;

			if (rig.rig_cod_ope == 0)
				rig.rig_tab_ope = 0;

			if (rig.rig_coef_mol.TestIfZero())
				rig.rig_coef_mol = 1.0;

			if (rig.rig_coef_mol2.TestIfZero())
				rig.rig_coef_mol2 = 1.0;

			switch (msg)
			{
				case DbMessage.DB_ADD:
				case DbMessage.DB_INS:
					// Inserts the line and retries on a duplicate key. Any other ODBC error
					// propagates.
					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref rig, GetTableName(), null, ExcludeFields);
							cmd.ExecuteNonQuery();
							Reload(ref cmd, ref rig, joined);
						}
						catch (OdbcException e)
						{
							if (DbUtils.IsDupKeyErr(e))
							{
								// A key clash moves the insert time on by one second: a line at
								// 10:15:30 that collides is retried at 10:15:31, and so on until a
								// free second is found.
								rig.rig_t_ins = rig.rig_t_ins + new TimeSpan(0, 0, 1);
								continue;
							}
							throw;
						}

						break;
					}
					// Serials are stored only when the line has both an article and a deposit.
					if (string.Compare(rig.rig_art, "") != 0 && rig.rig_dep != 0)
						FatSerialDb.StoreSerialFat(ref cmd, rig, sep);
					break;

				case DbMessage.DB_INSERT:
				case DbMessage.DB_ADD_ROW:

					// A line without an insert date gets the current date and time when its time
					// is missing or has a seconds part of 0.
					if (rig.rig_d_ins == null && (rig.rig_t_ins == null || rig.rig_t_ins.Value.Seconds == 0))
					{
						rig.rig_d_ins = DateTime.Now;
						// Truncated to whole seconds, which matches the one-second steps of the
						// retry below.
						rig.rig_t_ins = new TimeSpan(rig.rig_d_ins.Value.Hour, rig.rig_d_ins.Value.Minute, rig.rig_d_ins.Value.Second);
					}

					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref rig, GetTableName(), null, ExcludeFields);
							cmd.ExecuteNonQuery();
							Reload(ref cmd, ref rig, joined);
						}
						catch (OdbcException e)
						{
							if (DbUtils.IsDupKeyErr(e))
							{
								rig.rig_t_ins = rig.rig_t_ins + new TimeSpan(0, 0, 1);
								continue;
							}
							throw;
						}

						break;
					}
					if (string.Compare(rig.rig_art, "") != 0 && rig.rig_dep != 0)
						FatSerialDb.StoreSerialFat(ref cmd, rig, sep);

					break;

				case DbMessage.DB_UPDATE:
					// The old serials are removed before the update, and the current ones from sep
					// are stored again afterwards.
					FatSerialDb.RemoveSerialFat(ref cmd, rig);
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref rig, GetTableName(), "WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? AND rig_d_ins = ? AND rig_t_ins = ?", ExcludeFields);
					// ODBC binds ? markers by position, so the key parameters are added in WHERE
					// clause order after the SET part built by SqlCommand.
					cmd.Parameters.Add("@anno", OdbcType.SmallInt).Value = rig.rig_anno;
					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = rig.rig_tipo;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = rig.rig_n_doc;
					cmd.Parameters.Add("@data", OdbcType.DateTime).Value = rig.rig_d_ins;
					cmd.Parameters.Add("@time", OdbcType.Time).Value = rig.rig_t_ins;
					cmd.ExecuteNonQuery();
					if (string.Compare(rig.rig_art, "") != 0 && rig.rig_dep != 0)
						FatSerialDb.StoreSerialFat(ref cmd, rig, sep);
					Reload(ref cmd, ref rig, joined);
					break;

				// Plain rewrite with no header checks, no validation and no serial handling.
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref rig, GetTableName(), "WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? AND rig_d_ins = ? AND rig_t_ins = ?", ExcludeFields);
					cmd.Parameters.Add("@anno", OdbcType.SmallInt).Value = rig.rig_anno;
					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = rig.rig_tipo;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = rig.rig_n_doc;
					cmd.Parameters.Add("@data", OdbcType.DateTime).Value = rig.rig_d_ins;
					cmd.Parameters.Add("@time", OdbcType.Time).Value = rig.rig_t_ins;
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref rig, joined);
					break;

				// Linked integration rows, picking-box rows and serials are deleted before the
				// line itself, all matched on the same five-part key.
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					//* cancella i record agganciati
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.fatinteg WHERE itg_anno = ? AND itg_tipo = ? AND itg_n_doc = ? AND itg_d_ins = ? AND itg_t_ins = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.SmallInt).Value = rig.rig_anno;
					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = rig.rig_tipo;
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = rig.rig_n_doc;
					cmd.Parameters.Add("@data", OdbcType.DateTime).Value = rig.rig_d_ins;
					cmd.Parameters.Add("@time", OdbcType.Time).Value = rig.rig_t_ins;
					cmd.ExecuteNonQuery();

					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.prelebox WHERE prl_anno = ? AND prl_tipo = ? AND prl_n_doc = ? AND prl_d_ins = ? AND prl_t_ins = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.SmallInt).Value = rig.rig_anno;
					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = rig.rig_tipo;
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = rig.rig_n_doc;
					cmd.Parameters.Add("@data", OdbcType.DateTime).Value = rig.rig_d_ins;
					cmd.Parameters.Add("@time", OdbcType.Time).Value = rig.rig_t_ins;
					cmd.ExecuteNonQuery();


					FatSerialDb.RemoveSerialFat(ref cmd, rig);

					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM " + GetTableName() + " WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? AND rig_d_ins = ? AND rig_t_ins = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.SmallInt).Value = rig.rig_anno;
					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = rig.rig_tipo;
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = rig.rig_n_doc;
					cmd.Parameters.Add("@data", OdbcType.DateTime).Value = rig.rig_d_ins;
					cmd.Parameters.Add("@time", OdbcType.Time).Value = rig.rig_t_ins;
					cmd.ExecuteNonQuery();
					break;

				case DbMessage.DB_STORNA:
				case DbMessage.DB_RIMUOVI:
				case DbMessage.DB_RICREA:
				case DbMessage.DB_RISCRIVI:
					switch (msg)
					{
						case DbMessage.DB_STORNA:
							// Lines of type 6 skip the counter adjustment and only rewrite the
							// line.
							if (rig.rig_tipo != 6)
							{
								ArtCounterDb aco = new ArtCounterDb();
								// When no counter exists yet for the article, deposit, year,
								// section, tag and colour, a blank one is inserted with those
								// keys.
								if (!ArtCounterDb.Search(ref cmd, rig.rig_art, rig.rig_dep, rig.rig_anno, fat.fat_sez, rig.rig_idxtag, rig.rig_cod_col, ref aco))
								{
									DbUtils.Initialize(ref aco);
									aco.aco_codice = rig.rig_art;
									aco.aco_dep = rig.rig_dep;
									aco.aco_anno = DbUtils.GetImpoOptions().dit_anno;
									aco.aco_sez = fat.fat_sez;
									aco.aco_col = rig.rig_cod_col;
									aco.aco_idxtag = rig.rig_idxtag;
									cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref aco, ArtCounterDb.GetTableName());
									cmd.ExecuteNonQuery();
								}

								if (rig.rig_tipo == 7)
								{
									// Lines of type 7 reduce the customer-ordered quantity by
									// sep.qta × rig_coef_mol × rig_coef_mol2: 5 × 2 × 1 gives 10.
									aco.aco_qta_ord_cli -= sep.qta * rig.rig_coef_mol * rig.rig_coef_mol2;
								}
								else
								{
									// For documents with fat_tabacchi set, the article weight is
									// converted to kilograms. "Gg." and "Gr." divide by 1000,
									// "Hg." by 10, "Q." multiplies by 100 and "T." by 1000.
									if (fat.fat_tabacchi != 0)
									{
										// Calcola il peso in Kg dell'articolo se il peso è differente
										double peso_in_kg = 0;
										if (ana.ana_peso_mis == "Gg.")
											peso_in_kg = ana.ana_peso / 1000;

										if (ana.ana_peso_mis == "Gr.")
											peso_in_kg = ana.ana_peso / 1000;

										if (ana.ana_peso_mis == "Hg.")
											peso_in_kg = ana.ana_peso / 10;

										if (ana.ana_peso_mis == "Kg.")
											peso_in_kg = ana.ana_peso;

										if (ana.ana_peso_mis == "Q.")
											peso_in_kg = ana.ana_peso * 100;

										if (ana.ana_peso_mis == "T.")
											peso_in_kg = ana.ana_peso * 1000;

										// A line measured in "Kg." turns the weight into pieces: 2
										// kg of a 500 "Gr." article is 2 / 0.5 = 4 before the
										// multipliers. An unknown unit gives 0 and falls back to
										// the plain quantity.
										if (!peso_in_kg.TestIfZero() && rig.rig_peso_mis == "Kg.")
											aco.aco_qta_ord_for -= Math.Round((sep.qta / peso_in_kg), 3, MidpointRounding.AwayFromZero) * rig.rig_coef_mol * rig.rig_coef_mol2;
										else
											aco.aco_qta_ord_for -= sep.qta * rig.rig_coef_mol * rig.rig_coef_mol2;
									}
									else
										aco.aco_qta_ord_for -= sep.qta * rig.rig_coef_mol * rig.rig_coef_mol2;
								}
							}

							// The reversed line is then written with the same key parameters as an
							// update.
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref rig, GetTableName(), "WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? AND rig_d_ins = ? AND rig_t_ins = ?", ExcludeFields);
							cmd.Parameters.Add("@anno", OdbcType.Int).Value = rig.rig_anno;
							cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = rig.rig_tipo;
							cmd.Parameters.Add("@codice", OdbcType.Int).Value = rig.rig_n_doc;
							cmd.Parameters.Add("@data", OdbcType.DateTime).Value = rig.rig_d_ins;
							cmd.Parameters.Add("@time", OdbcType.Time).Value = rig.rig_t_ins;
							cmd.ExecuteNonQuery();
							break;

						case DbMessage.DB_RIMUOVI:
						case DbMessage.DB_RICREA:
						case DbMessage.DB_RISCRIVI:
							break;

						default:
							break;

					}
					break;

				default:
					break;
			}
		}





		/// <summary>
		/// Replaces rig with the stored line, through the joined query when joined is set. Search
		/// resets rig first, so fields that are not read come back at their defaults. Throws the
		/// deleted error when the line no longer exists.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref FatRowDb rig, bool joined)
		{
			if (!Search(ref cmd, rig.rig_anno, rig.rig_tipo, rig.rig_n_doc, rig.rig_d_ins, rig.rig_t_ins, ref rig, joined))
			{
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
			}
		}
	}
}
