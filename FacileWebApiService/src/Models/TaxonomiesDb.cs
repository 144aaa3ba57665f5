/*
 * Maps one row of admin.taxonomies, keyed by tax_codice, and gives its read and write access over
 * ODBC. Search fills the passed object from that key, opening a temporary connection when no
 * command is given. Write checks update, rewrite, delete and clear requests against a locked
 * re-read and a matching tax_last_update. Insert retries with higher codes until one is free.
 * Delete refuses while admin.taxons rows still reference the code, then closes the gap in
 * tax_position. Insert and update re-read the stored row into the caller's object through Reload.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.ComponentModel.DataAnnotations;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    public class TaxonomiesDb
    {
        public int tax_codice { get; set; }
        public string tax_desc { get; set; }
        public DateTime? tax_last_update { get; set; }
        public string tax_user { get; set; }
        public int tax_cod_alt { get; set; }
        public bool tax_disabled { get; set; }
        public int tax_web_id { get; set; }
        public DateTime? tax_last_web_update { get; set; }
        public int tax_position { get; set; }

        /// <summary>
        /// `this` cannot be passed by ref in a class, so a local reference is handed to
        /// DbUtils.Initialize.
        /// </summary>
        public TaxonomiesDb() { var self = this; DbUtils.Initialize(ref self); }

        // Return table description
        public static string GetTableDescription() => "Taxonomies";

        // Search record
        public static bool Search(ref OdbcCommand cmd, int codice, ref TaxonomiesDb tax, bool writeLock = false)
        {
            if (tax != null) DbUtils.Initialize(ref tax);
            // Code 0 is reported as found without a query, leaving the target just initialised.
            if (codice == 0) return true;
            if (cmd == null)
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmdSql = new OdbcCommand() { Connection = conn };
                    var result = Search(ref cmdSql, codice, ref tax, writeLock);
                    conn.Close();
                    return result;
                }
            string sql = "SELECT * FROM admin.taxonomies WHERE tax_codice = ?";
            if (writeLock)
                sql += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sql, 1);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            var dR = cmd.ExecuteReader();
            var found = dR.HasRows;
            while (tax != null && dR.Read()) DbUtils.SqlRead(ref dR, ref tax);
            dR.Close();
            return found;
        }

        // Write record
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref TaxonomiesDb tax, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref tax);
            // Check deleted, modified            
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                var t = new TaxonomiesDb();
                // A locked re-read into a separate object; if the code no longer exists, the
                // request fails as deleted.
                if (!Search(ref cmd, tax.tax_codice, ref t, true)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                // Optimistic concurrency check: a different stored tax_last_update means the row
                // changed after the caller loaded it.
                if (t.tax_last_update != tax.tax_last_update) throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }
            switch (msg)
            {
                // Each duplicate-key failure raises the code by one and retries, e.g. requested 5
                // with 5 and 6 taken is stored as 7; the caller sees the final code after Reload.
                case DbMessage.DB_INSERT:
                    // Insert new record: try until successful and increase codice if duplicate
                    while (true)
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tax, "admin.taxonomies");
                            cmd.ExecuteNonQuery();
                            Reload(ref cmd, ref tax, joined);
                            break;
                        }
                        catch (OdbcException ex)
                        {
                            if (DbUtils.IsDupKeyErr(ex))
                            {
                                // Only duplicate-key errors trigger a retry; any other ODBC error
                                // leaves the loop by being rethrown.
                                tax.tax_codice++;
                                continue;
                            }
                            else throw;
                        }
                    break;
                // Upsert: on a duplicate code, the existing row is updated instead, and the object
                // is not reloaded.
                case DbMessage.DB_BULK_INS:
                    // Insert new record (ignore duplicates)                    
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tax, "admin.taxonomies");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex)
                    {
                        if (DbUtils.IsDupKeyErr(ex))
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tax, "admin.taxonomies", "WHERE tax_codice = ?");
                                // The key parameter is appended after the SET parameters built by
                                // DbUtils.SqlCommand, matching the single WHERE placeholder.
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = tax.tax_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException exx)
                            {
                                if (DbUtils.IsDupKeyErr(exx))
                                    throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", tax.tax_codice), RsaException.DuplicateErr);
                                else throw;
                            }
                        else throw;
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // Update existing record
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tax, "admin.taxonomies", "WHERE tax_codice = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = tax.tax_codice;
                    cmd.ExecuteNonQuery();
                    // The re-read gives the caller the stored tax_last_update needed for its next
                    // write.
                    Reload(ref cmd, ref tax, joined);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Check dependencies
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.taxons WHERE txn_tax_cod = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = tax.tax_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    // Delete existing record
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.taxonomies WHERE tax_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = tax.tax_codice;
                    cmd.ExecuteNonQuery();
                    // recupero posizione
                    cmd.CommandText = DbUtils.QueryAdapt("UPDATE admin.taxonomies SET tax_position = tax_position -1, tax_last_update = Now() WHERE tax_position > ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("pos", OdbcType.Int).Value = tax.tax_position;
                    cmd.ExecuteNonQuery();
                    break;
                default: break;
            }
        }

        // Reload from database
        public static void Reload(ref OdbcCommand cmd, ref TaxonomiesDb tax, bool joined)
        {
            // Searches into the same object after it is reset; if the row has vanished, a Deleted
            // error is raised.
            if (!Search(ref cmd, tax.tax_codice, ref tax)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
