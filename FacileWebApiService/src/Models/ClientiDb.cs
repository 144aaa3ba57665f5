/*
 * Maps one customer row of admin.clienti1 and carries every read, code assignment and write for
 * it. Search and SearchBy build a SELECT on the command passed by ref, or on a connection of their
 * own when it is null, and hand it to Read, which fills the instance through DbUtils by column
 * name. GetJoinQuery adds the lookup descriptions and the customer image to that read. Write trims
 * the record, then re-reads it under lock to check cli_last_update, and validates the linked
 * codes. Only then does it run the insert, update, delete or bulk upsert. A delete first counts
 * every referencing table, then removes dependent data and finally the row.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models.Rentri.Codifiche;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// Customer master, one row of admin.clienti1 keyed by cli_codice; the twin of FornitoriDb.
    /// Code 0 is the base customer.
    /// </summary>
    public class ClientiDb
    {
        /// <summary>
        /// Columns that come only from the joined tables: skipped on a plain read and when writing.
        /// </summary>
        private static readonly List<String> ExcludeFields = new List<String> { "pag_desc", "ban_desc", "vet_desc", "des_newdes", "zon_desc", "nat_desc", "att_desc", "cac_desc", "eco_desc", "age_desc", "tau_code", "tau_name", "img_data" };
        /// <summary>
        /// The grid query is the join without the image: only img_data is left out of it.
        /// </summary>
        private static readonly List<String> GridExcludeFields = new List<String> { "img_data" };
        /// <summary>
        /// The {0} slot is filled by String.Format with ", img_data" or with nothing. The query
        /// holds no other braces, so Format leaves the rest unchanged. Every join is a LEFT JOIN,
        /// so a customer whose linked code has no match still comes back, with a null description.
        /// admin.tabelle is joined twice under the aliases nat and att, one for each (tab_tipo,
        /// tab_codice) pair.
        /// </summary>
        private static readonly String JoinQuery = @"
		SELECT clienti1.*, pag_desc, ban_desc, vet_desc, des_newdes, zon_desc, nat.tab_desc AS nat_desc, att.tab_desc AS att_desc, cac_desc, eco_desc, age_desc, tau_code, tau_name{0}
		FROM admin.clienti1
		LEFT JOIN admin.pagament ON cli_pag = pag_codice
		LEFT JOIN admin.banche1 ON cli_ban = ban_codice
		LEFT JOIN admin.cateco ON cli_eco = eco_codice
		LEFT JOIN admin.vettori1 ON cli_vet = vet_codice
		LEFT JOIN admin.descriz1 ON cli_nota = des_codice
		LEFT JOIN admin.zone ON cli_zon = zon_codice
		LEFT JOIN admin.agenti1 ON cli_age = age_codice
		LEFT JOIN admin.tabelle AS nat ON cli_tab_nat = nat.tab_tipo AND cli_cod_nat = nat.tab_codice
		LEFT JOIN admin.tabelle AS att ON cli_tab_att = att.tab_tipo AND cli_cod_att = att.tab_codice
		LEFT JOIN admin.caucont1 ON cli_cac = cac_codice
		LEFT JOIN admin.tipautor ON cli_tau = tau_id";

        /// <summary>
        /// Primary key. Write's insert raises it by one on each duplicate-key failure, so the
        /// stored code can differ from the one the caller set.
        /// </summary>
        public Int32 cli_codice { get; set; }
        public String cli_rag_soc1 { get; set; }
        public String cli_rag_soc2 { get; set; }
        public String cli_desc { get; set; }
        public String cli_pers { get; set; }
        public String cli_sesso { get; set; }
        public String cli_indirizzo { get; set; }
        public String cli_citta { get; set; }
        public String cli_cap { get; set; }
        public String cli_prov { get; set; }
        public String cli_naz { get; set; }
        public String cli_codfis { get; set; }
        public String cli_piva { get; set; }
        public String cli_old_piva { get; set; }
        public String cli_tel { get; set; }
        public String cli_tel2 { get; set; }
        public String cli_tel3 { get; set; }
        public String cli_tel4 { get; set; }
        public String cli_cel { get; set; }
        public String cli_fax { get; set; }
        public String cli_email { get; set; }
        public String cli_pec { get; set; }
        public String cli_web { get; set; }
        public String cli_cod_istat { get; set; }
        public String cli_cod_ipa { get; set; }
        public String cli_cod_destinatario { get; set; }
        public String cli_tessera { get; set; }
        public Int32 cli_pag { get; set; }
        public Int32 cli_ban { get; set; }
        public Int32 cli_eco { get; set; }
        public Int32 cli_vet { get; set; }
        public Int32 cli_age { get; set; }
        public Int32 cli_zon { get; set; }
        public Int32 cli_can { get; set; }
        public Int32 cli_cau { get; set; }
        public Int32 cli_cac { get; set; }
        public Int32 cli_iva { get; set; }
        /// <summary>
        /// Joined to admin.descriz1 on des_codice, which supplies des_newdes.
        /// </summary>
        public Int32 cli_nota { get; set; }
        public Int32 cli_dest { get; set; }
        /// <summary>
        /// Code of the customer's note in admin.textnote; a delete removes that note only when the
        /// code is not 0.
        /// </summary>
        public Int32 cli_txt { get; set; }
        public Int16 cli_listino { get; set; }
        public Int16 cli_listino_tra { get; set; }
        public Int16 cli_scaglione { get; set; }
        public Int16 cli_livello { get; set; }
        public Int16 cli_ragg { get; set; }
        public Int16 cli_trasporto { get; set; }
        public Int16 cli_spese { get; set; }
        public Int16 cli_bolli { get; set; }
        public Int32 cli_esc_fat { get; set; }
        public Double cli_sco { get; set; }
        public Double cli_scoperto { get; set; }
        public Double cli_lavorazione { get; set; }
        public Single cli_pr1 { get; set; }
        public Single cli_pr2 { get; set; }
        public Single cli_pr3 { get; set; }
        public Single cli_pr4 { get; set; }
        public Int32 cli_bollini_att { get; set; }
        public Int32 cli_bollini_pre { get; set; }
        public Int32 cli_sco_mup { get; set; }
        public Int32 cli_sco_fra { get; set; }
        public Int32 cli_sco_ski { get; set; }
        public DateTime? cli_last_birthday_sco { get; set; }
        public Double cli_last_birthday_qta { get; set; }
        public DateTime? cli_data_acquisiz { get; set; }
        public DateTime? cli_data_cessazione { get; set; }
        public String cli_luogo_nas { get; set; }
        public String cli_prov_nas { get; set; }
        public DateTime? cli_data_nas { get; set; }
        public String cli_tipo_doc { get; set; }
        public String cli_num_doc { get; set; }
        public DateTime? cli_data_doc { get; set; }
        public String cli_naz_doc { get; set; }
        public Int32 cli_iva_inc { get; set; }
        public Int32 cli_escludi_iva { get; set; }
        public Int32 cli_esporta { get; set; }
        public String cli_cod_gesa { get; set; }
        public Double cli_saldo_piu { get; set; }
        public Double cli_saldo_men { get; set; }
        public String cli_aggancio { get; set; }
        public String cli_note { get; set; }
        public String cli_rifto { get; set; }
        public Double cli_latitudine { get; set; }
        public Double cli_longitudine { get; set; }
        public Int32 cli_web_id { get; set; }
        /// <summary>
        /// Each tab/cod pair keys admin.tabelle as (tab_tipo, tab_codice). Only the nat and att
        /// pairs are joined for descriptions and checked by Write.
        /// </summary>
        public Int16 cli_tab_gru { get; set; }
        public Int32 cli_cod_gru { get; set; }
        public Int16 cli_tab_nat { get; set; }
        public Int32 cli_cod_nat { get; set; }
        public Int16 cli_tab_att { get; set; }
        public Int32 cli_cod_att { get; set; }
        public String cli_prov_uri { get; set; }
        public String cli_numero_rea { get; set; }
        public Double cli_capitale_sociale { get; set; }
        public Int16 cli_socio_unico { get; set; }
        public Int16 cli_stato_liquidazione { get; set; }
        public Int16 cli_regime_fiscale { get; set; }
        public bool cli_non_iscritta_rea { get; set; }
        public String cli_natura { get; set; }
        public String cli_registro { get; set; }
        public String cli_albo_gest_amb { get; set; }
        public String cli_num_autorizzazione { get; set; }
        /// <summary>
        /// Joined to admin.tipautor on tau_id for tau_code and tau_name, and checked against
        /// TipologiaAutorizzazioniDb in Write.
        /// </summary>
        public Int32 cli_tau { get; set; }
        public String cli_user { get; set; }
        /// <summary>
        /// Concurrency stamp. Write compares it with the stored value and refuses the write when
        /// they differ, so callers must send back the value they read.
        /// </summary>
        public DateTime? cli_last_update { get; set; }

        // Excluded fields
        public String pag_desc { get; set; }
        public String ban_desc { get; set; }
        public String vet_desc { get; set; }
        public String des_newdes { get; set; }
        public String zon_desc { get; set; }
        public String nat_desc { get; set; }
        public String att_desc { get; set; }
        public String cac_desc { get; set; }
        public String eco_desc { get; set; }
        public String age_desc { get; set; }
        public String tau_code { get; set; }
        public String tau_name { get; set; }
        /// <summary>
        /// Filled only by the full join, from the format-1 row of admin.artimag2 for this customer.
        /// </summary>
        public String img_data { get; set; }

        /// <summary>
        /// DbUtils.Initialize needs a ref argument and this cannot be passed by ref, so a local
        /// copy of the reference is used.
        /// </summary>
        public ClientiDb() { var self = this; DbUtils.Initialize(ref self); }

        public static String GetTableDescription()
        {
            return "Clienti";
        }

        /// <summary>
        /// The shared join plus the customer's image: key '_cli' + the code zero-padded to 10
        /// digits + '_', format 1 only (the key Write deletes).
        /// </summary>
        public static String GetJoinQuery()
        {
            // The two branches differ only in how the code becomes text: CONVERT for FAIRCOM_DB,
            // CAST otherwise. Both produce the same key. Code 42 gives LPAD '0000000042' and so
            // the key '_cli0000000042_'.
            var query = DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB ?
                "\n\t\tLEFT JOIN admin.artimag2 ON '_cli' || LPAD(CONVERT(VARCHAR(10), cli_codice), 10, '0') || '_' = img_codice AND img_formato = 1" :
                "\n\t\tLEFT JOIN admin.artimag2 ON '_cli' || LPAD(CAST(cli_codice AS VARCHAR), 10, '0') || '_' = img_codice AND img_formato = 1";
            // The image column goes into the SELECT list and the artimag2 join goes at the end.
            // Callers append their WHERE clause after it.
            return String.Format(JoinQuery, ", img_data") + query;
        }

        /// <summary>
        /// Returns the shared static list itself, the same one Read and Write use. Changing it
        /// changes what they skip.
        /// </summary>
        public static List<String> GetJoinExcludeFields()
        {
            return ExcludeFields;
        }

        /// <summary>
        /// The join for list grids: the lookup descriptions without the image.
        /// </summary>
        public static String GetGridJoinQuery()
        {
            // With an empty {0} the result has neither img_data nor the artimag2 join. That is why
            // GridExcludeFields only needs to name img_data.
            return String.Format(JoinQuery, "");
        }

        public static List<String> GetGridExcludeFields()
        {
            return GridExcludeFields;
        }

        /// <summary>
        /// Ledger account of the customer: 0 for the base customer, 1 for an Italian one (nation
        /// blank, IT or ITA), 2 otherwise.
        /// </summary>
        public static Int32 GetConto(ClientiDb cli)
        {
            // The base customer maps to account 0 before the nation is looked at.
            if (cli.cli_codice == 0) return 0;
            // A null nation becomes empty. Upper-casing and trimming let ' ita' and 'ITA' match
            // alike.
            var naz = (cli.cli_naz ?? "").ToUpper().Trim();
            if (String.IsNullOrWhiteSpace(naz)) return 1;
            // The comparison is case-sensitive, which is fine because naz is already upper case.
            // For example, 'FR' matches neither IT nor ITA and falls through to 2.
            if (string.Compare(naz, "IT", false, new CultureInfo("it-IT")) == 0) return 1;
            if (string.Compare(naz, "ITA", false, new CultureInfo("it-IT")) == 0) return 1;
            return 2;
        }

        /// <summary>
        /// Next free code and the defaults of a new customer: payment 1, natural person, the
        /// company's price lists. With a numbering range (dit_cli_start/dit_cli_stop) the code is
        /// taken inside it.
        /// </summary>
        public static void Blank(ref OdbcCommand cmd, ref ClientiDb cli)
        {
            // A null cli is replaced by a new instance; an existing one is reset so no old values
            // survive.
            if (cli == null) cli = new ClientiDb();
            else DbUtils.Initialize(ref cli);

            var pag = new PagamentiDb();
            // Payment code 1 is read here and copied into the new customer at the end as its
            // default payment and description.
            PagamentiDb.Search(ref cmd, 1, ref pag, false);

            var impo = DbUtils.GetImpoOptions();
            // The numbering range applies when either bound is non-zero.
            if (impo.dit_cli_start != 0 || impo.dit_cli_stop != 0)
            {
                // The start is inclusive and the stop exclusive. With start 1000 and stop 2000, a
                // highest code of 1234 yields 1235.
                cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(cli_codice),0) AS codice FROM admin.clienti1 WHERE cli_codice >= ? AND cli_codice < ?");
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@start", OdbcType.Int).Value = impo.dit_cli_start;
                cmd.Parameters.Add("@stop", OdbcType.Int).Value = impo.dit_cli_stop;
            }
            else
            {
                // Without a range the next code follows the highest code in the whole table.
                cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(cli_codice),0) AS codice FROM admin.clienti1");
                cmd.Parameters.Clear();
            }
            // COALESCE turns an empty table or range into 0, so the first code is 1.
            cli.cli_codice = 1 + Convert.ToInt32(cmd.ExecuteScalar());
            // An empty range gives 1, which is then raised to the range start. With start 1000,
            // the new code is 1000. With no range, start is 0 and this never applies.
            if (cli.cli_codice < impo.dit_cli_start) cli.cli_codice = impo.dit_cli_start;

            cli.cli_pag = pag.pag_codice;
            cli.pag_desc = pag.pag_desc;
            cli.cli_pers = "F";
            cli.cli_scaglione = 1;
            // The company's price-list numbers are narrowed to Int16 to fit the column properties.
            cli.cli_listino = (Int16)impo.dit_listino;
            cli.cli_listino_tra = (Int16)impo.dit_listino_tra;
            cli.cli_ragg = 1;
            cli.cli_trasporto = 3;
        }

        /// <summary>
        /// Reads customer 'codice' into cli and returns whether it exists; cli may be null to test
        /// existence only. Code 0 always counts as found. With a null cmd a connection of its own
        /// is used.
        /// </summary>
        public static Boolean Search(ref OdbcCommand cmd, Int32 codice, ref ClientiDb cli, Boolean joined = false, Boolean writeLock = false)
        {
            // cli is reset before the code-0 shortcut, so the base customer comes back as a blank
            // record and is not read from the table.
            if (cli != null) DbUtils.Initialize(ref cli);
            if (codice == 0) return true;
            if (cmd == null)
            {
                using (var con = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    con.Open();
                    var command = new OdbcCommand { Connection = con };
                    var ret = Search(ref command, codice, ref cli, joined, writeLock);
                    con.Close();
                    return ret;
                }
            }
            string query;
            if (!joined) query = "SELECT * FROM admin.clienti1 WHERE cli_codice = ?";
            else query = GetJoinQuery() + " WHERE cli_codice = ?";
            // The lock clause is added only to the plain query. A joined search never locks, even
            // with writeLock set.
            if (writeLock && !joined) query += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(query, 1, 0);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            // Read gets the joined flag so it knows which columns the result set actually
            // contains.
            return Read(ref cmd, ref cli, joined);
        }

        /// <summary>
        /// First customer (lowest code above 0) with the given VAT number.
        /// </summary>
        public static Boolean SearchPiva(ref OdbcCommand cmd, String piva, ref ClientiDb cli)
        {
            return SearchBy(ref cmd, "cli_piva", piva, ref cli);
        }

        /// <summary>
        /// First customer (lowest code above 0) with the given tax code.
        /// </summary>
        public static Boolean SearchCodfis(ref OdbcCommand cmd, String codfis, ref ClientiDb cli)
        {
            return SearchBy(ref cmd, "cli_codfis", codfis, ref cli);
        }

        /// <summary>
        /// First customer (lowest code above 0) with the given fidelity card.
        /// </summary>
        public static Boolean SearchTessera(ref OdbcCommand cmd, String tessera, ref ClientiDb cli)
        {
            return SearchBy(ref cmd, "cli_tessera", tessera, ref cli);
        }

        /// <summary>
        /// Search on one text column; a blank value finds nothing.
        /// </summary>
        private static Boolean SearchBy(ref OdbcCommand cmd, String column, String value, ref ClientiDb cli)
        {
            if (cli != null) DbUtils.Initialize(ref cli);
            // A blank value returns not found without querying, after cli has already been reset.
            if (String.IsNullOrWhiteSpace(value)) return false;
            if (cmd == null)
            {
                using (var con = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    con.Open();
                    var command = new OdbcCommand { Connection = con };
                    var ret = SearchBy(ref command, column, value, ref cli);
                    con.Close();
                    return ret;
                }
            }
            // The column name is concatenated into the SQL; the only callers pass one of three
            // fixed column names. cli_codice > 0 keeps the base customer out, and ORDER BY makes
            // the row order fixed when several customers share the value.
            cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.clienti1 WHERE cli_codice > 0 AND " + column + " = ? ORDER BY cli_codice", 1, 0);
            cmd.Parameters.Clear();
            // The value is trimmed before binding, so padding in the input does not stop a match.
            cmd.Parameters.Add("@value", OdbcType.VarChar).Value = value.Trim();
            return Read(ref cmd, ref cli, false);
        }

        private static Boolean Read(ref OdbcCommand cmd, ref ClientiDb cli, Boolean joined)
        {
            // The command is executed exactly as its caller prepared it; Read adds no SQL of its
            // own.
            var rd = cmd.ExecuteReader();
            // HasRows is taken before reading, so existence is reported even when cli is null and
            // nothing is copied.
            var exists = rd.HasRows;
            while (cli != null && rd.Read())
            {
                // A joined read maps every column, the descriptions included. A plain SELECT * has
                // no lookup columns, so those properties are skipped.
                if (joined) DbUtils.SqlRead(ref rd, ref cli);
                else DbUtils.SqlRead(ref rd, ref cli, ExcludeFields);
            }
            rd.Close();
            return exists;
        }

        /// <summary>
        /// Existence test that can lock the row according to 'type'; code 0 counts as present.
        /// </summary>
        public static Boolean Check(ref OdbcCommand cmd, Int32 codice, LockType type)
        {
            // Code 0 is reported present without touching the database and without taking any
            // lock.
            if (codice == 0) return true;
            if (cmd == null)
            {
                using (var con = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    con.Open();
                    var command = new OdbcCommand { Connection = con };
                    var ret = Check(ref command, codice, type);
                    con.Close();
                    return ret;
                }
            }
            // Only the key is selected. The clause from GetLockString(type) sets what lock, if
            // any, the row keeps until the caller's transaction ends.
            cmd.CommandText = DbUtils.QueryAdapt("SELECT cli_codice FROM admin.clienti1 WHERE cli_codice = ?" + DbUtils.GetLockString(type), 1);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            var rd = cmd.ExecuteReader();
            var ret2 = rd.HasRows;
            // The reader is closed before returning so the same command can run its next
            // statement.
            rd.Close();
            return ret2;
        }

        private static void CheckCount(ref OdbcCommand cmd, String query, params Int32[] values)
        {
            cmd.CommandText = DbUtils.QueryAdapt(query);
            cmd.Parameters.Clear();
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.Add("@p" + i, OdbcType.Int).Value = values[i];
            if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
        }

        /// <summary>
        /// A String value is bound as VarChar and every other value as Int. For example, the Int32
        /// from GetConto and dit_mas_cli are both sent as Int.
        /// </summary>
        private static void Execute(ref OdbcCommand cmd, String query, params Object[] values)
        {
            cmd.CommandText = DbUtils.QueryAdapt(query);
            cmd.Parameters.Clear();
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.Add("@p" + i, values[i] is String ? OdbcType.VarChar : OdbcType.Int).Value = values[i];
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Insert, update, rewrite, delete, clear and bulk insert of a customer, all on the
        /// caller's cmd (and its transaction).
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ClientiDb cli, ref object obj, Boolean joined = false)
        {
            // The description is rebuilt from the two company-name lines.
            cli.cli_desc = (cli.cli_rag_soc1 ?? "").Trim() + " " + (cli.cli_rag_soc2 ?? "").Trim();
            // The email is lower-cased before Trim and before the write, so stored addresses are
            // in lower case.
            cli.cli_email = (cli.cli_email ?? "").ToLower();
            DbUtils.Trim(ref cli);
            // Optimistic concurrency: the stored row must still carry the caller's cli_last_update.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                var tmp = new ClientiDb();
                // The stored row is read without the join and with a write lock, so it stays
                // locked until the caller's transaction ends.
                if (!Search(ref cmd, cli.cli_codice, ref tmp, false, true)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (tmp.cli_last_update != cli.cli_last_update) throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }
            // Every linked code must exist before insert or update.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {
                // Ragione Sociale 1 is required, and the error message carries the customer code.
                if (String.IsNullOrWhiteSpace(cli.cli_rag_soc1)) throw new RsaException(RsaException.CampoObbligatorioMsg + String.Format(" ({0}) : Ragione Sociale 1", cli.cli_codice), RsaException.CampoObbligatorioErr);
                // Each lookup passes a null target, so Search only tests that the code exists. The
                // first missing code throws its own error with the customer code.
                PagamentiDb pag = null;
                if (!PagamentiDb.Search(ref cmd, cli.cli_pag, ref pag, false)) throw new RsaException(RsaException.PagamentiMsg + String.Format(" ({0})", cli.cli_codice), RsaException.PagamentiErr);
                BancheDb ban = null;
                if (!BancheDb.Search(ref cmd, cli.cli_ban, ref ban, false)) throw new RsaException(RsaException.BancheMsg + String.Format(" ({0})", cli.cli_codice), RsaException.BancheErr);
                CatEcoDb eco = null;
                if (!CatEcoDb.Search(ref cmd, cli.cli_eco, ref eco, false)) throw new RsaException(RsaException.CatEcoMsg + String.Format(" ({0})", cli.cli_codice), RsaException.CatEcoErr);
                VettoriDb vet = null;
                if (!VettoriDb.Search(ref cmd, cli.cli_vet, ref vet, false)) throw new RsaException(RsaException.VettoriMsg + String.Format(" ({0})", cli.cli_codice), RsaException.VettoriErr);
                AgentiDb age = null;
                if (!AgentiDb.Search(ref cmd, cli.cli_age, ref age, false, false)) throw new RsaException(RsaException.AgentiMsg + String.Format(" ({0})", cli.cli_codice), RsaException.AgentiErr);
                DescrizDb des = null;
                if (!DescrizDb.Search(ref cmd, cli.cli_nota, ref des, false)) throw new RsaException(RsaException.DescrizioniMsg + String.Format(" ({0})", cli.cli_codice), RsaException.DescrizioniErr);
                ZoneDb zon = null;
                if (!ZoneDb.Search(ref cmd, cli.cli_zon, ref zon, false)) throw new RsaException(RsaException.ZoneMsg + String.Format(" ({0})", cli.cli_codice), RsaException.ZoneErr);
                NazioniDb naz = null;
                // It is the identity-document nation cli_naz_doc that is checked, not the address
                // nation cli_naz.
                if (!NazioniDb.Search(ref cmd, cli.cli_naz_doc, ref naz, false)) throw new RsaException(RsaException.NazDocMsg + String.Format(" ({0})", cli.cli_codice), RsaException.NazDocErr);
                TabelleDb tab = null;
                // One TabelleDb variable serves both checks, activity first, then nature.
                if (!TabelleDb.Search(ref cmd, cli.cli_tab_att, cli.cli_cod_att, ref tab, false)) throw new RsaException(RsaException.AttivitaMsg + String.Format(" ({0})", cli.cli_codice), RsaException.AttivitaErr);
                if (!TabelleDb.Search(ref cmd, cli.cli_tab_nat, cli.cli_cod_nat, ref tab, false)) throw new RsaException(RsaException.NatureMsg + String.Format(" ({0})", cli.cli_codice), RsaException.NatureErr);
                CauContDb cac = null;
                if (!CauContDb.Search(ref cmd, cli.cli_cac, ref cac, false, false)) throw new RsaException(RsaException.CauContMsg + String.Format(" ({0})", cli.cli_codice), RsaException.CauContErr);
                TipologiaAutorizzazioniDb tau = null;
                if (!TipologiaAutorizzazioniDb.Search(ref cmd, cli.cli_tau, ref tau, false)) throw new RsaException(RsaException.TipoAutorizzazioneMsg + String.Format(" ({0})", cli.cli_codice), RsaException.TipoAutorizzazioneErr);
            }
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // On a duplicate key the code is bumped by one and the insert retried.
                    while (true)
                    {
                        try
                        {
                            // ExcludeFields keeps the lookup-only columns out of the INSERT. No
                            // reload follows, so cli is not refreshed from the database.
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref cli, "admin.clienti1", null, ExcludeFields);
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException oex)
                        {
                            if (DbUtils.IsDupKeyErr(oex))
                            {
                                // For example, if codes 50 and 51 are taken, the insert tries 50,
                                // then 51, then succeeds with 52.
                                cli.cli_codice++;
                                continue;
                            }
                            throw;
                        }
                        break;
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cli, "admin.clienti1", "WHERE cli_codice = ?", ExcludeFields);
                    // The key parameter is added after the ones SqlCommand built for the SET list,
                    // matching the position of the final ?.
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = cli.cli_codice;
                    cmd.ExecuteNonQuery();
                    break;
                // Every table that refers to the customer is counted first; the first non-zero
                // count refuses the delete before anything is removed.
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // MovRel.REL_CLI marks the customer side in tables shared with suppliers,
                    // where the customer code sits next to a relation column.
                    var rel = (Int32)MovRel.REL_CLI;
                    CheckCount(ref cmd, "SELECT COUNT(*) FROM admin.scadenze WHERE sca_relaz = ? AND sca_cli_for = ?", rel, cli.cli_codice);
                    CheckCount(ref cmd, "SELECT COUNT(*) FROM admin.scapaghe WHERE dsp_relaz = ? AND dsp_clifor = ?", rel, cli.cli_codice);
                    CheckCount(ref cmd, "SELECT COUNT(*) FROM admin.pnota1 WHERE pno_rel = ? AND pno_cli_for = ?", rel, cli.cli_codice);
                    // Ledger rows point at the customer through the customers' master account
                    // dit_mas_cli and account 1 or 2, with the code as sub-account.
                    CheckCount(ref cmd, "SELECT COUNT(*) FROM admin.pnotaro2 WHERE row_mas = ? AND row_con IN(1,2) AND row_sot = ?", DbUtils.GetImpoOptions().dit_mas_cli, cli.cli_codice);
                    CheckCount(ref cmd, "SELECT COUNT(*) FROM admin.fatture2 WHERE fat_rel = ? AND fat_inte = ?", rel, cli.cli_codice);
                    CheckCount(ref cmd, "SELECT COUNT(*) FROM admin.movimen2 WHERE mov_rel = ? AND mov_cli_for = ?", rel, cli.cli_codice);
                    CheckCount(ref cmd, "SELECT COUNT(*) FROM admin.scontri1 WHERE sco_cli = ?", cli.cli_codice);
                    CheckCount(ref cmd, "SELECT COUNT(*) FROM admin.contrcli WHERE ccl_cli = ?", cli.cli_codice);
                    // Then the customer's own data, the row last.
                    Execute(ref cmd, "DELETE FROM admin.totconti WHERE tco_mas = ? AND tco_con = ? AND tco_sot = ?", DbUtils.GetImpoOptions().dit_mas_cli, GetConto(cli), cli.cli_codice);
                    Execute(ref cmd, "DELETE FROM admin.destina1 WHERE dst_rel = ? AND dst_cli_for = ?", rel, cli.cli_codice);
                    Execute(ref cmd, "DELETE FROM admin.agganci1 WHERE agg_cli = ?", cli.cli_codice);
                    Execute(ref cmd, "DELETE FROM admin.artagg WHERE ara_rel = ? AND ara_cli = ?", rel, cli.cli_codice);
                    // The images with key '~CLI' plus the ten-digit code plus '~' are deleted,
                    // formats 0 and 1 only. Code 42 gives '~CLI0000000042~'.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.artimag2 WHERE img_formato IN (?, ?) AND img_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@full", OdbcType.SmallInt).Value = 0;
                    cmd.Parameters.Add("@small", OdbcType.SmallInt).Value = 1;
                    cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = String.Format("~CLI{0:D10}~", cli.cli_codice);
                    cmd.ExecuteNonQuery();
                    // This removes every format under the '_cli' key, the same key the full join
                    // reads the image from.
                    Execute(ref cmd, "DELETE FROM admin.artimag2 WHERE img_codice = ?", String.Format("_cli{0:D10}_", cli.cli_codice));
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ?");
                    cmd.Parameters.Clear();
                    // Attachment type 0 picks out attachments that belong to customers.
                    cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = 0;
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cli.cli_codice;
                    cmd.ExecuteNonQuery();
                    if (cli.cli_txt != 0)
                        Execute(ref cmd, "DELETE FROM admin.textnote WHERE txt_codice = ?", cli.cli_txt);
                    // The customer row goes last, after all data that refers to it.
                    Execute(ref cmd, "DELETE FROM admin.clienti1 WHERE cli_codice = ?", cli.cli_codice);
                    break;
                // Upsert for bulk loads: insert, and on a duplicate key update the row with the
                // same code (the code is never changed).
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        // The first attempt is a plain insert with the code as given; no code is
                        // bumped here.
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref cli, "admin.clienti1", null, ExcludeFields);
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException oex)
                    {
                        // Only a duplicate key turns the insert into an update; any other ODBC
                        // error is passed on unchanged.
                        if (!DbUtils.IsDupKeyErr(oex)) throw;
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cli, "admin.clienti1", "WHERE cli_codice = ?", ExcludeFields);
                            cmd.Parameters.Add("@numero", OdbcType.Int).Value = cli.cli_codice;
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException oex2)
                        {
                            // A duplicate-key error from the update itself is reported as a
                            // duplicate with the customer code.
                            if (DbUtils.IsDupKeyErr(oex2)) throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", cli.cli_codice), RsaException.DuplicateErr);
                            throw;
                        }
                    }
                    break;
            }
        }
    }
}
