/*
 * Maps one row of admin.artubica, keyed by ubi_dep and ubi_art, onto a mutable record and reads or
 * writes it through ODBC. Search fills the record from a key lookup, and it opens its own
 * connection when no command is given. Write runs inserts, updates and deletes on the caller's
 * command. For anything but an insert, it first rereads the stored row with the lock clause and
 * compares ubi_last_update to reject stale edits. After an insert or update, Reload rereads the
 * row so the caller's record holds what the database stored.
 */
using System;
using System.Data.Odbc;
using System.Data.Common;
using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;
using System.Text.Json;

namespace FacileWebApiService.Models
{
    public class ArtUbicaDb
    {
        public int ubi_dep { get; set; }
        public string ubi_art { get; set; }
        public string ubi_ubicazione { get; set; }
        public DateTime? ubi_datainv { get; set; }
        public double ubi_scorta_min { get; set; }
        public double ubi_scorta_max { get; set; }
        public string ubi_user { get; set; }
        public DateTime? ubi_created_at { get; set; }
        /// <summary>
        /// Serves as the concurrency token: Write refuses to update or delete when the stored value
        /// differs from the one held here.
        /// </summary>
        public DateTime? ubi_last_update { get; set; }
        public DateTime? ubi_last_bat_print { get; set; }
                
        public ArtUbicaDb()
        {
            // A class instance cannot pass this by ref, so a local copy of the reference is handed
            // to DbUtils.Initialize, which works on the same object.
            ArtUbicaDb ubi = this;
            DbUtils.Initialize(ref ubi);
        }

        public static string GetTableDescription()
        {
            return "Ubicazioni";
        }

        public static bool Search(ref OdbcCommand cmd, int dep, string codice, ref ArtUbicaDb ubi, bool writeLock = false)
        {
            // Resetting first keeps a failed lookup from leaving earlier values in the record. A
            // null record skips the read loop below, so the call only checks whether the row
            // exists.
            if (ubi != null)
                DbUtils.Initialize(ref ubi);

            // With no command, a connection is opened just for this lookup and the call recurses
            // on a command bound to it. The using declaration disposes the connection when the
            // method returns.
            if (cmd is null)
            {
                using OdbcConnection con = new OdbcConnection(DbUtils.GetConnectionString());
                con.Open();
                OdbcCommand newCmd = new OdbcCommand { Connection = con };
                bool ret = Search(ref newCmd, dep, codice, ref ubi, writeLock);
                con.Close();
                return ret;
            }
            string sql = "SELECT * FROM admin.artubica WHERE ubi_dep = ? AND ubi_art = ?";
            if (writeLock)
                sql += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sql);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@dep", OdbcType.Int).Value = dep;
            cmd.Parameters.Add("@art", OdbcType.VarChar).Value = (object)codice ?? DBNull.Value;
            OdbcDataReader cur = cmd.ExecuteReader();
            // HasRows is captured before reading, so the result reports existence even when ubi is
            // null and nothing is read. If several rows came back, each would overwrite the record
            // in turn and the last would win.
            bool exist = cur.HasRows;
            while (ubi != null && cur.Read())
                DbUtils.SqlRead(ref cur, ref ubi);
            cur.Close();
            return exist;
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ArtUbicaDb ubi, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref ubi);

            if (msg is DbMessage.DB_UPDATE or DbMessage.DB_DELETE or
                      DbMessage.DB_CLEAR or DbMessage.DB_REWRITE)
            {
                //Check data ultima modifica
                ArtUbicaDb curArtUbic = new ArtUbicaDb();
                // The stored row is read with writeLock set, so the lock clause is appended.
                // Example: the caller loaded the row with ubi_last_update T1 and another writer
                // then saved T2, so the comparison fails and ModifiedErr is thrown. A vanished row
                // gives DeletedErr instead.
                if (!Search(ref cmd, ubi.ubi_dep, ubi.ubi_art, ref curArtUbic, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (curArtUbic.ubi_last_update != ubi.ubi_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }
            switch (msg)
            {
                default:
                    break;
                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<ArtUbicaDb>(ref cmd, DbMessage.DB_INSERT, ref ubi, "admin.artubica");
                        cmd.ExecuteNonQuery();
                        Reload(ref cmd, ref ubi, joined);
                    }
                    catch (OdbcException ex)
                    {
                        // A duplicate key becomes DuplicateErr; any other ODBC error propagates
                        // unchanged.
                        if (DbUtils.IsDupKeyErr(ex))
                            throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
                        throw;
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // Rewrite runs the same UPDATE as update. The key values are appended after
                    // whatever SqlCommand placed on cmd, because ODBC binds ? markers by position
                    // and the WHERE markers come last.
                    cmd.CommandText = DbUtils.SqlCommand<ArtUbicaDb>(ref cmd, DbMessage.DB_UPDATE, ref ubi, "admin.artubica", "WHERE ubi_dep = ? AND ubi_art = ?");
                    cmd.Parameters.Add("@dep", OdbcType.Int).Value = ubi.ubi_dep;
                    cmd.Parameters.Add("@art", OdbcType.VarChar).Value = (object)ubi.ubi_art ?? DBNull.Value;
                    cmd.ExecuteNonQuery();                    
                    Reload(ref cmd, ref ubi, joined);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Delete builds its own statement, so the parameters are cleared before the
                    // key is bound. No reload follows because the row is gone.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.artubica WHERE ubi_dep = ? AND ubi_art = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = ubi.ubi_dep;
                    cmd.Parameters.Add("@art", OdbcType.VarChar).Value = (object)ubi.ubi_art ?? DBNull.Value;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }
        public static void Reload(ref OdbcCommand cmd, ref ArtUbicaDb ubi, bool joined)
        {
            // Search refills the caller's record in place. If the row is missing after the write,
            // DeletedErr is raised.
            if (!Search(ref cmd, ubi.ubi_dep, ubi.ubi_art, ref ubi))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
