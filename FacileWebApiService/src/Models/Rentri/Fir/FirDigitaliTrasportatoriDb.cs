namespace FacileWebApiService.Models.Rentri.Fir
{
    using FacileWebApiService.Helpers;
    using System;
    using System.Collections.Generic;
    using System.Data.Odbc;

    /// <summary>
    /// Tracciatura associazione di un trasportatore per un FIR
    /// </summary>
    public class FirDigitaliTrasportatoriDb
    {
        /// <summary>
        /// Id
        /// </summary>
        public int fdt_id { get; set; }

        /// <summary>
        /// Numero progressivo di trasportatori
        /// </summary>
        public int fdt_codice { get; set; }

        /// <summary>
        /// Cliente
        /// </summary>
        public int fdt_cli { get; set; }

        /// <summary>
        /// Tipo di trasporto
        /// </summary>
        public short fdt_tipo_trasporto { get; set; }

        /// <summary>
        /// Utente di creazione
        /// </summary>
        public string fdt_user { get; set; }

        /// <summary>
        /// Data di creazione
        /// </summary>
        public DateTime? fdt_created_at { get; set; }

        /// <summary>
        /// Data di ultimo aggiornamento
        /// </summary>
        public DateTime? fdt_last_update { get; set; }

        /// <summary>
        /// Customer columns filled only by the joined query from admin.clienti1; they are not
        /// columns of admin.fidtrasportatori.
        /// </summary>
        public string cli_desc { get; set; }
        public string cli_codfis { get; set; }
        public string cli_naz { get; set; }
        public string cli_albo_gest_amb { get; set; }

        /// <summary>
        /// Joined-only customer fields, skipped when reading a plain row and when building
        /// INSERT/UPDATE statements, so they are never written to admin.fidtrasportatori.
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
        public FirDigitaliTrasportatoriDb()
        {
            // A local copy of this is needed because this cannot be passed by ref.
            var fdt = this;
            DbUtils.Initialize(ref fdt);
        }

        /// <summary>
        /// LEFT JOIN keeps the carrier row even when no customer matches fdt_cli; the cli_ fields
        /// then stay at their read defaults.
        /// </summary>
        private static readonly string JoinQuery = @"
		SELECT fidtrasportatori.*, cli_desc, cli_codfis, cli_naz, cli_albo_gest_amb
		FROM admin.fidtrasportatori
		LEFT JOIN admin.clienti1 ON fdt_cli = cli_codice";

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
        /// <param name="fdt">Record del file.</param>
        /// <param name="joined">Restituisce un record con anche tutti i 
        /// campi delle tabelle collegate (join)</param>
        /// <param name="writeLock">Richiede il lock in scrittura del record (semaforo)</param>
        /// <returns>@true se OK, @false se errore.</returns>
        public static bool Search(ref OdbcCommand cmd, int codice, ref FirDigitaliTrasportatoriDb fdt, bool joined = false, bool writeLock = false)
        {
            OdbcDataReader dbRead;
            OdbcCommand cmdWrk;
            string cmdTxt;
            bool esito;

            // The record is reset before the lookup, so on "not found" the caller gets default
            // values rather than stale data. A null fdt is allowed and only tests existence.
            if (fdt != null)
            {
                DbUtils.Initialize(ref fdt);
            }

            // Id 0 means no record: returns true without querying, leaving fdt at defaults.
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
                    esito = Search(ref cmdWrk, codice, ref fdt, joined, writeLock);

                    // Close the connection
                    cnWrk.Close();

                    return esito;
                }
            }

            // crea il comando sql
            cmdTxt = joined ? JoinQuery + " WHERE fdt_id = ?" : "SELECT * FROM admin.fidtrasportatori WHERE fdt_id = ?";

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
            // The result reflects whether any row exists, even when fdt is null and nothing is
            // read.
            esito = dbRead.HasRows;

            while (fdt != null && dbRead.Read())
            {
                if (joined)
                    DbUtils.SqlRead(ref dbRead, ref fdt);
                else
                    DbUtils.SqlRead(ref dbRead, ref fdt, ExcludeFields);
            }

            dbRead.Close();

            return esito;
        }

        /// <summary>
        /// Funzione di gestione del recordset per l'aggiornamento / inserimento / cancellazione.
        /// </summary>
        /// <param name="cmd">Command SQL</param>
        /// <param name="msg">Azione da eseguire.</param>
        /// <param name="fdt">Recordset del file.</param>
        /// <param name="obj">Oggetto di ritorno (se previsto).</param>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref FirDigitaliTrasportatoriDb fdt, ref object obj, bool joined = false)
        {
            #region Controlli / Confronto chiavi

            DbUtils.Trim(ref fdt);

            // Optimistic concurrency: the stored row is reread with a write lock and its
            // fdt_last_update must equal the caller's, otherwise someone else changed it. A
            // missing row is reported as deleted.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                var fdt_chk = new FirDigitaliTrasportatoriDb();
                if (!Search(ref cmd, fdt.fdt_id, ref fdt_chk, false, true))
                {
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }

                if (fdt_chk.fdt_last_update != fdt.fdt_last_update)
                {
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }

            // The linked customer must exist before the row is written; a customer code of 0
            // passes, because Search returns true for 0.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                ClientiDb clienti = null;
                if (!ClientiDb.Search(ref cmd, fdt.fdt_cli, ref clienti, false, false))
                {

                    throw new RsaException(RsaException.ClientiMsg, RsaException.ClientiErr);
                }
            }

            #endregion

            switch (msg)
            {
                // Bulk load is an upsert: insert first, and on a duplicate key overwrite the
                // existing row with the same fdt_id. The row is not reloaded afterwards.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref fdt, "admin.fidtrasportatori", null, ExcludeFields);
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex) when (DbUtils.IsDupKeyErr(ex))
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref fdt, "admin.fidtrasportatori", "WHERE fdt_id = ?", ExcludeFields);
                            cmd.Parameters.Add("@numero", OdbcType.Int).Value = fdt.fdt_id;
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException dup) when (DbUtils.IsDupKeyErr(dup))
                        {
                            throw new RsaException(RsaException.DuplicateMsg + $" ({fdt.fdt_id})", RsaException.DuplicateErr);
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
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref fdt, "admin.fidtrasportatori", null, ExcludeFields);
                            cmd.ExecuteNonQuery();
                            // Reload pulls back database-set values, such as timestamps, so the
                            // caller holds the stored version for the next concurrency check.
                            Reload(ref cmd, ref fdt, joined);
                        }
                        catch (OdbcException ex) when (DbUtils.IsDupKeyErr(ex))
                        {
                            fdt.fdt_id++;
                            continue;
                        }

                        break;
                    }

                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref fdt, "admin.fidtrasportatori", "WHERE fdt_id = ?", ExcludeFields);
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = fdt.fdt_id;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref fdt, joined);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    cmd.Parameters.Clear();
                    // Delete is keyed only on fdt_id; the concurrency check above has already
                    // checked fdt_last_update.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.fidtrasportatori WHERE fdt_id =  ?");
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = fdt.fdt_id;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Funzione che ricarica il recordset.
        /// </summary>
        /// <param name="cmd">Command SQL</param>
        /// <param name="fdt">Recordset da ricaricare.</param>
        public static void Reload(ref OdbcCommand cmd, ref FirDigitaliTrasportatoriDb fdt, bool joined)
        {
            // Reload goes through the same search, so the caller's object is reset and then
            // refilled; a vanished row is reported as deleted.
            if (!Search(ref cmd, fdt.fdt_id, ref fdt, joined))
            {
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }
        }
    }
}
