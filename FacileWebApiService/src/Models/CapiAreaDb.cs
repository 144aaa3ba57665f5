/*
 * Maps one row of admin.capiarea to an object keyed by the integer cpr_codice, and reads, writes
 * and deletes that row through ODBC. Search loads a row by key and opens its own connection when
 * it gets no command. Write compares the caller's cpr_last_update with the locked stored row,
 * checks the description, then inserts, upserts, updates or deletes according to the DbMessage.
 * Reload refreshes the object afterwards. All of Write's statements share the caller's command, so
 * each one sets its own CommandText, and validation and duplicate errors quote the record's code.
 */
using System;
using System.Data.Odbc;

using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class CapiAreaDb
    {
        #region === FIELDS ===

        // table fields
        public int cpr_codice { get; set; }
        public string cpr_desc { get; set; }
        public string cpr_indirizzo { get; set; }
        public string cpr_citta { get; set; }
        public string cpr_cap { get; set; }
        public string cpr_prov { get; set; }
        public string cpr_tel { get; set; }
        public string cpr_piva { get; set; }
        public string cpr_codfis { get; set; }
        public string cpr_email { get; set; }
        public DateTime? cpr_created_at { get; set; }
        public string cpr_user { get; set; }
        /// <summary>
        /// Version stamp that Write compares with the stored row; two nulls compare as equal, so
        /// unstamped rows pass the check.
        /// </summary>
        public DateTime? cpr_last_update { get; set; }

        #endregion

        #region === CTORS ===

        // Costruttore standard (inizializza)
        public CapiAreaDb()
        {
            // A class cannot pass this by ref, so a local copy of the reference is passed; a
            // reassignment of that local by Initialize would not replace this object.
            var self = this;
            DbUtils.Initialize(ref self);
        }

        #endregion

        #region === PUBLIC VIRTUAL METHODS ===

        // Metodo per restituire una descrizione della tabella
        public static string GetTableDescription()
        {
            // Human-readable table name, not the SQL name admin.capiarea.
            return ("Capi Area");
        }

        #endregion

        #region === STATIC METHODS ===

        // Lettura
        public static bool Search(ref OdbcCommand cmd, Int32 codice, ref CapiAreaDb cpr, bool writeLock = false)
        {
            // cpr is reset before any lookup, so on key 0 or on no match the caller gets the
            // object as DbUtils.Initialize leaves it, and key 0 returns true without a query.
            bool answer;
            string s;
            OdbcDataReader rd;

            // Inizializza
            if (cpr != null) DbUtils.Initialize(ref cpr);

            // Se chiave = 0 ritorna oggetto vuoto
            if (codice == 0) return (true);

            // Esegue query
            if (cmd == null)
            {
                // With no command, a short-lived connection and command are created and the method
                // recurses once into the else branch; the using block disposes the connection even
                // on an exception.
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(traceMode: false)))
                {
                    conn.Open();

                    var cmdnew = new OdbcCommand();
                    cmdnew.Connection = conn;
                    bool answer2 = Search(ref cmdnew, codice, ref cpr, writeLock);
                    conn.Close();

                    return (answer2);
                }
            }
            else
            {
                // answer turns true only inside the read loop, so it is true when at least one row
                // matched; the loop still runs when cpr is null, just without copying.
                answer = false;
                s = "SELECT * FROM admin.capiarea WHERE cpr_codice = ?";
                // Write passes writeLock when it reads the stored row before changing it.
                if (writeLock) s += DbUtils.GetSearchLockString();

                // Esegue query
                cmd.CommandText = DbUtils.QueryAdapt(s, 1);
                // Cleared because within Write the command still holds parameters from the
                // previous statement.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
                rd = cmd.ExecuteReader();

                // Lettura
                while (rd.Read())
                {
                    if (cpr != null) DbUtils.SqlRead(ref rd, ref cpr);

                    answer = true;
                }
                // Closed before returning because Write and Reload go on using the same command.
                rd.Close();

                return (answer);
            }
        }

        // Scrittura
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref CapiAreaDb cpr, ref System.Object obj, bool joined = false)
        {
            // Evita errori di allineamento su CAMPI PK
            DbUtils.Trim(ref cpr);

            // Controlla che il record non sia stato modificato
            if ((msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_DELETE) || (msg == DbMessage.DB_CLEAR) ||
                (msg == DbMessage.DB_REWRITE))
            {
                // The stored row is read with a lock into a separate object; no row means it was
                // deleted since the caller read it, and a different cpr_last_update means it was
                // changed since.
                var old = new CapiAreaDb();

                if (!Search(ref cmd, cpr.cpr_codice, ref old, writeLock: true))
                    throw (new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr));

                if (old.cpr_last_update != cpr.cpr_last_update)
                    throw (new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr));
            }

            // Controlli
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                case DbMessage.DB_UPDATE:
                // Bulk inserts are validated too, and the message names the record: code 12 with a
                // blank description yields the mandatory-field text followed by " (12) : desc".
                case DbMessage.DB_BULK_INS:

                    // Required fields check
                    if (String.IsNullOrWhiteSpace(cpr.cpr_desc))
                        throw (new RsaException(RsaException.CampoObbligatorioMsg + String.Format(" ({0}) : desc", cpr.cpr_codice), RsaException.CampoObbligatorioErr));

                    break;
            }

            // Esegue query
            switch (msg)
            {
                // Messages without a case below fall here; only DB_BULK_INS acts, and any other
                // one writes nothing.
                default:
                    // Scrittura diretta eventuale
                    if (msg == DbMessage.DB_BULK_INS)
                    {
                        try
                        {
                            // Upsert: it tries an insert and, only on a duplicate-key error,
                            // updates the stored row with the same cpr_codice; the key stays as
                            // given and nothing is reloaded.
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref cpr, "admin.capiarea");
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException ex2) when (DbUtils.IsDupKeyErr(ex2)) // INSERT : duplicated key
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cpr, "admin.capiarea", "WHERE cpr_codice = ?");
                                cmd.Parameters.Add("@codice", OdbcType.Int).Value = cpr.cpr_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException ex3) when (DbUtils.IsDupKeyErr(ex3)) // UPDATE : duplicate key
                            {
                                // A duplicate-key error from the update becomes the domain
                                // duplicate error with the code appended, as " (12)" for code 12;
                                // other failures rethrow unchanged.
                                throw (new RsaException(RsaException.DuplicateMsg + String.Format(" ({0})", cpr.cpr_codice), RsaException.DuplicateErr));
                            }
                            catch
                            {
                                throw;
                            }
                        }
                        catch
                        {
                            throw;
                        }
                    }

                    break;

                case DbMessage.DB_INSERT:
                    // Retries until an insert succeeds and raises cpr_codice by one after each
                    // duplicate-key error: with 3 and 4 taken, a record sent as 3 lands as 5, and
                    // the caller's object keeps 5.
                    do
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref cpr, "admin.capiarea");
                            cmd.ExecuteNonQuery();

                            Reload(ref cmd, ref cpr); // Ricarica eventuali valori di default dal DB

                            // Leaves the do-while; the break after the loop ends the case.
                            break;
                        }
                        catch (OdbcException ex2) when (DbUtils.IsDupKeyErr(ex2))
                        {
                            cpr.cpr_codice++;
                        }
                        catch
                        {
                            throw;
                        }
                    }
                    while (true);
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cpr, "admin.capiarea", "WHERE cpr_codice = ?");
                    // Added after SqlCommand built the statement; ODBC binds ? markers by
                    // position, so this value is meant for the WHERE marker after the column
                    // markers.
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cpr.cpr_codice;
                    cmd.ExecuteNonQuery();

                    // Copies the stored row back into cpr, so the next Write compares against
                    // current values.
                    Reload(ref cmd, ref cpr);
                    break;

                // Deletion is refused while any row of agenti1 (age_cpr) or provvig1 (pro_cpr)
                // holds this code; the checks run before the DELETE, so a refusal changes nothing.
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Required links / Reference check
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.agenti1 WHERE age_cpr = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cpr.cpr_codice;
                    // COUNT(*) may come back as different numeric types by driver, hence the
                    // conversion to Int64.
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw (new RsaException(RsaException.CancelMsg, RsaException.CancelErr));

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.provvig1 WHERE pro_cpr = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cpr.cpr_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw (new RsaException(RsaException.CancelMsg, RsaException.CancelErr));

                    // Elimina record
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.capiarea WHERE cpr_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cpr.cpr_codice;
                    cmd.ExecuteNonQuery();

                    break;
            }
        }

        // Ricarica
        public static void Reload(ref OdbcCommand cmd, ref CapiAreaDb cpr)
        {
            // Re-reads into the same object and throws the deleted error on no match; for code 0,
            // Search skips the query and only resets the object.
            if (!Search(ref cmd, cpr.cpr_codice, ref cpr))
                throw (new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr));
        }

        #endregion
    }
}
