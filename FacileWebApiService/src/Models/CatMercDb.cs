using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// Row of admin.catmerc1, the product categories (ana_mer of an article), keyed by mer_codice.
    /// An agent paid by category (age_da = "CAT_MER") earns on a document row the commission of the
    /// first band whose discount limit mer_sco_N covers the row's total discount (mer_pro_N).
    /// </summary>
    public class CatMercDb
    {
        public int mer_codice { get; set; }
        public string mer_desc { get; set; }
        public string mer_abbr { get; set; }
        public double mer_sco_1 { get; set; }
        public double mer_pro_1 { get; set; }
        public double mer_sco_2 { get; set; }
        public double mer_pro_2 { get; set; }
        public double mer_sco_3 { get; set; }
        public double mer_pro_3 { get; set; }
        public double mer_sco_4 { get; set; }
        public double mer_pro_4 { get; set; }
        public double mer_sco_5 { get; set; }
        public double mer_pro_5 { get; set; }
        public DateTime? mer_last_update { get; set; }

        public CatMercDb()
        {
            CatMercDb mer = this;
            DbUtils.Initialize(ref mer);
        }

        public static string GetTableDescription()
        {
            return "Categorie Merceologiche";
        }

        /// <summary>
        /// Reads the category codice into mer (which may be null to test existence only). Code 0
        /// means "none" and counts as found without a query.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref CatMercDb mer, bool writeLock = false)
        {
            if (mer != null) DbUtils.Initialize(ref mer);
            if (codice == 0) return true;

            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var cm = new OdbcCommand { Connection = conn };
                    bool found = Search(ref cm, codice, ref mer, writeLock);
                    conn.Close();
                    return found;
                }
            }

            string sqlCmd = "SELECT * FROM admin.catmerc1 WHERE mer_codice = ?";
            if (writeLock) sqlCmd += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sqlCmd, 1);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            OdbcDataReader dr = cmd.ExecuteReader();
            bool result = dr.HasRows;
            while (mer != null && dr.Read())
            {
                DbUtils.SqlRead(ref dr, ref mer);
            }
            dr.Close();
            return result;
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref CatMercDb mer, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref mer);

            // Optimistic concurrency: the stored row is read under lock and must carry the
            // caller's last-update stamp.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                var old = new CatMercDb();
                if (!Search(ref cmd, mer.mer_codice, ref old, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (old.mer_last_update != mer.mer_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                if (string.IsNullOrWhiteSpace(mer.mer_desc))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + string.Format(" ({0}) : desc", mer.mer_codice), RsaException.CampoObbligatorioErr);
            }

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // A taken code moves the row to the next one.
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mer, "admin.catmerc1");
                            cmd.ExecuteNonQuery();
                            Reload(ref cmd, ref mer);
                        }
                        catch (OdbcException ex)
                        {
                            if (DbUtils.IsDupKeyErr(ex))
                            {
                                mer.mer_codice++;
                                continue;
                            }
                            throw;
                        }
                        break;
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mer, "admin.catmerc1", "WHERE mer_codice = ?");
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = mer.mer_codice;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref mer);
                    break;
                case DbMessage.DB_BULK_INS:
                    // Insert, or overwrite the row with the same code.
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mer, "admin.catmerc1");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex)
                    {
                        if (!DbUtils.IsDupKeyErr(ex)) throw;
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mer, "admin.catmerc1", "WHERE mer_codice = ?");
                            cmd.Parameters.Add("@codice", OdbcType.Int).Value = mer.mer_codice;
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException ex1)
                        {
                            if (DbUtils.IsDupKeyErr(ex1))
                                throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", mer.mer_codice), RsaException.DuplicateErr);
                            throw;
                        }
                    }
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // A category still given to an article stays.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artanag WHERE ana_mer = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = mer.mer_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.catmerc1 WHERE mer_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = mer.mer_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Refreshes mer with the stored row; a missing row is reported as deleted.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref CatMercDb mer)
        {
            if (!Search(ref cmd, mer.mer_codice, ref mer))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }

        /// <summary>
        /// Total percentage of the document discount and the row's cascading discounts, each taken
        /// on what the previous ones left: 10 and 10 give 19.
        /// </summary>
        public static double GetTotalDiscount(double sconto, params double[] sconti)
        {
            double rest = 1 - sconto / 100;
            foreach (double s in sconti)
                rest *= 1 - s / 100;
            return Math.Round((1 - rest) * 100, 5, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Commission percentage of the category for a total discount: that of the first band, in
        /// order, whose discount limit is not below it (bands with limit and commission 0 are
        /// unused); 0 when the discount passes every band.
        /// </summary>
        public static double GetProvvigione(CatMercDb mer, double sconto)
        {
            if (mer == null)
                return 0;
            double[] limits = { mer.mer_sco_1, mer.mer_sco_2, mer.mer_sco_3, mer.mer_sco_4, mer.mer_sco_5 };
            double[] rates = { mer.mer_pro_1, mer.mer_pro_2, mer.mer_pro_3, mer.mer_pro_4, mer.mer_pro_5 };
            for (int i = 0; i < limits.Length; i++)
            {
                if (limits[i] == 0 && rates[i] == 0)
                    continue;
                if (sconto <= limits[i])
                    return rates[i];
            }
            return 0;
        }
    }
}
