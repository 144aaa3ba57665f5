/*
 * Maps one row of the admin.calcscor table onto a plain object and loads it by its numeric code
 * through ODBC. The constructor and Search both reset the properties through DbUtils.Initialize.
 * Search then either reuses the caller's command or opens its own connection for one call. It runs
 * a parameterized SELECT and copies the matching row into the object with DbUtils.SqlRead.
 */
using System;
using FacileWebApiService.Helpers;

using System.Data.Odbc;


namespace FacileWebApiService.Models
{
	public class ScortaMinSetupDb
	{
		public short scm_flag { get; set; }
		public int scm_codice { get; set; }
		public string scm_desc { get; set; }
		public int scm_ordine { get; set; }
		public int scm_dep { get; set; }
		public string scm_cod_ana { get; set; }
		public string scm_des_ana { get; set; }
		public int scm_iva { get; set; }
		public int scm_rep { get; set; }
		public int scm_mer { get; set; }
		public int scm_mar { get; set; }
		public int scm_sta { get; set; }
		public int scm_forn { get; set; }
		public short scm_tab_mix { get; set; }
		public int scm_cod_mix { get; set; }
		public short scm_tab_set { get; set; }
		public int scm_cod_set { get; set; }
		public short scm_tab_ta1 { get; set; }
		public int scm_cod_ta1 { get; set; }
		public short scm_tab_ta2 { get; set; }
		public int scm_cod_ta2 { get; set; }
		public short scm_tab_ta3 { get; set; }
		public int scm_cod_ta3 { get; set; }
		public string scm_gruppo { get; set; }
		public string scm_sottog { get; set; }
		public int scm_start_calcolo { get; set; }
		public bool scm_art_npo_chk { get; set; }
		public int scm_art_nuovi_gg { get; set; }
		public bool scm_art_nuovi_chk { get; set; }
		public bool scm_esc_promo { get; set; }
		public double scm_promo { get; set; }
		public bool scm_qta_min_check { get; set; }
		public int scm_qta_min { get; set; }
		public int scm_giorni { get; set; }
		public int scm_round { get; set; }
		public double scm_ls { get; set; }
		public bool scm_fuori_assortimento { get; set; }
		public double scm_art_nuovi_qta { get; set; }
		public bool scm_disabled { get; set; }
		public string scm_path { get; set; }
		public DateTime? scm_created_at { get; set; }
		public string scm_user { get; set; }
		public DateTime? scm_last_update { get; set; }
		public string scm_unused { get; set; }

		/// <summary>
		/// A class cannot pass this by ref, so it is copied into a local first; DbUtils.Initialize
		/// then sets every property to its default.
		/// </summary>
		public ScortaMinSetupDb()
        {
			var self = this;
			DbUtils.Initialize(ref self);
		}

		public static string GetTableName()
		{
			return "admin.calcscor";
		}

		public static string GetTableDescription()
		{
			return "Impostazioni Calcolo Scorta Minima";
		}

		/// <summary>
		/// Returns whether any row has scm_codice equal to codice; scm may be null to test
		/// existence only, and writeLock appends the lock clause from DbUtils.GetSearchLockString.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int codice, ref ScortaMinSetupDb scm, bool writeLock = false)
		{
			string sqlCommand;

			// The reset comes before the zero check, so a code of 0 returns true with scm at its
			// defaults and no database access.
			if (scm != null) DbUtils.Initialize(ref scm);

			if (codice == 0) return true;

			// With no command, opens a short-lived connection and recurses once with a fresh
			// command bound to it; the recursive call resets scm again before querying.
			if (cmd == null)
			{
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					var comm = new OdbcCommand
					{
						Connection = conn
					};

					var res = Search(ref comm, codice, ref scm, writeLock);

					conn.Close();

					return res;
				}
			}

			sqlCommand = "SELECT * FROM admin.calcscor " +
				"WHERE scm_codice = ?";

			if (writeLock) sqlCommand += DbUtils.GetSearchLockString();

			cmd.CommandText = DbUtils.QueryAdapt(sqlCommand);

			cmd.Parameters.Clear();

			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

			// HasRows is taken before reading so the result still holds when scm is null and the
			// loop never runs; if several rows matched, each read overwrites scm and the last one
			// remains.
			var reader = cmd.ExecuteReader();
			var res2 = reader.HasRows;
			while (scm != null && reader.Read())
			{
				DbUtils.SqlRead(ref reader, ref scm);
			}
			reader.Close();
			return res2;
		}
	}
}
