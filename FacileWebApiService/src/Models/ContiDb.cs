/*
 * Loads, validates and writes rows of admin.conti, keyed by the pair con_mas and con_codice.
 * Search reads one row into a ContiDb, optionally joined to admin.mastri for mas_desc, and opens
 * its own connection when no command is given. Write runs on a caller-supplied command and does
 * the checks for each DbMessage before issuing SQL on that same command. Update, rewrite, delete
 * and clear first reload the row under a write lock and compare con_last_update, so a stale copy
 * is rejected. Delete and clear refuse to remove an account that four other tables still
 * reference.
 */
namespace FacileWebApiService.Models {
    using FacileWebApiService.Helpers;
    using System;
    using System.Collections.Generic;
    using System.Data.Odbc;
    using System.Web.Http;

    public class ContiDb{
        /// <summary>
        /// mas_desc exists only through the admin.mastri join. The list is passed to SqlRead on
        /// plain reads and to SqlCommand on every write, so no admin.conti column is looked for
        /// under that name.
        /// </summary>
        private static readonly List<string> ExcludeFields    = new List<string>() {
            "mas_desc",
        };

        /// <summary>
        /// LEFT JOIN keeps accounts whose con_mas has no admin.mastri row; mas_desc is then read as
        /// NULL rather than the account being dropped.
        /// </summary>
        private static readonly string JoinQuery              = @"
			SELECT conti.*, mas_desc
			FROM admin.conti 
			LEFT JOIN admin.mastri ON (con_mas = mas_codice)";

        /// <summary>
        /// Shares the FROM and JOIN of JoinQuery, so a WHERE clause appended to both gives a count
        /// matching the joined rows.
        /// </summary>
        private static readonly string CountQuery             = @"
			SELECT COUNT(*)
			FROM admin.conti 
			LEFT JOIN admin.mastri ON (con_mas = mas_codice)";

        /// <summary>
        /// Codice mastro
        /// </summary>
		[RsaDb("con_mas")]
		[RsaRequired("Mastro")]
		public int      con_mas               { get; set; }

        /// <summary>
        /// Codice conto
        /// </summary>
		[RsaDb("con_codice")]
		[RsaRequired("Codice")]
		public int      con_codice            { get; set; }

		/// <summary>
		/// Descrizione del conto
		/// </summary>
		[RsaDb("con_desc")]
		[RsaRequired("Descrizione")]
		public string   con_desc              { get; set; }

		/// <summary>
		/// Saldo precedente del conto
		/// </summary>
		[RsaDb("con_saldo_piu_0")]
		public double con_saldo_piu_0         { get; set; }

		/// <summary>
		/// Saldo precedente del conto
		/// </summary>
		[RsaDb("con_saldo_piu_1")]
		public double con_saldo_piu_1         { get; set; }

		/// <summary>
		/// Saldo del conto
		/// </summary>
		[RsaDb("con_saldo_men_0")]
		public double con_saldo_men_0         { get; set; }

		/// <summary>
		/// Saldo del conto
		/// </summary>
		[RsaDb("con_saldo_men_1")]
		public double con_saldo_men_1         { get; set; }

		/// <summary>
		/// Utente
		/// </summary>
		[RsaDb("con_user")]
		[RsaWritable(false)]
		public string con_user                { get; set; }

		/// <summary>
		/// Data ultimo aggiornamento
		/// </summary>
		[RsaDb("con_last_update")]
		[RsaWritable(false)]
		public DateTime?  con_last_update     { get; set; }

        #region # Join Fields #

		/// <summary>
		/// Only the joined path of Search fills this; plain reads and all writes skip it via
		/// ExcludeFields.
		/// </summary>
		public string mas_desc                { get; set; }

		#endregion # Join Fields #

        #region # Constructors #
        
 		/// <summary>
 		/// A class's this cannot be passed by ref, so a local copy of the reference is handed to
 		/// Initialize instead.
 		/// </summary>
 		public ContiDb() { ContiDb self = this; DbUtils.Initialize <ContiDb>(ref self); }

		#endregion #Constructors#

		/// <summary>
		/// Static accessors hand the query texts, exclude list and display name to callers that
		/// build generic list or count requests.
		/// </summary>
		public static string GetJoinQuery()             { return JoinQuery; }
		public static string GetCountQuery()            { return CountQuery; }
		public static List<string> GetJoinExcludeFields() { return ExcludeFields; }
		public static string GetTableDescription()      { return "Conti"; }

		/// <summary>
		/// Returns whether a row with this key exists; con, when not null, receives the row. The
		/// write lock is applied only to the non-joined query.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int mas, int codice, ref ContiDb con, bool joined = false, bool writeLock = false) {
			// con is reset before any early return, so a caller never sees stale values from a
			// previous search.
			if(con != null) DbUtils.Initialize<ContiDb>(ref con);
			// A zero key is reported as found without touching the database, e.g. Search(ref cmd,
			// 0, 5, ...) returns true with con just initialized.
			if(mas == 0 || codice == 0) return true;

			// With no command supplied, a connection is opened just for this call and the method
			// recurses with a fresh command bound to it; the using block disposes it on return or
			// on exception.
			if(cmd == null) {
				using(OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString())) {
					conn.Open();

					OdbcCommand new_cmd = new OdbcCommand { Connection = conn };
					bool retValue		= Search(ref new_cmd, mas, codice, ref con, joined, writeLock);

					conn.Close();
					return retValue;
				}
			}
			else {
                string sqlCommand;
				if(!joined) sqlCommand = @"SELECT * FROM admin.conti WHERE con_mas = ? AND con_codice = ?";
				else        sqlCommand = JoinQuery + " WHERE con_mas = ? AND con_codice = ?";

                // The lock suffix is appended only to the plain query, so a joined search with
                // writeLock true runs unlocked.
                if (writeLock && !joined) sqlCommand += DbUtils.GetSearchLockString();

                cmd.CommandText = DbUtils.QueryAdapt(sqlCommand, 1);
                // The command may be reused by Write across several statements, so earlier
                // parameters are cleared before binding the two positional placeholders in order:
                // mas, then codice.
                cmd.Parameters.Clear();
				cmd.Parameters.Add("@mas", OdbcType.Int).Value		= mas;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value	= codice;

				OdbcDataReader reader = cmd.ExecuteReader();
				// HasRows is captured before reading, so the result is correct even when con is
				// null and no row is consumed.
				bool retValue = reader.HasRows;

				// Every matching row is read into the same object; if more than one came back, the
				// last one would remain in con. The plain query passes ExcludeFields because it
				// does not select mas_desc, while the joined query selects it and passes null.
				while(con != null && reader.Read()) {
					if(joined) DbUtils.SqlRead<ContiDb>(ref reader, ref con, null);
					else       DbUtils.SqlRead<ContiDb>(ref reader, ref con, ExcludeFields);
				}
				reader.Close();
				return retValue;
			}
		}
		/// <summary>
		/// cmd must already be bound to an open connection; it is reused for every statement below.
		/// con is passed by ref because DB_INSERT may change con_codice.
		/// </summary>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, 
            ref ContiDb con, ref dynamic obj, bool joined = false) {

			// Trim and ToUpper run before any check, so the validation and the SQL both see the
			// values these calls leave.
			DbUtils.Trim<ContiDb>(ref con);
			DbUtils.ToUpper<ContiDb>(ref con);

            // Controllo record esistente
            if (msg ==  DbMessage.DB_UPDATE
            ||  msg ==  DbMessage.DB_DELETE
            ||  msg ==  DbMessage.DB_CLEAR
            ||  msg ==  DbMessage.DB_REWRITE) {
				// The reload uses the plain query with writeLock true, so the row stays locked for
				// the rest of the caller's work on this command.
				ContiDb old = new ContiDb();
                if(Search(ref cmd, con.con_mas, con.con_codice, ref old, false, true) == false)
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                // Optimistic concurrency: if the caller loaded the row when con_last_update was T1
                // and another writer has since stored T2, the values differ and the write is
                // refused.
                if(old.con_last_update != con.con_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}

            // Se il metodo è di inserimento o di modifica allora verifico
            // la correttezza della relazione Mastro-conto
            if (msg ==  DbMessage.DB_INSERT
            ||  msg ==  DbMessage.DB_UPDATE) {
                // Descrizione
                if (string.IsNullOrWhiteSpace(con.con_desc))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({con.con_mas} - {con.con_codice}) : desc",
                                            RsaException.CampoObbligatorioErr);

                // Mastro
                if(con.con_mas == 0)
                    throw new RsaException(RsaException.MastroMsg, RsaException.MastroErr);

                // Clienti/fornitori
                if (con.con_mas == DbUtils.GetImpoOptions().dit_mas_cli
                ||  con.con_mas == DbUtils.GetImpoOptions().dit_mas_for) {
                    // For the client or supplier mastro, only codes up to 2 are accepted; e.g.
                    // con_mas equal to dit_mas_cli with con_codice 3 is rejected.
                    if (con.con_codice > 2)
                        throw new RsaException(RsaException.MasclfoMsg + $" ({con.con_mas} - {con.con_codice})", RsaException.MasclfoErr);
                }

                // Mastro esiste
                MastriDb mastro = null;
                // Only the boolean result is used, to confirm that con_mas names an existing
                // mastro.
                if(MastriDb.Search(ref cmd, con.con_mas, ref mastro) == false) 
                    throw new RsaException(RsaException.MastroMsg + $" ({con.con_mas} - {con.con_codice})", 
                                            RsaException.MastroErr);
			}

			// Message values with no case here fall through the switch and write nothing.
			switch (msg) {

				// -------------------------------------------------------------
				// Operazione di inserimento record
				// -------------------------------------------------------------
				case DbMessage.DB_BULK_INS:
                    // DB_BULK_INS is in neither check list above, so it arrives here without the
                    // timestamp, description or mastro checks and acts as an upsert.
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT,
                                                            ref con, "admin.conti", null,
                                                            ExcludeFields);
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex)
                    {
                        // Only a duplicate-key failure turns the insert into an update of the
                        // existing row; any other ODBC error is rethrown unchanged.
                        if(DbUtils.IsDupKeyErr(ex))
                        {
                             try
                             {
                                // Se non riesco a inserire faccio update
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE,
                                                        ref con, "admin.conti", "WHERE con_mas = ? AND con_codice = ?",
														ExcludeFields);
                                // These are appended after anything SqlCommand placed on cmd, so,
                                // with ODBC's positional markers, they match the two placeholders
                                // at the end of the WHERE clause.
                                cmd.Parameters.Add("@mas", OdbcType.Int).Value = con.con_mas;
                                cmd.Parameters.Add("@cod", OdbcType.Int).Value = con.con_codice;

                                cmd.ExecuteNonQuery();
                             }
                            catch (OdbcException eex)
                            {
                                // A duplicate key raised by the fallback update is reported as a
                                // duplicate for this account; other errors propagate.
                                if (DbUtils.IsDupKeyErr(eex))
                                {
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({con.con_mas} - {con.con_codice})",
                                                           RsaException.DuplicateErr);
                                }
                                else throw;
                            }
                        }   
                        else throw;
                    }

                    break;

				// -------------------------------------------------------------
				// Operazione di inserimento record
				// -------------------------------------------------------------
				case DbMessage.DB_INSERT:
					// Retries until an insert succeeds. Each duplicate key bumps the code, e.g. 5
					// and 6 taken and 7 free stores 7, and the caller sees 7 through ref con. The
					// loop has no upper bound.
					while(true) {
						try {
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, 
                                                                ref con, "admin.conti", null,
                                                                ExcludeFields);
							cmd.ExecuteNonQuery();
						}
						catch(OdbcException ex) {
							if(DbUtils.IsDupKeyErr(ex)) {
                                con.con_codice++;
								continue;
							}
						    else throw;
						}      
                        // Reached only after a successful insert; it leaves the retry loop, and
                        // the following break leaves the switch.
                        break;
					}
                    break;

				// -------------------------------------------------------------
				// Operazione di modifica record
				// -------------------------------------------------------------
				case DbMessage.DB_UPDATE:
				// DB_REWRITE shares the update SQL but skipped the description and mastro checks
				// above; only the existence and timestamp checks applied.
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, 
                                                        ref con, "admin.conti", "WHERE con_mas = ? AND con_codice = ?",
                                                        ExcludeFields);
					cmd.Parameters.Add("@mas", OdbcType.Int).Value   = con.con_mas;
					cmd.Parameters.Add("@cod", OdbcType.Int).Value   = con.con_codice;

					cmd.ExecuteNonQuery();
                    break;

				// -------------------------------------------------------------
				// Operazione di cancellazione record
				// -------------------------------------------------------------
				case DbMessage.DB_DELETE:
				// Every reference check runs before any DELETE, so a refused request removes
				// nothing, not even the totconti rows.
				case DbMessage.DB_CLEAR:

					// Se il conto è usato nel sotconti
					// allora si segnala l'errore
					cmd.CommandText = DbUtils.QueryAdapt(@"SELECT COUNT(*) FROM admin.sotcon WHERE sot_mas = ? AND sot_con = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@mas", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = con.con_codice;
					// Convert.ToInt64 accepts whichever integer type the driver returns for
					// COUNT(*).
					if(Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					// Se il conto è usato nelle causali contabili
					// allora si segnala l'errore
					string sCountCacCon = @"SELECT COUNT(*) FROM admin.caucont1 
					WHERE (cac_mas_00 = ? AND cac_con_00 = ?) 
					OR (cac_mas_01 = ? AND cac_con_01 = ?)
					OR (cac_mas_02 = ? AND cac_con_02 = ?)
					OR (cac_mas_03 = ? AND cac_con_03 = ?)
					OR (cac_mas_04 = ? AND cac_con_04 = ?)
					OR (cac_mas_05 = ? AND cac_con_05 = ?)
					OR (cac_mas_06 = ? AND cac_con_06 = ?)
					OR (cac_mas_07 = ? AND cac_con_07 = ?)
					OR (cac_mas_08 = ? AND cac_con_08 = ?)
					OR (cac_mas_09 = ? AND cac_con_09 = ?)
					OR (cac_mas_10 = ? AND cac_con_10 = ?)
					OR (cac_mas_11 = ? AND cac_con_11 = ?)
					OR (cac_mas_12 = ? AND cac_con_12 = ?)
					OR (cac_mas_13 = ? AND cac_con_13 = ?)
					OR (cac_mas_14 = ? AND cac_con_14 = ?)
					OR (cac_mas_15 = ? AND cac_con_15 = ?)
					OR (cac_mas_16 = ? AND cac_con_16 = ?)
					OR (cac_mas_17 = ? AND cac_con_17 = ?)
					OR (cac_mas_18 = ? AND cac_con_18 = ?)
					OR (cac_mas_19 = ? AND cac_con_19 = ?)";
					// The query tests twenty mastro and conto column pairs, so forty positional
					// parameters follow, bound in the same order: mas then code for slot 00, then
					// for slot 01, and so on up to slot 19.
					cmd.CommandText = DbUtils.QueryAdapt(sCountCacCon);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@mas_00", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_00", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_01", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_01", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_02", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_02", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_03", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_03", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_04", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_04", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_05", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_05", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_06", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_06", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_07", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_07", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_08", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_08", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_09", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_09", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_10", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_10", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_11", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_11", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_12", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_12", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_13", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_13", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_14", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_14", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_15", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_15", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_16", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_16", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_17", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_17", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_18", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_18", OdbcType.Int).Value    = con.con_codice;
					cmd.Parameters.Add("@mas_19", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@cod_19", OdbcType.Int).Value    = con.con_codice;
					if(Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					// Journal rows posted to this account also block the delete.
					cmd.CommandText = DbUtils.QueryAdapt(@"SELECT COUNT(*) FROM admin.pnotaro2 WHERE row_mas = ? AND row_con = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@mas", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = con.con_codice;
					if(Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					// Articles that point to this account also block the delete.
					cmd.CommandText = DbUtils.QueryAdapt(@"SELECT COUNT(*) FROM admin.artanag WHERE ana_mas = ? AND ana_con = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@mas", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = con.con_codice;
					if(Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					// Cancellazione record dalla tabella dei totali del piano dei conti
					cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.totconti WHERE tco_mas = ? AND tco_con = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@mas", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = con.con_codice;
					// totconti rows are removed before the account row itself, so no totals remain
					// for a deleted account.
					cmd.ExecuteNonQuery();

					// Cancellazione record
					cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.conti WHERE con_mas = ? AND con_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@mas", OdbcType.Int).Value    = con.con_mas;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = con.con_codice;
					// Runs only after every reference check has passed and the totals have been
					// removed.
					cmd.ExecuteNonQuery();
					break;
			}
		}
    }
}
