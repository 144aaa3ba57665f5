/*
 * Reads and writes rows of the admin.totsez table over ODBC, one row per pair of tse_codice and
 * tse_anno. Search fetches a row into a SezioniTotaliDb, and opens a temporary connection when no
 * command is supplied. Write trims the record and re-reads the stored row under a write lock to
 * detect a concurrent change or deletion through tse_last_update. It then checks that the
 * referenced section exists and runs the insert, update or delete. After an insert or update,
 * Reload re-reads the row through Search, so the caller's object holds the stored values.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;
using System.Linq;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// One instance mirrors one admin.totsez row; every WHERE clause in this class uses the
    /// composite key tse_codice plus tse_anno.
    /// </summary>
    public class SezioniTotaliDb
    {
        // [ Campi tabella ]
        public int tse_codice { get; set; }
        public int tse_anno { get; set; }
        public int tse_prog_iva_0 { get; set; }
        public int tse_prog_iva_1 { get; set; }
        public int tse_prog_iva_2 { get; set; }
        public int tse_prog_iva_3 { get; set; }
        public int tse_prog_iva_4 { get; set; }
        public int tse_prog_iva_5 { get; set; }
        public int tse_prog_pag_0 { get; set; }
        public int tse_prog_pag_1 { get; set; }
        public int tse_prog_pag_2 { get; set; }
        public int tse_prog_pag_3 { get; set; }
        public int tse_prog_pag_4 { get; set; }
        public int tse_prog_pag_5 { get; set; }
        public string tse_user { get; set; }
        /// <summary>
        /// Write compares this against the stored row before updates and deletes, so callers must
        /// keep the value last loaded by Search or Reload.
        /// </summary>
        public DateTime? tse_last_update { get; set; }
        /// <summary>
        /// A class instance cannot pass this by ref, so a local copy of the reference is handed to
        /// DbUtils.Initialize, the same call Search uses to reset a record.
        /// </summary>
        public SezioniTotaliDb() { var self = this; DbUtils.Initialize<SezioniTotaliDb>(ref self); }
        public static string GetTableDescription() { return "Totali Sezioni"; }

        /// <summary>
        /// Reads record from archive, passing server filters as parameters
        /// Server filters may be:
        ///   SELECT WHERE KEY (set it through Key parameter)
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, int anno, ref SezioniTotaliDb tse, bool writeLock = false)
        {
            // The reset happens before any early return, so a zero code or a missing row never
            // leaves stale values in tse.
            if (tse != null) { DbUtils.Initialize<SezioniTotaliDb>(ref tse); }
            // A zero code is reported as found without touching the database: with codice 0 and
            // any anno the method returns true and tse holds only the reset values.
            if (codice == 0) { return true; }
            // Gestisci connessione
            if (cmd == null)
            {
                // The caller's cmd stays null here, because the recursion runs on the fresh cmd2
                // and the temporary connection is disposed when the using block ends.
                using (var cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    var cmd2 = new OdbcCommand() { Connection = cn };
                    var res = Search(ref cmd2, codice, anno, ref tse, writeLock);
                    cn.Close();
                    return res;
                }
            }
            // Query
            var res2 = false;
            string sql = "SELECT * FROM admin.totsez WHERE tse_codice = ? AND tse_anno = ?";
            if (writeLock) { sql += DbUtils.GetSearchLockString(); }
            cmd.CommandText = DbUtils.QueryAdapt(sql, 1L, 0L);
            // Parameters are cleared because Write and Reload reuse the same command; the two
            // markers take codice, then anno.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
            var reader = cmd.ExecuteReader();
            // If several rows matched, each is read into tse in turn and the last one wins; the
            // result is true whenever a row exists, even when tse is null.
            while (reader.Read())
            {
                if (tse != null) { DbUtils.SqlRead<SezioniTotaliDb>(ref reader, ref tse); }
                res2 = true;
            }
            reader.Close();
            return res2;
        }

        /// <summary>
        /// Gestisce il salvataggio (inserimento, modifica e cancellazione) del record
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref SezioniTotaliDb tse, ref object obj, bool joined = false)
        {
            // Trims rec fields
            DbUtils.Trim<SezioniTotaliDb>(ref tse);
            // Controlli su modifiche/cancellazioni/duplicazioni esterne
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                // The stored row goes into a separate record so that tse is not overwritten before
                // the timestamp comparison.
                SezioniTotaliDb currRec = new SezioniTotaliDb();
                if (!Search(ref cmd, tse.tse_codice, tse.tse_anno, ref currRec, writeLock: true)) { throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr); }
                // Two null timestamps count as equal; any other difference means the row changed
                // after tse was loaded.
                if (currRec.tse_last_update != tse.tse_last_update) { throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr); }
            }
            // Controllo esistenza sezione riferita
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {
                // Only insert and update require the section to exist in SezioniDb; bulk insert,
                // rewrite and delete skip this check.
                SezioniDb rec = null;
                if (!SezioniDb.Search(ref cmd, tse.tse_codice, ref rec))
                {
                    throw new RsaException(RsaException.SezioneMsg + $" ({tse.tse_codice})", RsaException.SezioneErr);
                }
            }
            // Lancia update
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    try
                    {
                        // Prepares update command
                        cmd.CommandText = DbUtils.SqlCommand<SezioniTotaliDb>(ref cmd, DbMessage.DB_INSERT, ref tse, "admin.totsez");
                        cmd.ExecuteNonQuery();
                        // Refreshing tse gives the caller the stored tse_last_update needed for
                        // its next concurrency check.
                        Reload(ref cmd, ref tse, joined);
                    }
                    catch (OdbcException ex)
                    {
                        // Duplicate keys become an RsaException naming codice and anno; other ODBC
                        // errors propagate unchanged.
                        if (DbUtils.IsDupKeyErr(ex))
                        {
                            throw new RsaException(RsaException.DuplicateMsg + $" ({tse.tse_codice} - {tse.tse_anno})", RsaException.DuplicateErr);
                        }
                        else { throw; }
                    }
                    break;
                // Bulk insert works as an upsert: on a duplicate key it updates the existing row
                // by key instead, with no concurrency check and no Reload.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<SezioniTotaliDb>(ref cmd, DbMessage.DB_INSERT, ref tse, "admin.totsez");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex)
                    {
                        if (DbUtils.IsDupKeyErr(ex))
                        {
                            try
                            {
                                // Prepares update command
                                cmd.CommandText = DbUtils.SqlCommand<SezioniTotaliDb>(ref cmd, DbMessage.DB_UPDATE, ref tse, "admin.totsez", "WHERE tse_codice = ? AND tse_anno = ?");
                                // Key parameters are added codice first, then anno, to match the
                                // markers in the WHERE clause.
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = tse.tse_codice;
                                cmd.Parameters.Add("@anno", OdbcType.Int).Value = tse.tse_anno;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException ex2)
                            {
                                if (DbUtils.IsDupKeyErr(ex2))
                                {
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({tse.tse_codice} - {tse.tse_anno})", RsaException.DuplicateErr);
                                }
                                else { throw; }
                            }
                        }
                        else { throw; }
                    }
                    break;
                // The concurrency check has already run for both cases, so the keyed update goes
                // straight through.
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // Prepares update command
                    cmd.CommandText = DbUtils.SqlCommand<SezioniTotaliDb>(ref cmd, DbMessage.DB_UPDATE, ref tse, "admin.totsez", "WHERE tse_codice = ? AND tse_anno = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = tse.tse_codice;
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = tse.tse_anno;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref tse, joined);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // After the delete, tse is not reloaded and keeps its previous field values.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.totsez WHERE tse_codice = ? AND tse_anno = ?", 0L, 0L);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = tse.tse_codice;
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = tse.tse_anno;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Reload other form data
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref SezioniTotaliDb tse, bool joined)
        {
            // Re-reads tse by its own key and overwrites it; a missing row raises the same deleted
            // error as Write, while a zero code still counts as found.
            if (!Search(ref cmd, tse.tse_codice, tse.tse_anno, ref tse)) { throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr); }
        }

    } // CLASS
} // NAMESPACE
