/*
 * Reads and writes rows of admin.provvig1, each keyed by year, type, document number and serial,
 * and keeps the per-year, per-agent totals in admin.totage in step with them. Search loads one
 * row, either plain or joined with the agent, client and area-head descriptions, and can lock it
 * for writing. Write takes insert, update, rewrite, delete and bulk-insert requests. It first
 * checks the stored row, then subtracts the old amounts from totage and adds the new ones.
 * GenProvvigione builds a row from an invoice and adds it to the totals, and UnGenProvvigione
 * reverses every row of an invoice. All of them share the caller's OdbcCommand, so each step
 * overwrites its text and parameters.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;

using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// One instance holds one admin.provvig1 row; age_desc, cli_desc and cpr_desc exist only in the
    /// join query and are listed in ExcludeFields, so they are skipped when building insert and
    /// update statements and when reading a plain select.
    /// </summary>
    public class ProvvigioniDb
    {
        /// <summary>
        /// Added to toa_fat_per and toa_fat_annuo when a row is counted, and subtracted when it is
        /// removed.
        /// </summary>
        public double pro_tot_fattura { get; set; }

        public double pro_tot_merce { get; set; }

        /// <summary>
        /// Added to toa_pro_per and toa_pro_annua when a row is counted, and subtracted when it is
        /// removed.
        /// </summary>
        public double pro_provvig { get; set; }

        /// <summary>
        /// Key column; GenProvvigione stores the raw fat_n_doc here and the GetShowedNumDoc value
        /// in pro_fattura.
        /// </summary>
        public int pro_n_fattura { get; set; }

        public int pro_fattura { get; set; }

        public int pro_cli { get; set; }

        public int pro_age { get; set; }

        public DateTime? pro_data { get; set; }

        public int pro_buon_fine { get; set; }

        public string pro_registro_free { get; set; }

        public short pro_tipo { get; set; }

        public int pro_colli { get; set; }

        /// <summary>
        /// Fourth key column; an insert that hits a duplicate key raises it by one and tries again.
        /// </summary>
        public int pro_serial { get; set; }

        /// <summary>
        /// Key column and year of the totage row; on insert or update a value of 0 is filled in
        /// before the totals are touched.
        /// </summary>
        public int pro_anno { get; set; }

        public string pro_user { get; set; }

        /// <summary>
        /// Compared with the stored value in Write; a mismatch rejects the request as changed
        /// elsewhere.
        /// </summary>
        public DateTime? pro_last_update { get; set; }

        public int pro_cpr { get; set; }

        public double pro_prov_cpr { get; set; }

        public string pro_registro { get; set; }

        public double pro_tot_imponibile { get; set; }

        public double pro_tot_maturato { get; set; }

        public double pro_tot_maturato_cpr { get; set; }

        public DateTime? pro_data_ult_incasso { get; set; }

        /// <summary>
        /// The three descriptions are filled only by a joined Search.
        /// </summary>
        public string age_desc { get; set; }

        public string cli_desc { get; set; }

        public string cpr_desc { get; set; }

        public ProvvigioniDb()
        {
            // In a class `this` cannot be passed by ref, so a local copy of the reference is
            // handed to Initialize to give every property its default.
            ProvvigioniDb self = this;
            DbUtils.Initialize(ref self);
        }

        public static string GetJoinQuery()
        {
            return JoinQuery;
        }

        /// <summary>
        /// Uses the same FROM and LEFT JOINs as JoinQuery, so a WHERE clause written for one fits
        /// the other.
        /// </summary>
        public static string GetCountQuery()
        {
            return CountQuery;
        }

        public static List<string> GetJoinExcludeFields()
        {
            return ProvvigioniDb.ExcludeFields;
        }

        /// <summary>
        /// Returns true when any row has the key, even when pro is null; a null pro only tests
        /// existence. With a null cmd it opens a connection from connection string 0, runs itself
        /// on a local command and closes it. With several matches pro ends holding the last one
        /// read.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int anno, Int16 tipo, int num, int serial, ref ProvvigioniDb pro, bool joined = false, bool writeLock = false)
        {
            if (cmd == null)
            {
                using OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString(0, false));
                Conn.Open();
                OdbcCommand cmdLoc = new OdbcCommand
                {
                    Connection = Conn
                };

                bool returned = Search(ref cmdLoc, anno, tipo, num, serial, ref pro, joined, writeLock);

                Conn.Close();

                return returned;
            }

            // Resets pro so any column not read keeps its default instead of a value from an
            // earlier record.
            if (pro != null)
                DbUtils.Initialize(ref pro);

            string select = !joined ? "SELECT * FROM admin.provvig1 WHERE pro_anno = ? AND pro_tipo = ? AND pro_n_fattura = ? AND pro_serial = ?" : ProvvigioniDb.JoinQuery + " WHERE pro_anno = ? AND pro_tipo = ? AND pro_n_fattura = ? AND pro_serial = ?";
            // The lock suffix is added only to the plain select, so a joined read never locks.
            if (writeLock && !joined)
                select += DbUtils.GetSearchLockString();

            cmd.CommandText = DbUtils.QueryAdapt(select, 1);

            // cmd is shared with earlier statements, so old parameters are dropped; values are
            // added in the order of the ? placeholders because ODBC binds them by position.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
            cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;
            cmd.Parameters.Add("@num", OdbcType.Int).Value = num;
            cmd.Parameters.Add("@serial", OdbcType.Int).Value = serial;

            OdbcDataReader dr = cmd.ExecuteReader();
            // Taken before reading so the result does not depend on whether pro was given.
            bool has_rows = dr.HasRows;

            while (pro != null && dr.Read())
            {
                if (joined)
                    DbUtils.SqlRead(ref dr, ref pro);
                else
                    DbUtils.SqlRead(ref dr, ref pro, ProvvigioniDb.ExcludeFields);
            }
            dr.Close();

            return has_rows;
        }

        /// <summary>
        /// msg picks the operation; obj is only passed on to the nested delete in a bulk insert.
        /// Totals are always moved by subtracting the stored row's amounts and adding the new
        /// row's.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ProvvigioniDb pro, ref object obj, bool joined = false)
        {
            TotAgentiDb totage;
            // Holds the stored row loaded under a write lock; its amounts, not the caller's, are
            // the ones taken out of the totals.
            ProvvigioniDb old_pro = new();
            DbUtils.Trim(ref pro);

            // Every non-insert first reloads the stored row under a write lock; a missing row
            // means it was deleted elsewhere. A bulk load replaces the stored row itself below.
            if (msg != DbMessage.DB_INSERT && msg != DbMessage.DB_BULK_INS && !Search(ref cmd, pro.pro_anno, pro.pro_tipo, pro.pro_n_fattura, pro.pro_serial, ref old_pro, false, true))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

            // Optimistic check: the caller's pro_last_update must still match the stored row, or
            // someone saved it after the caller read it.
            if (msg != DbMessage.DB_INSERT && msg != DbMessage.DB_BULK_INS && old_pro.pro_last_update != pro.pro_last_update)
                throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);

            // Only insert and update check that the agent, client and area-head codes exist; an
            // agent code of 0 is rejected before any lookup.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {
                if (pro.pro_age == 0)
                    throw new RsaException(RsaException.AgentiMsg, RsaException.AgentiErr);

                AgentiDb age = null;
                if (!AgentiDb.Search(ref cmd, pro.pro_age, ref age))
                    throw new RsaException(RsaException.AgentiMsg, RsaException.AgentiErr);

                ClientiDb cli = null;
                if (!ClientiDb.Search(ref cmd, pro.pro_cli, ref cli))
                    throw new RsaException(RsaException.ClientiMsg, RsaException.ClientiErr);

                CapiAreaDb car = null;
                if (!CapiAreaDb.Search(ref cmd, pro.pro_cpr, ref car))
                    throw new RsaException(RsaException.CapoAreaMsg, RsaException.CapoAreaErr);

                // An unset year takes the year of pro_data when there is one, and otherwise falls
                // back to dit_anno.
                if (pro.pro_anno == 0)
                {
                    pro.pro_anno = DbUtils.GetImpoOptions().dit_anno;
                    if (pro.pro_data != null)
                        pro.pro_anno = ((DateTime)pro.pro_data).Year;
                }

                // Makes sure a totage row exists for the new year and agent, so the lookup in the
                // switch below finds it.
                totage = new TotAgentiDb();
                if (!TotAgentiDb.Search(ref cmd, pro.pro_anno, pro.pro_age, ref totage))
                {
                    totage.toa_anno = pro.pro_anno;
                    totage.toa_codice = pro.pro_age;
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref totage, "admin.totage");
                    cmd.ExecuteNonQuery();
                }
            }

            // Update and delete subtract from the old year and agent, so that totage row must
            // exist too.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE)
            {
                totage = new TotAgentiDb();
                if (!TotAgentiDb.Search(ref cmd, old_pro.pro_anno, old_pro.pro_age, ref totage))
                {
                    DbUtils.Initialize(ref totage);
                    totage.toa_anno = old_pro.pro_anno;
                    totage.toa_codice = old_pro.pro_age;
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref totage, "admin.totage");
                    cmd.ExecuteNonQuery();
                }
            }

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // A failed insert on a duplicate key is retried with the next serial, so a
                    // row with the same key takes serials 0, 1, 2 and so on until one is free; any
                    // other error is rethrown.
                    while (true) {
                        try {
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref pro, "admin.provvig1", null, ProvvigioniDb.ExcludeFields);

                            cmd.ExecuteNonQuery();
                        }
                        catch(OdbcException e) {
							if (DbUtils.IsDupKeyErr(e)) {
								pro.pro_serial++;
								continue;
							}
							throw;
						}
						break;
					}

                    // The amounts are added only after the insert succeeds; for example
                    // toa_pro_per 100 with pro_provvig 15 becomes 115.
                    totage = new TotAgentiDb();
                    if(!TotAgentiDb.Search(ref cmd, pro.pro_anno, pro.pro_age, ref totage, false))
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                    totage.toa_pro_per += pro.pro_provvig;
                    totage.toa_pro_annua += pro.pro_provvig;
                    totage.toa_fat_per += pro.pro_tot_fattura;
                    totage.toa_fat_annuo += pro.pro_tot_fattura;
                    // SqlCommand builds the SET part; the two key values are added after it,
                    // matching the two placeholders at the end of the statement.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref totage, "admin.totage", "WHERE toa_anno = ? AND toa_codice = ?");

                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = pro.pro_anno;
                    cmd.Parameters.Add("@codage", OdbcType.Int).Value = pro.pro_age;
                    cmd.ExecuteNonQuery();
                    break;

                // Subtracts the old amounts from the old year and agent, then adds the new amounts
                // to the new ones. With the same agent, old 20 and new 30, a total of 100 goes to
                // 80 and then to 110.
                case DbMessage.DB_UPDATE:
                    totage = new TotAgentiDb();
                    if(!TotAgentiDb.Search(ref cmd, old_pro.pro_anno, old_pro.pro_age, ref totage, false))
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                    totage.toa_pro_per -= old_pro.pro_provvig;
                    totage.toa_pro_annua -= old_pro.pro_provvig;
                    totage.toa_fat_per -= old_pro.pro_tot_fattura;
                    totage.toa_fat_annuo -= old_pro.pro_tot_fattura;
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref totage, "admin.totage", "WHERE toa_anno = ? AND toa_codice = ?");
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = old_pro.pro_anno;
                    cmd.Parameters.Add("@codage", OdbcType.Int).Value = old_pro.pro_age;
                    cmd.ExecuteNonQuery();

                    // Reloaded so the second step starts from the row just written, or from
                    // another row when the year or agent changed.
                    if(!TotAgentiDb.Search(ref cmd, pro.pro_anno, pro.pro_age, ref totage, false))
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                    totage.toa_pro_per += pro.pro_provvig;
                    totage.toa_pro_annua += pro.pro_provvig;
                    totage.toa_fat_per += pro.pro_tot_fattura;
                    totage.toa_fat_annuo += pro.pro_tot_fattura;
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref totage, "admin.totage", "WHERE toa_anno = ? AND toa_codice = ?");
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = pro.pro_anno;
                    cmd.Parameters.Add("@codage", OdbcType.Int).Value = pro.pro_age;
                    cmd.ExecuteNonQuery();

                    // The WHERE uses the caller's key, which is the key old_pro was found by, so
                    // an update cannot move a row to another key.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref pro, "admin.provvig1", "WHERE pro_anno = ?  AND pro_tipo = ? AND pro_n_fattura = ? AND pro_serial = ?", ProvvigioniDb.ExcludeFields);

                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = pro.pro_anno;
                    cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = pro.pro_tipo;
                    cmd.Parameters.Add("@ndoc", OdbcType.Int).Value = pro.pro_n_fattura;
                    cmd.Parameters.Add("@serial", OdbcType.Int).Value = pro.pro_serial;
                    cmd.ExecuteNonQuery();
                    break;

                // Rewrites the row without checking references or touching totals; the existence
                // and pro_last_update checks above still apply.
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref pro, "admin.provvig1", "WHERE pro_anno = ?  AND pro_tipo = ? AND pro_n_fattura = ? AND pro_serial = ?", ProvvigioniDb.ExcludeFields);

                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = pro.pro_anno;
                    cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = pro.pro_tipo;
                    cmd.Parameters.Add("@ndoc", OdbcType.Int).Value = pro.pro_n_fattura;
                    cmd.Parameters.Add("@serial", OdbcType.Int).Value = pro.pro_serial;
                    cmd.ExecuteNonQuery();
                    break;

                // Removes the stored amounts from the totals first, then deletes the row by the
                // stored key.
                case DbMessage.DB_DELETE:
                    totage = new TotAgentiDb();
                    if(!TotAgentiDb.Search(ref cmd, old_pro.pro_anno, old_pro.pro_age, ref totage, false))
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                    totage.toa_pro_per -= old_pro.pro_provvig;
                    totage.toa_pro_annua -= old_pro.pro_provvig;
                    totage.toa_fat_per -= old_pro.pro_tot_fattura;
                    totage.toa_fat_annuo -= old_pro.pro_tot_fattura;
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref totage, "admin.totage", "WHERE toa_anno = ? AND toa_codice = ?");
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = old_pro.pro_anno;
                    cmd.Parameters.Add("@codage", OdbcType.Int).Value = old_pro.pro_age;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.provvig1 WHERE pro_anno = ? AND pro_tipo = ? AND pro_n_fattura = ? AND pro_serial = ?");

                    // Clears the totage parameters still bound from the update above before
                    // binding the delete key.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = old_pro.pro_anno;
                    cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = old_pro.pro_tipo;
                    cmd.Parameters.Add("@ndoc", OdbcType.Int).Value = old_pro.pro_n_fattura;
                    cmd.Parameters.Add("@serial", OdbcType.Int).Value = old_pro.pro_serial;
                    cmd.ExecuteNonQuery();
                    break;

				// A row already stored under the same key goes through the full delete path, so
				// its amounts leave the totals; pro_del comes fresh from the database, so its
				// pro_last_update passes the check. The new row is then inserted once, with no
				// serial retry.
				case DbMessage.DB_BULK_INS:
					ProvvigioniDb pro_del = new ProvvigioniDb();
					if(Search(ref cmd, pro.pro_anno, pro.pro_tipo, pro.pro_n_fattura, pro.pro_serial, ref pro_del)) {
						ProvvigioniDb.Write(ref cmd, DbMessage.DB_DELETE, ref pro_del, ref obj);
					}

					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref pro, "admin.provvig1", null, ProvvigioniDb.ExcludeFields);
					cmd.ExecuteNonQuery();

					totage = new TotAgentiDb();
					if (!TotAgentiDb.Search(ref cmd, pro.pro_anno, pro.pro_age, ref totage)) {
						totage.toa_anno = pro.pro_anno;
						totage.toa_codice = pro.pro_age;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref totage, "admin.totage");
                    	cmd.ExecuteNonQuery();
					}

					totage.toa_pro_per += pro.pro_provvig;
					totage.toa_pro_annua += pro.pro_provvig;
					totage.toa_fat_per += pro.pro_tot_fattura;
					totage.toa_fat_annuo += pro.pro_tot_fattura;
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref totage, "admin.totage", "WHERE toa_anno = ? AND toa_codice = ?");

					cmd.Parameters.Add("@anno", OdbcType.Int).Value = pro.pro_anno;
					cmd.Parameters.Add("@codage", OdbcType.Int).Value = pro.pro_age;
					cmd.ExecuteNonQuery();
					break;
            }
        }

        /// <summary>
        /// Columns that exist only in JoinQuery and not in admin.provvig1.
        /// </summary>
        static readonly List<string> ExcludeFields = new List<string>() { "age_desc", "cli_desc", "cpr_desc" };

        static readonly string CountQuery = @"
		SELECT COUNT(*)
		FROM admin.provvig1
		LEFT JOIN admin.agenti1 ON pro_age = age_codice
		LEFT JOIN admin.clienti1 ON pro_cli = cli_codice
		LEFT JOIN admin.capiarea ON pro_cpr = cpr_codice";

        /// <summary>
        /// LEFT JOINs keep rows whose agent, client or area-head code has no match, with null
        /// descriptions.
        /// </summary>
        static readonly string JoinQuery = @"
		SELECT provvig1.*, age_desc, cli_desc, cpr_desc
		FROM admin.provvig1
		LEFT JOIN admin.agenti1 ON pro_age = age_codice
		LEFT JOIN admin.clienti1 ON pro_cli = cli_codice
		LEFT JOIN admin.capiarea ON pro_cpr = cpr_codice";

		/// <summary>
		/// Only some invoice types count: 0, 3, 4 and 5 always, 2 only when fat_tipo_ven &gt; 0,
		/// and 13 only when dit_mov_fpf is set. An invoice with agent 0 adds nothing. Rows and
		/// totals always go into the current dit_anno year.
		/// </summary>
		public static void GenProvvigione(ref OdbcCommand cmd, FattureDb fat) {
			ProvvigioniDb pro = new ProvvigioniDb();
			TotAgentiDb totage = new TotAgentiDb();

			bool trigger = fat.fat_tipo == 0;
			if (fat.fat_tipo == 4) trigger = true;
			if (fat.fat_tipo == 5) trigger = true;
			if (fat.fat_tipo == 3) trigger = true;
			if (fat.fat_tipo == 2 && fat.fat_tipo_ven > 0) trigger = true;
			if (fat.fat_tipo == 13 && DbUtils.GetImpoOptions().dit_mov_fpf) trigger = true;

			if (!trigger) return;
			if (fat.fat_age == 0) return;

			if (!TotAgentiDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_anno, fat.fat_age, ref totage)) {
				DbUtils.Initialize(ref totage);
				totage.toa_anno = DbUtils.GetImpoOptions().dit_anno;
				totage.toa_codice = fat.fat_age;
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref totage, "admin.totage");
				cmd.ExecuteNonQuery();
			}

			// When fat_credito is 1 the amounts are stored negated, so adding them lowers the
			// totals; fat_tot_fattura 200 gives pro_tot_fattura -200.
			if (fat.fat_credito == 1) {
				pro.pro_tot_fattura = -fat.fat_tot_fattura;
				pro.pro_tot_merce = -fat.fat_tot_netto;
				pro.pro_provvig = -fat.fat_provvigione;
				pro.pro_provvig = -fat.fat_tot_prov_age;
				pro.pro_prov_cpr = -fat.fat_tot_prov_cpr;
			}
			else {
				pro.pro_tot_fattura = fat.fat_tot_fattura;
				pro.pro_tot_merce = fat.fat_tot_netto;
				pro.pro_provvig = fat.fat_tot_prov_age;
				pro.pro_prov_cpr = fat.fat_tot_prov_cpr;
			}

			pro.pro_anno = DbUtils.GetImpoOptions().dit_anno;
			pro.pro_tipo = fat.fat_tipo;
			pro.pro_n_fattura = fat.fat_n_doc;
			pro.pro_fattura = DbUtils.GetShowedNumDoc(fat.fat_n_doc);
			pro.pro_cli = fat.fat_inte;
			pro.pro_age = fat.fat_age;
			pro.pro_data = fat.fat_d_doc;
			pro.pro_colli = fat.fat_colli;
			pro.pro_buon_fine = 0;
			pro.pro_registro = fat.fat_registro;

			// The totals are updated before the row is inserted; the insert then retries with the
			// next serial on duplicate keys, as Write does.
			totage.toa_pro_per += pro.pro_provvig;
			totage.toa_pro_annua += pro.pro_provvig;
			totage.toa_fat_per += pro.pro_tot_fattura;
			totage.toa_fat_annuo += pro.pro_tot_fattura;

			cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref totage, "admin.totage", "WHERE toa_anno = ? AND toa_codice = ?");
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = totage.toa_anno;
			cmd.Parameters.Add("@codage", OdbcType.Int).Value = totage.toa_codice;
			cmd.ExecuteNonQuery();
			while (true) {
				try {
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref pro, "admin.provvig1", null, ProvvigioniDb.ExcludeFields);
					cmd.ExecuteNonQuery();
				}
				catch(OdbcException e) {
					if (DbUtils.IsDupKeyErr(e)) {
						pro.pro_serial++;
						continue;
					}
					throw;
				}
				break;
			}
		}

		/// <summary>
		/// Finds every serial of the invoice in the current dit_anno year under a write lock,
		/// subtracts each row's amounts from its totage row and then deletes them all. For example,
		/// rows with provvig 10 and 5 lower toa_pro_per by 15.
		/// </summary>
		public static void UnGenProvvigione(ref OdbcCommand cmd, FattureDb fat) {
			List<ProvvigioniDb> old_pros = new List<ProvvigioniDb>();
			// The lock string is trimmed because the query already ends with a space.
			cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.provvig1 WHERE pro_anno = ? AND pro_tipo = ? AND pro_n_fattura = ? " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim());
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
			cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = fat.fat_tipo;
			cmd.Parameters.Add("@ndoc", OdbcType.Int).Value = fat.fat_n_doc;
			OdbcDataReader dr = cmd.ExecuteReader();
			// The rows are collected first and the reader is closed, because the same cmd must
			// then run the totage lookups and updates.
			while (dr.Read()) {
				ProvvigioniDb pro = new ProvvigioniDb();
				DbUtils.SqlRead(ref dr, ref pro, ProvvigioniDb.ExcludeFields);
				old_pros.Add(pro);
			}
			dr.Close();

			foreach (ProvvigioniDb old_pro in old_pros) {
				TotAgentiDb totage = new TotAgentiDb();
				if (!TotAgentiDb.Search(ref cmd, old_pro.pro_anno, old_pro.pro_age, ref totage)) {
					DbUtils.Initialize(ref totage);
					totage.toa_anno = old_pro.pro_anno;
					totage.toa_codice = fat.fat_age;
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref totage, "admin.totage");
					cmd.ExecuteNonQuery();
				}
				totage.toa_pro_per -= old_pro.pro_provvig;
				totage.toa_pro_annua -= old_pro.pro_provvig;
				totage.toa_fat_per -= old_pro.pro_tot_fattura;
				totage.toa_fat_annuo -= old_pro.pro_tot_fattura;
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref totage, "admin.totage", "WHERE toa_anno = ? AND toa_codice = ?");
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = totage.toa_anno;
				cmd.Parameters.Add("@codage", OdbcType.Int).Value = totage.toa_codice;
				cmd.ExecuteNonQuery();
			};

			// One delete without pro_serial removes every serial of the invoice at once.
			cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.provvig1 WHERE pro_anno = ? AND pro_tipo = ? AND pro_n_fattura = ?");
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
			cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = fat.fat_tipo;
			cmd.Parameters.Add("@ndoc", OdbcType.Int).Value = fat.fat_n_doc;
			cmd.ExecuteNonQuery();
		}
    }
}
