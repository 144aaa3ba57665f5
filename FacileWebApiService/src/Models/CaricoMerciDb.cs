/*
 * Maps goods-receipt header rows of admin.testate1 to objects and runs their database work:
 * lookup, totals from movements, preparation of a new number, and insert, update and delete. Each
 * public static method takes an OdbcCommand by reference; when it is null the method opens its own
 * connection and calls itself again, otherwise it reuses the caller's command, connection and
 * transaction. A new header typically goes through Blank, which proposes the next free number,
 * then Write with DB_INSERT, which validates linked records, inserts and reloads. Write compares
 * tes_last_update with the stored row before changing an existing header, so the object should
 * come from Search or Reload. GetTotals rebuilds the amount and quantity fields from the rows in
 * admin.movimen2.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// One instance holds one header row; the properties up to tes_qta_lorda mirror table columns,
	/// while the ones after carry joined descriptions, movement rows and per-VAT totals and are
	/// kept out of writes by ExcludeFields.
	/// </summary>
	public class CaricoMerciDb
	{

		public Int32 tes_num { get; set; }
		public DateTime? tes_data { get; set; }
		public Int32 tes_cod_for { get; set; }
		public DateTime? tes_d_fat { get; set; }
		public DateTime? tes_d_doc { get; set; }
		public double tes_sco { get; set; }
		public double tes_imponibile { get; set; }
		public double tes_importo { get; set; }
		public double tes_totale { get; set; }
		public Int32 tes_bloccato { get; set; }
		public Int32 tes_last { get; set; }
		public double tes_qta { get; set; }
		public Int32 tes_colli { get; set; }
		public double tes_tra { get; set; }
		public Int32 tes_coddep { get; set; }
		public Int16 tes_posid { get; set; }
		public string tes_gruppo { get; set; }
		public Int32 tes_pnota { get; set; }
		public Int16 tes_stato { get; set; }
		public DateTime? tes_closed { get; set; }
		public double tes_spese_tra { get; set; }
		public double tes_spese_varie { get; set; }
		public double tes_spese_alt_1 { get; set; }
		public double tes_spese_alt_2 { get; set; }
		public double tes_acconto_0 { get; set; }
		public double tes_acconto_1 { get; set; }
		public double tes_acconto_2 { get; set; }
		public double tes_acconto_3 { get; set; }
		public double tes_acconto_4 { get; set; }
		public DateTime? tes_data_acc_0 { get; set; }
		public DateTime? tes_data_acc_1 { get; set; }
		public DateTime? tes_data_acc_2 { get; set; }
		public DateTime? tes_data_acc_3 { get; set; }
		public DateTime? tes_data_acc_4 { get; set; }
		public double tes_note_credito { get; set; }
		public Int32 tes_oroold { get; set; }
		public string tes_user { get; set; }
		public DateTime? tes_last_update { get; set; }
		public Int32 tes_ult_year_num { get; set; }
		public Int32 tes_cau { get; set; }
		public Int32 tes_sez { get; set; }
		public Boolean tes_controllato { get; set; }
		public Int16 tes_tab_ope { get; set; }
		public Int32 tes_cod_ope { get; set; }
		public Boolean tes_gen_seriali { get; set; }
		public Boolean tes_check_listino { get; set; }
		public string tes_n_ofo_free { get; set; }
		public DateTime? tes_d_ofo { get; set; }
		public DateTime? tes_data_ins { get; set; }
		public Int32 tes_cms { get; set; }
		public Int32 tes_cco { get; set; }
		public string tes_n_fat { get; set; }
		public string tes_n_doc { get; set; }
		public string tes_n_ofo { get; set; }
		public string tes_registro { get; set; }
		public Boolean tes_checked { get; set; }
		public Int32 tes_anomalia { get; set; }
		public Int32 tes_cod_ofo { get; set; }
		public Int32 tes_anno { get; set; }
		public DateTime? tes_created_at { get; set; }
		public Int32 tes_vet { get; set; }
		public float tes_pedane_num { get; set; }
		public float tes_pedane_costo { get; set; }
		public float tes_spese_manodopera { get; set; }
		public float tes_spese_imballaggi { get; set; }
		public Int32 tes_from_anno { get; set; }
		public Int32 tes_from_num { get; set; }
		public float tes_spese_imballaggi_mov { get; set; }
		public double tes_qta_ortofrutta { get; set; }
		public double tes_qta_lorda { get; set; }
		public string dep_desc { get; set; }
		public string for_desc { get; set; }
		public string cau_desc { get; set; }
		public Int16 cau_commessa { get; set; }
		public Int16 cau_ccosto { get; set; }
		public string ope_desc { get; set; }
		public string cms_desc { get; set; }
		public string cco_desc { get; set; }
		public string vet_desc { get; set; }
		public string note { get; set; }
		public List<MovimentiDb> rows { get; set; }
		/// <summary>
		/// Filled by GetTotals with one entry per VAT code of the movements.
		/// </summary>
		public List<CaricoTotals> totals { get; set; }

		/// <summary>
		/// Properties that are not columns of admin.testate1: plain reads skip them so they keep
		/// the values set by Initialize, and Write passes them to SqlCommand so they stay out of
		/// generated INSERT and UPDATE statements. A joined field added to the class needs a
		/// matching entry here.
		/// </summary>
		static readonly List<string> ExcludeFields = new List<string>
		{
			"dep_desc",
			"for_desc",
			"cau_desc",
			"cau_commessa",
			"cau_ccosto",
			"ope_desc",
			"cms_desc",
			"cco_desc",
			"vet_desc",
			"note",
			"rows",
			"totals"
		};

		/* Struttura per la JOIN dalla query principale */
		private static readonly string JoinQuery = @"
			SELECT testate1.*, dep_desc, for_desc, cau_desc, cau_commessa, cau_ccosto, tab_desc AS ope_desc, cms_desc, cco_desc, vet_desc, note = '', rows = null, totals = null
			FROM admin.testate1
			LEFT JOIN admin.depositi ON tes_coddep = dep_codice
			LEFT JOIN admin.fornito1 ON tes_cod_for = for_codice
			LEFT JOIN admin.caumaga1 ON tes_cau = cau_codice
			LEFT JOIN admin.tabelle  ON tes_cod_ope = tab_codice AND tab_tipo = 21
			LEFT JOIN admin.cencosto ON tes_cco = cco_codice
			LEFT JOIN admin.commesse ON tes_cms = cms_codice
			LEFT JOIN admin.vettori1 ON tes_vet = vet_codice
		";

		/// <summary>
		/// Uses the same LEFT JOIN chain as JoinQuery, so a WHERE clause written for the joined
		/// listing, including conditions on description columns, counts exactly the rows that
		/// listing returns; LEFT JOIN keeps headers whose codes have no match, with null
		/// descriptions.
		/// </summary>
		private static readonly string CountQuery = @"
			SELECT COUNT(*)
			FROM admin.testate1
			LEFT JOIN admin.depositi ON tes_coddep = dep_codice
			LEFT JOIN admin.fornito1 ON tes_cod_for = for_codice
			LEFT JOIN admin.caumaga1 ON tes_cau = cau_codice
			LEFT JOIN admin.tabelle  ON tes_cod_ope = tab_codice AND tab_tipo = 21
			LEFT JOIN admin.cencosto ON tes_cco = cco_codice
			LEFT JOIN admin.commesse ON tes_cms = cms_codice
			LEFT JOIN admin.vettori1 ON tes_vet = vet_codice
		";

		/// <summary>
		/// JoinQuery selects every header column plus the lookup descriptions and the placeholder
		/// columns note, rows and totals; callers append their own WHERE clause, as Search does.
		/// </summary>
		public static string GetJoinQuery() {
			return JoinQuery;
		}

		public static string GetCountQuery() {
			return CountQuery;
		}

		/// <summary>
		/// Returns the shared static list itself, so a caller that modifies it changes what Search
		/// and Write exclude.
		/// </summary>
		public static List<string> GetJoinExcludeFields() {
			return ExcludeFields;
		}

		/* Costruttore inizializza tutti i campi all'interno dello script */
		public CaricoMerciDb()
		{
			// this cannot be passed by ref in a class, so a local copy of the reference is handed
			// to DbUtils.Initialize; both point to the same object.
			CaricoMerciDb self = this;
			DbUtils.Initialize(ref self);
		}

		public static string GetTableName()
		{
			return "admin.testate1";
		}

	#region "Ricerca del record sul database"

		/// <summary>
		/// Loads the header with key (anno, codice) into tes and returns whether a row exists. With
		/// joined the lookup descriptions are filled as well; without it the ExcludeFields
		/// properties keep their initialized values. A null tes still runs the query and only
		/// reports existence.
		/// </summary>
		public static Boolean Search(ref OdbcCommand cmd, Int32 anno, Int32 codice, ref CaricoMerciDb tes, Boolean joined = false, Boolean writeLock = false) {

			// tes is reset first, so when no row matches the caller gets an initialized object
			// rather than stale data.
			if (tes != null) {
				DbUtils.Initialize(ref tes);
			}

			// A zero number is reported as found without touching the database, leaving tes
			// freshly initialized.
			if (codice == 0) {
				return true;
			}

			// No command supplied: a connection is opened for this call only and the method
			// recurses with a command bound to it; the using block disposes the connection even if
			// the query throws.
			if (cmd == null) {
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString())) {
					conn.Open();
                    OdbcCommand cmd2 = new OdbcCommand {
                        Connection = conn
                    };
                    bool result = Search(ref cmd2, anno, codice, ref tes, joined, writeLock);
					conn.Close();
					return result;
				}
			} else {
				String sql;

				if (joined == true) {
					sql = JoinQuery + " WHERE tes_anno = ? AND tes_num = ?";
				} else {
					sql = "SELECT * FROM admin.testate1 WHERE tes_anno = ? AND tes_num = ?";
				}

				// The lock suffix is added only to the single-table query, so joined reads never
				// take a write lock.
				if (writeLock == true && joined == false) {
					sql += DbUtils.GetSearchLockString();
				}

				cmd.CommandText = DbUtils.QueryAdapt(sql);

				// The command may be shared with earlier calls, so old parameters are cleared; the
				// two are positional and must follow the order of the ? placeholders, year first.
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

				OdbcDataReader rdr = cmd.ExecuteReader();
				// Any matching row counts as found; if several matched, each would overwrite tes
				// and the last read would win.
				if (rdr.HasRows) {
					while (tes != null && rdr.Read()) {
						if (joined == true) {
							DbUtils.SqlRead(ref rdr, ref tes);
						} else {
							DbUtils.SqlRead(ref rdr, ref tes, ExcludeFields);
						}
					}
					rdr.Close();
					return true;
				}

				rdr.Close();
				return false;
			}
		}
		#endregion

	#region "GetTotals: ritorna i totali del documento da db"

		/// <summary>
		/// Recomputes the header's quantities and amounts from its movements with mov_tipo 0 for
		/// this year and number, grouped by VAT code, and rebuilds totals. tes_anno and tes_num
		/// must already be set. Whether movement totals include VAT is taken from dit_iva_inc.
		/// </summary>
		public static void GetTotals(ref OdbcCommand cmd, ref CaricoMerciDb tes) {

			if (cmd == null) {
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString())) {
					conn.Open();
                    OdbcCommand cmd2 = new OdbcCommand {
                        Connection = conn
                    };
                    GetTotals(ref cmd2, ref tes);
				}
			} else {
				// Accumulated fields are zeroed first so repeated calls do not add up; transport
				// costs start from pallets times pallet cost, e.g. 3 × 12.50 = 37.50, and each VAT
				// group then adds its sum of quantity × cost.
				tes.tes_imponibile = 0;
				tes.tes_importo = 0;
				tes.tes_totale = 0;
				tes.tes_qta = 0;
				tes.tes_qta_lorda = 0;
				tes.tes_colli = 0;
				tes.tes_spese_tra = tes.tes_pedane_num * tes.tes_pedane_costo;
				tes.tes_spese_imballaggi_mov = 0;
				tes.tes_qta_ortofrutta = 0;

				// A new list replaces the old one, so VAT lines from an earlier call disappear;
				// with no movements the list stays empty and every total stays zero except the
				// pallet part of tes_spese_tra.
				tes.totals = null;
				tes.totals = new List<CaricoTotals>();	

				// quantita is net of tare and quantita_lorda is gross; the inner join with
				// admin.codiva leaves out movements whose VAT code has no row there.
				cmd.CommandText = DbUtils.QueryAdapt(@"
			SELECT mov_iva, iva_desc, iva_aliq, SUM(mov_colli) AS colli, SUM(mov_quantita - mov_tara) AS quantita, SUM(mov_quantita) AS quantita_lorda, SUM(mov_quantita * mov_spese) AS spese_tra, SUM(mov_totale) AS totale, SUM(mov_imballaggi) AS imballaggi
			FROM admin.movimen2
			JOIN admin.codiva ON mov_iva = iva_codice
			WHERE mov_anno = ? ANd mov_num_car = ? AND mov_tipo = 0
			GROUP BY mov_iva, iva_desc, iva_aliq
            ORDER BY mov_iva
			");

				cmd.Parameters.Clear();
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = tes.tes_anno;
				cmd.Parameters.Add("@num", OdbcType.Int).Value = tes.tes_num;

				OdbcDataReader rdr = cmd.ExecuteReader();
				while (rdr.Read()) {
					Int32 codiva = rdr.GetInt32(rdr.GetOrdinal("mov_iva"));

					tes.tes_colli += rdr.GetInt32(rdr.GetOrdinal("colli"));
					tes.tes_qta += rdr.GetDouble(rdr.GetOrdinal("quantita"));
					tes.tes_qta_lorda += rdr.GetDouble(rdr.GetOrdinal("quantita_lorda"));
					tes.tes_spese_tra += rdr.GetDouble(rdr.GetOrdinal("spese_tra"));
					tes.tes_spese_imballaggi_mov += rdr.GetFloat(rdr.GetOrdinal("imballaggi"));

					bool found = false;
					// A VAT code already present in the list is merged into its existing entry
					// instead of adding a second one.
					foreach (CaricoTotals item in tes.totals) {
						if (item.cod_iva == codiva) {
							if (DbUtils.GetImpoOptions().dit_iva_inc != 0) {
								item.totale += rdr.GetDouble(rdr.GetOrdinal("totale"));
								item.imponibile += Math.Round(item.totale / (1 + (item.aliquota / 100)), 2, MidpointRounding.AwayFromZero);
								item.imposta = item.totale - item.imponibile;

								tes.tes_totale += item.totale;
								tes.tes_imponibile += item.imponibile;
								tes.tes_importo += item.imposta;
							} else {
								item.imponibile += rdr.GetDouble(rdr.GetOrdinal("totale"));
								item.totale += Math.Round(item.imponibile * (1 + (item.aliquota / 100)), 2, MidpointRounding.AwayFromZero);
								item.imposta = item.totale - item.imponibile;

								tes.tes_totale += item.totale;
								tes.tes_imponibile += item.imponibile;
								tes.tes_importo += item.imposta;
							}
							found = true;
							break;
						}
					}
					// First row for this VAT code: a new entry gets the code's trimmed description
					// and rate, and its amounts are also added to the header totals.
					if (found == false) {
						CaricoTotals itm = new CaricoTotals();
						itm.cod_iva = codiva;
						itm.des_iva = rdr.GetString(rdr.GetOrdinal("iva_desc")).Trim();
						itm.aliquota = rdr.GetDouble(rdr.GetOrdinal("iva_aliq"));

						// With VAT-inclusive totals the sum is the gross and the net is derived,
						// e.g. totale 122.00 at 22% gives imponibile Math.Round(122 / 1.22, 2) =
						// 100.00 and imposta 22.00; otherwise the sum is the net and the gross is
						// derived, 100.00 giving 122.00. The tax is the difference, so net plus
						// tax equals gross exactly.
						if (DbUtils.GetImpoOptions().dit_iva_inc != 0) {
							itm.totale = rdr.GetDouble(rdr.GetOrdinal("totale"));
							itm.imponibile = Math.Round(itm.totale / (1 + (itm.aliquota / 100)), 2, MidpointRounding.AwayFromZero);
							itm.imposta = itm.totale - itm.imponibile;

							tes.tes_totale += itm.totale;
							tes.tes_imponibile += itm.imponibile;
							tes.tes_importo += itm.imposta;
						} else {
							itm.imponibile = rdr.GetDouble(rdr.GetOrdinal("totale"));
							itm.totale = Math.Round(itm.imponibile * (1 + (itm.aliquota / 100)), 2, MidpointRounding.AwayFromZero);
							itm.imposta = itm.totale - itm.imponibile;

							tes.tes_totale += itm.totale;
							tes.tes_imponibile += itm.imponibile;
							tes.tes_importo += itm.imposta;
						}

						tes.totals.Add(itm);
					}
				}
				rdr.Close();
				// Only transport costs are rounded here, since per-line products can carry more
				// decimals, e.g. 37.50 + 3 × 0.3333 = 38.4999 becomes 38.50.
				tes.tes_spese_tra = Math.Round(tes.tes_spese_tra, 2, MidpointRounding.AwayFromZero);
			}
		}

		#endregion

		#region "Inizializzazione delle chiavi e dei campi prima dell'inserimento del nuovo record"

		/// <summary>
		/// Prepares tes for a new header: resets it, fills defaults from the startup and company
		/// options, picks register and year, and proposes the next free number in the register's
		/// range. Nothing is written; Write's insert loop moves past the number if another insert
		/// took it first.
		/// </summary>
		public static void Blank(
			ref OdbcCommand cmd, ref CaricoMerciDb tes, String registro, 
			Int32 anno = 0, Boolean oro = false
		) {

			if (cmd == null) {
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString())) {
					conn.Open();
					OdbcCommand cmd2 = new OdbcCommand { Connection = conn };
					Blank(ref cmd2, ref tes, registro, anno, oro);
				}
			} else {

				DbUtils.Initialize(ref tes);

				// The startup deposit wins when nonzero; otherwise the company's active deposit is
				// used.
				tes.tes_coddep = (DbUtils.GetStartupOptions().Deposito != 0) ? DbUtils.GetStartupOptions().Deposito : DbUtils.GetImpoOptions().dit_dep_attivo;
				tes.tes_data = DateTime.Now;
				tes.tes_oroold = (oro == true) ? 1 : 0;
				tes.tes_cau = DbUtils.GetImpoOptions().dit_mag_acq_no;

				// The default purchase causal is looked up and the code of the record returned
				// replaces the one just assigned.
				CauMagaDb cmag = new CauMagaDb();
				CauMagaDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_mag_acq_no, ref cmag);
				tes.tes_cau = cmag.cau_codice;
				tes.tes_sez = 1;
				tes.tes_data_ins = DateTime.Now;

				tes.tes_anno = (anno != 0) ? anno : DbUtils.GetImpoOptions().dit_anno;

				// Register choice: a non-blank argument first; otherwise the gold register when
				// oro is set, or for normal loads the startup register when non-empty and then the
				// company's receipt register.
				if (oro == true) {
					tes.tes_registro = (!String.IsNullOrWhiteSpace(registro)) ? registro : DbUtils.GetImpoOptions().dit_reg_oro;
				} else {
					tes.tes_registro = (!String.IsNullOrWhiteSpace(registro)) ? registro :
						(DbUtils.GetStartupOptions().Registro.Length >= 1) ? DbUtils.GetStartupOptions().Registro : DbUtils.GetImpoOptions().dit_reg_car;
				}

				// Only a first character from A to Z is accepted; anything else, such as a digit
				// or a lowercase 'a', falls back to register A.
				if (tes.tes_registro.ElementAt(0) < 'A' || tes.tes_registro.ElementAt(0) > 'Z') {
					tes.tes_registro = "A";
				}

				tes.tes_num = 0;

				// A separate command on the same connection and transaction leaves cmd's text and
				// parameters untouched and keeps the read inside the caller's transaction.
				OdbcCommand numCmd = new OdbcCommand("", cmd.Connection, cmd.Transaction);
				// Finds the highest number already used for the year within the register's range;
				// the exclusive upper bound, last + 1, is formatted into the text while year and
				// first number go in as parameters.
				numCmd.CommandText = DbUtils.QueryAdapt(String.Format(
					"SELECT COALESCE(MAX(tes_num),0) AS max_num FROM admin.testate1 " +
					"WHERE tes_anno = ? AND tes_num >= ? AND tes_num < {0}",
                    DbUtils.GetLastRegNumber(tes.tes_registro) + 1));
				numCmd.Parameters.Clear();
				numCmd.Parameters.Add("@anno", OdbcType.Int).Value = (anno != 0) ? anno : DbUtils.GetImpoOptions().dit_anno;
				numCmd.Parameters.Add("@first", OdbcType.Int).Value = DbUtils.GetFirstRegNumber(tes.tes_registro);
				
				OdbcDataReader rdr = numCmd.ExecuteReader();
				while (rdr.Read()) {
					if (!rdr.IsDBNull(rdr.GetOrdinal("max_num"))) {
						tes.tes_num = rdr.GetInt32(rdr.GetOrdinal("max_num"));
					}
				}
				rdr.Close();
				// Example with a range 1000–1999: an empty range gives COALESCE 0, so the number
				// becomes 1001, while a stored maximum of 1042 gives 1043. A stored maximum of 0
				// is handled like an empty range.
				if (tes.tes_num == 0) {
					tes.tes_num = DbUtils.GetFirstRegNumber(tes.tes_registro) + 1;
				} else {
					tes.tes_num++;
				}
			}
		}
		#endregion

		#region "Scrittura del record prima su database poi in memoria"

		/// <summary>
		/// Applies msg to tes with the caller's command, which must already be bound to a
		/// connection: DB_INSERT, DB_UPDATE and DB_REWRITE write the header and reload it, DB_CLEAR
		/// removes a header without movements, and DB_DELETE and DB_RIMUOVI also remove its
		/// movements and their dependent rows.
		/// </summary>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref CaricoMerciDb tes, ref Object obj, Boolean joined = false)
		{

			DbUtils.Trim(ref tes);

			// A zero year is replaced by the company's current year before any check or statement
			// uses it.
			if (tes.tes_anno == 0) {
				tes.tes_anno = DbUtils.GetImpoOptions().dit_anno;
			}

			// Every change to an existing header first re-reads the stored row with a write lock;
			// tes must carry the same tes_last_update it was loaded with, and a missing row or a
			// differing timestamp aborts before anything is touched.
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_RIMUOVI || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE) {
				/* Verifica che il record non sia stato cancellato o modificato da altri */
				CaricoMerciDb tmp = new CaricoMerciDb();
				if (Search(ref cmd, tes.tes_anno, tes.tes_num, ref tmp, false, true) == false) {
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 396, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Write");
				} else if (tmp.tes_last_update != tes.tes_last_update) {
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr, 397, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Write");
				}
			}

			// Inserts and updates must reference an existing supplier, causal, section, operator,
			// job, cost centre and carrier; the causal must also be nonzero and have both
			// cau_relaz_1 and cau_tipo_0 set. DB_REWRITE skips these checks.
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE) {

				FornitoriDb for1 = null;
				if (FornitoriDb.Search(ref cmd, tes.tes_cod_for, ref for1) == false) {
					throw new RsaException(RsaException.FornitoriMsg, RsaException.FornitoriErr, 403, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Write");
				}
				CauMagaDb magacaus = new CauMagaDb();
				if (tes.tes_cau == 0) {
					throw new RsaException(RsaException.CaumagaMsg, RsaException.CaumagaErr, 406, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Write");
				}
				if (CauMagaDb.Search(ref cmd, tes.tes_cau, ref magacaus) == false) {
					throw new RsaException(RsaException.CaumagaMsg, RsaException.CaumagaErr, 407, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Write");
				}

				if (magacaus.cau_relaz_1 == 0 || magacaus.cau_tipo_0 == 0) {
					throw new RsaException(RsaException.CauCarForMsg, RsaException.CauCarForErr, 408, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Write");
				}
				SezioniDb sez = null;
				if (SezioniDb.Search(ref cmd, tes.tes_sez, ref sez) == false) {
					throw new RsaException(RsaException.SezioneMsg, RsaException.SezioneErr, 411, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Write");
				}
				TabelleDb tab2100 = null;
				if (TabelleDb.Search(ref cmd, tes.tes_tab_ope, tes.tes_cod_ope, ref tab2100) == false) {
					throw new RsaException(RsaException.OperatoreMsg, RsaException.OperatoreErr, 414, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Write");
				}
				CommesseDb cms = null;
				if (CommesseDb.Search(ref cmd, tes.tes_cms, ref cms) == false) {
					throw new RsaException(RsaException.CommessaMsg, RsaException.CommessaErr, 417, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Write");
				}
				CenCostoDb cco = null;
				if (CenCostoDb.Search(ref cmd, tes.tes_cco, ref cco) == false) {
					throw new RsaException(RsaException.CenCostoMsg, RsaException.CenCostoErr, 420, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Write");
				}
				VettoriDb vet = null;
				if (VettoriDb.Search(ref cmd, tes.tes_vet, ref vet) == false) {
					throw new RsaException(RsaException.VettoriMsg, RsaException.VettoriErr, 423, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Write");
				}

            } switch (msg) {
				case DbMessage.DB_INSERT: {
					// A duplicate-key error raises tes_num by one and retries, so inserts starting
					// from the same proposed number end with different numbers; any other ODBC
					// error propagates. The reload afterwards gives the caller the number actually
					// stored.
					while (true) {
						try { 
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref tes, GetTableName(), null, ExcludeFields);
							cmd.ExecuteNonQuery();
							Reload(ref cmd, ref tes, joined);

							break;
						} catch (OdbcException e) {
							if (DbUtils.IsDupKeyErr(e) == false) {
								throw;
							}
							tes.tes_num++;
						}
					}
					break;
				}

				case DbMessage.DB_UPDATE: case DbMessage.DB_REWRITE: {
					// The key parameters are appended after the ones SqlCommand builds for the
					// values, matching the positional order of the placeholders with the WHERE
					// clause last.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref tes, GetTableName(), "WHERE tes_anno = ? AND tes_num = ?", ExcludeFields);
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = tes.tes_anno;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = tes.tes_num;

					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref tes, joined);
					break;
				}

				case DbMessage.DB_CLEAR: {
					/* Se ho movimenti non posso cancellare il carico, devo usare il modulo di movimenti */
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.movimen2 WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 0");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = tes.tes_anno;
					cmd.Parameters.Add("@num", OdbcType.Int).Value = tes.tes_num;
                    // A nonzero count aborts before any delete runs, so nothing is left half
                    // removed.
                    if (Convert.ToInt64(cmd.ExecuteScalar()) != 0) {
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr, 475, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Write");
					}
					/* Elimino testo e allegati */
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.textcar1 WHERE txc_anno = ? AND txc_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = tes.tes_anno;
					cmd.Parameters.Add("@num", OdbcType.Int).Value = tes.tes_num;
					cmd.ExecuteNonQuery();

					// Both delete paths use the same attachment type value, so changing it in one
					// case needs the same change in the other.
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.allegati WHERE all_anno = ? AND all_tab_tipo = ? AND all_tab_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = tes.tes_anno;
					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)6; /* tipo definito dentro il modulo documenti */
					cmd.Parameters.Add("@num", OdbcType.Int).Value = tes.tes_num;
					cmd.ExecuteNonQuery();
					
					/* Ora posso eliminare la testata */
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.testate1 WHERE tes_anno = ? AND tes_num = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = tes.tes_anno;
					cmd.Parameters.Add("@num", OdbcType.Int).Value = tes.tes_num;
					cmd.ExecuteNonQuery();
					break;
				}

				case DbMessage.DB_DELETE: case DbMessage.DB_RIMUOVI: {
					/* Eliminazione a cascata dei movimenti collegati */
					List<MovimentiDb> movs = new List<MovimentiDb>();
					// All movements are read into memory and the reader closed before any further
					// statement runs, because the same command is reused for each lookup and
					// delete below; the write lock holds the rows while they are processed.
					cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.movimen2 WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 0 " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim());
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = tes.tes_anno;
					cmd.Parameters.Add("@num", OdbcType.Int).Value = tes.tes_num;

					OdbcDataReader rdr = cmd.ExecuteReader();
					while (rdr.Read()) {
						MovimentiDb mov = new MovimentiDb();
						DbUtils.Initialize(ref mov);
						DbUtils.SqlRead(ref rdr, ref mov, MovimentiDb.GetJoinExcludeFields());
						movs.Add(mov);
					}
					rdr.Close();

					// For each movement, its causal and article must exist, UnMoveMaga reverses
					// its stock effects with that causal, and then its serial records, the
					// movement and its storico1 row are deleted; a missing causal or article stops
					// the remaining deletes.
					foreach (MovimentiDb mov in movs) {		
						CauMagaDb magacau = new CauMagaDb();
						ArtAnagDb art = new ArtAnagDb();
						MovimentiDb dmov = mov;
						if (CauMagaDb.Search(ref cmd, dmov.mov_cau, ref magacau) == false) {
							throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr, 544, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Write");
						}
						if (ArtAnagDb.Search(ref cmd, dmov.mov_codice, ref art) == false) {
							throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr, 545, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Write");
						}
						MovimentiDb.UnMoveMaga(ref cmd, ref magacau, ref dmov);
						cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.serimov WHERE smv_anno = ? AND smv_serial = ?");
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = dmov.mov_anno;
						cmd.Parameters.Add("@num", OdbcType.Int).Value = dmov.mov_serial;
						cmd.ExecuteNonQuery();

						cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.movimen2 WHERE mov_anno = ? AND mov_serial = ?");
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = dmov.mov_anno;
						cmd.Parameters.Add("@num", OdbcType.Int).Value = dmov.mov_serial;
						cmd.ExecuteNonQuery();

						cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.storico1 WHERE mov_anno = ? AND mov_serial = ?");
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = dmov.mov_anno;
						cmd.Parameters.Add("@num", OdbcType.Int).Value = dmov.mov_serial;
						cmd.ExecuteNonQuery();
					}

					/* Elimino testo e allegati */
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.textcar1 WHERE txc_anno = ? AND txc_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = tes.tes_anno;
					cmd.Parameters.Add("@num", OdbcType.Int).Value = tes.tes_num;
					cmd.ExecuteNonQuery();

					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.allegati WHERE all_anno = ? AND all_tab_tipo = ? AND all_tab_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = tes.tes_anno;
					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)6; /* tipo definito dentro il modulo documenti */
					cmd.Parameters.Add("@num", OdbcType.Int).Value = tes.tes_num;
					cmd.ExecuteNonQuery();

					/* Ora posso eliminare la testata */
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.testate1 WHERE tes_anno = ? AND tes_num = ? ");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = tes.tes_anno;
					cmd.Parameters.Add("@num", OdbcType.Int).Value = tes.tes_num;
					cmd.ExecuteNonQuery();
					break;
				}
				// Any message outside the handled ones is rejected.
				default :
					throw new ArgumentOutOfRangeException("msg", msg, null);
            }
        }
        #endregion

		#region "finaliz: riposizionamento sul record corrente tramite le chiavi"
		
		/// <summary>
		/// Re-reads tes by its key without a lock, joined when asked, so it carries the values the
		/// database now holds, including the tes_last_update that the next Write compares; a
		/// missing row throws.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref CaricoMerciDb tes, Boolean joined)
		{
			if (Search(ref cmd, tes.tes_anno, tes.tes_num, ref tes, joined, false) == false) {
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 604, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\CaricoMerciDb.cs", "Reload");
			}
		}
		#endregion
	}
}
