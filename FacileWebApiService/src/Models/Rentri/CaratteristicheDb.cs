/*
 * Maps rows of admin.caratter to objects and reads and writes them over ODBC. Search loads one row
 * by cap_id, and opens its own connection when no command is given. Write works on a command the
 * caller supplies. It first re-reads the row under a lock to catch deletions and concurrent
 * changes, then checks required fields, then inserts, upserts, updates or deletes. Insert and
 * update finish with Reload, which calls Search again so the object matches the stored row. Every
 * statement reuses the one command object and sets a new CommandText each time.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models.Rentri
{
    public class CaratteristicheDb
    {
        public Int32 cap_id { get; set; }
        public string cap_code { get; set; }
        public string cap_name { get; set; }
        public string cap_user { get; set; }
        public DateTime? cap_created_at { get; set; }
        public DateTime? cap_last_update { get; set; }

        public CaratteristicheDb()
        {
            // In a class, `this` cannot be passed by ref, so a local copy of the reference goes to
            // DbUtils.Initialize; both point at the same object.
            CaratteristicheDb self = this;
            DbUtils.Initialize(ref self);
        }

        /// <summary>
        /// Returns whether a row with this id exists. cap may be null to test existence only, and
        /// then no row is read into an object. writeLock appends DbUtils.GetSearchLockString() to
        /// the query.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int id, ref CaratteristicheDb cap, bool writeLock = false)
        {
            if (cap != null) DbUtils.Initialize(ref cap);
            // An id of 0 counts as found without a query and leaves cap as Initialize left it, so
            // Reload on an object whose cap_id is 0 does not throw.
            if (id == 0) return true;

            // With no command, a private connection is opened for this single lookup and the call
            // recurses with a command bound to it; the recursion stops after one level because
            // cmd2 is not null.
            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd2 = new OdbcCommand
                    {
                        Connection = conn
                    };
                    bool res = Search(ref cmd2, id, ref cap, writeLock);
                    conn.Close();
                    return res;
                }
            }

            string sql = "SELECT * FROM admin.caratter WHERE cap_id = ?";
            if (writeLock) sql += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sql, 1);

            // The command may still hold parameters from an earlier statement in Write. ODBC binds
            // ? placeholders by position, so leftover parameters would be bound instead of id.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = id;

            OdbcDataReader rd = cmd.ExecuteReader();
            // HasRows is read before any row is consumed, so the result reports existence even
            // when cap is null and nothing is read.
            bool found = rd.HasRows;
            while (cap != null && rd.Read())
                DbUtils.SqlRead(ref rd, ref cap);
            rd.Close();
            return found;
        }

        /// <summary>
        /// msg selects the operation. cmd must be non-null and already connected, because Write
        /// uses it directly and never opens a connection.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref CaratteristicheDb cap, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref cap);
            // This is an optimistic concurrency check: the stored row is re-read with the write
            // lock, and its cap_last_update must equal the caller's copy. Example: the caller
            // loaded the row, another writer then updated it, so the stored timestamp differs and
            // ModifiedErr is raised. Two null timestamps compare as equal.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE ||
                msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                CaratteristicheDb tmp = new CaratteristicheDb();
                if (!Search(ref cmd, cap.cap_id, ref tmp, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (tmp.cap_last_update != cap.cap_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }
            // Trim has already run, so whitespace-only code or name counts as missing. DB_REWRITE
            // passes the concurrency check above but skips these field checks.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE ||
                msg == DbMessage.DB_BULK_INS)
            {
                if (string.IsNullOrWhiteSpace(cap.cap_code))
                    throw new RsaException(RsaException.CampoObbligatorioMsg, RsaException.CampoObbligatorioErr);
                if (string.IsNullOrWhiteSpace(cap.cap_name))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({cap.cap_id}) : desc", RsaException.CampoObbligatorioErr);
            }
            switch (msg)
            {
                case DbMessage.DB_BULK_INS: // for duplicates --> update
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<CaratteristicheDb>(ref cmd, DbMessage.DB_INSERT, ref cap, "admin.caratter");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException x1)
                    {
                        if (DbUtils.IsDupKeyErr(x1))
                        {
                            try
                            {
                                // The id parameter is appended after whatever SqlCommand placed on
                                // the command, so it binds to the trailing ? of the WHERE clause.
                                // A duplicate-key error from this update is turned into
                                // DuplicateErr; any other error is rethrown.
                                cmd.CommandText = DbUtils.SqlCommand<CaratteristicheDb>(ref cmd, DbMessage.DB_UPDATE, ref cap, "admin.caratter", "WHERE cap_id = ?");
                                cmd.Parameters.Add("@numero", OdbcType.VarChar).Value = cap.cap_id;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException x2)
                            {
                                if (DbUtils.IsDupKeyErr(x2))
                                {
                                    throw new RsaException(
                                        RsaException.DuplicateMsg + $" ({cap.cap_id})",
                                        RsaException.DuplicateErr
                                    );
                                }
                                else throw;
                            }
                        }
                        else throw;
                    }
                    // Unlike DB_INSERT, the bulk path never calls Reload, so cap keeps the values
                    // it was written with.
                    break;

                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<CaratteristicheDb>(ref cmd, DbMessage.DB_INSERT, ref cap, "admin.caratter");
                        cmd.ExecuteNonQuery();
                        // Reload refills cap from the stored row, so the caller holds the
                        // cap_last_update that its next Write will compare. An OdbcException from
                        // the reload that is not a duplicate-key error is rethrown.
                        Reload(ref cmd, ref cap);
                    }
                    catch (OdbcException x1)
                    {
                        if (DbUtils.IsDupKeyErr(x1))
                        {
                            throw new RsaException(
                                RsaException.DuplicateMsg + $" ({cap.cap_id})",
                                RsaException.DuplicateErr
                            );
                        }
                        else throw;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand<CaratteristicheDb>(ref cmd, DbMessage.DB_UPDATE, ref cap, "admin.caratter", "WHERE cap_id = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = cap.cap_id;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref cap);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:

                    // Deletion is refused while any admin.fircarpericolo row refers to this id
                    // through fcp_cap. Convert.ToInt64 accepts whatever numeric type the driver
                    // returns for COUNT(*).
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fircarpericolo WHERE fcp_cap = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod1", OdbcType.Int).Value = cap.cap_id;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg + " (FIRCARPERICOLO) ", RsaException.CancelErr);

                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.caratter WHERE cap_id = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cap.cap_id;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Re-reads cap in place by its own id, without a lock, and raises DeletedErr if the row no
        /// longer exists.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref CaratteristicheDb cap)
        {
            if (!Search(ref cmd, cap.cap_id, ref cap))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
