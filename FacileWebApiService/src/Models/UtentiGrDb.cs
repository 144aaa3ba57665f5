/*
 * Maps admin.utentigr rows, which link a user code to a group code, and looks one up by that pair.
 * The lookup can optionally join admin.usergroups to fill usg_desc, and opens its own connection
 * when no command is given.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;
using System.Collections.Generic;
using System.Web;

namespace FacileWebApiService.Models
{
	public class UtentiGrDb
	{
	
		// PUBLIC FIELDS
		public short utg_flag { get; set; }
		public int utg_cod_ute { get; set; }
		public int utg_cod_usg { get; set; }
		public string utg_user { get; set; }
		public DateTime? utg_created_at { get; set; }
		public DateTime? utg_last_update { get; set; }
		public string utg_unused { get; set; }
		//

		// QUERY CAMPI JOINED
		public string usg_desc { get; set; }
		/// <summary>
		/// These fields exist on the class but not in admin.utentigr, so SqlRead skips them when
		/// reading an unjoined row.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string> { "usg_desc", "items" };
		/// <summary>
		/// The LEFT JOIN keeps the link row even when no group matches, and usg_desc then comes
		/// back null from the database.
		/// </summary>
		private static readonly string JoinQuery = @"
			SELECT utentigr.*, usg_desc
			FROM admin.utentigr
			LEFT JOIN admin.usergroups ON utg_cod_usg = usg_codice
		";

		// NEW
		public UtentiGrDb()
		{
			UtentiGrDb utg = this;
			DbUtils.Initialize<UtentiGrDb>(ref utg);
		}
		//

		// CAMPI JOINED
		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}
		public static string GetJoinQuery()
		{
			return JoinQuery;
		}
		//

		// BASIC STATIC METHODS
		public static string GetTableName()
		{
			return "admin.utentigr";
		}
		//

		// SEARCH
		public static bool Search(ref OdbcCommand cmd, int codUte, int codUsg, ref UtentiGrDb utg, bool joined = false, bool writeLock = false)
		{
			if (utg != null)
				DbUtils.Initialize<UtentiGrDb>(ref utg);

			// non connesso: apre la connessione
			if (cmd == null)
			{
				using (OdbcConnection dbClient = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					dbClient.Open();
					OdbcCommand cmdlocal = new OdbcCommand { Connection = dbClient };
					bool ret = Search(ref cmdlocal, codUte, codUsg, ref utg, joined, writeLock);
					dbClient.Close();
					return ret;
				}
			}

			// connesso
			string stm;
			if (!joined)
				stm = "SELECT * FROM admin.utentigr WHERE utg_cod_ute = ? AND utg_cod_usg = ?";
			else
				stm = JoinQuery + " WHERE utg_cod_ute = ? AND utg_cod_usg = ?";
			// The lock clause is appended only to the plain query, so a joined search never takes
			// a write lock, even when writeLock is true.
			if (writeLock && !joined)
				stm += DbUtils.GetSearchLockString();
			cmd.CommandText = DbUtils.QueryAdapt(stm, 1, 0);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codute", OdbcType.Int).Value = codUte;
			cmd.Parameters.Add("@codusg", OdbcType.Int).Value = codUsg;
			OdbcDataReader reader = cmd.ExecuteReader();
			bool result = reader.HasRows;
			while (utg != null && reader.Read())
			{
				if (utg != null)
				{
					// The plain SELECT has no usg_desc column, hence the exclusion list. The
					// joined query has that column, so all fields are read.
					if (!joined)
						DbUtils.SqlRead<UtentiGrDb>(ref reader, ref utg, ExcludeFields);
					else
						DbUtils.SqlRead<UtentiGrDb>(ref reader, ref utg);
				}
			}
			reader.Close();
			return result;
		}
		//
	}
}
