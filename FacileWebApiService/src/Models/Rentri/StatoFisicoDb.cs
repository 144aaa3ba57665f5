/*
 * Maps rows of admin.stfisico to objects and performs their database operations over ODBC. Search
 * reads a row by stf_id into an existing object, opening a temporary connection if it is given no
 * command. Write runs every operation on the caller's command. For update, rewrite, delete and
 * clear, it first compares stf_last_update with a locked re-read of the stored row. Insert and
 * update then reload the object through Search. Delete checks two referencing tables,
 * admin.fircartaceo and then admin.regcarsca, and stops at the first one that still uses the id.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models.Rentri
{
    public class StatoFisicoDb
    {
        public Int32 stf_id { get; set; }
        public string stf_code { get; set; }
        public string stf_name { get; set; }
        public string stf_user { get; set; }
        public DateTime? stf_created_at { get; set; }
        public DateTime? stf_last_update { get; set; }

        public StatoFisicoDb()
        {
            // `this` cannot be passed by ref inside a class, so the reference is copied into a
            // local that Initialize may receive by ref.
            StatoFisicoDb self = this;
            DbUtils.Initialize(ref self);
        }

        /// <summary>
        /// Returns true when a row with stf_id equal to codice exists. With stf null, only
        /// existence is tested and no row is read. With writeLock set, the lock clause from
        /// DbUtils.GetSearchLockString() is appended to the SELECT.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref StatoFisicoDb stf, bool writeLock = false)
        {
            if (stf != null) DbUtils.Initialize(ref stf);
            // A zero id is treated as found without a query, with stf only initialized; Reload
            // therefore never throws for an object whose id is 0.
            if (codice == 0) return true;

            // This path owns its connection: it opens one, runs the search on a fresh command
            // bound to it, and disposes it on return. It is the only branch that opens a
            // connection.
            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd2 = new OdbcCommand
                    {
                        Connection = conn
                    };
                    bool res = Search(ref cmd2, codice, ref stf, writeLock);
                    conn.Close();
                    return res;
                }
            }

            string sql = "SELECT * FROM admin.stfisico WHERE stf_id = ?";
            if (writeLock) sql += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sql, 1);

            // The same command carries earlier statements from Write, and ? parameters bind by
            // position, so old parameters must go before the id is added.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

            OdbcDataReader rd = cmd.ExecuteReader();
            // found comes from HasRows rather than from Read, so an existence check with a null
            // stf still returns true for a matching row.
            bool found = rd.HasRows;
            while (stf != null && rd.Read())
                DbUtils.SqlRead(ref rd, ref stf);
            rd.Close();
            return found;
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref StatoFisicoDb stf, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref stf);
            // Concurrency guard: the row is re-read with the lock clause. A missing row raises
            // DeletedErr. A stf_last_update that differs from the caller's, for example because
            // another writer saved the row after this copy was loaded, raises ModifiedErr. Null
            // equals null in this comparison.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE ||
                msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                StatoFisicoDb tmp = new StatoFisicoDb();
                if (!Search(ref cmd, stf.stf_id, ref tmp, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (tmp.stf_last_update != stf.stf_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }
            // Missing or whitespace-only code or name stops inserts, updates and bulk inserts. The
            // name error includes stf_code to identify the record.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE ||
                msg == DbMessage.DB_BULK_INS)
            {
                if (string.IsNullOrWhiteSpace(stf.stf_code))
                    throw new RsaException(RsaException.CampoObbligatorioMsg, RsaException.CampoObbligatorioErr);
                if (string.IsNullOrWhiteSpace(stf.stf_name))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + " (" + stf.stf_code + ") : desc", RsaException.CampoObbligatorioErr);
            }
            switch (msg)
            {
                case DbMessage.DB_BULK_INS: // for duplicates --> update
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<StatoFisicoDb>(ref cmd, DbMessage.DB_INSERT, ref stf, "admin.stfisico");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException x1)
                    {
                        if (DbUtils.IsDupKeyErr(x1))
                        {
                            try
                            {
                                // On a duplicate key from the insert, the row is updated by stf_id
                                // instead. The id parameter is appended last so it lines up with
                                // the trailing ? after SqlCommand's own parameters. A duplicate
                                // key during the update becomes DuplicateErr.
                                cmd.CommandText = DbUtils.SqlCommand<StatoFisicoDb>(ref cmd, DbMessage.DB_UPDATE, ref stf, "admin.stfisico", "WHERE stf_id = ?");
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = stf.stf_id;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException x2)
                            {
                                if (DbUtils.IsDupKeyErr(x2))
                                {
                                    throw new RsaException(
                                        RsaException.DuplicateMsg + $" ({stf.stf_id})",
                                        RsaException.DuplicateErr
                                    );
                                }
                                else throw;
                            }
                        }
                        else throw;
                    }
                    // Bulk inserts skip Reload, so stf is left as written rather than as stored.
                    break;

                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<StatoFisicoDb>(ref cmd, DbMessage.DB_INSERT, ref stf, "admin.stfisico");
                        cmd.ExecuteNonQuery();
                        // Refreshing here gives the caller the stored stf_last_update that the
                        // next update or delete will be checked against.
                        Reload(ref cmd, ref stf);
                    }
                    catch (OdbcException x1)
                    {
                        if (DbUtils.IsDupKeyErr(x1))
                        {
                            throw new RsaException(
                                RsaException.DuplicateMsg + $" ({stf.stf_id})",
                                RsaException.DuplicateErr
                            );
                        }
                        else throw;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // DB_REWRITE reuses the update path and its lock-based check; only the
                    // required-field validation is skipped for it.
                    cmd.CommandText = DbUtils.SqlCommand<StatoFisicoDb>(ref cmd, DbMessage.DB_UPDATE, ref stf, "admin.stfisico", "WHERE stf_id = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = stf.stf_id;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref stf);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:

                    // Deletion is refused while any admin.fircartaceo row references this state
                    // through fir_stf. COUNT(*) goes through Convert.ToInt64 so the numeric type
                    // the driver returns does not matter.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fircartaceo WHERE fir_stf = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod1", OdbcType.Int).Value = stf.stf_id;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg + " (FIRCARTACEO) ", RsaException.CancelErr);

                    // The second dependency check covers admin.regcarsca through rcs_stf. It is
                    // reached only if no admin.fircartaceo row references the id, so the error
                    // always names the first table that still holds a reference.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.regcarsca WHERE rcs_stf = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod1", OdbcType.Int).Value = stf.stf_id;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg + " (REGCARSCA) ", RsaException.CancelErr);

                    // The DELETE runs only after both dependency counts are zero.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.stfisico WHERE stf_id = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = stf.stf_id;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Reads stf again by its own id, without the write lock, and raises DeletedErr if the row
        /// has disappeared.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref StatoFisicoDb stf)
        {
            if (!Search(ref cmd, stf.stf_id, ref stf))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
