/*
 * Maps one row of admin.trasp_transf to an object and loads or changes it through ODBC commands.
 * Search fetches the row by ttt_id, optionally with a lock clause, on the given command or on a
 * private connection when the command is null. Write validates the object, guards changes against
 * a stale copy, then inserts, upserts, updates or deletes; deletion first checks two referencing
 * tables. After an insert, update or rewrite, Reload reads the row back into the same object.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using static FacileWebApiService.Helpers.RsaException;

namespace FacileWebApiService.Models.Rentri
{
    public class TrasportiTransfrontalieriDb
    {
        public int ttt_id { get; set; }
        public string ttt_code { get; set; }
        public string ttt_name { get; set; }
        public string ttt_user { get; set; }
        public DateTime? ttt_created_at { get; set; }
        public DateTime? ttt_last_update { get; set; }

        /// <summary>
        /// A ref argument cannot be this inside a class, so this is copied to a local for
        /// Initialize, which sets the starting values.
        /// </summary>
        public TrasportiTransfrontalieriDb() { TrasportiTransfrontalieriDb e = this; DbUtils.Initialize(ref e); }
        /// <summary>
        /// With codice 0 no query runs and true is returned after ttt has been reset by Initialize.
        /// A null ttt makes this a pure existence check.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref TrasportiTransfrontalieriDb ttt, bool writeLock = false)
        {
            // Parameters

            if (ttt != null) { DbUtils.Initialize(ref ttt); }

            // Exceptions

            if (codice == 0) { return true; }

            // Search record

            if (cmd == null)
            {
                // The private connection serves only this call; Search recurses with a command
                // bound to it and closes it before returning the result.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmdLoc = new OdbcCommand() { Connection = conn };
                    Boolean ret = Search(ref cmdLoc, codice, ref ttt, writeLock);
                    conn.Close();
                    return ret;
                }
            }
            else
            { 
                string cmdText = "SELECT * FROM admin.trasp_transf WHERE ttt_id = ?";
                // Write requests the lock clause when re-reading a row it is about to update or
                // delete.
                if (writeLock) { cmdText += DbUtils.GetSearchLockString(); }
                cmd.Parameters.Clear();
                cmd.CommandText = DbUtils.QueryAdapt(cmdText, 1L);
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

                OdbcDataReader reader = cmd.ExecuteReader();

                bool bFound = reader.HasRows;

                // Each row read overwrites ttt, so if more than one row matched, the last one read
                // is kept.
                while (ttt != null && reader.Read())
                {
                    DbUtils.SqlRead(ref reader, ref ttt);
                }

                reader.Close();

                return bFound;
            }
        }
        /// <summary>
        /// Applies msg to the row. Update, delete, clear and rewrite first re-read the stored row
        /// under lock and refuse if it is gone or if its last-update stamp differs from the
        /// caller's copy, so a stale copy cannot overwrite or remove newer data.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref TrasportiTransfrontalieriDb ttt, ref object obj, Boolean joined = false)
        {
            // Parameters

            DbUtils.Trim(ref ttt);

            // Exceptions

            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                TrasportiTransfrontalieriDb ttt_tmp = new TrasportiTransfrontalieriDb();
                // Re-reading through the caller's command keeps the check on the same connection
                // as the write that follows.
                if (!Search(ref cmd, ttt.ttt_id, ref ttt_tmp, writeLock: true)) { throw new RsaException(DeletedMsg, DeletedErr); }
                if (ttt_tmp.ttt_last_update != ttt.ttt_last_update) { throw new RsaException(ModifiedMsg, ModifiedErr); }
            }

            // DB_REWRITE is not listed here, so it skips the required-code and required-name
            // checks that update performs.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                if (string.IsNullOrWhiteSpace(ttt.ttt_code)) { throw new RsaException(CampoObbligatorioMsg, CampoObbligatorioErr); }

                if (string.IsNullOrWhiteSpace(ttt.ttt_name)) { throw new RsaException(CampoObbligatorioMsg + $" ({ttt.ttt_id}) : desc", CampoObbligatorioErr); }
            }

            // Write record

            switch (msg)
            {

                // Insert is tried first; only a duplicate-key error leads to an update of the row
                // with the same ttt_id, and any other ODBC error is rethrown unchanged.
                case DbMessage.DB_BULK_INS:

                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ttt, "admin.trasp_transf");
                        cmd.ExecuteNonQuery();
                    }

                    catch (OdbcException odbcex)
                    {
                        if (DbUtils.IsDupKeyErr(odbcex))
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ttt, "admin.trasp_transf", "WHERE ttt_id = ?");
                                // ODBC binds ? by position, so the id follows the parameters
                                // SqlCommand created, matching the closing WHERE placeholder.
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = ttt.ttt_id;
                                cmd.ExecuteNonQuery();
                            }

                            catch (OdbcException odbcex_)
                            {
                                // A duplicate-key error on the fallback update is turned into
                                // DuplicateErr carrying the id.
                                if (DbUtils.IsDupKeyErr(odbcex_))
                                {
                                    throw new RsaException(DuplicateMsg + $" ({ttt.ttt_id})", DuplicateErr);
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
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ttt, "admin.trasp_transf");
                        cmd.ExecuteNonQuery();
                        // Reload replaces ttt with the stored row so the caller holds what the
                        // table contains, including its last-update value.
                        Reload(ref cmd, ref ttt);
                    }
                    catch (OdbcException odbcex)
                    {
                        if (DbUtils.IsDupKeyErr(odbcex))
                        {
                            throw new RsaException(DuplicateMsg + $" ({ttt.ttt_id})", DuplicateErr);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:

                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ttt, "admin.trasp_transf", "WHERE ttt_id = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = ttt.ttt_id;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref ttt);
                    break;

                case DbMessage.DB_DELETE:
                // Delete and clear both refuse while admin.regcarsca (rcs_ttt) or
                // admin.movintegrazioni (mif_ttt) still refers to the id. The table name appended
                // to CancelMsg tells which one blocked it.
                case DbMessage.DB_CLEAR:

                    cmd.Parameters.Clear();
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.regcarsca WHERE rcs_ttt = ?");
                    cmd.Parameters.Add("@cod1", OdbcType.Int).Value = ttt.ttt_id;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) { throw new RsaException(CancelMsg + " (REGCARSCA) ", CancelErr); }

                    cmd.Parameters.Clear();
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.movintegrazioni WHERE mif_ttt = ?");
                    cmd.Parameters.Add("@cod1", OdbcType.Int).Value = ttt.ttt_id;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) { throw new RsaException(CancelMsg + " (MOVINTEGRAZIONI) ", CancelErr); }

                    cmd.Parameters.Clear();
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.trasp_transf WHERE ttt_id = ?");
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = ttt.ttt_id;
                    cmd.ExecuteNonQuery();

                    break;
            }
        }

        /// <summary>
        /// Refreshes stf from the table by ttt_id without a lock; a missing row raises DeletedErr.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref TrasportiTransfrontalieriDb stf)
        {
            if (!Search(ref cmd, stf.ttt_id, ref stf)) { throw new RsaException(DeletedMsg, DeletedErr); }
        }


    }
}
