/*
 * Reads, checks and writes supplier rows of admin.fornito1 over ODBC, either on a command the
 * caller passes in or on a connection a method opens itself when that command is null. Search and
 * Check run parameterised SELECTs by supplier code, optionally joined to lookup tables for
 * descriptions and an image, or with a lock clause appended. Write normalises the record, checks
 * for concurrent changes and for valid referenced codes, then inserts, updates or deletes
 * according to the DbMessage. A delete is refused while any of a series of tables still refers to
 * the supplier; otherwise dependent rows are removed before the supplier row itself. GetConto maps
 * the nation code to the account number that keys the supplier's totals rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using System.Globalization;
using FacileWebApiService.Models.Rentri.Codifiche;

namespace FacileWebApiService.Models
{
    public class FornitoriDb
    {
		/// <summary>
		/// Columns that exist only in the joined query, not in admin.fornito1; they are skipped
		/// when reading a plain SELECT * row and left out of the generated INSERT and UPDATE
		/// statements, so the description properties are never written back to the table.
		/// </summary>
		private static readonly List<String> ExcludeFields = new List<String> { "pag_desc", "ban_desc", "vet_desc", "des_newdes", "zon_desc", "nat_desc", "att_desc", "cac_desc", "eco_desc", "tau_code", "tau_name", "img_data"};
		/// <summary>
		/// Every join is a LEFT JOIN, so a supplier whose payment, bank, carrier or other code has
		/// no match is still returned, with the related description left null; admin.tabelle is
		/// joined twice under the aliases nat and att, each time on a type and code pair.
		/// </summary>
		private static readonly String JoinQuery = @"
		SELECT fornito1.*, pag_desc, ban_desc, vet_desc, des_newdes, zon_desc, nat.tab_desc AS nat_desc, att.tab_desc AS att_desc, cac_desc, eco_desc, tau_code, tau_name, img_data
		FROM admin.fornito1
		LEFT JOIN admin.pagament ON for_pag = pag_codice
		LEFT JOIN admin.banche1 ON for_ban = ban_codice
		LEFT JOIN admin.cateco ON for_eco = eco_codice
		LEFT JOIN admin.vettori1 ON for_vet = vet_codice
		LEFT JOIN admin.descriz1 ON for_nota = des_codice
		LEFT JOIN admin.zone ON for_zon = zon_codice
		LEFT JOIN admin.tabelle AS nat ON for_tab_nat = nat.tab_tipo AND for_cod_nat = nat.tab_codice
		LEFT JOIN admin.tabelle AS att ON for_tab_att = att.tab_tipo AND for_cod_att = att.tab_codice
		LEFT JOIN admin.caucont1 ON for_cac = cac_codice
		LEFT JOIN admin.tipautor ON for_tau = tau_id";
        public Int32 for_codice { get; set; }
        public String for_rag_soc1 { get; set; }
        public String for_rag_soc2 { get; set; }
        public String for_desc { get; set; }
        public String for_pers { get; set; }
        public String for_sesso { get; set; }
        public String for_bytes_free { get; set; }
        public String for_citta { get; set; }
        public String for_cap { get; set; }
        public String for_prov { get; set; }
        public String for_codfis { get; set; }
        public String for_old_piva { get; set; }
        public String for_tel { get; set; }
        public String for_cel { get; set; }
        public String for_fax { get; set; }
        public Int32 for_pag { get; set; }
        public Int32 for_ban { get; set; }
        public Int32 for_eco { get; set; }
        public Int32 for_vet { get; set; }
        public Double for_sco { get; set; }
        public int for_listino { get; set; }
        public String for_naz { get; set; }
        public String for_luogo_nas { get; set; }
        public String for_prov_nas { get; set; }
        public DateTime? for_data_nas { get; set; }
        public String for_tipo_doc { get; set; }
        public String for_num_doc { get; set; }
        public DateTime? for_data_doc { get; set; }
        public String for_non_usato { get; set; }
        public String for_user { get; set; }
        public DateTime? for_last_update { get; set; }
        public Int32 for_txt { get; set; }
        public Int32 for_iva_inc { get; set; }
        public String for_tel2 { get; set; }
        public String for_tel3 { get; set; }
        public String for_tel4 { get; set; }
        public String for_cod_gesa { get; set; }
        public Double for_saldo_piu { get; set; }
        public Double for_saldo_men { get; set; }
        public Double for_commis { get; set; }
        public String for_aggancio { get; set; }
        public Int32 for_dest { get; set; }
        public Int32 for_codcli { get; set; }
        public Int32 for_nota { get; set; }
        public Double for_commis2 { get; set; }
        public String for_note { get; set; }
        public String for_rifto { get; set; }
        public String for_email { get; set; }
        public int for_zon { get; set; }
        public String for_registro_free { get; set; }
        public int for_esporta { get; set; }
        public int for_escludi_iva { get; set; }
        public int for_agz { get; set; }
        public String for_indirizzo { get; set; }
        public String for_web { get; set; }
        public Double for_latitudine { get; set; }
        public Double for_longitudine { get; set; }
        public String for_piva { get; set; }
        public int for_web_id { get; set; }
        public int for_ord_tpl { get; set; }
        public Int16 for_ord_tipo { get; set; }
        public int for_ord_fraz { get; set; }
        public String for_pec { get; set; }
        public String for_naz_doc { get; set; }
        public Int16 for_tab_nat { get; set; }
        public Int32 for_cod_nat { get; set; }
        public Int16 for_tab_att { get; set; }
        public Int32 for_cod_att { get; set; }
        public Int32 for_cac { get; set; }
        public String for_prov_uri { get; set; }
        public String for_numero_rea { get; set; }
        public Double for_capitale_sociale { get; set; }
        public Int16 for_socio_unico { get; set; }
        public Int16 for_stato_liquidazione { get; set; }
        public String for_code_0 { get; set; }
        public String for_code_1 { get; set; }
        public String for_code_2 { get; set; }
        public Int16 for_regime_fiscale { get; set; }
        public bool for_non_iscritta_rea { get; set; }
        public String for_natura { get; set; }
        public String for_registro { get; set; }
        public Int16 for_code_type_0 { get; set; }
        public Int16 for_code_type_1 { get; set; }
        public Int16 for_code_type_2 { get; set; }
        public String for_pass_fit { get; set; }
        public Int16 for_tipo { get; set; }
        public String for_albo_gest_amb { get; set; }
        public String for_num_autorizzazione { get; set; }
        public Int32 for_tau { get; set; }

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
        public String img_data { get; set; }
        public String tau_code { get; set; }
        public String tau_name { get; set; }

		/// <summary>
		/// this cannot be passed by ref inside a class, so a local copy of the reference is handed
		/// to Initialize, which sets up the new object's properties.
		/// </summary>
		public FornitoriDb() { var self = this; DbUtils.Initialize(ref self); }

		public static String GetTableDescription()
        {
            return "Fornitori";
        }

        /// <summary>
        /// Appends the image join to JoinQuery in the SQL dialect of the configured database; the
        /// two branches differ only in how the integer code is turned into text.
        /// </summary>
        public static String GetJoinQuery()
        {
            // Both branches build the image key '_for' plus the code zero-padded to 10 digits plus
            // '_', so supplier 42 matches img_codice '_for0000000042_' with img_formato 1, the
            // same key Write removes on delete.
            var query = DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB ?
                "\n\t\tLEFT JOIN admin.artimag2 ON '_for' || LPAD(CONVERT(VARCHAR(10), for_codice), 10, '0') || '_' = img_codice AND img_formato = 1" :
                "\n\t\tLEFT JOIN admin.artimag2 ON '_for'  || LPAD(CAST(for_codice AS VARCHAR), 10, '0') || '_' = img_codice AND img_formato = 1";
            return JoinQuery + query;
        }

        public static List<String> GetJoinExcludeFields()
        {
            return ExcludeFields;
        }

        /// <summary>
        /// Code 0 always gives 0; a blank nation or IT or ITA, compared after uppercasing and
        /// trimming, gives 1; any other nation gives 2. For example " ita" becomes "ITA" and
        /// returns 1, while "DE" returns 2.
        /// </summary>
        public static Int32 GetConto(FornitoriDb forn)
		{
            if (forn.for_codice == 0) return 0; // Se è il cliente base
			var naz = forn.for_naz.ToUpper().Trim();
            if (String.IsNullOrWhiteSpace(naz)) return 1; // Se non è specificata la nazione fornitore italiano 
            if (string.Compare(naz, "IT", false, new CultureInfo("it-IT")) == 0) return 1; // Fornitore italiano
            if (string.Compare(naz, "ITA", false, new CultureInfo("it-IT")) == 0) return 1; // Fornitore italiano
            return 2; // Fornitore extra CEE
        }

        /// <summary>
        /// Same mapping as the record overload except that a null nation returns 0; the delete path
        /// in Write uses this overload to pick the tco_con of the totals row it removes.
        /// </summary>
        public static Int32 GetConto(String naz)
        {
            if (naz == null) return 0; // Se non è specificata la nazione fornitori base secondo l'italiano
            naz = naz.ToUpper().Trim();
            if (String.IsNullOrWhiteSpace(naz)) return 1; // Se non è specificata la nazione fornitore italiano 
            if (string.Compare(naz, "IT", false, new CultureInfo("it-IT")) == 0) return 1; // Fornitore italiano
            if (string.Compare(naz, "ITA", false, new CultureInfo("it-IT")) == 0) return 1; // Fornitore italiano
            return 2; // Fornitore extra CEE
        }

        /// <summary>
        /// Returns whether the supplier exists and, when forn is not null, fills it from the row;
        /// codice 0 returns true without a query, leaving forn freshly initialised. With joined the
        /// description and image columns are filled too; writeLock adds the lock clause only to the
        /// plain query.
        /// </summary>
        public static Boolean Search(ref OdbcCommand cmd, Int32 codice, ref FornitoriDb forn, Boolean joined = false, Boolean writeLock = false)
		{
            // forn is reset before any early return, so a caller never keeps values left over from
            // an earlier read.
            if (forn != null) DbUtils.Initialize(ref forn);
            if (codice == 0) return true;
			if (cmd == null)
			{
                // Without a command a private connection is opened and the method calls itself
                // with a command on it, so the query logic lives only in the branch below.
                using (var con = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    con.Open();
                    var command = new OdbcCommand { Connection = con };
                    var ret = Search(ref command, codice, ref forn, joined, writeLock);
                    con.Close();
                    return ret;
                }
			}
			else
			{
				string query;
				if (!joined) query = "SELECT * FROM admin.fornito1 WHERE for_codice = ?";
				else query = GetJoinQuery() + " WHERE for_codice = ?";
				// The lock string is not appended to the joined query, so a joined read with
				// writeLock true takes no lock.
				if (writeLock && !joined) query += DbUtils.GetSearchLockString();
                cmd.CommandText = DbUtils.QueryAdapt(query, 1, 0);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
				var rd = cmd.ExecuteReader();
                // Existence is taken from HasRows before reading, so a null forn still gets a
                // correct answer without any row being read.
                var exists = rd.HasRows;
				// A plain SELECT * row lacks the joined columns, so ExcludeFields tells SqlRead to
				// skip them; the joined read fills every property. If several rows came back, the
				// last one read would win.
				while (forn != null && rd.Read())
				{
                    if (joined) DbUtils.SqlRead(ref rd, ref forn);
                    else DbUtils.SqlRead(ref rd, ref forn, ExcludeFields);
                }
				rd.Close();
				return exists;
			}
		}

		/// <summary>
		/// Existence check that selects only the key with the lock clause for the given LockType;
		/// codice 0 counts as existing without a query, and a null command gets its own connection
		/// as in Search.
		/// </summary>
		public static Boolean Check(ref OdbcCommand cmd, Int32 codice, LockType type)
		{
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
			else
			{
				var query = @"SELECT for_codice FROM admin.fornito1 WHERE for_codice = ?" + DbUtils.GetLockString(type);
                cmd.CommandText = DbUtils.QueryAdapt(query, 1);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
				var rd = cmd.ExecuteReader();
				var ret = rd.HasRows;
				rd.Close();
				return ret;
			}
		}

		/// <summary>
		/// Main write path: the record is normalised first, then checked for conflicts and
		/// references, then the statement chosen by msg runs on cmd. Messages not handled in the
		/// switch write nothing after the checks.
		/// </summary>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref FornitoriDb forn, ref object obj, Boolean joined = false)
		{
            // Rebuilds the description from both trimmed name parts joined by a space, e.g. "Rossi
            // " and " Srl" give "Rossi Srl"; the email is stored lowercase before the whole object
            // is trimmed.
            forn.for_desc = forn.for_rag_soc1.Trim() + " " + forn.for_rag_soc2.Trim();
            forn.for_email = forn.for_email.ToLower();
            DbUtils.Trim(ref forn);
			// Optimistic concurrency check: the stored row is reread with a write lock and its
			// for_last_update must equal the caller's copy. A missing row raises the deleted error
			// and a different timestamp raises the modified error, so a stale record is never
			// written or removed.
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				var tmp = new FornitoriDb();
				if (!Search(ref cmd, forn.for_codice, ref tmp, false, true)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				if (tmp.for_last_update != forn.for_last_update) throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}
			// Only insert and update validate; rewrite and bulk insert skip these checks. Each
			// referenced code is looked up with no object to fill, and a false result aborts with
			// that lookup's error plus the supplier code.
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{
                if (String.IsNullOrWhiteSpace(forn.for_rag_soc1)) throw new RsaException(RsaException.CampoObbligatorioMsg + String.Format(" ({0}) : Ragione Sociale 1", forn.for_codice), RsaException.CampoObbligatorioErr);
                PagamentiDb pag = null;
                if (!PagamentiDb.Search(ref cmd, forn.for_pag, ref pag, false)) throw new RsaException(RsaException.PagamentiMsg + String.Format(" ({0})", forn.for_codice), RsaException.PagamentiErr);
                BancheDb ban = null;
                if (!BancheDb.Search(ref cmd, forn.for_ban, ref ban, false)) throw new RsaException(RsaException.BancheMsg + String.Format(" ({0})", forn.for_codice), RsaException.BancheErr);
                CatEcoDb eco = null;
                if (!CatEcoDb.Search(ref cmd, forn.for_eco, ref eco, false)) throw new RsaException(RsaException.CatEcoMsg + String.Format(" ({0})", forn.for_codice), RsaException.CatEcoErr);
                VettoriDb vet = null;
                if (!VettoriDb.Search(ref cmd, forn.for_vet, ref vet, false)) throw new RsaException(RsaException.VettoriMsg + String.Format(" ({0})", forn.for_codice), RsaException.VettoriErr);
                DescrizDb des = null;
				if (!DescrizDb.Search(ref cmd, forn.for_nota, ref des, false)) throw new RsaException(RsaException.DescrizioniMsg + String.Format(" ({0})", forn.for_codice), RsaException.DescrizioniErr);
				ZoneDb zon = null;
                if (!ZoneDb.Search(ref cmd, forn.for_zon, ref zon, false)) throw new RsaException(RsaException.ZoneMsg + String.Format(" ({0})", forn.for_codice), RsaException.ZoneErr);
                NazioniDb naz = null;
                if (!NazioniDb.Search(ref cmd, forn.for_naz_doc, ref naz, false)) throw new RsaException(RsaException.NazDocMsg + String.Format(" ({0})", forn.for_codice), RsaException.NazDocErr);
                TabelleDb tab = null;
                // The same tab variable serves both lookups in admin.tabelle, each by its own type
                // and code pair, activity first and then nature.
                if (!TabelleDb.Search(ref cmd, forn.for_tab_att, forn.for_cod_att, ref tab, false)) throw new RsaException(RsaException.AttivitaMsg + String.Format(" ({0})", forn.for_codice), RsaException.AttivitaErr);
                if (!TabelleDb.Search(ref cmd, forn.for_tab_nat, forn.for_cod_nat, ref tab, false)) throw new RsaException(RsaException.NatureMsg + String.Format(" ({0})", forn.for_codice), RsaException.NatureErr);
				CauContDb cac = null;
				if (!CauContDb.Search(ref cmd, forn.for_cac, ref cac, false, false)) throw new RsaException(RsaException.CauContMsg + String.Format(" ({0})", forn.for_codice), RsaException.CauContErr);
				TipologiaAutorizzazioniDb tau = null;
				if (!TipologiaAutorizzazioniDb.Search(ref cmd, forn.for_tau, ref tau, false)) throw new RsaException(RsaException.TipoAutorizzazioneMsg + String.Format(" ({0})", forn.for_codice), RsaException.TipoAutorizzazioneErr);
			}
			switch (msg)
			{
				case DbMessage.DB_INSERT:
					// On a duplicate key the code is raised by one and the insert retried until it
					// succeeds; e.g. if 100 and 101 exist, a supplier sent as 100 is stored as 102
					// and forn.for_codice holds 102 afterwards. Any other ODBC error is rethrown.
					while (true)
					{
						try
						{
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref forn, "admin.fornito1", null, ExcludeFields);
                            cmd.ExecuteNonQuery();
						}
						catch (OdbcException oex)
						{
                            if (DbUtils.IsDupKeyErr(oex))
                            {
                                forn.for_codice++;
                                continue;
                            }
                            throw;
						}
						break;
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
                    // DB_REWRITE shares the update statement; the key parameter is appended last
                    // because ODBC parameters bind by position and the WHERE placeholder follows
                    // the SET list.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref forn, "admin.fornito1", "WHERE for_codice = ?", ExcludeFields);
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = forn.for_codice;
					cmd.ExecuteNonQuery();
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// Every reference check runs before any delete, so a supplier still in use
					// raises the cancel error with none of the statements below having run. Where
					// a table holds both customers and suppliers, the relation value 1 is matched
					// together with the code.
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.scadenze WHERE sca_relaz = ? AND sca_cli_for = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@rel", OdbcType.Int).Value = 1;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.scapaghe WHERE dsp_relaz = ? AND dsp_clifor = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@rel", OdbcType.Int).Value = 1;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.aggregaz WHERE agr_rel = ? AND agr_cli_for = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@rel", OdbcType.Int).Value = 1;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.speciali WHERE spe_rel = ? AND spe_cli_for = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@rel", OdbcType.Int).Value = 1;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.scadenze WHERE sca_forn = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.prmacqhe WHERE pah_forn = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.promoacq WHERE pra_forn = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.pnota1 WHERE pno_rel = ? AND pno_cli_for = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@rel", OdbcType.Int).Value = 1;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					// row_con IN (1,2) covers the two non-zero accounts GetConto can return, under
					// the supplier master taken from the company options.
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.pnotaro2 WHERE row_mas = ? AND row_con IN(1,2) AND row_sot = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@mas", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_mas_for;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artanag WHERE ana_for_abituale = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artanag WHERE ana_for_alternativo = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatture2 WHERE fat_cod_car = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.movimen2 WHERE mov_rel = ? AND mov_cli_for = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@rel", OdbcType.Int).Value = 1;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.testate1 WHERE tes_cod_for = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.contrcli WHERE ccl_forn = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.calcscor WHERE scm_forn = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artfor WHERE afo_forn = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.storico1 WHERE mov_rel = ? AND mov_cli_for = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@rel", OdbcType.Int).Value = 1;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					// Removes the totals row under the supplier master, the account GetConto
					// derives from for_naz and the supplier code; a supplier with nation DE clears
					// the row under account 2.
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.totconti WHERE tco_mas = ? AND tco_con = ? AND tco_sot = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@mas", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_mas_for;
					cmd.Parameters.Add("@con", OdbcType.Int).Value = GetConto(forn.for_naz);
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					cmd.ExecuteNonQuery();
					// Dependent rows are removed under two relation values, 1 and 6, by two
					// separate statements.
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.destina1 WHERE dst_rel = ? AND dst_cli_for = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@rel", OdbcType.Int).Value = 1;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					cmd.ExecuteNonQuery();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.destina1 WHERE dst_rel = ? AND dst_cli_for = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@rel", OdbcType.Int).Value = 6;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					cmd.ExecuteNonQuery();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.agganci1 WHERE agg_forn = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					cmd.ExecuteNonQuery();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.artagg WHERE ara_rel = ? AND ara_cli = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@rel", OdbcType.Int).Value = 1;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					cmd.ExecuteNonQuery();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.listfor WHERE lfo_forn = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					cmd.ExecuteNonQuery();
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.gruppifo WHERE grf_forn = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
                    cmd.ExecuteNonQuery();
                    // Removes both image formats 0 and 1 stored under the tilde key, e.g. supplier
                    // 42 gives "~FOR0000000042~".
                    var codice = String.Format("~FOR{0:D10}~", forn.for_codice);
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.artimag2 WHERE img_formato IN (?, ?) AND img_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@full", OdbcType.SmallInt).Value = 0;
					cmd.Parameters.Add("@small", OdbcType.SmallInt).Value = 1;
					cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = codice;
					cmd.ExecuteNonQuery();
					// Also removes every image under the underscore key that GetJoinQuery joins
					// on, whatever its format.
					codice = String.Format("_for{0:D10}_", forn.for_codice);
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.artimag2 WHERE img_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = codice;
                    cmd.ExecuteNonQuery();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = 5;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					cmd.ExecuteNonQuery();
					// The text note is deleted only when for_txt points to one; 0 means the
					// supplier has none.
					if (forn.for_txt != 0)
					{
						cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.textnote WHERE txt_codice = ?");
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_txt;
						cmd.ExecuteNonQuery();
					}
					// The supplier row goes last, after every check and dependent delete has run
					// on the same command.
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.fornito1 WHERE for_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = forn.for_codice;
					cmd.ExecuteNonQuery();
					break;
                // Bulk load: insert, and on a duplicate key overwrite the existing row with the
                // same code instead of moving to a new code. No concurrency or reference checks
                // run for this message.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref forn, "admin.fornito1", null, ExcludeFields);
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException oex)
                    {
                        if (DbUtils.IsDupKeyErr(oex))
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref forn, "admin.fornito1", "WHERE for_codice = ?", ExcludeFields );
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = forn.for_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException oex2)
                            {
                                // A duplicate key raised by the fallback update becomes the
                                // duplicate error carrying the supplier code; any other error from
                                // either statement is rethrown unchanged.
                                if (DbUtils.IsDupKeyErr(oex2)) throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", forn.for_codice), RsaException.DuplicateErr);
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
					break;
			}
		}
    }
}
