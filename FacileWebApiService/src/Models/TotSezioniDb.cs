/*
 * Maps one row of admin.totsez, keyed by codice and anno, which holds two sets of six integer
 * progressives suffixed 0 to 5, and loads it through Search. Search follows the same steps as the
 * other total tables: reset the target, return true on a zero codice, and otherwise query on the
 * caller's command or on a short-lived connection of its own.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class TotSezioniDb
    {
        public short tse_flag { get; set; }
        public int tse_codice { get; set; }
        public int tse_anno { get; set; }
        /// <summary>
        /// tse_prog_iva_ and tse_prog_pag_ each run from 0 to 5 with single-digit suffixes, and are
        /// int rather than double.
        /// </summary>
        public int tse_prog_iva_0 { get; set; }
        public int tse_prog_iva_1 { get; set; }
        public int tse_prog_iva_2 { get; set; }
        public int tse_prog_iva_3 { get; set; }
        public int tse_prog_iva_4 { get; set; }
        public int tse_prog_iva_5 { get; set; }
        public int tse_prog_pag_0 { get; set; }
        public int tse_prog_pag_1 { get; set; }
        public int tse_prog_pag_2 { get; set; }
        public int tse_prog_pag_3 { get; set; }
        public int tse_prog_pag_4 { get; set; }
        public int tse_prog_pag_5 { get; set; }
        public string tse_user { get; set; }
        public DateTime? tse_last_update { get; set; }
        public string tse_unused { get; set; }

        public TotSezioniDb()
        {
            // this cannot be passed by ref in a class, so a local copy of the reference goes to
            // DbUtils.Initialize.
            TotSezioniDb ele = this;
            DbUtils.Initialize(ref ele);
        }

        public static string GetTableDescription()
        {
            return "Totali Sezioni";
        }

        public static bool Search(ref OdbcCommand cmd, int codice, int anno, ref TotSezioniDb tse, bool writeLock = false)
        {
            if (tse != null)
                DbUtils.Initialize(ref tse);
            // A zero codice returns true with tse reset and runs no query; a zero anno still
            // queries.
            if (codice == 0)
                return true;
            bool flag;
            if (cmd == null)
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    OdbcCommand cmd1 = new OdbcCommand()
                    {
                        Connection = connection
                    };
                    // cmd1 is not null, so this call runs the else branch on the new connection
                    // before the using block disposes it.
                    bool flag1 = TotSezioniDb.Search(ref cmd1, codice, anno, ref tse, writeLock);
                    connection.Close();
                    flag = flag1;
                }
            }
            else
            {
                // Here QueryAdapt runs on the bare SELECT and the lock suffix is appended
                // afterwards, so unlike the other Search methods the suffix never passes through
                // QueryAdapt.
                string str = DbUtils.QueryAdapt("SELECT * FROM admin.totsez WHERE tse_codice = ? AND tse_anno = ?", 1, 0);
                if (writeLock)
                    str = string.Concat(str, DbUtils.GetSearchLockString());
                cmd.CommandText = str;
                cmd.Parameters.Clear();
                // With positional binding, codice fills the first ? and anno the second.
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
                cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
                OdbcDataReader reader = cmd.ExecuteReader();
                // HasRows is taken before the loop, so a null tse still gets a true or false
                // answer about whether the key exists.
                bool hasRows = reader.HasRows;
                while (tse != null && reader.Read())
                    DbUtils.SqlRead(ref reader, ref tse);
                reader.Close();
                return hasRows;
            }
            return flag;
        }
    }
}
