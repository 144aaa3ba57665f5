/*
 * Maps one row of admin.depimpo, keyed by dim_codice, onto an object and reads and writes that row
 * through ODBC commands supplied by the caller. Search fills an instance from the row, and opens a
 * short-lived connection of its own when no command is given. Write runs insert, update, delete or
 * bulk insert statements built by DbUtils, and Reload then re-reads the row. Updates and deletes
 * first re-read the row with the lock option and compare dim_last_update, so a caller must pass
 * back the value it last loaded. Inserts and updates also require a DepositiDb row with the same
 * code.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class DepImpoDb
    {
        public int dim_codice { get; set; }
        public string dim_reg_prt { get; set; }
        public string dim_reg_sco { get; set; }
        public string dim_reg_car { get; set; }
        public string dim_reg_fat { get; set; }
        public string dim_reg_ddt { get; set; }
        public string dim_reg_bol { get; set; }
        public string dim_reg_buo { get; set; }
        public string dim_reg_acc { get; set; }
        public string dim_reg_ric { get; set; }
        public string dim_reg_ord { get; set; }
        public string dim_reg_pre { get; set; }
        public string dim_reg_ofo { get; set; }
        public string dim_reg_auf { get; set; }
        public string dim_reg_fpf { get; set; }
        public string dim_reg_oro { get; set; }
        public string dim_reg_fat_pa { get; set; }
        public string dim_reg_cre_pa { get; set; }
        public string dim_reg_ano { get; set; }
        public string dim_user { get; set; }
        /// <summary>
        /// Acts as the row version: Write compares it with the stored value before any update,
        /// rewrite, delete or clear, and Reload refreshes it after inserts and updates.
        /// </summary>
        public DateTime? dim_last_update { get; set; }
        public DateTime? dim_created_at { get; set; }


        /// <summary>
        /// Resets every property through DbUtils.Initialize, so a new instance starts blank before
        /// Search or Write fills it.
        /// </summary>
        public DepImpoDb()
        {
            DepImpoDb dim = this;
            DbUtils.Initialize(ref dim, false);
        }

        #region Search ------------------------------------------------------------

        /// <summary>
        /// Returns whether a row with code codice exists and, when dim is not null, copies that row
        /// into dim. dim is reset first, so on a miss the caller gets a blank object rather than
        /// stale values. Passing dim as null turns the call into a pure existence check.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref DepImpoDb dim, bool writeLock = false)
        {
            if (dim != null) DbUtils.Initialize(ref dim, false);

            // With no command, opens a connection from connection string 0, runs the same search
            // on a temporary command and closes it, so callers without an open command can still
            // search.
            if (cmd is null)
            {
                using (OdbcConnection cnn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cnn.Open();
                    OdbcCommand cmdTmp = new OdbcCommand { Connection = cnn };
                    bool ret = Search(ref cmdTmp, codice, ref dim, writeLock);
                    cnn.Close();
                    return ret;
                }
            }

            string query = "SELECT * FROM admin.depimpo WHERE dim_codice = ?";
            // With writeLock set, the text returned by DbUtils.GetSearchLockString is appended to
            // the query; Write uses this when it re-reads a row before changing it.
            if (writeLock) query += DbUtils.GetSearchLockString();

            cmd.CommandText = DbUtils.QueryAdapt(query, 1, 0);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

            OdbcDataReader dtr = cmd.ExecuteReader();
            // HasRows is taken before reading, so existence is reported even when dim is null and
            // nothing is copied. If several rows matched, the loop would leave the last one in
            // dim.
            bool exists = dtr.HasRows;
            while (dim != null && dtr.Read()) DbUtils.SqlRead(ref dtr, ref dim, null, false);
            dtr.Close();

            return exists;
        }

        #endregion Search

        #region Write -------------------------------------------------------------

        /// <summary>
        /// msg selects the statement; obj and joined are not read here. The object is trimmed
        /// through DbUtils.Trim before any check runs or any statement is built.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref DepImpoDb dim, ref Object obj, bool joined = false)
        {
            DbUtils.Trim(ref dim);

            // Staleness check: the stored row is read with the lock option into a scratch
            // instance. A missing row raises the deleted error. A different dim_last_update, for
            // example a stored 10:05 against a loaded 10:00, raises the modified error, and
            // nothing is written.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                DepImpoDb tmp = new DepImpoDb();

                if (!Search(ref cmd, dim.dim_codice, ref tmp, true)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (tmp.dim_last_update != dim.dim_last_update) throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // Only DB_INSERT and DB_UPDATE check for the matching DepositiDb row; DB_ADD,
            // DB_REWRITE and bulk insert skip this check. A missing row raises the deposito error
            // with the code in parentheses.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {
                DepositiDb dep = null;
                if (!DepositiDb.Search(ref cmd, dim.dim_codice, ref dep, false, false)) throw new RsaException(RsaException.DepositoMsg + String.Format("({0})", dim.dim_codice), RsaException.DepositoErr);
            }

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                case DbMessage.DB_ADD:
                    while (true)
                    {
                        try
                        {
                            // SqlCommand is asked for an INSERT for both DB_INSERT and DB_ADD. A
                            // duplicate key becomes the duplicate error carrying dim_codice, and
                            // any other ODBC error propagates unchanged.
                            cmd.CommandText = DbUtils.SqlCommand<DepImpoDb>(ref cmd, DbMessage.DB_INSERT, ref dim, "admin.depimpo");
                            cmd.ExecuteNonQuery();
                            // Reload copies the stored row back, so dim carries the
                            // dim_last_update that a later update must match.
                            Reload(ref cmd, ref dim);
                        }
                        catch (OdbcException ex)
                        {
                            if (DbUtils.IsDupKeyErr(ex)) throw new RsaException(RsaException.DuplicateMsg + String.Format(" ({0})", dim.dim_codice), RsaException.DuplicateErr);
                            else throw;
                        }

                        break;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand<DepImpoDb>(ref cmd, DbMessage.DB_UPDATE, ref dim, "admin.depimpo", "WHERE dim_codice = ?");
                    // The key is added after SqlCommand has prepared cmd, because ODBC binds ?
                    // markers by position and the WHERE marker comes last.
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = dim.dim_codice;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref dim);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Delete and clear run the same statement. The parameters are cleared first so
                    // that only the code is bound.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.depimpo WHERE dim_codice = ?", 0, 0);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = dim.dim_codice;
                    cmd.ExecuteNonQuery();
                    break;

                // Bulk insert acts as an upsert: it tries an INSERT and, if that fails with a
                // duplicate key, updates the existing row instead, without reloading it
                // afterwards. A duplicate-key failure during that update becomes the duplicate
                // error; any other failure propagates.
                case DbMessage.DB_BULK_INS:
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand<DepImpoDb>(ref cmd, DbMessage.DB_INSERT, ref dim, "admin.depimpo");
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException ex)
                        {

                            try
                            {
                                if (DbUtils.IsDupKeyErr(ex))
                                {
                                    cmd.CommandText = DbUtils.SqlCommand<DepImpoDb>(ref cmd, DbMessage.DB_UPDATE, ref dim, "admin.depimpo", "WHERE dim_codice = ?");
                                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = dim.dim_codice;
                                    cmd.ExecuteNonQuery();

                                }
                                else throw;

                            }
                            catch (OdbcException exx)
                            {
                                if (DbUtils.IsDupKeyErr(exx)) throw new RsaException(RsaException.DuplicateMsg + String.Format(" ({0})", dim.dim_codice), RsaException.DuplicateErr);
                                else throw;
                            }

                        }

                        break;
                    }
                    break;

            }
        }

        #endregion Write

        #region Reload ------------------------------------------------------------

        /// <summary>
        /// Re-reads the row for dim.dim_codice into dim without the lock option, and raises the
        /// deleted error if the row is gone.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref DepImpoDb dim)
        {
            if (!Search(ref cmd, dim.dim_codice, ref dim)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }

        #endregion Reload

    }
}
