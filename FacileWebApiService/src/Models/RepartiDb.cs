/*
 * Maps rows of admin.reparti, keyed by the integer rep_codice, to objects and writes them back
 * through a caller-supplied ODBC command. Search loads a row by key, and two other members reuse
 * it: Write calls it for its write-locked concurrency check, and Reload calls it to refresh an
 * object after it has been stored. Write first trims and upper-cases the object through DbUtils.
 * For update, rewrite, delete and clear it then compares rep_last_update with the locked current
 * row before changing anything. All statements in one call share the same cmd, so its parameters
 * are cleared or rebuilt before each statement.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    public class RepartiDb
    {
        /// <summary>
        /// Primary key of the row; on a duplicate-key insert Write changes this value in place
        /// until a free code is found.
        /// </summary>
        public int rep_codice { get; set; }
        public string rep_desc { get; set; }
        public double rep_sconto { get; set; }
        public string rep_cod_gesa { get; set; }
        public int rep_cassa { get; set; }
        public int rep_non_fiscale { get; set; }
        public string rep_user { get; set; }
        /// <summary>
        /// Serves as the concurrency token: Write refuses an update, rewrite, delete or clear when
        /// the stored value differs from the one held here.
        /// </summary>
        public DateTime? rep_last_update { get; set; }
        public int rep_cassa2 { get; set; }
        public int rep_web_id { get; set; }
        public DateTime? rep_last_web_update { get; set; }

        public RepartiDb()
        {
            // this cannot be passed by ref inside a class, so it is copied to a local that
            // DbUtils.Initialize can take by reference.
            RepartiDb rep = this;
            Helpers.DbUtils.Initialize(ref rep);
        }

        public static String GetTableDescription() => "Reparti";

        /// <summary>
        /// Ricerca dati
        /// </summary>
        /// <param name="cmd">Comando SQL</param>
        /// <param name="codice">Codice da ricercare</param>
        /// <param name="rep">Reparti in richiamo</param>
        /// <param name="writeLock">TRUE in caso di ricerca con lock di scrittura</param>
        /// <returns>TRUE se trovato</returns>
        public static Boolean Search(ref OdbcCommand cmd, int codice, ref RepartiDb rep, Boolean writeLock = false)
        {
            // Inizializzazione
            if (rep != null)
                Helpers.DbUtils.Initialize(ref rep);

            // Ricerca per chiave
            Boolean blnFound;
            // A zero code counts as found without any query; rep stays as Initialize left it, so
            // the caller gets true but no row data.
            if (codice == 0) return true;
            else
            {
                // Without a command, opens its own connection, builds a command on it and recurses
                // once; the nested call takes the query branch, and the connection is closed
                // before the result is returned.
                if (cmd == null)
                {
                    using (OdbcConnection conn = new OdbcConnection(Helpers.DbUtils.GetConnectionString()))
                    {
                        conn.Open();
                        OdbcCommand connCmd = new OdbcCommand() { Connection = conn };
                        Boolean found = Search(ref connCmd, codice, ref rep, writeLock);
                        conn.Close();
                        return found;
                    }
                }
                else
                {
                    String strSql = "SELECT * FROM admin.reparti WHERE rep_codice = ?";
                    // The lock suffix is appended only on request, as Write does before checking
                    // for concurrent changes.
                    if (writeLock)
                        strSql += Helpers.DbUtils.GetSearchLockString();
                    cmd.CommandText = Helpers.DbUtils.QueryAdapt(strSql, 1);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
                    OdbcDataReader rdr = cmd.ExecuteReader();
                    // Existence comes from HasRows before any read, so a null rep still gets a
                    // true or false answer without a row being copied into it.
                    blnFound = rdr.HasRows;
                    while ((rep != null) && (rdr.Read()))
                        Helpers.DbUtils.SqlRead(ref rdr, ref rep);
                    rdr.Close();
                    return blnFound;
                }
            }
        }

        /// <summary>
        ///Scrittura dati su db
        /// </summary>
        /// <param name="cmd">Comando SQL</param>
        /// <param name="msg">Modalità di scrittura</param>
        /// <param name="rep">Riferimento al RepartiDb</param>
        /// <param name="obj">Parametro aggiuntivo</param>
        /// <param name="joined">True se la modifica è parte di una transazione con più file</param>
        public static void Write(ref OdbcCommand cmd, Helpers.DbMessage msg, ref RepartiDb rep, ref Object obj, Boolean joined = false)
        {
            // Trim
            Helpers.DbUtils.Trim(ref rep);

            // ToUpper
            Helpers.DbUtils.ToUpper(ref rep);

            // Ricerca in caso di concorrenza
            if ((msg == Helpers.DbMessage.DB_UPDATE) || (msg == Helpers.DbMessage.DB_DELETE) || (msg == Helpers.DbMessage.DB_CLEAR) || (msg == Helpers.DbMessage.DB_REWRITE)) // In caso di update o delete ricerco in lettura per concorrenza
            {
                RepartiDb rs = new RepartiDb();
                // Reads the current row with a lock into a fresh object so the caller's rep is not
                // overwritten; no row raises DeletedErr, and a different rep_last_update raises
                // ModifiedErr.
                if (Search(ref cmd, rep.rep_codice, ref rs, true)) // Search with lock
                {
                    if (rs.rep_last_update != rep.rep_last_update)
                        throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
                else
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }

            // Controlli campi obbligatori
            if ((msg == Helpers.DbMessage.DB_INSERT) || (msg == Helpers.DbMessage.DB_UPDATE) || (msg == Helpers.DbMessage.DB_BULK_INS))
            {
                // Description is required for insert, update and bulk insert only. The message
                // carries the code: code 12 with a blank description adds " (12) : desc".
                if (String.IsNullOrWhiteSpace(rep.rep_desc))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + String.Format(" ({0}) : {1}", rep.rep_codice, "desc"), RsaException.CampoObbligatorioErr);
            }

            // Scrittura su db
            switch (msg)
            {
                case Helpers.DbMessage.DB_INSERT:
                    // Ripetizione in caso di codice duplicato
                    while (true)
                    {
                        // The INSERT text is rebuilt on every pass from the current rep_codice, so
                        // after a duplicate-key error the retry uses the bumped code. If 5 and 6
                        // exist, a request for 5 is stored as 7. Any other ODBC error leaves the
                        // loop by propagating.
                        try
                        {
                            cmd.CommandText = Helpers.DbUtils.SqlCommand(ref cmd, Helpers.DbMessage.DB_INSERT, ref rep, "admin.reparti");
                            cmd.ExecuteNonQuery();
                            // Re-reads the row into rep so the caller sees it as stored, under the
                            // code finally used.
                            Reload(ref cmd, ref rep);
                            break;
                        }
                        catch (OdbcException e)
                        {
                            if (Helpers.DbUtils.IsDupKeyErr(e))
                            {
                                rep.rep_codice++;
                                continue;
                            }
                            else
                                throw;
                        }
                    }
                    break;

                // Upsert: inserts, and if the key already exists updates that row instead. No
                // Reload follows, so rep keeps the values it was sent with.
                case Helpers.DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = Helpers.DbUtils.SqlCommand(ref cmd, Helpers.DbMessage.DB_INSERT, ref rep, "admin.reparti");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        if (Helpers.DbUtils.IsDupKeyErr(e))
                        {
                            try
                            {
                                cmd.CommandText = Helpers.DbUtils.SqlCommand(ref cmd, Helpers.DbMessage.DB_UPDATE, ref rep, "admin.reparti", "WHERE rep_codice = ?");
                                // Key for the trailing WHERE placeholder. ODBC binds ? markers by
                                // position, so this must be added after any parameters SqlCommand
                                // placed on cmd.
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = rep.rep_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException e1)
                            {
                                if (Helpers.DbUtils.IsDupKeyErr(e1))
                                {
                                    // A duplicate key raised by the fallback update becomes
                                    // DuplicateErr tagged with the code, e.g. " (12)".
                                    throw new RsaException(RsaException.DuplicateMsg + String.Format(" ({0})", rep.rep_codice), RsaException.DuplicateErr);
                                }
                                else
                                    throw;
                            }
                        }
                        else
                            throw;
                    }
                    break;

                case Helpers.DbMessage.DB_UPDATE:
                case Helpers.DbMessage.DB_REWRITE:
                    cmd.CommandText = Helpers.DbUtils.SqlCommand(ref cmd, Helpers.DbMessage.DB_UPDATE, ref rep, "admin.reparti", "WHERE rep_codice = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = rep.rep_codice;
                    cmd.ExecuteNonQuery();
                    // Refreshes rep after the update, as the insert path does.
                    Reload(ref cmd, ref rep);
                    break;

                // Deletion is refused with CancelErr while any article, customer contract,
                // discount calculation or promotion row refers to this code. The four counts run
                // in that order and stop at the first non-zero one. Convert.ToInt64 accepts
                // whichever numeric type the driver returns for COUNT(*).
                case Helpers.DbMessage.DB_DELETE:
                case Helpers.DbMessage.DB_CLEAR:

                    // Se ci sono articoli in sotto foglia non posso cancellare
                    cmd.CommandText = Helpers.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artanag WHERE ana_rep = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = rep.rep_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    // Non posso cancellare se utilizzato in contratti
                    cmd.CommandText = Helpers.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.contrcli WHERE ccl_rep = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = rep.rep_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    // Non posso cancellare se utilizzato nel calcolo degli sconti
                    cmd.CommandText = Helpers.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.calcscor WHERE scm_rep = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = rep.rep_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    // Non posso cancellare se utilizzato nelle promozioni
                    cmd.CommandText = Helpers.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.promorow WHERE prm_rep = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = rep.rep_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    // Reached only when all four counts are zero; removes the single row by code.
                    cmd.CommandText = Helpers.DbUtils.QueryAdapt("DELETE FROM admin.reparti WHERE rep_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = rep.rep_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Ricarica i dati della riga
        /// </summary>
        /// <param name="cmd">Comando SQL</param>
        /// <param name="rep">Riferimento a RepartiDb</param>
        public static void Reload(ref OdbcCommand cmd, ref RepartiDb rep)
        {
            // The key is read from rep before Search reinitializes it, so the lookup uses the
            // stored code, and Search then fills rep in place. A row that no longer exists raises
            // DeletedErr.
            if (!Search(ref cmd, rep.rep_codice, ref rep))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
