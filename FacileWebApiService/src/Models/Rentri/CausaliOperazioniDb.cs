/*
 * Maps one row of admin.cauoperaz to an object and reads, inserts, updates or deletes it over
 * ODBC. Search loads a row by cop_id into a caller's instance and opens its own connection when no
 * command is passed. Write validates the record and runs the statement that the DbMessage selects,
 * and Reload refreshes the instance through Search after a write. Updates and deletes first reread
 * the stored row with a lock and compare cop_last_update, so a record that another writer changed
 * since it was read is rejected. A row that admin.regcarsca still refers to is not deleted.
 */
using System;
using System.Data.Odbc;
using System.Web;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models.Rentri
{
    public class CausaliOperazioniDb
    {
        public int cop_id { get; set; }
        public string cop_code { get; set; }
        public string cop_name { get; set; }
        public string cop_user { get; set; }
        public DateTime? cop_created_at { get; set; }
        public DateTime? cop_last_update { get; set; }

        public CausaliOperazioniDb()
        {
            // In a class, `this` cannot be passed by ref, so a local copy of the reference is
            // handed to DbUtils.Initialize.
            CausaliOperazioniDb self = this;
            DbUtils.Initialize(ref self);
        }

        /// <summary>
        /// Returns whether a row with id codice exists and, when cop is non-null, fills cop from
        /// that row after first passing it to Initialize. An id of 0 returns true without any
        /// query. Passing cop as null checks existence only.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref CausaliOperazioniDb cop, bool writeLock = false)
        {
            if (cop != null)
                DbUtils.Initialize(ref cop);
            if (codice == 0)
                return true;
            // With no command, the method opens a connection on connection string 0 and calls
            // itself with a temporary command. The using block disposes the connection even if the
            // query throws.
            if (cmd == null)
            {
                bool ret;
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand tmpCmd = new OdbcCommand() { Connection = conn };
                    ret = Search(ref tmpCmd, codice, ref cop, writeLock);
                    conn.Close();
                }
                return ret;
            }
            else
            {
                string Query = "SELECT * FROM admin.cauoperaz WHERE cop_id = ?";
                // Write relies on this locked read for its concurrency check before an update or
                // delete.
                if (writeLock)
                    Query += DbUtils.GetSearchLockString();
                cmd.CommandText = DbUtils.QueryAdapt(Query, 1);
                // Clearing drops parameters that earlier statements left on a shared command. The
                // single ? is bound by position, so the parameter name has no effect.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@id", OdbcType.Int).Value = codice;
                OdbcDataReader rd = cmd.ExecuteReader();
                // HasRows is taken before reading, so the result reports existence even when cop
                // is null and the loop body never runs.
                var Found = rd.HasRows;
                while (cop != null && rd.Read())
                    DbUtils.SqlRead(ref rd, ref cop);
                rd.Close();
                return Found;
            }
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref CausaliOperazioniDb cop, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref cop);
            // Concurrency check: the stored row is reread with the lock into a fresh record.
            // Example: a caller reads the row while cop_last_update is T1, then another writer
            // saves it and the stored value becomes T2. Since T1 != T2, the write fails with the
            // modified error. A missing row fails with the deleted error.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                CausaliOperazioniDb rec = new CausaliOperazioniDb();
                if (!Search(ref cmd, cop.cop_id, ref rec, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (rec.cop_last_update != cop.cop_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // Code and name are required for inserts, bulk inserts and updates; DB_REWRITE and
            // deletes do not reach this check.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                if (string.IsNullOrWhiteSpace(cop.cop_code))
                    throw new RsaException(RsaException.CampoObbligatorioMsg, RsaException.CampoObbligatorioErr);

                if (string.IsNullOrWhiteSpace(cop.cop_name))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({cop.cop_id}) : desc", RsaException.CampoObbligatorioErr);
            }

            switch (msg)
            {
                // A bulk insert acts as an upsert: a duplicate-key failure on the insert is
                // retried as an update keyed on cop_id. No Reload follows, so cop keeps the values
                // it was given.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<CausaliOperazioniDb>(ref cmd, DbMessage.DB_INSERT, ref cop, "admin.cauoperaz");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand<CausaliOperazioniDb>(ref cmd, DbMessage.DB_UPDATE, ref cop, "admin.cauoperaz", "WHERE cop_id = ?");
                                // The id is added after any parameters SqlCommand bound on cmd,
                                // which matches the WHERE ? placed at the end of the statement.
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = cop.cop_id;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException e2)
                            {
                                if (DbUtils.IsDupKeyErr(e2))
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({cop.cop_id})", RsaException.DuplicateErr);
                                throw;
                            }
                        }
                        else
                            throw;
                    }
                    break;

                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<CausaliOperazioniDb>(ref cmd, DbMessage.DB_INSERT, ref cop, "admin.cauoperaz");
                        cmd.ExecuteNonQuery();
                        // Reload runs inside the try, so an ODBC error while refreshing cop is
                        // mapped in the same way as one from the insert.
                        Reload(ref cmd, ref cop);
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                            throw new RsaException(RsaException.DuplicateMsg + $" ({cop.cop_id})", RsaException.DuplicateErr);
                        throw;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand<CausaliOperazioniDb>(ref cmd, DbMessage.DB_UPDATE, ref cop, "admin.cauoperaz", "WHERE cop_id = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = cop.cop_id;
                    cmd.ExecuteNonQuery();
                    // Reload rereads the row without a lock so cop carries the stored
                    // cop_last_update that the next write's concurrency check compares against.
                    Reload(ref cmd, ref cop);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                 
                    // Deletion is refused while any admin.regcarsca row refers to this id through
                    // rcs_cop. Convert.ToInt64 accepts whichever numeric type the driver returns
                    // for COUNT(*).
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.regcarsca WHERE rcs_cop = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod1", OdbcType.Int).Value = cop.cop_id;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.cauoperaz WHERE cop_id = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cop.cop_id;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Refreshes cop in place from its stored row and throws the deleted error when the row is
        /// gone. An id of 0 returns without a query, because Search treats 0 as found.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref CausaliOperazioniDb cop)
        {
            if (!Search(ref cmd, cop.cop_id, ref cop))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
