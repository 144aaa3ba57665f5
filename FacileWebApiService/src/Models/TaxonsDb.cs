/*
 * Reads and writes rows of admin.taxons, a tree of taxons that hangs under the rows of
 * admin.taxonomies, over a shared OdbcCommand. Write is the entry point: it checks last-update
 * stamps and parents, then inserts, bulk-loads, updates, adds whole subtrees or deletes, and
 * renumbers sibling positions. Search loads one row by code and Reload re-reads the row after a
 * write. AddTaxons walks an in-memory tree through txn_sons, inserting each node under a fresh
 * code and repointing its children to the new codes. All steps after the first reuse the caller's
 * command, so they run on one connection.
 */
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// One taxon row; a node with both txn_tax_cod and txn_parent_cod at zero stands for a taxonomy
    /// root instead of a stored taxon.
    /// </summary>
    public class TaxonsDb
    {
        /// <summary>
        /// Children of this node for tree copies; a field rather than a column, so ExcludeFields
        /// keeps it out of reads and generated SQL.
        /// </summary>
        public IList<TaxonsDb> txn_sons;
        /// <summary>
        /// Member names that DbUtils.SqlRead and DbUtils.SqlCommand must skip when mapping columns
        /// to this class.
        /// </summary>
        private static readonly List<string> ExcludeFields = new List<string>() { "txn_sons" };
        public int txn_codice { get; set; }
        public string txn_desc { get; set; }
        public DateTime? txn_last_update { get; set; }
        public int txn_tax_cod { get; set; }
        public int txn_parent_cod { get; set; }
        public string txn_user { get; set; }
        public int txn_codice_alt { get; set; }
        public int txn_cod_alt_par { get; set; }
        public bool txn_disabled { get; set; }
        public int txn_web_id { get; set; }
        public DateTime? txn_last_web_update { get; set; }
        public int txn_position { get; set; }
        public short txn_moltep_min { get; set; }
        public short txn_moltep_max { get; set; }
        public bool txn_esclusivo { get; set; }

        public TaxonsDb()
        {
            // A class's this cannot be passed by ref, so a local copy of the reference is handed
            // to Initialize.
            TaxonsDb self = this;
            DbUtils.Initialize(ref self);
            // Set after Initialize so a new object always starts with an empty, non-null child
            // list.
            txn_sons = new List<TaxonsDb>();
        }

        public static string GetTableDescription()
        {
            return "Taxons";
        }

        public static List<string> GetJoinExcludeFields()
        {
            return ExcludeFields;
        }

        /// <summary>
        /// Returns whether a row with code codice exists and, when txn is not null, fills txn from
        /// it; with writeLock the select also takes a lock so the row can be changed safely
        /// afterwards.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref TaxonsDb txn, bool writeLock = false)
        {
            bool ret;
            string strCmd;
            OdbcDataReader dtr;

            // txn is reset first, so a miss leaves it in its initialized state rather than holding
            // stale data.
            if (txn != null)
                DbUtils.Initialize(ref txn);

            // Code zero means "no row" and counts as found without a query; callers use this for a
            // missing parent.
            if( codice == 0 )
                return true;

            // With no command, a private connection is opened just for this lookup; the caller's
            // cmd stays null because the recursion gets the local comm.
            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var comm = new OdbcCommand { Connection = conn };
                    ret = Search(ref comm, codice, ref txn, writeLock);
                    conn.Close();
                    return ret;
                }
            }

            strCmd = "SELECT * FROM admin.taxons WHERE txn_codice = ?";

            if( writeLock )
                strCmd += DbUtils.GetSearchLockString();

            cmd.CommandText = DbUtils.QueryAdapt(strCmd, 1);
            // The command is shared with other queries, so earlier parameters are dropped before
            // the single code parameter is bound.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            dtr = cmd.ExecuteReader();
            // Existence is taken from HasRows before reading, so the result holds even when txn is
            // null and no row is read.
            ret = dtr.HasRows;
            // Only the last row read stays in txn; with a code key at most one row is expected.
            while (txn != null && dtr.Read())
            {
                DbUtils.SqlRead(ref dtr, ref txn, ExcludeFields);
            }

            dtr.Close();
            return ret;
        }

        /// <summary>
        /// Inserts txn and, recursively, every node in txn_sons under newly allocated codes,
        /// changing the objects in place. For example, copying taxonomy 5 (max taxonomy code 7)
        /// with son 20 and grandson 21 (max taxon code 40) gives taxonomy 8 "desc (Copia)", son 41
        /// with taxonomy 8, and grandson 42 under parent 41.
        /// </summary>
        private static void AddTaxons(ref OdbcCommand cmd, ref TaxonsDb txn, bool joined)
        {
            // A root node is stored as a new row in admin.taxonomies, not in admin.taxons.
            if (txn.txn_tax_cod == 0 && txn.txn_parent_cod == 0)
            {
                TaxonomiesDb tax = new TaxonomiesDb();
                // The old code is kept so the children that point to it can be repointed after the
                // new code is assigned.
                int old_codice = txn.txn_codice;

                cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(tax_codice),0) FROM admin.taxonomies");
                // The new code starts at the current maximum plus one; with an empty table
                // COALESCE gives 0 and the first code is 1.
                tax.tax_codice = (int) Convert.ToInt64(cmd.ExecuteScalar()) + 1;
                // A nonzero old code means an existing taxonomy is being copied, so the copy's
                // description is marked; a brand-new one keeps its text.
                tax.tax_desc = old_codice != 0 ? txn.txn_desc + " (Copia)" : txn.txn_desc;
                tax.tax_position = 0;
                // On a duplicate key, for instance when another writer took the same code, the
                // code is raised by one and the insert retried; any other error is rethrown.
                for (;;)
                {
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tax, "admin.taxonomies");
                        cmd.ExecuteNonQuery();
                        // Re-reads the new taxonomy so the fields copied into txn below are the
                        // stored ones.
                        TaxonomiesDb.Reload(ref cmd, ref tax, joined);
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                        {
                            tax.tax_codice++;
                            continue;
                        }
                        throw;
                    }
                    break;
                }

                // The root node is rewritten to mirror the stored taxonomy, so the caller gets the
                // new code back and Write can treat it as a root.
                txn.txn_codice = tax.tax_codice;
                txn.txn_desc = tax.tax_desc;
                txn.txn_last_update = tax.tax_last_update;
                txn.txn_tax_cod = 0;
                txn.txn_parent_cod = 0;
                txn.txn_user = tax.tax_user;
                txn.txn_codice_alt = tax.tax_cod_alt;
                txn.txn_cod_alt_par = 0;
                txn.txn_disabled = tax.tax_disabled;
                txn.txn_web_id = tax.tax_web_id;
                txn.txn_last_web_update = tax.tax_last_web_update;
                txn.txn_moltep_max = 9999;

                if (txn.txn_sons != null)
                {
                    foreach (TaxonsDb t in txn.txn_sons)
                    {
                        TaxonsDb txn1 = t;
                        // Only sons that pointed at the old taxonomy code move to the new one
                        // before they are inserted in turn.
                        if(txn1.txn_tax_cod == old_codice)
                            txn1.txn_tax_cod = tax.tax_codice;
                        AddTaxons(ref cmd, ref txn1, joined);
                    }
                }

            }
            else
            {
                // Kept so the children below whose parent was this node can be pointed at the new
                // code.
                int old_codice = txn.txn_codice;

                cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(txn_codice),0) FROM admin.taxons");
                // Same scheme as for taxonomies: maximum taxon code plus one, with duplicate keys
                // handled by the retry loop below.
                txn.txn_codice = (int)Convert.ToInt64(cmd.ExecuteScalar()) + 1;

                // The copy gets no web id and no alternate codes, goes to position 0, and has its
                // upper multiplicity reset to 9999.
                txn.txn_web_id = 0;
                txn.txn_codice_alt = 0;
                txn.txn_cod_alt_par = 0;

                txn.txn_position = 0;
                txn.txn_moltep_max = 9999;

                TaxonsDb txnpar = new TaxonsDb();
                // The parent must exist; parent code 0 passes because Search treats it as found.
                if (!Search(ref cmd, txn.txn_parent_cod, ref txnpar))
                    throw new RsaException(RsaException.TaxonsMsg + $"({txn.txn_codice})", RsaException.TaxonsErr);
                // A child takes its taxonomy from its parent, which carries the new taxonomy code
                // once the parent has been copied.
                if (txnpar.txn_codice != 0)
                    txn.txn_tax_cod = txnpar.txn_tax_cod;

                TaxonomiesDb tax = null;
                // A taxon without an existing taxonomy cannot be stored, so the copy stops with an
                // error.
                if (txn.txn_tax_cod == 0 || !TaxonomiesDb.Search(ref cmd, txn.txn_tax_cod, ref tax))
                    throw new RsaException(RsaException.TassonomiaMsg + $"({txn.txn_codice})", RsaException.TassonomiaErr);

                for (;;)
                {
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref txn, "admin.taxons");
                        cmd.ExecuteNonQuery();
                        // Re-reading after the insert gives txn its stored values, including the
                        // new code that the children are repointed to.
                        Reload(ref cmd, ref txn, joined);
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                        {
                            txn.txn_codice++;
                            continue;
                        }
                        throw;
                    }
                    break;
                }

                if (txn.txn_sons != null)
                {
                    foreach (TaxonsDb t in txn.txn_sons)
                    {
                        TaxonsDb tx = t;
                        // Children whose parent was the old code now point at the new row; their
                        // taxonomy is inherited from it during the recursive call.
                        if(tx.txn_parent_cod == old_codice)
                            tx.txn_parent_cod = txn.txn_codice;
                        AddTaxons(ref cmd, ref tx, joined);
                    }
                }
            }
        }

        /// <summary>
        /// Carries out msg for txn on cmd's connection: update, rewrite, delete and clear first
        /// check that the row exists and that it has not changed since txn was read.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref TaxonsDb txn, ref object obj, bool joined = false)
        {
            // Values are trimmed before any check or SQL uses them.
            DbUtils.Trim(ref txn);

            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                TaxonsDb txn_orig = new TaxonsDb();
                if (!Search(ref cmd, txn.txn_codice, ref txn_orig))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                // Optimistic concurrency: if the stored txn_last_update differs from the caller's
                // copy, another write came in between and the operation is refused.
                if (txn_orig.txn_last_update != txn.txn_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            switch (msg)
            {
                case DbMessage.DB_ADD:
                case DbMessage.DB_INSERT:
                case DbMessage.DB_UPDATE:
                    // Only DB_ADD may create a root, which has neither a taxonomy nor a parent;
                    // insert and update need at least one of them.
                    if( msg != DbMessage.DB_ADD && txn.txn_tax_cod == 0 && txn.txn_parent_cod == 0)
                        throw new RsaException(RsaException.TaxonsParentMsg + $"({txn.txn_codice})", RsaException.TaxonsParentErr);

                    TaxonsDb txnpar = new TaxonsDb();

                    if (!Search(ref cmd, txn.txn_parent_cod, ref txnpar))
                        throw new RsaException(RsaException.TaxonsMsg + $"({txn.txn_codice})", RsaException.TaxonsErr);
                    // A taxon always takes the taxonomy of its parent, overriding any txn_tax_cod
                    // the caller sent.
                    if (txnpar.txn_codice != 0)
                        txn.txn_tax_cod = txnpar.txn_tax_cod;

                    // A DB_ADD root, with both codes zero, skips the taxonomy check; every other
                    // node needs an existing taxonomy.
                    if (txn.txn_tax_cod != 0 || txn.txn_parent_cod != 0)
                    {
                        TaxonomiesDb tax = null;
                        if (txn.txn_tax_cod == 0 || !TaxonomiesDb.Search(ref cmd, txn.txn_tax_cod, ref tax))
                            throw new RsaException(RsaException.TassonomiaMsg + $"({txn.txn_codice})", RsaException.TassonomiaErr);
                    }

                    break;
            }

            switch (msg)
            {
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // The select runs only to take write locks on the article links of this taxon
                    // before they are deleted below; its rows are not read.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.arttaxo1 WHERE atx_txn_cod = ? " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim());
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = txn.txn_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }

            switch (msg)
            {
                case DbMessage.DB_ADD:
                    // AddTaxons inserts the node and its whole subtree, and leaves a root with
                    // both codes at zero.
                    AddTaxons(ref cmd, ref txn, joined);
                    // New roots are stored at taxonomy position 0, so all taxonomy positions are
                    // renumbered to make room.
                    if(txn.txn_parent_cod == 0 && txn.txn_tax_cod == 0)
                    {
                        // Update the position of all branch taxonomies
                        List<TaxonsDb> lst = new List<TaxonsDb>();
                        // Position first, then code descending, so a new taxonomy at position 0
                        // with the highest code sorts first: positions 0,1,2 for codes 3,4,5 plus
                        // new code 6 become 6,3,4,5 at 0,1,2,3.
                        string strQuery = "SELECT * FROM admin.taxonomies WHERE tax_codice > 0 ORDER BY tax_position, tax_codice DESC";

                        cmd.CommandText = DbUtils.QueryAdapt(strQuery);
                        cmd.Parameters.Clear();
                        var dtr = cmd.ExecuteReader();
                        while (dtr.Read())
                        {
                            TaxonomiesDb tax = new TaxonomiesDb();
                            DbUtils.SqlRead(ref dtr, ref tax);
                            TaxonsDb tax_txn = new TaxonsDb
                            {
                                txn_codice = tax.tax_codice,
                                txn_desc = tax.tax_desc,
                                txn_last_update = tax.tax_last_update,
                                txn_tax_cod = 0,
                                txn_parent_cod = 0,
                                txn_user = tax.tax_user,
                                txn_codice_alt = tax.tax_cod_alt,
                                txn_cod_alt_par = 0,
                                txn_disabled = tax.tax_disabled,
                                txn_web_id = tax.tax_web_id,
                                txn_last_web_update = tax.tax_last_web_update,
                                txn_position = tax.tax_position,
                                txn_moltep_max = 9999
                            };

                            lst.Add(tax_txn);
                        }
                        dtr.Close();

                        // Positions are rewritten as a gap-free sequence from 0 in the order read.
                        int pos = 0;
                        foreach (TaxonsDb w in lst)
                        {
                            strQuery = "UPDATE admin.taxonomies SET tax_position = ?, tax_last_update = Now() WHERE tax_codice = ?";
                            cmd.CommandText = DbUtils.QueryAdapt(strQuery);
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("pos", OdbcType.Int).Value = pos;
                            cmd.Parameters.Add("cod", OdbcType.Int).Value = w.txn_codice;
                            cmd.ExecuteNonQuery();
                            pos++;
                        }
                    }
                    else if (txn.txn_parent_cod == 0)
                    {
                        // A top-level taxon directly under a taxonomy: its siblings are the taxons
                        // of that taxonomy with no parent.
                        bool found = false;
                        TaxonsDb branch = new TaxonsDb();
                        string strQuery = "SELECT * FROM admin.taxonomies WHERE tax_codice = ?";

                        cmd.CommandText = DbUtils.QueryAdapt(strQuery);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = txn.txn_tax_cod;
                        var dtr = cmd.ExecuteReader();
                        while (dtr.Read())
                        {
                            found = true;
                            TaxonomiesDb tax = new TaxonomiesDb();
                            DbUtils.SqlRead(ref dtr, ref tax);
                            branch.txn_codice = tax.tax_codice;
                            branch.txn_desc = tax.tax_desc;
                            branch.txn_last_update = tax.tax_last_update;
                            branch.txn_tax_cod = 0;
                            branch.txn_parent_cod = 0;
                            branch.txn_user = tax.tax_user;
                            branch.txn_codice_alt = tax.tax_cod_alt;
                            branch.txn_cod_alt_par = 0;
                            branch.txn_disabled = tax.tax_disabled;
                            branch.txn_web_id = tax.tax_web_id;
                            branch.txn_last_web_update = tax.tax_last_web_update;
                            branch.txn_position = tax.tax_position;
                            branch.txn_moltep_max = 9999;
                        }
                        dtr.Close();
                        // If the taxonomy row is missing, leaves the switch without renumbering.
                        if (!found)
                            break;

                        // Siblings are read under a write lock and in the same order as above, so
                        // the new taxon, at position 0, takes the first slot.
                        strQuery = $"SELECT * FROM admin.taxons WHERE txn_tax_cod = ? AND txn_parent_cod = 0 ORDER BY txn_position, txn_codice DESC " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim();
                        cmd.CommandText = DbUtils.QueryAdapt(strQuery);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("parent", OdbcType.Int).Value = txn.txn_tax_cod;
                        dtr = cmd.ExecuteReader();
                        while (dtr.Read())
                        {
                            TaxonsDb w = new TaxonsDb();
                            DbUtils.SqlRead(ref dtr, ref w, ExcludeFields);
                            if (branch.txn_sons == null)
                                branch.txn_sons = new List<TaxonsDb>();
                            branch.txn_sons.Add(w);
                        }
                        dtr.Close();
                        if (branch.txn_sons == null)
                            break;

                        // Renumbers the top-level siblings 0, 1, 2 and so on, shifting the older
                        // ones down by one.
                        int pos = 0;
                        foreach (TaxonsDb w in branch.txn_sons)
                        {
                            strQuery = "UPDATE admin.taxons SET txn_position = ?, txn_last_update = Now() WHERE txn_codice = ?";
                            cmd.CommandText = DbUtils.QueryAdapt(strQuery);
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("pos", OdbcType.Int).Value = pos;
                            cmd.Parameters.Add("cod", OdbcType.Int).Value = w.txn_codice;
                            cmd.ExecuteNonQuery();
                            pos++;
                        }
                    }
                    else
                    {
                        // Update the position of all taxons branch
                        List<TaxonsDb> lst = new List<TaxonsDb>();
                        // A taxon with a parent: all children of that parent are locked and read,
                        // newest at position 0 first, then renumbered in order.
                        string strQuery = $"SELECT * FROM admin.taxons WHERE txn_parent_cod = ? ORDER BY txn_position, txn_codice DESC " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim();

                        cmd.CommandText = DbUtils.QueryAdapt(strQuery);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("parent", OdbcType.Int).Value = txn.txn_parent_cod;
                        var dtr = cmd.ExecuteReader();
                        while (dtr.Read())
                        {
                            TaxonsDb w = new TaxonsDb();
                            DbUtils.SqlRead(ref dtr, ref w, ExcludeFields);
                            lst.Add(w);
                        }
                        dtr.Close();

                        int pos = 0;
                        foreach (TaxonsDb w in lst)
                        {
                            strQuery = "UPDATE admin.taxons SET txn_position = ?, txn_last_update = Now() WHERE txn_codice = ?";
                            cmd.CommandText = DbUtils.QueryAdapt(strQuery);
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("pos", OdbcType.Int).Value = pos;
                            cmd.Parameters.Add("cod", OdbcType.Int).Value = w.txn_codice;
                            cmd.ExecuteNonQuery();
                            pos++;
                        }
                    }
                    break;
                // Bulk load keeps the caller's code: it inserts the row and, if the code already
                // exists, overwrites that row instead.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref txn, "admin.taxons");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref txn, "admin.taxons", "WHERE txn_codice = ?", ExcludeFields);
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = txn.txn_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException e2)
                            {
                                // A duplicate key on the fallback update means another unique
                                // column clashes, reported as a duplicate with the taxon code.
                                if (DbUtils.IsDupKeyErr(e2))
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({txn.txn_codice})", RsaException.DuplicateErr);
                                throw;
                            }
                        }
                        else
                            throw;

                    }
                    break;
                // Plain insert with the caller's code as the first candidate; on duplicate keys
                // the code is raised by one until the insert succeeds.
                case DbMessage.DB_INSERT:
                    for (;;)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref txn, "admin.taxons", null, ExcludeFields);
                            cmd.ExecuteNonQuery();
                            // Re-reads the row so txn carries the stored values, including the
                            // txn_last_update that a later update must match.
                            Reload(ref cmd, ref txn, joined);
                        }
                        catch (OdbcException e)
                        {
                            if (DbUtils.IsDupKeyErr(e))
                            {
                                txn.txn_codice++;
                                continue;
                            }
                            throw;
                        }
                        break;
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref txn, "admin.taxons", "WHERE txn_codice = ?", ExcludeFields);
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = txn.txn_codice;
                    cmd.ExecuteNonQuery();
                    // Re-reading refreshes txn_last_update, so the caller can send the object
                    // again without tripping the concurrency check.
                    Reload(ref cmd, ref txn, joined);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                {
                    // A taxon that still has children cannot be deleted; children must be removed
                    // first.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.taxons WHERE txn_parent_cod = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = txn.txn_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }

                    // Article links go first, then the taxon itself.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.arttaxo1 WHERE atx_txn_cod = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = txn.txn_codice;

                    cmd.ExecuteNonQuery();

                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.taxons WHERE txn_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = txn.txn_codice;
                    cmd.ExecuteNonQuery();

                    // Closes the gap left in the sibling order: with siblings at 0,1,2,3, deleting
                    // position 1 moves 2 and 3 to 1 and 2. The position used is the one in the
                    // caller's txn.
                    if(txn.txn_parent_cod != 0)
                    {
                        // Update position of following brothers
                        cmd.CommandText = DbUtils.QueryAdapt("UPDATE admin.taxons SET txn_position = txn_position -1, txn_last_update = Now() WHERE txn_parent_cod = ? AND txn_position > ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("cod", OdbcType.Int).Value = txn.txn_parent_cod;
                        cmd.Parameters.Add("pos", OdbcType.Int).Value = txn.txn_position;
                        cmd.ExecuteNonQuery();
                    }

                    else
                    {
                        // A top-level taxon closes the gap among the parentless taxons of its
                        // taxonomy; a node with neither code shifts nothing.
                        if (txn.txn_tax_cod != 0)
                        {
                            // A missing top-level parent is stored as 0 on MariaDB and PostgreSQL and
                            // as NULL on other databases, so the sibling filter depends on the
                            // database type.
                            if( DbUtils.GetStartupOptions().DbType == (int)RsaDbType.MARIA_DB || DbUtils.GetStartupOptions().DbType == (int)RsaDbType.POSTGRESQL_DB)
                                cmd.CommandText = DbUtils.QueryAdapt("UPDATE admin.taxons SET txn_position = txn_position -1, txn_last_update = Now() WHERE txn_parent_cod = 0 AND txn_tax_cod = ? AND txn_position > ?");
                            else
                                cmd.CommandText = DbUtils.QueryAdapt("UPDATE admin.taxons SET txn_position = txn_position -1, txn_last_update = Now() WHERE txn_parent_cod IS NULL AND txn_tax_cod = ? AND txn_position > ?");
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("cod", OdbcType.Int).Value = txn.txn_tax_cod;
                            cmd.Parameters.Add("pos", OdbcType.Int).Value = txn.txn_position;
                            cmd.ExecuteNonQuery();
                        }
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Refreshes txn in place from its stored row after a write, and treats a missing row as
        /// deleted by someone else.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref TaxonsDb txn, bool joined)
        {
            if (!Search(ref cmd, txn.txn_codice, ref txn))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
