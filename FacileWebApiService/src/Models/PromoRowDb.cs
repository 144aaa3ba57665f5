/*
 * Maps one row of admin.promorow, optionally widened with lookup descriptions, and holds the
 * queries and writes for it. Search reads a row by code, either plain (optionally with a lock
 * clause) or through JoinQuery. Write checks the stored prm_last_update before changing or
 * deleting, copies header fields from PromoTesDb on updates, runs the statement and then stamps
 * related artanag, listini1 and promote1 rows. CheckArtPromo and TestArtPromo load enabled rows
 * for an article and date, latest prm_stop first, and keep the first that passes CheckPromoDay,
 * CheckPromoDep and their own rules. Search, CheckArtPromo and TestArtPromo open their own
 * connection when given a null command.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// Property names match column names of admin.promorow and the aliases of JoinQuery, so
    /// DbUtils.SqlRead and DbUtils.SqlCommand can pair them with columns. All members below the
    /// properties are static and take the row as a parameter.
    /// </summary>
    public class PromoRowDb
    {
        /// <summary>
        /// Key used by Search, Reload and the UPDATE and DELETE statements. On DB_INSERT, Write
        /// raises it by one after each duplicate-key error until the insert succeeds, so the stored
        /// code can differ from the one passed in.
        /// </summary>
        public int prm_codice { get; set; }
        /// <summary>
        /// Code of the PromoTesDb header. On DB_UPDATE and DB_REWRITE, Write looks the header up by
        /// this code and then sets it again from the header's prt_codice.
        /// </summary>
        public int prm_prt { get; set; }
        public string prm_desc { get; set; }
        /// <summary>
        /// Start and stop day, with the times in prm_t_start and prm_t_stop. The SQL in
        /// CheckArtPromo and TestArtPromo filters on the days only. TestArtPromo also joins day and
        /// time and compares the result with the clock, but only when all four values are non-null.
        /// </summary>
        public DateTime? prm_start { get; set; }
        public TimeSpan? prm_t_start { get; set; }
        public DateTime? prm_stop { get; set; }
        public TimeSpan? prm_t_stop { get; set; }
        /// <summary>
        /// Single deposit code. CheckPromoDep compares it first, and Write rejects a zero or
        /// unknown value on DB_UPDATE and DB_REWRITE before overwriting it from the header.
        /// </summary>
        public int prm_dep { get; set; }
        /// <summary>
        /// When true, CheckPromoDep accepts any deposit code and skips the prm_tab_deps slots.
        /// </summary>
        public bool prm_alldep { get; set; }
        /// <summary>
        /// TestArtPromo only reads rows whose prm_tab_lis is 11 and whose prm_cod_lis equals the
        /// requested list number. Write touches admin.listini1 rows for prm_cod_lis when it is
        /// non-zero.
        /// </summary>
        public short prm_tab_lis { get; set; }
        public int prm_cod_lis { get; set; }
        /// <summary>
        /// One exclusion flag per weekday, Sunday through Saturday. CheckPromoDay rejects the date
        /// when the flag for its weekday is true.
        /// </summary>
        public bool prm_esc_dom { get; set; }
        public bool prm_esc_lun { get; set; }
        public bool prm_esc_mar { get; set; }
        public bool prm_esc_mer { get; set; }
        public bool prm_esc_gio { get; set; }
        public bool prm_esc_ven { get; set; }
        public bool prm_esc_sab { get; set; }
        /// <summary>
        /// TestArtPromo treats -1 as valid for any customer. Any other value must equal the
        /// cli_livello of the customer it loads.
        /// </summary>
        public short prm_livello { get; set; }
        /// <summary>
        /// Both promotion queries bind this column to true, so rows with false are never
        /// candidates.
        /// </summary>
        public bool prm_abilitata { get; set; }
        public double prm_limite_massimo { get; set; }
        public double prm_limite_minimo { get; set; }
        public short prm_casualita { get; set; }
        public double prm_soglia_sbtl { get; set; }
        /// <summary>
        /// Ten amount thresholds and ten quantity thresholds. Only the _0 entries are read here:
        /// TestArtPromo refuses offer types 2 and 4 when quantity_0 is above 1 or amount_0 is above
        /// 0.
        /// </summary>
        public double prm_soglia_art_ammontare_0 { get; set; }
        public double prm_soglia_art_ammontare_1 { get; set; }
        public double prm_soglia_art_ammontare_2 { get; set; }
        public double prm_soglia_art_ammontare_3 { get; set; }
        public double prm_soglia_art_ammontare_4 { get; set; }
        public double prm_soglia_art_ammontare_5 { get; set; }
        public double prm_soglia_art_ammontare_6 { get; set; }
        public double prm_soglia_art_ammontare_7 { get; set; }
        public double prm_soglia_art_ammontare_8 { get; set; }
        public double prm_soglia_art_ammontare_9 { get; set; }
        public double prm_soglia_art_quantita_0 { get; set; }
        public double prm_soglia_art_quantita_1 { get; set; }
        public double prm_soglia_art_quantita_2 { get; set; }
        public double prm_soglia_art_quantita_3 { get; set; }
        public double prm_soglia_art_quantita_4 { get; set; }
        public double prm_soglia_art_quantita_5 { get; set; }
        public double prm_soglia_art_quantita_6 { get; set; }
        public double prm_soglia_art_quantita_7 { get; set; }
        public double prm_soglia_art_quantita_8 { get; set; }
        public double prm_soglia_art_quantita_9 { get; set; }
        /// <summary>
        /// TestArtPromo reads only prm_esito_0. It is an amount off prm_listino for offer type 2, a
        /// percentage off for type 4, and a value truncated to int into pti for type 7.
        /// </summary>
        public double prm_esito_0 { get; set; }
        public double prm_esito_1 { get; set; }
        public double prm_esito_2 { get; set; }
        public double prm_esito_3 { get; set; }
        public double prm_esito_4 { get; set; }
        public double prm_esito_5 { get; set; }
        public double prm_esito_6 { get; set; }
        public double prm_esito_7 { get; set; }
        public double prm_esito_8 { get; set; }
        public double prm_esito_9 { get; set; }
        public double prm_soglia_attivazione { get; set; }
        /// <summary>
        /// Offer type. TestArtPromo handles only 2, 4 and 7. Write keeps prm_art_reg only for 6, 22
        /// and 23 and blanks it for every other type.
        /// </summary>
        public short prm_tipo_offerta { get; set; }
        /// <summary>
        /// Article code. Write treats "*" as "no single article": it skips the article lookup and
        /// the artanag stamp, and it stamps every listini1 row of the list.
        /// </summary>
        public string prm_art { get; set; }
        public short prm_offerta_cumulativa { get; set; }
        /// <summary>
        /// TestArtPromo accepts a row only when this equals 2.
        /// </summary>
        public short prm_applicabilita { get; set; }
        public short prm_applicabilita_n_volte { get; set; }
        public bool prm_agisce_art_sco_sbtl { get; set; }
        public bool prm_azione_posticipata { get; set; }
        public short prm_formato_eti { get; set; }
        /// <summary>
        /// Base price. TestArtPromo derives the promotional price from it.
        /// </summary>
        public double prm_listino { get; set; }
        public string prm_user { get; set; }
        /// <summary>
        /// Concurrency token. Write compares the caller's value with the stored one before any
        /// update, rewrite, delete or clear. Any difference, including one side being null, throws
        /// ModifiedErr.
        /// </summary>
        public DateTime? prm_last_update { get; set; }
        /// <summary>
        /// Fifty extra deposit slots checked one by one by CheckPromoDep. On DB_UPDATE and
        /// DB_REWRITE, Write copies every slot from the matching prt_tab_deps_ of the header.
        /// </summary>
        public int prm_tab_deps_00 { get; set; }
        public int prm_tab_deps_01 { get; set; }
        public int prm_tab_deps_02 { get; set; }
        public int prm_tab_deps_03 { get; set; }
        public int prm_tab_deps_04 { get; set; }
        public int prm_tab_deps_05 { get; set; }
        public int prm_tab_deps_06 { get; set; }
        public int prm_tab_deps_07 { get; set; }
        public int prm_tab_deps_08 { get; set; }
        public int prm_tab_deps_09 { get; set; }
        public int prm_tab_deps_10 { get; set; }
        public int prm_tab_deps_11 { get; set; }
        public int prm_tab_deps_12 { get; set; }
        public int prm_tab_deps_13 { get; set; }
        public int prm_tab_deps_14 { get; set; }
        public int prm_tab_deps_15 { get; set; }
        public int prm_tab_deps_16 { get; set; }
        public int prm_tab_deps_17 { get; set; }
        public int prm_tab_deps_18 { get; set; }
        public int prm_tab_deps_19 { get; set; }
        public int prm_tab_deps_20 { get; set; }
        public int prm_tab_deps_21 { get; set; }
        public int prm_tab_deps_22 { get; set; }
        public int prm_tab_deps_23 { get; set; }
        public int prm_tab_deps_24 { get; set; }
        public int prm_tab_deps_25 { get; set; }
        public int prm_tab_deps_26 { get; set; }
        public int prm_tab_deps_27 { get; set; }
        public int prm_tab_deps_28 { get; set; }
        public int prm_tab_deps_29 { get; set; }
        public int prm_tab_deps_30 { get; set; }
        public int prm_tab_deps_31 { get; set; }
        public int prm_tab_deps_32 { get; set; }
        public int prm_tab_deps_33 { get; set; }
        public int prm_tab_deps_34 { get; set; }
        public int prm_tab_deps_35 { get; set; }
        public int prm_tab_deps_36 { get; set; }
        public int prm_tab_deps_37 { get; set; }
        public int prm_tab_deps_38 { get; set; }
        public int prm_tab_deps_39 { get; set; }
        public int prm_tab_deps_40 { get; set; }
        public int prm_tab_deps_41 { get; set; }
        public int prm_tab_deps_42 { get; set; }
        public int prm_tab_deps_43 { get; set; }
        public int prm_tab_deps_44 { get; set; }
        public int prm_tab_deps_45 { get; set; }
        public int prm_tab_deps_46 { get; set; }
        public int prm_tab_deps_47 { get; set; }
        public int prm_tab_deps_48 { get; set; }
        public int prm_tab_deps_49 { get; set; }

        public string prm_cod_mix { get; set; }
        /// <summary>
        /// Gift article code. Write blanks it unless prm_tipo_offerta is 6, 22 or 23, and then
        /// looks it up in ArtAnagDb even when blank. JoinQuery reads its description into
        /// ana_reg_desc1.
        /// </summary>
        public string prm_art_reg { get; set; }
        public bool prm_sco_aggiuntivo { get; set; }
        /// <summary>
        /// Pair used by JoinQuery against admin.tabelle (tab_tipo and tab_codice) and by Write in
        /// TabelleDb.Search.
        /// </summary>
        public short prm_tab_pan { get; set; }
        public int prm_cod_pan { get; set; }
        public int prm_mar { get; set; }
        public int prm_rep { get; set; }
        public int prm_mer { get; set; }
        
        /// <summary>
        /// Filled only by joined reads from the JoinQuery aliases. They are listed in
        /// ExcludeFields, so plain reads and every write leave them out.
        /// </summary>
        public string ana_desc1 { get; set; }
        public string ana_reg_desc1 { get; set; }
        public string pan_desc { get; set; }
        public string mar_desc { get; set; }
        public string img_data { get; set; }

        /// <summary>
        /// The reference is copied to a local because this cannot be passed by ref inside a class.
        /// Any reassignment Initialize makes to its argument therefore lands on the local, not on
        /// the new object.
        /// </summary>
        public PromoRowDb()
        {
            PromoRowDb prm = this;
            DbUtils.Initialize(ref prm, false);
        }

        /// <summary>
        /// Returns a fixed label for this table and reads no data.
        /// </summary>
        public static string GetTableDescription()
        {
            return "Righe Promozioni";
        }

        /// <summary>
        /// Given to SqlRead for plain reads and to SqlCommand for every write, so the lookup
        /// columns that JoinQuery adds are neither expected from admin.promorow nor written to it.
        /// Joined reads pass null instead and fill these columns.
        /// </summary>
        private static readonly List<string> ExcludeFields = new List<string>
        {
            "ana_desc1",
            "ana_reg_desc1",
            "pan_desc",
            "mar_desc",
            "rep_desc",
            "mer_desc",
            "img_data"
        };

        /// <summary>
        /// LEFT JOINs keep a promotion row even when a referenced article, gift article, tabelle
        /// entry, marchi, reparti, catmerc1 or artimag2 row is absent; those columns then come back
        /// NULL. artanag is joined twice, as a for prm_art and b for prm_art_reg. artimag2 is
        /// limited to img_formato 1. There is no WHERE clause, so callers append one.
        /// </summary>
        private static readonly string JoinQuery = @"
		SELECT promorow.*, a.ana_desc1 AS ana_desc1, b.ana_desc1 AS ana_reg_desc1, tab_desc AS pan_desc, mar_desc, rep_desc, mer_desc, img_data
		FROM admin.promorow
		LEFT JOIN admin.artanag a ON prm_art = a.ana_codice
		LEFT JOIN admin.artanag b ON prm_art_reg = b.ana_codice
		LEFT JOIN admin.tabelle ON (prm_tab_pan = tab_tipo AND prm_cod_pan = tab_codice)
		LEFT JOIN admin.marchi ON prm_mar = mar_codice
		LEFT JOIN admin.reparti ON prm_rep = rep_codice
		LEFT JOIN admin.catmerc1 ON prm_mer = mer_codice
		LEFT JOIN admin.artimag2 ON (prm_art = img_codice AND img_formato = 1)
		";

        /// <summary>
        /// Callers receive the text without a WHERE clause and must append their own filter, as
        /// Search does with " WHERE prm_codice = ?".
        /// </summary>
        public static string GetJoinQuery()
        {
            return JoinQuery;
        }

        /// <summary>
        /// Returns the shared static list itself, not a copy. A change made through it affects
        /// every later read and write in this class.
        /// </summary>
        public static List<string> GetJoinExcludeFields()
        {
            return ExcludeFields;
        }

        /// <summary>
        /// Returns whether a row with this code exists and, when prm is non-null, fills prm from
        /// it. prm is reset first, so on a miss the caller gets the initialized object, not stale
        /// values. writeLock only takes effect on plain reads.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref PromoRowDb prm, bool joined = false, bool writeLock = false)
        {
            if (prm != null) DbUtils.Initialize(ref prm, false);
            // A zero code returns true without a query, leaving prm only initialized. Reload and
            // Write therefore accept code 0 as found.
            if (codice == 0)
            {
                return true;
            }
            // With no command, opens a connection, reruns the same search on a local command and
            // closes it. The using block disposes the connection even if the inner call throws.
            if (cmd == null)
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand cmdLocal = new OdbcCommand
                    {
                        Connection = cn,
                    };
                    bool result = Search(ref cmdLocal, codice, ref prm, joined, writeLock);

                    cn.Close();
                    return result;
                }
            }

            String query;
            if (!joined)
            {
                query = "SELECT * FROM admin.promorow WHERE prm_codice = ?";
            }
            else
            {
                query = JoinQuery + " WHERE prm_codice = ?";
            }

            // The lock clause from GetSearchLockString is appended only to the plain query. A
            // joined read never locks, even when writeLock is true.
            if (writeLock && !joined)
            {
                query += DbUtils.GetSearchLockString();
            }

            cmd.CommandText = DbUtils.QueryAdapt(query, 1);
            cmd.Parameters.Clear();
            // ODBC binds ? placeholders by position, so the parameter name is only a label and the
            // order of Add calls must match the ? order in the text.
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            OdbcDataReader dr = cmd.ExecuteReader();
            // Taken before reading, so the existence result is the same whether or not prm is
            // null.
            bool result1 = dr.HasRows;
            // A null prm skips reading entirely, which makes the call an existence check. If
            // several rows were returned, each would overwrite prm in turn.
            while (prm != null && dr.Read())
            {
                if (joined)
                {
                    DbUtils.SqlRead(ref dr, ref prm, null);
                }
                else
                {
                    DbUtils.SqlRead(ref dr, ref prm, ExcludeFields);
                }
            }
            dr.Close();
            return result1;
        }

        /// <summary>
        /// Uses only the weekday of data; the time of day plays no part. Example: a Sunday with
        /// prm_esc_dom true returns false, and the same Sunday with it false returns true. Any day
        /// not matched would also fall through to false.
        /// </summary>
        public static bool CheckPromoDay(PromoRowDb prm, DateTime data)
        {
            switch (data.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    if (!prm.prm_esc_dom) { return true; }
                    break;
                case DayOfWeek.Monday:
                    if (!prm.prm_esc_lun) { return true; }
                    break;
                case DayOfWeek.Tuesday:
                    if (!prm.prm_esc_mar) { return true; }
                    break;
                case DayOfWeek.Wednesday:
                    if (!prm.prm_esc_mer) { return true; }
                    break;
                case DayOfWeek.Thursday:
                    if (!prm.prm_esc_gio) { return true; }
                    break;
                case DayOfWeek.Friday:
                    if (!prm.prm_esc_ven) { return true; }
                    break;
                case DayOfWeek.Saturday:
                    if (!prm.prm_esc_sab) { return true; }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Returns true on the first of three tests that matches: equal to prm_dep, prm_alldep set,
        /// or equal to any of the fifty prm_tab_deps slots. Because a plain equality test is used,
        /// a dep of 0 matches whenever prm_dep or any slot holds 0.
        /// </summary>
        public static bool CheckPromoDep(PromoRowDb prm, int dep)
        {
            if (prm.prm_dep == dep) { return true; }
            if (prm.prm_alldep) return true;
            if (dep == prm.prm_tab_deps_00) return true;
            if (dep == prm.prm_tab_deps_01) return true;
            if (dep == prm.prm_tab_deps_02) return true;
            if (dep == prm.prm_tab_deps_03) return true;
            if (dep == prm.prm_tab_deps_04) return true;
            if (dep == prm.prm_tab_deps_05) return true;
            if (dep == prm.prm_tab_deps_06) return true;
            if (dep == prm.prm_tab_deps_07) return true;
            if (dep == prm.prm_tab_deps_08) return true;
            if (dep == prm.prm_tab_deps_09) return true;
            if (dep == prm.prm_tab_deps_10) return true;
            if (dep == prm.prm_tab_deps_11) return true;
            if (dep == prm.prm_tab_deps_12) return true;
            if (dep == prm.prm_tab_deps_13) return true;
            if (dep == prm.prm_tab_deps_14) return true;
            if (dep == prm.prm_tab_deps_15) return true;
            if (dep == prm.prm_tab_deps_16) return true;
            if (dep == prm.prm_tab_deps_17) return true;
            if (dep == prm.prm_tab_deps_18) return true;
            if (dep == prm.prm_tab_deps_19) return true;
            if (dep == prm.prm_tab_deps_20) return true;
            if (dep == prm.prm_tab_deps_21) return true;
            if (dep == prm.prm_tab_deps_22) return true;
            if (dep == prm.prm_tab_deps_23) return true;
            if (dep == prm.prm_tab_deps_24) return true;
            if (dep == prm.prm_tab_deps_25) return true;
            if (dep == prm.prm_tab_deps_26) return true;
            if (dep == prm.prm_tab_deps_27) return true;
            if (dep == prm.prm_tab_deps_28) return true;
            if (dep == prm.prm_tab_deps_29) return true;
            if (dep == prm.prm_tab_deps_30) return true;
            if (dep == prm.prm_tab_deps_31) return true;
            if (dep == prm.prm_tab_deps_32) return true;
            if (dep == prm.prm_tab_deps_33) return true;
            if (dep == prm.prm_tab_deps_34) return true;
            if (dep == prm.prm_tab_deps_35) return true;
            if (dep == prm.prm_tab_deps_36) return true;
            if (dep == prm.prm_tab_deps_37) return true;
            if (dep == prm.prm_tab_deps_38) return true;
            if (dep == prm.prm_tab_deps_39) return true;
            if (dep == prm.prm_tab_deps_40) return true;
            if (dep == prm.prm_tab_deps_41) return true;
            if (dep == prm.prm_tab_deps_42) return true;
            if (dep == prm.prm_tab_deps_43) return true;
            if (dep == prm.prm_tab_deps_44) return true;
            if (dep == prm.prm_tab_deps_45) return true;
            if (dep == prm.prm_tab_deps_46) return true;
            if (dep == prm.prm_tab_deps_47) return true;
            if (dep == prm.prm_tab_deps_48) return true;
            if (dep == prm.prm_tab_deps_49) return true;
            return false;
        }

        /// <summary>
        /// Returns the prm_codice of the first enabled row for the article that covers data by day
        /// and whose deposit rule accepts dep, or 0 when none does. Unlike TestArtPromo, it does
        /// not check the weekday, time window, price list or offer type.
        /// </summary>
        public static int CheckArtPromo(ref OdbcCommand cmd, ArtAnagDb ana, int dep, DateTime data)
        {
            if (cmd == null)
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand cmdLocal = new OdbcCommand
                    {
                        Connection = cn,
                    };
                    int result = CheckArtPromo(ref cmdLocal, ana, dep, data);

                    cn.Close();
                    return result;
                }
            }

            // Rows are gathered into a list and the reader is closed before any filtering, so the
            // command is free again when the caller gets it back.
            List<PromoRowDb> promo = new List<PromoRowDb>();

            // Parameters bind by position: the first date value goes to prm_stop >= ?, the second
            // to prm_start <= ?, regardless of their names. ORDER BY prm_stop DESC makes the
            // promotion that ends latest win when several match.
            string str = @"
			SELECT * FROM admin.promorow
			WHERE prm_art = ? AND prm_stop >= ? AND prm_start <= ? AND prm_abilitata = ?
			ORDER BY prm_stop DESC";

            cmd.CommandText = DbUtils.QueryAdapt(str, 0);
            cmd.Parameters.Clear();
            // A null ana_codice is sent as DBNull. In SQL, prm_art = NULL never matches, so the
            // method then returns 0.
            cmd.Parameters.Add("@art", OdbcType.VarChar).Value = (object)ana.ana_codice ?? DBNull.Value;
            // OdbcType.Date is a date-only type, so the range test is by day and a time part in
            // data does not narrow it.
            cmd.Parameters.Add("@d_start", OdbcType.Date).Value = data;
            cmd.Parameters.Add("@d_stop", OdbcType.Date).Value = data;
            cmd.Parameters.Add("@abilitata", OdbcType.Bit).Value = true;

            OdbcDataReader dr = cmd.ExecuteReader();

            while (dr.Read())
            {
                PromoRowDb prm = new PromoRowDb();

                DbUtils.SqlRead(ref dr, ref prm, ExcludeFields);
                promo.Add(prm);
            }
            dr.Close();

            // The first test repeats the first two checks of CheckPromoDep. Either way, a row is
            // taken when its deposit rule accepts dep, in the list's prm_stop-descending order.
            foreach (PromoRowDb prm in promo)
            {
                if (prm.prm_alldep || prm.prm_dep == dep) { return prm.prm_codice; }
                if (CheckPromoDep(prm, dep)) return prm.prm_codice;
            }
            return 0;
        }

        /// <summary>
        /// Looks for a promotion on article art in price list numlis that applies now. On the first
        /// match it sets price (types 2 and 4) or pti (type 7), copies the row into pPrm and
        /// returns true. When nothing matches it returns false and leaves price, pti and pPrm
        /// untouched.
        /// </summary>
        public static bool TestArtPromo(ref OdbcCommand cmd, int dep, string art, DateTime data, int codCli, int numlis, ref double price, ref int pti, ref PromoRowDb pPrm)
        {
            if (cmd == null)
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand cmdLocal = new OdbcCommand
                    {
                        Connection = cn,
                    };
                    bool result = TestArtPromo(ref cmdLocal, dep, art, data, codCli, numlis, ref price, ref pti, ref pPrm);

                    cn.Close();
                    return result;
                }
            }

            // All rows are read and the reader closed before the loop, because the loop may reuse
            // cmd for ClientiDb.Search while a reader would still occupy it.
            List<PromoRowDb> promo = new List<PromoRowDb>();

            String str = @"
			SELECT * FROM admin.promorow
			WHERE prm_art = ? AND prm_stop >= ? AND prm_start <= ? AND prm_abilitata = ? AND prm_tab_lis = ? AND prm_cod_lis = ?
			ORDER BY prm_stop DESC";

            cmd.CommandText = DbUtils.QueryAdapt(str, 0);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@art", OdbcType.VarChar).Value = (object)art ?? DBNull.Value;
            cmd.Parameters.Add("@d_start", OdbcType.Date).Value = data;
            cmd.Parameters.Add("@d_stop", OdbcType.Date).Value = data;
            cmd.Parameters.Add("@abilitata", OdbcType.Bit).Value = true;
            // Only rows with prm_tab_lis 11 and prm_cod_lis equal to numlis are read. The two date
            // values bind to the ? marks in the order prm_stop, then prm_start.
            cmd.Parameters.Add("@tablis", OdbcType.SmallInt).Value = 11;
            cmd.Parameters.Add("@codlis", OdbcType.Int).Value = numlis;

            OdbcDataReader dr = cmd.ExecuteReader();

            while (dr.Read())
            {
                PromoRowDb prm = new PromoRowDb();

                DbUtils.SqlRead(ref dr, ref prm, ExcludeFields);
                promo.Add(prm);
            }
            dr.Close();

            foreach (PromoRowDb prm in promo)
            {
                // Defaults to true, so rows missing any of the four date or time values skip the
                // time-of-day window.
                bool day = true;
                // The window is checked against DateTime.Now, not data, while the SQL and
                // CheckPromoDay use data. Example: start day at 08:00:00 and stop day at 20:00:00;
                // at 21:00 on the stop day, day becomes false and the row is skipped.
                if (prm.prm_start != null && prm.prm_stop != null && prm.prm_t_start != null && prm.prm_t_stop != null)
                {
                    DateTime start = new DateTime(prm.prm_start.Value.Year, prm.prm_start.Value.Month, prm.prm_start.Value.Day, prm.prm_t_start.Value.Hours, prm.prm_t_start.Value.Minutes, prm.prm_t_start.Value.Seconds);
                    DateTime stop = new DateTime(prm.prm_stop.Value.Year, prm.prm_stop.Value.Month, prm.prm_stop.Value.Day, prm.prm_t_stop.Value.Hours, prm.prm_t_stop.Value.Minutes, prm.prm_t_stop.Value.Seconds);

                    if (DateTime.Now < start || DateTime.Now > stop) day = false;
                }

                // A row must pass the weekday test, the deposit test and the time window. A
                // failing row moves the loop on to the next one instead of ending the search.
                if (CheckPromoDay(prm, data) && CheckPromoDep(prm, dep) && day)
                {
                    // controlla se è un promozione a prezzo fisso o percentuale normale
                    bool normale = (prm.prm_tipo_offerta == 2 || prm.prm_tipo_offerta == 4 || prm.prm_tipo_offerta == 7);
                    // Only types 2, 4 and 7 with prm_applicabilita 2 are handled. Types 2 and 4
                    // are further refused when they need more than one item or a minimum amount,
                    // read from the _0 thresholds. Type 7 ignores those thresholds.
                    if (prm.prm_applicabilita != 2) normale = false;
                    if (prm.prm_tipo_offerta == 2 || prm.prm_tipo_offerta == 4)
                    {
                        if (prm.prm_soglia_art_quantita_0 > 1) normale = false;
                        if (prm.prm_soglia_art_ammontare_0 > 0) normale = false;
                    }

                    if (normale)
                    {
                        // Zero in prm_cod_lis accepts any list number; otherwise it must equal
                        // numlis.
                        if (prm.prm_cod_lis == 0 || numlis == prm.prm_cod_lis)
                        {
                            // Level -1 applies to every customer and needs no customer lookup.
                            if (prm.prm_livello == -1)
                            {
                                // Type 7 sets pti to prm_esito_0 truncated toward zero (12.9 gives
                                // 12) and leaves price unchanged. Type 2 subtracts the amount
                                // without rounding (10.00 minus 2.50 gives 7.50). Type 4 subtracts
                                // a percentage and rounds half away from zero to two decimals:
                                // 19.99 at 15 gives 19.99 minus 2.9985, which is 16.9915, rounded
                                // to 16.99.
                                if (prm.prm_tipo_offerta == 7) pti = (int)prm.prm_esito_0;
                                else
                                    if (prm.prm_tipo_offerta == 2) price = prm.prm_listino - prm.prm_esito_0; else price = Math.Round(prm.prm_listino - (prm.prm_listino * prm.prm_esito_0 / 100), 2, MidpointRounding.AwayFromZero);
                                // pPrm is replaced only when the caller passed a non-null object.
                                // A caller that wants the matching row must supply an instance.
                                if (pPrm != null) { pPrm = prm; }
                                return true;
                            }
                            else
                            {
                                // The customer is reloaded for each row that has a specific level,
                                // reusing the caller's command. That is why the reader above had
                                // to be closed first.
                                ClientiDb cli = new ClientiDb();
                                ClientiDb.Search(ref cmd, codCli, ref cli, false, false);
                                // A level mismatch continues with the next row, so a later
                                // promotion can still match.
                                if (cli.cli_livello != prm.prm_livello) continue;

                                // Same calculation as for level -1: points for type 7, amount off
                                // for type 2, rounded percentage off for type 4.
                                if (prm.prm_tipo_offerta == 7) pti = (int)prm.prm_esito_0;
                                else
                                if (prm.prm_tipo_offerta == 2) price = prm.prm_listino - prm.prm_esito_0; else price = Math.Round(prm.prm_listino - (prm.prm_listino * prm.prm_esito_0 / 100), 2, MidpointRounding.AwayFromZero);
                                if (pPrm != null) { pPrm = prm; }
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Applies msg to the row in a fixed order: trim, gift article rule, stale-data check for
        /// update, rewrite, delete and clear, then lookups and header copy for update and rewrite,
        /// and finally the statement and the stamps on related tables. DB_BULK_INS, DB_ADD and
        /// DB_INSERT skip both checks. Failures surface as RsaException or OdbcException.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref PromoRowDb prm, ref object obj, bool joined = false)
        {
            // Runs before any comparison, so the checks against "" and "*" below see the value it
            // leaves.
            DbUtils.Trim(ref prm);

            // Only offer types 6, 22 and 23 keep a gift article. Every other type is saved with an
            // empty prm_art_reg.
            if (prm.prm_tipo_offerta != 6 && prm.prm_tipo_offerta != 22 && prm.prm_tipo_offerta != 23)
            {
                prm.prm_art_reg = "";
            }

            // The stored row is read with writeLock true, so it is fetched with the lock clause
            // before the change. A missing row throws DeletedErr.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_REWRITE ||
            msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR)
            {
                // rilegge dati dal database
                PromoRowDb dbPrm = new PromoRowDb();

                if (!Search(ref cmd, prm.prm_codice, ref dbPrm, false, true))
                {
                    throw new RsaException(RsaException.DeletedMsg + $" ({prm.prm_codice})", RsaException.DeletedErr);
                }

                // Controlla che le date siano identiche
                DateTime? dbDate = dbPrm.prm_last_update;
                // Nullable DateTime comparison: two nulls are equal, while a null against a value,
                // or two different values, throw ModifiedErr.
                DateTime? prmDate = prm.prm_last_update;

                if (dbDate != prmDate)
                {
                    throw new RsaException(RsaException.ModifiedMsg + $" ({prm.prm_codice})", RsaException.ModifiedErr);
                }
            }

            // All lookups run before any field is copied, so a failed lookup throws before the
            // header values are applied.
            if (msg == DbMessage.DB_REWRITE || msg == DbMessage.DB_UPDATE)
            {
                PromoTesDb tes = new PromoTesDb();
                DepositiDb dep = null;
                // A zero prm_dep throws without a query because of the short-circuit. This test
                // uses the row's own deposit, which is overwritten from the header further down.
                if (prm.prm_dep == 0 || !DepositiDb.Search(ref cmd, prm.prm_dep, ref dep))
                {
                    throw new RsaException(RsaException.DepositoMsg + $" ({prm.prm_codice})", RsaException.DepositoErr);
                }

                ArtAnagDb ana = null;
                // "*" skips the article lookup. Any other code, including an empty one, must be
                // found by ArtAnagDb.Search.
                if (String.Compare(prm.prm_art, "*", StringComparison.CurrentCulture) != 0)
                {
                    if (!ArtAnagDb.Search(ref cmd, prm.prm_art, ref ana))
                    {
                        throw new RsaException(RsaException.ArticoloMsg + $" ({prm.prm_codice})", RsaException.ArticoloErr);
                    }
                }

                // The gift article is always looked up, even after being blanked above. ana is
                // reused for this second lookup.
                if (!ArtAnagDb.Search(ref cmd, prm.prm_art_reg, ref ana))
                {
                    throw new RsaException(RsaException.ArticoloRegaloMsg + $" ({prm.prm_codice})", RsaException.ArticoloRegaloErr);
                }

                TabelleDb pan = null;
                if (!TabelleDb.Search(ref cmd, prm.prm_tab_pan, prm.prm_cod_pan, ref pan))
                {
                    throw new RsaException(RsaException.PaniereMsg + $" ({prm.prm_codice})", RsaException.PaniereErr);
                }

                // The header must exist; its values then overwrite the row.
                if (!PromoTesDb.Search(ref cmd, prm.prm_prt, ref tes))
                {
                    throw new RsaException(RsaException.PromozioneMsg + $" ({prm.prm_codice})", RsaException.PromozioneErr);
                }

                // The header's description, dates, times, weekday exclusions, deposits, level,
                // price list and enabled flag replace whatever the caller sent. A row saved
                // through update or rewrite therefore always mirrors its PromoTesDb header.
                prm.prm_desc = tes.prt_desc;
                prm.prm_prt = tes.prt_codice;
                prm.prm_start = tes.prt_start;
                prm.prm_stop = tes.prt_stop;
                prm.prm_t_start = tes.prt_t_start;
                prm.prm_t_stop = tes.prt_t_stop;
                prm.prm_esc_dom = tes.prt_esc_dom;
                prm.prm_esc_lun = tes.prt_esc_lun;
                prm.prm_esc_mar = tes.prt_esc_mar;
                prm.prm_esc_mer = tes.prt_esc_mer;
                prm.prm_esc_gio = tes.prt_esc_gio;
                prm.prm_esc_ven = tes.prt_esc_ven;
                prm.prm_esc_sab = tes.prt_esc_sab;
                prm.prm_dep = tes.prt_dep;
                prm.prm_alldep = tes.prt_alldep;
                prm.prm_tab_deps_00 = tes.prt_tab_deps_00;
                prm.prm_tab_deps_01 = tes.prt_tab_deps_01;
                prm.prm_tab_deps_02 = tes.prt_tab_deps_02;
                prm.prm_tab_deps_03 = tes.prt_tab_deps_03;
                prm.prm_tab_deps_04 = tes.prt_tab_deps_04;
                prm.prm_tab_deps_05 = tes.prt_tab_deps_05;
                prm.prm_tab_deps_06 = tes.prt_tab_deps_06;
                prm.prm_tab_deps_07 = tes.prt_tab_deps_07;
                prm.prm_tab_deps_08 = tes.prt_tab_deps_08;
                prm.prm_tab_deps_09 = tes.prt_tab_deps_09;
                prm.prm_tab_deps_10 = tes.prt_tab_deps_10;
                prm.prm_tab_deps_11 = tes.prt_tab_deps_11;
                prm.prm_tab_deps_12 = tes.prt_tab_deps_12;
                prm.prm_tab_deps_13 = tes.prt_tab_deps_13;
                prm.prm_tab_deps_14 = tes.prt_tab_deps_14;
                prm.prm_tab_deps_15 = tes.prt_tab_deps_15;
                prm.prm_tab_deps_16 = tes.prt_tab_deps_16;
                prm.prm_tab_deps_17 = tes.prt_tab_deps_17;
                prm.prm_tab_deps_18 = tes.prt_tab_deps_18;
                prm.prm_tab_deps_19 = tes.prt_tab_deps_19;
                prm.prm_tab_deps_20 = tes.prt_tab_deps_20;
                prm.prm_tab_deps_21 = tes.prt_tab_deps_21;
                prm.prm_tab_deps_22 = tes.prt_tab_deps_22;
                prm.prm_tab_deps_23 = tes.prt_tab_deps_23;
                prm.prm_tab_deps_24 = tes.prt_tab_deps_24;
                prm.prm_tab_deps_25 = tes.prt_tab_deps_25;
                prm.prm_tab_deps_26 = tes.prt_tab_deps_26;
                prm.prm_tab_deps_27 = tes.prt_tab_deps_27;
                prm.prm_tab_deps_28 = tes.prt_tab_deps_28;
                prm.prm_tab_deps_29 = tes.prt_tab_deps_29;
                prm.prm_tab_deps_30 = tes.prt_tab_deps_30;
                prm.prm_tab_deps_31 = tes.prt_tab_deps_31;
                prm.prm_tab_deps_32 = tes.prt_tab_deps_32;
                prm.prm_tab_deps_33 = tes.prt_tab_deps_33;
                prm.prm_tab_deps_34 = tes.prt_tab_deps_34;
                prm.prm_tab_deps_35 = tes.prt_tab_deps_35;
                prm.prm_tab_deps_36 = tes.prt_tab_deps_36;
                prm.prm_tab_deps_37 = tes.prt_tab_deps_37;
                prm.prm_tab_deps_38 = tes.prt_tab_deps_38;
                prm.prm_tab_deps_39 = tes.prt_tab_deps_39;
                prm.prm_tab_deps_40 = tes.prt_tab_deps_40;
                prm.prm_tab_deps_41 = tes.prt_tab_deps_41;
                prm.prm_tab_deps_42 = tes.prt_tab_deps_42;
                prm.prm_tab_deps_43 = tes.prt_tab_deps_43;
                prm.prm_tab_deps_44 = tes.prt_tab_deps_44;
                prm.prm_tab_deps_45 = tes.prt_tab_deps_45;
                prm.prm_tab_deps_46 = tes.prt_tab_deps_46;
                prm.prm_tab_deps_47 = tes.prt_tab_deps_47;
                prm.prm_tab_deps_48 = tes.prt_tab_deps_48;
                prm.prm_tab_deps_49 = tes.prt_tab_deps_49;
                prm.prm_livello = tes.prt_livello;
                prm.prm_tab_lis = tes.prt_tab_lis;
                prm.prm_cod_lis = tes.prt_cod_lis;
                prm.prm_abilitata = tes.prt_abilitata;
            }

            switch (msg)
            {
                // Bulk insert runs the statement only: no reload, no duplicate-key handling and no
                // stamps on related tables.
                case DbMessage.DB_BULK_INS:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_BULK_INS, ref prm, "admin.promorow", null, ExcludeFields);
                    cmd.ExecuteNonQuery();
                    break;

                // A duplicate key becomes DuplicateErr; any other ODBC error is rethrown
                // unchanged. On success the row is reloaded so prm holds what was stored.
                case DbMessage.DB_ADD:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_ADD, ref prm, "admin.promorow", null, ExcludeFields);
                        cmd.ExecuteNonQuery();
                        Reload(ref cmd, ref prm, joined);
                    }
                    catch (OdbcException ex)
                    {
                        if (DbUtils.IsDupKeyErr(ex))
                            throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
                        else
                            throw;
                    }
                    break;

                // Retries with the next code on each duplicate key. Example: 100 and 101 taken, so
                // the row is stored as 102 and prm_codice comes back as 102. There is no retry
                // limit; the loop ends on success or on any other exception.
                case DbMessage.DB_INSERT:
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref prm, "admin.promorow", null, ExcludeFields);
                            cmd.ExecuteNonQuery();
                            Reload(ref cmd, ref prm, joined);
                        }
                        catch (OdbcException ex)
                        {
                            if (DbUtils.IsDupKeyErr(ex))
                            {
                                prm.prm_codice += 1;
                                continue;
                            }
                            else
                                throw;
                        }
                        break;
                    }

                    // Sets the four ana_trasf flags to true and stamps the article's last update
                    // and user, unless prm_art is empty or "*". A null prm_art passes both tests,
                    // since String.Compare orders null before "", and is sent as DBNull, which
                    // matches no row.
                    if (String.Compare(prm.prm_art, "", StringComparison.CurrentCulture) != 0 && String.Compare(prm.prm_art, "*", StringComparison.CurrentCulture) != 0)
                    {
                        String query = @"
							UPDATE admin.artanag SET
							ana_trasf1 = ?,
							ana_trasf2 = ?,
							ana_trasf3 = ?,
							ana_trasf4 = ?,
							ana_last_update = Now(),
							ana_user = ?
							WHERE ana_codice = ?";

                        cmd.CommandText = DbUtils.QueryAdapt(query);

                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("trasf1", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("trasf2", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("trasf3", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("trasf4", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetStartupOptions().User;
                        cmd.Parameters.Add("art", OdbcType.VarChar).Value = (object)prm.prm_art ?? DBNull.Value;

                        cmd.ExecuteNonQuery();
                    }

                    // With a list code and an article, stamps listini1 and clears
                    // lis_last_web_update. For "*" the stamp covers every row of the list;
                    // otherwise only the row for that article.
                    if (prm.prm_cod_lis != 0 && String.Compare(prm.prm_art, "", StringComparison.CurrentCulture) != 0)
                    {
                        String query;
                        if (String.Compare(prm.prm_art, "*", StringComparison.CurrentCulture) != 0)
                        {
                            query = @"
								UPDATE admin.listini1 SET
								lis_last_update = Now(),
								lis_last_web_update = NULL,
								lis_user = ?
								WHERE lis_codice = ? AND lis_art = ?";
                        }
                        else
                        {
                            query = @"
								UPDATE admin.listini1 SET
								lis_last_update = Now(),
								lis_last_web_update = NULL,
								lis_user = ?
								WHERE lis_codice = ?";
                        }

                        cmd.CommandText = DbUtils.QueryAdapt(query);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetStartupOptions().User;
                        cmd.Parameters.Add("codlis", OdbcType.Int).Value = prm.prm_cod_lis;
                        // The article parameter is added only when the query has the third ?,
                        // keeping the positional binding aligned.
                        if (String.Compare(prm.prm_art, "*", StringComparison.CurrentCulture) != 0)
                        {
                            cmd.Parameters.Add("art", OdbcType.VarChar).Value = (object)prm.prm_art ?? DBNull.Value;
                        }

                        cmd.ExecuteNonQuery();
                    }

                    {
                        // Every insert also stamps the header row with the current time and user.
                        String query = @"
						UPDATE admin.promote1 SET
						prt_last_update = Now(),
						prt_user = ?
						WHERE prt_codice = ?";

                        cmd.CommandText = DbUtils.QueryAdapt(query);

                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetStartupOptions().User;
                        cmd.Parameters.Add("codice", OdbcType.Int).Value = prm.prm_prt;

                        cmd.ExecuteNonQuery();
                    }
                    break;

                case DbMessage.DB_UPDATE:

                    // aggiorna se il codice non è vuoto e se non è un asterisco
                    if (String.Compare(prm.prm_art, "", StringComparison.CurrentCulture) != 0 && String.Compare(prm.prm_art, "*", StringComparison.CurrentCulture) != 0)
                    {
                        // On update, the related stamps run before the row's own UPDATE, whereas
                        // on insert they run after it. The same artanag rule applies: empty and
                        // "*" skip the stamp.
                        String query = @"
							UPDATE admin.artanag SET
							ana_trasf1 = ?,
							ana_trasf2 = ?,
							ana_trasf3 = ?,
							ana_trasf4 = ?,
							ana_last_update = Now(),
							ana_user = ?
							WHERE ana_codice = ?";

                        cmd.CommandText = DbUtils.QueryAdapt(query);

                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("trasf1", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("trasf2", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("trasf3", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("trasf4", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetStartupOptions().User;
                        cmd.Parameters.Add("art", OdbcType.VarChar).Value = (object)prm.prm_art ?? DBNull.Value;

                        cmd.ExecuteNonQuery();
                    }

                    // Same listini1 stamp as on insert: all rows of the list for "*", otherwise
                    // only the article's row.
                    if (prm.prm_cod_lis != 0 && String.Compare(prm.prm_art, "", StringComparison.CurrentCulture) != 0)
                    {
                        String query;
                        if (String.Compare(prm.prm_art, "*", StringComparison.CurrentCulture) != 0)
                        {
                            query = @"
								UPDATE admin.listini1 SET
								lis_last_update = Now(),
								lis_last_web_update = NULL,
								lis_user = ?
								WHERE lis_codice = ? AND lis_art = ?";
                        }
                        else
                        {
                            query = @"
								UPDATE admin.listini1 SET
								lis_last_update = Now(),
								lis_last_web_update = NULL,
								lis_user = ?
								WHERE lis_codice = ?";
                        }

                        cmd.CommandText = DbUtils.QueryAdapt(query);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetStartupOptions().User;
                        cmd.Parameters.Add("codlis", OdbcType.Int).Value = prm.prm_cod_lis;
                        if (String.Compare(prm.prm_art, "*", StringComparison.CurrentCulture) != 0)
                        {
                            cmd.Parameters.Add("art", OdbcType.VarChar).Value = (object)prm.prm_art ?? DBNull.Value;
                        }

                        cmd.ExecuteNonQuery();
                    }

                    {
                        // Header stamp for the update, run before the row's own UPDATE.
                        String query = @"
						UPDATE admin.promote1 SET
						prt_last_update = Now(),
						prt_user = ?
						WHERE prt_codice = ?";

                        cmd.CommandText = DbUtils.QueryAdapt(query);

                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetStartupOptions().User;
                        cmd.Parameters.Add("codice", OdbcType.Int).Value = prm.prm_prt;

                        cmd.ExecuteNonQuery();

                        // @numero is added after SqlCommand without clearing the parameter list,
                        // so it is bound last, to the ? of the WHERE text passed in. Reload then
                        // refreshes prm from the database.
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref prm, "admin.promorow", "WHERE prm_codice = ?", ExcludeFields);
                        cmd.Parameters.Add("@numero", OdbcType.Int).Value = prm.prm_codice;
                        cmd.ExecuteNonQuery();

                        Reload(ref cmd, ref prm, joined);
                    }
                    break;

                case DbMessage.DB_REWRITE:
                    // Rewrite gets the stale-data check, lookups and header copy, but only updates
                    // the row. It does not stamp artanag, listini1 or promote1.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref prm, "admin.promorow", "WHERE prm_codice = ?", ExcludeFields);
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = prm.prm_codice;
                    cmd.ExecuteNonQuery();

                    Reload(ref cmd, ref prm, joined);
                    break;

                // Delete and clear behave the same. They stamp artanag (unless empty or "*") and
                // the header, but not listini1, then delete the row. prm is not reloaded
                // afterwards.
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // aggiorna se il codice non è vuoto e se non è un asterisco
                    if (String.Compare(prm.prm_art, "", StringComparison.CurrentCulture) != 0 && String.Compare(prm.prm_art, "*", StringComparison.CurrentCulture) != 0)
                    {
                        String query = @"
							UPDATE admin.artanag SET
							ana_trasf1 = ?,
							ana_trasf2 = ?,
							ana_trasf3 = ?,
							ana_trasf4 = ?,
							ana_last_update = Now(),
							ana_user = ?
							WHERE ana_codice = ?";

                        cmd.CommandText = DbUtils.QueryAdapt(query);

                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("trasf1", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("trasf2", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("trasf3", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("trasf4", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetStartupOptions().User;
                        cmd.Parameters.Add("art", OdbcType.VarChar).Value = (object)prm.prm_art ?? DBNull.Value;

                        cmd.ExecuteNonQuery();
                    }

                    {
                        String query = @"
						UPDATE admin.promote1 SET
						prt_last_update = Now(),
						prt_user = ?
						WHERE prt_codice = ?";

                        cmd.CommandText = DbUtils.QueryAdapt(query);

                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetStartupOptions().User;
                        cmd.Parameters.Add("codice", OdbcType.Int).Value = prm.prm_prt;

                        cmd.ExecuteNonQuery();
                    }

                    {
                        // The delete runs last, after both stamps, and removes only the row with
                        // this prm_codice.
                        String query = @"DELETE FROM admin.promorow WHERE prm_codice = ?";

                        cmd.CommandText = DbUtils.QueryAdapt(query);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = prm.prm_codice;
                        cmd.ExecuteNonQuery();
                    }
                    break;
            }
        }

        /// <summary>
        /// Re-reads the row by its current code into prm. After an INSERT that moved the code, the
        /// caller sees the code actually stored, joined when the write was. Throws DeletedErr when
        /// the row cannot be found.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref PromoRowDb prm, bool joined)
        {
            // Search resets prm before reading. On a miss, the caller's object is already
            // reinitialized when DeletedErr is thrown. A code of 0 never throws and leaves prm
            // only initialized.
            if (!Search(ref cmd, prm.prm_codice, ref prm, joined))
            {
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }
        }
    }
}
