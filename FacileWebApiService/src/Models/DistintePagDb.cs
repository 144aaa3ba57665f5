/*
 * Maps rows of admin.scapaghe, keyed by relation and code, to a record that can also carry display
 * descriptions from the client, destination, agent and section tables. Search reads one row either
 * plainly or through the left-joined query, opening its own connection when the command is null.
 * The exclusion list keeps the joined-only members out of plain reads. The join and count queries
 * are exposed so that listing and counting use matching joins.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
	public class DistintePagDb
	{
		public short dsp_relaz { get; set; }
		public int dsp_codice { get; set; }
		public int dsp_clifor { get; set; }
		public DateTime? dsp_data { get; set; }
		public DateTime? dsp_data_sel { get; set; }
		public int dsp_mas { get; set; }
		public int dsp_con { get; set; }
		public int dsp_sot { get; set; }
		public double dsp_totale { get; set; }
		public string dsp_des_con { get; set; }
		public int dsp_mezzo { get; set; }
		public int dsp_codass { get; set; }
		public int dsp_oldass { get; set; }
		public int dsp_pnota { get; set; }
		public int dsp_dst { get; set; }
		public double dsp_abbuoni { get; set; }
		public int dsp_age { get; set; }
		public short dsp_sez { get; set; }
		public double dsp_ass { get; set; }
		public int dsp_sez_sca { get; set; }
		public int dsp_nonconf { get; set; }
		public DateTime? dsp_timeid { get; set; }
		public int dsp_codppc { get; set; }
		public short dsp_parked { get; set; }
		public DateTime? dsp_data_ass { get; set; }
		public string dsp_user  { get; set; }
		public DateTime? dsp_last_update { get; set; }
		public bool dsp_immediato { get; set; }
		public bool dsp_no_contabilizza { get; set; }
		public string cli_desc { get; set; }
		public string dst_desc { get; set; }
		public string age_desc { get; set; }
		public string sez_desc { get; set; }
		public List<DistintePagRowsDb> dsr_list { get; set; }

		public DistintePagDb()
		{
			DistintePagDb self = this;
			DbUtils.Initialize<DistintePagDb>(ref self);
		}

		public static string GetTableDescription()
		{
			return "Distinte Incasso/Pagamenti";
		}

		/// <summary>
		/// Members with no column in scapaghe: the four descriptions, which only the joined query
		/// supplies, and the row list.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string> {
			"cli_desc",
			"dst_desc",
			"age_desc",
			"sez_desc",
			"dsr_list"
		};

		/// <summary>
		/// Left joins keep a row even when its client, destination, agent or section code has no
		/// match; that description then comes back null.
		/// </summary>
		private static readonly string JoinQuery = "\r\n\t\tSELECT scapaghe.*, cli_desc, dst_desc, age_desc, sez_desc\r\n\t\tFROM admin.scapaghe\r\n\t\tLEFT JOIN admin.clienti1 ON dsp_clifor = cli_codice\r\n\t\tLEFT JOIN admin.destina1 ON dsp_dst = dst_codice\r\n\t\tLEFT JOIN admin.agenti1 ON dsp_age = age_codice\r\n\t\tLEFT JOIN admin.sezioni ON dsp_sez = sez_codice";

		/// <summary>
		/// Same joins as JoinQuery, so that a count filtered on the descriptions matches the list.
		/// </summary>
		private static readonly string CountQuery = "\r\n\t\tSELECT COUNT(*)\r\n\t\tFROM admin.scapaghe\r\n\t\tLEFT JOIN admin.clienti1 ON dsp_clifor = cli_codice\r\n\t\tLEFT JOIN admin.destina1 ON dsp_dst = dst_codice\r\n\t\tLEFT JOIN admin.agenti1 ON dsp_age = age_codice\r\n\t\tLEFT JOIN admin.sezioni ON dsp_sez = sez_codice";
		public static string GetJoinQuery()
		{
			return JoinQuery;
		}
		public static string GetCountQuery()
		{
			return CountQuery;
		}

		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}

		/// <summary>
		/// The key is the pair relaz and codice. A zero code returns true with no query and leaves
		/// dsp freshly initialized.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, short relaz, int codice, ref DistintePagDb dsp, bool joined = false, bool writeLock = false)
		{
			/* Initialize Record if Needed */
			if (dsp != null)
				DbUtils.Initialize<DistintePagDb>(ref dsp);

			/* Check Parms */
			if (codice == 0)
				return true;

			/* Create Separate Connection if Needed */
			if (cmd == null)
			{
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					cn.Open();
					OdbcCommand cmd2 = new OdbcCommand { Connection = cn };
					bool fnd2 = DistintePagDb.Search(ref cmd2, relaz, codice, ref dsp, joined, writeLock);
					cn.Close();
					return fnd2;
				}
			}

			/* Build Query */
			string query;
			if (!joined)
				query = "SELECT * FROM admin.scapaghe WHERE dsp_relaz = ? AND dsp_codice = ?";
			else
				query = GetJoinQuery() + " WHERE dsp_relaz = ? AND dsp_codice = ?";
			// The lock suffix is applied only to the plain query, so a joined search never locks,
			// even when writeLock is set.
			if (writeLock && !joined) query += DbUtils.GetSearchLockString();
			cmd.CommandText = DbUtils.QueryAdapt(query, 1);

			/* Build Command */
			cmd.Parameters.Clear();
			// Parameters are matched by position, so relaz must be added before codice, as the
			// placeholders appear.
			cmd.Parameters.Add("@relaz", OdbcType.SmallInt).Value = relaz;
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

			/* Execute Command */
			var dr = cmd.ExecuteReader();
			var fnd = dr.HasRows;

			/* Read Record */
			while (dsp != null && dr.Read())
			{
				// Joined reads map every member, including the descriptions. Plain reads pass
				// ExcludeFields, because SELECT * on scapaghe returns none of those columns.
				if (joined)
					DbUtils.SqlRead<DistintePagDb>(ref dr, ref dsp);
				else
					DbUtils.SqlRead<DistintePagDb>(ref dr, ref dsp, ExcludeFields);
			}
			dr.Close();

			return fnd;
		}
	}
}
