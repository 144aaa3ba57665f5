/*
 * Reads and writes rows of admin.banche1 over ODBC through the BancheDb record object. Search
 * loads one row by ban_codice and opens its own connection when no command is given; Reload runs
 * Search again to refresh the object. Write first trims and upper-cases the record, then runs
 * checks that depend on the message, then inserts, bulk-inserts, updates or deletes. All steps of
 * one Write share the caller's command, and each step replaces its text and parameters.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    public class BancheDb
    {
        public int ban_codice { get; set; }
        public string ban_indirizzo { get; set; }
        public string ban_citta { get; set; }
        public string ban_cap { get; set; }
        public string ban_pro { get; set; }
        public string ban_tel { get; set; }
        public string ban_azi { get; set; }
        public string ban_dip { get; set; }
        public string ban_cab { get; set; }
        public string ban_abi { get; set; }
        public string ban_conto { get; set; }
        public string ban_spor { get; set; }
        public string ban_desc { get; set; }
        public string ban_cin { get; set; }
        public string ban_iban { get; set; }
        public string ban_swift { get; set; }
        public string ban_user { get; set; }
        public DateTime? ban_last_update { get; set; }
        public int ban_sot { get; set; }

        /// <summary>
        /// A class's this cannot be passed by ref, so the constructor copies it into a local and
        /// hands that to DbUtils.Initialize.
        /// </summary>
        public BancheDb()
        {
            BancheDb self = this;
            DbUtils.Initialize(ref self);
        }

        public static string GetTableDescription()
        {
            return "Banche";
        }

        #region DATABASE OPERATIONS

        /// <summary>
        /// Returns true when a row with this code exists and copies it into ban when ban is not
        /// null. ban is reset before any lookup, so on a miss it keeps its initialized values. A
        /// code of 0 returns true without querying. writeLock appends the lock clause from
        /// DbUtils.GetSearchLockString.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref BancheDb ban, bool writeLock = false)
        {
            bool result;
            string sql;
            OdbcDataReader reader;

            if (ban != null)
                DbUtils.Initialize(ref ban);
            if (codice == 0)
                return true;

            // With no command, it opens a connection and builds a command on it. It then calls
            // itself once with that command, and the connection is disposed before the result is
            // returned.
            if (cmd == null)
            {
                using (var dbc = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    dbc.Open();
                    var dbCommand = new OdbcCommand
                    {
                        Connection = dbc
                    };
                    result = Search(ref dbCommand, codice, ref ban, writeLock);
                    dbc.Close();
                }
            }
            else
            {
                // Nota: con etl-lib non sembra necessario aggiungere skiptake
                sql = "SELECT * FROM admin.banche1 WHERE ban_codice = ?";
                if (writeLock)
                    sql += DbUtils.GetSearchLockString();
                cmd.CommandText = DbUtils.QueryAdapt(sql, 1L);
                cmd.Parameters.Clear();
                if (codice != 0)
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
                using (reader = cmd.ExecuteReader())
                {
                    // Found-ness comes from HasRows, not from reading, so a caller passing a null
                    // ban can still test whether the code exists.
                    result = reader.HasRows;
                    // Each row read overwrites ban, so if several rows matched, the last one is
                    // what remains.
                    while (ban != null && reader.Read())
                    {
                        DbUtils.SqlRead(ref reader, ref ban);
                    }
                    reader.Close();
                }
            }

            return result;
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref BancheDb ban, ref object obj, bool joined = false)
        {
            BancheDb localBan;

            // Values are normalized in place before any check, so the blank-desc test and the
            // written row both see the trimmed, upper-cased fields.
            DbUtils.Trim(ref ban);
            DbUtils.ToUpper(ref ban);

            // Optimistic concurrency check for every message that changes an existing row. The row
            // is read again under a write lock. If it is gone, a Deleted error is thrown. If its
            // ban_last_update differs from the caller's copy, a Modified error is thrown. For
            // example, a copy loaded before another user's update carries an older timestamp and
            // is rejected.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                // 071021 - Check existence before every update or delete
                localBan = new BancheDb();
                if (!BancheDb.Search(ref cmd, ban.ban_codice, ref localBan, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

                if (localBan.ban_last_update != ban.ban_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            /* 291120 - Pre-check
             * We check the sotcon only for insert, update and rewrite
             * We don't check the obbligatory fields for delete, clear and lock
             * 311120 - Don't include rewrite, needed for modify */
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {
                // Only insert and update need a non-blank ban_desc. They also need ban_sot to
                // exist in sotcon under the dit_mas_ban and dit_con_ban impo options. The found
                // sConto itself is not used afterwards.
                SotconDb sConto = null;
                // 071021 - Use original dit_mas and dit_con to search for sconto in a possibly joined table
                if (string.IsNullOrWhiteSpace(ban.ban_desc))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({ban.ban_codice}) : desc",
                                           RsaException.CampoObbligatorioErr);
                if (!SotconDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_mas_ban, DbUtils.GetImpoOptions().dit_con_ban,
                                     ban.ban_sot, ref sConto))
                    throw new RsaException(RsaException.SotconMsg, RsaException.SotconErr);
            }

            // 111021 - In this and in the following modules we need to use else-if due to mssql error
            if (msg == DbMessage.DB_INSERT)
            {
                // On a duplicate key, the insert bumps ban_codice and tries again until a free
                // code is found. For example, if codes 5 and 6 are taken, a record sent with 5 is
                // stored as 7. Any other ODBC error is rethrown.
                while (true)
                {
                    try
                    {
                        // Try to insert until there are no duplicate key error
                        cmd.CommandText = DbUtils.SqlCommand<BancheDb>(ref cmd, DbMessage.DB_INSERT, ref ban, "admin.banche1");
                        cmd.ExecuteNonQuery();
                        // Re-reads the stored row into ban, so the caller gets back the final code
                        // and the values as the database holds them.
                        Reload(ref cmd, ref ban);
                        break;
                    }
                    catch (OdbcException ex)
                    {
                        if (DbUtils.IsDupKeyErr(ex))
                        {
                            ban.ban_codice += 1;
                        }
                        else
                            throw;
                    }
                }
            }
            else if (msg == DbMessage.DB_BULK_INS)
            {
                // A bulk insert never renumbers. It also skips the existence and timestamp check,
                // so a duplicate key overwrites the existing row with the same code.
                try
                {
                    cmd.CommandText = DbUtils.SqlCommand<BancheDb>(ref cmd, DbMessage.DB_INSERT, ref ban, "admin.banche1");
                    cmd.ExecuteNonQuery();
                }
                catch (OdbcException ex)
                {
                    if (DbUtils.IsDupKeyErr(ex))
                    // Change the insert into an update
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand<BancheDb>(ref cmd, DbMessage.DB_UPDATE, ref ban, "admin.banche1",
                                                                           "WHERE ban_codice = ?");
                            // The key value is added after SqlCommand has built the statement, so
                            // it is the last parameter and lines up with the WHERE marker at the
                            // end.
                            cmd.Parameters.Add("@numero", OdbcType.Int).Value = ban.ban_codice;
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException exUpd)
                        {
                            // A duplicate key raised by the fallback update is reported as a
                            // Duplicate error that carries the code. Nothing is reloaded in bulk
                            // mode.
                            if (DbUtils.IsDupKeyErr(exUpd))
                                throw new RsaException(RsaException.DuplicateMsg + $" ({ban.ban_codice})",
                                                       RsaException.DuplicateErr);
                            else
                                throw;
                        }
                    }
                    else
                        throw;
                }
            }
            else if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_REWRITE)
            {
                // Rewrite takes the same update path but skipped the desc and sotcon checks above.
                // It still passed the existence and timestamp check.
                cmd.CommandText = DbUtils.SqlCommand<BancheDb>(ref cmd, DbMessage.DB_UPDATE, ref ban, "admin.banche1",
                                                               "WHERE ban_codice = ?");
                cmd.Parameters.Add("@numero", OdbcType.Int).Value = ban.ban_codice;
                cmd.ExecuteNonQuery();
                Reload(ref cmd, ref ban);
            }
            else if (msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR)
            {
                // Check that there are no references to this recod in anagra and editor2 files
                cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.clienti1 WHERE cli_ban = ?", 0L);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = ban.ban_codice;
                // Delete and clear are refused with a Cancel error if any referencing row exists.
                // Each count query clears the parameters and rebinds the code, and the first
                // nonzero count stops the delete before anything is removed.
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0L)
                {
                    throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                }
                cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fornito1 WHERE for_ban = ?", 0L);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = ban.ban_codice;
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0L)
                {
                    throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                }
                // scadenze is counted twice, once with sca_relaz 0 and once with sca_relaz 1, and
                // sca_ban matches this code both times.
                cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.scadenze WHERE sca_relaz = ? AND sca_ban = ?", 0L);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = 0;
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = ban.ban_codice;
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0L)
                {
                    throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                }
                cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.scadenze WHERE sca_relaz = ? AND sca_ban = ?", 0L);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = 1;
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = ban.ban_codice;
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0L)
                {
                    throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                }
                cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatture2 WHERE fat_ban = ?", 0L);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = ban.ban_codice;
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0L)
                {
                    throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                }
                // This runs only after all five counts returned zero. Clear and delete end in the
                // same row removal.
                cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.banche1 WHERE ban_codice = ?", 0L);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = ban.ban_codice;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Refreshes ban from its stored row after a write. If the row with that code no longer
        /// exists, a Deleted error is thrown.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref BancheDb ban)
        {
            if (!Search(ref cmd, ban.ban_codice, ref ban))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }

        #endregion
    }
}
