/*
 * Reads rows of admin.fircartaceo into objects of this class and writes them back through a
 * caller's ODBC command. The two Search overloads load one row by fir_numero or by fir_id, either
 * from the bare table or from JoinQuery, which adds descriptive columns from lookup tables. A
 * joined load then fills three child lists from fircarpericolo, firallegati and allegati. Write
 * checks the concurrency stamp and the referenced codes, deletes child rows, and runs the insert,
 * update, rewrite, delete or bulk statement. It then calls MoveJoined to insert the child lists
 * and Reload to re-read the stored row, while ExcludeFields keeps the join-only properties out of
 * bare reads and generated statements.
 */
#pragma warning disable di1002

using System;
using System.Data;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models.Rentri.Fir
{
	/// <summary>
	/// One FIR record. The fir_* properties are the table's columns, the properties after them are
	/// filled only by JoinQuery, and the three lists hold child rows.
	/// </summary>
	public class FirCartaceoDb
	{
		/// <summary>
		/// Primary key used by every fir_id lookup, update and delete, and written as the parent
		/// code of every child row; the DB_INSERT path in Write raises it by one after each
		/// duplicate-key failure.
		/// </summary>
		public int fir_id { get; set; }

		public bool fir_no_rcs { get; set; }

		public int fir_anno_rcs { get; set; }

		public int fir_codice_rcs { get; set; }

		/// <summary>
		/// Joined to registri_rentri.rre_identificativo to fill rre_descrizione.
		/// </summary>
		public string fir_registro_rcs { get; set; }

		/// <summary>
		/// Write looks this up through FirBlocchiDb on insert and update, and refuses a blank or
		/// unknown value.
		/// </summary>
		public string fir_blocco { get; set; }

		public int fir_progressivo { get; set; }

		public string fir_checksum { get; set; }

		public string fir_transaction_id { get; set; }

		/// <summary>
		/// Key for the string Search overload and for the DB_BULK_INS fallback update; once it is
		/// non-blank, DB_DELETE is refused.
		/// </summary>
		public string fir_numero { get; set; }

		public DateTime? fir_data_vidimazione { get; set; }

		public DateTime? fir_data_emissione { get; set; }

		public bool fir_detentore { get; set; }

		/// <summary>
		/// This and fir_dst_cli, fir_vet, fir_com_cli, the three fir_trp_vet_n fields, fir_trt_vet
		/// and fir_dst_cli_2 are codes in admin.clienti1, each checked with ClientiDb.Search on
		/// insert and update and joined under its own alias for the descriptive columns.
		/// </summary>
		public int fir_cli { get; set; }

		public string fir_unita_locale { get; set; }

		public string fir_luogo_produzione { get; set; }

		public int fir_dst_cli { get; set; }

		public string fir_dst_unita_locale { get; set; }

		/// <summary>
		/// Joined to admin.recupero by opr_id and checked with OperazioniRecuperoDb.Search on
		/// insert and update.
		/// </summary>
		public int fir_dst_opr { get; set; }

		public int fir_vet { get; set; }

		public int fir_com_cli { get; set; }

		/// <summary>
		/// This, fir_eer and fir_stf are joined to provenienze, codici_eer and stfisico and checked
		/// on insert and update by the matching lookup classes.
		/// </summary>
		public int fir_prv { get; set; }

		public int fir_eer { get; set; }

		public int fir_stf { get; set; }

		public string fir_desc_eer { get; set; }

		public double fir_quantita { get; set; }

		public string fir_um { get; set; }

		public bool fir_peso_verificato_in_partenza { get; set; }

		public int fir_colli { get; set; }

		public bool fir_alla_rinfusa { get; set; }

		public bool fir_analisi { get; set; }

		public bool fir_classificazioni { get; set; }

		public string fir_num_doc { get; set; }

		public DateTime? fir_valida_al { get; set; }

		public bool fir_trasporto_adr_rid { get; set; }

		public string fir_classe_pericolo { get; set; }

		public string fir_num_onu { get; set; }

		public string fir_note { get; set; }

		public string fir_targa_automezzo { get; set; }

		public string fir_targa_rimorchio { get; set; }

		public string fir_percorso { get; set; }

		public bool fir_microraccolta { get; set; }

		public bool fir_intermodale { get; set; }

		public string fir_cognome_nome { get; set; }

		public DateTime? fir_inizio_trasporto { get; set; }

		public int fir_stato { get; set; }

		/// <summary>
		/// Joined to admin.respingimenti and checked with CausaliRespingimentiDb.Search on insert
		/// and update.
		/// </summary>
		public int fir_crs { get; set; }

		public double fir_quantita_accettata { get; set; }

		public double fir_quantita_respinta { get; set; }

		public string fir_motivazione { get; set; }

		public bool fir_attesa_verifica { get; set; }

		public DateTime? fir_arrivo { get; set; }

		public string fir_annotazioni_0 { get; set; }

		public string fir_annotazioni_1 { get; set; }

		public string fir_annotazioni_2 { get; set; }

		public string fir_causale { get; set; }

		public int fir_trp_vet_0 { get; set; }

		public int fir_trp_vet_1 { get; set; }

		public int fir_trp_vet_2 { get; set; }

		public string fir_trp_numero_0 { get; set; }

		public string fir_trp_numero_1 { get; set; }

		public string fir_trp_numero_2 { get; set; }

		public double fir_trp_quantita_residua_0 { get; set; }

		public double fir_trp_quantita_residua_1 { get; set; }

		public double fir_trp_quantita_residua_2 { get; set; }

		public int fir_trt_vet { get; set; }

		public string fir_trt_targa_automezzo { get; set; }

		public string fir_trt_targa_rimorchio { get; set; }

		public bool fir_trt_presa_in_carico_rimorchio { get; set; }

		public DateTime? fir_trt_presa_in_carico { get; set; }

		public string fir_trt_cognome_nome { get; set; }

		public string fir_luogo_stazionamento_0 { get; set; }

		public string fir_luogo_stazionamento_1 { get; set; }

		public string fir_luogo_stazionamento_2 { get; set; }

		public DateTime? fir_sospensione_0 { get; set; }

		public DateTime? fir_sospensione_1 { get; set; }

		public DateTime? fir_sospensione_2 { get; set; }

		public DateTime? fir_ripresa_0 { get; set; }

		public DateTime? fir_ripresa_1 { get; set; }

		public DateTime? fir_ripresa_2 { get; set; }

		public int fir_dst_cli_2 { get; set; }

		public string fir_dst_unita_locale_2 { get; set; }

		public int fir_dst_opr_2 { get; set; }

		public double fir_quantita_accettata_2 { get; set; }

		public DateTime? fir_data_arrivo { get; set; }

		public bool fir_attesa_verifica_2 { get; set; }

		public string fir_motivazione_2 { get; set; }

		public bool fir_annullato { get; set; }

		public DateTime? fir_data_annullamento { get; set; }

		public string fir_user { get; set; }

		public DateTime? fir_created_at { get; set; }

		/// <summary>
		/// Concurrency stamp: for update, delete, clear and rewrite, Write compares this against
		/// the stored row and throws ModifiedErr when they differ.
		/// </summary>
		public DateTime? fir_last_update { get; set; }

		/// <summary>
		/// From here to opr_name_2, values come only from JoinQuery column aliases; all are listed
		/// in ExcludeFields.
		/// </summary>
		public string rre_descrizione { get; set; }

		public string cli_desc { get; set; }

		public string cli_codfis { get; set; }

		public string cli_albo_gest_amb { get; set; }

		public string cli_num_autorizzazione { get; set; }

		public int cli_tau { get; set; }

		public string cli_tau_code { get; set; }

		public string cli_tau_name { get; set; }

		public string dst_desc { get; set; }

		public string dst_codfis { get; set; }

		public string dst_albo_gest_amb { get; set; }

		public string dst_num_autorizzazione { get; set; }

		public int dst_tau { get; set; }

		public string dst_tau_code { get; set; }

		public string dst_tau_name { get; set; }

		public string vet_desc { get; set; }

		public string vet_codfis { get; set; }

		public string vet_albo_gest_amb { get; set; }

		public string com_desc { get; set; }

		public string com_codfis { get; set; }

		public string com_albo_gest_amb { get; set; }

		public string eer_name { get; set; }

		public string eer_code { get; set; }

		public string opr_name { get; set; }

		public string opr_code { get; set; }

		public string prv_name { get; set; }

		public string prv_code { get; set; }

		public string stf_name { get; set; }

		public string stf_code { get; set; }

		public string crs_name { get; set; }

		public string crs_code { get; set; }

		public string trp_vet_0_desc { get; set; }

		public string trp_vet_0_codfis { get; set; }

		public string trp_vet_0_albo_gest_amb { get; set; }

		public string trp_vet_1_desc { get; set; }

		public string trp_vet_1_codfis { get; set; }

		public string trp_vet_1_albo_gest_amb { get; set; }

		public string trp_vet_2_desc { get; set; }

		public string trp_vet_2_codfis { get; set; }
		
		public string trp_vet_2_albo_gest_amb { get; set; }

		public string trt_vet_desc { get; set; }

		public string trt_vet_codfis { get; set; }

		public string trt_vet_albo_gest_amb { get; set; }

		public string dst_2_desc { get; set; }

		public string dst_2_codfis { get; set; }

		public string dst_2_albo_gest_amb { get; set; }

		public string dst_2_num_autorizzazione { get; set; }

		public int dst_2_tau { get; set; }

		public string dst_2_tau_code { get; set; }

		public string dst_2_tau_name { get; set; }

		public string opr_code_2 { get; set; }

		public string opr_name_2 { get; set; }

		/// <summary>
		/// Child rows with fcp_tipo_fir 0 and fcp_codice equal to fir_id; filled by a joined Search
		/// and inserted by MoveJoined.
		/// </summary>
		public List<FirCarPericoloDb> fcp_list { get; set; }

		/// <summary>
		/// Child rows with fal_tipo_fir 0 and fal_codice equal to fir_id; filled by a joined Search
		/// and inserted by MoveJoined.
		/// </summary>
		public List<FirAllegatiDb> fal_list { get; set; }

		/// <summary>
		/// Rows of admin.allegati with all_tab_tipo 8 and all_tab_codice equal to fir_id; filled by
		/// a joined Search and removed on DB_DELETE and DB_CLEAR, but MoveJoined does not insert
		/// them.
		/// </summary>
		public List<AllegatiDb> all_list { get; set; }


		/// <summary>
		/// Names skipped by bare-table reads and by the generated insert and update statements,
		/// since admin.fircartaceo has no such columns; the entries match the JoinQuery aliases and
		/// the list property names.
		/// </summary>
		static readonly List<string> ExcludeFields = new List<string>()
		{
			"rre_descrizione",
			"cli_desc",
			"cli_codfis",
			"cli_albo_gest_amb",
			"cli_num_autorizzazione",
			"cli_tau",
			"cli_tau_code",
			"cli_tau_name",
			"dst_desc",
			"dst_codfis",
			"dst_albo_gest_amb",
			"dst_num_autorizzazione",
			"dst_tau",
			"dst_tau_code",
			"dst_tau_name",
			"vet_desc",
			"vet_codfis",
			"vet_albo_gest_amb",
			"com_desc",
			"com_codfis",
			"com_albo_gest_amb",
			"eer_code",
			"eer_name",
			"opr_code",
			"opr_name",
			"prv_code",
			"prv_name",
			"stf_code",
			"stf_name",
			"cap_code",
			"cap_name",
			"crs_code",
			"crs_name",
			"trp_vet_0_desc",
			"trp_vet_0_codfis",
			"trp_vet_0_albo_gest_amb",
			"trp_vet_1_desc",
			"trp_vet_1_codfis",
			"trp_vet_1_albo_gest_amb",
			"trp_vet_2_desc",
			"trp_vet_2_codfis",
			"trp_vet_2_albo_gest_amb",
			"trt_vet_desc",
			"trt_vet_codfis",
			"trt_vet_albo_gest_amb",
			"dst_2_desc",
			"dst_2_codfis",
			"dst_2_albo_gest_amb",
			"dst_2_num_autorizzazione",
			"dst_2_tau",
			"dst_2_tau_code",
			"dst_2_tau_name",
			"opr_code_2",
			"opr_name_2",
			"fcp_list",
			"fal_list",
			"all_list"
		};


		/// <summary>
		/// Every join is a LEFT JOIN, so the FIR row is returned even when a code matches nothing,
		/// and that lookup's columns come back null. clienti1 is joined under nine aliases,
		/// recupero twice and tipautor three times. Each alias equals a property name. The query
		/// has no WHERE clause: callers append one.
		/// </summary>
		static readonly string JoinQuery = @"
		SELECT fircartaceo.*, rre_descrizione, cli.cli_desc AS cli_desc, cli.cli_codfis AS cli_codfis, cli.cli_albo_gest_amb AS cli_albo_gest_amb, cli.cli_num_autorizzazione AS cli_num_autorizzazione, cli.cli_tau AS cli_tau, cli_tau.tau_code AS cli_tau_code, cli_tau.tau_name AS cli_tau_name,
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
		null AS fcp_list, null AS fal_list, null AS all_list
		FROM admin.fircartaceo
		LEFT JOIN admin.registri_rentri ON fir_registro_rcs = rre_identificativo
		LEFT JOIN admin.clienti1 AS cli ON fir_cli = cli.cli_codice
		LEFT JOIN admin.clienti1 AS dst ON fir_dst_cli = dst.cli_codice
		LEFT JOIN admin.recupero AS opr ON fir_dst_opr = opr.opr_id
		LEFT JOIN admin.clienti1 AS vet ON fir_vet = vet.cli_codice
		LEFT JOIN admin.clienti1 AS com ON fir_com_cli = com.cli_codice
		LEFT JOIN admin.codici_eer ON fir_eer = eer_id
		LEFT JOIN admin.provenienze ON fir_prv = prv_id
		LEFT JOIN admin.stfisico ON fir_stf = stf_id
		LEFT JOIN admin.respingimenti ON fir_crs = crs_id
		LEFT JOIN admin.tipautor AS cli_tau ON cli.cli_tau = cli_tau.tau_id
		LEFT JOIN admin.tipautor AS dst_tau ON dst.cli_tau = dst_tau.tau_id
		LEFT JOIN admin.clienti1 AS trp0 ON fir_trp_vet_0 = trp0.cli_codice
		LEFT JOIN admin.clienti1 AS trp1 ON fir_trp_vet_1 = trp1.cli_codice
		LEFT JOIN admin.clienti1 AS trp2 ON fir_trp_vet_2 = trp2.cli_codice
		LEFT JOIN admin.clienti1 AS trt ON fir_trt_vet = trt.cli_codice
		LEFT JOIN admin.clienti1 AS dst2 ON fir_dst_cli_2 = dst2.cli_codice
		LEFT JOIN admin.tipautor AS dst2_tau ON dst2.cli_tau = dst2_tau.tau_id
		LEFT JOIN admin.recupero AS opr2 ON fir_dst_opr_2 = opr2.opr_id";


		/// <summary>
		/// New objects start with DbUtils.Initialize(..., false) defaults and three empty child
		/// lists.
		/// </summary>
		public FirCartaceoDb()
		{
			// A class's this cannot be passed by ref, so a local copy of the reference is passed;
			// both point to the same object.
			var fir = this;
			DbUtils.Initialize(ref fir, false);

			// Created after Initialize so a new object always has non-null child lists.
			fcp_list = new List<FirCarPericoloDb>();
			fal_list = new List<FirAllegatiDb>();
			all_list = new List<AllegatiDb>();
		}



		/// <summary>
		/// Returns the join SELECT without a WHERE clause; Search appends one for fir_numero or
		/// fir_id.
		/// </summary>
		public static string GetJoinQuery()
		{
			return JoinQuery;
		}



		/// <summary>
		/// Returns the shared static list itself, not a copy, so a caller that changes it alters
		/// every later read and write made by this class.
		/// </summary>
		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}



		/// <summary>
		/// Looks up one FIR by fir_numero on cmd, or on a temporary connection when cmd is null.
		/// Returns whether the main query found a row, and fills fir when it is not null. A null
		/// fir makes this an existence check. joined adds the lookup columns and child lists, and
		/// writeLock adds DbUtils' lock clause to bare reads only.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd,
			string numero,
			ref FirCartaceoDb fir,
			bool joined = false,
			bool writeLock = false)
		{
			string query;

			// Reset first, so a blank key or a missing row leaves fir in its initialized state
			// instead of holding stale values.
			if (fir != null)
				DbUtils.Initialize(ref fir, true);

			// A blank number returns true without any query, so a caller sees an absent key as
			// satisfied.
			if (string.IsNullOrWhiteSpace(numero))
				return true;

			// Opens a connection from DbUtils.GetConnectionString(0, false) and reruns this method
			// on a local command; the using block disposes the connection, and the local command
			// is not returned.
			if (cmd == null)
			{
				OdbcConnection conn;
				OdbcCommand localCmd;
				bool retVal;

				using (conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
				{
					conn.Open();

					localCmd = new OdbcCommand()
						{ Connection = conn };

					retVal = Search(ref localCmd, numero, ref fir, joined, writeLock);

					conn.Close();

					return retVal;
				}
			}
			else
			{
				if (!joined)
					query = @"SELECT * FROM admin.fircartaceo WHERE fir_numero = ?";
				else
					query = FirCartaceoDb.GetJoinQuery() + @" WHERE fir_numero = ?";

				// Joined reads never get the lock clause, even when writeLock is true.
				if (writeLock && !joined)
					query += DbUtils.GetSearchLockString();

				cmd.Parameters.Clear();
				{
					cmd.CommandText = DbUtils.QueryAdapt(query, 1);

					// ODBC binds '?' markers by position, so the parameter name has no effect;
					// surrounding spaces in numero are dropped before matching.
					cmd.Parameters.Add("@registro", OdbcType.VarChar).Value = numero.Trim();
				}

				OdbcDataReader dataReader = cmd.ExecuteReader();
				{
					// Taken from HasRows before reading, so the result is correct even when fir is
					// null and no row is read.
					bool found = dataReader.HasRows;

					// Each row read overwrites fir, so with several matches the last one wins.
					// Bare reads pass ExcludeFields because the table has none of the join-only
					// columns.
					while (fir != null && dataReader.Read())
					{
						if (joined)
							DbUtils.SqlRead(ref dataReader, ref fir);
						else
							DbUtils.SqlRead(ref dataReader, ref fir, ExcludeFields);
					}
					dataReader.Close();

					// Child loads run only for joined reads. The lists are recreated when null
					// because JoinQuery selects null for each of them.
					if (joined && fir != null)
					{
						if (fir.fcp_list == null)
							fir.fcp_list = new List<FirCarPericoloDb>();

						if (fir.fal_list == null)
							fir.fal_list = new List<FirAllegatiDb>();

						if (fir.all_list == null)
							fir.all_list = new List<AllegatiDb>();

						cmd.Parameters.Clear();
						{
							// Children are fetched with the fir_id just read, type 0, in fcp_id
							// order; the same command is reused, so its parameters are cleared
							// before each query.
							cmd.CommandText = DbUtils.QueryAdapt(FirCarPericoloDb.GetJoinQuery() + @" WHERE fcp_tipo_fir = ? AND fcp_codice = ? ORDER BY fcp_id");

							cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)0;
							cmd.Parameters.Add("@codice", OdbcType.Int).Value = fir.fir_id;
						}
						dataReader = cmd.ExecuteReader();
						while (dataReader.Read())
						{
							var fcp = new FirCarPericoloDb();

							DbUtils.SqlRead(ref dataReader, ref fcp);

							fir.fcp_list.Add(fcp);
						}
						dataReader.Close();

						cmd.Parameters.Clear();
						{
							cmd.CommandText = DbUtils.QueryAdapt(FirAllegatiDb.GetJoinQuery() + @" WHERE fal_tipo_fir = ? AND fal_codice = ? ORDER BY fal_id");

							cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)0;
							cmd.Parameters.Add("@codice", OdbcType.Int).Value = fir.fir_id;
						}
						dataReader = cmd.ExecuteReader();
						while (dataReader.Read())
						{
							var fal = new FirAllegatiDb();

							DbUtils.SqlRead(ref dataReader, ref fal);

							fir.fal_list.Add(fal);
						}
						dataReader.Close();

						cmd.Parameters.Clear();
						{
							// Only AllegatiDb.GetPartialFields() columns are selected, and those
							// not returned are skipped through AllegatiDb.GetExcludeFields().
							cmd.CommandText = DbUtils.QueryAdapt(@"SELECT " + AllegatiDb.GetPartialFields() + @" FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ? ORDER BY all_anno, all_codice");

							cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)8;
							cmd.Parameters.Add("@codice", OdbcType.Int).Value = fir.fir_id;
						}
						dataReader = cmd.ExecuteReader();
						while (dataReader.Read())
						{
							var all = new AllegatiDb();

							DbUtils.SqlRead(ref dataReader, ref all, AllegatiDb.GetExcludeFields());

							fir.all_list.Add(all);
						}
						dataReader.Close();
					}
					// Reports only whether the main row existed; the child queries do not affect
					// the result.
					return found;
				}
			}
		}



		/// <summary>
		/// Same flow as the fir_numero overload, keyed on fir_id; an id of 0 returns true without
		/// querying, after fir has been reset.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd,
			int id,
			ref FirCartaceoDb fir,
			bool joined = false,
			bool writeLock = false)
		{
			string query;

			if (fir != null)
				DbUtils.Initialize(ref fir, true);

			if (id == 0)
				return true;

			if (cmd == null)
			{
				OdbcConnection conn;
				OdbcCommand localCmd;
				bool retVal;

				using (conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
				{
					conn.Open();

					localCmd = new OdbcCommand()
						{ Connection = conn };

					retVal = Search(ref localCmd, id, ref fir, joined, writeLock);

					conn.Close();

					return retVal;
				}
			}
			else
			{
				if (!joined)
					query = @"SELECT * FROM admin.fircartaceo WHERE fir_id = ?";
				else
					query = FirCartaceoDb.GetJoinQuery() + @" WHERE fir_id = ?";

				// As in the other overload, the lock clause goes only on the bare query.
				if (writeLock && !joined)
					query += DbUtils.GetSearchLockString();

				cmd.Parameters.Clear();
				{
					cmd.CommandText = DbUtils.QueryAdapt(query, 1);

					cmd.Parameters.Add("codice", OdbcType.Int).Value = id;
				}
				OdbcDataReader dataReader = cmd.ExecuteReader();
				{
					var found = dataReader.HasRows;

					while (fir != null && dataReader.Read())
					{
						if (joined)
							DbUtils.SqlRead(ref dataReader, ref fir);
						else
							DbUtils.SqlRead(ref dataReader, ref fir, ExcludeFields);
					}
					dataReader.Close();

					if (joined && fir != null)
					{
						if (fir.fcp_list == null)
							fir.fcp_list = new List<FirCarPericoloDb>();

						if (fir.fal_list == null)
							fir.fal_list = new List<FirAllegatiDb>();

						if (fir.all_list == null)
							fir.all_list = new List<AllegatiDb>();

						cmd.Parameters.Clear();
						{
							cmd.CommandText = DbUtils.QueryAdapt(FirCarPericoloDb.GetJoinQuery() + @" WHERE fcp_tipo_fir = ? AND fcp_codice = ? ORDER BY fcp_id");

							cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)0;
							cmd.Parameters.Add("@codice", OdbcType.Int).Value = fir.fir_id;
						}
						dataReader = cmd.ExecuteReader();
						while (dataReader.Read())
						{
							var fcp = new FirCarPericoloDb();

							DbUtils.SqlRead(ref dataReader, ref fcp);

							fir.fcp_list.Add(fcp);
						}
						dataReader.Close();

						cmd.Parameters.Clear();
						{
							cmd.CommandText = DbUtils.QueryAdapt(FirAllegatiDb.GetJoinQuery() + @" WHERE fal_tipo_fir = ? AND fal_codice = ? ORDER BY fal_id");

							cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)0;
							cmd.Parameters.Add("@codice", OdbcType.Int).Value = fir.fir_id;
						}
						dataReader = cmd.ExecuteReader();
						while (dataReader.Read())
						{
							var fal = new FirAllegatiDb();

							DbUtils.SqlRead(ref dataReader, ref fal);

							fir.fal_list.Add(fal);
						}
						dataReader.Close();

						cmd.Parameters.Clear();
						{
							cmd.CommandText = DbUtils.QueryAdapt(@"SELECT " + AllegatiDb.GetPartialFields() + @" FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ? ORDER BY all_anno, all_codice");

							cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)8;
							cmd.Parameters.Add("@codice", OdbcType.Int).Value = fir.fir_id;
						}
						dataReader = cmd.ExecuteReader();
						while (dataReader.Read())
						{
							var all = new AllegatiDb();

							DbUtils.SqlRead(ref dataReader, ref all, AllegatiDb.GetExcludeFields());

							fir.all_list.Add(all);
						}
						dataReader.Close();
					}
					return found;
				}
			}
		}



		/// <summary>
		/// Inserts every entry of fcp_list and fal_list as new child rows of fir through the child
		/// classes' Write with DB_INSERT. It does not delete existing children, which Write does
		/// first for updates. A null fir or a null list is skipped, and the warning output of the
		/// child writes is discarded.
		/// </summary>
		public static void MoveJoined(ref OdbcCommand cmd, ref FirCartaceoDb fir)
		{
			OdbcDataReader dataReader;
			object warning = null;

			if (fir == null)
				return;

			if (fir.fcp_list != null)
			{
				// Starting id for the new fircarpericolo rows, derived below from the ids already
				// in the table.
				var maxCode = 1;

				cmd.Parameters.Clear();
				{
					cmd.CommandText = DbUtils.QueryAdapt(@"SELECT fcp_id FROM admin.fircarpericolo ORDER BY fcp_id DESC", 1);
				}
				using (dataReader = cmd.ExecuteReader())
				{
					while (dataReader.Read())
					{
						maxCode += dataReader.GetInt32(dataReader.GetOrdinal("fcp_id"));
					}
					dataReader.Close();
				}

				// Each record is re-parented to this FIR: its code becomes fir_id, its FIR type 0,
				// and it gets the next id.
				foreach (var recordCur in fir.fcp_list)
				{
					var record = recordCur;
					record.fcp_codice = fir.fir_id;
					record.fcp_tipo_fir = 0;
					record.fcp_id = maxCode;

					FirCarPericoloDb.Write(ref cmd, DbMessage.DB_INSERT, ref record, ref warning);

					// The next id continues from the id the record holds after its Write, so any
					// change Write made to it carries forward to the following record.
					maxCode = record.fcp_id + 1;
				}
			}

			if (fir.fal_list != null)
			{
				var maxCode = 1;

				cmd.Parameters.Clear();
				{
					cmd.CommandText = DbUtils.QueryAdapt(@"SELECT fal_id FROM admin.firallegati ORDER BY fal_id DESC", 1);
				}
				using (dataReader = cmd.ExecuteReader())
				{
					while (dataReader.Read())
					{
						maxCode += dataReader.GetInt32(dataReader.GetOrdinal("fal_id"));
					}
					dataReader.Close();
				}

				foreach (var recordCur in fir.fal_list)
				{
					var record = recordCur;
					record.fal_codice = fir.fir_id;
					record.fal_tipo_fir = 0;
					record.fal_id = maxCode;

					FirAllegatiDb.Write(ref cmd, DbMessage.DB_INSERT, ref record, ref warning);

					maxCode = record.fal_id + 1;
				}
			}
		}



		/// <summary>
		/// Applies msg to fir on cmd, which must be a usable command: lookups, child deletes and
		/// the main statement all run on it. obj is not used here. joined makes the insert, update
		/// and rewrite paths end with a joined reload, so fir comes back with lookup columns and
		/// child lists.
		/// </summary>
		public static void Write(ref OdbcCommand cmd,
			DbMessage msg,
			ref FirCartaceoDb fir,
			ref object obj,
			bool joined = false)
		{
			// String properties are trimmed before any check or statement uses them.
			DbUtils.Trim(ref fir);

			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				var fir2 = new FirCartaceoDb();

				// A bare, locked read into a fresh object; if fir_id no longer exists, the write
				// is refused with DeletedErr.
				if (!Search(ref cmd, fir.fir_id, ref fir2, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

				// The caller must send back the fir_last_update it read; a different stored value
				// means another writer changed the row. Two nulls count as equal.
				if (fir2.fir_last_update != fir.fir_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}

			// Date adjustment and reference checks run only for DB_INSERT and DB_UPDATE; rewrite,
			// delete, clear and bulk insert skip them.
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{
				// Unless the configured RENTRI URL, trimmed and lower-cased, equals the hard-coded
				// demo address, an emission date earlier than the fixed floor is raised to that
				// floor.
				if (string.Compare(DbUtils.GetStartupOptions().RentriUrl.Trim().ToLower(), "https://demoapi.rentri.gov.it", StringComparison.CurrentCulture) != 0)
				{
					var limite = new DateTime(2025, 02, 13);

					if (fir.fir_data_emissione != null)
					{
						if (fir.fir_data_emissione < limite)
							fir.fir_data_emissione = limite;
					}

					// This runs after the floor, so a vidimation date earlier than the emission
					// date pulls the emission date back to it, even below the floor: with the
					// floor on day D and vidimation on D-3, emission ends on D-3.
					if (fir.fir_data_vidimazione != null)
					{
						if (fir.fir_data_emissione != null)
						{
							if (fir.fir_data_vidimazione < fir.fir_data_emissione)
								fir.fir_data_emissione = fir.fir_data_vidimazione.Value;
						}
					}
				}

				// Stays false when fir_blocco is blank, so a block is required: a blank or unknown
				// block throws BlocchiFirErr with the block shown in parentheses.
				var bloccoRcs = false;

				FirBlocchiDb fcs = null;

				if (!string.IsNullOrWhiteSpace(fir.fir_blocco))
					bloccoRcs = FirBlocchiDb.Search(ref cmd, fir.fir_blocco, ref fcs, false, true);

				if (!bloccoRcs)
					throw new RsaException(RsaException.BlocchiFirMsg + " (" + fir.fir_blocco + ")", RsaException.BlocchiFirErr);

				// Each referenced code must be found by its lookup class, or RsaException reports
				// it in parentheses, for example " (42)" for client 42. cli is reused as scratch
				// for several client checks.
				ClientiDb cli = null;

				if (!ClientiDb.Search(ref cmd, fir.fir_cli, ref cli, false, true))
					throw new RsaException(RsaException.ClientiMsg + String.Format(" ({0})", fir.fir_cli), RsaException.ClientiErr);

				// Destanatario

				if (!ClientiDb.Search(ref cmd, fir.fir_dst_cli, ref cli, false, true))
					throw new RsaException(RsaException.ClientiMsg + String.Format(" ({0})", fir.fir_dst_cli), RsaException.ClientiErr);

				OperazioniRecuperoDb opr = null;

				if (!OperazioniRecuperoDb.Search(ref cmd, fir.fir_dst_opr, ref opr, true))
					throw new RsaException(RsaException.OperazioniRecuperoMsg + string.Format(" ({0})", fir.fir_dst_opr), RsaException.OperazioniRecuperoErr);
				
				ClientiDb vet = null;

				if (!ClientiDb.Search(ref cmd, fir.fir_vet, ref vet, false, true))
					throw new RsaException(RsaException.ClientiMsg + String.Format(" ({0})", fir.fir_vet), RsaException.ClientiErr);
				
				ClientiDb com = null;

				if (!ClientiDb.Search(ref cmd, fir.fir_com_cli, ref com, false, true))
					throw new RsaException(RsaException.ClientiMsg + String.Format(" ({0})", fir.fir_com_cli), RsaException.ClientiErr);
				
				ProvenienzeDb prv = null;

				if (!ProvenienzeDb.Search(ref cmd, fir.fir_prv, ref prv, true))
					throw new RsaException(RsaException.ProvenienzaMsg + String.Format(" ({0})", fir.fir_prv), RsaException.ProvenienzaErr);
				
				CodiciEerDb eer = null;

				if (!CodiciEerDb.Search(ref cmd, fir.fir_eer, ref eer, true))
					throw new RsaException(RsaException.CodiciEerMsg + String.Format(" ({0})", fir.fir_eer), RsaException.CodiciEerErr);
				
				StatoFisicoDb stf = null;

				if (!StatoFisicoDb.Search(ref cmd, fir.fir_stf, ref stf, true))
					throw new RsaException(RsaException.StatoFisicoMsg + String.Format(" ({0})", fir.fir_stf), RsaException.StatoFisicoErr);
				
				CausaliRespingimentiDb crs = null;

				if (!CausaliRespingimentiDb.Search(ref cmd, fir.fir_crs, ref crs, true))
					throw new RsaException(RsaException.CausaleRespingimentoMsg + String.Format(" ({0})", fir.fir_crs), RsaException.CausaleRespingimentoErr);
				
				// Trasportatori

				if (!ClientiDb.Search(ref cmd, fir.fir_trp_vet_0, ref cli, false, true))
					throw new RsaException(RsaException.ClientiMsg + String.Format(" ({0})", fir.fir_trp_vet_0), RsaException.ClientiErr);
				
				if (!ClientiDb.Search(ref cmd, fir.fir_trp_vet_1, ref cli, false, true))
					throw new RsaException(RsaException.ClientiMsg + String.Format(" ({0})", fir.fir_trp_vet_1), RsaException.ClientiErr);
				
				if (!ClientiDb.Search(ref cmd, fir.fir_trp_vet_2, ref cli, false, true))
					throw new RsaException(RsaException.ClientiMsg + String.Format(" ({0})", fir.fir_trp_vet_2), RsaException.ClientiErr);
				
				// Trasportatore

				if (!ClientiDb.Search(ref cmd, fir.fir_trt_vet, ref cli, false, true))
					throw new RsaException(RsaException.ClientiMsg + String.Format(" ({0})", fir.fir_trt_vet), RsaException.ClientiErr);
				
				// Secondo destanatario

				if (!ClientiDb.Search(ref cmd, fir.fir_dst_cli_2, ref cli, false, true))
					throw new RsaException(RsaException.ClientiMsg + String.Format(" ({0})", fir.fir_dst_cli_2), RsaException.ClientiErr);
				
			}

			// Deleting is refused once the FIR has a number; DB_CLEAR does not go through this
			// check.
			if (msg == DbMessage.DB_DELETE)
			{
				if (!string.IsNullOrWhiteSpace(fir.fir_numero))
					throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
			}

			// Delete joined records

			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR)
			{
				// Child rows are removed for update, delete and clear. DB_UPDATE re-inserts them
				// from the lists through MoveJoined, while DB_REWRITE leaves the stored children
				// untouched.
				cmd.Parameters.Clear();
				{
					cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.fircarpericolo WHERE fcp_tipo_fir = ? AND fcp_codice = ?");

					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)0;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = fir.fir_id;
				}
				cmd.ExecuteNonQuery();

				cmd.Parameters.Clear();
				{
					cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.firallegati WHERE fal_tipo_fir = ? AND fal_codice = ?");

					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)0;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = fir.fir_id;
				}
				cmd.ExecuteNonQuery();
			}

			switch (msg)
			{
				case DbMessage.DB_INSERT:
					
					// The original id is kept so it can be restored if the retries run out.
					var fir2 = fir.fir_id;
					var tries = 0;

					while (true)
					{
						try
						{
							// After the insert, the row is re-read bare, the child lists are
							// inserted under the final fir_id, and, when joined, the row is read
							// again with lookups and children.
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref fir, "admin.fircartaceo", null, ExcludeFields);
							cmd.ExecuteNonQuery();

							Reload(ref cmd, ref fir, false);

							MoveJoined(ref cmd, ref fir);

							if (joined)
								Reload(ref cmd, ref fir, true);
						}
						catch (OdbcException err)
						{
							// Any error other than a duplicate key propagates; a duplicate makes
							// the next pass try fir_id + 1, so a taken 100 leads to 101, then 102.
							if (!DbUtils.IsDupKeyErr(err))
								throw;

							fir.fir_id++;

							// The attempt count is checked only when the configured database type
							// is PostgreSQL: after 1000 duplicates the id is restored and
							// DuplicateErr is thrown.
							if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.POSTGRESQL_DB)
							{
								if (++tries >= 1000)
								{
									fir.fir_id = fir2;

									throw new RsaException(RsaException.DuplicateMsg + " (" + fir.fir_numero + ")", RsaException.DuplicateErr);
								}
							}
							continue;
						}
						break;
					}
					break;

				case DbMessage.DB_REWRITE:
					
					// Rewrite updates only the main row by fir_id: no reference checks, no child
					// deletes and no MoveJoined.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref fir, "admin.fircartaceo", "WHERE fir_id = ?", ExcludeFields);
					// The key is added after the statement is built; ODBC binds by position, and
					// this value matches the WHERE marker at the end.
					cmd.Parameters.Add("@registro", OdbcType.Int).Value = fir.fir_id;
					cmd.ExecuteNonQuery();

					Reload(ref cmd, ref fir, joined);
					break;
				
				case DbMessage.DB_UPDATE:
					
					// Update by fir_id. The children were already deleted above, so MoveJoined
					// re-inserts the current lists before the reload.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref fir, "admin.fircartaceo", "WHERE fir_id = ?", ExcludeFields);
					cmd.Parameters.Add("@registro", OdbcType.Int).Value = fir.fir_id;
					cmd.ExecuteNonQuery();

					MoveJoined(ref cmd, ref fir);

					Reload(ref cmd, ref fir, joined);
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					
					cmd.Parameters.Clear();
					{
						// Attachment rows of type 8 for this FIR are deleted before the main row;
						// the fircarpericolo and firallegati children were removed above.
						cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ?");

						cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = (short)8;
						cmd.Parameters.Add("@codice", OdbcType.Int).Value = fir.fir_id;
					}
					cmd.ExecuteNonQuery();

					cmd.Parameters.Clear();
					{
						cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.fircartaceo WHERE fir_id = ?");

						cmd.Parameters.Add("@registro", OdbcType.Int).Value = fir.fir_id;
					}
					cmd.ExecuteNonQuery();
					break;

				case DbMessage.DB_BULK_INS:
			
					try
					{
						// Bulk insert runs without reference checks, child rows or reload. On a
						// duplicate key it updates the existing row matched by fir_numero.
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref fir, "admin.fircartaceo", null, ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException err)
					{
						if (DbUtils.IsDupKeyErr(err))
						{
							try
							{
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref fir, "admin.fircartaceo", "WHERE fir_numero = ?", ExcludeFields);
								cmd.Parameters.Add("@registro", OdbcType.VarChar).Value = fir.fir_numero;
								cmd.ExecuteNonQuery();
							}
							catch (OdbcException err2)
							{
								// A second duplicate-key failure during the update is reported as
								// DuplicateErr with the number; any other error propagates.
								if (DbUtils.IsDupKeyErr(err2))
									throw new RsaException(RsaException.DuplicateMsg + " (" + fir.fir_numero + ")", RsaException.DuplicateErr);

								throw;
							}
						}
						else
							throw;
					}
					break;
			}
		}



		/// <summary>
		/// Re-reads fir from the database by its own fir_id, bare or joined, and throws DeletedErr
		/// when the row is gone.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd,
			ref FirCartaceoDb fir,
			bool joined)
		{
			// fir.fir_id is evaluated as an argument before Search resets fir, so the reset cannot
			// lose the key.
			if (!Search(ref cmd, fir.fir_id, ref fir, joined))
			{
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
			}
		}

	}
}
