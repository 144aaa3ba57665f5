/*
 * Reads and writes note records in admin.textcar1, keyed by year and code. Search loads one row's
 * header columns into a TextCarDb. When no command is given, Search opens its own ODBC connection.
 * For update, rewrite, delete and clear, Write first uses Search with a lock to re-read the stored
 * row and compare last-update stamps. It then runs its statement on the caller's command, so both
 * methods must agree on the key columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using static FacileWebApiService.Helpers.RsaException;
using static FacileWebApiService.Helpers.DbUtils;

namespace FacileWebApiService.Models
{
    // Note Carico
    public class TextCarDb
    {
        public int txc_codice { get; set; }              // Codice
        public DateTime? txc_last_update { get; set; }    // Data di creazione o data di ultima modifica
        public string txc_user { get; set; }             // Utente che fece l'ultima modifica
        public int txc_anno { get; set; }                // Anno
        public bool txc_html { get; set; }               // Flag Note in formato HTML
        public int txc_bytes_size { get; set; }          // Dimensione campo Note txc_rtf di cui sotto in Bytes
        public string txc_rtf { get; set; }              // Note (da considerarsi di tipo RICH-TEXT o di tipo HTML)


        // Constructors //
        // ============ //

        public TextCarDb()
        {
            // this cannot be passed by ref inside a class, so a local copy carries the reference
            // to Initialize.
            var self = this;
            Initialize<TextCarDb>(ref self, false);
        }

        // Method: GetTableDescription
        // Don't remove this method
        // ============================================= 

        public static string GetTableDescription() => "Note Carico";


        // Fields not read by Search
        private static readonly List<string> ExcludeFields = new List<string> { "txc_rtf" };

        // Method: Search
        // ==============
        //
        public static bool Search(ref OdbcCommand cmd, int anno, int codice, ref TextCarDb txc, bool writeLock = false)
        {
            // The target is reset before any lookup, so the caller's object keeps no stale values
            // even when nothing is found or codice is 0.
            if (txc != null)
                Initialize<TextCarDb>(ref txc, false);

            if (codice == 0)
                return true;

            else if (cmd == null)
            {
                // With no command, a private connection runs the same search on a local command;
                // the finally closes it if the recursive call throws before the explicit Close.
                OdbcConnection conn = null;
                try
                {
                    conn = new OdbcConnection(GetConnectionString());
                    conn.Open();
                    OdbcCommand lcmd = new OdbcCommand() { Connection = conn };
                    var ret = Search(ref lcmd, anno, codice, ref txc, writeLock);
                    conn.Close();
                    return ret;
                }
                finally
                {
                    if (conn != null)
                        if (conn.State != ConnectionState.Closed)
                            conn.Close();
                }
            }

            // The note body txc_rtf is left out of the column list, and the same name is passed in
            // ExcludeFields, so a search never loads the text itself.
            string sql = "SELECT  txc_codice, txc_last_update, txc_user, txc_anno, txc_html, txc_bytes_size FROM admin.textcar1 " +
                         "WHERE txc_anno = :anno AND txc_codice = :codice";

            // The lock clause is appended only when writeLock is true, as Write's pre-check
            // requests.
            if (writeLock) sql += GetSearchLockString();

            cmd.CommandText = QueryAdapt(sql, 1L, 0L);
            cmd.Parameters.Clear();

            cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

            var rd = cmd.ExecuteReader();

            // Existence comes from HasRows before reading, so the result holds even when txc is
            // null and no row is copied.
            bool found = rd.HasRows;

            // Every returned row is copied into the same object, so with several matches the last
            // one wins.
            while (txc != null && rd.Read())
            {
                if (txc != null)
                    SqlRead(ref rd, ref txc, ExcludeFields);
            }

            rd.Close();

            return found;
        }

        // Method: Write
        // =============
        //
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref TextCarDb txc, ref object obj, bool joined = false)
        {
            Trim<TextCarDb>(ref txc);

            // Every write marks the notes as HTML, whatever the caller set.
            txc.txc_html = true;

            // A year of 0 is replaced by dit_anno from GetImpoOptions before the year is used as
            // part of the key.
            if (txc.txc_anno == 0) txc.txc_anno = GetImpoOptions().dit_anno;

            // The stored row is re-read under a lock. If it is gone the write fails as deleted. If
            // its last-update stamp differs from the caller's (10:05 stored against 10:00 held) it
            // fails as modified.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                TextCarDb dbtxc = new TextCarDb();

                if (!Search(ref cmd, txc.txc_anno, txc.txc_codice, ref dbtxc, true))
                    throw new RsaException(DeletedMsg, DeletedErr);

                if (dbtxc.txc_last_update != txc.txc_last_update)
                    throw new RsaException(ModifiedMsg, ModifiedErr);
            }

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = SqlCommand<TextCarDb>(ref cmd, DbMessage.DB_INSERT, ref txc, "admin.textcar1");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException err)
                    {
                        // A duplicate key on insert becomes DuplicateErr; other ODBC errors
                        // propagate unchanged.
                        if (IsDupKeyErr(err)) throw new RsaException(DuplicateMsg, DuplicateErr);
                        else throw;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // Rewrite is sent as an update. The key parameters are added after SqlCommand
                    // builds the statement and must follow the order of the ? placeholders, anno
                    // then codice, because ODBC binds by position.
                    cmd.CommandText = SqlCommand<TextCarDb>(ref cmd, DbMessage.DB_UPDATE, ref txc, "admin.textcar1", "WHERE txc_anno = ? AND txc_codice = ?");

                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = txc.txc_anno;
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = txc.txc_codice;
                    cmd.ExecuteNonQuery();
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    cmd.CommandText = "DELETE FROM admin.textcar1 WHERE txc_anno = ? AND txc_codice = ?";
                    // Clearing is needed because the command still holds the parameters bound by
                    // the locking Search above.
                    cmd.Parameters.Clear();

                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = txc.txc_anno;
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = txc.txc_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }
    }
}
