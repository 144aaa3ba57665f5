/*
 * Reads, writes and deletes rows of the admin.cencosto table over ODBC, and maps each row to an
 * instance whose properties match its columns. Search loads a row by code into the caller's
 * object, and opens its own connection when no command is given. Write turns an operation code
 * into an insert, update, bulk upsert or delete, and Reload re-reads the row through Search after
 * a write. Update, delete, clear and rewrite first re-read the row with a lock request and compare
 * cco_last_update, so a change saved elsewhere since the caller read the row is rejected. Delete
 * and clear refuse while any of five other tables still uses the code.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;

namespace FacileWebApiService.Models
{
    public class CenCostoDb
    {
        public int cco_codice { get; set; }
        public string cco_desc { get; set; }
        /// <summary>
        /// Write compares this value with the one just re-read from the table, and any mismatch
        /// raises the modified error, including null against a value.
        /// </summary>
        public DateTime? cco_last_update { get; set; }
        public string cco_user { get; set; }
        /// <summary>
        /// A class's this cannot be passed by ref, so it is copied to a local first; a new instance
        /// goes through the same DbUtils.Initialize call that Search applies before filling a
        /// target.
        /// </summary>
        public CenCostoDb()
        {
            CenCostoDb self = this;
            DbUtils.Initialize(ref self);
        }
        public static string GetTableDescription()
        {
            return "Centri Costo/Ricavo";
        }
        // Selezione al codice
        public static bool Search(ref OdbcCommand cmd, int codice, ref CenCostoDb cco, bool writeLock = false)
        {
            if (cco != null)
            {
                DbUtils.Initialize(ref cco);
            }
            // A zero code counts as found without any query, and cco stays in its reset state. For
            // example, Search(ref cmd, 0, ref x) returns true whatever the table holds.
            if (codice == 0)
            {
                return true;
            }
            // With no command, it opens a connection, recurses once with a command bound to it,
            // then closes it. The using block disposes the connection even if the query throws,
            // and the caller's cmd stays null.
            if (cmd == null)
            {
                using (OdbcConnection dbConn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    dbConn.Open();
                    OdbcCommand dbCmd = new OdbcCommand { Connection = dbConn };
                    bool found = Search(ref dbCmd, codice, ref cco, writeLock);
                    dbConn.Close();
                    return found;
                }
            }
            string SqlSelect = "SELECT * FROM admin.cencosto WHERE cco_codice = ?";
            // The lock suffix is appended before QueryAdapt, so the adapted text includes it.
            // Write passes writeLock true when it re-checks a row before changing it.
            if (writeLock)
                SqlSelect += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(SqlSelect, 1);
            // ODBC binds parameters by position to the ? markers, and the command is reused across
            // calls, so parameters left from an earlier statement would shift the values.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            OdbcDataReader dbRead = cmd.ExecuteReader();
            // HasRows is read before the loop, so the result does not depend on cco; with a null
            // cco the reader is closed unread.
            bool foundRow = dbRead.HasRows;
            while (cco != null && dbRead.Read())
            {
                DbUtils.SqlRead(ref dbRead, ref cco);
            }
            // The reader is closed before returning so the same command can run the next statement
            // in Write or Reload.
            dbRead.Close();
            return foundRow;
        }
        // Scrittura del database
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref CenCostoDb cco, ref object obj, bool joined = false)
        {
            // DbUtils.Trim is applied first, so the checks and the SQL built below see its result.
            DbUtils.Trim(ref cco);
            // Verifiche iniziali
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                // Rileggo i dati prima in modo da leggere il last update nel database
                CenCostoDb reloadCco = new CenCostoDb();
                // The row is re-read into a separate object so the caller's values, including the
                // timestamp being checked, are not overwritten; a missing row means it was deleted
                // elsewhere.
                if (!Search(ref cmd, cco.cco_codice, ref reloadCco, true))
                {
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }
                // Verifico se non e' stato modificato da un'altra parte
                if (reloadCco.cco_last_update != cco.cco_last_update)
                {
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }
            // Verifico i campi obbligatori
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                // Only insert, update and bulk insert require a description; rewrite skips this
                // check even though it runs the same UPDATE.
                if (string.IsNullOrWhiteSpace(cco.cco_desc))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({cco.cco_codice}) : desc", RsaException.CampoObbligatorioErr);
            }
            switch (msg)
            {
                // This branch acts only for DB_BULK_INS, and any other unlisted message does
                // nothing. Bulk insert tries an INSERT, and on a duplicate key it updates the row
                // with that code instead; unlike insert and update, it does not reload cco
                // afterward.
                default:
                    if (msg == DbMessage.DB_BULK_INS)
                    {
                        // In questo modo chi chiama bulk_insert non si preoccupa se deve inserire o aggiornare
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref cco, "admin.cencosto");
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException odbcError)
                        {
                            if (DbUtils.IsDupKeyErr(odbcError))
                            {
                                try
                                {
                                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cco, "admin.cencosto", "WHERE cco_codice = ?");
                                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = cco.cco_codice;
                                    cmd.ExecuteNonQuery();
                                }
                                catch (OdbcException odbcError2)
                                {
                                    // A duplicate-key error from the update as well becomes a
                                    // duplicate RsaException carrying the code; other ODBC errors
                                    // are rethrown with their stack trace intact.
                                    if (DbUtils.IsDupKeyErr(odbcError2))
                                    {
                                        throw new RsaException(RsaException.DuplicateMsg + $" ({cco.cco_codice})", RsaException.DuplicateErr);
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                    break;
                case DbMessage.DB_INSERT:
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref cco, "admin.cencosto");
                            cmd.ExecuteNonQuery();
                            // Copies the stored row back into cco, so the caller sees the row as
                            // saved, under the code the loop finally used.
                            Reload(ref cmd, ref cco);
                            break;
                        }
                        catch (OdbcException odbcError)
                        {
                            // A duplicate key is read here as a key collision, so the
                            // code is bumped by one and the insert retried; the loop ends only on
                            // success or on any other error, so a run of taken codes costs one
                            // round trip each (codes 5, 6, 7 taken means three retries from 5 to
                            // 8).
                            if (DbUtils.IsDupKeyErr(odbcError))
                            {
                                cco.cco_codice++;
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // Update and rewrite build the same statement; the code parameter goes last,
                    // to match the trailing ? of the WHERE text.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cco, "admin.cencosto", "WHERE cco_codice = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = cco.cco_codice;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref cco);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Before deleting, each of five tables is counted for the code in turn, and
                    // the first count above zero stops the delete. For example, one matching row
                    // in fatture2 throws the cancel error, and the movimen2 and storico1 checks
                    // and the DELETE never run.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.sotcon WHERE sot_cco = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cco.cco_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.testate1 WHERE tes_cco = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cco.cco_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatture2 WHERE fat_cco = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cco.cco_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.movimen2 WHERE mov_cco = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cco.cco_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.storico1 WHERE mov_cco = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cco.cco_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    // Reached only when all five counts are zero.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.cencosto WHERE cco_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cco.cco_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }
        // Rilettura dal database
        public static void Reload(ref OdbcCommand cmd, ref CenCostoDb cco)
        {
            if (!Search(ref cmd, cco.cco_codice, ref cco))
            {
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }
        }
    }
}
