/*
 * Reads and writes rows of admin.tipautor keyed by the integer tau_id, mapping each row onto a
 * TipologiaAutorizzazioniDb object over ODBC. Search fills the passed object and opens its own
 * connection when handed no command. Write checks that the stored row still exists with the same
 * tau_last_update and validates tau_code and tau_name, then runs the statement chosen by the
 * DbMessage. Reload re-reads the row after a single insert, update or rewrite. Deletion is refused
 * while admin.fornito1 still has rows whose for_tau holds this id, and all steps reuse the
 * caller's OdbcCommand, replacing its text and parameters.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using Serilog;

namespace FacileWebApiService.Models.Rentri.Codifiche
{
    /// <summary>
    /// tau_id is the key every statement filters on, and tau_last_update is the version Write
    /// compares before changing or deleting a row.
    /// </summary>
    public class TipologiaAutorizzazioniDb
    {
        public int tau_id { get; set; }
        public string tau_code { get; set; }
        public string tau_name { get; set; }
        public string tau_user { get; set; }
        public DateTime? tau_created_at { get; set; }
        public DateTime? tau_last_update { get; set; }

        /// <summary>
        /// Passes a local copy of this to DbUtils.Initialize because a ref argument cannot be this
        /// inside a class.
        /// </summary>
        public TipologiaAutorizzazioniDb()
        {
            TipologiaAutorizzazioniDb tau = this;
            DbUtils.Initialize(ref tau, false);
        }

        /// <summary>
        /// Returns whether a row with id codice exists and, when tau is not null, copies it into
        /// tau after resetting tau via DbUtils.Initialize. An id of 0 returns true without
        /// querying, so 0 never reaches the database as a key. The recursion with a fresh command
        /// happens only when cmd is null.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref TipologiaAutorizzazioniDb tau, bool writeLock = false)
        {
            // Se ho passato il parametro, lo inizializzo
            if (tau != null)
                DbUtils.Initialize(ref tau);

            // Controllo parametri
            if (codice == 0)
                return true;

            // E' necessario aprire una connessione?
            if (cmd == null)
            {
                // Opens a connection for this single lookup; the using block disposes it even if
                // the query throws.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd2 = new OdbcCommand()
                    {
                        Connection = conn
                    };
                    bool result = Search(ref cmd2, codice, ref tau, writeLock);
                    conn.Close();
                    return result;
                }
            }

            // Assegno lo statement
            string strSQL = "SELECT * FROM admin.tipautor WHERE tau_id = ?";

            // Se si vuole il lock esclusivo sulla riga
            if (writeLock)
                strSQL += DbUtils.GetSearchLockString();

            // Adatto la query
            cmd.CommandText = DbUtils.QueryAdapt(strSQL);

            // Assegno i parametri
            cmd.Parameters.Clear();
            cmd.Parameters.Add(new OdbcParameter("@codice", OdbcType.Int) { Value = codice });

            // Apro il recordset
            OdbcDataReader rd = cmd.ExecuteReader();
            // Read before the loop so a null tau still yields a correct existence answer; with
            // several matching rows the last one read stays in tau.
            bool found = rd.HasRows;

            // Leggo il record e se devo allineo il parametro di ritorno
            while (tau != null && rd.Read())
                DbUtils.SqlRead(ref rd, ref tau, null);

            // Chiudo il recordset ed ho finito
            rd.Close();

            // Restituisco il risultato
            return found;
        }

        /// <summary>
        /// Same order as the other writer: existence and version check, then required fields, then
        /// the SQL, so a stale copy is rejected before anything is written. Because Search treats 0
        /// as found, a tau_id of 0 passes the existence check without a query.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg,ref TipologiaAutorizzazioniDb tau, ref object obj, bool joined = false)
        {
            // Trim dei campi
            DbUtils.Trim(ref tau);

            // Se è un update, verifico che il dato esista ancora
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                TipologiaAutorizzazioniDb dbOld = new TipologiaAutorizzazioniDb();
                // The old row is read with writeLock set, so the clause from
                // DbUtils.GetSearchLockString is appended to that read; a missing row raises
                // DeletedErr and a differing tau_last_update raises ModifiedErr.
                if (!Search(ref cmd, tau.tau_id, ref dbOld, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

                // Controllo se è stato modificato
                if (dbOld.tau_last_update != tau.tau_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // update/insert controllo parametri
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                // Controlli di integrita'

                // Campi obbligatori
                if (string.IsNullOrWhiteSpace(tau.tau_code))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({tau.tau_id}) : code", RsaException.CampoObbligatorioErr);

                // Campi obbligatori
                if (string.IsNullOrWhiteSpace(tau.tau_name))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({tau.tau_id}) : desc", RsaException.CampoObbligatorioErr);
            }

            // Operazioni di scrittura diretta
            switch (msg)
            {
                // Bulk insert falls back to an UPDATE on tau_id only when the INSERT failed with a
                // duplicate key; other ODBC errors are rethrown, and no reload follows either
                // path.
                case DbMessage.DB_BULK_INS:
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tau, "admin.tipautor");
                            cmd.ExecuteNonQuery();
                            break;
                        }
                        catch (OdbcException e)
                        {
                            // Se non ho un errore di chiave duplicata lo propago
                            if (!DbUtils.IsDupKeyErr(e))
                                throw;

                            // Provo in update
                            try
                            {
                                // The id parameter is added after SqlCommand sets the text, so it
                                // binds the placeholder in the trailing WHERE clause.
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tau, "admin.tipautor", "WHERE tau_id = ?");
                                cmd.Parameters.Add(new OdbcParameter("@numero", OdbcType.Int) { Value = tau.tau_id });
                                cmd.ExecuteNonQuery();
                                break;
                            }
                            catch (OdbcException e2)
                            {
                                // Se ho un errore di chiave duplicata lo personalizzo
                                if (DbUtils.IsDupKeyErr(e2))
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({tau.tau_id})", RsaException.DuplicateErr);

                                //  Rilancio l'eccezione come prima
                                throw;
                            }
                        }
                    }
                // On a duplicate key the error becomes DuplicateErr with the id, for tau_id 7
                // appending " (7)" to the message; on success Reload refreshes tau from the stored
                // row.
                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tau, "admin.tipautor");
                        cmd.ExecuteNonQuery();

                        // Rileggo l'elemento
                        Reload(ref cmd, ref tau);
                        return;
                    }
                    catch (OdbcException e)
                    {
                        // Se ho un errore di chiave duplicata lo personalizzo
                        if (DbUtils.IsDupKeyErr(e))
                            throw new RsaException(RsaException.DuplicateMsg + $" ({tau.tau_id})", RsaException.DuplicateErr);

                        //  Rilancio l'eccezione come prima
                        throw;
                    }

                // Update and rewrite run one UPDATE by tau_id and then reload, so tau ends up
                // holding the stored values, tau_last_update included.
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tau, "admin.tipautor", "WHERE tau_id = ?");
                    cmd.Parameters.Add(new OdbcParameter("@numero", OdbcType.Int) { Value = tau.tau_id });
                    cmd.ExecuteNonQuery();

                    // Rileggo l'elemento
                    Reload(ref cmd, ref tau);
                    return;

                // Delete and clear first count rows in admin.fornito1 whose for_tau equals this
                // id; any count above zero, for example 3, stops with CancelErr before the DELETE
                // runs.
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:

                    //! Controllo vincoli di integrita'
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fornito1 WHERE for_tau = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(new OdbcParameter("@codice", OdbcType.Int) { Value = tau.tau_id });
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    //! Eliminazione
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.tipautor WHERE tau_id = ?");
                    // Parameters is cleared again because the count query left its own id
                    // parameter bound.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(new OdbcParameter("@codice", OdbcType.Int) { Value = tau.tau_id });
                    cmd.ExecuteNonQuery();
                    break;
            }
        }


        /// <summary>
        /// Re-reads the row by tau_id into tau itself, overwriting its fields; if Search reports no
        /// row, DeletedErr is raised.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref TipologiaAutorizzazioniDb tau)
        {
            // Rileggo il record
            if (!Search(ref cmd, tau.tau_id, ref tau))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
