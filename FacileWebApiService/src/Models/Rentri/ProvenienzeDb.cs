/*
 * Maps one row of admin.provenienze to an object and reads and writes it over ODBC. Search loads a
 * row by prv_id, either on the caller's command or on a connection it opens itself. Write trims
 * the object, checks for changes made since it was read and for required fields, then runs the SQL
 * chosen by the DbMessage. Reload re-runs Search after a write so the object holds the stored
 * values. Write passes the caller's command to Search, so each step replaces that command's text
 * and parameters.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using static FacileWebApiService.Helpers.RsaException;

namespace FacileWebApiService.Models.Rentri
{
    public class ProvenienzeDb
    {
        public int prv_id { get; set; }
        public string prv_code { get; set; }
        public string prv_name { get; set; }
        public string prv_user { get; set; }
        public DateTime? prv_created_at { get; set; }
        /// <summary>
        /// Write compares this with the stored value to detect that the row changed after this copy
        /// was read; null on both sides counts as equal.
        /// </summary>
        public DateTime? prv_last_update { get; set; }

        public ProvenienzeDb() { ProvenienzeDb e = this; DbUtils.Initialize(ref e); }
        /// <summary>
        /// Returns whether a row with id codice exists and, when prv is not null, fills prv from
        /// it. Initialize runs before the zero check, so an id of 0 returns true with prv only
        /// reset and no query sent. With a null cmd the search runs on a new connection that is
        /// closed before returning.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref ProvenienzeDb prv, bool writeLock = false)
        {
            // Parameters

            if (prv != null) { DbUtils.Initialize(ref prv); }

            // Exceptions

            if (codice == 0) { return true; }

            // Search record

            if (cmd == null)
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmdLoc = new OdbcCommand() { Connection = conn };
                    Boolean ret = Search(ref cmdLoc, codice, ref prv, writeLock);
                    conn.Close();
                    return ret;
                }
            }
            else
            { 
                string cmdText = "SELECT * FROM admin.provenienze WHERE prv_id = ?";
                if (writeLock) { cmdText += DbUtils.GetSearchLockString(); }
                cmd.CommandText = DbUtils.QueryAdapt(cmdText, 1L);
                // The shared command may still carry parameters from an earlier statement, and
                // ODBC binds each ? by position, so they are dropped first.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

                OdbcDataReader reader = cmd.ExecuteReader();

                // HasRows is taken before reading, so a match is reported even when prv is null
                // and no row is copied.
                bool bFound = reader.HasRows;

                while (prv != null && reader.Read())
                {
                    DbUtils.SqlRead(ref reader, ref prv);
                }

                reader.Close();

                return bFound;
            }
        }
        /// <summary>
        /// Applies msg to the row. Update, delete, clear and rewrite first re-read the stored row
        /// under lock and refuse if it is missing or its last-update stamp no longer matches, so
        /// changes made since the caller read it are not lost.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ProvenienzeDb prv, ref object obj, Boolean joined = false)
        {
            // Parameters

            DbUtils.Trim(ref prv);

            // Exceptions

            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                // The stored row goes into a temporary object so prv keeps the caller's values for
                // the comparison; Search returning false means the row no longer exists.
                ProvenienzeDb prv_tmp = new ProvenienzeDb();
                if (!Search(ref cmd, prv.prv_id, ref prv_tmp, writeLock: true)) { throw new RsaException(DeletedMsg, DeletedErr); }
                if (prv_tmp.prv_last_update != prv.prv_last_update) { throw new RsaException(ModifiedMsg, ModifiedErr); }
            }

            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                if (string.IsNullOrWhiteSpace(prv.prv_code)) { throw new RsaException(CampoObbligatorioMsg, CampoObbligatorioErr); }

                if (string.IsNullOrWhiteSpace(prv.prv_name)) { throw new RsaException(CampoObbligatorioMsg + $" ({prv.prv_id}) : desc", CampoObbligatorioErr); }
            }

            // Write record

            switch (msg)
            {

                // Bulk insert acts as an upsert: a duplicate-key error on insert falls back to an
                // update by prv_id, and a duplicate-key error on that update is reported as a
                // duplicate with the id. No Reload follows, so prv keeps its in-memory values.
                case DbMessage.DB_BULK_INS:

                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref prv, "admin.provenienze");
                        cmd.ExecuteNonQuery();
                    }

                    catch (OdbcException odbcex)
                    {
                        if (DbUtils.IsDupKeyErr(odbcex))
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref prv, "admin.provenienze", "WHERE prv_id = ?");
                                // The id is appended after the parameters SqlCommand set up, so it
                                // binds to the trailing WHERE placeholder.
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = prv.prv_id;
                                cmd.ExecuteNonQuery();
                            }

                            catch (OdbcException odbcex_)
                            {
                                if (DbUtils.IsDupKeyErr(odbcex_))
                                {
                                    throw new RsaException(DuplicateMsg + $" ({prv.prv_id})", DuplicateErr);
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }

                    break;

                case DbMessage.DB_INSERT:

                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref prv, "admin.provenienze");
                        cmd.ExecuteNonQuery();
                        // Reload is inside the try, so an ODBC error while re-reading also goes
                        // through the duplicate-key check.
                        Reload(ref cmd, ref prv);
                    }
                    catch (OdbcException odbcex)
                    {
                        if (DbUtils.IsDupKeyErr(odbcex))
                        {
                            throw new RsaException(DuplicateMsg + $" ({prv.prv_id})", DuplicateErr);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    break;

                case DbMessage.DB_UPDATE:
                // REWRITE runs the same UPDATE as DB_UPDATE. The Reload copies the stored
                // last-update value into prv, so the caller's next write compares against what is
                // now in the table.
                case DbMessage.DB_REWRITE:

                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref prv, "admin.provenienze", "WHERE prv_id = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = prv.prv_id;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref prv);
                    break;

                case DbMessage.DB_DELETE:
                // The row is deleted only if no admin.fircartaceo row (fir_prv) and no
                // admin.regcarsca row (rcs_prv) refer to it; a count of 1 or more in either table
                // throws CancelErr before the DELETE runs.
                case DbMessage.DB_CLEAR:

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fircartaceo WHERE fir_prv = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod1", OdbcType.Int).Value = prv.prv_id;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) { throw new RsaException(CancelMsg, CancelErr); }

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.regcarsca WHERE rcs_prv = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod1", OdbcType.Int).Value = prv.prv_id;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) { throw new RsaException(CancelMsg, CancelErr); }

                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.provenienze WHERE prv_id = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = prv.prv_id;
                    cmd.ExecuteNonQuery();

                    break;
            }
        }
        /// <summary>
        /// Re-reads stf by its id through Search, without a lock, and throws DeletedErr when no row
        /// is found.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref ProvenienzeDb stf)
        {
            if (!Search(ref cmd, stf.prv_id, ref stf)) { throw new RsaException(DeletedMsg, DeletedErr); }
        }
    }
}
