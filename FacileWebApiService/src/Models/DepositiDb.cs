/*
 * Maps rows of admin.depositi to objects and reads, lock-checks and writes them over ODBC,
 * optionally with the related settings row in impo through DepImpoDb. Search and Check accept a
 * null command and then open their own connection. Write and Reload use the caller's command, so
 * several statements share one connection. Write rejects updates and deletes of rows that are gone
 * or changed since they were read, then runs a bulk upsert, an insert that bumps the key, an
 * update, or a delete guarded by reference counts. Inserts and updates end with Reload.
 */
using FacileWebApiService.Helpers;
using System.Collections.Generic;
using System.Data.Odbc;
using System;
namespace FacileWebApiService.Models
{
    /// <summary>
    /// Each public property is filled from, and written to, the column of the same name; impo is
    /// the exception and holds the joined settings row.
    /// </summary>
    public class DepositiDb
    {
        public int dep_codice { get; set; }
        public string dep_desc { get; set; }
        public string dep_tel1 { get; set; }
        public string dep_tel2 { get; set; }
        public int dep_dst { get; set; }
        public string dep_cod_ente { get; set; }
        public bool dep_solosma { get; set; }
        public bool dep_noweb { get; set; }
        public string dep_user { get; set; }
        public DateTime? dep_last_update { get; set; }
        public DateTime? dep_last_send_sez1 { get; set; }
        public bool dep_noexport { get; set; }
        public DateTime? dep_last_send_sez2 { get; set; }
        public DateTime? dep_last_send_sez3 { get; set; }
        public DateTime? dep_last_send_sez4 { get; set; }
        public bool dep_noweb_query { get; set; }
        public int dep_forn { get; set; }
        public string dep_registro { get; set; }
        public bool dep_escludi_da_inventario { get; set; }
        public bool dep_escludi_da_magazzino { get; set; }

        /// <summary>
        /// Filled only by a joined Search or Reload, or set by the caller before Write; Write
        /// stores it through DepImpoDb after the deposit row is saved.
        /// </summary>
        public DepImpoDb impo { get; set; }

        /// <summary>
        /// impo is an object rather than a column, so it is passed as the exclude list to both row
        /// reading and SQL generation.
        /// </summary>
        private static readonly List<string> ExcludeFields = new List<string> { "impo" };

        public DepositiDb()
        {
            // In a class, this cannot be passed by ref, so a local copy of the reference is handed
            // to DbUtils.Initialize instead.
            DepositiDb self = this;
            DbUtils.Initialize(ref self);
        }

        /// <summary>
        /// Returns the shared list itself, not a copy, so anything a caller adds to it also changes
        /// what every later Search and Write here skips.
        /// </summary>
        public static List<string> GetJoinExcludeFields()
        {
            return ExcludeFields;
        }

        /// <summary>
        /// Returns whether a row with the given code exists; when dep is not null, the row is also
        /// copied into it. A code of 0 returns true without any query, leaving dep only
        /// initialized. For example, Search(ref nullCmd, 12, ref d) opens a connection, runs the
        /// query for 12 and returns false if no row matches.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref DepositiDb dep, bool joined = false, bool writeLock = false)
        {
            // dep is reset before the query, so if no row is found the caller still gets a freshly
            // initialized object rather than stale values.
            if (dep != null)
                DbUtils.Initialize(ref dep);
            if (codice == 0)
                return true;
            // With no command supplied, a private connection is opened for this one lookup and the
            // method recurses with a command bound to it; the using block disposes the connection
            // even if the query throws.
            if (cmd == null)
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand _cmd = new OdbcCommand { Connection = conn};
                    bool found = Search(ref _cmd, codice, ref dep, joined, writeLock);
                    conn.Close();
                    return found;
                }
            }
            string sqlCmd = "SELECT * FROM admin.depositi WHERE dep_codice = ?";
            // writeLock appends DbUtils.GetSearchLockString() to the query; Write uses it so the
            // row it compares against stays locked until its own statement completes.
            if (writeLock)
                sqlCmd += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sqlCmd, 1L, 0L);
            cmd.Parameters.Clear();
            // ODBC binds ? markers by position, so the parameter name only labels the value;
            // clearing first drops parameters left by earlier statements on a shared command.
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            OdbcDataReader reader = cmd.ExecuteReader();
            // HasRows is read before the loop, so the result is correct even when dep is null and
            // no row is actually read.
            bool hasRows = reader.HasRows;
            while (dep != null && reader.Read())
            {
                DbUtils.SqlRead(ref reader, ref dep, ExcludeFields);
            }
            // The reader is closed before the joined lookup because the same command is reused for
            // it.
            reader.Close();
            if (joined && dep != null)
            {
                // The settings object gets the deposit's code even when DepImpoDb.Search finds
                // nothing, so impo is always attached on a joined read and carries the right key
                // for a later write.
                DepImpoDb dep_impo_joined = new DepImpoDb();
                DepImpoDb.Search(ref cmd, dep.dep_codice, ref dep_impo_joined);
                dep_impo_joined.dim_codice = dep.dep_codice;
                dep.impo = dep_impo_joined;
            }
            return hasRows;
        }

        /// <summary>
        /// Checks existence with the lock given by type and reads no fields; like Search, a code of
        /// 0 returns true and a null command makes it open and close its own connection.
        /// </summary>
        public static bool Check(ref OdbcCommand cmd, int codice, LockType type)
        {
            if (codice == 0)
                return true;
            if (cmd == null)
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand _cmd = new OdbcCommand { Connection = conn };
                    bool found = Check(ref _cmd, codice, type);
                    conn.Close();
                    return found;
                }
            }
            string sqlCmd = "SELECT * FROM admin.depositi WHERE dep_codice = ?" + DbUtils.GetLockString(type);
            cmd.CommandText = DbUtils.QueryAdapt(sqlCmd, 1L, 0L);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            OdbcDataReader reader = cmd.ExecuteReader();
            bool hasRows = reader.HasRows;
            reader.Close();
            return hasRows;
        }

        /// <summary>
        /// Writes dep according to msg, on the caller's command and connection. Errors are reported
        /// as RsaException for missing, modified, incomplete, duplicate or still-referenced
        /// deposits; other ODBC errors propagate. obj is only passed through to DepImpoDb.Write.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref DepositiDb dep, ref object obj, bool joined = false)
        {
            // Trimming happens before the description check, so a description of only spaces is
            // rejected as missing.
            DbUtils.Trim(ref dep);
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR ||
                msg == DbMessage.DB_REWRITE)
            {
                // The stored row is read into a separate object under a write lock, so the
                // caller's values are not overwritten by the comparison read.
                DepositiDb _dep = new DepositiDb();
                if (!Search(ref cmd, dep.dep_codice, ref _dep, false, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                // Optimistic concurrency: if the caller read the row with one dep_last_update and
                // the stored row now has a different one, another write happened in between and
                // this one is refused. A null on both sides counts as equal.
                if (_dep.dep_last_update != dep.dep_last_update)
                    // potrebbe essere stato modificato da qualcun'altro tra
                    // la lettura iniziale e la scrittura finale
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }
            // Only adds, updates and bulk inserts need a description; rewrites, clears and deletes
            // skip this check.
            if ((msg == DbMessage.DB_ADD || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS) &&
                 string.IsNullOrWhiteSpace(dep.dep_desc))
                throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({dep.dep_codice}) : desc", RsaException.CampoObbligatorioErr);
            switch (msg)
            {
                //  SCRITTURA BULK SENZA CONTROLLI
                case DbMessage _ when msg == DbMessage.DB_BULK_INS:
                    {
                        try
                        {
                            // Bulk mode tries a plain insert first and, on a duplicate key, turns
                            // the same record into an update, an upsert with no concurrency check,
                            // no reload and no write of impo.
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref dep, "admin.depositi", null, GetJoinExcludeFields());
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException exc)
                        {
                            if (DbUtils.IsDupKeyErr(exc))
                            {
                                try
                                {
                                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref dep, "admin.depositi", "WHERE dep_codice = ?", GetJoinExcludeFields());
                                    // Added after SqlCommand builds the statement, so it binds to
                                    // the last ? marker, the one in the WHERE clause.
                                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = dep.dep_codice;
                                    cmd.ExecuteNonQuery();
                                }
                                catch (OdbcException exc1)
                                {
                                    // A duplicate-key error on the update itself, likely from
                                    // another unique column, becomes a DuplicateErr naming the
                                    // code; any other ODBC error is rethrown.
                                    if (DbUtils.IsDupKeyErr(exc1))
                                        throw new RsaException(RsaException.DuplicateMsg + $" ({dep.dep_codice})", RsaException.DuplicateErr);
                                    throw;
                                }
                            }
                            else throw;
                        }
                        return;
                    }
                // INSERIMENTO CON AUTO-INCREMENTO IN CASO DI DUPLICATE
                // E EVENTUALE RELOAD
                case DbMessage.DB_INSERT:
                    {
                        // On a duplicate key the code is incremented and the insert retried until
                        // it succeeds or another error occurs. For example, with codes 5 and 6
                        // taken, an insert with code 5 fails twice and is stored as 7, and
                        // dep.dep_codice is left at 7 for the caller.
                        while (true)
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref dep, "admin.depositi", null, GetJoinExcludeFields());
                                cmd.ExecuteNonQuery();
                                // The reload refreshes dep_last_update and the other stored
                                // values, so a later update on the same object passes the
                                // concurrency check in Write instead of failing as modified.
                                // A joined reload attaches the stored settings: the caller's are
                                // kept to be written below.
                                DepImpoDb impo_sent = dep.impo;
                                Reload(ref cmd, ref dep, joined);  // reload necessario per il prossimo update
                                // A joined Reload replaces impo with the stored settings, so the
                                // caller's object saved just before is put back and written below.
                                dep.impo = impo_sent;
                                if (dep.impo != null)
                                {
                                    DepImpoDb impo_joined = null;
                                    dep.impo.dim_codice = dep.dep_codice;
                                    // Only the found result is used: a missing settings row is
                                    // added, an existing one is rewritten with the caller's
                                    // values.
                                    if (!DepImpoDb.Search(ref cmd, dep.dep_codice, ref impo_joined))
                                    {
                                        impo_joined = dep.impo;
                                        // Writing through a local lets DepImpoDb.Write update it
                                        // by ref, and the result is then attached back to dep.
                                        DepImpoDb.Write(ref cmd, DbMessage.DB_ADD, ref impo_joined, ref obj);
                                        dep.impo = impo_joined;
                                    }
                                    else
                                    {
                                        impo_joined = dep.impo;
                                        DepImpoDb.Write(ref cmd, DbMessage.DB_REWRITE, ref impo_joined, ref obj);
                                        dep.impo = impo_joined;
                                    }
                                }
                                break;
                            }
                            catch (OdbcException exc)
                            {
                                if (DbUtils.IsDupKeyErr(exc))
                                {
                                    dep.dep_codice++;
                                    continue;
                                }
                                throw;
                            }
                        }
                        break;
                    }
                // UPDATE
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    {
                        // DB_REWRITE has passed the same deletion and timestamp checks as an
                        // update but not the description check; both run the same UPDATE keyed by
                        // dep_codice.
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref dep, "admin.depositi", "WHERE dep_codice = ?", GetJoinExcludeFields());
                        cmd.Parameters.Add("@numero", OdbcType.Int).Value = dep.dep_codice;
                        cmd.ExecuteNonQuery();
                        DepImpoDb impo_sent = dep.impo;
                        // Reloading gives dep the stored dep_last_update, which the next update
                        // through Write compares against, so a second update from the same object
                        // is not refused as modified.
                        Reload(ref cmd, ref dep, joined);  // reload necessario per il prossimo update
                        dep.impo = impo_sent;
                        // A null impo leaves any stored settings row untouched.
                        if (dep.impo != null)
                        {
                            DepImpoDb impo_joined = null;
                            dep.impo.dim_codice = dep.dep_codice;
                            if (!DepImpoDb.Search(ref cmd, dep.dep_codice, ref impo_joined))
                            {
                                impo_joined = dep.impo;
                                DepImpoDb.Write(ref cmd, DbMessage.DB_ADD, ref impo_joined, ref obj);
                                dep.impo = impo_joined;
                            }
                            else
                            {
                                impo_joined = dep.impo;
                                DepImpoDb.Write(ref cmd, DbMessage.DB_REWRITE, ref impo_joined, ref obj);
                                dep.impo = impo_joined;
                            }
                        }
                        return;
                    }
                // DELETE
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    {
                        // A deposit still referenced by any of the thirteen tables checked below
                        // cannot be deleted: the first count above zero throws CancelErr before
                        // anything has been removed.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.contrcli WHERE ccl_dep = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.caumaga1 WHERE cau_dep = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatrow2 WHERE rig_dep = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.movimen2 WHERE mov_dep = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.promote1 WHERE prt_dep = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.promorow WHERE prm_dep = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.movdis WHERE mdi_dep = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artcount WHERE aco_dep = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artubica WHERE ubi_dep = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.invelett WHERE inv_dep = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.produzio WHERE apr_dep = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.calcscor WHERE scm_dep = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.testate1 WHERE tes_coddep = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);


                        // Only after every reference check passes are the dependent rows removed,
                        // assortim rows first and then settings in depimpo, and last the deposit
                        // row itself, so child rows never outlive their parent.
                        cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.assortim WHERE ass_dep = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.depimpo WHERE dim_codice = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("codice", OdbcType.Int).Value = dep.dep_codice;
                        cmd.ExecuteNonQuery();
                        cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.depositi WHERE dep_codice = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = dep.dep_codice;
                        cmd.ExecuteNonQuery();
                        break;
                    }
            }

        }

        /// <summary>
        /// Re-reads dep in place by its own code, optionally with its settings; if the row is no
        /// longer there, a DeletedErr is thrown.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref DepositiDb dep, bool joined)
        {
            if (!Search(ref cmd, dep.dep_codice, ref dep, joined))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
