/*
 * Provides ODBC access to single rows of admin.raee keyed by rae_id. Search loads a row into a
 * caller's instance, on the given command or on a short-lived connection of its own. Write trims
 * the record, rereads the stored row with a lock before updates and deletes to detect concurrent
 * changes through rae_last_update, and runs the statement that the DbMessage selects. Reload
 * refreshes the instance after single inserts and updates. Unlike the other operations, a delete
 * here runs without first counting references in other tables.
 */
using System;
using System.Data.Odbc;
using System.Web;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models.Rentri
{
    public class RaeeDb
    {
        public int rae_id { get; set; }
        public string rae_code { get; set; }
        public string rae_name { get; set; }
        public string rae_user { get; set; }
        public DateTime? rae_created_at { get; set; }
        public DateTime? rae_last_update { get; set; }

        public RaeeDb()
        {
            // The local copy exists because `this` cannot be passed by ref inside a class.
            RaeeDb self = this;
            DbUtils.Initialize(ref self);
        }

        /// <summary>
        /// Returns whether the row with id rae_id = codice exists and fills rae from it when rae is
        /// non-null. An id of 0 yields true with no query and only the initialized record.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref RaeeDb rae, bool writeLock = false)
        {
            if (rae != null)
                DbUtils.Initialize(ref rae);
            if (codice == 0)
                return true;
            // The connection opened here lives only for this call; the recursive call does the
            // query and the using block disposes the connection.
            if (cmd == null)
            {
                bool ret;
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand tmpCmd = new OdbcCommand() { Connection = conn };
                    ret = Search(ref tmpCmd, codice, ref rae, writeLock);
                    conn.Close();
                }
                return ret;
            }
            else
            {
                string Query = "SELECT * FROM admin.raee WHERE rae_id = ?";
                if (writeLock)
                    Query += DbUtils.GetSearchLockString();
                cmd.CommandText = DbUtils.QueryAdapt(Query, 1);
                // The previous statement's parameters are cleared so the one positional ? binds to
                // codice.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
                OdbcDataReader rd = cmd.ExecuteReader();
                // HasRows is read first so existence is reported even when rae is null.
                var Found = rd.HasRows;
                while (rae != null && rd.Read())
                    DbUtils.SqlRead(ref rd, ref rae);
                rd.Close();
                return Found;
            }
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref RaeeDb rae, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref rae);
            // Example: the caller read the row with rae_last_update T1, and another writer has
            // since saved T2. The locked reread returns T2, the values differ, and the modified
            // error is thrown. A row that is gone throws the deleted error instead.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                RaeeDb rec = new RaeeDb();
                if (!Search(ref cmd, rae.rae_id, ref rec, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (rec.rae_last_update != rae.rae_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // Both code and name must be non-blank for inserts, bulk inserts and updates; rewrites
            // and deletes skip this.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                if (string.IsNullOrWhiteSpace(rae.rae_code))
                    throw new RsaException(RsaException.CampoObbligatorioMsg, RsaException.CampoObbligatorioErr);

                if (string.IsNullOrWhiteSpace(rae.rae_name))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({rae.rae_id}) : name", RsaException.CampoObbligatorioErr);
            }

            switch (msg)
            {
                // The bulk path turns a duplicate-key insert into an update of the existing rae_id
                // and does not reload rae afterwards.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<RaeeDb>(ref cmd, DbMessage.DB_INSERT, ref rae, "admin.raee");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand<RaeeDb>(ref cmd, DbMessage.DB_UPDATE, ref rae, "admin.raee", "WHERE rae_id = ?");
                                // Added after SqlCommand's parameters so it binds to the WHERE ?
                                // at the end of the update.
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = rae.rae_id;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException e2)
                            {
                                if (DbUtils.IsDupKeyErr(e2))
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({rae.rae_id})", RsaException.DuplicateErr);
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
                        cmd.CommandText = DbUtils.SqlCommand<RaeeDb>(ref cmd, DbMessage.DB_INSERT, ref rae, "admin.raee");
                        cmd.ExecuteNonQuery();
                        // The reload is inside the try, so its ODBC errors get the same
                        // duplicate-key mapping as the insert.
                        Reload(ref cmd, ref rae);
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                            throw new RsaException(RsaException.DuplicateMsg + $" ({rae.rae_id})", RsaException.DuplicateErr);
                        throw;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand<RaeeDb>(ref cmd, DbMessage.DB_UPDATE, ref rae, "admin.raee", "WHERE rae_id = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = rae.rae_id;
                    cmd.ExecuteNonQuery();
                    // Reloading stores the new rae_last_update in rae for the next concurrency
                    // check.
                    Reload(ref cmd, ref rae);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:

                    // The delete runs directly after the concurrency check; no table is counted
                    // for references first.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.raee WHERE rae_id = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = rae.rae_id;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Copies the stored row back into rae and throws the deleted error when none exists. An id
        /// of 0 passes because Search reports 0 as found.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref RaeeDb rae)
        {
            if (!Search(ref cmd, rae.rae_id, ref rae))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
