/*
 * Loads and saves a variant group and its variant types over ODBC. Search reads the group row,
 * then its types joined to their descriptions. Write first rereads the stored group with a lock
 * and compares its last-update stamp, then inserts, updates or deletes the group and its types on
 * the caller's command, so all of it runs on that command's connection and transaction. On update,
 * a given type list replaces the stored one by deleting every type of the group and inserting the
 * list again.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;

namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// A variant group (admin.vargroup) with the variant types that belong to it
    /// (admin.vargrty); grtipo stays null for a group without types.
    /// </summary>
    public class VariantiGroup
    {
        public VariantiGroupDb group;
        public List<VariantiGroupTipoDb> grtipo;

        public VariantiGroup()
        {
            group = new VariantiGroupDb();
            grtipo = null;
        }

        /// <summary>
        /// Reads the group and its types. Returns whether the group exists.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref VariantiGroup vag, bool writeLock = false)
        {
            // With no command, it opens a connection just for this read and re-enters with a
            // command bound to it; the connection is disposed before returning.
            if (cmd == null)
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd2 = new OdbcCommand { Connection = conn };
                    bool result = Search(ref cmd2, codice, ref vag, writeLock);
                    conn.Close();
                    return result;
                }
            }

            if (vag == null)
                vag = new VariantiGroup();
            // Both parts are reset first, so a reused instance keeps nothing from an earlier read
            // when the group is not found.
            DbUtils.Initialize(ref vag.group);
            vag.grtipo = null;

            string sql = "SELECT * FROM admin.vargroup WHERE vag_codice = ?";
            // Write calls with writeLock set, so the concurrency check below reads the row with
            // the lock clause appended.
            if (writeLock)
                sql += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sql, 1);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            OdbcDataReader reader = cmd.ExecuteReader();
            // HasRows is taken before reading; when no group row exists, the types are not queried
            // and false is returned.
            bool found = reader.HasRows;
            while (reader.Read())
                DbUtils.SqlRead(ref reader, ref vag.group);
            reader.Close();
            if (!found)
                return false;

            // The LEFT JOIN keeps a type whose vartype row is missing, with vat_desc left null;
            // rows come ordered by type code.
            cmd.CommandText = DbUtils.QueryAdapt("SELECT vargrty.*, vat_desc FROM admin.vargrty LEFT JOIN admin.vartype ON vgt_tipo = vat_codice WHERE vgt_gruppo = ? ORDER BY vgt_tipo");
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                VariantiGroupTipoDb vgt = new VariantiGroupTipoDb();
                DbUtils.SqlRead(ref reader, ref vgt);
                // The list is created only on the first row, so a group without types keeps grtipo
                // null, which Write reads on update as leaving the stored types untouched.
                if (vag.grtipo == null)
                    vag.grtipo = new List<VariantiGroupTipoDb>();
                vag.grtipo.Add(vgt);
            }
            reader.Close();
            return true;
        }

        /// <summary>
        /// Writes the group and its types on the caller's command. An update replaces the types
        /// with those given (when grtipo is not null); a delete removes the types with the group.
        /// Updates and deletes refuse a group changed or deleted meanwhile.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref VariantiGroup vag, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref vag.group);
            string user = DbUtils.GetUtente() != null ? DbUtils.GetUtente().ute_desc : DbUtils.GetStartupOptions().User;

            // Optimistic check: for example, if the client read stamp T1 and another save has
            // since stored T2, the stamps differ and ModifiedErr is thrown before anything is
            // written; a missing row gives DeletedErr.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                VariantiGroup old = new VariantiGroup();
                if (!Search(ref cmd, vag.group.vag_codice, ref old, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (old.group.vag_last_update != vag.group.vag_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // vag_created_at is set only here, on insert; updates change only the user.
                    vag.group.vag_user = user;
                    vag.group.vag_created_at = DateTime.Now;
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref vag.group, "admin.vargroup");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException oe)
                    {
                        // A duplicate key becomes an RsaException naming the code; any other ODBC
                        // error is rethrown unchanged, and the types are written only after the
                        // group insert succeeds.
                        if (DbUtils.IsDupKeyErr(oe))
                            throw new RsaException(RsaException.DuplicateMsg + " (" + vag.group.vag_codice + ")", RsaException.DuplicateErr);
                        throw;
                    }
                    WriteTipi(ref cmd, ref vag, user);
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    vag.group.vag_user = user;
                    // DB_REWRITE is written as a plain update. ODBC parameters are positional, so
                    // the key for the WHERE placeholder is added after the ones SqlCommand has
                    // placed for the column list.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref vag.group, "admin.vargroup", "WHERE vag_codice = ?");
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = vag.group.vag_codice;
                    cmd.ExecuteNonQuery();
                    // An empty list still deletes every stored type; only null leaves them as they
                    // are.
                    if (vag.grtipo != null)
                    {
                        DeleteTipi(ref cmd, vag.group.vag_codice);
                        WriteTipi(ref cmd, ref vag, user);
                    }
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // The types are deleted before the group, so no type row is left referring to
                    // a removed group.
                    DeleteTipi(ref cmd, vag.group.vag_codice);
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.vargroup WHERE vag_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = vag.group.vag_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        private static void DeleteTipi(ref OdbcCommand cmd, int codice)
        {
            cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.vargrty WHERE vgt_gruppo = ?");
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts the types of the group, each bound to the group's code.
        /// </summary>
        private static void WriteTipi(ref OdbcCommand cmd, ref VariantiGroup vag, string user)
        {
            if (vag.grtipo == null)
                return;
            foreach (VariantiGroupTipoDb item in vag.grtipo)
            {
                // A foreach variable cannot be passed by ref, so each item is copied to a local
                // before Trim.
                VariantiGroupTipoDb vgt = item;
                DbUtils.Trim(ref vgt);
                // The group code overwrites whatever the client sent, so every type is attached to
                // this group.
                vgt.vgt_gruppo = vag.group.vag_codice;
                vgt.vgt_user = user;
                vgt.vgt_created_at = DateTime.Now;
                // vat_desc is left out of the insert because it is read through the join with
                // vartype, not stored in vargrty.
                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref vgt, "admin.vargrty", null, new List<string> { "vat_desc" });
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (OdbcException oe)
                {
                    if (DbUtils.IsDupKeyErr(oe))
                        throw new RsaException(RsaException.DuplicateMsg + " (" + vgt.vgt_gruppo + " - " + vgt.vgt_tipo + ")", RsaException.DuplicateErr);
                    throw;
                }
            }
        }
    }
}
