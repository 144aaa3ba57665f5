/*
 * Reads and writes rows of the admin.sotcon table, each identified by the three integer keys
 * sot_mas, sot_con and sot_codice. Search returns one record by key. When sot_mas equals the
 * configured customer or supplier value (dit_mas_cli or dit_mas_for), it builds the record from
 * ClientiDb or FornitoriDb instead of reading the table. Write first checks that the stored row
 * still matches the caller's copy, then validates the record, then runs the insert, update or
 * delete SQL. Both methods take the caller's OdbcCommand by ref, so they run on the caller's
 * connection and transaction. Every key parameter is added in the same order as the "?"
 * placeholders, because ODBC binds parameters by position.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models {
	public class SotconDb {
		public int sot_mas { get; set; }
		public int sot_con { get; set; }
		public int sot_codice { get; set; }
		public string sot_olddesc { get; set; }
		public string sot_desc1 { get; set; }
		public string sot_tipo { get; set; }
		public double sot_saldo_piu { get; set; }
		public double sot_saldo_men { get; set; }
		public int sot_agg_mas { get; set; }
		public int sot_agg_con { get; set; }
		public int sot_agg_sot { get; set; }
		public short sot_tab_con { get; set; }
		public int sot_cod_con { get; set; }
		public short sot_tab_stt { get; set; }
		public int sot_cod_stt { get; set; }
		public string sot_cod1 { get; set; }
		public string sot_cod2 { get; set; }
		public string sot_cod3 { get; set; }
		public string sot_cod4 { get; set; }
		public string sot_cod5 { get; set; }
		public bool sot_ccosto { get; set; }
		public bool sot_commessa { get; set; }
		public bool sot_dettaglio { get; set; }
		public int sot_cco { get; set; }
		public string sot_user { get; set; }
		/// <summary>
		/// Write compares this value with the stored one before any update, delete, clear or
		/// rewrite, so a caller must send back the value it read.
		/// </summary>
		public DateTime? sot_last_update { get; set; }
		/// <summary>
		/// Filled only by a joined read. Together with con_desc it is kept out of plain reads and
		/// of every generated insert and update, since admin.sotcon has no such columns.
		/// </summary>
		public string mas_desc { get; set; }
		public string con_desc { get; set; }

		/// <summary>
		/// In a class, "this" is read-only and cannot be passed by ref, so it is copied to a local
		/// before DbUtils.Initialize is called.
		/// </summary>
		public SotconDb() {
			SotconDb self = this;
			DbUtils.Initialize(ref self, false);
		}

		/// <summary>
		/// Columns that exist only in JoinQuery's result. They are passed to SqlRead for plain
		/// SELECT * reads and to SqlCommand for writes.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string> { 
			"mas_desc", "con_desc"
		};

		/// <summary>
		/// The joins are LEFT JOINs, so a row with no matching mastri or conti row is still
		/// returned, with null descriptions.
		/// </summary>
		private static readonly string JoinQuery = @"
			SELECT sotcon.*, mas_desc, con_desc
			FROM admin.sotcon 
			LEFT JOIN admin.mastri ON (sot_mas = mas_codice)
			LEFT JOIN admin.conti ON (sot_mas = con_mas AND sot_con = con_codice)";

		/// <summary>
		/// Uses the same joins as JoinQuery, so a count matches the rows the join query would list.
		/// </summary>
		private static readonly string CountQuery = @"
			SELECT COUNT(*)
			FROM admin.sotcon 
			LEFT JOIN admin.mastri ON (sot_mas = mas_codice)
			LEFT JOIN admin.conti ON (sot_mas = con_mas AND sot_con = con_codice)";

		public static string GetJoinQuery() {
			return JoinQuery;
		}

		public static string GetCountQuery() {
			return CountQuery;
		}

		public static List<string> GetJoinExcludeFields() {
			return ExcludeFields;
		}

		public static string GetTableDescription() {
			return "Sottoconti";
		}

		/// <summary>
		/// Returns whether the record was found, and fills sot when it is not null. It also returns
		/// true without querying when every key is zero, or when a plain lookup lacks con or
		/// codice. When cmd is null it opens its own connection, calls itself with a new command
		/// and closes the connection. writeLock adds the lock clause only to plain, unjoined
		/// queries.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int mas, int con, int codice, ref SotconDb sot, bool joined = false, bool writeLock = false) {
			// Init
			if (sot != null)
				DbUtils.Initialize(ref sot, false);

			// Esco se nessun dato richiesto
			if (mas == 0 && con == 0 && codice == 0)
				return true;

			// Se il comando non è stato inizializzato, utilizzo una nuova connessione
			if (cmd == null) {
				// The using block disposes the connection even if the recursive call throws.
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString())) {
					// Apro la connessione
					cn.Open();

					// Creo il comando
					OdbcCommand cmdNew = new OdbcCommand() { Connection = cn };

					// Effettuo la chiamata
					bool b = Search(ref cmdNew, mas, con, codice, ref sot, joined, writeLock);

					// Chiudo la connessione
					cn.Close();

					return b;
				}
			}

			// Lettura sottoconto speciale - Clienti
			bool trovato = false;
			// Customer case: the record is built from ClientiDb using only codice. The con
			// argument is not part of that lookup.
			if (mas == DbUtils.GetImpoOptions().dit_mas_cli) {
				ClientiDb cli = new ClientiDb();
				if (ClientiDb.Search(ref cmd, codice, ref cli, false, writeLock)) {
					trovato = true;
					if (sot != null) {
						// sot_olddesc holds at most 30 characters. For example, a 42-character
						// name is cut to its first 30 characters and trimmed, while a 20-character
						// name is copied unchanged.
						sot.sot_olddesc = (cli.cli_desc.Length > 30 ? cli.cli_desc.Substring(0, 30).Trim() : cli.cli_desc);
						sot.sot_desc1 = cli.cli_desc;
						sot.sot_mas = mas;
						// When the caller passes con = 0, it is derived from the customer's
						// country: 1 if DbUtils.IsItalian returns true, 2 otherwise.
						sot.sot_con = con != 0 ? con : DbUtils.IsItalian(cli.cli_naz) ? 1 : 2;
						sot.sot_codice = codice;
					}
				}
				// A request with con and codice both zero is answered with a fixed label. This is
				// set after the lookup, so it overwrites any description filled above.
				if (con == 0 && codice == 0 && sot != null) {
					sot.sot_olddesc = "CLIENTI";
					sot.sot_desc1 = "CLIENTI";
				}
			}

			// Lettura sottoconto speciale - Fornitori
			else if (mas == DbUtils.GetImpoOptions().dit_mas_for) {
				// Supplier case, built the same way as the customer case but from FornitoriDb and
				// for_naz.
				FornitoriDb fo = new FornitoriDb();
				if (FornitoriDb.Search(ref cmd, codice, ref fo, false, writeLock)) {
					trovato = true;
					if (sot != null) {
						sot.sot_olddesc = (fo.for_desc.Length > 30 ? fo.for_desc.Substring(0, 30).Trim() : fo.for_desc);
						sot.sot_desc1 = fo.for_desc;
						sot.sot_mas = mas;
						sot.sot_con = con != 0 ? con : DbUtils.IsItalian(fo.for_naz) ? 1 : 2;
						sot.sot_codice = codice;
					}
				}
				// Same fixed-label rule as for customers, with the supplier label.
				if (con == 0 && codice == 0 && sot != null) {
					sot.sot_olddesc = "FORNITORI";
					sot.sot_desc1 = "FORNITORI";
				}
			}

			// Lettura sottoconto normale
			else {
				// Controlli
				if (con == 0 || codice == 0)
					return true;

				// Testo della query
				string query;
				// The joined form also fills mas_desc and con_desc. The plain form reads only
				// admin.sotcon.
				if (!joined)
					query = @"SELECT * FROM admin.sotcon WHERE sot_mas = ? AND sot_con = ? AND sot_codice = ?";
				else
					query = JoinQuery + " WHERE sot_mas = ? AND sot_con = ? AND sot_codice = ?";

				// Blocco per la scrittura
				if (writeLock && !joined)
					query += DbUtils.GetSearchLockString();

				// Comando per la selezione delle informazioni
				cmd.CommandText = DbUtils.QueryAdapt(query, 1);
				// Clearing is needed because the shared command may still hold parameters from an
				// earlier call.
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@mas", OdbcType.Int).Value = mas;
				cmd.Parameters.Add("@con", OdbcType.Int).Value = con;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

				// Lettura delle informazioni
				OdbcDataReader rdr = cmd.ExecuteReader();

				// Conservo il risultato
				trovato = rdr.HasRows;

				// Processo le informazioni
				while (sot != null && rdr.Read()) {
					// Joined rows contain every property, so nothing is excluded. Plain rows lack
					// the two description columns, so ExcludeFields is passed. If several rows
					// come back, the last one read stays in sot.
					if (joined)
						DbUtils.SqlRead(ref rdr, ref sot);
					else
						DbUtils.SqlRead(ref rdr, ref sot, ExcludeFields);
				}

				// Chiudo il reader
				rdr.Close();
			}

			// Risultato
			return trovato;
		}

		// Scrive le informazioni sul database
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref SotconDb sot, ref object obj, bool joined = false) {

			// Trim
			DbUtils.Trim(ref sot);

			// Preintervento
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE) {

				// Se il record non esiste più o è stato modificato
				SotconDb sotDb = new SotconDb();
				// This check reads the stored row with a write lock. A missing row raises the
				// deleted error, and a different sot_last_update raises the modified error, so a
				// stale copy is never written or removed.
				if (!Search(ref cmd, sot.sot_mas, sot.sot_con, sot.sot_codice, ref sotDb, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				else
					if (sotDb.sot_last_update != sot.sot_last_update)
						throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}

			// Controlli
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE) {
				// These checks run only for DB_INSERT and DB_UPDATE. DB_BULK_INS and DB_REWRITE
				// skip them.
				if (String.IsNullOrWhiteSpace(sot.sot_desc1))
					throw new RsaException(RsaException.CampoObbligatorioMsg + String.Format(" ({0} - {1} - {2}) : desc", sot.sot_mas, sot.sot_con, sot.sot_codice), RsaException.CampoObbligatorioErr);

				// Validazioni
				if (sot.sot_mas == 0)
					throw new RsaException(RsaException.MastroMsg, RsaException.MastroErr);
				// A zero sot_con fails here, before any lookup runs.
				if (sot.sot_con == 0)
					throw new RsaException(RsaException.ContoMsg, RsaException.ContoErr);
				// Rows under the customer or supplier value cannot be written here, because Search
				// builds those records from ClientiDb and FornitoriDb.
				if (sot.sot_mas == DbUtils.GetImpoOptions().dit_mas_cli || sot.sot_mas == DbUtils.GetImpoOptions().dit_mas_for)
					throw new RsaException(RsaException.MasclfoMsg + String.Format(" ({0} - {1} - {2})", sot.sot_mas, sot.sot_con, sot.sot_codice), RsaException.MasclfoErr);
				// Each related code must exist: mastro, conto, cost centre (sot_cco) and the five
				// classification codes. A failed lookup throws with the record's three keys in the
				// message.
				MastriDb mas = null;
				if (!MastriDb.Search(ref cmd, sot.sot_mas, ref mas, false))
					throw new RsaException(RsaException.MastroMsg + String.Format(" ({0} - {1} - {2})", sot.sot_mas, sot.sot_con, sot.sot_codice), RsaException.MastroErr);
				ContiDb con = null;
				if (!ContiDb.Search(ref cmd, sot.sot_mas, sot.sot_con, ref con, false, false))
					throw new RsaException(RsaException.MastroMsg + String.Format(" ({0} - {1} - {2})", sot.sot_mas, sot.sot_con, sot.sot_codice), RsaException.MastroErr);
				CenCostoDb ccos = null;
				if (!CenCostoDb.Search(ref cmd, sot.sot_cco, ref ccos, false))
					throw new RsaException(RsaException.CenCostoMsg + String.Format(" ({0} - {1} - {2})", sot.sot_mas, sot.sot_con, sot.sot_codice), RsaException.CenCostoErr);
				RiclassifDb ric = null;
				if (!RiclassifDb.Search(ref cmd, sot.sot_cod1, sot.sot_cod2, sot.sot_cod3, sot.sot_cod4, sot.sot_cod5, ref ric, false))
					throw new RsaException(RsaException.RiclassifMsg + String.Format(" ({0} - {1} - {2})", sot.sot_mas, sot.sot_con, sot.sot_codice), RsaException.RiclassifErr);
			}

			// Aggiornamento
			switch (msg) {
				// Bulk Insert
				case DbMessage.DB_BULK_INS:
					// Comando di insert
					try {
						// Bulk load tries an insert first. If the key already exists, it falls
						// back to updating that row.
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref sot, "admin.sotcon", null, ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException ex) {
						if (DbUtils.IsDupKeyErr(ex)) {
							try {
								// Comando di update
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref sot, "admin.sotcon", "WHERE sot_mas = ? AND sot_con = ? AND sot_codice = ?", ExcludeFields);
								cmd.Parameters.Add("@mas", OdbcType.Int).Value = sot.sot_mas;
								cmd.Parameters.Add("@con", OdbcType.Int).Value = sot.sot_con;
								cmd.Parameters.Add("@cod", OdbcType.Int).Value = sot.sot_codice;
								cmd.ExecuteNonQuery();
							}
							catch (OdbcException exUp) {
								// A duplicate key during the fallback update becomes the duplicate
								// error. Any other ODBC error is rethrown unchanged.
								if (DbUtils.IsDupKeyErr(exUp))
									throw new RsaException(RsaException.DuplicateMsg + String.Format(" ({0} - {1} - {2})", sot.sot_mas, sot.sot_con, sot.sot_codice), RsaException.DuplicateErr);
								else
									throw;
							}
						}
						else
							throw;
					}
					break;

				// Aggiunta
				case DbMessage.DB_INSERT:
					// Aggiunta con codice progressivo
					while (true) {
						try {
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref sot, "admin.sotcon", null, ExcludeFields);
							cmd.ExecuteNonQuery();
						}
						catch (OdbcException ex) {
							if (DbUtils.IsDupKeyErr(ex))
								sot.sot_codice++;
							else
								throw;
							// Retries with the raised code. A non-duplicate error has already been
							// rethrown, so it never reaches this line.
							continue;
						}
						// Reached only after ExecuteNonQuery succeeds.
						break;
					}
					break;

				// Update o Reset
				case DbMessage.DB_UPDATE:
				// Rewrite shares the update SQL but skips the field validation that update
				// performs.
				case DbMessage.DB_REWRITE:
					// Comando di update
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref sot, "admin.sotcon", "WHERE sot_mas = ? AND sot_con = ? AND sot_codice = ?", ExcludeFields);
					cmd.Parameters.Add("@mas", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod", OdbcType.Int).Value = sot.sot_codice;
					// The update targets the row by its three keys. Its existence and timestamp
					// were already checked by the pre-check.
					cmd.ExecuteNonQuery();
					break;

				// Delete
				case DbMessage.DB_DELETE:
				// Delete and clear first run four reference counts and stop at the first nonzero
				// one. Nothing is deleted until all four pass, so a refused delete leaves both
				// tables untouched.
				case DbMessage.DB_CLEAR:
					// Controlli
					cmd.CommandText = DbUtils.QueryAdapt(@"SELECT COUNT(*) FROM admin.caucont1 
					WHERE (cac_mas_00 = ? AND cac_con_00 = ? AND cac_sot_00 = ?) 
					OR (cac_mas_01 = ? AND cac_con_01 = ? AND cac_sot_01 = ?)
					OR (cac_mas_02 = ? AND cac_con_02 = ? AND cac_sot_02 = ?)
					OR (cac_mas_03 = ? AND cac_con_03 = ? AND cac_sot_03 = ?)
					OR (cac_mas_04 = ? AND cac_con_04 = ? AND cac_sot_04 = ?)
					OR (cac_mas_05 = ? AND cac_con_05 = ? AND cac_sot_05 = ?)
					OR (cac_mas_06 = ? AND cac_con_06 = ? AND cac_sot_06 = ?)
					OR (cac_mas_07 = ? AND cac_con_07 = ? AND cac_sot_07 = ?)
					OR (cac_mas_08 = ? AND cac_con_08 = ? AND cac_sot_08 = ?)
					OR (cac_mas_09 = ? AND cac_con_09 = ? AND cac_sot_09 = ?)
					OR (cac_mas_10 = ? AND cac_con_10 = ? AND cac_sot_10 = ?)
					OR (cac_mas_11 = ? AND cac_con_11 = ? AND cac_sot_11 = ?)
					OR (cac_mas_12 = ? AND cac_con_12 = ? AND cac_sot_12 = ?)
					OR (cac_mas_13 = ? AND cac_con_13 = ? AND cac_sot_13 = ?)
					OR (cac_mas_14 = ? AND cac_con_14 = ? AND cac_sot_14 = ?)
					OR (cac_mas_15 = ? AND cac_con_15 = ? AND cac_sot_15 = ?)
					OR (cac_mas_16 = ? AND cac_con_16 = ? AND cac_sot_16 = ?)
					OR (cac_mas_17 = ? AND cac_con_17 = ? AND cac_sot_17 = ?)
					OR (cac_mas_18 = ? AND cac_con_18 = ? AND cac_sot_18 = ?)
					OR (cac_mas_19 = ? AND cac_con_19 = ? AND cac_sot_19 = ?)");
					// The query holds 20 groups of three placeholders (slots 00 to 19), so 60
					// parameters follow. Each group repeats the same mas, con and codice values,
					// in that order.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@mas_00", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_00", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_00", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_01", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_01", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_01", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_02", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_02", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_02", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_03", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_03", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_03", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_04", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_04", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_04", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_05", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_05", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_05", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_06", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_06", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_06", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_07", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_07", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_07", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_08", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_08", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_08", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_09", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_09", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_09", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_10", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_10", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_10", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_11", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_11", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_11", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_12", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_12", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_12", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_13", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_13", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_13", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_14", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_14", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_14", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_15", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_15", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_15", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_16", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_16", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_16", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_17", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_17", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_17", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_18", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_18", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_18", OdbcType.Int).Value = sot.sot_codice;
					cmd.Parameters.Add("@mas_19", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con_19", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@cod_19", OdbcType.Int).Value = sot.sot_codice;
					// COUNT(*) is converted with Convert.ToInt64 so the comparison works whatever
					// numeric type the driver returns.
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.pnotaro2 WHERE row_mas = ? AND row_con = ? AND row_sot = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@mas", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = sot.sot_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artanag WHERE ana_mas = ? AND ana_con = ? AND ana_sot = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@mas", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = sot.sot_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					// This check matches on sot_codice alone, so a banche1 reference to the same
					// codice under any other mas or con also blocks the delete.
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.banche1 WHERE ban_sot = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = sot.sot_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					// Cancella il saldo
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.totconti WHERE tco_mas = ? AND tco_con = ? AND tco_sot = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@mas", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = sot.sot_codice;
					cmd.ExecuteNonQuery();

					// Cancella la registrazione
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.sotcon WHERE sot_mas = ? AND sot_con = ? AND sot_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@mas", OdbcType.Int).Value = sot.sot_mas;
					cmd.Parameters.Add("@con", OdbcType.Int).Value = sot.sot_con;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = sot.sot_codice;
					cmd.ExecuteNonQuery();
					break;
			}
		}

	}
}
