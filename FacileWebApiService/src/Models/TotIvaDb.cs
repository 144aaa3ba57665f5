/*
 * Represents one row of admin.totiva2, keyed by codice, sez and anno, whose bulk is thirteen
 * groups of double amounts, each with thirteen columns numbered 00 to 12. Search loads such a row.
 * It resets the target record, returns early for a zero codice, and otherwise runs a parameterized
 * SELECT. It uses either a command the caller supplies or a connection it opens for the call and
 * closes afterwards. GetTableName returns the same table name that the query text spells out, and
 * GetTableDescription returns a fixed label.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    public class TotIvaDb
    {
        public short tiv_flag { get; set; }
        /// <summary>
        /// tiv_codice, tiv_sez and tiv_anno have the same names as the three columns in Search's
        /// WHERE clause and together form its lookup key.
        /// </summary>
        public int tiv_codice { get; set; }
        public int tiv_sez { get; set; }
        public int tiv_anno { get; set; }
        /// <summary>
        /// The impo_ block holds six groups: beni_rivendita, altri_acquisti, ricavi_fatture,
        /// corrispettivi, indetraibile and ventilato. Each is a run of thirteen doubles suffixed 00
        /// to 12, so any code that indexes them by suffix must allow 00 as well as 12.
        /// </summary>
        public double tiv_impo_beni_rivendita_00 { get; set; }
        public double tiv_impo_beni_rivendita_01 { get; set; }
        public double tiv_impo_beni_rivendita_02 { get; set; }
        public double tiv_impo_beni_rivendita_03 { get; set; }
        public double tiv_impo_beni_rivendita_04 { get; set; }
        public double tiv_impo_beni_rivendita_05 { get; set; }
        public double tiv_impo_beni_rivendita_06 { get; set; }
        public double tiv_impo_beni_rivendita_07 { get; set; }
        public double tiv_impo_beni_rivendita_08 { get; set; }
        public double tiv_impo_beni_rivendita_09 { get; set; }
        public double tiv_impo_beni_rivendita_10 { get; set; }
        public double tiv_impo_beni_rivendita_11 { get; set; }
        public double tiv_impo_beni_rivendita_12 { get; set; }
        public double tiv_impo_altri_acquisti_00 { get; set; }
        public double tiv_impo_altri_acquisti_01 { get; set; }
        public double tiv_impo_altri_acquisti_02 { get; set; }
        public double tiv_impo_altri_acquisti_03 { get; set; }
        public double tiv_impo_altri_acquisti_04 { get; set; }
        public double tiv_impo_altri_acquisti_05 { get; set; }
        public double tiv_impo_altri_acquisti_06 { get; set; }
        public double tiv_impo_altri_acquisti_07 { get; set; }
        public double tiv_impo_altri_acquisti_08 { get; set; }
        public double tiv_impo_altri_acquisti_09 { get; set; }
        public double tiv_impo_altri_acquisti_10 { get; set; }
        public double tiv_impo_altri_acquisti_11 { get; set; }
        public double tiv_impo_altri_acquisti_12 { get; set; }
        public double tiv_impo_ricavi_fatture_00 { get; set; }
        public double tiv_impo_ricavi_fatture_01 { get; set; }
        public double tiv_impo_ricavi_fatture_02 { get; set; }
        public double tiv_impo_ricavi_fatture_03 { get; set; }
        public double tiv_impo_ricavi_fatture_04 { get; set; }
        public double tiv_impo_ricavi_fatture_05 { get; set; }
        public double tiv_impo_ricavi_fatture_06 { get; set; }
        public double tiv_impo_ricavi_fatture_07 { get; set; }
        public double tiv_impo_ricavi_fatture_08 { get; set; }
        public double tiv_impo_ricavi_fatture_09 { get; set; }
        public double tiv_impo_ricavi_fatture_10 { get; set; }
        public double tiv_impo_ricavi_fatture_11 { get; set; }
        public double tiv_impo_ricavi_fatture_12 { get; set; }
        public double tiv_impo_corrispettivi_00 { get; set; }
        public double tiv_impo_corrispettivi_01 { get; set; }
        public double tiv_impo_corrispettivi_02 { get; set; }
        public double tiv_impo_corrispettivi_03 { get; set; }
        public double tiv_impo_corrispettivi_04 { get; set; }
        public double tiv_impo_corrispettivi_05 { get; set; }
        public double tiv_impo_corrispettivi_06 { get; set; }
        public double tiv_impo_corrispettivi_07 { get; set; }
        public double tiv_impo_corrispettivi_08 { get; set; }
        public double tiv_impo_corrispettivi_09 { get; set; }
        public double tiv_impo_corrispettivi_10 { get; set; }
        public double tiv_impo_corrispettivi_11 { get; set; }
        public double tiv_impo_corrispettivi_12 { get; set; }
        public double tiv_impo_indetraibile_00 { get; set; }
        public double tiv_impo_indetraibile_01 { get; set; }
        public double tiv_impo_indetraibile_02 { get; set; }
        public double tiv_impo_indetraibile_03 { get; set; }
        public double tiv_impo_indetraibile_04 { get; set; }
        public double tiv_impo_indetraibile_05 { get; set; }
        public double tiv_impo_indetraibile_06 { get; set; }
        public double tiv_impo_indetraibile_07 { get; set; }
        public double tiv_impo_indetraibile_08 { get; set; }
        public double tiv_impo_indetraibile_09 { get; set; }
        public double tiv_impo_indetraibile_10 { get; set; }
        public double tiv_impo_indetraibile_11 { get; set; }
        public double tiv_impo_indetraibile_12 { get; set; }
        public double tiv_impo_ventilato_00 { get; set; }
        public double tiv_impo_ventilato_01 { get; set; }
        public double tiv_impo_ventilato_02 { get; set; }
        public double tiv_impo_ventilato_03 { get; set; }
        public double tiv_impo_ventilato_04 { get; set; }
        public double tiv_impo_ventilato_05 { get; set; }
        public double tiv_impo_ventilato_06 { get; set; }
        public double tiv_impo_ventilato_07 { get; set; }
        public double tiv_impo_ventilato_08 { get; set; }
        public double tiv_impo_ventilato_09 { get; set; }
        public double tiv_impo_ventilato_10 { get; set; }
        public double tiv_impo_ventilato_11 { get; set; }
        public double tiv_impo_ventilato_12 { get; set; }
        /// <summary>
        /// The iva_ block repeats the same six group names and the same 00 to 12 suffixes as the
        /// impo_ block, so every impo_ column has a same-named iva_ counterpart.
        /// </summary>
        public double tiv_iva_beni_rivendita_00 { get; set; }
        public double tiv_iva_beni_rivendita_01 { get; set; }
        public double tiv_iva_beni_rivendita_02 { get; set; }
        public double tiv_iva_beni_rivendita_03 { get; set; }
        public double tiv_iva_beni_rivendita_04 { get; set; }
        public double tiv_iva_beni_rivendita_05 { get; set; }
        public double tiv_iva_beni_rivendita_06 { get; set; }
        public double tiv_iva_beni_rivendita_07 { get; set; }
        public double tiv_iva_beni_rivendita_08 { get; set; }
        public double tiv_iva_beni_rivendita_09 { get; set; }
        public double tiv_iva_beni_rivendita_10 { get; set; }
        public double tiv_iva_beni_rivendita_11 { get; set; }
        public double tiv_iva_beni_rivendita_12 { get; set; }
        public double tiv_iva_altri_acquisti_00 { get; set; }
        public double tiv_iva_altri_acquisti_01 { get; set; }
        public double tiv_iva_altri_acquisti_02 { get; set; }
        public double tiv_iva_altri_acquisti_03 { get; set; }
        public double tiv_iva_altri_acquisti_04 { get; set; }
        public double tiv_iva_altri_acquisti_05 { get; set; }
        public double tiv_iva_altri_acquisti_06 { get; set; }
        public double tiv_iva_altri_acquisti_07 { get; set; }
        public double tiv_iva_altri_acquisti_08 { get; set; }
        public double tiv_iva_altri_acquisti_09 { get; set; }
        public double tiv_iva_altri_acquisti_10 { get; set; }
        public double tiv_iva_altri_acquisti_11 { get; set; }
        public double tiv_iva_altri_acquisti_12 { get; set; }
        public double tiv_iva_ricavi_fatture_00 { get; set; }
        public double tiv_iva_ricavi_fatture_01 { get; set; }
        public double tiv_iva_ricavi_fatture_02 { get; set; }
        public double tiv_iva_ricavi_fatture_03 { get; set; }
        public double tiv_iva_ricavi_fatture_04 { get; set; }
        public double tiv_iva_ricavi_fatture_05 { get; set; }
        public double tiv_iva_ricavi_fatture_06 { get; set; }
        public double tiv_iva_ricavi_fatture_07 { get; set; }
        public double tiv_iva_ricavi_fatture_08 { get; set; }
        public double tiv_iva_ricavi_fatture_09 { get; set; }
        public double tiv_iva_ricavi_fatture_10 { get; set; }
        public double tiv_iva_ricavi_fatture_11 { get; set; }
        public double tiv_iva_ricavi_fatture_12 { get; set; }
        public double tiv_iva_corrispettivi_00 { get; set; }
        public double tiv_iva_corrispettivi_01 { get; set; }
        public double tiv_iva_corrispettivi_02 { get; set; }
        public double tiv_iva_corrispettivi_03 { get; set; }
        public double tiv_iva_corrispettivi_04 { get; set; }
        public double tiv_iva_corrispettivi_05 { get; set; }
        public double tiv_iva_corrispettivi_06 { get; set; }
        public double tiv_iva_corrispettivi_07 { get; set; }
        public double tiv_iva_corrispettivi_08 { get; set; }
        public double tiv_iva_corrispettivi_09 { get; set; }
        public double tiv_iva_corrispettivi_10 { get; set; }
        public double tiv_iva_corrispettivi_11 { get; set; }
        public double tiv_iva_corrispettivi_12 { get; set; }
        public double tiv_iva_indetraibile_00 { get; set; }
        public double tiv_iva_indetraibile_01 { get; set; }
        public double tiv_iva_indetraibile_02 { get; set; }
        public double tiv_iva_indetraibile_03 { get; set; }
        public double tiv_iva_indetraibile_04 { get; set; }
        public double tiv_iva_indetraibile_05 { get; set; }
        public double tiv_iva_indetraibile_06 { get; set; }
        public double tiv_iva_indetraibile_07 { get; set; }
        public double tiv_iva_indetraibile_08 { get; set; }
        public double tiv_iva_indetraibile_09 { get; set; }
        public double tiv_iva_indetraibile_10 { get; set; }
        public double tiv_iva_indetraibile_11 { get; set; }
        public double tiv_iva_indetraibile_12 { get; set; }
        public double tiv_iva_ventilato_00 { get; set; }
        public double tiv_iva_ventilato_01 { get; set; }
        public double tiv_iva_ventilato_02 { get; set; }
        public double tiv_iva_ventilato_03 { get; set; }
        public double tiv_iva_ventilato_04 { get; set; }
        public double tiv_iva_ventilato_05 { get; set; }
        public double tiv_iva_ventilato_06 { get; set; }
        public double tiv_iva_ventilato_07 { get; set; }
        public double tiv_iva_ventilato_08 { get; set; }
        public double tiv_iva_ventilato_09 { get; set; }
        public double tiv_iva_ventilato_10 { get; set; }
        public double tiv_iva_ventilato_11 { get; set; }
        public double tiv_iva_ventilato_12 { get; set; }
        /// <summary>
        /// tiv_last_update is nullable, so a row without a value can be held without a default
        /// date.
        /// </summary>
        public DateTime? tiv_last_update { get; set; }
        public string tiv_user { get; set; }
        /// <summary>
        /// iva_split_payment is the only group with no impo_ counterpart, and it uses the same 00
        /// to 12 suffixes as the others.
        /// </summary>
        public double tiv_iva_split_payment_00 { get; set; }
        public double tiv_iva_split_payment_01 { get; set; }
        public double tiv_iva_split_payment_02 { get; set; }
        public double tiv_iva_split_payment_03 { get; set; }
        public double tiv_iva_split_payment_04 { get; set; }
        public double tiv_iva_split_payment_05 { get; set; }
        public double tiv_iva_split_payment_06 { get; set; }
        public double tiv_iva_split_payment_07 { get; set; }
        public double tiv_iva_split_payment_08 { get; set; }
        public double tiv_iva_split_payment_09 { get; set; }
        public double tiv_iva_split_payment_10 { get; set; }
        public double tiv_iva_split_payment_11 { get; set; }
        public double tiv_iva_split_payment_12 { get; set; }
        public string tiv_unused { get; set; }

        public TotIvaDb()
        {
            // A class cannot pass this by ref, so a local holding the same reference is handed to
            // DbUtils.Initialize, and the new instance starts in whatever state that call sets.
            TotIvaDb ele = this;
            DbUtils.Initialize(ref ele);
        }

        /// <summary>
        /// The returned name is the same one hard-coded in Search's query text, so the two strings
        /// have to change together.
        /// </summary>
        public static string GetTableName()
        {
            return "admin.totiva2";
        }

        /// <summary>
        /// Returns a fixed display label; nothing in this class reads it.
        /// </summary>
        public static string GetTableDescription()
        {
            return "Totali IVA";
        }

        /// <summary>
        /// Returns whether any row matched the key, or true without querying when codice is zero.
        /// When tiv is non-null, it is reset first and then filled from the matching rows. cmd may
        /// be null, in which case the method owns a connection for this call only. writeLock
        /// appends the suffix from DbUtils.GetSearchLockString to the SELECT.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, int sez, int anno, ref TotIvaDb tiv, bool writeLock = false)
        {
            // The reset happens before the zero-code check, so even the early return hands back a
            // record in its initialized state rather than whatever it held before.
            if (tiv != null)
                DbUtils.Initialize(ref tiv);
            // Only codice triggers the shortcut. A call with codice 0 and sez 3 returns true,
            // whereas codice 5 with sez 0 still queries for sez 0.
            if (codice == 0)
                return true;
            bool flag;
            if (cmd == null)
            {
                // The connection lives only for this call. The using block disposes it after
                // Close, and the command created here is not handed back to the caller.
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    OdbcCommand cmd1 = new OdbcCommand()
                    {
                        Connection = connection
                    };
                    // cmd1 is non-null, so this call takes the else branch and runs the query; its
                    // result comes back through flag.
                    bool flag1 = TotIvaDb.Search(ref cmd1, codice, sez, anno, ref tiv, writeLock);
                    connection.Close();
                    flag = flag1;
                }
            }
            else
            {
                string str = "SELECT * FROM admin.totiva2 WHERE tiv_codice = ? AND tiv_sez = ? AND tiv_anno = ?";
                if (writeLock)
                {
                    // The lock suffix is concatenated before QueryAdapt runs, so the adapted text
                    // includes it.
                    str = string.Concat(str, DbUtils.GetSearchLockString());
                }
                cmd.CommandText = DbUtils.QueryAdapt(str, 1, 0);
                cmd.Parameters.Clear();
                // ODBC binds ? markers by position. This first Add fills tiv_codice whatever its
                // parameter name says, followed by sez and then anno, and reordering these lines
                // would swap the values.
                cmd.Parameters.Add("@mas", OdbcType.Int).Value = codice;
                cmd.Parameters.Add("@sez", OdbcType.Int).Value = sez;
                cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
                OdbcDataReader reader = cmd.ExecuteReader();
                // HasRows is read before the loop, so the answer holds even when tiv is null and
                // no row is consumed.
                bool hasRows = reader.HasRows;
                // The null test comes first, so Read is never called when tiv is null. With two
                // matching rows, SqlRead runs twice on the same tiv.
                while (tiv != null && reader.Read())
                {
                    DbUtils.SqlRead(ref reader, ref tiv);
                }
                // Closing the reader before returning frees the caller's command and connection
                // for the next statement.
                reader.Close();
                return hasRows;
            }
            return flag;
        }
    }
}
