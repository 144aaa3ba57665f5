/*
 * Persists progress records in admin.longoperation, keyed by the 64-bit lop_codice. Search fills
 * an instance or only tests whether a row exists. Write checks lop_last_update against the locked
 * stored row before changing or deleting it, and Reload copies the stored row back afterwards.
 * Code 0 is treated as a record that is always present and blank.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class LongOperationsDb
    {
        public long lop_codice { get; set; }
        public int lop_rec_processed { get; set; }
        public int lop_rec_total { get; set; }
        public double lop_perc { get; set; }
        public bool lop_closed { get; set; }
        public string lop_user { get; set; }
        public DateTime? lop_crteated_at { get; set; }
        public DateTime? lop_last_update { get; set; }


        public LongOperationsDb()
        {
            LongOperationsDb lop = this;
            DbUtils.Initialize(ref lop, false);
        }


        #region Search ------------------------------------------------------------

        /// <summary>
        /// A code of 0 returns true without touching the database, after iva has been reset. Reload
        /// on such an object therefore never raises the deleted error.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, long codice, ref LongOperationsDb iva, bool writeLock = false)
        {
            if (iva != null) DbUtils.Initialize(ref iva, false);
            if (codice == 0) return true;

            // Without a command, a temporary connection is opened and closed around the same
            // search.
            if (cmd is null)
            {
                using (OdbcConnection cnn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cnn.Open();
                    OdbcCommand cmdTmp = new OdbcCommand { Connection = cnn };
                    bool ret = Search(ref cmdTmp, codice, ref iva, writeLock);
                    cnn.Close();
                    return ret;
                }
            }

            string query = "SELECT * FROM admin.longoperation WHERE lop_codice = ?";
            if (writeLock) query += DbUtils.GetSearchLockString();

            cmd.CommandText = DbUtils.QueryAdapt(query, 1, 0);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

            OdbcDataReader dtr = cmd.ExecuteReader();
            // Existence comes from HasRows, so passing iva as null checks for the row without
            // reading it.
            bool exists = dtr.HasRows;
            while (iva != null && dtr.Read()) DbUtils.SqlRead(ref dtr, ref iva, null, false);
            dtr.Close();

            return exists;
        }

        #endregion Search

        #region Write -------------------------------------------------------------

        /// <summary>
        /// obj and joined are not read. Update, rewrite, delete and clear first compare
        /// lop_last_update with the locked stored row, and raise the deleted or modified error on a
        /// mismatch.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref LongOperationsDb lop, ref Object obj, bool joined = false)
        {
            DbUtils.Trim(ref lop);
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                LongOperationsDb tmp = new LongOperationsDb();
                if (!Search(ref cmd, lop.lop_codice, ref tmp, true)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (tmp.lop_last_update != lop.lop_last_update) throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);

            }


            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand<LongOperationsDb>(ref cmd, DbMessage.DB_INSERT, ref lop, "admin.longoperation");
                            cmd.ExecuteNonQuery();
                            Reload(ref cmd, ref lop);
                        }
                        catch (OdbcException ex)
                        {
                            // On a duplicate key the code is raised by one and the insert retried,
                            // with no limit on attempts; for example, a collision at 41 retries
                            // with 42. Other ODBC errors propagate.
                            if (ex.IsDupKeyErr()) { lop.lop_codice++; continue; }
                            else throw;

                        }
                        break;
                    }

                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // msg is passed through unchanged, so a rewrite asks SqlCommand for DB_REWRITE
                    // rather than DB_UPDATE. The key parameter is appended last to match the
                    // positional WHERE marker.
                    cmd.CommandText = DbUtils.SqlCommand<LongOperationsDb>(ref cmd, msg, ref lop, "admin.longoperation", "WHERE lop_codice = ?");
                    cmd.Parameters.Add("cod_iva", OdbcType.BigInt).Value = lop.lop_codice;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref lop);
                    break;

                // Only DB_DELETE removes a row here. Messages with no case, such as DB_ADD or
                // DB_CLEAR, run no statement, although DB_CLEAR still goes through the check
                // above.
                case DbMessage.DB_DELETE:
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.longoperation WHERE lop_codice = ?", 0, 0);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@iva_0", OdbcType.BigInt).Value = lop.lop_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        #endregion Write

    #region Reload ------------------------------------------------------------

    /// <summary>
    /// Re-reads lop by its code and raises the deleted error when the row is missing.
    /// </summary>
    public static void Reload(ref OdbcCommand cmd, ref LongOperationsDb lop)
        {
            if (!Search(ref cmd, lop.lop_codice, ref lop)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }

        #endregion Reload
    }
}
