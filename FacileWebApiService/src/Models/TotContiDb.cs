/*
 * Maps one row of admin.totconti, identified by the five-part key mas, con, sot, sez and anno, and
 * reads it through Search. Search resets the target, returns early on a zero mas, and otherwise
 * runs a parameterized SELECT. It uses either the caller's command or a connection that it opens,
 * uses and closes itself. The return value says whether any row matched, whether or not an object
 * was supplied to fill.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    public class TotContiDb
    {
        public short tco_flag { get; set; }
        public int tco_mas { get; set; }
        public int tco_con { get; set; }
        public int tco_sot { get; set; }
        public int tco_sez { get; set; }
        public int tco_anno { get; set; }
        public double tco_dare_per { get; set; }
        public double tco_avere_per { get; set; }
        public double tco_saldo_per { get; set; }
        public double tco_dare_ann { get; set; }
        public double tco_avere_ann { get; set; }
        public double tco_saldo_ann { get; set; }
        public double tco_impo_ann { get; set; }
        public double tco_imposta_ann { get; set; }
        public double tco_esente_ann { get; set; }
        public double tco_non_imp_ann { get; set; }
        public int tco_fat_ann { get; set; }
        public int tco_note_ann { get; set; }
        public int tco_insoluti_ann { get; set; }
        public double tco_tot_ins_ann { get; set; }
        public string tco_user { get; set; }
        public DateTime? tco_last_update { get; set; }
        public string tco_unused { get; set; }

        public TotContiDb()
        {
            // this cannot be passed by ref in a class, so a local copy of the reference goes to
            // DbUtils.Initialize.
            TotContiDb ele = this;
            DbUtils.Initialize(ref ele);
        }

        /// <summary>
        /// Returns a fixed human-readable label for the table and does not touch the database.
        /// </summary>
        public static string GetTableDescription()
        {
            return "Totale Conti";
        }

        public static bool Search(ref OdbcCommand cmd, int mas, int con, int sot, int sez, int anno, ref TotContiDb tco, bool writeLock = false)
        {
            if (tco != null)
                DbUtils.Initialize(ref tco);
            // Only mas is tested. A zero mas returns true with tco reset, while zeros in con, sot,
            // sez or anno still go to the query.
            if (mas == 0)
                return true;
            bool flag;
            if (cmd == null)
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    // The nested call receives this new command on the new connection and, since
                    // cmd1 is not null, takes the else branch. The using block disposes the
                    // connection after the result has been copied into flag.
                    OdbcCommand cmd1 = new OdbcCommand()
                    {
                        Connection = connection
                    };
                    bool flag1 = TotContiDb.Search(ref cmd1, mas, con, sot, sez, anno, ref tco, writeLock);
                    connection.Close();
                    flag = flag1;
                }
            }
            else
            {
                string str = "SELECT * FROM admin.totconti WHERE tco_mas = ? AND tco_con = ? AND tco_sot = ? AND tco_sez = ? AND tco_anno = ?";
                if (writeLock)
                    str = string.Concat(str, DbUtils.GetSearchLockString());
                cmd.CommandText = DbUtils.QueryAdapt(str, 1, 0);
                cmd.Parameters.Clear();
                // ODBC binds ? markers by position, so these five Adds must stay in the same order
                // as the WHERE clause. The @ names are not what links them.
                cmd.Parameters.Add("@mas", OdbcType.Int).Value = mas;
                cmd.Parameters.Add("@con", OdbcType.Int).Value = con;
                cmd.Parameters.Add("@sot", OdbcType.Int).Value = sot;
                cmd.Parameters.Add("@sez", OdbcType.Int).Value = sez;
                cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
                OdbcDataReader reader = cmd.ExecuteReader();
                bool hasRows = reader.HasRows;
                // If several rows share the key, SqlRead is called for each one on the same tco
                // instance.
                while (tco != null && reader.Read())
                    DbUtils.SqlRead(ref reader, ref tco);
                reader.Close();
                return hasRows;
            }
            return flag;
        }
    }
}
