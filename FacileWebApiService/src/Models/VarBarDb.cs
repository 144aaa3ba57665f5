/*
 * Stores barcode change records in admin.varbar, identified by vba_serial. Search loads one row by
 * serial into a VarBarDb and opens a private connection when no command is supplied. For update,
 * rewrite, delete or clear, Write uses Search with a lock to confirm the row still exists and is
 * unchanged. It then runs the matching statement, and inserts retry with the next serial on a
 * duplicate key.
 */
using System;
using System.Data;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using static FacileWebApiService.Helpers.RsaException;
using static FacileWebApiService.Helpers.DbUtils;

namespace FacileWebApiService.Models
{
    // Variazioni Codici a barre
    public class VarBarDb
    {
        public short vba_flag { get; set; }            // Flag
        public int vba_serial { get; set; }            // Serial
        public DateTime? vba_data { get; set; }        // Data/Ora
        public string vba_barcode { get; set; }        // Codice a Barre
        public string vba_newart { get; set; }         // Nuovo Codice Articolo
        public string vba_newartexp { get; set; }
        public string vba_oldart { get; set; }         // Vecchio Codice Articolo
        public string vba_oldartexp { get; set; }
        public int vba_idxtag { get; set; }
        public short vba_tab_col { get; set; }
        public int vba_cod_col { get; set; }
        public string vba_user { get; set; }           // Utente
        public DateTime? vba_last_update { get; set; } // Data di creazione o data di ultima modifica
        public int vba_tipo { get; set; }              // Tipo
        public string vba_unused { get; set; }

        // Constructors //
        // ============ //

        public VarBarDb()
        {
            // this is read-only in a class, so a local copy is passed by ref to Initialize.
            var self = this;
            Initialize<VarBarDb>(ref self, false);
        }

        // Method: GetTableDescription
        // Don't remove this method
        // ============================================= 

        public static string GetTableDescription() => "Variazioni Codici a Barre";

        // Method: Search
        // ==============
        //
        public static bool Search(ref OdbcCommand cmd, int codice, ref VarBarDb vba, bool writeLock = false)
        {
            if (vba != null)
                Initialize<VarBarDb>(ref vba, false);

            // The parameter named codice is matched against vba_serial; 0 returns true without a
            // query, after the target has been reset.
            if (codice == 0)
                return true;

            else if (cmd == null)
            {
                // Without a command, a private connection runs the same search and is closed in
                // finally if the search throws.
                OdbcConnection conn = null;
                try
                {
                    conn = new OdbcConnection(GetConnectionString());
                    conn.Open();
                    OdbcCommand lcmd = new OdbcCommand() { Connection = conn };
                    var ret = Search(ref lcmd, codice, ref vba, writeLock);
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

            string sql = "SELECT * FROM admin.varbar WHERE vba_serial = ?";

            if (writeLock) sql += GetSearchLockString();

            cmd.CommandText = QueryAdapt(sql, 1L, 0L);
            cmd.Parameters.Clear();

            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

            var rd = cmd.ExecuteReader();

            // Found comes from HasRows, so it holds even when vba is null; if several rows match,
            // the last one read fills vba.
            bool found = rd.HasRows;

            while (vba != null && rd.Read())
            {
                if (vba != null)
                    SqlRead<VarBarDb>(ref rd, ref vba);
            }

            rd.Close();

            return found;
        }

        // Method: Write
        // =============
        //
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref VarBarDb vba, ref object obj, bool joined = false)
        {
            Trim<VarBarDb>(ref vba);

            // The stored row is re-read with a lock: a missing row fails as deleted, and a
            // last-update stamp differing from the caller's copy fails as modified.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                VarBarDb dbvba = new VarBarDb();

                if (!Search(ref cmd, vba.vba_serial, ref dbvba, true))
                    throw new RsaException(DeletedMsg, DeletedErr);

                if (dbvba.vba_last_update != vba.vba_last_update)
                    throw new RsaException(ModifiedMsg, ModifiedErr);
            }

            // Insert, update and rewrite write the row; delete and clear remove it.
            switch (msg)
            {
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    cmd.CommandText = "DELETE FROM admin.varbar WHERE vba_serial = ?";
                    // Clearing removes the serial parameter that the locking Search left on the
                    // command.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = vba.vba_serial;
                    cmd.ExecuteNonQuery();
                    break;
                case DbMessage.DB_INSERT:
                    // On a duplicate key the serial is bumped and the insert rebuilt, so if 500 is
                    // taken it tries 501 and onward. Other ODBC errors escape, and a successful
                    // insert is not reloaded.
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = SqlCommand<VarBarDb>(ref cmd, DbMessage.DB_INSERT, ref vba, "admin.varbar");
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException err)
                        {
                            if (IsDupKeyErr(err))
                            {
                                vba.vba_serial++;
                                continue;
                            }
                            else throw;
                        }
                        break;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // Rewrite is sent as an update; the serial is bound after SqlCommand for the
                    // WHERE placeholder, which ODBC matches by position.
                    cmd.CommandText = SqlCommand<VarBarDb>(ref cmd, DbMessage.DB_UPDATE, ref vba, "admin.varbar", "WHERE vba_serial = ?");

                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = vba.vba_serial;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }
    }
}
