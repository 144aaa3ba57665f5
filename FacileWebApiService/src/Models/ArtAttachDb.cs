/*
 * Maps one row of admin.artattach to an object and reads and writes it over ODBC. Search loads a
 * row by ath_codice, with either every column or every column except ath_data, and opens its own
 * connection when it is given no command. Write first rereads the stored row to reject a record
 * that has vanished or been changed, then checks that the referenced article, serial and colour
 * entry exist, and then runs the INSERT, UPDATE or DELETE. After an insert or update, Reload reads
 * the saved row back into the same object. A caller that passes one OdbcCommand through these
 * calls keeps them all on the connection of that command.
 */
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Web;

namespace FacileWebApiService.Models
{
    public class ArtAttachDb
    {
        /// <summary>
        /// Names the one column that GetPartialQuery leaves out; GetPartialExcludeFields hands this
        /// list out.
        /// </summary>
        private static readonly List<string> ExcludeFields = new()
            { "ath_data" };

        public int ath_codice { get; set; }
        public string ath_codart { get; set; }
        public string ath_serial { get; set; }
        public int ath_idxtag { get; set; }
        public short ath_tab_col { get; set; }
        public int ath_cod_col { get; set; }
        public string ath_desc { get; set; }
        public string ath_fname { get; set; }
        public string ath_user { get; set; }
        public DateTime? ath_created_at { get; set; }
        public DateTime? ath_last_update { get; set; }
        public int ath_bytes_size { get; set; }
        public DateTime? ath_data { get; set; }

        public ArtAttachDb()
        {
            // In a class, `this` cannot be passed by ref, so it is copied into a local first;
            // Initialize still receives the same object.
            ArtAttachDb self = this;
            DbUtils.Initialize(ref self, false);
        }

        public static string GetTableDescription()
        {
            return "Allegati Articoli";
        }

        public static string GetPartialQuery()
        {
            // Lists every column except ath_data, so partial reads skip that field; callers append
            // their own WHERE clause.
            return "SELECT ath_codice, ath_codart, ath_serial, ath_idxtag, " +
                "ath_tab_col, ath_cod_col, ath_desc, ath_fname, ath_user, ath_created_at, " +
                "ath_last_update, ath_bytes_size " +
                "FROM admin.artattach";
        }

        public static List<string> GetPartialExcludeFields()
        {
            return ExcludeFields;
        }

        public static bool Search(
            ref OdbcCommand cmd,
            int codice,
            ref ArtAttachDb img,
            bool partial = false,
            bool writeLock = false)
        {

            // A given target is prepared by Initialize before the query runs, so on a miss it
            // comes back in that prepared state rather than untouched.
            if (img != null) DbUtils.Initialize(ref img, false);

            // With no command, a connection is opened just for this lookup and the method calls
            // itself with a command bound to it; the caller's cmd stays null afterwards.
            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand scmd = new()
                    {
                        Connection = conn
                    };
                    bool res = Search(ref scmd, codice, ref img, partial, writeLock);
                    conn.Close();
                    return res;
                }
            }
            else
            {
                string sCommand;
                // The partial form uses the explicit column list; otherwise SELECT * also brings
                // back ath_data.
                if (partial) sCommand = GetPartialQuery() + " WHERE ath_codice = ?";
                else sCommand = "SELECT * FROM admin.artattach WHERE ath_codice = ?";
                // The lock clause from DbUtils is appended after the WHERE clause; Write asks for
                // it when it rereads a row before changing it.
                if (writeLock) sCommand += DbUtils.GetSearchLockString();
                cmd.CommandText = DbUtils.QueryAdapt(sCommand, 1);

                // Parameters are cleared because a shared command may still carry those of an
                // earlier call; ODBC binds each ? by position, so codice must be the only
                // parameter.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("codice", OdbcType.Int).Value = codice;
                List<string>? excludeFields = null;
                if (partial) excludeFields = new List<string> { "ath_data" };

                var reader = cmd.ExecuteReader();
                // HasRows is captured before reading, so the result reports whether the code
                // exists even when img is null and no row is copied.
                var hasRows = reader.HasRows;
                // If several rows match, each is read into the same object in turn and the last
                // one remains.
                while (img != null && reader.Read())
                {
                    DbUtils.SqlRead(ref reader, ref img, excludeFields);
                }
                reader.Close();

                return hasRows;
            }
        }

        /// <summary>Scrittura su tabella [artattach]</summary>
        /// <param name="cmd">
        /// comando in stile OdbbConnection:
        /// es. <c>OdbcCommand cmd = new OdbcCommand() { Connection = conn };</c>
        /// </param>
        /// <param name="msg">operazione di scrittura richiesta: Insert, Update, Delete...</param>
        /// <param name="ath">record di lettura o scrittura</param>
        /// <param name="obj">Puntatore a qualsiasi oggetto da passare per la gestione di eventi</param>
        /// <param name="partial">True: Caricamento di tutti i campi meno "data".</param>
        /// <exception cref="RsaException">record cancellato</exception>
        /// <exception cref="RsaException">record modificato</exception>
        public static void Write(
            ref OdbcCommand cmd,
            DbMessage msg,
            ref ArtAttachDb ath,
            ref object? obj,
            bool partial = true)
        {
            DbUtils.Trim(ref ath);

            // Verifica - rileggo per evitare modifiche concorrenti
            if (msg == DbMessage.DB_UPDATE ||
                msg == DbMessage.DB_DELETE ||
                msg == DbMessage.DB_CLEAR ||
                msg == DbMessage.DB_REWRITE)
            {
                // Optimistic check: the stored row is reread with a write lock and its
                // ath_last_update is compared with the caller's. For example, if the caller holds
                // time A and another save left time B, the values differ and ModifiedErr is
                // thrown. A missing row throws DeletedErr instead.
                var curmag = new ArtAttachDb();
                if (!Search(ref cmd, ath.ath_codice, ref curmag, true, true))
                {
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }
                else if (curmag.ath_last_update != ath.ath_last_update)
                {
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }

            // Reference checks run only for insert and update, so REWRITE skips them. The article
            // must exist, the serial is checked only when it is not blank, and the colour pair
            // (ath_tab_col, ath_cod_col) is always checked.
            if (msg == DbMessage.DB_INSERT ||
                msg == DbMessage.DB_UPDATE)
            {
                ArtAnagDb? artic = null;
                if (!ArtAnagDb.Search(ref cmd, ath.ath_codart, ref artic))
                {
                    // codice Articolo errato
                    throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                }
                if (!string.IsNullOrWhiteSpace(ath.ath_serial))
                {
                    SerialsDb? matricola = null;
                    if (!SerialsDb.Search(ref cmd, ath.ath_codart, ath.ath_serial, ref matricola))
                    {
                        // codice matricola errato
                        throw new RsaException(RsaException.MatricolaMsg, RsaException.MatricolaErr);
                    }
                }
                TabelleDb? tabCol = null;
                if (!TabelleDb.Search(ref cmd, ath.ath_tab_col, ath.ath_cod_col, ref tabCol))
                {
                    // codice colore errato
                    throw new RsaException(RsaException.ColoreMsg, RsaException.ColoreErr);
                }
            }

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // On a duplicate-key error the code is raised by one and SqlCommand rebuilds
                    // the insert with it, repeating until it succeeds or a different error is
                    // rethrown. For example, if 41 is taken, 42 is tried next. The inner break
                    // leaves the loop and the outer one leaves the switch.
                    while (true)
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ath, "admin.artattach");
                            cmd.ExecuteNonQuery();
                            // The saved row is read back into ath, so the caller ends up holding
                            // the stored values, including an ath_codice raised by retries; with
                            // partial true, ath_data is not reloaded.
                            Reload(ref cmd, ref ath, partial);
                            break;
                        }
                        catch (OdbcException e)
                        {
                            if (DbUtils.IsDupKeyErr(e))
                            {
                                ath.ath_codice += 1;
                            }
                            else throw;
                        }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // UPDATE and REWRITE share one statement keyed on ath_codice; the key
                    // parameter is added last because it binds to the trailing ? after the
                    // parameters SqlCommand places.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ath, "admin.artattach", "WHERE ath_codice = ?");
                    cmd.Parameters.Add("codice", OdbcType.Int).Value = ath.ath_codice;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref ath, partial);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Delete and clear both remove the row outright, and the record object is not
                    // reloaded afterwards.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.artattach WHERE ath_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("codice", OdbcType.Int).Value = ath.ath_codice;
                    cmd.ExecuteNonQuery();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Rilettura di un record di allegato
        /// </summary>
        /// <exception cref="RsaException">Allegato non presente in dataBase</exception>
        public static void Reload(ref OdbcCommand cmd, ref ArtAttachDb ath, bool partial)
        {
            // Looks up the record by its own ath_codice and overwrites the same object; no row
            // means the record was deleted in the meantime.
            if (!Search(ref cmd, ath.ath_codice, ref ath, partial))
            {
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }
        }
    }
}
