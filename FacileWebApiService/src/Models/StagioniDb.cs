/*
 * Reads and writes admin.stagioni rows by sta_codice over ODBC. Search loads one row, using a
 * private connection when no command is given. Write re-reads the stored row under lock to reject
 * stale updates and deletes, and requires a description. It then inserts with code retry,
 * bulk-inserts with fallback to update, updates, or deletes after checking that no article,
 * customer contract or stock calendar row uses the season. Reload follows inserts and updates so
 * the caller's object matches what the database now holds.
 */
using System;
using FacileWebApiService.Helpers;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    public class StagioniDb
    {
        public int              sta_codice { get; set; }
        public string           sta_desc { get; set; }
        public string           sta_codgesa { get; set; }
        /// <summary>
        /// Compared by Write against the stored value under lock; a mismatch means another writer
        /// changed the row and the write is refused.
        /// </summary>
        public DateTime?        sta_last_update { get; set; }
        public string           sta_codidra { get; set; }
        public string           sta_user { get; set; }
        public int              sta_web_id { get; set; }
        public DateTime?        sta_last_web_update { get; set; }


        /// <summary>
        /// Applies the same DbUtils.Initialize reset that Search performs before reading, so new
        /// and not-found records start alike.
        /// </summary>
        public StagioniDb()
        {
            StagioniDb sta = this;
            DbUtils.Initialize(ref sta);
        }

        public static string GetTableDescription()
        {
            return "Stagioni";
        }
        /// <summary>
        /// Existence comes from HasRows, so it is reported correctly even when sta is null and
        /// nothing is read. Code 0 returns true without a query after resetting sta.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd,
            int codice, ref StagioniDb sta, bool writeLock = false)
        {
            if (sta != null)
                DbUtils.Initialize(ref sta);
            if (codice == 0)
                return true;
            if (cmd == null)
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmdLoc = new OdbcCommand();
                    cmdLoc.Connection = conn;

                    bool ret = Search(ref cmdLoc, codice, ref sta, writeLock);

                    conn.Close();

                    return ret;
                }
            }
            else
            {
                string sql = "SELECT * " +
                    "FROM admin.stagioni" +
                    " WHERE sta_codice = ?"
                    ;
                if (writeLock)
                    sql += DbUtils.GetSearchLockString();
                cmd.CommandText = DbUtils.QueryAdapt(sql, 1, 0);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

                OdbcDataReader dr = cmd.ExecuteReader();
                bool found = dr.HasRows;
                // With sta null the loop is skipped and the reader is closed unread.
                while (sta != null && dr.Read())
                {
                    DbUtils.SqlRead(ref dr, ref sta);
                }
                dr.Close();
                return found;
            }
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref StagioniDb sta, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref sta);

            // Bulk insert and insert skip this check; bulk insert may still overwrite an existing
            // row without comparing stamps.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR
                || msg == DbMessage.DB_REWRITE)
            {
                StagioniDb staChk = new StagioniDb();
                if (!Search(ref cmd, sta.sta_codice, ref staChk, true)) // writeLock
                    throw new RsaException(RsaException.DeletedMsg,
                    RsaException.DeletedErr);
                if (staChk.sta_last_update != sta.sta_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // A blank or whitespace description blocks insert, update and bulk insert but not
            // rewrite. For example, code 12 with desc "  " raises the required-field message
            // followed by " (12) : desc".
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                if (String.IsNullOrWhiteSpace(sta.sta_desc))
                {
                    // Descrizione
                    throw new RsaException(RsaException.CampoObbligatorioMsg + string.Format(" ({0}) : desc", sta.sta_codice),
                        RsaException.CampoObbligatorioErr);
                }

            }

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // On a duplicate key the code goes up by one and the insert is retried. Reload
                    // then reads the row back under the code actually used, so the caller sees the
                    // final key.
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref sta,
                                "admin.stagioni");
                            cmd.ExecuteNonQuery();
                            Reload(ref cmd, ref sta);
                        }
                        catch (OdbcException e)
                        {
                            if (DbUtils.IsDupKeyErr(e))
                            {
                                sta.sta_codice += 1;
                                continue;
                            }
                            throw;
                        }
                        break;
                    }
                    break;

                case DbMessage.DB_BULK_INS:
                    // Bulk insert keeps the given code. If it already exists, the existing row is
                    // updated instead, with no reload. A duplicate-key error during that update
                    // becomes DuplicateErr carrying the code.
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref sta,
                            "admin.stagioni");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        if (!DbUtils.IsDupKeyErr(e))
                            throw;
                        // record esistente: aggiorno
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref sta,
                                "admin.stagioni", "WHERE sta_codice = ?");
                            cmd.Parameters.Add("@numero", OdbcType.Int).Value = sta.sta_codice;
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException eUpd)
                        {
                            if (DbUtils.IsDupKeyErr(eUpd))
                                throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", sta.sta_codice),
                                    RsaException.DuplicateErr);
                            throw;
                        }
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref sta,
                        "admin.stagioni", "WHERE sta_codice = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = sta.sta_codice;
                    cmd.ExecuteNonQuery();
                    // Re-reads the updated row into sta so the caller holds the stored values,
                    // including the stamp needed for its next write.
                    Reload(ref cmd, ref sta);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // verifico Articoli
                    cmd.CommandText = DbUtils.QueryAdapt(
                        "SELECT COUNT(*) FROM admin.artanag WHERE ana_sta = ?", 0, 0);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sta.sta_codice;
                    // Convert.ToInt64 accepts whatever numeric type the driver returns for
                    // COUNT(*); any count above zero cancels the delete.
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg,
                            RsaException.CancelErr);
                    }

                    // verifico Contratti Cliente
                    cmd.CommandText = DbUtils.QueryAdapt(
                        "SELECT COUNT(*) FROM admin.contrcli WHERE ccl_sta = ?", 0, 0);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sta.sta_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg,
                            RsaException.CancelErr);
                    }

                    // verifico Calendario Scorte
                    cmd.CommandText = DbUtils.QueryAdapt(
                        "SELECT COUNT(*) FROM admin.calcscor WHERE scm_sta = ?", 0, 0);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sta.sta_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg,
                            RsaException.CancelErr);
                    }
                    // The row is removed only after all three reference counts came back zero.
                    cmd.CommandText = DbUtils.QueryAdapt(
                        "DELETE FROM admin.stagioni WHERE sta_codice = ?", 0, 0);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sta.sta_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Overwrites sta through Search without a lock and throws DeletedErr if the row is
        /// missing. A code of 0 makes Search return true with no query, leaving sta reset.
        /// </summary>
        public static void Reload(
            ref OdbcCommand cmd,
            ref StagioniDb sta
            )
        {
            if (!Search(ref cmd, sta.sta_codice, ref sta))
                throw new RsaException(RsaException.DeletedMsg,
                    RsaException.DeletedErr);
        }
    }
}
