/*
 * Maps rows of admin.zone to and from ZoneDb objects over ODBC, in the same shape as VettoriDb.
 * Search reads one row by zon_codice, Write applies a DbMessage through a command that already has
 * a connection, and Reload refreshes the object after a write. Unlike VettoriDb, Write only trims
 * fields, keeps zon_desc as given and requires it for bulk inserts as well. Deletes are refused
 * while admin.agenti1, admin.clienti1 or admin.fornito1 still reference the code.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Common;
using System.Data.Odbc;
using System.Web.Http.Results;

namespace FacileWebApiService.Models
{
    public class ZoneDb
    {
        public int zon_codice { get; set; }
        public string zon_desc { get; set; }
        public string zon_gesa { get; set; }
        public string zon_user { get; set; }
        /// <summary>
        /// Concurrency token: Write refuses update, rewrite, delete and clear when this differs
        /// from the stored row's value.
        /// </summary>
        public DateTime? zon_last_update { get; set; }
        public bool zon_deleted { get; set; }

        /// <summary>
        /// Passes the new instance through DbUtils.Initialize, as Search does for a reused object.
        /// </summary>
        public ZoneDb()
        {
            ZoneDb zon = this;
            DbUtils.Initialize(ref zon);
        }

        public static string GetTableDescription()
        {
            return "Zone";
        }

        /// <summary>
        /// Returns whether a row with the code exists and fills zon when it is not null. A code of
        /// 0 returns true with no query. writeLock appends the DbUtils lock clause for the
        /// concurrency check in Write.
        /// </summary>
        public static bool Search(
            ref OdbcCommand cmd,
            int codice,
            ref ZoneDb zon,
            bool writeLock = false)
        {
            string sqlCmd;
            bool retResult;

            if (zon != null) DbUtils.Initialize(ref zon);
            if (codice == 0) return true;

            // Without a command, a connection is opened just for this lookup and the method
            // recurses with a fresh command, leaving the caller's cmd null.
            if (cmd == null)
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cm = new OdbcCommand
                    {
                        Connection = conn
                    };

                    retResult = Search(ref cm, codice, ref zon, writeLock);

                    conn.Close();
                }
            }
            else
            {
                sqlCmd = "SELECT * FROM admin.zone WHERE zon_codice = ?";
                if (writeLock) sqlCmd += DbUtils.GetSearchLockString();
                cmd.CommandText = DbUtils.QueryAdapt(sqlCmd, 1);
                // Clearing removes leftover parameters, so the single value binds to the only ?
                // marker.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

                OdbcDataReader dr = cmd.ExecuteReader();
                // Existence is taken from HasRows, so it is reported even when zon is null.
                retResult = dr.HasRows;
                while (zon != null && dr.Read())
                {
                    DbUtils.SqlRead(ref dr, ref zon);
                }
                dr.Close();
            }

            return retResult;
        }

        public static void Write(
            ref OdbcCommand cmd, 
            DbMessage msg, 
            ref ZoneDb zon, 
            ref object obj,
            bool joined = false)
        {
            // Only trimming is applied: there is no case conversion and no derived description.
            DbUtils.Trim(ref zon);

            // The stored row is re-read with the lock request. A missing row gives DeletedErr, and
            // a changed zon_last_update gives ModifiedErr.
            if ((msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_DELETE) ||
                (msg == DbMessage.DB_CLEAR) || (msg == DbMessage.DB_REWRITE))
            {
                ZoneDb oldZon = new ZoneDb();
                if (!Search(ref cmd, zon.zon_codice, ref oldZon, true))
                {
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }
                if (oldZon.zon_last_update != zon.zon_last_update)
                {
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }

            // Bulk inserts are checked here too, so a blank zon_desc rejects the row before any
            // SQL runs.
            if ((msg == DbMessage.DB_INSERT) || (msg == DbMessage.DB_UPDATE) ||
                (msg == DbMessage.DB_BULK_INS))
            {
                if (string.IsNullOrWhiteSpace(zon.zon_desc))
                {
                    throw new RsaException(RsaException.CampoObbligatorioMsg +
                                           string.Format(" ({0})", zon.zon_codice) + " : desc",
                                           RsaException.CampoObbligatorioErr);
                } 
            }

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // A duplicate key increments the code and retries. Example: with 3 taken, a
                    // request for 3 is stored as 4, and Reload leaves zon holding 4.
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref zon, "admin.zone");
                            cmd.ExecuteNonQuery();
                            Reload(ref cmd, ref zon);
                        }
                        catch (OdbcException ex)
                        {
                            if (DbUtils.IsDupKeyErr(ex))
                            {
                                zon.zon_codice++;
                                continue;
                            }
                            throw;
                        };
                        break;
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // The key parameter is appended after whatever SqlCommand left on cmd,
                    // matching the trailing WHERE marker by position.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref zon, "admin.zone", "WHERE zon_codice = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = zon.zon_codice;
                    cmd.ExecuteNonQuery();
                    // Refreshes zon so the caller holds the stored values, including the new
                    // zon_last_update.
                    Reload(ref cmd, ref zon);
                    break;
                // An insert that hits a duplicate key becomes an update of the existing row. A
                // duplicate key in that update becomes DuplicateErr, and zon is not reloaded.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref zon, "admin.zone");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex)
                    {
                        if (DbUtils.IsDupKeyErr(ex))
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref zon, "admin.zone", 
                                    "WHERE zon_codice = ?");
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = zon.zon_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException ex1)
                            {
                                if (DbUtils.IsDupKeyErr(ex1))
                                {
                                    throw new RsaException(RsaException.DuplicateMsg +
                                                           string.Format(" ({0})", zon.zon_codice),
                                                           RsaException.DuplicateErr);
                                }
                                throw;
                            };
                        }
                        else
                        {
                            throw;
                        }
                    };
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Each referencing column is counted in turn, and any count above zero aborts
                    // with CancelErr before the DELETE.
                    string xSql = "SELECT COUNT(*) FROM admin.agenti1 WHERE age_zon = ?";
                    cmd.CommandText = DbUtils.QueryAdapt(xSql);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = zon.zon_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    xSql = "SELECT COUNT(*) FROM admin.clienti1 WHERE cli_zon = ?";
                    cmd.CommandText = DbUtils.QueryAdapt(xSql);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = zon.zon_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    xSql = "SELECT COUNT(*) FROM admin.fornito1 WHERE for_zon = ?";
                    cmd.CommandText = DbUtils.QueryAdapt(xSql);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = zon.zon_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    // Reached only after all three reference checks found nothing.
                    xSql = "DELETE FROM admin.zone WHERE zon_codice = ?";
                    cmd.CommandText = DbUtils.QueryAdapt(xSql);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = zon.zon_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Re-reads zon's own row into zon and throws DeletedErr if it is gone. A code of 0 passes
        /// without a query.
        /// </summary>
        public static void Reload(
            ref OdbcCommand cmd, 
            ref ZoneDb zon)
        {
            if (!Search(ref cmd, zon.zon_codice, ref zon))
            {
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }
        }
    }
}
