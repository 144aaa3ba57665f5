/*
 * Reads, validates and writes waste load/unload register movements stored in admin.regcarsca,
 * together with four child tables of references, hazard codes, RAEE data and intermediaries.
 * Search loads one movement, optionally through JoinQuery, which adds lookup names and the three
 * parties, and then fills the child lists with one more query per table. Write validates every
 * referenced code, runs an optimistic concurrency check against rcs_last_update, and deletes the
 * old child rows before MoveJoined inserts them again. Every method shares the caller's
 * OdbcCommand, so each step clears its parameters before binding new ones. Numerazione and GetLast
 * compute the progressive numbers sent to RENTRI for the current year's movements.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;

using Newtonsoft.Json;

using Serilog;

using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models.Rentri.Anagrafiche;
using FacileWebApiService.Models.Rentri.Codifiche;

namespace FacileWebApiService.Models.Rentri.Registri
{
	/// <summary>
	/// One register movement row, plus the joined lookup descriptions and child lists. Static
	/// methods run every database operation through an OdbcCommand owned by the caller.
	/// </summary>
	public class RegistroCarScaDb
	{
		/// <summary>
		/// Columns that exist only in JoinQuery's output and not in admin.regcarsca itself. Plain
		/// reads and generated INSERT/UPDATE statements pass this list so that the lookup, party
		/// and list properties are neither read from nor written to the base table.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>() {
			"cop_name",
			"cop_code",
			"eer_name",
			"eer_code",
			"prv_name",
			"prv_code",
			"stf_name",
			"stf_code",
			"opr_name",
			"opr_code",
			"mat_name",
			"mat_code",
			"ttt_name",
			"ttt_code",
			"trs_name",
			"trs_code",
			"crs_name",
			"crs_code",
			"cli_desc",
			"cli_codfis",
			"cli_albo_gest_amb",
			"cli_indirizzo",
			"cli_citta",
			"cli_cap",
			"cli_prov",
			"cli_num_autorizzazione",
			"vet_desc",
			"vet_codfis",
			"vet_albo_gest_amb",
			"vet_indirizzo",
			"vet_citta",
			"vet_cap",
			"vet_prov",
			"vet_num_autorizzazione",
			"dst_desc",
			"dst_codfis",
			"dst_albo_gest_amb",
			"dst_indirizzo",
			"dst_citta",
			"dst_cap",
			"dst_prov",
			"dst_num_autorizzazione",
			"mcp_list",
			"mra_list",
			"min_list",
			"mri_list"
		};

		/// <summary>
		/// LEFT JOINs keep a movement even when a lookup id has no match, so its name and code
		/// columns come back as null. clienti1 is joined three times under the aliases cli, vet and
		/// dst, which gives the three party roles their own column prefixes. The null list columns
		/// only line up with the list properties, and those lists are filled by separate queries in
		/// Search.
		/// </summary>
		private static readonly String JoinQuery = @"
		SELECT regcarsca.*, cop_name, cop_code, eer_name, eer_code, prv_name, prv_code, stf_name, stf_code , opr_name, opr_code, mat_name, mat_code, ttt_name, ttt_code, trs_name, trs_code, crs_name, crs_code, 
		cli.cli_desc AS cli_desc, cli.cli_codfis AS cli_codfis, cli.cli_albo_gest_amb AS cli_albo_gest_amb, cli.cli_indirizzo AS cli_indirizzo, cli.cli_citta AS cli_citta, cli.cli_cap AS cli_cap, cli.cli_prov AS cli_prov, cli.cli_num_autorizzazione AS cli_num_autorizzazione,
		vet.cli_desc AS vet_desc, vet.cli_codfis AS vet_codfis, vet.cli_albo_gest_amb AS vet_albo_gest_amb, vet.cli_indirizzo AS vet_indirizzo, vet.cli_citta AS vet_citta, vet.cli_cap AS vet_cap, vet.cli_prov AS vet_prov, vet.cli_num_autorizzazione AS vet_num_autorizzazione,
		dst.cli_desc AS dst_desc, dst.cli_codfis AS dst_codfis, dst.cli_albo_gest_amb AS dst_albo_gest_amb, dst.cli_indirizzo AS dst_indirizzo, dst.cli_citta AS dst_citta, dst.cli_cap AS dst_cap, dst.cli_prov AS dst_prov, dst.cli_num_autorizzazione AS dst_num_autorizzazione,
		null AS mcp_list, null AS mra_list, null AS min_list, null AS mri_list
		FROM admin.regcarsca
		LEFT JOIN admin.cauoperaz ON rcs_cop = cop_id
		LEFT JOIN admin.codici_eer ON rcs_eer = eer_id
		LEFT JOIN admin.provenienze ON rcs_prv = prv_id
		LEFT JOIN admin.materiali ON rcs_mat = mat_id
		LEFT JOIN admin.trasp_transf ON rcs_ttt = ttt_id
		LEFT JOIN admin.stfisico ON rcs_stf = stf_id
		LEFT JOIN admin.recupero ON rcs_opr = opr_id
		LEFT JOIN admin.tipi_respingimento ON rcs_trs = trs_id
		LEFT JOIN admin.respingimenti ON rcs_crs = crs_id
		LEFT JOIN admin.clienti1 AS cli ON rcs_cli = cli.cli_codice
		LEFT JOIN admin.clienti1 AS vet ON rcs_vet = vet.cli_codice
		LEFT JOIN admin.clienti1 AS dst ON rcs_dst = dst.cli_codice";

		/// <summary>
		/// Returned so that callers can append their own WHERE clause, as Search does with the
		/// registro/anno/codice key.
		/// </summary>
		public static string GetJoinQuery()
		{
			return JoinQuery;
		}

		/// <summary>
		/// Returns the shared static list itself, so a caller that changes it changes it for every
		/// later read and write.
		/// </summary>
		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}

		// Interrogazioni Dati RENTRI -> Registri di Carico - Scarico
		public string rcs_registro					{ get; set; }
		public int rcs_anno							{ get; set; }
		public int rcs_codice						{ get; set; }
		public int rcs_codice_rentri				{ get; set; }
		public DateTime rcs_data					{ get; set; }
		/// <summary>
		/// The numeric ids below (cop, eer, prv, stf, opr, mat, ttt, trs, crs) and the party codes
		/// cli, vet and dst must each exist in their lookup tables, or an insert or update through
		/// Write throws.
		/// </summary>
		public int rcs_cop							{ get; set; }
		public DateTime? rcs_stoccaggio_istantaneo	{ get; set; }
		public int rcs_rettifica_anno				{ get; set; }
		public int rcs_rettifica_codice				{ get; set; }
		public int rcs_eer							{ get; set; }
		public string rcs_desc_eer					{ get; set; }
		public int rcs_prv							{ get; set; }
		public int rcs_stf							{ get; set; }
		public double rcs_quantita					{ get; set; }
		public string rcs_um						{ get; set; }
		public int rcs_opr							{ get; set; }
		public bool rcs_veicolo_fuori_uso			{ get; set; }
		public string rcs_veicolo_fuori_uso_reg_pubblica_sicurezza { get; set; }
		public DateTime? rcs_veicolo_fuori_uso_data	{ get; set; }
		public int rcs_mat							{ get; set; }
		public string rcs_mat_name					{ get; set; }
		public double rcs_mat_quantita				{ get; set; }
		public string rcs_mat_mis					{ get; set; }
		public string rcs_numero_fir				{ get; set; }
		public bool rcs_trasporto_transfrontaliero	{ get; set; }
		public int rcs_ttt							{ get; set; }
		public DateTime? rcs_data_inizio_ttr		{ get; set; }
		public DateTime? rcs_data_fine_trasporto	{ get; set; }
		public double rcs_peso_verificato			{ get; set; }
		public int rcs_trs							{ get; set; }
		public double rcs_trs_qta					{ get; set; }
		public string rcs_trs_mis					{ get; set; }
		public int rcs_crs							{ get; set; }
		public string rcs_crs_name					{ get; set; }
		public int rcs_cli							{ get; set; }
		public string rcs_luogo_produzione			{ get; set; }
		public int rcs_vet							{ get; set; }
		public int rcs_dst							{ get; set; }
		public string rcs_annotazioni				{ get; set; }
		public bool rcs_annullato					{ get; set; }
		public bool rcs_rettificato					{ get; set; }
		public DateTime? rcs_data_invio_rentri		{ get; set; }
		/// <summary>
		/// An empty transaction id marks a movement not yet transmitted; Numerazione and GetLast
		/// split rows on this value.
		/// </summary>
		public string rcs_transaction_id			{ get; set; }
		public Int16 rcs_esito						{ get; set; }
		public string rcs_identificativo			{ get; set; }
		public bool rcs_conservazione_invio			{ get; set; }
		public bool rcs_conservazione_ricevuta		{ get; set; }
		public string rcs_user						{ get; set; }
		public DateTime? rcs_created_at				{ get; set; }
		public DateTime? rcs_last_update			{ get; set; }

		/// <summary>
		/// Filled only when Search runs with joined set. Each pair comes from the matching lookup
		/// table, and the cli_, vet_ and dst_ groups come from the three aliased clienti1 joins.
		/// </summary>
		public string cop_name			{ get; set; }
		public string cop_code			{ get; set; }
		public string eer_name			{ get; set; }
		public string eer_code			{ get; set; }
		public string prv_name			{ get; set; }
		public string prv_code			{ get; set; }
		public string stf_name			{ get; set; }
		public string stf_code			{ get; set; }
		public string opr_name			{ get; set; }
		public string opr_code			{ get; set; }
		public string mat_name			{ get; set; }
		public string mat_code			{ get; set; }
		public string ttt_name			{ get; set; }
		public string ttt_code			{ get; set; }
		public string trs_name			{ get; set; }
		public string trs_code			{ get; set; }
		public string crs_name			{ get; set; }
		public string crs_code			{ get; set; }
		public string cli_desc			{ get; set; }
		public string cli_codfis		{ get; set; }
		public string cli_albo_gest_amb	{ get; set; }
		public string cli_indirizzo		{ get; set; }
		public string cli_citta			{ get; set; }
		public string cli_cap			{ get; set; }
		public string cli_prov			{ get; set; }
		public string cli_num_autorizzazione { get; set; }
		public string vet_desc			{ get; set; }
		public string vet_codfis		{ get; set; }
		public string vet_albo_gest_amb	{ get; set; }
		public string vet_indirizzo		{ get; set; }
		public string vet_citta			{ get; set; }
		public string vet_cap			{ get; set; }
		public string vet_prov			{ get; set; }
		public string vet_num_autorizzazione{ get; set; }
		public string dst_desc			{ get; set; }
		public string dst_codfis		{ get; set; }
		public string dst_albo_gest_amb	{ get; set; }
		public string dst_indirizzo		{ get; set; }
		public string dst_citta			{ get; set; }
		public string dst_cap			{ get; set; }
		public string dst_prov			{ get; set; }
		public string dst_num_autorizzazione{ get; set; }

		/// <summary>
		/// Child rows keyed by the same registro/anno/codice. Joined Search fills them, and
		/// MoveJoined inserts them under this movement's key.
		/// </summary>
		public List<MovRiferimentiDb> mri_list		{ get; set; }
		public List<MovCarPericoloDb> mcp_list		{ get; set; }
		public List<MovRaeeDb> mra_list				{ get; set; }
		public List<MovIntermediariDb> min_list		{ get; set; }

		/// <summary>
		/// Default field values come from DbUtils.Initialize rather than from initializers on the
		/// properties.
		/// </summary>
		public RegistroCarScaDb()
		{
			RegistroCarScaDb rcs = this;
			DbUtils.Initialize(ref rcs);
		}
		//--------------------------------------------------------------------
		public static bool Search(ref OdbcCommand cmd, String registro, int anno, int codice, ref RegistroCarScaDb rcs,
			bool joined = false, bool writeLock = false)
		{
			// Reinitializing first means a key that finds no row leaves defaults behind, not
			// values from an earlier read.
			if (rcs != null)
				DbUtils.Initialize(ref rcs);
			if (null == registro) registro = "";
			// An empty key returns true without touching the database, so callers treat "no key"
			// as found. In that case rcs only holds the defaults set above.
			if (String.IsNullOrWhiteSpace(registro) && anno == 0 && codice == 0)
				return true;
			// With no command supplied, a connection is opened from DbUtils.GetConnectionString(0)
			// just for this lookup, and the method calls itself with a command bound to it. The
			// using block disposes the connection even if the query throws.
			if (null == cmd)
			{
				using (OdbcConnection cnn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					cnn.Open();
					OdbcCommand cmd1 = new OdbcCommand { Connection = cnn };
					var res = Search(ref cmd1, registro, anno, codice, ref rcs, joined, writeLock);
					cnn.Close();
					return res;
				}
			}
			String q;
			// The register is quoted into the text, while anno and codice bind positionally to the
			// two ? markers, so the Add calls below must stay in that order.
			if (!joined)
				q = "SELECT * FROM admin.regcarsca WHERE rcs_registro = " + registro.Trim().SqlQuote() + " AND rcs_anno = ? AND rcs_codice = ?";
			else
				q = GetJoinQuery() + " WHERE rcs_registro = " + registro.Trim().SqlQuote() + " AND  rcs_anno = ? AND rcs_codice = ?";
			// The lock suffix is appended only to the plain single-table query and is never added
			// to the joined one.
			if (writeLock && !joined) q = q + DbUtils.GetSearchLockString();
			cmd.Parameters.Clear();
			cmd.CommandText = DbUtils.QueryAdapt(q, 1);
			cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
			cmd.Parameters.Add("codice", OdbcType.Int).Value = codice;
			OdbcDataReader reader = cmd.ExecuteReader();
			// HasRows is taken before reading, so with rcs null the call is only an existence
			// test.
			bool result = reader.HasRows;
			// Every returned row is read into the same object, so when several rows match, the
			// last one read wins.
			while (null != rcs && reader.Read())
			{
				if (joined) DbUtils.SqlRead(ref reader, ref rcs);
				else DbUtils.SqlRead(ref reader, ref rcs, ExcludeFields);
			}
			reader.Close();
			// Children are loaded only after the main reader is closed, because the shared command
			// runs one reader at a time. Each list is created only when null and then appended to,
			// ordered by its own id column.
			if (joined && rcs != null)
			{
				if (rcs.mri_list == null) rcs.mri_list = new List<MovRiferimentiDb>();
				if (rcs.mcp_list == null) rcs.mcp_list = new List<MovCarPericoloDb>();
				if (rcs.mra_list == null) rcs.mra_list = new List<MovRaeeDb>();
				if (rcs.min_list == null) rcs.min_list = new List<MovIntermediariDb>();
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt(MovRiferimentiDb.GetJoinQuery() + " WHERE mri_registro = " + rcs.rcs_registro.SqlQuote() + " AND mri_anno = ? AND mri_codice = ? ORDER BY mri_id");
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = rcs.rcs_anno;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rcs.rcs_codice;
				reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					MovRiferimentiDb mri = new MovRiferimentiDb();
					DbUtils.SqlRead(ref reader, ref mri);
					rcs.mri_list.Add(mri);
				}
				reader.Close();

				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt(MovCarPericoloDb.GetJoinQuery() + " WHERE mcp_registro = " + rcs.rcs_registro.SqlQuote() + " AND mcp_anno = ? AND mcp_codice = ? ORDER BY mcp_id");
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = rcs.rcs_anno;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rcs.rcs_codice;
				reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					MovCarPericoloDb mcp = new MovCarPericoloDb();
					DbUtils.SqlRead(ref reader, ref mcp);
					rcs.mcp_list.Add(mcp);
				}
				reader.Close();

				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt(MovRaeeDb.GetJoinQuery() + " WHERE mra_registro = " + rcs.rcs_registro.SqlQuote() + " AND mra_anno = ? AND mra_codice = ? ORDER BY mra_id");
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = rcs.rcs_anno;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rcs.rcs_codice;
				reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					MovRaeeDb mra = new MovRaeeDb();
					DbUtils.SqlRead(ref reader, ref mra);
					rcs.mra_list.Add(mra);
				}
				reader.Close();

				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt(MovIntermediariDb.GetJoinQuery() + " WHERE min_registro = " + rcs.rcs_registro.SqlQuote() + " AND min_anno = ? AND min_codice = ? ORDER BY min_id");
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = rcs.rcs_anno;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rcs.rcs_codice;
				reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					MovIntermediariDb min = new MovIntermediariDb();
					DbUtils.SqlRead(ref reader, ref min);
					rcs.min_list.Add(min);
				}
				reader.Close();
			}
			return result;
		}
		//--------------------------------------------------------------------
		public static int Numerazione(ref OdbcCommand cmd, ref RegistriDb rre)
		{
			// The return value counts only the movements renumbered in this call. codice starts
			// from the register's last paper movement number and then serves as the running number
			// handed out.
			int progRentri = 0;
			int codice = rre.rre_ult_mov_cartaceo;
			DateTime? dRif = null;
			bool isFirstUpload = true;

			#region Responsabilità inserimenti manuali

			// Transmitted rows that still have no RENTRI number take their local rcs_codice as the
			// RENTRI number, so the query below can read them.
			cmd.Parameters.Clear();
			cmd.CommandText = DbUtils.QueryAdapt("UPDATE admin.regcarsca SET rcs_codice_rentri = rcs_codice, rcs_last_update = Now() WHERE rcs_registro = " + rre.rre_identificativo.SqlQuote() +
				" AND  rcs_codice_rentri = 0 AND rcs_transaction_id <> ''");
			cmd.ExecuteNonQuery();

			#endregion

			#region Recupera il massimo e la sua data

			cmd.Parameters.Clear();
			// Only transmitted movements of the configured year are scanned. Any row at all clears
			// isFirstUpload, and codice and dRif end up holding the values of the last row read.
			cmd.CommandText = DbUtils.QueryAdapt("SELECT rcs_codice_rentri, rcs_data FROM admin.regcarsca WHERE rcs_registro = " + rre.rre_identificativo.SqlQuote() +
				" AND rcs_anno = ? AND rcs_transaction_id <> '' ORDER BY rcs_codice_rentri DESC", 1);
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
			var reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				isFirstUpload = false;
				codice = reader.GetInt32(reader.GetOrdinal("rcs_codice_rentri"));
				dRif = reader.GetDateTime(reader.GetOrdinal("rcs_data"));
			}
			reader.Close();

			#endregion

			#region Recupera non trasmessi con codice rentri a 0 o data = alla data del massimo precedentemente trovato

			List<RegistroCarScaDb> records = new List<RegistroCarScaDb>();
			cmd.Parameters.Clear();
			// Untransmitted movements of the year, in calendar-day order and then by local code,
			// which is the order the new numbers are handed out in.
			cmd.CommandText = DbUtils.QueryAdapt(
				"SELECT * FROM admin.regcarsca WHERE rcs_registro = " + rre.rre_identificativo.SqlQuote() +
				" AND rcs_anno = ? AND rcs_transaction_id = '' " +
				" ORDER BY CAST(rcs_data AS DATE), rcs_codice");
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
			reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				RegistroCarScaDb rec = new RegistroCarScaDb();
				DbUtils.SqlRead(ref reader, ref rec, ExcludeFields);
				// A row is kept if it has no number yet, if its number is above the current base,
				// if it falls on the same day as dRif, or if nothing has been transmitted yet. On
				// a first upload every untransmitted row of the year is renumbered.
				bool g = dRif != null && rec.rcs_data.Date == dRif.Value.Date;
				if ((rec.rcs_codice_rentri == 0 || rec.rcs_codice_rentri > codice) || g || isFirstUpload)
					records.Add(rec);
			}
			reader.Close();

			#endregion

			object obj = null;
			// On databases other than PostgreSQL every selected row is first rewritten with a zero
			// number, so none of them still carries its old number when the sequence is assigned.
			if (DbUtils.GetStartupOptions().DbType != (int)RsaDbType.POSTGRESQL_DB)
			{
				foreach (RegistroCarScaDb record in records) // Responsabilità inserimenti manuali
				{
					RegistroCarScaDb notNull = record;
					notNull.rcs_codice_rentri = 0;
					Write(ref cmd, DbMessage.DB_REWRITE, ref notNull, ref obj);
				}
			}

			// Example: with codice 10 and three selected rows, they get 11, 12 and 13 and the
			// method returns 3. Only rows whose number changes are rewritten, and each rewrite
			// goes through Write's concurrency check.
			foreach (RegistroCarScaDb record in records) // Sequenzialità per data antecedente a quella del massimo, senza buchi
			{
				codice++;
				progRentri++;
				RegistroCarScaDb nre = record;
				if (nre.rcs_codice_rentri != codice)
				{
					nre.rcs_codice_rentri = codice;
					Write(ref cmd, DbMessage.DB_REWRITE, ref nre, ref obj);
				}
			}
			return progRentri;
		}
		//--------------------------------------------------------------------
		public static int GetLast(ref OdbcCommand cmd, ref RegistriDb rre)
		{
			// The aggregate query always returns exactly one row, so this starting value is always
			// overwritten. When no transmitted movement exists for the year the result is 0, not
			// the paper-register value.
			int progRentri = rre.rre_ult_mov_cartaceo; // Responsabilità inserimenti manuali
			cmd.Parameters.Clear();
			cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(rcs_codice_rentri),0) AS codice FROM admin.regcarsca WHERE rcs_registro = " + rre.rre_identificativo.SqlQuote() +
				" AND rcs_anno = ? AND rcs_transaction_id <> ''");
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
			var reader = cmd.ExecuteReader();
			while (reader.Read())
				progRentri = reader.GetInt32(reader.GetOrdinal("codice"));
			reader.Close();
			return progRentri;
		}
		//--------------------------------------------------------------------
		public static void MoveJoined(ref OdbcCommand cmd, ref RegistroCarScaDb rcs)
		{
			// Each list is inserted only when it is non-null. A null list leaves that table alone,
			// and an empty list still runs the id query but inserts nothing.
			if (null == rcs) return;
			object obj = null;

			if (rcs.mri_list != null)
			{
				// Starting id for the new movriferimenti rows, taken from the table before any
				// insert.
				int id = 1;
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt("SELECT mri_id  FROM admin.movriferimenti ORDER BY mri_id DESC", 1);
				OdbcDataReader reader = cmd.ExecuteReader();
				while (reader.Read()) id += reader.GetInt32(reader.GetOrdinal("mri_id"));
				reader.Close();
				// Each child is stamped with the parent's full key before insertion. The next id
				// follows the id left on the item after its Write, so a change Write makes to the
				// id carries on through the rest of the list.
				foreach (MovRiferimentiDb mri in rcs.mri_list)
				{
					MovRiferimentiDb nb = mri;
					nb.mri_registro = rcs.rcs_registro;
					nb.mri_anno = rcs.rcs_anno;
					nb.mri_codice = rcs.rcs_codice;
					nb.mri_id = id;
					MovRiferimentiDb.Write(ref cmd, DbMessage.DB_INSERT, ref nb, ref obj);
					id = nb.mri_id + 1;
				}
			}

			// Same scheme for the hazard-code children in movcarpericolo.
			if (rcs.mcp_list != null)
			{
				int id = 1;
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt("SELECT mcp_id  FROM admin.movcarpericolo ORDER BY mcp_id DESC", 1);
				OdbcDataReader reader = cmd.ExecuteReader();
				while (reader.Read()) id += reader.GetInt32(reader.GetOrdinal("mcp_id"));
				reader.Close();

				foreach (MovCarPericoloDb mcp in rcs.mcp_list)
				{
					MovCarPericoloDb nb = mcp;
					nb.mcp_registro = rcs.rcs_registro;
					nb.mcp_anno = rcs.rcs_anno;
					nb.mcp_codice = rcs.rcs_codice;
					nb.mcp_id = id;
					MovCarPericoloDb.Write(ref cmd, DbMessage.DB_INSERT, ref nb, ref obj);
					id = nb.mcp_id + 1;
				}
			}

			// Same scheme for the RAEE children in movraee.
			if (rcs.mra_list != null)
			{
				int id = 1;
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt("SELECT mra_id FROM admin.movraee ORDER BY mra_id DESC", 1);
				OdbcDataReader reader = cmd.ExecuteReader();
				while (reader.Read()) id += reader.GetInt32(reader.GetOrdinal("mra_id"));
				reader.Close();
				foreach (MovRaeeDb mra in rcs.mra_list)
				{
					MovRaeeDb nb = mra;
					nb.mra_registro = rcs.rcs_registro;
					nb.mra_anno = rcs.rcs_anno;
					nb.mra_codice = rcs.rcs_codice;
					nb.mra_id = id;
					MovRaeeDb.Write(ref cmd, DbMessage.DB_INSERT, ref nb, ref obj);
					id = nb.mra_id + 1;
				}
			}

			// Same scheme for the intermediary children in movintermediari.
			if (rcs.min_list != null)
			{
				int id = 1;
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt("SELECT min_id FROM admin.movintermediari ORDER BY min_id DESC", 1);
				OdbcDataReader reader = cmd.ExecuteReader();
				while (reader.Read()) id += reader.GetInt32(reader.GetOrdinal("min_id"));
				reader.Close();
				foreach (MovIntermediariDb min in rcs.min_list)
				{
					MovIntermediariDb nb = min;
					nb.min_registro = rcs.rcs_registro;
					nb.min_anno = rcs.rcs_anno;
					nb.min_codice = rcs.rcs_codice;
					nb.min_id = id;
					MovIntermediariDb.Write(ref cmd, DbMessage.DB_INSERT, ref nb, ref obj);
					id = nb.min_id + 1;
				}
			}
		}
		//--------------------------------------------------------------------
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref RegistroCarScaDb rcs, ref object obj, bool joined = false)
		{
			// Trimming happens before any check, so both the comparison and the write use the
			// trimmed values.
			DbUtils.Trim(ref rcs);
			// Optimistic concurrency check. The stored row is re-read with the write lock, and a
			// missing row throws the deleted error. A different rcs_last_update than the caller
			// holds throws the modified error, which is why every write ends with a Reload that
			// picks up the new timestamp.
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				RegistroCarScaDb old = new RegistroCarScaDb();
				if (!Search(ref cmd, rcs.rcs_registro, rcs.rcs_anno, rcs.rcs_codice, ref old, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				if (old.rcs_last_update != rcs.rcs_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}

			// Only inserts and updates are validated against the register and the lookups.
			// REWRITE, BULK_INS and deletions skip this block.
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{
				// The register must exist, must have no closing date and must not be flagged for
				// local use.
				RegistriDb rre = new RegistriDb();
				if (!RegistriDb.Search(ref cmd, rcs.rcs_registro, ref rre, false))
					throw new RsaException(RsaException.RegistroCarScaMsg, RsaException.RegistroCarScaErr);
				if (rre.rre_data_chiusura != null)
					throw new RsaException(RsaException.RegistroChiusoMsg, RsaException.RegistroChiusoErr);
				if (rre.rre_uso_locale)
					throw new RsaException(RsaException.RegistroLocaleMsg, RsaException.RegistroLocaleErr);

				// Each lookup passes a null out object with joined false, so only its existence
				// matters here. The thrown message carries the id that failed.
				CausaliOperazioniDb cop = null;
				if (!CausaliOperazioniDb.Search(ref cmd, rcs.rcs_cop, ref cop, false))
					throw new RsaException(RsaException.CausaliOperazioniMsg + string.Format(" ({0})", rcs.rcs_cop), RsaException.CausaliOperazioniErr);

				CodiciEerDb eer = null;
				if (!CodiciEerDb.Search(ref cmd, rcs.rcs_eer, ref eer, false))
					throw new RsaException(RsaException.CodiciEerMsg + string.Format(" ({0})", rcs.rcs_eer), RsaException.CodiciEerErr);

				ProvenienzeDb prv = null;
				if (!ProvenienzeDb.Search(ref cmd, rcs.rcs_prv, ref prv, false))
					throw new RsaException(RsaException.ProvenienzaMsg + string.Format(" ({0})", rcs.rcs_prv), RsaException.ProvenienzaErr);

				StatoFisicoDb stf = null;
				if (!StatoFisicoDb.Search(ref cmd, rcs.rcs_stf, ref stf, false))
					throw new RsaException(RsaException.StatoFisicoMsg + string.Format(" ({0})", rcs.rcs_stf), RsaException.StatoFisicoErr);

				OperazioniRecuperoDb opr = null;
				if (!OperazioniRecuperoDb.Search(ref cmd, rcs.rcs_opr, ref opr, false))
					throw new RsaException(RsaException.OperazioniRecuperoMsg + string.Format(" ({0})", rcs.rcs_opr), RsaException.OperazioniRecuperoErr);

				MaterialiDb mat = null;
				if (!MaterialiDb.Search(ref cmd, rcs.rcs_mat, ref mat, false))
					throw new RsaException(RsaException.MaterialeMsg + string.Format(" ({0})", rcs.rcs_mat), RsaException.MaterialeErr);

				TrasportiTransfrontalieriDb ttt = null;
				if (!TrasportiTransfrontalieriDb.Search(ref cmd, rcs.rcs_ttt, ref ttt, false))
					throw new RsaException(RsaException.TrasportiTransfontalieriMsg + string.Format(" ({0})", rcs.rcs_ttt), RsaException.TrasportiTransfontalieriErr);

				TipiRespingimentoDb trs = null;
				if (!TipiRespingimentoDb.Search(ref cmd, rcs.rcs_trs, ref trs, false))
					throw new RsaException(RsaException.TipoRespingimentoMsg + string.Format(" ({0})", rcs.rcs_trs), RsaException.TipoRespingimentoErr);

				CausaliRespingimentiDb crs = null;
				if (!CausaliRespingimentiDb.Search(ref cmd, rcs.rcs_crs, ref crs, false))
					throw new RsaException(RsaException.CausaleRespingimentoMsg + string.Format(" ({0})", rcs.rcs_crs), RsaException.CausaleRespingimentoErr);

				// The same ClientiDb variable is reused for the producer, carrier and destination
				// checks, and all three codes have to exist.
				ClientiDb cli = null;
				if (!ClientiDb.Search(ref cmd, rcs.rcs_cli, ref cli, false))
					throw new RsaException(RsaException.ClientiMsg + string.Format(" ({0})", rcs.rcs_cli), RsaException.ClientiErr);
				if (!ClientiDb.Search(ref cmd, rcs.rcs_vet, ref cli, false))
					throw new RsaException(RsaException.ClientiMsg + string.Format(" ({0})", rcs.rcs_vet), RsaException.ClientiErr);
				if (!ClientiDb.Search(ref cmd, rcs.rcs_dst, ref cli, false))
					throw new RsaException(RsaException.ClientiMsg + string.Format(" ({0})", rcs.rcs_dst), RsaException.ClientiErr);
			}

			// Child rows are removed before an update so that MoveJoined can insert the current
			// lists again. REWRITE leaves the children untouched.
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR)
			{
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.movriferimenti WHERE mri_registro = " + rcs.rcs_registro.SqlQuote() + " AND mri_anno = ? AND mri_codice = ?");
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = rcs.rcs_anno;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rcs.rcs_codice;
				cmd.ExecuteNonQuery();
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.movcarpericolo WHERE mcp_registro = " + rcs.rcs_registro.SqlQuote() + " AND mcp_anno = ? AND mcp_codice = ?");
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = rcs.rcs_anno;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rcs.rcs_codice;
				cmd.ExecuteNonQuery();
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.movraee WHERE mra_registro = " + rcs.rcs_registro.SqlQuote() + " AND mra_anno = ? AND mra_codice = ?");
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = rcs.rcs_anno;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rcs.rcs_codice;
				cmd.ExecuteNonQuery();
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.movintermediari WHERE min_registro = " + rcs.rcs_registro.SqlQuote() + " AND min_anno = ? AND min_codice = ?");
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = rcs.rcs_anno;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = rcs.rcs_codice;
				cmd.ExecuteNonQuery();
			}

			if (rcs.rcs_cop != 8 && rcs.rcs_cop != 9) // Scarico da / a altro impianto: lo posso valorizzare, comunque lo azzero per le altre causali...
				rcs.rcs_dst = 0;

			switch (msg)
			{
				case DbMessage.DB_INSERT:
					// A duplicate key on insert bumps the local code and tries again. For example,
					// if 41 is taken, 42 is tried next, and the loop continues until an insert
					// succeeds or another error is rethrown.
					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref rcs, "admin.regcarsca", null, ExcludeFields);
							cmd.ExecuteNonQuery();
							// The unjoined reload brings back values the database stored, such as
							// rcs_last_update, before MoveJoined inserts the children under the
							// final key.
							Reload(ref cmd, ref rcs, false);
							MoveJoined(ref cmd, ref rcs);
							// The joined reload runs only on request, after the children exist, so
							// the returned lists come from the database.
							if (joined)
							{
								Reload(ref cmd, ref rcs, true);
							}
							break;
						}
						catch (OdbcException e)
						{
							if (DbUtils.IsDupKeyErr(e))
							{
								rcs.rcs_codice++;
								continue;
							}
							throw;
						}
					}
					break;
				case DbMessage.DB_UPDATE:
					// The WHERE clause built by SqlCommand has two ? markers for the key, bound
					// after the SET values in the order anno and then codice.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref rcs, "admin.regcarsca", "WHERE rcs_registro = " + rcs.rcs_registro.SqlQuote() + " AND rcs_anno = ? AND rcs_codice = ?", ExcludeFields);
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = rcs.rcs_anno;
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = rcs.rcs_codice;
					cmd.ExecuteNonQuery();

					// Children were deleted above, so the lists are inserted again. The joined
					// reload then returns both the stored lists and the new timestamp.
					MoveJoined(ref cmd, ref rcs);
					Reload(ref cmd, ref rcs, true);
					break;
				// Updates only the base row, with no lookup validation and no child handling.
				// Numerazione uses it to change RENTRI numbers.
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref rcs, "admin.regcarsca", "WHERE rcs_registro = " + rcs.rcs_registro.SqlQuote() + " AND rcs_anno = ? AND rcs_codice = ?", ExcludeFields);
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = rcs.rcs_anno;
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = rcs.rcs_codice;
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref rcs, joined);
					break;
				// A bulk insert that hits an existing key overwrites that row. Only a second
				// duplicate error during the update becomes an RsaException naming the code, and
				// any other error is rethrown.
				case DbMessage.DB_BULK_INS:
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref rcs, "admin.regcarsca", null, ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException e)
					{
						if (DbUtils.IsDupKeyErr(e))
						{
							try
							{
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref rcs, "admin.regcarsca", "WHERE rcs_registro = " + rcs.rcs_registro.SqlQuote() + " AND rcs_anno = ? AND rcs_codice = ?", ExcludeFields);
								cmd.Parameters.Add("@anno", OdbcType.Int).Value = rcs.rcs_anno;
								cmd.Parameters.Add("@numero", OdbcType.Int).Value = rcs.rcs_codice;
								cmd.ExecuteNonQuery();
								// Leaves the switch once the fallback update succeeds, so the
								// outer rethrow is reached only when the update path did not
								// finish.
								break;
							}
							catch (OdbcException ex)
							{
								if (DbUtils.IsDupKeyErr(ex))
									throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", rcs.rcs_codice), RsaException.DuplicateErr);
								throw;
							}
						}
						throw;
					}
					break;
				case DbMessage.DB_CLEAR:
				case DbMessage.DB_DELETE:
					// The child tables were already emptied above. These statements also remove
					// movintegrazioni rows, and then remove the movement itself.
					cmd.Parameters.Clear();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.movintegrazioni WHERE mif_registro = " + rcs.rcs_registro.SqlQuote() + " AND mif_anno = ? AND mif_codice = ?");
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = rcs.rcs_anno;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = rcs.rcs_codice;
					cmd.ExecuteNonQuery();
					cmd.Parameters.Clear();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.regcarsca WHERE rcs_registro = " + rcs.rcs_registro.SqlQuote() + " AND rcs_anno = ? AND rcs_codice = ?");
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = rcs.rcs_anno;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = rcs.rcs_codice;
					cmd.ExecuteNonQuery();
					break;
			}
		}
		//--------------------------------------------------------------------
		public static void Reload(ref OdbcCommand cmd, ref RegistroCarScaDb rcs, bool joined)
		{
			// Reads back into the same object by its own key. A row that has vanished since it was
			// written throws the deleted error.
			if (!Search(ref cmd, rcs.rcs_registro, rcs.rcs_anno, rcs.rcs_codice, ref rcs, joined))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
		}
	}
}
