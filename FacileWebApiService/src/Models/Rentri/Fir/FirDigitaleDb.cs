/*
 * Reads and writes rows of admin.firdigitale, each together with its child rows in
 * admin.fidtrasportatori, admin.fidintermediari, admin.fircarpericolo and admin.firallegati, and
 * its links in admin.allegati. Search fetches one row by number or by id, either as a plain row or
 * through JoinQuery with lookup columns and the child lists. Write runs a fixed sequence: it
 * checks for concurrent changes, validates the referenced codes, removes old child rows, writes
 * the parent row, lets MoveJoined insert the children from the lists, and then calls Reload to
 * refresh the object from the database. Every step reuses the caller's OdbcCommand in turn, so
 * each reader is closed before the next statement runs on that command. Children can only be
 * numbered and tagged once the parent's frd_id is final.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.ViewModel.Rentri;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;

namespace FacileWebApiService.Models.Rentri.Fir
{
    public class FirDigitaleDb
    {
        /// <summary>
        /// Names that are columns of JoinQuery but not of admin.firdigitale. Search passes this
        /// list to SqlRead when it reads a plain SELECT * row, so these names are skipped. Write
        /// passes it to SqlCommand, so generated INSERT and UPDATE statements leave them out. Any
        /// new borrowed column in JoinQuery has to be added here too, or plain reads and writes
        /// will not pass over it.
        /// </summary>
        private static readonly List<string> ExcludeFields = new List<string> { "cli_desc",
            "cli_codfis", "cli_albo_gest_amb", "cli_num_autorizzazione", "cli_tau", "cli_tau_code", "cli_tau_name",
            "ulo_desc", "ulo_citta", "ulo_indirizzo", "ulo_provincia", "ulo_cap", "ulo_cod_istat",
            "prd_desc", "prd_citta", "prd_indirizzo", "prd_provincia", "prd_cap", "prd_cod_istat",
            "dst_desc", "dst_codfis", "dst_albo_gest_amb", "dst_num_autorizzazione", "dst_tau", "dst_tau_code", "dst_tau_name",
            "dlo_citta", "dlo_indirizzo", "dlo_provincia", "dlo_cap", "dlo_cod_istat",
            "opr_code", "opr_name",
            "eer_code", "eer_name", "prv_code", "prv_name", "stf_code", "stf_name",
            "trp_cli_desc", "trp_cli_codfis", "trp_cli_albo_gest_amb",
            "crs_code", "crs_name",
            "tra_cli_desc", "tra_cli_codfis", "tra_cli_albo_gest_amb", "tra_nazione_id",
            "fcp_list", "fal_list", "all_list" };

        /// <summary>
        /// Base SELECT for joined reads, and callers append their own WHERE clause. Every join is a
        /// LEFT JOIN, so the firdigitale row comes back even when a referenced client, site, code
        /// or reason row is missing, and the borrowed columns then read as null. clienti1 is joined
        /// four times (cli, dst, trp, tra) and destina1 twice (ulo, prd), so each copy has its own
        /// alias and column prefix. The dlo_* address columns come from the destination client row
        /// itself, not from destina1.
        /// </summary>
        private static readonly string JoinQuery = @"
		SELECT firdigitale.*, cli.cli_desc AS cli_desc, cli.cli_codfis AS cli_codfis, cli.cli_albo_gest_amb AS cli_albo_gest_amb, cli.cli_num_autorizzazione AS cli_num_autorizzazione, cli.cli_tau AS cli_tau, 
		cli_tau.tau_code AS cli_tau_code, cli_tau.tau_name AS cli_tau_name,
		ulo.dst_desc AS ulo_desc, ulo.dst_citta AS ulo_citta, ulo.dst_indirizzo AS ulo_indirizzo, ulo.dst_prov AS ulo_provincia, ulo.dst_cap AS ulo_cap, ulo.dst_cod_istat AS ulo_cod_istat, 
		prd.dst_desc AS prd_desc, prd.dst_citta AS prd_citta, prd.dst_indirizzo AS prd_indirizzo, prd.dst_prov AS prd_provincia, prd.dst_cap AS prd_cap, prd.dst_cod_istat AS prd_cod_istat,
		opr.opr_code AS opr_code, opr.opr_name AS opr_name,
 		dst.cli_desc AS dst_desc, dst.cli_codfis AS dst_codfis, dst.cli_albo_gest_amb AS dst_albo_gest_amb, dst.cli_num_autorizzazione AS dst_num_autorizzazione, dst.cli_tau AS dst_tau, dst_tau.tau_code AS dst_tau_code, dst_tau.tau_name AS dst_tau_name,
		dst.cli_citta AS dlo_citta, dst.cli_indirizzo AS dlo_indirizzo, dst.cli_prov AS dlo_provincia, dst.cli_cap AS dlo_cap, dst.cli_cod_istat AS dlo_cod_istat,
		eer_code, eer_name, prv_code, prv_name, stf_code, stf_name,
		trp.cli_desc AS trp_cli_desc, trp.cli_codfis AS trp_cli_codfis, trp.cli_albo_gest_amb AS trp_cli_albo_gest_amb,
		tra.cli_desc AS tra_cli_desc, tra.cli_codfis AS tra_cli_codfis, tra.cli_albo_gest_amb AS tra_cli_albo_gest_amb, tra.cli_naz AS tra_nazione_id,
		crs_code, crs_name,
		null AS fcp_list, null AS fal_list, null AS all_list
		FROM admin.firdigitale
		LEFT JOIN admin.clienti1 AS cli ON frd_cli = cli.cli_codice
		LEFT JOIN admin.clienti1 AS dst ON frd_dst_cli = dst.cli_codice
		LEFT JOIN admin.recupero AS opr ON frd_dst_opr = opr.opr_id
		LEFT JOIN admin.tipautor AS cli_tau ON cli.cli_tau = cli_tau.tau_id
		LEFT JOIN admin.tipautor AS dst_tau ON dst.cli_tau = dst_tau.tau_id
		LEFT JOIN admin.codici_eer ON frd_eer = eer_id
		LEFT JOIN admin.provenienze ON frd_prv = prv_id
		LEFT JOIN admin.stfisico ON frd_stf = stf_id
		LEFT JOIN admin.clienti1 AS trp ON frd_trp_cli = trp.cli_codice
		LEFT JOIN admin.destina1 AS ulo ON frd_cli_ulo = ulo.dst_codice
		LEFT JOIN admin.destina1 AS prd ON frd_cli_prd = prd.dst_codice
		LEFT JOIN admin.respingimenti ON frd_crs = crs_id
		LEFT JOIN admin.clienti1 AS tra ON frd_tra = tra.cli_codice";

        /// <summary>
        /// Client code that JoinQuery joins to clienti1 as tra, which fills tra_cli_desc,
        /// tra_cli_codfis, tra_cli_albo_gest_amb and tra_nazione_id on a joined read.
        /// </summary>
        public int frd_tra;
        /// <summary>
        /// Key used by the id Search, by Reload and as the codice value of every child row. During
        /// DB_INSERT it can be raised step by step until the insert no longer hits a duplicate key.
        /// </summary>
        public int frd_id { get; set; }
        public string frd_blocco { get; set; }
        public string frd_transaction_id { get; set; }
        public string frd_stato_formulario { get; set; }
        public int frd_versione { get; set; }
        public string frd_codice_fiscale { get; set; }
        public string frd_denominazione { get; set; }
        public DateTime? frd_data_creazione { get; set; }
        public string frd_num_iscr_sito { get; set; }
        public bool frd_detentore { get; set; }
        public int frd_cli { get; set; }
        public int frd_cli_ulo { get; set; }
        public int frd_cli_prd { get; set; }
        public int frd_dst_cli { get; set; }
        public int frd_dst_opr { get; set; }
        public int frd_eer { get; set; }
        public string frd_desc_eer { get; set; }
        public int frd_prv { get; set; }
        public string frd_car_chimico_fisiche { get; set; }
        public int frd_stf { get; set; }
        public double frd_quantita { get; set; }
        public string frd_um { get; set; }
        public bool frd_peso_verificato_in_partenza { get; set; }
        public bool frd_trasporto_adr { get; set; }
        public string frd_classe { get; set; }
        public string frd_num_onu { get; set; }
        public string frd_note { get; set; }
        public string frd_analisi_tipo { get; set; }
        public string frd_analisi_numero { get; set; }
        public DateTime? frd_analisi_data { get; set; }
        public int frd_colli { get; set; }
        public bool frd_alla_rinfusa { get; set; }
        public string frd_num_fir_origine { get; set; }
        public int frd_trp_cli { get; set; }
        public string frd_causale { get; set; }
        public string frd_cli_denominazione_firmatario { get; set; }
        public string frd_cli_identificativo_firmatario { get; set; }
        public DateTime? frd_cli_data_firma { get; set; }
        public string frd_cli_identificativo_utente { get; set; }
        public string frd_cli_credentials_id { get; set; }
        public string frd_cli_nome_certificato { get; set; }
        /// <summary>
        /// Key used by the string Search, and the match column for the DB_BULK_INS update path. A
        /// non-blank value makes DB_DELETE throw CancelMsg.
        /// </summary>
        public string frd_numero_fir { get; set; }
        public string frd_annotazioni { get; set; }
        public string frd_dst_denominazione_firmatario { get; set; }
        public string frd_dst_identificativo_firmatario { get; set; }
        public DateTime? frd_dst_data_firma { get; set; }
        public string frd_dst_identificativo_utente { get; set; }
        public string frd_dst_credentials_id { get; set; }
        public string frd_dst_nome_certificato { get; set; }
        public string frd_tipo_accettazione { get; set; }
        public double frd_qta_accettata { get; set; }
        public int frd_crs { get; set; }
        public string frd_motivo_repingimento { get; set; }
        public DateTime? frd_data_ora_arrivo { get; set; }
        public bool frd_attesa_verifica_analitica { get; set; }
        public DateTime? frd_data_annullamento { get; set; }
        public string frd_ann_denominazione_firmatario { get; set; }
        public string frd_ann_identificativo_firmatario { get; set; }
        public DateTime? frd_ann_data_firma { get; set; }
        public string frd_ann_identificativo_utente { get; set; }
        public string frd_ann_credentials_id { get; set; }
        public string frd_ann_nome_certificato { get; set; }
        public string frd_note_annullamento { get; set; }
        public string frd_codice_fiscale_soggetto { get; set; }
        public string frd_tra_tipo_trasporto { get; set; }
        public int frd_tra_trasportatore_id { get; set; }
        public string frd_tra_num_iscr_sito { get; set; }
        public string frd_car_denominazione_firmatario { get; set; }
        public string frd_car_identificativo_firmatario { get; set; }
        public DateTime? frd_car_data_firma { get; set; }
        public string frd_car_identificativo_utente { get; set; }
        public string frd_car_credentials_id { get; set; }
        public string frd_car_nome_certificato { get; set; }
        public int frd_car_trasportatore_id { get; set; }
        public string frd_car_conducente_nome { get; set; }
        public string frd_car_conducente_cognome { get; set; }
        public string frd_car_targa_automezzo { get; set; }
        public string frd_car_targa_rimorchio { get; set; }
        public string frd_car_percorso { get; set; }
        public bool frd_car_presa_in_carico_rimorchio_precedente { get; set; }
        public DateTime? frd_car_data_ora_inizio_trasporto { get; set; }
        public string frd_car_annotazioni_trasporto { get; set; }
        public int frd_trasportatore_id { get; set; }
        public string frd_user { get; set; }
        public DateTime? frd_created_at { get; set; }
        /// <summary>
        /// Compared by Write with the stored value before update, delete, clear or rewrite. A
        /// difference means the row changed after this object was read, and the write is refused.
        /// </summary>
        public DateTime? frd_last_update { get; set; }
        /// <summary>
        /// From here down to tra_cli_albo_gest_amb, these columns are filled only by a joined
        /// Search from JoinQuery's aliases, and ExcludeFields keeps them out of plain reads and of
        /// INSERT and UPDATE statements.
        /// </summary>
        public string cli_desc { get; set; }
        public string cli_codfis { get; set; }
        public string cli_albo_gest_amb { get; set; }
        public string cli_num_autorizzazione { get; set; }
        public int cli_tau { get; set; }
        public string cli_tau_code { get; set; }
        public string cli_tau_name { get; set; }
        public string ulo_indirizzo { get; set; }
        public string ulo_citta { get; set; }
        public string ulo_provincia { get; set; }
        public string ulo_cod_istat { get; set; }
        public string ulo_cap { get; set; }
        public string prd_indirizzo { get; set; }
        public string prd_citta { get; set; }
        public string prd_provincia { get; set; }
        public string prd_cod_istat { get; set; }
        public string prd_cap { get; set; }
        public string dst_desc { get; set; }
        public string dst_codfis { get; set; }
        public string dst_albo_gest_amb { get; set; }
        public string dst_num_autorizzazione { get; set; }
        public int dst_tau { get; set; }
        public string dst_tau_code { get; set; }
        public string dst_tau_name { get; set; }
        public string dlo_citta { get; set; }
        public string dlo_indirizzo { get; set; }
        public string dlo_provincia { get; set; }
        public string dlo_cap { get; set; }
        public string dlo_cod_istat { get; set; }
        public string opr_code { get; set; }
        public string opr_name { get; set; }
        public string eer_name { get; set; }
        public string eer_code { get; set; }
        public string prv_name { get; set; }
        public string prv_code { get; set; }
        public string stf_name { get; set; }
        public string stf_code { get; set; }
        public string crs_name { get; set; }
        public string crs_code { get; set; }
        public string trp_cli_desc { get; set; }
        public string trp_cli_codfis { get; set; }
        public string trp_cli_albo_gest_amb { get; set; }
        public string tra_cli_desc { get; set; }
        public string tra_cli_codfis { get; set; }
        public string tra_nazione_id { get; set; }
        public string tra_cli_albo_gest_amb { get; set; }
        /// <summary>
        /// Child rows loaded by a joined Search. MoveJoined writes the first four lists back under
        /// this row's frd_id. all_list is only read and deleted here, never inserted.
        /// </summary>
        public List<FirDigitaliTrasportatoriDb> fdt_list { get; set; }
        public List<FirDigitaliIntermediariDb> fdi_list { get; set; }
        public List<FirCarPericoloDb> fcp_list { get; set; }
        public List<FirAllegatiDb> fal_list { get; set; }
        public List<AllegatiDb> all_list { get; set; }

		/// <summary>
		/// Runs DbUtils.Initialize over the new object, then gives every child list an empty
		/// instance, so callers can add children to a fresh record without checking for null.
		/// </summary>
		public FirDigitaleDb()
		{
			// In a class, this cannot be passed by ref, so a local copy of the reference is passed
			// instead. Both refer to the same object.
			FirDigitaleDb self = this;
			DbUtils.Initialize(ref self);
            fdt_list = new List<FirDigitaliTrasportatoriDb>();
            fdi_list = new List<FirDigitaliIntermediariDb>();
            fcp_list = new List<FirCarPericoloDb>();
            fal_list = new List<FirAllegatiDb>();
            all_list = new List<AllegatiDb>();
		}
		/// <summary>
		/// Returns the shared joined SELECT without a WHERE clause. Callers append their own
		/// filter, as both Search overloads do.
		/// </summary>
		public static string GetJoinQuery()
		{
			return JoinQuery;
		}
		/// <summary>
		/// Returns the static list itself, not a copy. A change a caller makes to it affects every
		/// later read and write in this class.
		/// </summary>
		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}
        private void Map(ref FirDigitaleDb frd, ref FirDigitaleGetModel from)
        {
            frd.frd_numero_fir = from.numero_fir;
            frd.frd_num_iscr_sito = from.num_iscr_sito;
            frd.frd_codice_fiscale_soggetto = from.identificativo_soggetto;
            frd.frd_data_creazione = (from.data_creazione != null) ? DateTime.Parse(from.data_creazione) : (DateTime?)null;
        }
        /// <summary>
        /// Looks up a row by frd_numero_fir. It returns whether any row matched and, when frd is
        /// not null, fills it. With joined set, it fills the lookup columns and the five child
        /// lists as well. Passing frd as null turns the call into an existence check.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, string numero, ref FirDigitaleDb frd, bool joined = false, bool writeLock = false)
        {
            // The target is reset before any early return, so on a blank number or a miss the
            // caller gets an initialized object rather than leftover values.
            if (frd != null)
            {
                DbUtils.Initialize(ref frd, true);
            }
            // A blank or whitespace number counts as found and runs no query, so callers that only
            // check the result treat an empty reference as valid.
            if (string.IsNullOrWhiteSpace(numero))
            {
                return true;
            }
            // With no command supplied, the method opens its own connection, repeats the call on a
            // new command, and disposes the connection when the using block ends. That read runs
            // outside any transaction the caller may hold.
            if (cmd is null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var newCmd = new OdbcCommand { Connection = conn };
                    var found = Search(ref newCmd, numero, ref frd, joined, writeLock);
                    conn.Close();
                    return found;
                }
            }
            string query;
            if (!joined)
            {
                query = "SELECT * FROM admin.firdigitale WHERE frd_numero_fir = ?";
            }
            else
            {
                query = GetJoinQuery() + " WHERE frd_numero_fir = ?";
            }
            // Only the plain query gets the lock clause. With joined set, writeLock has no effect
            // on the statement.
            if (writeLock && !joined)
            {
                query += DbUtils.GetSearchLockString();
            }
            cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt(query, 1);
            // The number is trimmed before binding, so surrounding spaces in the argument do not
            // prevent a match.
            cmd.Parameters.Add("@registro", OdbcType.VarChar).Value = numero.Trim();
            var reader = cmd.ExecuteReader();
            // HasRows is read before the loop, so the result reflects a match even when frd is
            // null and no row is read. If several rows match, each one is read into frd in turn
            // and the last one wins.
            var ret = reader.HasRows;
            while (frd != null && reader.Read())
            {
                if (joined)
                {
                    DbUtils.SqlRead(ref reader, ref frd);
                }
                else
                {
                    // The plain SELECT * has no joined columns, so the names in ExcludeFields are
                    // skipped here.
                    DbUtils.SqlRead(ref reader, ref frd, ExcludeFields);
                }
            }
            reader.Close();
            // Child tables are queried with the frd_id just read from the parent row. Each reader
            // is closed before the next statement reuses cmd.
            if (joined && frd != null)
            {
                if (frd.fdt_list is null) frd.fdt_list = new List<FirDigitaliTrasportatoriDb>();
                if (frd.fdi_list is null) frd.fdi_list = new List<FirDigitaliIntermediariDb>();
                if (frd.fcp_list is null) frd.fcp_list = new List<FirCarPericoloDb>();
                if (frd.fal_list is null) frd.fal_list = new List<FirAllegatiDb>();
                if (frd.all_list is null) frd.all_list = new List<AllegatiDb>();
                // Ordering by fdt_id returns children in the order MoveJoined numbered them, since
                // it assigns rising ids in list order.
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt(FirDigitaliTrasportatoriDb.GetJoinQuery() + " WHERE fdt_codice = ? ORDER BY fdt_id");
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id;
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var fdt_rec = new FirDigitaliTrasportatoriDb();
                    DbUtils.SqlRead<FirDigitaliTrasportatoriDb>(ref reader, ref fdt_rec);
                    frd.fdt_list.Add(fdt_rec);
                }
                reader.Close();
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt(FirDigitaliIntermediariDb.GetJoinQuery() + " WHERE fdi_codice = ? ORDER BY fdi_id");
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id;
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var fdi_rec = new FirDigitaliIntermediariDb();
                    DbUtils.SqlRead<FirDigitaliIntermediariDb>(ref reader, ref fdi_rec);
                    frd.fdi_list.Add(fdi_rec);
                }
                reader.Close();
                // Danger-characteristic rows are filtered by fcp_tipo_fir = 1 as well as the
                // parent code. MoveJoined and the delete in Write use the same value, so these
                // rows round-trip.
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt(FirCarPericoloDb.GetJoinQuery() + " WHERE fcp_tipo_fir = ? AND fcp_codice = ? ORDER BY fcp_id");
                cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)1;
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id;
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var fcp_rec = new FirCarPericoloDb();
                    DbUtils.SqlRead<FirCarPericoloDb>(ref reader, ref fcp_rec);
                    frd.fcp_list.Add(fcp_rec);
                }
                reader.Close();
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt(FirAllegatiDb.GetJoinQuery() + " WHERE fal_tipo_fir = ? AND fal_codice = ? ORDER BY fal_id");
                cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)1;
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id;
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var fal_rec = new FirAllegatiDb();
                    DbUtils.SqlRead<FirAllegatiDb>(ref reader, ref fal_rec);
                    frd.fal_list.Add(fal_rec);
                }
                reader.Close();
                // Attachment links live in admin.allegati under table type 10 and this row's id.
                // Only the partial field list is selected, so the same exclusion list is passed to
                // SqlRead. Rows come back ordered by year, then code.
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt("SELECT " + AllegatiDb.GetPartialFields() + " FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ? ORDER BY all_anno, all_codice");
                cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)10;
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id;
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var fal_rec = new AllegatiDb();
                    DbUtils.SqlRead<AllegatiDb>(ref reader, ref fal_rec, AllegatiDb.GetExcludeFields());
                    frd.all_list.Add(fal_rec);
                }
                reader.Close();
            }
            return ret;
        }
        /// <summary>
        /// Same flow as the number overload, but it filters on frd_id. An id of 0 counts as found
        /// and runs no query. Write calls this overload with writeLock set to read the stored row
        /// under a lock before changing it.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int id, ref FirDigitaleDb frd, bool joined = false, bool writeLock = false)
        {
            if (frd != null)
            {
                DbUtils.Initialize(ref frd, true);
            }
            if (id == 0)
            {
                return true;
            }
            if (cmd is null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var newCmd = new OdbcCommand { Connection = conn };
                    var found = Search(ref newCmd, id, ref frd, joined, writeLock);
                    conn.Close();
                    return found;
                }
            }
            string query;
            if (!joined)
            {
                query = "SELECT * FROM admin.firdigitale WHERE frd_id = ?";
            }
            else
            {
                query = GetJoinQuery() + " WHERE frd_id = ?";
            }
            // As in the number overload, the lock clause is added only to the plain query.
            if (writeLock && !joined)
            {
                query += DbUtils.GetSearchLockString();
            }
            cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt(query, 1);
            cmd.Parameters.Add("codice", OdbcType.Int).Value = id;
            var reader = cmd.ExecuteReader();
            var ret = reader.HasRows;
            while (frd != null && reader.Read())
            {
                if (joined)
                {
                    DbUtils.SqlRead(ref reader, ref frd);
                }
                else
                {
                    DbUtils.SqlRead(ref reader, ref frd, ExcludeFields);
                }
            }
            reader.Close();
            // Child loading repeats the number overload step for step. Changes to the child
            // queries have to be made in both places, or the two lookups will return different
            // lists.
            if (joined && frd != null)
            {
                if (frd.fdt_list is null) frd.fdt_list = new List<FirDigitaliTrasportatoriDb>();
                if (frd.fdi_list is null) frd.fdi_list = new List<FirDigitaliIntermediariDb>();
                if (frd.fcp_list is null) frd.fcp_list = new List<FirCarPericoloDb>();
                if (frd.fal_list is null) frd.fal_list = new List<FirAllegatiDb>();
                if (frd.all_list is null) frd.all_list = new List<AllegatiDb>();
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt(FirDigitaliTrasportatoriDb.GetJoinQuery() + " WHERE fdt_codice = ? ORDER BY fdt_id");
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id;
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var fdt_rec = new FirDigitaliTrasportatoriDb();
                    DbUtils.SqlRead<FirDigitaliTrasportatoriDb>(ref reader, ref fdt_rec);
                    frd.fdt_list.Add(fdt_rec);
                }
                reader.Close();
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt(FirDigitaliIntermediariDb.GetJoinQuery() + " WHERE fdi_codice = ? ORDER BY fdi_id");
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id;
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var fdi_rec = new FirDigitaliIntermediariDb();
                    DbUtils.SqlRead<FirDigitaliIntermediariDb>(ref reader, ref fdi_rec);
                    frd.fdi_list.Add(fdi_rec);
                }
                reader.Close();
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt(FirCarPericoloDb.GetJoinQuery() + " WHERE fcp_tipo_fir = ? AND fcp_codice = ? ORDER BY fcp_id");
                cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)1;
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id;
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var fcp_rec = new FirCarPericoloDb();
                    DbUtils.SqlRead<FirCarPericoloDb>(ref reader, ref fcp_rec);
                    frd.fcp_list.Add(fcp_rec);
                }
                reader.Close();
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt(FirAllegatiDb.GetJoinQuery() + " WHERE fal_tipo_fir = ? AND fal_codice = ? ORDER BY fal_id");
                cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)1;
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id;
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var fal_rec = new FirAllegatiDb();
                    DbUtils.SqlRead<FirAllegatiDb>(ref reader, ref fal_rec);
                    frd.fal_list.Add(fal_rec);
                }
                reader.Close();
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt("SELECT " + AllegatiDb.GetPartialFields() + " FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ? ORDER BY all_anno, all_codice");
                cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)10;
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id;
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var fal_rec = new AllegatiDb();
                    DbUtils.SqlRead<AllegatiDb>(ref reader, ref fal_rec, AllegatiDb.GetExcludeFields());
                    frd.all_list.Add(fal_rec);
                }
                reader.Close();
            }
            return ret;
        }
        /// <summary>
        /// Inserts the fdt, fdi, fcp and fal lists as new rows under fir.frd_id. A null list is
        /// skipped, and all_list is not written. Existing child rows are not removed here, so for
        /// an update Write deletes them first. For a new parent none exist yet.
        /// </summary>
        public static void MoveJoined(ref OdbcCommand cmd, ref FirDigitaleDb fir)
        {
            if(fir is null) 
                return;
            // Passed as the obj argument to each child Write, and its value is never read back
            // here.
            object? dummy = null;
            if (fir.fdt_list is not null)
            {
                // The starting id is 1 plus the highest fdt_id in the table. The query is
                // ordered descending so only the first row is read. For example, existing ids 1, 2 and 3
                // give a start of 4. Each later record takes the id after the one just written, so
                // Write may change rec.fdt_id first.
                var fdt_id = 1;
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt("SELECT fdt_id FROM admin.fidtrasportatori ORDER BY fdt_id DESC", 1);
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    fdt_id += reader.GetInt32(reader.GetOrdinal("fdt_id"));
                }
                reader.Close();
                foreach (var fdt_rec in fir.fdt_list)
                {
                    var rec = fdt_rec;
                    rec.fdt_codice = fir.frd_id;
                    rec.fdt_id = fdt_id;
                    FirDigitaliTrasportatoriDb.Write(ref cmd, DbMessage.DB_INSERT, ref rec, ref dummy);
                    fdt_id = rec.fdt_id + 1;
                }
            }
			// Intermediaries are numbered the same way. For example, with existing ids up to 9,
			// two list entries get 10 and 11, unless Write moves an id. With an empty table no row
			// is read and numbering starts at 1.
			if (fir.fdi_list != null)
			{
                var fdi_id = 1;
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt("SELECT fdi_id FROM admin.fidintermediari ORDER BY fdi_id DESC", 1);
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    fdi_id += reader.GetInt32(reader.GetOrdinal("fdi_id"));
                }
                reader.Close();
                foreach (var fdi_rec in fir.fdi_list)
                {
                    var rec = fdi_rec;
                    rec.fdi_codice = fir.frd_id;
                    rec.fdi_id = fdi_id;
                    FirDigitaliIntermediariDb.Write(ref cmd, DbMessage.DB_INSERT, ref rec, ref dummy);
                    fdi_id = rec.fdi_id + 1;
                }
            }
			// On an empty fircarpericolo table the loop reads nothing and fcp_id stays 1.
			if (fir.fcp_list != null)
			{
                var fcp_id = 1;
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt("SELECT fcp_id FROM admin.fircarpericolo ORDER BY fcp_id DESC", 1);
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    fcp_id += reader.GetInt32(reader.GetOrdinal("fcp_id"));
                }
                reader.Close();
                foreach (var fcp_rec in fir.fcp_list)
                {
                    var rec = fcp_rec;
                    rec.fcp_codice = fir.frd_id;
                    // The type is forced to 1 so that Search and the delete in Write, which both
                    // filter on fcp_tipo_fir = 1, find these rows.
                    rec.fcp_tipo_fir = 1;
                    rec.fcp_id = fcp_id;
                    FirCarPericoloDb.Write(ref cmd, DbMessage.DB_INSERT, ref rec, ref dummy);
                    fcp_id = rec.fcp_id + 1;
                }
            }
			if (fir.fal_list != null)
			{
                var fal_id = 1;
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt("SELECT fal_id FROM admin.firallegati ORDER BY fal_id DESC", 1);
                var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    fal_id += reader.GetInt32(reader.GetOrdinal("fal_id"));
                }
                reader.Close();
                foreach (var fal_rec in fir.fal_list)
                {
                    var rec = fal_rec;
                    rec.fal_codice = fir.frd_id;
                    // Set to 1 for the same reason, to match the fal_tipo_fir filter used by
                    // Search and by the delete in Write.
                    rec.fal_tipo_fir = 1;
                    rec.fal_id = fal_id;
                    FirAllegatiDb.Write(ref cmd, DbMessage.DB_INSERT, ref rec, ref dummy);
                    fal_id = rec.fal_id + 1;
                }
            }
        }
        /// <summary>
        /// Applies one write action to frd. The steps run in this order: a concurrency check for
        /// update, delete, clear and rewrite; reference validation for insert and update; a guard
        /// on deleting a numbered row; removal of child rows for update, delete and clear; and then
        /// the action itself. Every statement runs on the caller's cmd.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref FirDigitaleDb frd, ref object? obj, bool joined = false)
        {
            DbUtils.Trim(ref frd);
            // Reads the stored row with a write lock. A missing row throws DeletedMsg, and a
            // different frd_last_update throws ModifiedMsg. DB_INSERT and DB_BULK_INS skip this
            // check.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                FirDigitaleDb temp = new FirDigitaleDb();
                if (!Search(ref cmd, frd.frd_id, ref temp, false, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (temp.frd_last_update != frd.frd_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }
            // For insert and update, each referenced client (frd_cli, frd_dst_cli, frd_trp_cli),
            // origin, EER code and physical state must exist, or the call throws with the failing
            // code in the message. One clienti variable serves as scratch for all three client
            // lookups.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {
                var options = DbUtils.GetStartupOptions();
                string rentriProtocol = options.RentriUrl.Trim().ToLower();
                ClientiDb? clienti = null;
                if (!ClientiDb.Search(ref cmd, frd.frd_cli, ref clienti, false, true))
                    throw new RsaException(RsaException.ClientiMsg + $" ({frd.frd_cli})", RsaException.ClientiErr);
                if (!ClientiDb.Search(ref cmd, frd.frd_dst_cli, ref clienti, false, true))
                    throw new RsaException(RsaException.ClientiMsg + $" ({frd.frd_dst_cli})", RsaException.ClientiErr);
                if (!ClientiDb.Search(ref cmd, frd.frd_trp_cli, ref clienti, false, true))
                    throw new RsaException(RsaException.ClientiMsg + $" ({frd.frd_trp_cli})", RsaException.ClientiErr);
                ProvenienzeDb? provenienza = null;
                if (!ProvenienzeDb.Search(ref cmd, frd.frd_prv, ref provenienza, true))
                    throw new RsaException(RsaException.ProvenienzaMsg + $" ({frd.frd_prv})", RsaException.ProvenienzaErr);
                CodiciEerDb? eer = null;
                if (!CodiciEerDb.Search(ref cmd, frd.frd_eer, ref eer, true))
                    throw new RsaException(RsaException.CodiciEerMsg + $" ({frd.frd_eer})", RsaException.CodiciEerErr);
                StatoFisicoDb? stato = null;
                if (!StatoFisicoDb.Search(ref cmd, frd.frd_stf, ref stato, true))
                    throw new RsaException(RsaException.StatoFisicoMsg + $" ({frd.frd_stf})", RsaException.StatoFisicoErr);
            }
            // A row that already carries a FIR number cannot be deleted. DB_CLEAR skips this
            // guard.
            if (msg == DbMessage.DB_DELETE && !(string.IsNullOrWhiteSpace(frd.frd_numero_fir)))
                throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
            // Update removes the child rows so MoveJoined can insert the lists again in full.
            // Delete and clear remove them along with the parent. DB_REWRITE is not in this set,
            // so its child rows stay as they are.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR)
            {
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.fidtrasportatori WHERE fdt_codice = ?");
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id; cmd.ExecuteNonQuery();
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.fidintermediari WHERE fdi_codice = ?");
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id; cmd.ExecuteNonQuery();
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.fircarpericolo WHERE fcp_tipo_fir = ? AND fcp_codice = ?");
                cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)1;
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id; cmd.ExecuteNonQuery();
                // This delete filters on fal_tipo_fir and fal_codice, the same as the load.
                cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.firallegati WHERE fal_tipo_fir = ? AND fal_codice = ?");
                cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)1;
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id; cmd.ExecuteNonQuery();
            }
            switch (msg)
            {
                // Upsert keyed by number. It first tries an insert. On a duplicate key it updates
                // the row whose frd_numero_fir matches. frd_id is not retried, and the child lists
                // are not written on this path.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<FirDigitaleDb>(ref cmd, DbMessage.DB_INSERT, ref frd, "admin.firdigitale", null, ExcludeFields);
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand<FirDigitaleDb>(ref cmd, DbMessage.DB_UPDATE, ref frd, "admin.firdigitale", "WHERE frd_numero_fir = ?", ExcludeFields);
                                // The WHERE placeholder is bound last, after whatever parameters
                                // SqlCommand placed on cmd for the SET list.
                                cmd.Parameters.Add("@registro", OdbcType.VarChar).Value = frd.frd_numero_fir;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException e1)
                            {
                                // A second duplicate key during the update becomes DuplicateMsg
                                // with the number. Any other ODBC error is rethrown unchanged.
                                if (DbUtils.IsDupKeyErr(e1))
                                {
                                    throw new RsaException(RsaException.DuplicateMsg + " (" + frd.frd_numero_fir + ")", RsaException.DuplicateErr);
                                }
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    break;
                // Insert with id retry. For example, if frd_id is 5 and ids 5 to 7 are taken, the
                // attempts use 5, 6 and 7, and the row is stored as 8. The statement is rebuilt on
                // each pass, so it always carries the current id.
                case DbMessage.DB_INSERT:
                    int firstCode = frd.frd_id;
                    int eflag = 0;
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand<FirDigitaleDb>(ref cmd, DbMessage.DB_INSERT, ref frd, "admin.firdigitale", null, ExcludeFields);
                            cmd.ExecuteNonQuery();
                            // MoveJoined runs before Reload, while the child lists still hold the
                            // caller's entries, and tags them with the final frd_id after any
                            // retries. Reload then resets every field to the stored row.
                            // Child rows are written only after the parent insert succeeds, so a
                            // duplicate-key retry never leaves children pointing at an id that was
                            // not stored.
                            MoveJoined(ref cmd, ref frd);
                            Reload(ref cmd, ref frd, false);
                            if (joined)
                            {
                                Reload(ref cmd, ref frd, true);
                            }
                        }
                        catch (OdbcException e)
                        {
                            // Only duplicate-key errors lead to a retry. Any other ODBC error
                            // leaves the loop and reaches the caller.
                            if (!DbUtils.IsDupKeyErr(e))
                            {
                                throw;
                            }
                            else
                            {
                                frd.frd_id++;
                                // Only on a FairCom DB are retries capped at 1000. There, frd_id
                                // is restored to its starting value before DuplicateMsg is thrown.
                                // On other database types the loop continues until an insert
                                // succeeds or a different error occurs.
                                if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB)
                                {
                                    eflag++;
                                    if (eflag >= 1000)
                                    {
                                        frd.frd_id = firstCode;
                                        throw new RsaException(RsaException.DuplicateMsg + " (" + frd.frd_numero_fir + ")", RsaException.DuplicateErr);
                                    }
                                }
                                continue;
                            }
                        }
                        break;
                    }
                    break;
                // Updates the parent row only. No children are deleted or inserted, and the object
                // is then reloaded with the joined setting the caller passed.
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand<FirDigitaleDb>(ref cmd, DbMessage.DB_UPDATE, ref frd, "admin.firdigitale", "WHERE frd_id = ?", ExcludeFields);
                    cmd.Parameters.Add("@registro", OdbcType.Int).Value = frd.frd_id;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref frd, joined);
                    return;
                // The child rows were deleted above, so MoveJoined inserts the current lists after
                // the parent update. Reload then replaces frd with the stored state.
                case DbMessage.DB_UPDATE:
                    cmd.CommandText = DbUtils.SqlCommand<FirDigitaleDb>(ref cmd, DbMessage.DB_UPDATE, ref frd, "admin.firdigitale", "WHERE frd_id = ?", ExcludeFields);
                    cmd.Parameters.Add("@registro", OdbcType.Int).Value = frd.frd_id;
                    cmd.ExecuteNonQuery();
                    MoveJoined(ref cmd, ref frd);
                    Reload(ref cmd, ref frd, joined);
                    return;
                // Child rows are already gone by this point. This step removes the admin.allegati
                // links of type 10 and then the parent row. There is no reload, so frd still holds
                // the values of the deleted row.
                case DbMessage.DB_CLEAR:
                case DbMessage.DB_DELETE:
                    cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ?");
                    cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)10; cmd.Parameters.Add("@codice", OdbcType.Int).Value = frd.frd_id; cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear(); cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.firdigitale WHERE frd_id = ?");
                    cmd.Parameters.Add("@registro", OdbcType.Int).Value = frd.frd_id;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }
    /// <summary>
    /// Re-reads the row with frd_id into fir through the caller's cmd, without a lock and with or
    /// without the joined parts. If the row no longer exists it throws DeletedMsg. Search resets
    /// fir first, so any in-memory values not stored in the database are lost.
    /// </summary>
    public static void Reload(ref OdbcCommand cmd, ref FirDigitaleDb fir, bool joined)
    {
        if (!Search(ref cmd, fir.frd_id, ref fir, joined))
        {
            throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
    }
}
