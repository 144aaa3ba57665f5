/*
 * Reads and writes rows of the admin.artcount table, where each row is keyed by six columns:
 * codice, dep, anno, sez, idxtag and col. Every static method takes an OdbcCommand by ref. When
 * that command is null, the method opens its own connection, calls itself with a fresh command,
 * and closes the connection before returning. Search fetches a single row, optionally with a write
 * lock. GetEsistenza sums stock over depot and section lists, and GetArtCounter merges several
 * rows into one total. Write must follow a locked Search on the same command, because it re-reads
 * the row and compares aco_last_update before it updates or deletes.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using static FacileWebApiService.Helpers.DbUtils;
using static FacileWebApiService.Extensions.StringExtensions;

namespace FacileWebApiService.Models
{
	//////////////////
	// ArtCounterDb //
	//////////////////
	public class ArtCounterDb
	{
		// Metodi public e statici
		//
		// Search
		//
		// Cerca la riga del file che soddisfa l'indice primario dato.
		// Se la trova, restituisce true e la riga stessa.
		// Se non la trova, o ci sono errori, restituisce false.
		// Se il parametro cmd č null, allora viene chiamata una routine che apre una nuova connessione,
		// chiude la connessione al termine della routine e richiude la connessione prima di tornare il controllo.
		//
		// Se e' stato fornito il parametro writeLock = true, il program effettua la
		// clausola WITH(UPDLOCK, ROWLOCK) per lockare il record trovato e non permettere
		// aggiornamenti esterni all'uscita della routine. Lock e sblock sono demandati alla chiamata.
		// In questo caso specifico viene ritornato true se il record viene trovato, false altrimenti.
		//
		// Se non viene fornito o viene fornito il parametro false non viene impostata nessuna clausola di lock
		// per aggiornamenti esterni.
		public static bool Search(ref OdbcCommand cmd, string codice, int dep, int anno, int sez, int idxtag, int col, ref ArtCounterDb aco, bool writeLock = false)
		{
			// Si appoggia a se stessa
			if (cmd == null)
			{
				// Connection string index 0 is the one used by every self-opening branch in this
				// class.
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					conn.Open();
					OdbcCommand cmd2 = new OdbcCommand { Connection = conn };
					// The caller's cmd stays null, so the temporary command and its connection are
					// not handed back and are gone once this returns.
					bool res = Search(ref cmd2, codice, dep, anno, sez, idxtag, col, ref aco, writeLock);
					conn.Close();
					return res;
				}
			}

			// Tronca i campi stringa che presentassero valori più lunghi di quanto previsto
			if (aco != null) DbUtils.Initialize(ref aco);
			// For example, "  AB12  " becomes "AB12", and a 20-character code keeps only its first
			// 15 characters before it is bound.
			codice = codice.Trim(); codice = codice.Length > 15 ? codice.Substring(0, 15) : codice;

			string s = $"SELECT * FROM {GetTableName()} WHERE {nameof(aco_codice)} = ? AND {nameof(aco_dep)} = ? AND {nameof(aco_anno)} = ? AND {nameof(aco_sez)} = ? AND {nameof(aco_idxtag)} = ? AND {nameof(aco_col)} = ?";
			// The lock text goes after the WHERE clause and only when writeLock is true; Write
			// relies on this path to lock and re-read the row.
			if (writeLock) s = s + GetSearchLockString();
			cmd.CommandText = QueryAdapt(s, 1);
			cmd.Parameters.Clear();
			// Parameters are positional, so the Add order must match the order of the ? marks in
			// the SELECT: codice, dep, anno, sez, idxtag, col.
			cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = codice;
			cmd.Parameters.Add("@dep", OdbcType.Int).Value = dep;
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
			cmd.Parameters.Add("@sez", OdbcType.Int).Value = sez;
			cmd.Parameters.Add("@idxtag", OdbcType.Int).Value = idxtag;
			cmd.Parameters.Add("@col", OdbcType.Int).Value = col;

			OdbcDataReader reader = cmd.ExecuteReader();
			// The return value comes from HasRows, not from reading, so a null aco still gets a
			// correct found or not-found answer.
			bool result = reader.HasRows;
			while (aco != null && reader.Read()) DbUtils.SqlRead(ref reader, ref aco);
			reader.Close(); return result;
		}

		/// <summary>
		/// Ritorna il totale delle giacenze nei magazzini
		/// </summary>
		public static double GetEsistenza(ref OdbcCommand cmd, 
			string codice, int anno, List<int> depArr, List<int> sezArr, int idxtag, int col)
		{
			// Si appoggia a se stessa
			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					conn.Open();
					OdbcCommand cmd2 = new OdbcCommand { Connection = conn };
					double res = GetEsistenza(ref cmd2, codice, anno, depArr, sezArr, idxtag, col);
					conn.Close();
					return res;
				}
			}

			// COALESCE makes the SUM return 0 when no row matches, so the result is 0 rather than
			// DBNull.
			double esistenza = 0;

			string s = 
		$@"SELECT COALESCE(SUM({nameof(aco_esist_attuale)}), 0) AS esistenza
			FROM {GetTableName()}
			WHERE {nameof(aco_codice)} = ? AND {nameof(aco_anno)} = ?";
			// Here a zero idxtag or col means "no filter on that column", and the placeholder is
			// added only together with its parameter below.
			if (idxtag != 0) s += $" AND {nameof(aco_idxtag)} = ?";
			if (col != 0) s += $" AND {nameof(aco_col)} = ?";
			// Depot values are ints written straight into the SQL. For example, depArr [1, 3]
			// appends " AND aco_dep in (1, 3)", and an empty list adds no depot filter.
			for (int i = 0; i < depArr.Count; i++)
			{
				if (i == 0) s += $" AND {nameof(aco_dep)} in (";
				else s += ", ";
				string str = $@"{depArr[i]}";
				s += str;
				if (i == depArr.Count - 1) s += ")";
			}
			// Built the same way as the depot list: sezArr [2] appends " AND aco_sez in (2)".
			for (int i = 0; i < sezArr.Count; i++)
			{
				if (i == 0) s += $" AND {nameof(aco_sez)} in (";
				else s += ", ";
				string str = $@"{sezArr[i]}";
				s += str;
				if (i == sezArr.Count - 1) s += ")";
			}

			cmd.CommandText = QueryAdapt(s);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = codice;
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
			// These conditional Adds must mirror the conditional ? marks above, in the same order,
			// or the values bind to the wrong columns.
			if (idxtag != 0) cmd.Parameters.Add("@idxtag", OdbcType.Int).Value = idxtag;
			if (col != 0) cmd.Parameters.Add("@col", OdbcType.Int).Value = col;

			OdbcDataReader reader = cmd.ExecuteReader();

			// The aggregate query yields a single row, so this loop adds one value to the starting
			// 0.
			while (reader.Read())
			{
				esistenza += reader.GetDouble(reader.GetOrdinal("esistenza"));
			}

			reader.Close();
			return esistenza;
		}

		/// <summary>
		/// Ritorna tutti i contatori per codice articolo unificando tutti i depositi e tutte le sezioni
		/// </summary>
		public static ArtCounterDb GetArtCounter(ref OdbcCommand cmd, 
			string codice, int anno, List<int> depArr, List<int> sezArr, int idxtag, int col)
		{
			// Trimmed before the null-command branch so the recursive call receives the already
			// trimmed code; unlike Search, there is no cut to 15 characters.
			codice = codice.Trim();

			// Si appoggia a se stessa
			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					conn.Open();
					OdbcCommand cmd2 = new OdbcCommand { Connection = conn };
					ArtCounterDb arc = GetArtCounter(ref cmd2, codice, anno, depArr, sezArr, idxtag, col);
					conn.Close();
					return arc;
				}
			}
			// Stays false when no row matches; then the dep and sez fixup at the end is skipped
			// and the returned object is a freshly constructed, unfilled one.
			bool found = false;
			var arcTotal = new ArtCounterDb();
			// Unlike GetEsistenza, idxtag and col are always filtered here, so a zero matches only
			// rows whose stored value is zero.
			string s = $@"
			SELECT*
			FROM {GetTableName()}
			WHERE {nameof(aco_anno)} = ? AND {nameof(aco_codice)} = ? AND {nameof(aco_idxtag)} = ? AND {nameof(aco_col)} = ?";
			// A null or empty list means no depot filter, so rows from all depots are merged; the
			// same rule applies to sections below.
			if (depArr != null && depArr.Count > 0)
			{
				s += $" AND {nameof(aco_dep)} IN(";
				for (int i = 0; i < depArr.Count; i++)
				{
					if (i != 0) s += ", ";
					s += depArr[i].ToString();
				}
				s += ")";
			}
			if (sezArr != null && sezArr.Count > 0)
			{
				s += $" AND {nameof(aco_sez)} IN(";
				for (int i = 0; i < sezArr.Count; i++)
				{
					if (i != 0) s += ", ";
					s += sezArr[i].ToString();
				}
				s += ")";
			}
			cmd.CommandText = QueryAdapt(s);
			cmd.Parameters.Clear();
			// Bound in WHERE order: anno, codice, idxtag, col. The parameter names do not matter
			// for ? placeholders.
			cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
			cmd.Parameters.Add("codice", OdbcType.VarChar).Value = codice;
			cmd.Parameters.Add("idxtag", OdbcType.Int).Value = idxtag;
			cmd.Parameters.Add("codcol", OdbcType.Int).Value = col;

			OdbcDataReader reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				var arc = new ArtCounterDb();
				DbUtils.SqlRead(ref reader, ref arc);
				found = true;
				// The key fields are the same in every row the query returns, so overwriting them
				// on each row leaves the shared values.
				arcTotal.aco_codice = arc.aco_codice;
				arcTotal.aco_idxtag = arc.aco_idxtag;
				arcTotal.aco_col = arc.aco_col;
				arcTotal.aco_anno = arc.aco_anno;
				// Quantity, value, package and expense counters are plain sums across all matched
				// depots and sections.
				arcTotal.aco_esist_attuale += arc.aco_esist_attuale;
				arcTotal.aco_esist_prec += arc.aco_esist_prec;
				arcTotal.aco_qta_rim_iniziale += arc.aco_qta_rim_iniziale;
				arcTotal.aco_val_rim_iniziale += arc.aco_val_rim_iniziale;
				arcTotal.aco_qta_caricata += arc.aco_qta_caricata;
				arcTotal.aco_val_caricato += arc.aco_val_caricato;
				arcTotal.aco_qta_resa_for += arc.aco_qta_resa_for;
				arcTotal.aco_val_reso_for += arc.aco_val_reso_for;
				arcTotal.aco_car_nv_cli += arc.aco_car_nv_cli;
				arcTotal.aco_car_nv_for += arc.aco_car_nv_for;

				arcTotal.aco_qta_ord_for += arc.aco_qta_ord_for;
				arcTotal.aco_qta_lavorazione += arc.aco_qta_lavorazione;
				arcTotal.aco_qta_impegnata += arc.aco_qta_impegnata;
				arcTotal.aco_val_impegnato += arc.aco_val_impegnato;
				arcTotal.aco_qta_venduta += arc.aco_qta_venduta;
				arcTotal.aco_val_venduto += arc.aco_val_venduto;
				arcTotal.aco_qta_resa_cli += arc.aco_qta_resa_cli;
				arcTotal.aco_val_reso_cli += arc.aco_val_reso_cli;
				arcTotal.aco_scar_nv_cli += arc.aco_scar_nv_cli;
				arcTotal.aco_scar_nv_for += arc.aco_scar_nv_for;
				arcTotal.aco_venduto_periodo += arc.aco_venduto_periodo;
				arcTotal.aco_cali_scarti += arc.aco_cali_scarti;

				arcTotal.aco_qta_ord_cli += arc.aco_qta_ord_cli;
				arcTotal.aco_quantita += arc.aco_quantita;
				arcTotal.aco_valore += arc.aco_valore;
				arcTotal.aco_giacenza += arc.aco_giacenza;
				arcTotal.aco_spese += arc.aco_spese;
				arcTotal.aco_colli += arc.aco_colli;
				arcTotal.aco_colli_sca += arc.aco_colli_sca;
				// Keeps the latest last-sale date. On equal dates, the row with the later
				// aco_last_update wins. A null date on the current total is always replaced.
				if (arcTotal.aco_ult_vendita == null ||
					(arc.aco_ult_vendita != null && (arc.aco_ult_vendita > arcTotal.aco_ult_vendita || (arc.aco_ult_vendita == arcTotal.aco_ult_vendita && arc.aco_last_update > arcTotal.aco_last_update)))) arcTotal.aco_ult_vendita = arc.aco_ult_vendita;
				if (arcTotal.aco_ult_ord_cli == null || (arc.aco_ult_ord_cli != null && arc.aco_ult_ord_cli > arcTotal.aco_ult_ord_cli)) arcTotal.aco_ult_ord_cli = arc.aco_ult_ord_cli;
				if (arcTotal.aco_ult_ord_for == null || (arc.aco_ult_ord_for != null && arc.aco_ult_ord_for > arcTotal.aco_ult_ord_for)) arcTotal.aco_ult_ord_for = arc.aco_ult_ord_for;
				// The purchase price, its VAT code and the eight discounts are copied only with
				// the winning purchase date, so they all come from one row. For example, rows
				// dated the 10th and the 12th leave the 12th's price and discounts.
				if (arcTotal.aco_ult_acquisto == null || (arc.aco_ult_acquisto != null && (arc.aco_ult_acquisto > arcTotal.aco_ult_acquisto || (arc.aco_ult_acquisto == arcTotal.aco_ult_acquisto && arc.aco_last_update > arcTotal.aco_last_update))))
				{
					arcTotal.aco_ult_acquisto = arc.aco_ult_acquisto;
					arcTotal.aco_ult_pr_acquisto = arc.aco_ult_pr_acquisto;
					arcTotal.aco_iva_ult_pr_acquisto = arc.aco_iva_ult_pr_acquisto;
					arcTotal.aco_iva_pen_pr_acquisto = arc.aco_iva_pen_pr_acquisto;
					arcTotal.aco_sco_acq1 = arc.aco_sco_acq1;
					arcTotal.aco_sco_acq2 = arc.aco_sco_acq2;
					arcTotal.aco_sco_acq3 = arc.aco_sco_acq3;
					arcTotal.aco_sco_acq4 = arc.aco_sco_acq4;
					arcTotal.aco_sco_acq5 = arc.aco_sco_acq5;
					arcTotal.aco_sco_acq6 = arc.aco_sco_acq6;
					arcTotal.aco_sco_acq7 = arc.aco_sco_acq7;
					arcTotal.aco_sco_acq8 = arc.aco_sco_acq8;
				}
				// Same tie-break as above; the penultimate purchase price and the undiscounted
				// price follow the winning penultimate purchase date.
				if (arcTotal.aco_pen_acquisto == null || (arc.aco_pen_acquisto != null && (arc.aco_pen_acquisto > arcTotal.aco_pen_acquisto || (arc.aco_pen_acquisto == arcTotal.aco_pen_acquisto && arc.aco_last_update > arcTotal.aco_last_update))))
				{
					arcTotal.aco_pen_acquisto = arc.aco_pen_acquisto;
					arcTotal.aco_pen_pr_acquisto = arc.aco_pen_pr_acquisto;
					arcTotal.aco_ult_pr_acq_non_sco = arc.aco_ult_pr_acq_non_sco;
				}
				// The user is copied with the most recent update time, so the pair always
				// describes the same row. aco_web_id is never merged and keeps its constructed
				// value.
				if (arcTotal.aco_last_update == null || (arc.aco_last_update != null && arc.aco_last_update > arcTotal.aco_last_update))
				{
					arcTotal.aco_last_update = arc.aco_last_update;
					arcTotal.aco_user = arc.aco_user;
				}
				if (arcTotal.aco_ult_inventario == null || (arc.aco_ult_inventario != null && arc.aco_ult_inventario > arcTotal.aco_ult_inventario)) arcTotal.aco_ult_inventario = arc.aco_ult_inventario;
				if (arcTotal.aco_last_web_update == null || (arc.aco_last_web_update != null && arc.aco_last_web_update > arcTotal.aco_last_web_update)) arcTotal.aco_last_web_update = arc.aco_last_web_update;
			}
			reader.Close();

			if (found)
			{
				// Depot and section keep a real value only when exactly one was requested;
				// otherwise 0 marks the total as spanning several.
				if (depArr!= null && depArr.Count == 1) arcTotal.aco_dep = depArr[0];
				else arcTotal.aco_dep = 0;
				if (sezArr!= null && sezArr.Count == 1) arcTotal.aco_sez = sezArr[0];
				else arcTotal.aco_sez = 0;
			}

			return arcTotal;
		}



		// Write

		// Scrive il contenuto di una riga del file, eseguendo un insert, un update o un delete a seconda
		// del valore di msg.
		//
		// Ricordarsi di eseguire una ArtcountDb.Search(write_lock = true) prima di eseguire un
		// update o un delete, possibilmente con il comando TableRecord.Get perche' si vuole ottimizzare
		// il numero di locks.
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ArtCounterDb aco, ref object obj, bool joined = false)
		{
			// Trim dei campi stringa
			DbUtils.Trim(ref aco);

			// Every operation except insert re-reads the row under a lock before writing, so a
			// missing or concurrently changed row fails before any SQL changes data.
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				var aco2 = new ArtCounterDb();

				// Effettua una nuova ricerca con write lock per controllare la presenza del record
				// ed il lock di scrittura
				if (!ArtCounterDb.Search(ref cmd, aco.aco_codice, aco.aco_dep, aco.aco_anno, aco.aco_sez, aco.aco_idxtag, aco.aco_col, ref aco2, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

				// Controlla se e' identico a quello aperto a sistema, controllando il campo aco_last_update
				if (aco2.aco_last_update != aco.aco_last_update) throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}
			switch (msg)
			{
				case DbMessage.DB_INSERT:
					try
					{
						// SqlCommand builds the statement text for the message type from aco and
						// the table name, and receives cmd by ref.
						cmd.CommandText = SqlCommand(ref cmd, msg, ref aco, GetTableName());
						cmd.ExecuteNonQuery(); return;

					}
					catch (OdbcException e)
					{
						// An OdbcException for a duplicate key is reported as a duplicate key; any other
						// error goes up unchanged.
						if (IsDupKeyErr(e))
							throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
						else throw;
					}
				// Update and rewrite share the same key-based statement.
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					// The key parameters are added after SqlCommand returns. Their order follows
					// this WHERE clause (codice, dep, sez, anno, idxtag, col), which differs from
					// the order used by Search.
					cmd.CommandText = $"{SqlCommand(ref cmd, msg, ref aco, GetTableName(), $"WHERE {nameof(aco_codice)}= ? AND {nameof(aco_dep)} = ? AND {nameof(aco_sez)} = ? AND {nameof(aco_anno)} = ? AND {nameof(aco_idxtag)} = ? AND {nameof(aco_col)} = ?")}";
					cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = aco.aco_codice;
					cmd.Parameters.Add("@dep", OdbcType.Int).Value = aco.aco_dep;
					cmd.Parameters.Add("@sez", OdbcType.Int).Value = aco.aco_sez;
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = aco.aco_anno;
					cmd.Parameters.Add("@idxtag", OdbcType.Int).Value = aco.aco_idxtag;
					cmd.Parameters.Add("@col", OdbcType.Int).Value = aco.aco_col;
					cmd.ExecuteNonQuery(); return;
				// Delete and clear use the same key WHERE clause and parameter order as update.
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					cmd.CommandText = $"{SqlCommand(ref cmd, msg, ref aco, GetTableName(), $"WHERE {nameof(aco_codice)}= ? AND {nameof(aco_dep)} = ? AND {nameof(aco_sez)} = ? AND {nameof(aco_anno)} = ? AND {nameof(aco_idxtag)} = ? AND {nameof(aco_col)} = ?")}";
					cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = aco.aco_codice;
					cmd.Parameters.Add("@dep", OdbcType.Int).Value = aco.aco_dep;
					cmd.Parameters.Add("@sez", OdbcType.Int).Value = aco.aco_sez;
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = aco.aco_anno;
					cmd.Parameters.Add("@idxtag", OdbcType.Int).Value = aco.aco_idxtag;
					cmd.Parameters.Add("@col", OdbcType.Int).Value = aco.aco_col;
					cmd.ExecuteNonQuery(); return;
				// Any other message value is rejected before any SQL is run.
				default: throw new ArgumentOutOfRangeException(nameof(msg), msg, null);
			}
		}

		// Metodi static

		public static string GetTableName()
		{
			// Every query in this class reads this name, so changing it retargets all of them.
			return "admin.artcount";
		}

		public static string GetTableDescription()
		{
			return "Contatori Articoli";
		}

		// Costruttori

		public ArtCounterDb()
		{
			// A class instance cannot pass this by ref, so a local copy of the reference is passed
			// to Initialize.
			ArtCounterDb self = this;
			DbUtils.Initialize(ref self);
		}

		// Proprietą
		public string aco_codice { get; set; }
		/// <summary>
		/// Together with aco_codice, these five ints form the six-column key used by Search and
		/// Write.
		/// </summary>
		public int aco_dep { get; set; }
		public int aco_idxtag { get; set; }
		public int aco_col { get; set; }
		public int aco_sez { get; set; }
		public int aco_anno { get; set; }
		/// <summary>
		/// GetEsistenza sums this column; GetArtCounter sums it along with the other counters.
		/// </summary>
		public double aco_esist_attuale { get; set; }
		public double aco_esist_prec { get; set; }
		public double aco_qta_rim_iniziale { get; set; }
		public double aco_val_rim_iniziale { get; set; }
		public double aco_qta_caricata { get; set; }
		public double aco_val_caricato { get; set; }
		public double aco_qta_resa_for { get; set; }
		public double aco_val_reso_for { get; set; }
		public double aco_car_nv_cli { get; set; }
		public double aco_car_nv_for { get; set; }
		/// <summary>
		/// In GetArtCounter this date picks the source row for the purchase price, VAT code and
		/// discounts.
		/// </summary>
		public DateTime? aco_ult_acquisto { get; set; }
		public double aco_ult_pr_acquisto { get; set; }
		public DateTime? aco_pen_acquisto { get; set; }
		public double aco_pen_pr_acquisto { get; set; }
		public double aco_qta_ord_for { get; set; }
		public double aco_qta_lavorazione { get; set; }
		public double aco_qta_impegnata { get; set; }
		public double aco_val_impegnato { get; set; }
		public double aco_qta_venduta { get; set; }
		public double aco_val_venduto { get; set; }
		public double aco_qta_resa_cli { get; set; }
		public double aco_val_reso_cli { get; set; }
		public double aco_scar_nv_cli { get; set; }
		public double aco_scar_nv_for { get; set; }
		public DateTime? aco_ult_vendita { get; set; }
		public double aco_venduto_periodo { get; set; }
		public double aco_cali_scarti { get; set; }
		public double aco_qta_ord_cli { get; set; }
		public double aco_quantita { get; set; }
		public double aco_valore { get; set; }
		public double aco_giacenza { get; set; }
		public double aco_spese { get; set; }
		public double aco_ult_pr_acq_non_sco { get; set; }
		public double aco_sco_acq1 { get; set; }
		public double aco_sco_acq2 { get; set; }
		public double aco_sco_acq3 { get; set; }
		public double aco_sco_acq4 { get; set; }
		public double aco_sco_acq5 { get; set; }
		public double aco_sco_acq6 { get; set; }
		public double aco_sco_acq7 { get; set; }
		public double aco_sco_acq8 { get; set; }
		public int aco_colli { get; set; }
		public int aco_colli_sca { get; set; }
		public int aco_iva_ult_pr_acquisto { get; set; }
		public int aco_iva_pen_pr_acquisto { get; set; }
		/// <summary>
		/// Write compares this value with the stored row to detect concurrent changes, and
		/// GetArtCounter uses it to break ties between equal dates.
		/// </summary>
		public DateTime? aco_last_update { get; set; }
		public string aco_user { get; set; }
		/// <summary>
		/// Not summed or compared by GetArtCounter, so a merged total does not carry a row's value.
		/// </summary>
		public int aco_web_id { get; set; }
		public DateTime? aco_ult_inventario { get; set; }
		public DateTime? aco_ult_ord_cli { get; set; }
		public DateTime? aco_ult_ord_for { get; set; }
		public DateTime? aco_last_web_update { get; set; }
	}
}
