namespace FacileWebApiService.Models.Rentri.Fir
{
    using FacileWebApiService.Helpers;
    using System;
    using System.Collections.Generic;
    using System.Data.Odbc;

    /// <summary>
    /// Tracciatura associazione di un intermediario per un FIR
    /// </summary>
    public class FirDigitaliIntermediariDb
    {
        /// <summary>
        /// Id
        /// </summary>
        public int fdi_id { get; set; }

        /// <summary>
        /// Numero progressivo di intermediari
        /// </summary>
        public int fdi_codice { get; set; }

        /// <summary>
        /// Cliente
        /// </summary>
        public int fdi_cli { get; set; }

        /// <summary>
        /// Utente di creazione
        /// </summary>
        public string fdi_user { get; set; }

        /// <summary>
        /// Data di creazione
        /// </summary>
        public DateTime? fdi_created_at { get; set; }

        /// <summary>
        /// Data di ultimo aggiornamento
        /// </summary>
        public DateTime? fdi_last_update { get; set; }

        /// <summary>
        /// Customer columns filled only by the joined query from admin.clienti1; they are not
        /// columns of admin.fidintermediari.
        /// </summary>
        public string cli_desc { get; set; }
        public string cli_codfis { get; set; }
        public string cli_naz { get; set; }
        public string cli_albo_gest_amb { get; set; }

        /// <summary>
        /// Joined-only customer fields, skipped when reading a plain row and when building
        /// INSERT/UPDATE statements, so they are never written to admin.fidintermediari.
        /// </summary>
        private static readonly List<string> ExcludeFields = new List<string>
        {
            nameof(cli_desc),
            nameof(cli_codfis),
            nameof(cli_naz),
            nameof(cli_albo_gest_amb),
        };

        /// <summary>
        /// Funzione di inizializzazione della classe che imposta valori di defaults.
        /// </summary>
        public FirDigitaliIntermediariDb()
        {
            // A local copy of this is needed because this cannot be passed by ref.
            var fdi = this;
            DbUtils.Initialize(ref fdi);
        }

        /// <summary>
        /// LEFT JOIN keeps the intermediary row even when no customer matches fdi_cli; the cli_
        /// fields then stay at their read defaults.
        /// </summary>
        private static readonly string JoinQuery = @"
		SELECT fidintermediari.*, cli_desc, cli_codfis, cli_naz, cli_albo_gest_amb
		FROM admin.fidintermediari
		LEFT JOIN admin.clienti1 ON fdi_cli = cli_codice";

        /// <summary>
        /// Funzione che effettua l'aggancio logico con altre tabelle in join
        /// </summary>
        /// <returns></returns>
        public static string GetJoinQuery()
        {
            return JoinQuery;
        }

        /// <summary>
        /// Funzione che restituisce la lista dei campi da escludere dalla select
        /// </summary>
        /// <returns></returns>
        public static List<string> GetJoinExcludeFields()
        {
            return ExcludeFields;
        }

        /// <summary>
        /// Funzione di accesso alla tabella dato l'ID della tupla.
        /// </summary>
        /// <param name="cmd">List dei comandi</param>
        /// <param name="codice">ID della tupla.</param>
        /// <param name="fdi">Record del file.</param>
        /// <param name="joined">Restituisce un record con anche tutti i 
        /// campi delle tabelle collegate (join)</param>
        /// <param name="writeLock">Richiede il lock in scrittura del record (semaforo)</param>
        /// <returns>@true se OK, @false se errore.</returns>
        public static bool Search(ref OdbcCommand cmd, int codice, ref FirDigitaliIntermediariDb fdi, bool joined = false, bool writeLock = false)
        {
            OdbcDataReader dbRead;
            OdbcCommand cmdWrk;
            string cmdTxt;
            bool esito;

            // The record is reset before the lookup, so on "not found" the caller gets default
            // values rather than stale data. A null fdi is allowed and only tests existence.
            if (fdi != null)
            {
                DbUtils.Initialize(ref fdi);
            }

            // Id 0 means no record: returns true without querying, leaving fdi at defaults.
            if (codice == 0)
            {
                return true;
            }

            // Create a connection if the connection is null
            if (cmd == null)
            {
                // With no command given, a private connection is opened for this single lookup and
                // disposed on return.
                using (var cnWrk = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // Open the connection
                    cnWrk.Open();

                    cmdWrk = new OdbcCommand { Connection = cnWrk };
                    esito = Search(ref cmdWrk, codice, ref fdi, joined, writeLock);

                    // Close the connection
                    cnWrk.Close();

                    return esito;
                }
            }

            // crea il comando sql
            cmdTxt = joined ? JoinQuery + " WHERE fdi_id = ?" : "SELECT * FROM admin.fidintermediari WHERE fdi_id = ?";

            // The lock clause is appended only to the plain query; a joined search never locks,
            // even when writeLock is true.
            if (writeLock && !joined)
            {
                cmdTxt += DbUtils.GetSearchLockString();
            }

            // Parameters are cleared because the same command object is reused across calls.
            cmd.Parameters.Clear();
            cmd.CommandText = DbUtils.QueryAdapt(cmdTxt, 1);

            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            dbRead = cmd.ExecuteReader();
            // The result reflects whether any row exists, even when fdi is null and nothing is
            // read.
            esito = dbRead.HasRows;

            while (fdi != null && dbRead.Read())
            {
                if (joined)
                    DbUtils.SqlRead(ref dbRead, ref fdi);
                else
                    DbUtils.SqlRead(ref dbRead, ref fdi, ExcludeFields);
            }

            dbRead.Close();

            return esito;
        }

        /// <summary>
        /// Funzione di gestione del recordset per l'aggiornamento / inserimento / cancellazione.
        /// </summary>
        /// <param name="cmd">Command SQL</param>
        /// <param name="msg">Azione da eseguire.</param>
        /// <param name="fdi">Recordset del file.</param>
        /// <param name="obj">Oggetto di ritorno (se previsto).</param>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref FirDigitaliIntermediariDb fdi, ref object obj, bool joined = false)
        {
            #region Controlli / Confronto chiavi

            DbUtils.Trim(ref fdi);

            // Optimistic concurrency: the stored row is reread with a write lock and its
            // fdi_last_update must equal the caller's, otherwise someone else changed it. A
            // missing row is reported as deleted.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                var fdi_chk = new FirDigitaliIntermediariDb();
                if (!Search(ref cmd, fdi.fdi_id, ref fdi_chk, false, true))
                {
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }

                if (fdi_chk.fdi_last_update != fdi.fdi_last_update)
                {
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }

            // The linked customer must exist before the row is written; a customer code of 0
            // passes, because Search returns true for 0.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                ClientiDb clienti = null;
                if (!ClientiDb.Search(ref cmd, fdi.fdi_cli, ref clienti, false, false))
                {

                    throw new RsaException(RsaException.ClientiMsg, RsaException.ClientiErr);
                }
            }

            #endregion

            switch (msg)
            {
                // Bulk load is an upsert: insert first, and on a duplicate key overwrite the
                // existing row with the same fdi_id. The row is not reloaded afterwards.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref fdi, "admin.fidintermediari", null, ExcludeFields);
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex) when (DbUtils.IsDupKeyErr(ex))
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref fdi, "admin.fidintermediari", "WHERE fdi_id = ?", ExcludeFields);
                            cmd.Parameters.Add("@numero", OdbcType.Int).Value = fdi.fdi_id;
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException dup) when (DbUtils.IsDupKeyErr(dup))
                        {
                            throw new RsaException(RsaException.DuplicateMsg + $" ({fdi.fdi_id})", RsaException.DuplicateErr);
                        }
                    }

                    break;

                case DbMessage.DB_INSERT:
                    // On a duplicate key the id is bumped and the insert retried until a free id
                    // is found; for example 5 and 6 taken gives 7. The loop ends only when the
                    // insert succeeds or throws another error.
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref fdi, "admin.fidintermediari", null, ExcludeFields);
                            cmd.ExecuteNonQuery();
                            // Reload pulls back database-set values, such as timestamps, so the
                            // caller holds the stored version for the next concurrency check.
                            Reload(ref cmd, ref fdi, joined);
                        }
                        catch (OdbcException ex) when (DbUtils.IsDupKeyErr(ex))
                        {
                            fdi.fdi_id++;
                            continue;
                        }

                        break;
                    }

                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref fdi, "admin.fidintermediari", "WHERE fdi_id = ?", ExcludeFields);
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = fdi.fdi_id;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref fdi, joined);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    cmd.Parameters.Clear();
                    // Delete is keyed only on fdi_id; the concurrency check above has already
                    // checked fdi_last_update.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.fidintermediari WHERE fdi_id =  ?");
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = fdi.fdi_id;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Funzione che ricarica il recordset.
        /// </summary>
        /// <param name="cmd">Command SQL</param>
        /// <param name="fdi">Recordset da ricaricare.</param>
        public static void Reload(ref OdbcCommand cmd, ref FirDigitaliIntermediariDb fdi, bool joined)
        {
            // Reload goes through the same search, so the caller's object is reset and then
            // refilled; a vanished row is reported as deleted.
            if (!Search(ref cmd, fdi.fdi_id, ref fdi, joined))
            {
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }
        }
    }
}
