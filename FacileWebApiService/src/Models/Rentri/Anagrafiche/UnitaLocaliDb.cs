/*
 * Reads and writes rows of admin.unita_locali keyed by rul_num_iscr_sito, mapping each row onto an
 * UnitaLocaliDb object over ODBC. Search builds a parameterised SELECT, either plain or from the
 * join query, and copies the row into the passed object; it opens its own connection when handed
 * no command. Write first trims the object. For update, rewrite, delete and clear it then checks
 * that the stored row still exists with the same rul_last_update, and it validates required fields
 * before running the SQL chosen by the DbMessage. After a single insert, update or rewrite, Reload
 * runs Search again on the key so the caller's object holds what the database stored. Every step
 * reuses the caller's OdbcCommand, overwriting its text and parameters.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using Serilog;
using static FacileWebApiService.Helpers.RsaException;


namespace FacileWebApiService.Models.Rentri.Anagrafiche
{
    /// <summary>
    /// rul_num_iscr_sito is the key every statement here filters on, and rul_last_update is the
    /// version that Write compares against the stored row before changing or removing it.
    /// </summary>
    public class UnitaLocaliDb
    {
        public string rul_num_iscr_sito { get; set; }
        public string rul_num_iscr_operatore { get; set; }
        public string rul_denominazione_operatore { get; set; }
        public string rul_identificativo_operatore { get; set; }
        public string rul_ipa_operatore { get; set; }

        public string rul_nome { get; set; }
        public bool rul_is_sede_legale { get; set; }
        public string rul_comune_id { get; set; }
        public string rul_provincia_id { get; set; }
        public string rul_indirizzo { get; set; }
        public string rul_civico { get; set; }
        public string rul_cciaari { get; set; }
        public int rul_progressivo_ri { get; set; }
        public string rul_cu_aoo { get; set; }
        public string rul_cuu { get; set; }
        public bool rul_centro_raccolta { get; set; }
        public bool rul_produzione { get; set; }
        public bool rul_recupero { get; set; }
        public bool rul_smaltimento { get; set; }
        public bool rul_trasporto { get; set; }
        public bool rul_intermediazione { get; set; }
        public DateTime? rul_data_iscrizione { get; set; }
        public DateTime? rul_data_cancellazione { get; set; }
        public string rul_user { get; set; }
        public DateTime? rul_created_at { get; set; }
        public DateTime? rul_last_update { get; set; }

        /// <summary>
        /// Passed to DbUtils.SqlRead on the plain, non-joined read, while the joined read passes
        /// null instead; the list holds no names.
        /// </summary>
        private static readonly List<string> ExcludeFields = new List<string>{
        };

        /// <summary>
        /// Selects every column of unita_locali with no filter; Search appends the WHERE clause on
        /// the key, so any text added here must keep that suffix valid.
        /// </summary>
        private static readonly string JoinQuery = @"
		SELECT unita_locali.*
		FROM admin.unita_locali
		";

        /// <summary>
        /// Hands the new instance to DbUtils.Initialize with false; the local variable exists
        /// because a ref argument cannot be this inside a class.
        /// </summary>
        public UnitaLocaliDb()
        {
            UnitaLocaliDb rul = this;
            DbUtils.Initialize(ref rul, false);
        }

        public static string GetJoinQuery()
        {
            return JoinQuery;
        }

        public static List<string> GetJoinExcludeFields()
        {
            return ExcludeFields;
        }

        /// <summary>
        /// Returns whether a row with the trimmed key exists and, when rul is not null, fills rul
        /// from it. rul is reset by DbUtils.Initialize before anything else, so on a miss it keeps
        /// its reset values. A blank or whitespace codice returns true without touching the
        /// database. Pass rul as null to test existence only. writeLock appends the lock clause
        /// only to the plain query; with joined set it is not added.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, string codice, ref UnitaLocaliDb rul, bool joined = false, bool writeLock = false)
        {
            // Se ho passato il parametro, lo inizializzo
            if (rul != null)
                DbUtils.Initialize(ref rul);

            // Controllo parametri
            if (string.IsNullOrWhiteSpace(codice))
                return true;

            // E' necessario aprire una connessione?
            if (cmd == null)
            {
                // With no command supplied, a connection is opened for this one lookup and
                // disposed by the using block, even if the query throws.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd2 = new OdbcCommand()
                    {
                        Connection = conn
                    };
                    // Recurses once with a non-null command, so the query-building path below is
                    // shared by both entry cases.
                    bool result = Search(ref cmd2, codice, ref rul, joined, writeLock);
                    conn.Close();
                    return result;
                }
            }


            // Assegno lo statement
            string strSQL;

            // Assegno lo statement
            if (!joined)
            {
                strSQL = "SELECT * FROM admin.unita_locali WHERE rul_num_iscr_sito = ?";
            }
            else
            {
                strSQL = GetJoinQuery() + " WHERE rul_num_iscr_sito = ?";
            }

            // Se si vuole il lock esclusivo sulla riga
            if (writeLock && !joined)
                strSQL += DbUtils.GetSearchLockString();

            // Adatto la query
            cmd.CommandText = DbUtils.QueryAdapt(strSQL);

            // Assegno i parametri
            cmd.Parameters.Clear();
            // The single placeholder is bound to the trimmed code, so " 123 " and "123" find the
            // same row. Clearing first drops parameters left on the shared command by earlier
            // statements.
            cmd.Parameters.Add(new OdbcParameter("@codice", OdbcType.VarChar) { Value = codice.Trim() });

            // Apro il recordset
            OdbcDataReader rd = cmd.ExecuteReader();
            // Taken before reading so the result is right even when rul is null and the loop never
            // reads. If several rows matched, each is copied in turn and the last one stays in
            // rul.
            bool found = rd.HasRows;

            // Leggo il record e se devo allineo il parametro di ritorno
            while (rul != null && rd.Read())
                DbUtils.SqlRead(ref rd, ref rul, joined ? null : ExcludeFields, false);

            // Chiudo il recordset ed ho finito
            rd.Close();

            // Restituisco il risultato
            return found;
        }

        /// <summary>
        /// Applies one DbMessage to admin.unita_locali. The order matters: existence and version
        /// check first, field validation second, SQL last, so a missing or stale row fails with
        /// DeletedErr or ModifiedErr before any statement changes data.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref UnitaLocaliDb rul, ref object obj, bool joined = false)
        {
            // Trim dei campi
            DbUtils.Trim(ref rul);

            // Se è un update, verifico che il dato esista ancora
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                UnitaLocaliDb dbOld = new UnitaLocaliDb();
                // Reads the current row through the join query into a separate object; if it is
                // gone the write stops with DeletedErr, and if its rul_last_update differs from
                // the caller's copy it stops with ModifiedErr.
                if (!Search(ref cmd, rul.rul_num_iscr_sito, ref dbOld, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

                // Controllo se è stato modificato
                if (dbOld.rul_last_update != rul.rul_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // update/insert controllo parametri
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                // Controlli di integrita'

                if (string.IsNullOrWhiteSpace(rul.rul_num_iscr_sito))
                    throw new RsaException(RsaException.CampoObbligatorioMsg, RsaException.CampoObbligatorioErr);

                // Both the key and the operator registration number must be non-blank for insert,
                // update and bulk insert; delete, clear and rewrite skip these checks.
                if (string.IsNullOrWhiteSpace(rul.rul_num_iscr_operatore))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + " (" + rul.rul_num_iscr_operatore + ") : desc", RsaException.CampoObbligatorioErr);


            }

            // Operazioni di scrittura diretta
            switch (msg)
            {
                // Bulk insert tries an INSERT and, only on a duplicate-key error, falls back to an
                // UPDATE on the same key, so one call serves both new and existing rows. Unlike
                // DB_INSERT it does not reload the object afterwards, and any other ODBC error is
                // rethrown unchanged.
                case DbMessage.DB_BULK_INS:
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref rul, "admin.unita_locali");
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
                                // The key parameter is added after SqlCommand has set the text, so
                                // it binds the placeholder in the trailing WHERE clause; a
                                // duplicate-key error here is reported as DuplicateErr with the
                                // key in the message.
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref rul, "admin.unita_locali", "WHERE rul_num_iscr_sito = ?");
                                cmd.Parameters.Add(new OdbcParameter("@numero", OdbcType.VarChar) { Value = rul.rul_num_iscr_sito });
                                cmd.ExecuteNonQuery();
                                break;
                            }
                            catch (OdbcException e2)
                            {
                                // Se ho un errore di chiave duplicata lo personalizzo
                                if (DbUtils.IsDupKeyErr(e2))
                                    throw new RsaException(RsaException.DuplicateMsg + " (" + rul.rul_num_iscr_sito + ")", RsaException.DuplicateErr);

                                //  Rilancio l'eccezione come prima
                                throw;
                            }
                        }
                    }
                // A plain insert turns a duplicate-key failure into DuplicateErr naming the key;
                // on success Reload replaces the object's fields with the stored row.
                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref rul, "admin.unita_locali");
                        cmd.ExecuteNonQuery();

                        // Rileggo l'elemento
                        Reload(ref cmd, ref rul, joined);
                        return;
                    }
                    catch (OdbcException e)
                    {
                        // Se ho un errore di chiave duplicata lo personalizzo
                        if (DbUtils.IsDupKeyErr(e))
                            throw new RsaException(RsaException.DuplicateMsg + " (" + rul.rul_num_iscr_sito + ")", RsaException.DuplicateErr);

                        //  Rilancio l'eccezione come prima
                        throw;
                    }

                // Update and rewrite share one UPDATE keyed on rul_num_iscr_sito, then reload, so
                // the object carries the stored rul_last_update that the next version check
                // compares.
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref rul, "admin.unita_locali", "WHERE rul_num_iscr_sito = ?");
                    cmd.Parameters.Add(new OdbcParameter("@numero", OdbcType.VarChar) { Value = rul.rul_num_iscr_sito });
                    cmd.ExecuteNonQuery();

                    // Rileggo l'elemento
                    Reload(ref cmd, ref rul, joined);
                    return;

                // Delete and clear both remove the single row by key, after the check above has
                // confirmed it still exists unchanged.
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:

                    //! Eliminazione
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.unita_locali WHERE rul_num_iscr_sito = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add(new OdbcParameter("@codice", OdbcType.VarChar) { Value = rul.rul_num_iscr_sito });
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Re-reads the row by the object's own key straight into that object, overwriting its
        /// fields; if Search reports no row, DeletedErr is raised.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref UnitaLocaliDb rul, bool joined)
        {
            // Rileggo il record
            if (!Search(ref cmd, rul.rul_num_iscr_sito, ref rul, joined))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
