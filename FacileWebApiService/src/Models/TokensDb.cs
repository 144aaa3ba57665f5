/*
 * Reads and writes rows of the admin.tokens table over ODBC, keyed by the string tok_codice.
 * Search trims the key and returns true without querying for a blank one. Otherwise it fills a
 * TokensDb from the row, and opens a temporary connection when no command is given. Write trims
 * the record and rejects stale or vanished rows by comparing tok_last_update under a write lock.
 * It requires a non-blank code for inserts, then inserts, upserts, updates or deletes, re-reading
 * the row through Reload after inserts and updates.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;
using System.Linq;

namespace FacileWebApiService.Models
{
    public class TokensDb
    {
        // [ Campi tabella ]
        public string tok_codice { get; set; }
        public string tok_user { get; set; }
        /// <summary>
        /// Write compares this against the stored row's value before updates and deletes.
        /// </summary>
        public DateTime? tok_last_update { get; set; }
        public TokensDb() { var self = this; DbUtils.Initialize<TokensDb>(ref self); }
        public static string GetTableDescription() { return "Tokens"; }

        /// <summary>
        /// Reads record from archive, passing server filters as parameters
        /// Server filters may be:
        ///   SELECT WHERE KEY (set it through Key parameter)
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, string codice, ref TokensDb tok, bool writeLock = false)
        {
            // Pulizia stringa
            var xcodice = string.Copy(codice.Trim());
            // Inizializza
            if (tok != null) { DbUtils.Initialize<TokensDb>(ref tok); }
            // Gestisci connessione
            if (string.IsNullOrWhiteSpace(xcodice)) { return true; }
            // The recursion runs on its own command, so the caller's cmd stays null and the
            // temporary connection closes with the using block.
            if (cmd == null)
            {
                using (var cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    var cmd2 = new OdbcCommand() { Connection = cn };
                    var res = Search(ref cmd2, xcodice, ref tok, writeLock);
                    cn.Close();
                    return res;
                }
            }
            // Query
            string sql = "SELECT * FROM admin.tokens WHERE tok_codice = ?";
            if (writeLock) { sql += DbUtils.GetSearchLockString(); }
            cmd.CommandText = DbUtils.QueryAdapt(sql, 1L, 0L);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = xcodice;
            var reader = cmd.ExecuteReader();
            // HasRows is read before the loop, so the result reports existence even when tok is
            // null and nothing is copied.
            var res2 = reader.HasRows;
            // With several matches, each overwrites tok in turn and the last one wins.
            while ((tok != null) && reader.Read())
            {
                DbUtils.SqlRead<TokensDb>(ref reader, ref tok);
            }
            reader.Close();
            return res2;
        }

        /// <summary>
        /// Gestisce il salvataggio (inserimento, modifica e cancellazione) del record
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref TokensDb tok, ref object obj, bool joined = false)
        {
            // Trims rec fields
            DbUtils.Trim<TokensDb>(ref tok);
            // Controlli su modifiche/cancellazioni/duplicazioni esterne
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                // The stored row is read under a write lock into a separate record, so tok keeps
                // the caller's timestamp for the comparison.
                TokensDb currRec = new TokensDb();
                if (!Search(ref cmd, tok.tok_codice, ref currRec, writeLock: true)) { throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr); }
                // Two null timestamps count as equal; any other difference raises the modified
                // error.
                if (currRec.tok_last_update != tok.tok_last_update) { throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr); }
            }
            // Controlli
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                // A blank code has to be refused here, because Search reports a blank key as found
                // without querying.
                if (string.IsNullOrWhiteSpace(tok.tok_codice)) { throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({tok.tok_codice}) : codice", RsaException.CampoObbligatorioErr); }
            }
            // Lancia update
            switch (msg)
            {
                // A plain insert has no duplicate-key translation, so a duplicate surfaces as the
                // raw OdbcException.
                case DbMessage.DB_INSERT:
                    // Prepares update command
                    cmd.CommandText = DbUtils.SqlCommand<TokensDb>(ref cmd, DbMessage.DB_INSERT, ref tok, "admin.tokens");
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref tok);
                    break;
                // Bulk insert tries an insert and, on a duplicate key, updates the existing row by
                // key instead; it does not call Reload afterwards.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<TokensDb>(ref cmd, DbMessage.DB_INSERT, ref tok, "admin.tokens");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex)
                    {
                        if (DbUtils.IsDupKeyErr(ex))
                        {
                            try
                            {
                                // Prepares update command
                                cmd.CommandText = DbUtils.SqlCommand<TokensDb>(ref cmd, DbMessage.DB_UPDATE, ref tok, "admin.tokens", "WHERE tok_codice = ?");
                                // The key parameter is added after SqlCommand builds the command,
                                // to match the single marker in the WHERE clause.
                                cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = tok.tok_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException ex2)
                            {
                                if (DbUtils.IsDupKeyErr(ex2))
                                {
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({tok.tok_codice})", RsaException.DuplicateErr);
                                }
                                else { throw; }
                            }
                        }
                        else { throw; }
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // Prepares update command
                    cmd.CommandText = DbUtils.SqlCommand<TokensDb>(ref cmd, DbMessage.DB_UPDATE, ref tok, "admin.tokens", "WHERE tok_codice = ?");
                    cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = tok.tok_codice;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref tok);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // After the delete, tok is not reloaded and keeps its previous field values.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.tokens WHERE tok_codice = ?", 0L, 0L);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = tok.tok_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Reload other form data
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref TokensDb tok, bool joined = false)
        {
            // Overwrites tok with the stored row for the same key; a missing row raises the
            // deleted error, while a blank code counts as found.
            if (!Search(ref cmd, tok.tok_codice, ref tok)) { throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr); }
        }

    } // CLASS
} // NAMESPACE
