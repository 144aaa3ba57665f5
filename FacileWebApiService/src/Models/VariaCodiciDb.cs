/*
 * Maps rows of admin.varcodart, each pairing an old and a new article code under a numeric
 * vco_codice key, and reads or writes them through ODBC. Blank proposes the next key, one past the
 * highest stored. Search looks a row up, opening its own connection when given no command. Write
 * trims and uppercases the record, then checks vco_last_update under lock before an update,
 * rewrite, delete or clear. On insert, it keeps raising the key until the insert no longer
 * collides, while bulk insert skips rows whose key already exists.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class VariaCodiciDb
    {
        public int vco_codice { get; set; }
        public string vco_old_codice { get; set; }
        public string vco_new_codice { get; set; }
        public DateTime? vco_applicato { get; set; }
        public DateTime? vco_created_at { get; set; }
        public string vco_user { get; set; }
        /// <summary>
        /// Write compares this against the stored row and rejects the change when they differ.
        /// </summary>
        public DateTime? vco_last_update { get; set; }

        public VariaCodiciDb()
        {
            // this is read-only in a class, so a local reference carries it into
            // DbUtils.Initialize.
            VariaCodiciDb vco = this;
            DbUtils.Initialize(ref vco);
        }

        public static bool Search(ref OdbcCommand cmd, int codice, ref VariaCodiciDb vco, bool writeLock = false)
        {
            if (vco != null)
                DbUtils.Initialize(ref vco);

            // Key zero is reported as found without touching the database, and the record stays
            // initialized. Because this check comes before the connection check, no connection is
            // opened either.
            if (codice == 0)
                return true;

            // With no command, a connection is opened for this lookup and the call recurses on a
            // command bound to it. The using declaration disposes the connection on return.
            if (cmd is null)
            {
                using OdbcConnection con = new OdbcConnection(DbUtils.GetConnectionString());
                con.Open();
                OdbcCommand newCmd = new OdbcCommand { Connection = con };
                bool ret = Search(ref newCmd, codice, ref vco, writeLock);
                con.Close();
                return ret;
            }
            string sql = "SELECT * FROM admin.varcodart WHERE vco_codice = ?";
            if (writeLock)
                sql += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sql);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            OdbcDataReader cur = cmd.ExecuteReader();
            // HasRows is read before any row, so existence is reported even when vco is null and
            // nothing is read.
            bool exist = cur.HasRows;
            while (vco != null && cur.Read())
                DbUtils.SqlRead(ref cur, ref vco);
            cur.Close();
            return exist;
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref VariaCodiciDb vco, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref vco);
            // Trimming and uppercasing happen before the concurrency check and the SQL, so the
            // normalized record is the one compared and stored.
            DbUtils.ToUpper(ref vco);

            if (msg is DbMessage.DB_UPDATE or DbMessage.DB_DELETE or
                      DbMessage.DB_CLEAR or DbMessage.DB_REWRITE)
            {
                //Check data ultima modifica
                VariaCodiciDb curVaco = new VariaCodiciDb();
                // The stored row is read with writeLock set. Example: the caller holds T1 as the
                // last update and the stored row shows T2, so ModifiedErr is thrown.
                if (!Search(ref cmd, vco.vco_codice, ref curVaco, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (curVaco.vco_last_update != vco.vco_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }
            switch (msg)
            {
                default:
                    if (msg == DbMessage.DB_BULK_INS)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand<VariaCodiciDb>(ref cmd, DbMessage.DB_INSERT, ref vco, "admin.varcodart");
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException ex)
                        {
                            // A duplicate key leaves the existing row untouched and this record
                            // unwritten; any other error propagates.
                            if (!DbUtils.IsDupKeyErr(ex))
                                throw;
                            break;
                        }
                    }
                    break;
                case DbMessage.DB_INSERT:
                    // The loop ends only on a successful insert or on a non-duplicate error.
                    // Example: the record holds key 7, and rows 7 and 8 exist. The insert fails
                    // twice, the key becomes 9, the insert succeeds, and Reload fills the record
                    // from row 9.
                    while(true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand<VariaCodiciDb>(ref cmd, DbMessage.DB_INSERT, ref vco, "admin.varcodart");
                            cmd.ExecuteNonQuery();
                            Reload(ref cmd, ref vco);
                            break;
                        }
                        catch (OdbcException ex)
                        {
                            if (!DbUtils.IsDupKeyErr(ex))
                                throw;
                            else
                                vco.vco_codice++;
                        }
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand<VariaCodiciDb>(ref cmd, DbMessage.DB_UPDATE, ref vco, "admin.varcodart", "WHERE vco_codice = ?");
                    // The key is appended after SqlCommand's parameters because ODBC binds ?
                    // markers by position and the WHERE marker comes last.
                    cmd.Parameters.Add("numero", OdbcType.Int).Value = vco.vco_codice;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref vco);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.varcodart WHERE vco_codice = ?");
                    // Delete builds its own statement, so the parameters are cleared before the
                    // key is bound.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("codice", OdbcType.Int).Value = vco.vco_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }
        public static void Reload(ref OdbcCommand cmd, ref VariaCodiciDb vco)
        {
            // Refills the caller's record in place. A missing row raises DeletedErr.
            if (!Search(ref cmd, vco.vco_codice, ref vco, false))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }

        public static void Blank(ref OdbcCommand cmd, ref VariaCodiciDb vco)
        {
            // The record is reset before the key is proposed, so any earlier field values are
            // discarded.
            DbUtils.Initialize(ref vco);
            if (cmd is null)
            {
                using OdbcConnection con = new OdbcConnection(DbUtils.GetConnectionString());
                con.Open();
                OdbcCommand newCmd = new OdbcCommand { Connection = con };
                Blank(ref newCmd, ref vco);
                con.Close();
                return;
            }
            // The key starts at 1 and the highest stored key is added to it. Example: a highest
            // stored key of 41 gives 42, and an empty table leaves 1.
            vco.vco_codice = 1;
            cmd.CommandText = DbUtils.QueryAdapt("SELECT vco_codice FROM admin.varcodart ORDER BY vco_codice DESC");
            OdbcDataReader rdr = cmd.ExecuteReader();
            // Only the first row of the descending order is read, and that row holds the largest
            // key.
            if (rdr.Read())
                vco.vco_codice += rdr.GetInt32(rdr.GetOrdinal("vco_codice"));
            rdr.Close();
        }

    }
}
