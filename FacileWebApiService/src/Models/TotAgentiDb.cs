/*
 * Holds one row of the admin.totage table, keyed by year and code, and loads it through Search.
 * Search either reuses a command the caller already has open or opens its own connection and calls
 * itself again with a new command, so the query logic lives in one branch only. The caller's
 * object is reset first and then filled from each matching row.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    public class TotAgentiDb
    {
        public int toa_anno { get; set; }
        public int toa_codice { get; set; }
        public double toa_pro_per { get; set; }
        public double toa_fat_per { get; set; }
        public double toa_pro_annua { get; set; }
        public double toa_fat_annuo { get; set; }
        /// <summary>
        /// toa_rit and toa_ena are single-precision float, while the other amounts in this class
        /// are double.
        /// </summary>
        public float toa_rit { get; set; }
        public float toa_ena { get; set; }
        public double toa_massimale { get; set; }
        public double toa_provvigione { get; set; }
        public string toa_user { get; set; }
        public DateTime? toa_last_update { get; set; }

        public TotAgentiDb()
        {
            // A class cannot pass this by ref, so a local holding the same reference is handed to
            // DbUtils.Initialize instead.
            TotAgentiDb ele = this;
            DbUtils.Initialize(ref ele);
        }
        public static bool Search(ref OdbcCommand cmd, int anno, int codice, ref TotAgentiDb toa, bool writeLock = false)
        {
            if (toa != null)
                DbUtils.Initialize(ref toa);
            // A zero code skips the query and reports true, leaving toa as it was just
            // initialized.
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
                    bool flag1 = TotAgentiDb.Search(ref cmd1, anno, codice, ref toa, writeLock);
                    connection.Close();
                    flag = flag1;
                }
            }
            else
            {
                string str = "SELECT * FROM admin.totage WHERE toa_anno = ? AND toa_codice = ?";
                if (writeLock)
                    str = string.Concat(str, DbUtils.GetSearchLockString());
                cmd.CommandText = DbUtils.QueryAdapt(str, 1, 0);
                cmd.Parameters.Clear();
                // ODBC binds ? markers by position, so these Adds must follow the WHERE clause
                // order: anno first, codice second.
                cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
                OdbcDataReader reader = cmd.ExecuteReader();
                // HasRows is captured before reading, so a null toa still gives an existence
                // check: the loop is skipped but the return value reflects the query.
                bool hasRows = reader.HasRows;
                while (toa != null && reader.Read())
                    DbUtils.SqlRead(ref reader, ref toa);
                reader.Close();
                return hasRows;
            }
            return flag;
        }
    }
}
