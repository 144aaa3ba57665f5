/*
 * Maps rows of admin.descriz1 to objects and reads and writes them over ODBC. Search loads a row
 * by des_codice, either on the caller's command or on a connection it opens itself. Write runs on
 * the caller's command and handles insert, bulk insert, update, rewrite, delete and clear. For the
 * update, rewrite, delete and clear kinds it first re-reads the row under lock and compares
 * des_last_update, so the change fails if another writer got there first. Reload re-reads a row
 * after a write and fails if the row is gone.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class DescrizDb
    {
        public int des_codice { get; set; }
        public string des_user { get; set; } 
        public DateTime? des_last_update { get; set; }
        public string des_newdes { get; set; } 

        public DescrizDb()
        {
            // `this` cannot be passed by ref inside a class, so a local copy of the reference is
            // handed to DbUtils.Initialize.
            DescrizDb self = this;
            DbUtils.Initialize(ref self);
        }

        public static string GetTableDescription() => "Descrizioni Particolari"; 

        public static bool Search(ref OdbcCommand cmd, int codice, ref DescrizDb des, bool writeLock = false)
        {
            // The object is reset before the zero check, so a code of 0 returns true and leaves
            // des in its reset state.
            if (des != null)
                 DbUtils.Initialize(ref des);
            if (codice == 0)
                return true;
            // With no command, a connection is opened from connection string 0 and the method
            // calls itself with a local command; the using declaration disposes the connection
            // afterward.
            if (cmd == null) {
                using OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0));
                conn.Open();
                OdbcCommand cmdLocal = new OdbcCommand { Connection = conn };
                bool rtn = Search(ref cmdLocal, codice, ref des, writeLock);
                conn.Close();
                return rtn;
            }
            string sql = "SELECT * FROM admin.descriz1 WHERE des_codice = ?";
            // The lock suffix is added only on request; Write asks for it so the row stays held
            // while the timestamps are compared.
            if (writeLock)
                 sql += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sql, 1);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            OdbcDataReader rd = cmd.ExecuteReader();
            // The result comes from HasRows, so it is true even when des is null and nothing is
            // copied; if several rows match, the last one read wins.
            bool retValue = rd.HasRows;
            while (des != null && rd.Read())
                DbUtils.SqlRead(ref rd, ref des);
            rd.Close();
            return retValue;
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref DescrizDb des, ref object obj, 
               bool joined = false) 
        {
            // Values are trimmed and uppercased before any comparison or SQL is built from them.
            DbUtils.Trim(ref des);
            DbUtils.ToUpper(ref des);
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE ||
                msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE) {
                // If the row is missing, the write fails as deleted; if its des_last_update
                // differs from the caller's copy, for example null against a stored value, it
                // fails as modified.
                DescrizDb des1 = new DescrizDb();
                if (!Search(ref cmd, des.des_codice, ref des1, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (des1.des_last_update != des.des_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }
            switch (msg) {
                case DbMessage.DB_INSERT: {
                    // On a duplicate key the code is raised by one and the insert retried, so if
                    // 10 is taken, 11 is tried next. A successful insert then reloads the stored
                    // row into des.
                    while (true) {
                        try {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref des, "admin.descriz1");
                            cmd.ExecuteNonQuery();
                            Reload(ref cmd, ref des);
                        } catch (OdbcException e) {
                            if (DbUtils.IsDupKeyErr(e)) {
                                des.des_codice++;
                                continue;
                            }
                            throw;
                        }
                        break;
                    }
                    break;
                } 
                case DbMessage.DB_BULK_INS: {
                    try {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, 
                             ref des, "admin.descriz1");
                        cmd.ExecuteNonQuery();
                    } catch (OdbcException e) {
                        // A duplicate key in bulk mode turns the insert into an update of the same
                        // code. A duplicate error during that update is reported with the code
                        // appended, and unlike the other write kinds there is no reload.
                        if (DbUtils.IsDupKeyErr(e)) {
                            try {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, 
                                     ref des, "admin.descriz1", "WHERE des_codice = ?");
                                // Binds the code to the trailing WHERE placeholder.
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = des.des_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException ex) {
                                if (DbUtils.IsDupKeyErr(ex))
                                    throw new RsaException(RsaException.DuplicateMsg + 
                                        $" ({des.des_codice})", RsaException.DuplicateErr);
                                throw;
                            }
                        }
                        else
                            throw;
                    }
                    break;
                }
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref des, "admin.descriz1", 
                         "WHERE des_codice = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = des.des_codice;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref des);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Deletion is refused while any admin.fornito1 row refers to this code through
                    // for_nota.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fornito1 WHERE for_nota = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = des.des_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.descriz1 WHERE des_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = des.des_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }
        /// <summary>
        /// Overwrites des with the stored row and fails as deleted if no row has its code.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref DescrizDb des)
        {
            if (!Search(ref cmd, des.des_codice, ref des))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
