/*
 * Maps rows of admin.materiali to objects and persists them through a shared ODBC command. Search
 * fetches one row by mat_id, either on the given command or on a short-lived connection of its
 * own. Write first re-reads the row under a lock to detect deletion or a changed mat_last_update,
 * then checks code and name, then runs the statement that msg selects. Insert and update end with
 * Reload so the caller's object carries the stored values. Delete is blocked while admin.regcarsca
 * still refers to the material.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models.Rentri
{
    public class MaterialiDb
    {
        public Int32 mat_id { get; set; }
        public string mat_code { get; set; }
        public string mat_name { get; set; }
        public string mat_user { get; set; }
        public DateTime? mat_created_at { get; set; }
        public DateTime? mat_last_update { get; set; }

        public MaterialiDb()
        {
            // A local variable is needed because `this` cannot be passed by ref from a class
            // constructor; it refers to the same instance.
            MaterialiDb self = this;
            DbUtils.Initialize(ref self);
        }

        /// <summary>
        /// codice is a mat_id. The return value tells whether a matching row exists; passing mat as
        /// null checks existence without reading anything into an object.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref MaterialiDb mat, bool writeLock = false)
        {
            if (mat != null) DbUtils.Initialize(ref mat);
            // A zero id returns true with no query, and mat is left only initialized.
            if (codice == 0) return true;

            // The fallback connection lives only for this lookup; the recursive call receives a
            // bound command, so it goes straight to the query below.
            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd2 = new OdbcCommand
                    {
                        Connection = conn
                    };
                    bool res = Search(ref cmd2, codice, ref mat, writeLock);
                    conn.Close();
                    return res;
                }
            }

            string sql = "SELECT * FROM admin.materiali WHERE mat_id = ?";
            if (writeLock) sql += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sql, 1);

            // Clearing is required because Write reuses this command across statements, and
            // positional ? binding would otherwise pick up stale values.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

            OdbcDataReader rd = cmd.ExecuteReader();
            // Existence is captured before reading, so it is correct whether or not mat is
            // supplied.
            bool found = rd.HasRows;
            while (mat != null && rd.Read())
                DbUtils.SqlRead(ref rd, ref mat);
            rd.Close();
            return found;
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref MaterialiDb mat, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref mat);
            // Before changing or removing a row, a locked re-read must find it and must match
            // mat_last_update exactly. For example, a copy loaded before someone else's update
            // carries the older timestamp and fails with ModifiedErr. A missing row fails with
            // DeletedErr.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE ||
                msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                MaterialiDb tmp = new MaterialiDb();
                if (!Search(ref cmd, mat.mat_id, ref tmp, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (tmp.mat_last_update != mat.mat_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }
            // Only writes that store code and name validate them; blank or whitespace-only values
            // are rejected after trimming.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE ||
                msg == DbMessage.DB_BULK_INS)
            {
                if (string.IsNullOrWhiteSpace(mat.mat_code))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + " (" + mat.mat_code + ") : Code", RsaException.CampoObbligatorioErr);
                if (string.IsNullOrWhiteSpace(mat.mat_name))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + " (" + mat.mat_name + ") : Name", RsaException.CampoObbligatorioErr);
            }
            switch (msg)
            {
                case DbMessage.DB_BULK_INS: // for duplicates --> update
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<MaterialiDb>(ref cmd, DbMessage.DB_INSERT, ref mat, "admin.materiali");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException x1)
                    {
                        if (DbUtils.IsDupKeyErr(x1))
                        {
                            try
                            {
                                // When the insert hits a duplicate key, the same object is written
                                // as an update. The mat_id parameter is added after the parameters
                                // SqlCommand placed on the command, matching the final ? in the
                                // WHERE clause.
                                cmd.CommandText = DbUtils.SqlCommand<MaterialiDb>(ref cmd, DbMessage.DB_UPDATE, ref mat, "admin.materiali", "WHERE mat_id = ?");
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = mat.mat_id;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException x2)
                            {
                                if (DbUtils.IsDupKeyErr(x2))
                                {
                                    throw new RsaException(
                                        RsaException.DuplicateMsg + $" ({mat.mat_id})",
                                        RsaException.DuplicateErr
                                    );
                                }
                                else throw;
                            }
                        }
                        else throw;
                    }
                    // No Reload follows a bulk insert, so mat is not refreshed from the database.
                    break;

                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<MaterialiDb>(ref cmd, DbMessage.DB_INSERT, ref mat, "admin.materiali");
                        cmd.ExecuteNonQuery();
                        // The reload runs inside the try, so an OdbcException it raises is
                        // classified in the same way as one from the insert.
                        Reload(ref cmd, ref mat);
                    }
                    catch (OdbcException x1)
                    {
                        if (DbUtils.IsDupKeyErr(x1))
                        {
                            throw new RsaException(
                                RsaException.DuplicateMsg + $" ({mat.mat_id})",
                                RsaException.DuplicateErr
                            );
                        }
                        else throw;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // DB_REWRITE shares this update and the concurrency check above, but not the
                    // field validation.
                    cmd.CommandText = DbUtils.SqlCommand<MaterialiDb>(ref cmd, DbMessage.DB_UPDATE, ref mat, "admin.materiali", "WHERE mat_id = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = mat.mat_id;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref mat);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:

                    // A nonzero count of admin.regcarsca rows with rcs_mat equal to this id aborts
                    // the delete with CancelErr before anything is removed.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.regcarsca WHERE rcs_mat = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod1", OdbcType.Int).Value = mat.mat_id;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg + " (REGCARSCA) ", RsaException.CancelErr);

                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.materiali WHERE mat_id = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = mat.mat_id;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Refreshes mat from the table by its current id and raises DeletedErr when Search reports
        /// no row.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref MaterialiDb mat)
        {
            if (!Search(ref cmd, mat.mat_id, ref mat))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
