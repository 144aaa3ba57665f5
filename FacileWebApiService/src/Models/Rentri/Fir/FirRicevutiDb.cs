/*
 * Reads and writes received FIR records in admin.firricevuti over ODBC, either alone or together
 * with descriptive columns from joined lookup tables and three child collections. The two Search
 * overloads find a record by rfi_numero or by rfi_id. When no command is given they open their own
 * connection, and in joined mode they also load hazard rows, FIR attachments and standard
 * attachments. Write checks concurrency and referenced codes, deletes child rows, then inserts,
 * updates or deletes the main row. Insert and update call MoveJoined to re-create the children and
 * Reload to refresh the caller's object through Search. Every statement runs on the caller's
 * OdbcCommand, so all of them share its connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models.Rentri.Fir
{
	#region Fir Ricevuti Db Model

	/// <summary>
	/// Row model for admin.firricevuti: the rfi_ properties map to table columns, the extra
	/// properties hold values that only the joined SELECT supplies, and the lists hold child rows,
	/// while the static members do all of the database access for the type.
	/// </summary>
	public class FirRicevutiDb
	{
		#region Properties

		/// <summary>
		/// Primary key, used by the id Search, Reload, the WHERE of updates and deletes, and as the
		/// parent code stamped on child rows and standard attachments; DB_INSERT increments it on
		/// duplicate-key errors.
		/// </summary>
		public int rfi_id { get; set; }
		public bool rfi_no_rcs { get; set; }
		public int rfi_anno_rcs { get; set; }
		public int rfi_codice_rcs { get; set; }
		/// <summary>
		/// Matched against registri_rentri.rre_identificativo in the joined query to fill
		/// rre_descrizione.
		/// </summary>
		public string rfi_registro_rcs { get; set; }
		public string rfi_blocco { get; set; }
		public int rfi_progressivo { get; set; }
		public string rfi_checksum { get; set; }
		public string rfi_transaction_id { get; set; }
		/// <summary>
		/// Lookup key for the string Search overload, which trims it before binding, and the match
		/// column when DB_BULK_INS falls back to an update.
		/// </summary>
		public string rfi_numero { get; set; }
		/// <summary>
		/// Nullable; on insert or update, when it is set and earlier than rfi_data_emissione, Write
		/// copies it into rfi_data_emissione.
		/// </summary>
		public DateTime? rfi_data_vidimazione { get; set; }
		public DateTime rfi_data_emissione { get; set; }
		public bool rfi_detentore { get; set; }
		/// <summary>
		/// Producer code in clienti1; the joined query also reaches its authorisation type in
		/// tipautor, and Write throws 512 when ClientiDb.Search finds no match.
		/// </summary>
		public int rfi_cli { get; set; }
		public string rfi_unita_locale { get; set; }
		public string rfi_luogo_produzione { get; set; }
		/// <summary>
		/// Destination client code; joined to clienti1 and tipautor for the dst_ extras and checked
		/// by Write with error 514.
		/// </summary>
		public int rfi_dst_cli { get; set; }
		public string rfi_dst_unita_locale { get; set; }
		/// <summary>
		/// Key into admin.recupero that supplies opr_code and opr_name in the joined read; Write
		/// checks it with error 517.
		/// </summary>
		public int rfi_dst_opr { get; set; }
		/// <summary>
		/// Joined as vet for the vet_ extras; Write checks it with error 519.
		/// </summary>
		public int rfi_vet { get; set; }
		/// <summary>
		/// Joined as com for the com_ extras; Write checks it with error 521.
		/// </summary>
		public int rfi_com_cli { get; set; }
		/// <summary>
		/// Joined to provenienze for prv_code and prv_name; Write checks it with error 524.
		/// </summary>
		public int rfi_prv { get; set; }
		/// <summary>
		/// Joined to codici_eer for eer_code and eer_name; Write checks it with error 527.
		/// </summary>
		public int rfi_eer { get; set; }
		/// <summary>
		/// Joined to stfisico for stf_code and stf_name; Write checks it with error 530.
		/// </summary>
		public int rfi_stf { get; set; }
		public string rfi_desc_eer { get; set; }
		public double rfi_quantita { get; set; }
		public string rfi_um { get; set; }
		public bool rfi_peso_verificato_in_partenza { get; set; }
		public int rfi_colli { get; set; }
		public bool rfi_alla_rinfusa { get; set; }
		public bool rfi_analisi { get; set; }
		public bool rfi_classificazioni { get; set; }
		public string rfi_num_doc { get; set; }
		public DateTime? rfi_valida_al { get; set; }
		public bool rfi_trasporto_adr_rid { get; set; }
		public string rfi_classe_pericolo { get; set; }
		public string rfi_num_onu { get; set; }
		public string rfi_note { get; set; }
		public string rfi_targa_automezzo { get; set; }
		public string rfi_targa_rimorchio { get; set; }
		public string rfi_percorso { get; set; }
		public bool rfi_microraccolta { get; set; }
		public bool rfi_intermodale { get; set; }
		public string rfi_cognome_nome { get; set; }
		public DateTime? rfi_inizio_trasporto { get; set; }
		public int rfi_stato { get; set; }
		/// <summary>
		/// Joined to respingimenti for crs_code and crs_name; Write checks it with error 533.
		/// </summary>
		public int rfi_crs { get; set; }
		public double rfi_quantita_accettata { get; set; }
		public double rfi_quantita_respinta { get; set; }
		public string rfi_motivazione { get; set; }
		public bool rfi_attesa_verifica { get; set; }
		public DateTime? rfi_arrivo { get; set; }
		public string rfi_annotazioni_0 { get; set; }
		public string rfi_annotazioni_1 { get; set; }
		public string rfi_annotazioni_2 { get; set; }
		public string rfi_causale { get; set; }
		/// <summary>
		/// The three indexed transporter codes are joined as trp0, trp1 and trp2 and checked by
		/// Write with errors 535, 536 and 537.
		/// </summary>
		public int rfi_trp_vet_0 { get; set; }
		public int rfi_trp_vet_1 { get; set; }
		public int rfi_trp_vet_2 { get; set; }
		public string rfi_trp_numero_0 { get; set; }
		public string rfi_trp_numero_1 { get; set; }
		public string rfi_trp_numero_2 { get; set; }
		public double rfi_trp_quantita_residua_0 { get; set; }
		public double rfi_trp_quantita_residua_1 { get; set; }
		public double rfi_trp_quantita_residua_2 { get; set; }
		/// <summary>
		/// Joined as trt for the trt_vet_ extras; Write checks it with error 538.
		/// </summary>
		public int rfi_trt_vet { get; set; }
		public string rfi_trt_targa_automezzo { get; set; }
		public string rfi_trt_targa_rimorchio { get; set; }
		public bool rfi_trt_presa_in_carico_rimorchio { get; set; }
		public DateTime? rfi_trt_presa_in_carico { get; set; }
		public string rfi_trt_cognome_nome { get; set; }
		public string rfi_luogo_stazionamento_0 { get; set; }
		public string rfi_luogo_stazionamento_1 { get; set; }
		public string rfi_luogo_stazionamento_2 { get; set; }
		public DateTime? rfi_sospensione_0 { get; set; }
		public DateTime? rfi_sospensione_1 { get; set; }
		public DateTime? rfi_sospensione_2 { get; set; }
		public DateTime? rfi_ripresa_0 { get; set; }
		public DateTime? rfi_ripresa_1 { get; set; }
		public DateTime? rfi_ripresa_2 { get; set; }
		/// <summary>
		/// Repeated destination, joined as dst2 together with its authorisation type; Write checks
		/// it with error 539.
		/// </summary>
		public int rfi_dst_cli_2 { get; set; }
		public string rfi_dst_unita_locale_2 { get; set; }
		/// <summary>
		/// Second facility key, joined as opr2 to fill opr_code_2 and opr_name_2; Write does not
		/// check it.
		/// </summary>
		public int rfi_dst_opr_2 { get; set; }
		public double rfi_quantita_accettata_2 { get; set; }
		public DateTime? rfi_data_arrivo { get; set; }
		public bool rfi_attesa_verifica_2 { get; set; }
		public string rfi_motivazione_2 { get; set; }
		public bool rfi_annullato { get; set; }
		public DateTime? rfi_data_annullamento { get; set; }
		public string rfi_user { get; set; }
		public DateTime? rfi_created_at { get; set; }
		/// <summary>
		/// Compared with the stored value before update, delete, clear or rewrite; when they differ
		/// Write throws 504, so callers must send back the value they read.
		/// </summary>
		public DateTime? rfi_last_update { get; set; }

		#endregion

		#region Extra Properties

		/// <summary>
		/// Filled only by the joined read; every name in this group is in ExcludeFields, so plain
		/// reads and SQL writes skip them.
		/// </summary>
		public string rre_descrizione { get; set; } // registro rrf
		public string cli_desc { get; set; } // produttore
		public string cli_codfis { get; set; } // produttore
		public string cli_albo_gest_amb { get; set; } // produttore
		public string cli_num_autorizzazione { get; set; } // produttore
		public int cli_tau { get; set; } // produttore
		public string cli_tau_code { get; set; } // produttore
		public string cli_tau_name { get; set; } // produttore
		public string dst_desc { get; set; } // destinatario
		public string dst_codfis { get; set; } // destinatario
		public string dst_albo_gest_amb { get; set; } // destinatario
		public string dst_num_autorizzazione { get; set; } // destinatario
		public int dst_tau { get; set; } // destinatario
		public string dst_tau_code { get; set; } // destinatario
		public string dst_tau_name { get; set; } // destinatario
		public string vet_desc { get; set; } // trasportatore fatture 
		public string vet_codfis { get; set; } // trasportatore fatture 
		public string vet_albo_gest_amb { get; set; } // trasportatore fatture 
		public string com_desc { get; set; } // intermediario commerciante
		public string com_codfis { get; set; } // intermediario commerciante
		public string com_albo_gest_amb { get; set; } // intermediario commerciante
		public string eer_name { get; set; } // eer
		public string eer_code { get; set; } // eer
		public string opr_name { get; set; } // impianto
		public string opr_code { get; set; } // impianto
		public string prv_name { get; set; } // provenienza
		public string prv_code { get; set; } // provenienza
		public string stf_name { get; set; } // stato fisico
		public string stf_code { get; set; } // stato fisico
		public string crs_name { get; set; } // causa respingimento
		public string crs_code { get; set; } // causa respingimento
		public string trp_vet_0_desc { get; set; } // trasportatore
		public string trp_vet_0_codfis { get; set; } // trasportatore
		public string trp_vet_0_albo_gest_amb { get; set; } // trasportatore
		public string trp_vet_1_desc { get; set; } // trasportatore
		public string trp_vet_1_codfis { get; set; } // trasportatore
		public string trp_vet_1_albo_gest_amb { get; set; } // trasportatore
		public string trp_vet_2_desc { get; set; } // trasportatore
		public string trp_vet_2_codfis { get; set; } // trasportatore
		public string trp_vet_2_albo_gest_amb { get; set; } // trasportatore
		public string trt_vet_desc { get; set; } // trasportatore
		public string trt_vet_codfis { get; set; } // trasportatore
		public string trt_vet_albo_gest_amb { get; set; } // trasportatore
		public string dst_2_desc { get; set; } // destinatario ripetuto
		public string dst_2_codfis { get; set; } // destinatario ripetuto
		public string dst_2_albo_gest_amb { get; set; } // destinatario ripetuto
		public string dst_2_num_autorizzazione { get; set; } // destinatario ripetuto
		public int dst_2_tau { get; set; } // destinatario ripetuto
		public string dst_2_tau_code { get; set; } // destinatario ripetuto
		public string dst_2_tau_name { get; set; } // destinatario ripetuto
		public string opr_code_2 { get; set; } // impianto
		public string opr_name_2 { get; set; } // impianto

		#endregion

		#region Liste

		/// <summary>
		/// Hazard and FIR-attachment rows are loaded only by a joined Search and written back by
		/// MoveJoined, which stamps each row with rfi_id as its parent code.
		/// </summary>
		public List<FirRicevutiCarPericoloDb> rcp_list { get; set; }
		public List<FirRicevutiAllegatiDb> ral_list { get; set; }
		/// <summary>
		/// Standard attachments from admin.allegati; the joined Search reads them and DB_DELETE or
		/// DB_CLEAR removes them, but MoveJoined never writes them.
		/// </summary>
		public List<AllegatiDb> all_list { get; set; }

		#endregion

		#region Constructors

		/// <summary>
		/// DbUtils.Initialize takes its target by ref and this cannot be passed by ref, so a local
		/// variable holding this is passed instead; the three lists are created after Initialize
		/// runs, so a new object starts with empty lists rather than null ones.
		/// </summary>
		public FirRicevutiDb()
		{
			FirRicevutiDb rfi = this;
			DbUtils.Initialize(ref rfi, false);
			rcp_list = new List<FirRicevutiCarPericoloDb>();
			ral_list = new List<FirRicevutiAllegatiDb>();
			all_list = new List<AllegatiDb>();
		}

		#endregion

		#region Joins Routines

		/// <summary>
		/// stringa SELECT requirente join
		/// </summary>
		/// <returns>stringa sql</returns>
		private static readonly string JoinQuery = @"
		SELECT firricevuti.*, rre_descrizione, cli.cli_desc AS cli_desc, cli.cli_codfis AS cli_codfis, cli.cli_albo_gest_amb AS cli_albo_gest_amb, cli.cli_num_autorizzazione AS cli_num_autorizzazione, cli.cli_tau AS cli_tau, cli_tau.tau_code AS cli_tau_code, cli_tau.tau_name AS cli_tau_name,
		dst.cli_desc AS dst_desc, dst.cli_codfis AS dst_codfis, dst.cli_albo_gest_amb AS dst_albo_gest_amb, dst.cli_num_autorizzazione AS dst_num_autorizzazione, dst.cli_tau AS dst_tau, dst_tau.tau_code AS dst_tau_code, dst_tau.tau_name AS dst_tau_name,
		vet.cli_desc AS vet_desc, vet.cli_codfis AS vet_codfis, vet.cli_albo_gest_amb AS vet_albo_gest_amb,
		com.cli_desc AS com_desc, com.cli_codfis AS com_codfis, com.cli_albo_gest_amb AS com_albo_gest_amb,
		eer_code, eer_name, opr.opr_code AS opr_code, opr.opr_name AS opr_name, prv_code, prv_name, stf_code, stf_name, crs_code, crs_name,
		trp0.cli_desc AS trp_vet_0_desc, trp0.cli_codfis AS trp_vet_0_codfis, trp0.cli_albo_gest_amb AS trp_vet_0_albo_gest_amb,
		trp1.cli_desc AS trp_vet_1_desc, trp1.cli_codfis AS trp_vet_1_codfis, trp1.cli_albo_gest_amb AS trp_vet_1_albo_gest_amb,
		trp2.cli_desc AS trp_vet_2_desc, trp2.cli_codfis AS trp_vet_2_codfis, trp2.cli_albo_gest_amb AS trp_vet_2_albo_gest_amb,
		trt.cli_desc AS trt_vet_desc, trt.cli_codfis AS trt_vet_codfis, trt.cli_albo_gest_amb AS trt_vet_albo_gest_amb,
		dst2.cli_desc AS dst_2_desc, dst2.cli_codfis AS dst_2_codfis, dst2.cli_albo_gest_amb AS dst_2_albo_gest_amb, dst2.cli_num_autorizzazione AS dst_2_num_autorizzazione, dst2.cli_tau AS dst_2_tau,  dst2_tau.tau_code AS dst_2_tau_code, dst2_tau.tau_name AS dst_2_tau_name,
		opr2.opr_code AS opr_code_2, opr2.opr_name AS opr_name_2,
		null AS rcp_list, null AS ral_list, null AS all_list
		FROM admin.firricevuti
		LEFT JOIN admin.registri_rentri ON rfi_registro_rcs = rre_identificativo
		LEFT JOIN admin.clienti1 AS cli ON rfi_cli = cli.cli_codice
		LEFT JOIN admin.clienti1 AS dst ON rfi_dst_cli = dst.cli_codice
		LEFT JOIN admin.recupero AS opr ON rfi_dst_opr = opr.opr_id
		LEFT JOIN admin.clienti1 AS vet ON rfi_vet = vet.cli_codice
		LEFT JOIN admin.clienti1 AS com ON rfi_com_cli = com.cli_codice
		LEFT JOIN admin.codici_eer ON rfi_eer = eer_id
		LEFT JOIN admin.provenienze ON rfi_prv = prv_id
		LEFT JOIN admin.stfisico ON rfi_stf = stf_id
		LEFT JOIN admin.respingimenti ON rfi_crs = crs_id
		LEFT JOIN admin.tipautor AS cli_tau ON cli.cli_tau = cli_tau.tau_id
		LEFT JOIN admin.tipautor AS dst_tau ON dst.cli_tau = dst_tau.tau_id
		LEFT JOIN admin.clienti1 AS trp0 ON rfi_trp_vet_0 = trp0.cli_codice
		LEFT JOIN admin.clienti1 AS trp1 ON rfi_trp_vet_1 = trp1.cli_codice
		LEFT JOIN admin.clienti1 AS trp2 ON rfi_trp_vet_2 = trp2.cli_codice
		LEFT JOIN admin.clienti1 AS trt ON rfi_trt_vet = trt.cli_codice
		LEFT JOIN admin.clienti1 AS dst2 ON rfi_dst_cli_2 = dst2.cli_codice
		LEFT JOIN admin.tipautor AS dst2_tau ON dst2.cli_tau = dst2_tau.tau_id
		LEFT JOIN admin.recupero AS opr2 ON rfi_dst_opr_2 = opr2.opr_id";

		/// <summary>
		/// Recupera la stringa di SELECT 
		/// </summary>
		public static string GetJoinQuery() { return JoinQuery; }

		/// <summary>
		/// Popola una lista con i campi da escludere durante la lettura
		/// </summary>
		/// <returns>la lista dei campi</returns>
		private static readonly List<string> ExcludeFields = new List<string>
		{
			// extra fields
			"rre_descrizione", // registro
			"cli_desc", "cli_codfis", "cli_albo_gest_amb", "cli_num_autorizzazione", "cli_tau", "cli_tau_code", "cli_tau_name", // produttore
			"dst_desc", "dst_codfis", "dst_albo_gest_amb", "dst_num_autorizzazione", "dst_tau", "dst_tau_code", "dst_tau_name", // destinatario
			"vet_desc", "vet_codfis", "vet_albo_gest_amb", // trasportatore fatture
			"com_desc", "com_codfis", "com_albo_gest_amb", // commerciante
			"eer_code", "eer_name", // eer
			"opr_code", "opr_name", // impianto
			"prv_code", "prv_name", // provenienza
			"stf_code", "stf_name", // stato fisico
			"cap_code", "cap_name", // CAP
			"crs_code", "crs_name", // cause respingimento
			"trp_vet_0_desc", "trp_vet_0_codfis", "trp_vet_0_albo_gest_amb", // trasportatore 
			"trp_vet_1_desc", "trp_vet_1_codfis", "trp_vet_1_albo_gest_amb", // trasportatore 
			"trp_vet_2_desc", "trp_vet_2_codfis", "trp_vet_2_albo_gest_amb", // trasportatore 
			"trt_vet_desc", "trt_vet_codfis", "trt_vet_albo_gest_amb", // trasportatore 
			"dst_2_desc", "dst_2_codfis", "dst_2_albo_gest_amb", "dst_2_num_autorizzazione", "dst_2_tau", "dst_2_tau_code", "dst_2_tau_name", // destinatario ripetuto
			"opr_code_2", "opr_name_2", // impianto
			"rcp_list", "ral_list", "all_list" // liste
		};

		/// <summary>
		/// Recupera la lista dei campi da escludere
		/// </summary>
		public static List<string> GetJoinExcludeFields() { return ExcludeFields; }

		/// <summary>
		/// Recupera i dati dalle tabelle reali collegate (join)
		/// </summary>
		/// <param name="cmd">proprietà di connessione</param>
		/// <param name="numero">id del record</param>
		/// <param name="rfi">record</param>
		/// <param name="joined">lettura record completo</param>
		/// <param name="writeLock">lock in scrittura</param>
		/// <returns>richiesta positiva</returns>
		public static bool Search(ref OdbcCommand cmd, string numero, ref FirRicevutiDb rfi, bool joined = false, bool writeLock = false)
		{
			// Resets the caller's record through DbUtils.Initialize before any early return. A
			// blank or whitespace numero then counts as success without a query.
			if (rfi != null) DbUtils.Initialize(ref rfi, true);

			// Se devo considerare un ID vuoto
			if (string.IsNullOrWhiteSpace(numero)) return true;

			// Eseguo la lettura...
			if (cmd == null)
			{
			using OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString());
				// With no command given, opens a private connection and recurses with a command
				// bound to it; the using declaration disposes the connection on return and on
				// exceptions.
				conn.Open();
				OdbcCommand newCmd = new OdbcCommand { Connection = conn };
				bool fResult = Search(ref newCmd, numero, ref rfi, joined, writeLock);
				conn.Close();
				return fResult;
			}

			// Plain mode reads only firricevuti columns, and only plain mode appends DbUtils' lock
			// string. Joined mode appends the same filter to JoinQuery.
			string query;

			// Se devo recuperare il rcs completo
			if (!joined) query = "SELECT * FROM admin.firricevuti WHERE rfi_numero = ?";
			else query = GetJoinQuery() + " WHERE rfi_numero = ?";

			// se abilitato eseguo un lock in scrittura (solo main table)
			if (writeLock && !joined) query += DbUtils.GetSearchLockString();

			// Cleared because cmd may still carry parameters from an earlier statement; ODBC binds
			// by position, so the one parameter fills the single '?'.
			cmd.Parameters.Clear();
			cmd.CommandText = DbUtils.QueryAdapt(query, 1);
			// Trimmed so a numero with surrounding spaces still matches.
			cmd.Parameters.Add("@registro", OdbcType.VarChar).Value = numero.Trim();

			OdbcDataReader cr = cmd.ExecuteReader();
			// Captured before reading, so the result reports a match even when rfi is null and the
			// loop is skipped, which lets callers use Search as an existence check.
			bool fHasRows = cr.HasRows;

			// Plain reads pass ExcludeFields because SELECT * returns none of the joined columns;
			// if several rows match, each one overwrites rfi and the last wins.
			while (rfi != null && cr.Read())
			{
				// recupero i dati
				if (joined) DbUtils.SqlRead(ref cr, ref rfi);
				else DbUtils.SqlRead(ref cr, ref rfi, ExcludeFields);
			}

			// The reader has to be closed before the same command runs another statement.
			cr.Close();

			// Children are loaded only in joined mode and only into an existing object; each child
			// query keys on the rfi_id of the row just read, and rows are appended to the lists,
			// which are created first if null.
			if (joined && rfi != null)
			{
				// nuova lista di car pericolo (extra)
				if (rfi.rcp_list == null)
					rfi.rcp_list = new List<FirRicevutiCarPericoloDb>();

				// nuova lista di allegati (extra)
				if (rfi.ral_list == null)
					rfi.ral_list = new List<FirRicevutiAllegatiDb>();

				// nuova lista di allegati (standard) (extra)
				if (rfi.all_list == null)
					rfi.all_list = new List<AllegatiDb>();

				// recupero i figli (car pericolo)
				cmd.Parameters.Clear();
				// Ordered by rcp_id; because MoveJoined assigns ascending ids in list order, rows
				// come back in the order they were written.
				cmd.CommandText = DbUtils.QueryAdapt(FirRicevutiCarPericoloDb.GetJoinQuery() + " WHERE rcp_codice = ? ORDER BY rcp_id");
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rfi.rfi_id;

				cr = cmd.ExecuteReader();

				while (cr.Read())
				{
					// recupero il record
					FirRicevutiCarPericoloDb rcp = new FirRicevutiCarPericoloDb(); DbUtils.SqlRead(ref cr, ref rcp);
					rfi.rcp_list.Add(rcp);
				}

				cr.Close();

				// recupero i figli (allegati)
				cmd.Parameters.Clear();
				// FIR-specific attachments, read through the attachment class's own join query.
				cmd.CommandText = DbUtils.QueryAdapt(FirRicevutiAllegatiDb.GetJoinQuery() + " WHERE ral_codice = ? ORDER BY fal_id");
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rfi.rfi_id;

				cr = cmd.ExecuteReader();

				while (cr.Read())
				{
					// recupero il record
					FirRicevutiAllegatiDb ral = new FirRicevutiAllegatiDb(); DbUtils.SqlRead(ref cr, ref ral);
					rfi.ral_list.Add(ral);
				}

				cr.Close();

				// recupera gli allegati standard
				cmd.Parameters.Clear();
				// admin.allegati holds attachments for several record types, so both the type
				// discriminator and the record id filter it; only the partial field list is
				// selected, and it is read with AllegatiDb's exclude list.
				cmd.CommandText = DbUtils.QueryAdapt("SELECT " + AllegatiDb.GetPartialFields() + " FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ? ORDER BY all_anno, all_codice");
				cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)AllegatiTipo.ALLEGATI_TYPE_FIR_RICEVUTI;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rfi.rfi_id;

				cr = cmd.ExecuteReader();

				while (cr.Read())
				{
					// recupero il record
					AllegatiDb all = new AllegatiDb(); DbUtils.SqlRead(ref cr, ref all, AllegatiDb.GetExcludeFields());
					rfi.all_list.Add(all);
				}

				cr.Close();

			}

			// True when the main query matched a row; empty child queries do not change it.
			return fHasRows;

		}

		/// <summary>
		/// Recupera i dati dalle tabelle reali collegate (join)
		/// </summary>
		/// <param name="cmd">proprietà di connessione</param>
		/// <param name="id">id del record</param>
		/// <param name="rfi">record</param>
		/// <param name="joined">lettura record completo</param>
		/// <param name="writeLock">lock in scrittura</param>
		/// <returns>richiesta positiva</returns>
		public static bool Search(ref OdbcCommand cmd, int id, ref FirRicevutiDb rfi, bool joined = false, bool writeLock = false)
		{
			// Same flow as the numero overload: the caller's record is reset first, then an id of
			// 0 is treated as the empty key and returns true without a query.
			if (rfi != null) DbUtils.Initialize(ref rfi, true);

			// Se devo considerare un ID vuoto
			if (id == 0) return true;

			// Eseguo la lettura...
			if (cmd == null)
			{
			using OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString());
				// Opens a private connection and recurses with a command bound to it, as in the
				// numero overload.
				conn.Open();
				OdbcCommand newCmd = new OdbcCommand { Connection = conn };
				bool fResult = Search(ref newCmd, id, ref rfi, joined, writeLock);
				conn.Close();
				return fResult;
			}

			string query;

			// Se devo recuperare il rcs completo
			if (!joined) query = "SELECT * FROM admin.firricevuti WHERE rfi_id = ?";
			else query = GetJoinQuery() + " WHERE rfi_id = ?";

			// se abilitato eseguo un lock in scrittura (solo main table)
			if (writeLock && !joined) query += DbUtils.GetSearchLockString();

			cmd.Parameters.Clear();
			cmd.CommandText = DbUtils.QueryAdapt(query, 1);
			cmd.Parameters.Add("codice", OdbcType.Int).Value = id;

			OdbcDataReader cr = cmd.ExecuteReader();
			// Captured before the loop so the result holds when rfi is null.
			bool fHasRows = cr.HasRows;

			while (rfi != null && cr.Read())
			{
				// recupero i dati
				if (joined) DbUtils.SqlRead(ref cr, ref rfi);
				else DbUtils.SqlRead(ref cr, ref rfi, ExcludeFields);
			}

			cr.Close();

			if (joined && rfi != null)
			{
				// nuova lista di car pericolo (extra)
				if (rfi.rcp_list == null)
					rfi.rcp_list = new List<FirRicevutiCarPericoloDb>();

				// nuova lista di allegati (extra)
				if (rfi.ral_list == null)
					rfi.ral_list = new List<FirRicevutiAllegatiDb>();

				// nuova lista di allegati (standard) (extra)
				if (rfi.all_list == null)
					rfi.all_list = new List<AllegatiDb>();

				// recupero i figli (car pericolo)
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt(FirRicevutiCarPericoloDb.GetJoinQuery() + " WHERE rcp_codice = ? ORDER BY rcp_id");
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rfi.rfi_id;

				cr = cmd.ExecuteReader();

				while (cr.Read())
				{
					// recupero il record
					FirRicevutiCarPericoloDb rcp = new FirRicevutiCarPericoloDb(); DbUtils.SqlRead(ref cr, ref rcp);
					rfi.rcp_list.Add(rcp);
				}

				cr.Close();

				// recupero i figli (allegati)
				cmd.Parameters.Clear();
				// FIR attachments for this record, ordered by ral_id.
				cmd.CommandText = DbUtils.QueryAdapt(FirRicevutiAllegatiDb.GetJoinQuery() + " WHERE ral_codice = ? ORDER BY ral_id");
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rfi.rfi_id;

				cr = cmd.ExecuteReader();

				while (cr.Read())
				{
					// recupero il record
					FirRicevutiAllegatiDb ral = new FirRicevutiAllegatiDb(); DbUtils.SqlRead(ref cr, ref ral);
					rfi.ral_list.Add(ral);
				}

				cr.Close();

				// recupera gli allegati standard
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt("SELECT " + AllegatiDb.GetPartialFields() + " FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ? ORDER BY all_anno, all_codice");
				cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)AllegatiTipo.ALLEGATI_TYPE_FIR_RICEVUTI;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rfi.rfi_id;

				cr = cmd.ExecuteReader();

				while (cr.Read())
				{
					// recupero il record
					AllegatiDb all = new AllegatiDb(); DbUtils.SqlRead(ref cr, ref all, AllegatiDb.GetExcludeFields());
					rfi.all_list.Add(all);
				}

				cr.Close();

			}

			// True when a row with this id exists.
			return fHasRows;

		}

		/// <summary>
		/// Aggiorna i dati nelle tabelle joinate
		/// </summary>
		/// <param name="cmd">proprietà connessione</param>
		/// <param name="rfi">dati da scrivere</param>
		public static void MoveJoined(ref OdbcCommand cmd, ref FirRicevutiDb rfi)
		{

			// verif param

			if (rfi == null) return;

			// Receives whatever the child Write routines return; one variable is shared by all
			// child inserts and is not read afterwards.
			object? obj = null;

			// lista car pericoli

			if (rfi.rcp_list != null)
			{

				// recupera il primo numero disponibile
				int key = 1;

				cmd.Parameters.Clear();
				// The starting key is computed from the rcp_id values already in
				// admin.rficarpericolo for all records, not just this one, and is then advanced
				// for each inserted row.
				cmd.CommandText = DbUtils.QueryAdapt("SELECT rcp_id FROM admin.rficarpericolo ORDER BY rcp_id DESC", 1);

				OdbcDataReader cr = cmd.ExecuteReader();
				while (cr.Read()) key += cr.GetInt32(cr.GetOrdinal("rcp_id"));
				cr.Close();

				// Each child gets this record's id as parent code and a fresh id, then is
				// inserted. Nothing is deleted here, so existing children must be removed first,
				// as Write does for DB_UPDATE. A null list is skipped; an empty list still runs
				// the key query but inserts nothing.
				foreach (FirRicevutiCarPericoloDb rcp in rfi.rcp_list)
				{
					FirRicevutiCarPericoloDb tmp = rcp;
					tmp.rcp_codice = rfi.rfi_id;
					tmp.rcp_id = key;
					FirRicevutiCarPericoloDb.Write(ref cmd, DbMessage.DB_INSERT, ref tmp, ref obj);
					// The next key follows whatever id Write left on the row, so ids keep
					// ascending even if Write changed it.
					key = tmp.rcp_id + 1;
				}

			}

			// lista allegati

			if (rfi.ral_list != null)
			{

				// recupera il primo numero disponibile
				int key = 1;

				cmd.Parameters.Clear();
				// Same key scheme for FIR attachments, computed from every ral_id in
				// admin.rfiallegati.
				cmd.CommandText = DbUtils.QueryAdapt("SELECT ral_id FROM admin.rfiallegati ORDER BY ral_id DESC", 1);

				OdbcDataReader cr = cmd.ExecuteReader();
				while (cr.Read()) key += cr.GetInt32(cr.GetOrdinal("ral_id"));
				cr.Close();

				foreach (FirRicevutiAllegatiDb ral in rfi.ral_list)
				{
					FirRicevutiAllegatiDb tmp = ral;
					tmp.ral_codice = rfi.rfi_id;
					tmp.ral_id = key;
					FirRicevutiAllegatiDb.Write(ref cmd, DbMessage.DB_INSERT, ref tmp, ref obj);
					// As with hazard rows, the next key continues from the id Write left on the
					// row.
					key = tmp.ral_id + 1;
				}

			}

		}

		#endregion

		#region Write Routines

		/// <summary>
		/// Scrive un record
		/// </summary>
		/// <param name="cmd">comando sql</param>
		/// <param name="msg">tipo di scrittura</param>
		/// <param name="rfi">dati da scrivere</param>
		/// <param name="obj">variabile di ritorno</param>
		/// <param name="joined">full join</param>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref FirRicevutiDb rfi, ref object? obj, bool joined = false)
		{
			// Elimino spazi a destra e sinistra dove necessario
			DbUtils.Trim(ref rfi);

			// se devo cancellare o aggiornare il record testo se esiste ed è modificato
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				// A separate object receives the stored row so the caller's values are not
				// overwritten; the plain read requests the write lock string, and a missing row
				// throws 503.
				FirRicevutiDb temp = new FirRicevutiDb();

				// se il record non esiste o non è variato in esecuzione esco
				if (!Search(ref cmd, rfi.rfi_id, ref temp, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 503);

				// Optimistic concurrency check: any difference, including null against a stored
				// timestamp, throws 504 before anything is written.
				if (temp.rfi_last_update != rfi.rfi_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr, 504);
			}

			// controlla dati correlati
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{
				// Example: a vidimazione two days before emissione sets emissione to the
				// vidimazione date; a later or null vidimazione leaves emissione unchanged.
				if (rfi.rfi_data_vidimazione != null && rfi.rfi_data_vidimazione < rfi.rfi_data_emissione)
					rfi.rfi_data_emissione = rfi.rfi_data_vidimazione.Value;
				// One ClientiDb variable serves every client check because only the boolean result
				// is used; each failed reference throws its own error code, with the offending
				// code in parentheses in the message.
				ClientiDb cli = null;
				if (!ClientiDb.Search(ref cmd, rfi.rfi_cli, ref cli, false, true)) throw new RsaException(
					RsaException.ClientiMsg + string.Format(" ({0})", rfi.rfi_cli), 
					RsaException.ClientiErr, 
					512
				);
				if (!ClientiDb.Search(ref cmd, rfi.rfi_dst_cli, ref cli, false, true)) throw new RsaException(
					RsaException.ClientiMsg + string.Format(" ({0})", rfi.rfi_dst_cli), 
					RsaException.ClientiErr, 
					514
				);
				// Lookup-table checks follow the same pattern, each with a typed variable that is
				// used only for the call.
				OperazioniRecuperoDb opr = null;
				if (!OperazioniRecuperoDb.Search(ref cmd, rfi.rfi_dst_opr, ref opr, true)) throw new RsaException(
					RsaException.OperazioniRecuperoMsg + string.Format(" ({0})", rfi.rfi_dst_opr), 
					RsaException.OperazioniRecuperoErr, 
					517
				);
				if (!ClientiDb.Search(ref cmd, rfi.rfi_vet, ref cli, false, true)) throw new RsaException(
					RsaException.ClientiMsg + string.Format(" ({0})", rfi.rfi_vet), 
					RsaException.ClientiErr, 
					519
				);
				if (!ClientiDb.Search(ref cmd, rfi.rfi_com_cli, ref cli, false, true)) throw new RsaException(
					RsaException.ClientiMsg + string.Format(" ({0})", rfi.rfi_com_cli), 
					RsaException.ClientiErr, 
					521
				);
				ProvenienzeDb prv = null;
				if (!ProvenienzeDb.Search(ref cmd, rfi.rfi_prv, ref prv, true)) throw new RsaException(
					RsaException.ProvenienzaMsg + string.Format(" ({0})", rfi.rfi_prv), 
					RsaException.ProvenienzaErr, 
					524
				);
				CodiciEerDb eer = null;
				if (!CodiciEerDb.Search(ref cmd, rfi.rfi_eer, ref eer, true)) throw new RsaException(
					RsaException.CodiciEerMsg + string.Format(" ({0})", rfi.rfi_eer), 
					RsaException.CodiciEerErr, 
					527
				);
				StatoFisicoDb stf = null;
				if (!StatoFisicoDb.Search(ref cmd, rfi.rfi_stf, ref stf, true)) throw new RsaException(
					RsaException.StatoFisicoMsg + string.Format(" ({0})", rfi.rfi_stf), 
					RsaException.StatoFisicoErr, 
					530
				);
				CausaliRespingimentiDb crs = null;
				if (!CausaliRespingimentiDb.Search(ref cmd, rfi.rfi_crs, ref crs, true)) throw new RsaException(
					RsaException.CausaleRespingimentoMsg + string.Format(" ({0})", rfi.rfi_crs), 
					RsaException.CausaleRespingimentoErr, 
					533
				);
				if (!ClientiDb.Search(ref cmd, rfi.rfi_trp_vet_0, ref cli, false, true)) throw new RsaException(
					RsaException.ClientiMsg + string.Format(" ({0})", rfi.rfi_trp_vet_0), 
					RsaException.ClientiErr, 
					535
				);
				if (!ClientiDb.Search(ref cmd, rfi.rfi_trp_vet_1, ref cli, false, true)) throw new RsaException(
					RsaException.ClientiMsg + string.Format(" ({0})", rfi.rfi_trp_vet_1), 
					RsaException.ClientiErr, 
					536
				);
				if (!ClientiDb.Search(ref cmd, rfi.rfi_trp_vet_2, ref cli, false, true)) throw new RsaException(
					RsaException.ClientiMsg + string.Format(" ({0})", rfi.rfi_trp_vet_2), 
					RsaException.ClientiErr, 
					537
				);
				if (!ClientiDb.Search(ref cmd, rfi.rfi_trt_vet, ref cli, false, true)) throw new RsaException(
					RsaException.ClientiMsg + string.Format(" ({0})", rfi.rfi_trt_vet), 
					RsaException.ClientiErr, 
					538
				);
				if (!ClientiDb.Search(ref cmd, rfi.rfi_dst_cli_2, ref cli, false, true)) throw new RsaException(
					RsaException.ClientiMsg + string.Format(" ({0})", rfi.rfi_dst_cli_2), 
					RsaException.ClientiErr, 
					539
				);
			}

			// pulizia figli
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR)
			{
				// Child rows of this record are deleted before the main write. DB_UPDATE then
				// re-inserts them from the lists through MoveJoined, so an empty list leaves no
				// children, while DB_DELETE and DB_CLEAR remove them before the parent. DB_REWRITE
				// keeps the existing children.
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.rficarpericolo WHERE rcp_codice = ?");
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rfi.rfi_id;
				cmd.ExecuteNonQuery();

				cmd.Parameters.Clear();
				// FIR attachments go the same way; standard attachments in admin.allegati are
				// removed only by DB_DELETE and DB_CLEAR.
				cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.rfiallegati WHERE ral_codice = ?");
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rfi.rfi_id;
				cmd.ExecuteNonQuery();

			}

			// scrittura record principale
			switch (msg)
			{

				// Bulk path: no concurrency check, no child handling and no reload; a duplicate
				// key on insert becomes an update matched on rfi_numero.
				case DbMessage.DB_BULK_INS:
					try
					{
						// tenta di inserire il nuovo record
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref rfi, "admin.firricevuti", null, ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException e)
					{
						// gestisce un eventuale errore di chiave duplicata
						if (DbUtils.IsDupKeyErr(e))
						{
							try
							{
								// se il record esiste scrive i dati
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref rfi, "admin.firricevuti", "WHERE rfi_numero = ?", ExcludeFields);
								// Added after SqlCommand has built the statement, so it binds to
								// the trailing WHERE placeholder.
								cmd.Parameters.Add("@registro", OdbcType.VarChar).Value = rfi.rfi_numero;
								cmd.ExecuteNonQuery();
							}
							catch (OdbcException e2)
							{
								// A non-duplicate error from the fallback update propagates
								// unchanged; a duplicate key becomes RsaException 576 with the
								// numero in the message.
								if (!DbUtils.IsDupKeyErr(e2)) throw;
								throw new RsaException(
									RsaException.DuplicateMsg + " (" + rfi.rfi_numero + ")",
									RsaException.DuplicateErr,
									576);
							}
						}
						else if (e != null) { throw; }
					}
					break;

				// Insert with retry: rfi_id is saved so it can be restored if every attempt fails.
				case DbMessage.DB_INSERT:
					// recupera il vecchio id per eventuale errore di riprova
					int oldId = rfi.rfi_id;

					// tenta la scrittura del nuovo record se col tentativo ha successo esce
					int retry = 0;

					// Up to ten attempts, each duplicate-key error incrementing rfi_id. Example:
					// starting at 100, ids 100 through 109 are tried; after the tenth failure
					// rfi_id goes back to 100 and RsaException 607 is thrown.
					do
					{
						// The try covers the insert, the reloads and MoveJoined, so a
						// duplicate-key error from any of them starts another attempt; any other
						// OdbcException propagates.
						try
						{
							// lo aggiunge
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref rfi, "admin.firricevuti", null, ExcludeFields);
							cmd.ExecuteNonQuery();
							// A plain reload re-reads the stored row by rfi_id before that id is
							// stamped on the children.
							Reload(ref cmd, ref rfi, false);

							// aggiorna le eventuali tabelle legate
							MoveJoined(ref cmd, ref rfi);

							// aggiorna tabella joined
							if (joined) Reload(ref cmd, ref rfi, true);

						}
						catch (OdbcException e)
						{
							if (!DbUtils.IsDupKeyErr(e)) throw;
							// incrementa solo il valore di riprova (il tentativo non è andato a buon fine)
							rfi.rfi_id++;
							retry++;
							if (retry >= 10)
							{
								rfi.rfi_id = oldId;
								throw new RsaException(
									RsaException.DuplicateMsg + " (" + rfi.rfi_numero + ")", 
									RsaException.DuplicateErr, 
									607
								);
							}
							// Goes back to the top of the loop with the incremented id.
							continue;
						}
						// Reached only when the whole attempt succeeded.
						break;
					} while (true);
				break;

				// Rewrite updates the main row by rfi_id without deleting or re-inserting
				// children, then reloads in the requested mode.
				case DbMessage.DB_REWRITE:
					// scrive i dati
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref rfi, "admin.firricevuti", "WHERE rfi_id = ?", ExcludeFields);
					// Bound after SqlCommand's parameters, filling the WHERE placeholder.
					cmd.Parameters.Add("@registro", OdbcType.Int).Value = rfi.rfi_id;
					cmd.ExecuteNonQuery();
					// aggiorna il record in uscita con le properietà extra
					Reload(ref cmd, ref rfi, joined);
				break;

				// Update: the children were already deleted above; this writes the main row,
				// re-inserts the children from the lists and reloads, so the caller gets the
				// stored state, including the extras when joined is set.
				case DbMessage.DB_UPDATE:
					// scrive i dati
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref rfi, "admin.firricevuti", "WHERE rfi_id = ?", ExcludeFields);
					// Bound last so it fills the WHERE placeholder.
					cmd.Parameters.Add("@registro", OdbcType.Int).Value = rfi.rfi_id;
					cmd.ExecuteNonQuery();
					// aggiorna le eventuali tabelle legate
					MoveJoined(ref cmd, ref rfi);
					// aggiorna il record in uscita con le properietà extra
					Reload(ref cmd, ref rfi, joined);
				break;

				// Delete and clear run the same statements: standard attachments first, then the
				// main row, since the child tables were already emptied above.
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// cancellazione allegati
					cmd.Parameters.Clear();
					// Only attachments whose type and record id both match this record are
					// removed.
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ?");
					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)AllegatiTipo.ALLEGATI_TYPE_FIR_RICEVUTI;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = rfi.rfi_id;
					cmd.ExecuteNonQuery();

					// lo cancella
					cmd.Parameters.Clear();
					// Removes the main row by its id.
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.firricevuti WHERE rfi_id = ?");
					cmd.Parameters.Add("@registro", OdbcType.Int).Value = rfi.rfi_id;
					cmd.ExecuteNonQuery();
				break;
			}
		}

		/// <summary>
		/// Aggiorna i dati del record con la tabella reale
		/// </summary>
		/// <param name="cmd">proprietà connessione</param>
		/// <param name="fir">dati</param>
		///<param name="joined">nuovo read in join</param>
		public static void Reload(ref OdbcCommand cmd, ref FirRicevutiDb fir, bool joined)
		{
			// Refreshes fir in place from the database using its own rfi_id, in plain or joined
			// mode; a missing row throws 650.
			if (!Search(ref cmd, fir.rfi_id, ref fir, joined)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 650);
		}

		#endregion

	}

	#endregion

}
