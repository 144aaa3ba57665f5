/*
 * Maps one row of admin.panieri, keyed by pan_tab, pan_codice and pan_ana, and gives its read and
 * write access over ODBC. Search returns whether the key exists and fills the passed object,
 * opening its own connection when no command is given. Write checks for concurrent deletion or
 * change under a lock on update, rewrite, delete and clear. On insert and update it also requires
 * an existing TabelleDb entry and an existing ArtAnagDb article before running the SQL for the
 * requested DbMessage. No write path re-reads the row afterwards.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    public class PanieriDb
    {
        public short pan_tab { get; set; }
        public int pan_codice { get; set; }  
        public string pan_ana { get; set; }
        public string pan_user { get; set; }
        public DateTime? pan_created_at { get; set; }
        public DateTime? pan_last_update { get; set; }
        
        public PanieriDb() { var self = this; DbUtils.Initialize(ref self); }

        // Search record
        public static bool Search(ref OdbcCommand cmd, short tipo, int codice, string ana, ref PanieriDb pan, bool writeLock = false)
        {
            // The target is reset before the query, so a miss leaves an initialised object; unlike
            // the other tables, a zero code still reaches the database.
            if (pan != null) DbUtils.Initialize(ref pan);
            // Without a command a temporary connection is opened and the search recurses with a
            // command bound to it.
            if (cmd == null)
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmdSql = new OdbcCommand() { Connection = conn };
                    var result = Search(ref cmdSql, tipo, codice, ana, ref pan, writeLock);
                    conn.Close();
                    return result;
                }
            string sql = "SELECT * FROM admin.panieri WHERE pan_tab = :tab AND pan_codice = :codice AND pan_ana = :ana";
            if (writeLock)
                sql += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sql, 1);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            // A null article binds DBNull; an SQL equality against NULL matches no row, so such a
            // search reports not found.
            cmd.Parameters.Add("@ana", OdbcType.VarChar).Value = (object)ana ?? DBNull.Value;
            var dR = cmd.ExecuteReader();
            // HasRows decides the result, so passing a null pan gives an existence check without
            // copying any values.
            var found = dR.HasRows;
            while (pan != null && dR.Read()) DbUtils.SqlRead(ref dR, ref pan);
            dR.Close();
            return found;
        }

        // Write record
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref PanieriDb pan, ref object obj, bool joined = false)
        {
            // Trimming runs before the checks, so a whitespace-only pan_ana fails the mandatory
            // article test below.
            DbUtils.Trim(ref pan);
            // Check deleted, modified            
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                var p = new PanieriDb();
                // Locked re-read into a separate object; if the key no longer exists, the request
                // fails as deleted.
                if (!Search(ref cmd, pan.pan_tab, pan.pan_codice, pan.pan_ana, ref p, true)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                // A differing pan_last_update means another writer changed the row since the
                // caller loaded it.
                if (p.pan_last_update != pan.pan_last_update) throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }
            // Check foreign keys
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {
                // Check taxonomy
                TabelleDb tb = null;
                // Insert and update accept only pan_tab 61 with a nonzero pan_codice; the message
                // carries all three key values.
                if (pan.pan_tab != 61 || pan.pan_codice == 0) throw new RsaException(RsaException.PaniereMsg + string.Format(" ({0} - {1} - {2})", pan.pan_tab, pan.pan_codice, pan.pan_ana), RsaException.PaniereErr);                
                // A null target is passed, so only the found result of TabelleDb.Search is used to
                // prove the referenced entry exists.
                if (!TabelleDb.Search(ref cmd, pan.pan_tab, pan.pan_codice, ref tb)) throw new RsaException(RsaException.PaniereMsg + string.Format(" ({0} - {1} - {2})", pan.pan_tab, pan.pan_codice, pan.pan_ana), RsaException.PaniereErr);
                ArtAnagDb art = null;
                if (string.IsNullOrWhiteSpace(pan.pan_ana)) throw new RsaException(RsaException.ArticoloMsg + string.Format(" ({0} - {1} - {2})", pan.pan_tab, pan.pan_codice, pan.pan_ana), RsaException.ArticoloErr);                
                // The article code must name an existing ArtAnagDb record; again, only existence
                // is checked.
                if (!ArtAnagDb.Search(ref cmd, pan.pan_ana, ref art)) throw new RsaException(RsaException.ArticoloMsg + string.Format(" ({0} - {1} - {2})", pan.pan_tab, pan.pan_codice, pan.pan_ana), RsaException.ArticoloErr);
            }
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // Insert new record
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref pan, "admin.panieri");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex)
                    {
                        if (DbUtils.IsDupKeyErr(ex)) throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
                        else throw;
                    }
                    // No Reload follows, so the caller's object keeps the values it sent, not any
                    // the database filled in.
                    break;
                // Upsert: on a duplicate key the existing row is updated by its three key columns
                // instead of failing.
                case DbMessage.DB_BULK_INS:
                    // Insert new record (ignore duplicates)                    
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref pan, "admin.panieri");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex)
                    {
                        if (DbUtils.IsDupKeyErr(ex))
                            try
                            {
                                // The key parameters are appended after those DbUtils.SqlCommand
                                // put on cmd, in the order of the WHERE placeholders.
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref pan, "admin.panieri", "WHERE pan_tab = ? AND pan_codice = ? AND pan_ana = ?");
                                cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = pan.pan_tab;
                                cmd.Parameters.Add("@codice", OdbcType.Int).Value = pan.pan_codice;
                                cmd.Parameters.Add("@ana", OdbcType.VarChar).Value = (object)pan.pan_ana ?? DBNull.Value;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException exx)
                            {
                                // A second duplicate-key error during the fallback update becomes
                                // a Duplicate error that lists the key values.
                                if (DbUtils.IsDupKeyErr(exx))
                                    throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0} - {1} - {2})", pan.pan_tab, pan.pan_codice, pan.pan_ana) , RsaException.DuplicateErr);
                                else throw;
                            }
                        else throw;
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // Update existing record
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref pan, "admin.panieri", "WHERE pan_tab = ? AND pan_codice = ? AND pan_ana = ?");
                    // The update binds the same three key values after the SET parameters, so the
                    // WHERE clause targets exactly the checked row.
                    cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = pan.pan_tab;
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = pan.pan_codice;
                    cmd.Parameters.Add("@ana", OdbcType.VarChar).Value = (object)pan.pan_ana ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Delete existing record
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.panieri WHERE pan_tab = ? AND pan_codice = ? AND pan_ana = ?");
                    // The delete statement sets only text, so earlier parameters are cleared
                    // before the key is bound.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = pan.pan_tab;
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = pan.pan_codice;
                    cmd.Parameters.Add("@ana", OdbcType.VarChar).Value = (object)pan.pan_ana ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                    break;
                default: break;
            }
        }

    }
}
