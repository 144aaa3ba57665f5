/*
 * Maps one row of admin.operatio, keyed by ope_codice, ope_store, ope_cassa and ope_table, and
 * gives the row's read and write access over ODBC. Search runs a parameterised SELECT on the four
 * key columns and fills the passed instance; it opens its own connection when given no command.
 * Write first checks that update, rewrite, delete and clear requests still find the row under a
 * lock with the same ope_last_update. It then runs the SQL for the requested DbMessage on the
 * caller's command. Insert and update end with Reload, which re-reads the row into the caller's
 * object.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    public class OperationDb
    {
        public int ope_codice { get; set; }
        public int ope_store { get; set; }
        public int ope_cassa { get; set; }
        public int ope_table { get; set; }
        public string ope_desc { get; set; }
        public string ope_user { get; set; }
        public DateTime? ope_created_at { get; set; }
        public DateTime? ope_last_update { get; set; }
        public DateTime? ope_last_start_run { get; set; }
        public DateTime? ope_last_end_run { get; set; }
        public int ope_read_api_com_err { get; set; }
        public int ope_write_api_com_err { get; set; }
        public int ope_data_err { get; set; }
        public int ope_read_rec { get; set; }    
        public int ope_write_rec { get; set; }

        /// <summary>
        /// `this` cannot be passed by ref inside a class, so a local copy of the reference is
        /// handed to DbUtils.Initialize instead.
        /// </summary>
        public OperationDb() { var self = this; DbUtils.Initialize(ref self); }

        // Return table description
        public static string GetTableDescription() => "Operation";

        // Search record
        public static bool Search(ref OdbcCommand cmd, int codice, int store, int cassa, int table, ref OperationDb ope, bool writeLock = false)
        {
            // The target is reset before any lookup, so on a miss the caller gets a freshly
            // initialised object rather than stale values.
            if (ope != null) DbUtils.Initialize(ref ope);
            // A zero code counts as found without querying, so Write's deleted/modified check
            // passes for code 0 whenever the incoming ope_last_update equals the value a reset
            // object holds.
            if (codice == 0) return true;
            // With no command, the method opens a temporary connection and recurses with a command
            // bound to it; the caller's cmd stays null.
            if (cmd == null)
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmdSql = new OdbcCommand() { Connection = conn };
                    var result = Search(ref cmdSql, codice, store, cassa, table, ref ope, writeLock);
                    conn.Close();
                    return result;
                }
            string sql = "SELECT * FROM admin.operatio WHERE " +
                "ope_codice = ? AND ope_store = ? AND ope_cassa = ? AND ope_table = ?";            
            // With writeLock, the text from DbUtils.GetSearchLockString is appended to the SELECT;
            // Write uses this for its check before changing the row.
            if (writeLock)
                sql += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sql, 1);
            // The command object is shared by several statements, so parameters from a previous
            // statement are removed before the four key values are bound in placeholder order.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            cmd.Parameters.Add("@store", OdbcType.Int).Value = store;
            cmd.Parameters.Add("@cassa", OdbcType.Int).Value = cassa;
            cmd.Parameters.Add("@table", OdbcType.Int).Value = table;
            var dR = cmd.ExecuteReader();
            // Found is taken from HasRows, so a call with a null ope still works as a plain
            // existence check; if several rows were read, the last one would win.
            var found = dR.HasRows;
            while (ope != null && dR.Read()) DbUtils.SqlRead(ref dR, ref ope);
            // The reader is closed before returning, so the caller can reuse the same command for
            // its next statement.
            dR.Close();
            return found;
        }

        // Write record
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref OperationDb ope, ref object obj, bool joined = false)
        {
            // Values are trimmed first, so the blank-description check and the key comparisons
            // below see the trimmed data.
            DbUtils.Trim(ref ope);
            // Check deleted, modified            
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                var o = new OperationDb();
                // Re-reads the stored row under a lock into a separate object; a missing row is
                // reported as deleted.
                if (!Search(ref cmd, ope.ope_codice, ope.ope_store, ope.ope_cassa, ope.ope_table, ref o, true)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                // Optimistic concurrency: if the stored ope_last_update differs from the one the
                // caller loaded, another writer changed the row and the request is refused.
                if (o.ope_last_update != ope.ope_last_update) throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }
            // Check mandatory
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
                if (string.IsNullOrWhiteSpace(ope.ope_desc)) throw new RsaException(RsaException.CampoObbligatorioMsg + " : desc", RsaException.CampoObbligatorioErr);
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // Insert new record
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ope, "admin.operatio");
                        cmd.ExecuteNonQuery();
                        // Reload replaces the caller's object with the stored row, including any
                        // values the database filled in.
                        Reload(ref cmd, ref ope, joined);
                        break;
                    }
                    catch (OdbcException ex)
                    {
                        // Only a duplicate-key failure becomes a Duplicate error; any other ODBC
                        // error is rethrown unchanged.
                        if (DbUtils.IsDupKeyErr(ex)) throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
                        else throw;
                    }                        
                // Upsert: try the insert, and on a duplicate key update the existing row by its
                // key instead; no Reload follows, so the caller's object is not refreshed.
                case DbMessage.DB_BULK_INS:
                    // Insert new record (ignore duplicates)                    
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ope, "admin.operatio");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex)
                    {
                        if (DbUtils.IsDupKeyErr(ex))
                            try
                            {
                                // The key parameters are appended after whatever
                                // DbUtils.SqlCommand left on cmd, matching the order of the four
                                // WHERE placeholders.
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ope, "admin.operatio", "WHERE " +
                                    "ope_codice = ? AND ope_store = ? AND ope_cassa = ? AND ope_table = ?");
                                cmd.Parameters.Add("@codice", OdbcType.Int).Value = ope.ope_codice;
                                cmd.Parameters.Add("@store", OdbcType.Int).Value = ope.ope_store;
                                cmd.Parameters.Add("@cassa", OdbcType.Int).Value = ope.ope_cassa;
                                cmd.Parameters.Add("@table", OdbcType.Int).Value = ope.ope_table;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException exx)
                            {
                                if (DbUtils.IsDupKeyErr(exx))
                                    throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
                                else throw;
                            }
                        else throw;
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // Update existing record
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ope, "admin.operatio", "WHERE " +
                        "ope_codice = ? AND ope_store = ? AND ope_cassa = ? AND ope_table = ?");
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = ope.ope_codice;
                    cmd.Parameters.Add("@store", OdbcType.Int).Value = ope.ope_store;
                    cmd.Parameters.Add("@cassa", OdbcType.Int).Value = ope.ope_cassa;
                    cmd.Parameters.Add("@table", OdbcType.Int).Value = ope.ope_table;
                    cmd.ExecuteNonQuery();
                    // After the update the row is re-read, so the caller holds the new
                    // ope_last_update for its next write.
                    Reload(ref cmd, ref ope, joined);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Delete existing record
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.operatio WHERE " +
                       "ope_codice = ? AND ope_store = ? AND ope_cassa = ? AND ope_table = ?");
                    // QueryAdapt only sets the text, so the previous parameters must be cleared
                    // before the key values are bound.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = ope.ope_codice;
                    cmd.Parameters.Add("@store", OdbcType.Int).Value = ope.ope_store;
                    cmd.Parameters.Add("@cassa", OdbcType.Int).Value = ope.ope_cassa;
                    cmd.Parameters.Add("@table", OdbcType.Int).Value = ope.ope_table;
                    cmd.ExecuteNonQuery();
                    break;
                default: break;
            }
        }

        // Reload from database
        public static void Reload(ref OdbcCommand cmd, ref OperationDb ope, bool joined)
        {
            // Searches into the same object, which Search resets first; if the row is gone, a
            // Deleted error is raised and the object stays reset.
            if (!Search(ref cmd, ope.ope_codice, ope.ope_store, ope.ope_cassa, ope.ope_table, ref ope)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
