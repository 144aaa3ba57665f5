/*
 * Maps rows of admin.sezioni to SezioniDb objects over ODBC and runs lookups, existence checks,
 * listing and writes on them. Each static method takes an OdbcCommand by ref. Search, Check and
 * LoadSezArray open a short-lived connection of their own when that command is null, while Write
 * uses the command it is given. Before an update, rewrite, delete or clear, Write locks and
 * re-reads the stored row through Search and compares sez_last_update. It then runs the statement
 * and, after inserts and updates, calls Reload, which goes back through Search to refresh the
 * caller's object. All statements share one command, so each step resets CommandText and
 * parameters before it runs.
 */
namespace FacileWebApiService.Models
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Odbc;
    using FacileWebapi = FacileWebApiService.Helpers;

    /// <summary>
    /// Holds one row of admin.sezioni; Search fills it through SqlRead, and Write passes it to
    /// SqlCommand to build the insert and update statements.
    /// </summary>
    public class SezioniDb
    {
        /// <summary>
        /// Key of the row: queries, the insert retry and the delete reference checks all select by
        /// this value, and Search and Check treat 0 as nothing to look up.
        /// </summary>
        public int      sez_codice { get; set; }
        public string   sez_desc { get; set; }
        public string   sez_user { get; set; }
        /// <summary>
        /// Concurrency value: Write rejects an update, rewrite, delete or clear when this differs
        /// from the stored one, so callers must keep the value read by Search or Reload.
        /// </summary>
        public DateTime? sez_last_update { get; set; }
        public bool     sez_esc_liq_iva { get; set; }
        public bool     sez_esc_ventilazione { get; set; }
        public bool     sez_esc_stcontab { get; set; }
        public bool     sez_esc_spesometro { get; set; }

        public SezioniDb()
        {
            // A class instance cannot pass this by ref, so a local copy of the reference is
            // passed; Initialize still works on the same object.
            SezioniDb sez = this;
            FacileWebapi.DbUtils.Initialize<SezioniDb>(ref sez);
        }

        public static string GetTableDescription()
        {
            // Fixed label for the table, independent of any row.
            return "Sezioni";
        }

        /// <summary>
        /// Looks up one row by code and copies it into sez when sez is not null, returning whether
        /// a row was found. With writeLock, the SELECT gets the suffix from GetSearchLockString.
        /// Code 0 returns true without any query, leaving sez as Initialize set it.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref SezioniDb sez, bool writeLock = false)
        {
            // define default return value
            bool trovato = false;

            // initialize struct
            if (sez != null) { FacileWebapi.DbUtils.Initialize<SezioniDb>(ref sez); }

            // early exit conditions
            if (codice == 0) { return true; }

            // if the pointer is null, we open and close the connection
            if (cmd == null)
            {
                // With no command, a connection is opened just for this lookup and the search
                // recurses with a command bound to it; the using block disposes the connection
                // even if the query throws.
                using (OdbcConnection cn = new OdbcConnection(FacileWebapi.DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand _cmd = new OdbcCommand() { Connection = cn };
                    bool rc = SezioniDb.Search(ref _cmd, codice, ref sez, writeLock);
                    cn.Close();
                    return rc;
                }
            }

            // prepare the SQL statement
            string sSQL = "SELECT * FROM admin.sezioni WHERE sez_codice = ?";
            // The lock suffix goes after the WHERE clause, before the whole text is passed through
            // QueryAdapt.
            if (writeLock) { sSQL += FacileWebapi.DbUtils.GetSearchLockString(); }
            cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt(sSQL);
            cmd.Parameters.Clear();
            // ODBC binds ? markers by position, so the name is only a label; Clear first drops
            // parameters left on the shared command by an earlier statement.
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

            // execute the SQL statement
            OdbcDataReader r = cmd.ExecuteReader();
            // If several rows matched, each is read in turn and the last one stays in sez; with
            // sez null the loop only sets the found flag.
            while (r.Read())
            {
                if (sez != null) { FacileWebapi.DbUtils.SqlRead<SezioniDb>(ref r, ref sez); }
                trovato = true;
            }
            r.Close();

            // return found flag
            return trovato;
        }

        /// <summary>
        /// Reports whether a row with the code exists, adding the lock clause that GetLockString
        /// returns for type, without reading any column into an object. Code 0 counts as present
        /// without a query.
        /// </summary>
        public static bool Check(ref OdbcCommand cmd, int codice, FacileWebapi.LockType type)
        {
            // early exit conditions
            if (codice == 0) { return true; }

            // if the pointer is null, we open and close the connection
            if (cmd == null)
            {
                // Same pattern as Search: a temporary connection and a recursive call that takes
                // the command branch.
                using (OdbcConnection cn = new OdbcConnection(FacileWebapi.DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand _cmd = new OdbcCommand() { Connection = cn };
                    bool rc2 = SezioniDb.Check(ref _cmd, codice, type);
                    cn.Close();
                    return rc2;
                }
            }

            // prepare lock string
            string lockStr = FacileWebapi.DbUtils.GetLockString(type);

            // prepare the SQL statement
            string sSQL =
                "SELECT sez_codice " +
                "FROM admin.sezioni " +
                $"WHERE sez_codice = ?{lockStr}";

            cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt(sSQL);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

            // execute the SQL statement
            OdbcDataReader r = cmd.ExecuteReader();
            // HasRows is read before Close, so the result needs no Read call.
            bool rc = r.HasRows;
            r.Close();
            return rc;
        }

        /// <summary>
        /// Fills sezArr with every code in ascending order, replacing its previous content; with a
        /// null command it opens its own connection and recurses.
        /// </summary>
        public static void LoadSezArray(ref OdbcCommand cmd, ref List<int> sezArr)
        {
            // early exit condition
            if (cmd == null)
            {
                using (OdbcConnection cn = new OdbcConnection(FacileWebapi.DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    // The recursive call below takes the branch that has a command.
                    OdbcCommand _cmd = new OdbcCommand() { Connection = cn };
                    LoadSezArray(ref _cmd, ref sezArr);
                }
                return;
            }

            // clear destination array
            sezArr.Clear();

            // prepare the SQL statement
            string sSQL =
                "SELECT sez_codice " +
                "FROM admin.sezioni " +
                $"ORDER BY sez_codice";

            cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt(sSQL);
            cmd.Parameters.Clear();

            // execute the SQL statement
            OdbcDataReader r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Codes are appended in the order ORDER BY returns them, e.g. stored codes 3, 1, 2
                // give the list [1, 2, 3].
                int codice = r.GetInt32(r.GetOrdinal("sez_codice"));
                sezArr.Add(codice);
            }
            r.Close();
        }

        /// <summary>
        /// Carries out msg on admin.sezioni for sez. It checks the stored row and the required
        /// fields, then inserts, updates or deletes. String members are trimmed first, so the
        /// checks and the SQL see the trimmed values. A message matching no case below only goes
        /// through whichever checks list it and writes nothing.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, FacileWebapi.DbMessage msg, ref SezioniDb sez, ref object obj, bool joined = false)
        {
            // trim string members
            FacileWebapi.DbUtils.Trim<SezioniDb>(ref sez);

            // verifica esista lo stesso record per UPDATE o DELETE
            if (msg == FacileWebapi.DbMessage.DB_UPDATE
                || msg == FacileWebapi.DbMessage.DB_DELETE
                || msg == FacileWebapi.DbMessage.DB_CLEAR
                || msg == FacileWebapi.DbMessage.DB_REWRITE)
            {
                SezioniDb recOrig = new SezioniDb();
                // Search runs on the same command with writeLock set and overwrites its
                // CommandText and parameters, so every later step sets them again. A missing row
                // means it was deleted since the caller read it.
                if (!SezioniDb.Search(ref cmd, sez.sez_codice, ref recOrig, true))
                {
                    throw new FacileWebapi.RsaException(FacileWebapi.RsaException.DeletedMsg, FacileWebapi.RsaException.DeletedErr);
                }
                // DateTime? values are equal only when both are null or both hold the same value,
                // so a null here against a stored time, or two different times, counts as a change
                // made elsewhere.
                if (recOrig.sez_last_update != sez.sez_last_update)
                {
                    throw new FacileWebapi.RsaException(FacileWebapi.RsaException.ModifiedMsg, FacileWebapi.RsaException.ModifiedErr);
                }
            }

            // verifica errori comuni
            if (msg == FacileWebapi.DbMessage.DB_INSERT
                || msg == FacileWebapi.DbMessage.DB_UPDATE
                || msg == FacileWebapi.DbMessage.DB_BULK_INS)
            {
                // Whitespace-only descriptions are rejected too; DB_REWRITE is not in this list,
                // so a rewrite skips this check.
                if (string.IsNullOrWhiteSpace(sez.sez_desc))
                {
                    throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CampoObbligatorioMsg + $" ({sez.sez_codice}) : desc", FacileWebapi.RsaException.CampoObbligatorioErr);
                }
            }

            switch (msg)
            {
                // Bulk insert acts as an upsert: it tries INSERT and, on a duplicate key, updates
                // the existing row with the same code instead. Unlike DB_INSERT, the code is never
                // changed and sez is not reloaded.
                case FacileWebapi.DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = FacileWebapi.DbUtils.SqlCommand<SezioniDb>(ref cmd, FacileWebapi.DbMessage.DB_INSERT, ref sez, table: "admin.sezioni");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        // Only a duplicate-key error leads to the update attempt; other ODBC
                        // failures propagate unchanged.
                        if (FacileWebapi.DbUtils.IsDupKeyErr(e))
                        {
                            try
                            {
                                cmd.CommandText = FacileWebapi.DbUtils.SqlCommand<SezioniDb>(ref cmd, FacileWebapi.DbMessage.DB_UPDATE, ref sez, table: "admin.sezioni", where: "WHERE sez_codice = ?");
                                // Added after SqlCommand has prepared the command, so it binds by
                                // position to the ? in the WHERE clause.
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = sez.sez_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException e1)
                            {
                                // A duplicate key on the update as well is reported as
                                // DuplicateErr with the code; any other ODBC error is rethrown.
                                if (FacileWebapi.DbUtils.IsDupKeyErr(e1))
                                {
                                    throw new FacileWebapi.RsaException(FacileWebapi.RsaException.DuplicateMsg + $" ({sez.sez_codice})", FacileWebapi.RsaException.DuplicateErr);
                                }
                                throw;
                            }
                        }
                        else {
                            throw;
                        }
                    }
                    break;

                // Insert retries with the next code on a duplicate key.
                // For example, code 5 is tried, then 6, until an insert succeeds. The final code
                // is returned in sez through Reload.
                case FacileWebapi.DbMessage.DB_INSERT:
                    // Reload sits inside the try, so a successful insert is read back before
                    // break; a duplicate insert never reaches it and loops to rebuild the
                    // statement.
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = FacileWebapi.DbUtils.SqlCommand<SezioniDb>(ref cmd, FacileWebapi.DbMessage.DB_INSERT, ref sez, table: "admin.sezioni");
                            cmd.ExecuteNonQuery();
                            SezioniDb.Reload(ref cmd, ref sez);
                        }
                        catch (OdbcException e)
                        {
                            // Any other failure is rethrown unchanged.
                            if (FacileWebapi.DbUtils.IsDupKeyErr(e))
                            {
                                // Only the code changes; the other fields stay as they were, and
                                // SqlCommand is called again with the updated sez on the next
                                // pass.
                                ++sez.sez_codice;
                                continue;
                            }
                            throw;
                        }
                        break;
                    }
                    break;

                case FacileWebapi.DbMessage.DB_UPDATE:
                case FacileWebapi.DbMessage.DB_REWRITE:
                    // Update and rewrite run the same UPDATE, and both have already passed the
                    // existence and sez_last_update checks above.
                    cmd.CommandText = FacileWebapi.DbUtils.SqlCommand<SezioniDb>(ref cmd, FacileWebapi.DbMessage.DB_UPDATE, ref sez, table: "admin.sezioni", where: "WHERE sez_codice = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = sez.sez_codice;
                    cmd.ExecuteNonQuery();
                    // Reloading puts the stored values back into sez, so a later Write compares
                    // against the sez_last_update now in the table.
                    SezioniDb.Reload(ref cmd, ref sez);
                    break;

                case FacileWebapi.DbMessage.DB_DELETE:
                // Delete and clear share this path. Each query counts rows in another table that
                // use the code, and the first nonzero count aborts with CancelErr before anything
                // is deleted.
                case FacileWebapi.DbMessage.DB_CLEAR:
                    // verifica non sia referenziato in altre tabelle

                    // Prima Nota Testate
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.pnota1 WHERE pno_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    // Convert.ToInt64 accepts whichever numeric type the driver returns for
                    // COUNT(*).
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }

                    // Scadenze
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.scadenze WHERE sca_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }

                    // Fatture
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatture2 WHERE fat_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }
                
                    // Causali Contabili
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.caucont1 WHERE cac_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }
                
                    // Scadenze Partitarie
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.scapaghe WHERE dsp_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }
                
                    // Testate Corrispettivi Iva
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.totiva2 WHERE tiv_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }
                
                    // Testate Corrispettivi
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.totconti WHERE tco_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }
                
                    // Testate Documenti
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.testate1 WHERE tes_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }
                
                    // Movimenti Magazzino
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.movimen2 WHERE mov_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }
                
                    // Storico Movimenti Magazzino
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.storico1 WHERE mov_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }
                
                    // Inventari
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artcount WHERE aco_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }
                
                    // Same reference check, here against admin.scontri1.
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.scontri1 WHERE sco_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }
                
                    // Testate Corrispettivi Emesse
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.pnotacor WHERE cor_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }
                
                    // Testate Corrispettivi Incassate
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.pnotacoi WHERE coi_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }
                
                    // Testate FE Ricevute
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.invelett WHERE inv_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }
                
                    // Azioni Automatiche produzione
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.produzio WHERE apr_sez = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new FacileWebapi.RsaException(FacileWebapi.RsaException.CancelMsg, FacileWebapi.RsaException.CancelErr);
                    }
                    
                    // DELETE
                    cmd.CommandText = FacileWebapi.DbUtils.QueryAdapt("DELETE FROM admin.sezioni WHERE sez_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = sez.sez_codice;
                    // No Reload follows a delete, so sez keeps the values it had.
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Re-reads sez by its own code through Search on the given command, and raises DeletedErr
        /// if the row is gone. Search initializes sez before reading, so after a failure the
        /// caller's fields have already been reset.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref SezioniDb sez)
        {
            if (!SezioniDb.Search(ref cmd, sez.sez_codice, ref sez))
            {
                throw new FacileWebapi.RsaException(FacileWebapi.RsaException.DeletedMsg, FacileWebapi.RsaException.DeletedErr);
            }
        }
    }
}
