using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Anagrafica articoli: one row of admin.artanag, keyed by ana_codice. The joined query adds
	/// the descriptions of the unit, category, VAT code, department, brand and season; esistenza
	/// and disponibilita are filled by ReadRelated and by the searches that read a barcode.
	/// </summary>
	public class ArtAnagDb
	{
		public string ana_codice { get; set; }
		public string ana_desc1 { get; set; }
		public string ana_desc2 { get; set; }
		public string ana_cod_ean_ass { get; set; }
		public double ana_coef_mol { get; set; }
		public string ana_cod_fornitore { get; set; }
		public int ana_for_abituale { get; set; }
		public int ana_for_alternativo { get; set; }
		public string ana_gruppo { get; set; }
		public string ana_sottog { get; set; }
		public int ana_mis { get; set; }
		public int ana_mis_mol { get; set; }
		public int ana_mer { get; set; }
		public int ana_iva { get; set; }
		public int ana_rep { get; set; }
		public int ana_mar { get; set; }
		public int ana_sta { get; set; }
		public int ana_mas { get; set; }
		public int ana_con { get; set; }
		public int ana_sot { get; set; }
		public short ana_iva_inclusa { get; set; }
		public short ana_venapeso { get; set; }
		public short ana_tipo_web { get; set; }
		public short ana_test { get; set; }
		public short ana_esclis { get; set; }
		public short ana_deleted { get; set; }
		public short ana_complistino { get; set; }
		public short ana_scaglione_agente { get; set; }
		public int ana_tag { get; set; }
		public int ana_web { get; set; }
		public int ana_web_id { get; set; }
		public bool ana_gest_lotti { get; set; }
		public bool ana_gest_seriali { get; set; }
		public bool ana_moved { get; set; }
		public bool ana_conto { get; set; }
		public bool ana_bolli { get; set; }
		public bool ana_quotazione { get; set; }
		public bool ana_no_eti_print { get; set; }
		public bool ana_esc_statistiche { get; set; }
		public bool ana_trasf1 { get; set; }
		public bool ana_trasf2 { get; set; }
		public bool ana_trasf3 { get; set; }
		public bool ana_trasf4 { get; set; }
		public float ana_accise { get; set; }
		public float ana_contrassegni { get; set; }
		public float ana_raee { get; set; }
		public float ana_conai { get; set; }
		public float ana_pezzi_conf { get; set; }
		public double ana_peso { get; set; }
		public string ana_peso_mis { get; set; }
		public double ana_comp_age { get; set; }
		public double ana_sconto_agente { get; set; }
		public double ana_ult_pr_acquisto { get; set; }
		public double ana_pen_pr_acquisto { get; set; }
		public double ana_ult_pr_acq_non_sco { get; set; }
		public int ana_iva_ult_pr_acquisto { get; set; }
		public int ana_iva_pen_pr_acquisto { get; set; }
		public double ana_sco_acq1 { get; set; }
		public double ana_sco_acq2 { get; set; }
		public double ana_sco_acq3 { get; set; }
		public double ana_sco_acq4 { get; set; }
		public double ana_sco_acq5 { get; set; }
		public double ana_sco_acq6 { get; set; }
		public double ana_sco_acq7 { get; set; }
		public double ana_sco_acq8 { get; set; }
		public DateTime? ana_ult_acquisto { get; set; }
		public DateTime? ana_pen_acquisto { get; set; }
		public DateTime? ana_ult_vendita { get; set; }
		public DateTime? ana_ult_ord_cli { get; set; }
		public DateTime? ana_ult_ord_for { get; set; }
		public DateTime? ana_d_prima_ven { get; set; }
		public DateTime? ana_d_primo_acq { get; set; }
		public DateTime? ana_d_creazione { get; set; }
		public DateTime? ana_datainv { get; set; }
		public DateTime? ana_data_npo { get; set; }
		public DateTime? ana_data_in_assortimento { get; set; }
		public DateTime? ana_data_in_assortfatto { get; set; }
		public string ana_user { get; set; }
		public DateTime? ana_last_update { get; set; }
		public DateTime? ana_last_web_update { get; set; }

		// Joined fields
		public string mis_desc { get; set; }
		public string mis_abbr { get; set; }
		public string mer_desc { get; set; }
		public string mer_abbr { get; set; }
		public string iva_desc { get; set; }
		public string rep_desc { get; set; }
		public string mar_desc { get; set; }
		public string sta_desc { get; set; }
		public string img_data { get; set; }

		// Calculated fields
		public double esistenza { get; set; }
		public double disponibilita { get; set; }

		public ArtAnagDb()
		{
			ArtAnagDb self = this;
			DbUtils.Initialize(ref self);
		}

		/// <summary>
		/// Fields read from the join or calculated, never written to admin.artanag.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>
		{
			"mis_desc", "mis_abbr", "mer_desc", "mer_abbr", "iva_desc", "rep_desc", "mar_desc", "sta_desc", "img_data",
			"esistenza", "disponibilita"
		};

		private static readonly string JoinQuery = @"
			SELECT artanag.*, mis_desc, mis_abbr, mer_desc, iva_desc, rep_desc, mar_desc, sta_desc, img_data
			FROM admin.artanag
			LEFT JOIN admin.misure ON ana_mis = mis_codice
			LEFT JOIN admin.catmerc1 ON ana_mer = mer_codice
			LEFT JOIN admin.codiva ON ana_iva = iva_codice
			LEFT JOIN admin.reparti ON ana_rep = rep_codice
			LEFT JOIN admin.marchi ON ana_mar = mar_codice
			LEFT JOIN admin.stagioni ON ana_sta = sta_codice
			LEFT JOIN admin.artimag2 ON (ana_codice = img_codice AND img_formato = 1)";

		public static string GetTableDescription() => "Anagrafica Articoli";

		public static string GetJoinQuery() => JoinQuery;

		public static List<string> GetJoinExcludeFields() => ExcludeFields;

		/// <summary>
		/// Looks up the article by code. A blank code counts as found and leaves ana initialized;
		/// when ana is null only the existence is tested.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, string codice, ref ArtAnagDb ana, bool joined = false, bool writeLock = false)
		{
			if (ana != null)
				DbUtils.Initialize(ref ana);

			if (string.IsNullOrWhiteSpace(codice))
				return true;

			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand cmd2 = new OdbcCommand { Connection = conn };
					bool result = Search(ref cmd2, codice, ref ana, joined, writeLock);
					conn.Close();
					return result;
				}
			}

			string strCmd;
			if (joined)
				strCmd = JoinQuery + " WHERE ana_codice = ?";
			else
				strCmd = "SELECT * FROM admin.artanag WHERE ana_codice = ?";
			if (writeLock && !joined)
				strCmd += DbUtils.GetSearchLockString();

			cmd.CommandText = DbUtils.QueryAdapt(strCmd, 1, 0);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = codice.Trim();

			OdbcDataReader dr = cmd.ExecuteReader();
			bool found = dr.HasRows;
			while (ana != null && dr.Read())
				DbUtils.SqlRead(ref dr, ref ana, joined ? null : ExcludeFields);
			dr.Close();

			return found;
		}

		/// <summary>
		/// Looks up the article by its code and, failing that, by one of its barcodes. conf is the
		/// quantity the code stands for: 1 for the article code, the barcode's quantity for a
		/// barcode.
		/// </summary>
		public static bool FullSearch(ref OdbcCommand cmd, string codice, ref ArtAnagDb ana, out double conf, bool joined = false)
		{
			conf = 1.0;

			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand cmd2 = new OdbcCommand { Connection = conn };
					bool result = FullSearch(ref cmd2, codice, ref ana, out conf, joined);
					conn.Close();
					return result;
				}
			}

			if (string.IsNullOrWhiteSpace(codice))
			{
				if (ana != null)
					DbUtils.Initialize(ref ana);
				return false;
			}

			codice = codice.Trim().ToUpper();
			if (Search(ref cmd, codice, ref ana, joined))
				return true;

			BarcodeDb bar = new BarcodeDb();
			if (BarcodeDb.Search(ref cmd, codice, ref bar) && !string.IsNullOrWhiteSpace(bar.bar_codart))
			{
				if (Search(ref cmd, bar.bar_codart, ref ana, joined))
				{
					conf = bar.bar_qta;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Purchase price without VAT: for an article bought VAT included (ana_iva_inclusa) the VAT
		/// of the last purchase (ultimo) or of the one before is taken off, the article's VAT code
		/// standing in when the purchase has none. Rounded to 5 decimals.
		/// </summary>
		public double GetPrezzoAcqImponibile(double prezzo, bool ultimo)
		{
			if (ana_iva_inclusa == 0)
				return prezzo;

			int codiva = ultimo ? ana_iva_ult_pr_acquisto : ana_iva_pen_pr_acquisto;
			if (codiva == 0)
				codiva = ana_iva;
			CodivaDb iva = new CodivaDb();
			OdbcCommand cmd = null;
			if (codiva == 0 || !CodivaDb.Search(ref cmd, codiva, ref iva))
				return prezzo;
			return Math.Round(prezzo / (1 + iva.iva_aliq / 100), 5, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Blank article: the empty record, a conversion factor of 1, stock kept (ana_test) and the
		/// creation date.
		/// </summary>
		public static void Blank(ref OdbcCommand cmd, ref ArtAnagDb ana)
		{
			if (ana == null)
				ana = new ArtAnagDb();
			DbUtils.Initialize(ref ana);

			ana.ana_coef_mol = 1.0;
			ana.ana_test = 1;
			ana.ana_d_creazione = DateTime.Now;
		}

		/// <summary>
		/// Fills the calculated fields of the article for one warehouse and section (0 for all),
		/// one tag and colour, and gives the descriptions in the language of nazione.
		/// </summary>
		public static void ReadRelated(ref OdbcCommand cmd, ref ArtAnagDb ana, string nazione, int deposito, int sezione, int idxtag, int colore)
		{
			if (ana == null || string.IsNullOrWhiteSpace(ana.ana_codice))
				return;

			if (!string.IsNullOrWhiteSpace(nazione))
			{
				ArtDescDb ard = new ArtDescDb();
				ArtDescDb.GetArtDesc(ref cmd, ana, nazione, ref ard);
				ana.ana_desc1 = ard.ard_desc1;
				ana.ana_desc2 = ard.ard_desc2;
			}

			List<int> depArr = new List<int>();
			if (deposito != 0)
				depArr.Add(deposito);
			List<int> sezArr = new List<int>();
			if (sezione != 0)
				sezArr.Add(sezione);

			ArtCounterDb aco = ArtCounterDb.GetArtCounter(ref cmd, ana.ana_codice, DbUtils.GetImpoOptions().dit_anno, depArr, sezArr, idxtag, colore);
			ana.esistenza = aco.aco_esist_attuale;
			ana.disponibilita = aco.aco_esist_attuale - aco.aco_qta_ord_cli + aco.aco_qta_ord_for;
		}

		/// <summary>
		/// Changes an article code to another in the article file and in the files of this part
		/// that name the article; returns the number of rows changed.
		/// </summary>
		public static int VariaCodice(ref OdbcCommand cmd, string oldCodice, string newCodice)
		{
			string[] updates =
			{
				"UPDATE admin.artanag SET ana_codice = ?, ana_last_update = CURRENT_TIMESTAMP WHERE ana_codice = ?",
				"UPDATE admin.artanag SET ana_cod_ean_ass = ? WHERE ana_cod_ean_ass = ?",
				"UPDATE admin.barcode SET bar_codart = ? WHERE bar_codart = ?",
				"UPDATE admin.listini1 SET lis_art = ? WHERE lis_art = ?",
				"UPDATE admin.varlis1 SET vli_art = ? WHERE vli_art = ?",
				"UPDATE admin.artfor SET afo_codart = ? WHERE afo_codart = ?",
				"UPDATE admin.artdesc SET ard_codart = ? WHERE ard_codart = ?",
				"UPDATE admin.artubica SET ubi_art = ? WHERE ubi_art = ?",
				"UPDATE admin.lotti1 SET lot_codice = ? WHERE lot_codice = ?",
				"UPDATE admin.artcount SET aco_codice = ? WHERE aco_codice = ?",
				"UPDATE admin.movimen2 SET mov_codice = ? WHERE mov_codice = ?",
				"UPDATE admin.storico1 SET mov_codice = ? WHERE mov_codice = ?"
			};

			oldCodice = (oldCodice ?? "").Trim().ToUpper();
			newCodice = (newCodice ?? "").Trim().ToUpper();

			int records = 0;
			foreach (string sql in updates)
			{
				cmd.CommandText = DbUtils.QueryAdapt(sql);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@new", OdbcType.VarChar).Value = newCodice;
				cmd.Parameters.Add("@old", OdbcType.VarChar).Value = oldCodice;
				records += cmd.ExecuteNonQuery();
			}
			return records;
		}

		/// <summary>
		/// Inserts, updates or deletes the article on the caller's command. Updates and deletes
		/// reread the row with a lock and refuse a row changed or deleted meanwhile; a delete is
		/// refused while the article has movements.
		/// </summary>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ArtAnagDb ana, ref object obj, bool joined = false)
		{
			DbUtils.Trim(ref ana);
			ana.ana_codice = (ana.ana_codice ?? "").ToUpper();
			ArtAnagDb anaOld = new ArtAnagDb();

			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				if (!Search(ref cmd, ana.ana_codice, ref anaOld, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				if (anaOld.ana_last_update != ana.ana_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}

			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{
				if (string.IsNullOrWhiteSpace(ana.ana_codice))
					throw new RsaException(RsaException.CampoObbligatorioMsg + " : codice", RsaException.CampoObbligatorioErr);
				if (string.IsNullOrWhiteSpace(ana.ana_desc1))
					throw new RsaException(RsaException.CampoObbligatorioMsg + " (" + ana.ana_codice + "): descrizione", RsaException.CampoObbligatorioErr);
			}

			// A saved article is marked for transfer to the tills and stamped with the user.
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{
				ana.ana_trasf1 = true;
				ana.ana_trasf2 = true;
				ana.ana_trasf3 = true;
				ana.ana_trasf4 = true;
				ana.ana_user = DbUtils.GetUtente() != null ? DbUtils.GetUtente().ute_desc : DbUtils.GetStartupOptions().User;
			}

			switch (msg)
			{
				case DbMessage.DB_INSERT:
					if (ana.ana_d_creazione == null)
						ana.ana_d_creazione = DateTime.Now;
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ana, "admin.artanag", null, ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException oe)
					{
						if (DbUtils.IsDupKeyErr(oe))
							throw new RsaException(RsaException.DuplicateMsg + " (" + ana.ana_codice + ")", RsaException.DuplicateErr);
						throw;
					}
					Reload(ref cmd, ref ana, joined);
					break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ana, "admin.artanag", "WHERE ana_codice = ?", ExcludeFields);
					cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = anaOld.ana_codice;
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref ana, joined);
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.movimen2 WHERE mov_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = anaOld.ana_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg + " (" + anaOld.ana_codice + ")", RsaException.CancelErr);

					foreach (string sql in new[]
					{
						"DELETE FROM admin.barcode WHERE bar_codart = ?",
						"DELETE FROM admin.listini1 WHERE lis_art = ?",
						"DELETE FROM admin.artanag WHERE ana_codice = ?"
					})
					{
						cmd.CommandText = DbUtils.QueryAdapt(sql);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = anaOld.ana_codice;
						cmd.ExecuteNonQuery();
					}
					break;

				// Sync load: inserts the row, or overwrites it when the code is already there; no
				// checks and no reload.
				case DbMessage.DB_BULK_INS:
					ArtAnagDb exists = null;
					if (Search(ref cmd, ana.ana_codice, ref exists, false, true))
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ana, "admin.artanag", "WHERE ana_codice = ?", ExcludeFields);
						cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = ana.ana_codice;
					}
					else
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ana, "admin.artanag", null, ExcludeFields);
					cmd.ExecuteNonQuery();
					break;
			}
		}

		/// <summary>
		/// Rereads the saved row into ana so callers get the stamps set by the database.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref ArtAnagDb ana, bool joined)
		{
			if (!Search(ref cmd, ana.ana_codice, ref ana, joined))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
		}
	}
}
