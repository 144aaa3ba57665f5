/*
 * Stores ticket-restaurant issuers in admin.tickrest, keyed by tck_codice. Search loads a row,
 * opening a private connection when no command is passed, and Reload reuses Search to refresh an
 * object after a write. Before update, rewrite, delete and clear, Write checks that the stored row
 * exists and that its last-update stamp matches. It requires the customer to exist before insert
 * and update, and refuses to delete an issuer still referenced in admin.scontri1. Inserts that hit
 * a duplicate key move on to the next code.
 */
using System;
using System.Data;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using static FacileWebApiService.Helpers.RsaException;
using static FacileWebApiService.Helpers.DbUtils;

namespace FacileWebApiService.Models
{
    // Tickets Restaurant
    public class TicketsRestaurantDb
    {
        public int tck_codice { get; set; }              // 9 cifre
        public string tck_desc { get; set; }
        public int tck_cli { get; set; }                 // Codice Cliente
        public float tck_commissione { get; set; }       // Commissione (come percentuale)
        public float[] tck_taglio { get; set; }          // Tagli Transazioni
        public string tck_user { get; set; }             // Utente
        public DateTime? tck_created_at { get; set; }    // Data creazione 
        public DateTime? tck_last_update { get; set; }    // Data di creazione o data di ultima modifica
        public bool tck_celiaci { get; set; }            // Celiaci


        // Constructors //
        // ============ //

        public TicketsRestaurantDb()
        {
            // A local copy is needed because this cannot be passed by ref in a class.
            var self = this;
            Initialize<TicketsRestaurantDb>(ref self, false);
        }

        // Method: GetTableDescription
        // Don't remove this method
        // ============================================= 

        public static string GetTableDescription() => "Ticket Restaurant";


        // Method: Search
        // ==============
        //
        public static bool Search(ref OdbcCommand cmd, int codice, ref TicketsRestaurantDb tck, bool writeLock = false)
        {
            // The reset happens before the code-0 shortcut, so a code of 0 returns true with a
            // freshly initialized target.
            if (tck != null)
                Initialize<TicketsRestaurantDb>(ref tck, false);

            if (codice == 0)
                return true;

            else if (cmd == null)
            {
                // Without a command, a private connection runs the same search and is closed in
                // finally if anything throws.
                OdbcConnection conn = null;
                try
                {
                    conn = new OdbcConnection(GetConnectionString());
                    conn.Open();
                    OdbcCommand lcmd = new OdbcCommand() { Connection = conn };
                    var ret = Search(ref lcmd, codice, ref tck, writeLock);
                    conn.Close();
                    return ret;
                }
                finally
                {
                    if (conn != null)
                        if (conn.State != ConnectionState.Closed)
                            conn.Close();
                }
            }

            string sql = "SELECT * FROM admin.tickrest WHERE tck_codice = ?";

            if (writeLock) sql += GetSearchLockString();

            cmd.CommandText = QueryAdapt(sql, 1L, 0L);
            cmd.Parameters.Clear();

            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

            var rd = cmd.ExecuteReader();

            // Found is taken from HasRows, so it is valid even when tck is null and nothing is
            // read; with several rows the last one fills tck.
            bool found = rd.HasRows;

            while (tck != null && rd.Read())
                SqlRead<TicketsRestaurantDb>(ref rd, ref tck);

            rd.Close();

            return found;
        }

        // Method: Write
        // =============
        //
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref TicketsRestaurantDb tck, ref object obj, bool joined = false)
        {
            Trim<TicketsRestaurantDb>(ref tck);

            // The stored row is re-read under a lock: a missing row fails as deleted and a
            // differing last-update stamp fails as modified. A stale copy therefore cannot
            // overwrite or remove newer data. Bulk inserts skip this check.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                TicketsRestaurantDb dbtck = new TicketsRestaurantDb();

                if (!Search(ref cmd, tck.tck_codice, ref dbtck, true))
                    throw new RsaException(DeletedMsg, DeletedErr);

                if (dbtck.tck_last_update != tck.tck_last_update)
                    throw new RsaException(ModifiedMsg, ModifiedErr);
            }

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                case DbMessage.DB_UPDATE:
                    // The customer is looked up with a null target and only the bool result is
                    // used, so an unknown tck_cli stops the insert or update.
                    ClientiDb cli = null;
                    if (!ClientiDb.Search(ref cmd, tck.tck_cli, ref cli))
                        throw new RsaException(ClientiMsg, ClientiErr);
                    break;
            }

            switch (msg)
            {
                // Bulk insert skips the customer check, the duplicate-key retry and the reload.
                case DbMessage.DB_BULK_INS:
                    cmd.CommandText = SqlCommand<TicketsRestaurantDb>(ref cmd, DbMessage.DB_BULK_INS, ref tck, "admin.tickrest");
                    cmd.ExecuteNonQuery();
                    break;

                case DbMessage.DB_INSERT:
                    // On a duplicate key the code is bumped and the insert rebuilt: if 100 is
                    // taken it tries 101, then 102, until one succeeds. Any other ODBC error
                    // escapes the loop.
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = SqlCommand<TicketsRestaurantDb>(ref cmd, DbMessage.DB_INSERT, ref tck, "admin.tickrest");
                            cmd.ExecuteNonQuery();
                            // After a successful insert the object is re-read, so the caller holds
                            // the row as stored.
                            Reload(ref cmd, ref tck, joined);
                        }
                        catch (OdbcException err)
                        {
                            if (IsDupKeyErr(err))
                            {
                                tck.tck_codice++;
                                continue;
                            }
                            else throw;
                        }
                        break;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = SqlCommand<TicketsRestaurantDb>(ref cmd, DbMessage.DB_UPDATE, ref tck, "admin.tickrest", "WHERE tck_codice = ?");

                    // Bound after SqlCommand for the single WHERE placeholder; ODBC matches by
                    // position, not by the name given here.
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = tck.tck_codice;
                    cmd.ExecuteNonQuery();

                    // The reload leaves the caller holding the row as stored, which is what the
                    // next write's last-update comparison is made against.
                    Reload(ref cmd, ref tck, joined);                    
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Deletion is refused while any row in admin.scontri1 names this code in one
                    // of five ticket columns. The same value is bound five times because each ? is
                    // a separate positional parameter.
                    cmd.CommandText = QueryAdapt("SELECT COUNT(*) FROM admin.scontri1 WHERE sco_tck_0 = ? OR sco_tck_1 = ? OR sco_tck_2 = ? OR sco_tck_3 = ? OR sco_tck_4 = ?", 0L, 0L);
                    // Clearing drops the parameter left on the command by the locking Search.
                    cmd.Parameters.Clear();

                    cmd.Parameters.Add("@cod1", OdbcType.Int).Value = tck.tck_codice;
                    cmd.Parameters.Add("@cod2", OdbcType.Int).Value = tck.tck_codice;
                    cmd.Parameters.Add("@cod3", OdbcType.Int).Value = tck.tck_codice;
                    cmd.Parameters.Add("@cod4", OdbcType.Int).Value = tck.tck_codice;
                    cmd.Parameters.Add("@cod5", OdbcType.Int).Value = tck.tck_codice;

                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(CancelMsg, CancelErr);

                    cmd.CommandText = QueryAdapt("DELETE FROM admin.tickrest WHERE tck_codice = ?", 0L, 0L);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = tck.tck_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        // Method: Reload
        // ==============
        //
        public static void Reload(ref OdbcCommand cmd, ref TicketsRestaurantDb tck, bool joined)
        {
            // Search resets tck and then fills it from the stored row; if the row is gone the call
            // fails as deleted.
            if (!Search(ref cmd, tck.tck_codice, ref tck)) throw new RsaException(DeletedMsg, DeletedErr);
        }
    }
}
