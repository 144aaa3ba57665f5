/*
 * Loads and saves promotion header rows in admin.promote1 over ODBC, and keeps the related tables
 * in step with them. Search reads one header by code, either plain or joined with the depot and
 * list descriptions; Reload uses it to refresh an object after a write. Write first checks that
 * the row still exists and that prt_last_update has not changed, for every message except the
 * insert ones. For add and update it also checks that the depot and list exist, then runs the
 * matching SQL. Update and delete also touch promorow, promoacq, artanag and listini1 before or
 * after the header. Every statement runs on the caller's command, one after another, and the
 * command text and parameters are replaced before each one.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// One promotion header. Each prt_ property maps to the promote1 column of the same name, which
	/// is how DbUtils.SqlRead and DbUtils.SqlCommand bind them.
	/// </summary>
	public class PromoTesDb
	{
		/// <summary>
		/// Primary key used by Search, Reload and every WHERE clause here; a DB_INSERT may raise it
		/// until the insert no longer hits a duplicate key.
		/// </summary>
		public int prt_codice { get; set; }
		public string prt_desc { get; set; }
		/// <summary>
		/// The date and the time of day are kept in separate nullable columns; in DB_UPDATE a null
		/// value is sent as a typed DBNull parameter rather than omitted.
		/// </summary>
		public DateTime? prt_start { get; set; }
		public TimeSpan? prt_t_start { get; set; }
		public DateTime? prt_stop { get; set; }
		public TimeSpan? prt_t_stop { get; set; }
		public int prt_dep { get; set; }
		public bool prt_alldep { get; set; }
		public short prt_tab_lis { get; set; }
		public int prt_cod_lis { get; set; }
		/// <summary>
		/// Seven flags, one per day suffix; DB_UPDATE copies each to the prm_esc_ column with the
		/// same suffix on every row of the promotion.
		/// </summary>
		public bool prt_esc_dom { get; set; }
		public bool prt_esc_lun { get; set; }
		public bool prt_esc_mar { get; set; }
		public bool prt_esc_mer { get; set; }
		public bool prt_esc_gio { get; set; }
		public bool prt_esc_ven { get; set; }
		public bool prt_esc_sab { get; set; }
		public short prt_livello { get; set; }
		public bool prt_abilitata { get; set; }
		public string prt_codsma { get; set; }
		public string prt_tiposma { get; set; }
		public string prt_user { get; set; }
		/// <summary>
		/// Concurrency token: Write compares it with the stored value before any change other than
		/// an insert, and Reload refreshes it afterwards so the next Write on the same object
		/// passes that check.
		/// </summary>
		public DateTime? prt_last_update { get; set; }
		/// <summary>
		/// Fifty columns, 00 to 49, that DB_UPDATE copies to promorow in this same order; adding or
		/// removing one means changing the UPDATE text and its parameter list together.
		/// </summary>
		public int prt_tab_deps_00 { get; set; }
		public int prt_tab_deps_01 { get; set; }
		public int prt_tab_deps_02 { get; set; }
		public int prt_tab_deps_03 { get; set; }
		public int prt_tab_deps_04 { get; set; }
		public int prt_tab_deps_05 { get; set; }
		public int prt_tab_deps_06 { get; set; }
		public int prt_tab_deps_07 { get; set; }
		public int prt_tab_deps_08 { get; set; }
		public int prt_tab_deps_09 { get; set; }
		public int prt_tab_deps_10 { get; set; }
		public int prt_tab_deps_11 { get; set; }
		public int prt_tab_deps_12 { get; set; }
		public int prt_tab_deps_13 { get; set; }
		public int prt_tab_deps_14 { get; set; }
		public int prt_tab_deps_15 { get; set; }
		public int prt_tab_deps_16 { get; set; }
		public int prt_tab_deps_17 { get; set; }
		public int prt_tab_deps_18 { get; set; }
		public int prt_tab_deps_19 { get; set; }
		public int prt_tab_deps_20 { get; set; }
		public int prt_tab_deps_21 { get; set; }
		public int prt_tab_deps_22 { get; set; }
		public int prt_tab_deps_23 { get; set; }
		public int prt_tab_deps_24 { get; set; }
		public int prt_tab_deps_25 { get; set; }
		public int prt_tab_deps_26 { get; set; }
		public int prt_tab_deps_27 { get; set; }
		public int prt_tab_deps_28 { get; set; }
		public int prt_tab_deps_29 { get; set; }
		public int prt_tab_deps_30 { get; set; }
		public int prt_tab_deps_31 { get; set; }
		public int prt_tab_deps_32 { get; set; }
		public int prt_tab_deps_33 { get; set; }
		public int prt_tab_deps_34 { get; set; }
		public int prt_tab_deps_35 { get; set; }
		public int prt_tab_deps_36 { get; set; }
		public int prt_tab_deps_37 { get; set; }
		public int prt_tab_deps_38 { get; set; }
		public int prt_tab_deps_39 { get; set; }
		public int prt_tab_deps_40 { get; set; }
		public int prt_tab_deps_41 { get; set; }
		public int prt_tab_deps_42 { get; set; }
		public int prt_tab_deps_43 { get; set; }
		public int prt_tab_deps_44 { get; set; }
		public int prt_tab_deps_45 { get; set; }
		public int prt_tab_deps_46 { get; set; }
		public int prt_tab_deps_47 { get; set; }
		public int prt_tab_deps_48 { get; set; }
		public int prt_tab_deps_49 { get; set; }
		public string prt_registro { get; set; }

		/// <summary>
		/// Filled only by joined reads through JoinQuery; both names are in ExcludeFields, so plain
		/// reads and all generated INSERT and UPDATE statements skip them.
		/// </summary>
		public string dep_desc { get; set; }
		public string lis_desc { get; set; }

		public PromoTesDb()
		{
			// In a class, this cannot be passed by ref, so a local copy of the reference is handed
			// to DbUtils.Initialize, which fills in the defaults.
			PromoTesDb self = this;
			DbUtils.Initialize(ref self, false);
		}
		public static string GetTableDescription()
		{
			return "Testate Promozioni";
		}
		/// <summary>
		/// Exposes the header query with description columns so that callers can add their own
		/// WHERE or ORDER clause, as Search does.
		/// </summary>
		public static string GetJoinQuery()
		{
			return JoinQuery;
		}
		/// <summary>
		/// Returns the same static list instance, so any change a caller makes to it affects every
		/// later Search and Write in this class.
		/// </summary>
		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}

		private static readonly List<string> ExcludeFields = new List<string>() {
			"dep_desc", "lis_desc"
		};
		/// <summary>
		/// LEFT JOINs keep a header even when its depot or list row is missing; the descriptions
		/// then read as null. tab_desc is aliased to lis_desc so that it maps onto the property.
		/// </summary>
		private static readonly string JoinQuery = @"
		SELECT promote1.*, dep_desc, tab_desc AS lis_desc
		FROM admin.promote1
		LEFT JOIN admin.depositi ON prt_dep = dep_codice
		LEFT JOIN admin.tabelle ON prt_tab_lis = tab_tipo AND prt_cod_lis = tab_codice
		";
		/// <summary>
		/// Returns whether a row with this code exists and, when prt is given, copies it into prt;
		/// pass prt as null to test existence only. With cmd null it opens its own connection and
		/// calls itself once; writeLock only applies to the plain query.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int codice, ref PromoTesDb prt, bool joined = false, bool writeLock = false)
		{
			string query;

			// prt is reset before the lookup, so a code that is not found leaves it at its
			// defaults rather than holding old values.
			if (prt != null)
				DbUtils.Initialize(ref prt, false);
			// Code 0 reports found without touching the database, leaving prt at its defaults.
			if (codice == 0)
				return true;
			// The recursive call receives a non-null command, so it goes past this branch; the
			// using block disposes the connection even if the query throws.
			if (cmd == null)
			{
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					var nw_cmd = new OdbcCommand { Connection = conn };
					bool ret;
					ret = Search(ref nw_cmd, codice, ref prt, joined, writeLock);
					conn.Close();
					return ret;
				}
			}
			if (!joined)
			{
				query = 
					"SELECT * " +
					"FROM admin.promote1 " +
					"WHERE prt_codice = ?";
			}
			else
			{
				query = JoinQuery + " " +
					"WHERE prt_codice = ?";
			}
			// The lock suffix is added only to the plain query, so a joined search never locks the
			// row, even when writeLock is true.
			if (writeLock && !joined)
				query += DbUtils.GetSearchLockString();
			cmd.CommandText = DbUtils.QueryAdapt(query, 1, 0);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
			var rd = cmd.ExecuteReader();
			// HasRows is read before the loop, so the result is right even when prt is null and no
			// row is read.
			var found = rd.HasRows;
			// If more than one row matched, each row would overwrite prt in turn; with prt_codice
			// as key at most one row is expected.
			while (prt != null && rd.Read())
			{
				if (joined)
					DbUtils.SqlRead(ref rd, ref prt, null, false);
				else
					DbUtils.SqlRead(ref rd, ref prt, ExcludeFields);
			}
			rd.Close();
			return found;
		}

		/// <summary>
		/// Applies msg to prt on the caller's command. DB_CLEAR is treated as DB_DELETE. Failures
		/// are raised as RsaException for a deleted, modified or duplicate row or a missing depot
		/// or list; other ODBC errors pass through. After DB_INSERT, DB_ADD, DB_UPDATE and
		/// DB_REWRITE, prt is reloaded from the database.
		/// </summary>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref PromoTesDb prt, ref Object obj, bool joined = false)
		{
			// Trimming happens before any comparison or write, so the values checked and stored
			// are the trimmed ones.
			DbUtils.Trim(ref prt);
			if (msg == DbMessage.DB_CLEAR)
				msg = DbMessage.DB_DELETE;
			switch (msg)
			{
			case DbMessage.DB_ADD:
			case DbMessage.DB_INSERT:
			case DbMessage.DB_BULK_INS:
				break;
			default:
				// Every message that is not an insert re-reads the stored row with a write lock
				// and compares its timestamp with the caller's copy. For example, if another
				// session saved the row after prt was loaded, the two prt_last_update values
				// differ and ModifiedErr is thrown before anything is written.
				var data = new PromoTesDb();
				if (!Search(ref cmd, prt.prt_codice, ref data, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				if (data.prt_last_update != prt.prt_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
				break;
			}
			// Only DB_ADD and DB_UPDATE check the references; DB_INSERT, DB_BULK_INS and
			// DB_REWRITE store prt_dep and the list keys unchecked.
			if (msg == DbMessage.DB_ADD ||
				msg == DbMessage.DB_UPDATE)
			{
				DepositiDb dep = null;

				if (!DepositiDb.Search(ref cmd, prt.prt_dep, ref dep))
					throw new RsaException(RsaException.DepositoMsg, RsaException.DepositoErr);

				TabelleDb tab = null;
				if (!TabelleDb.Search(ref cmd, prt.prt_tab_lis, prt.prt_cod_lis, ref tab))
					throw new RsaException(RsaException.ListiniMsg, RsaException.ListiniErr);

			}
			string query;
			switch (msg)
			{
			case DbMessage.DB_INSERT:
				// On a duplicate key the code is raised by one and the insert retried. For
				// example, with prt_codice 5 and rows 5 and 6 already present, the third attempt
				// stores the header as 7 and prt keeps 7.
				while (true)
				{
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref prt, "admin.promote1", null, ExcludeFields);
						cmd.ExecuteNonQuery();
						Reload(ref cmd, ref prt, joined);
					}
					catch (OdbcException ex)
					{
						if (DbUtils.IsDupKeyErr(ex))
						{
							prt.prt_codice++;
							continue;
						}
						throw;
					}
					break;
				}
				break;
			// Unlike DB_INSERT, the caller's code is kept as given and a duplicate key becomes
			// DuplicateErr.
			case DbMessage.DB_ADD:
				try
				{
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref prt, "admin.promote1", null, ExcludeFields);
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref prt, joined);
				}
				catch (OdbcException ex)
				{
					if (DbUtils.IsDupKeyErr(ex))
						throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
					else
						throw;
				}
				break;
			// No reference checks and no reload, so prt keeps its values as sent, including any
			// that the database would set.
			case DbMessage.DB_BULK_INS:
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref prt, "admin.promote1", null, ExcludeFields);
				cmd.ExecuteNonQuery();
				break;

			// Copies the header fields onto every promorow row of this promotion. The ODBC
			// placeholders are positional, so the parameters below must be added in exactly the
			// order of the ? marks, with the user next to last and the code last.
			case DbMessage.DB_UPDATE:
				query = @"UPDATE admin.promorow SET
					prm_desc = ?,
					prm_start = ?,
					prm_t_start = ?,
					prm_stop = ?,
					prm_t_stop = ?,
					prm_dep = ?,
					prm_alldep = ?,
					prm_tab_lis = ?,
					prm_cod_lis = ?,
					prm_esc_dom = ?,
					prm_esc_lun = ?,
					prm_esc_mar = ?,
					prm_esc_mer = ?,
					prm_esc_gio = ?,
					prm_esc_ven = ?,
					prm_esc_sab = ?,
					prm_livello = ?,
					prm_abilitata = ?,
					prm_tab_deps_00 = ?,
					prm_tab_deps_01 = ?,
					prm_tab_deps_02 = ?,
					prm_tab_deps_03 = ?,
					prm_tab_deps_04 = ?,
					prm_tab_deps_05 = ?,
					prm_tab_deps_06 = ?,
					prm_tab_deps_07 = ?,
					prm_tab_deps_08 = ?,
					prm_tab_deps_09 = ?,
					prm_tab_deps_10 = ?,
					prm_tab_deps_11 = ?,
					prm_tab_deps_12 = ?,
					prm_tab_deps_13 = ?,
					prm_tab_deps_14 = ?,
					prm_tab_deps_15 = ?,
					prm_tab_deps_16 = ?,
					prm_tab_deps_17 = ?,
					prm_tab_deps_18 = ?,
					prm_tab_deps_19 = ?,
					prm_tab_deps_20 = ?,
					prm_tab_deps_21 = ?,
					prm_tab_deps_22 = ?,
					prm_tab_deps_23 = ?,
					prm_tab_deps_24 = ?,
					prm_tab_deps_25 = ?,
					prm_tab_deps_26 = ?,
					prm_tab_deps_27 = ?,
					prm_tab_deps_28 = ?,
					prm_tab_deps_29 = ?,
					prm_tab_deps_30 = ?,
					prm_tab_deps_31 = ?,
					prm_tab_deps_32 = ?,
					prm_tab_deps_33 = ?,
					prm_tab_deps_34 = ?,
					prm_tab_deps_35 = ?,
					prm_tab_deps_36 = ?,
					prm_tab_deps_37 = ?,
					prm_tab_deps_38 = ?,
					prm_tab_deps_39 = ?,
					prm_tab_deps_40 = ?,
					prm_tab_deps_41 = ?,
					prm_tab_deps_42 = ?,
					prm_tab_deps_43 = ?,
					prm_tab_deps_44 = ?,
					prm_tab_deps_45 = ?,
					prm_tab_deps_46 = ?,
					prm_tab_deps_47 = ?,
					prm_tab_deps_48 = ?,
					prm_tab_deps_49 = ?,
					prm_last_update = Now(),
					prm_user = ?
					WHERE prm_prt = ?";

				cmd.CommandText = DbUtils.QueryAdapt(query);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("desc", OdbcType.VarChar).Value = prt.prt_desc;
				// A null date or time is bound as DBNull with an explicit type, so the column is
				// set to NULL and the parameter order stays intact.
				if(prt.prt_start != null)
					cmd.Parameters.Add("start", OdbcType.DateTime).Value = prt.prt_start;
				else
				{
					OdbcParameter param = new OdbcParameter("start", DBNull.Value);
					param.IsNullable = true;
					param.OdbcType = OdbcType.DateTime;
					param.Direction = System.Data.ParameterDirection.Input;
					cmd.Parameters.Add(param);
				}
				if(prt.prt_t_start != null)
					cmd.Parameters.Add("t_start", OdbcType.Time).Value = prt.prt_t_start;
				else
				{
					OdbcParameter param = new OdbcParameter("t_start", DBNull.Value);
					param.IsNullable = true;
					param.OdbcType = OdbcType.Time;
					param.Direction = System.Data.ParameterDirection.Input;
					cmd.Parameters.Add(param);
				}
				if(prt.prt_stop != null)
					cmd.Parameters.Add("stop", OdbcType.DateTime).Value = prt.prt_stop;
				else
				{
					OdbcParameter param = new OdbcParameter("stop", DBNull.Value);
					param.IsNullable = true;
					param.OdbcType = OdbcType.DateTime;
					param.Direction = System.Data.ParameterDirection.Input;
					cmd.Parameters.Add(param);
				}
				if(prt.prt_t_stop != null)
					cmd.Parameters.Add("t_stop", OdbcType.Time).Value = prt.prt_t_stop;
				else
				{
					OdbcParameter param = new OdbcParameter("t_stop", DBNull.Value);
					param.IsNullable = true;
					param.OdbcType = OdbcType.Time;
					param.Direction = System.Data.ParameterDirection.Input;
					cmd.Parameters.Add(param);
				}
				cmd.Parameters.Add("dep", OdbcType.Int).Value = prt.prt_dep;
				cmd.Parameters.Add("alldep", OdbcType.Bit).Value = prt.prt_alldep;
				cmd.Parameters.Add("tab_lis", OdbcType.SmallInt).Value = prt.prt_tab_lis;
				cmd.Parameters.Add("cod_lis", OdbcType.Int).Value = prt.prt_cod_lis;
				cmd.Parameters.Add("esc_dom", OdbcType.Bit).Value = prt.prt_esc_dom;
				cmd.Parameters.Add("esc_lun", OdbcType.Bit).Value = prt.prt_esc_lun;
				cmd.Parameters.Add("esc_mar", OdbcType.Bit).Value = prt.prt_esc_mar;
				cmd.Parameters.Add("esc_mer", OdbcType.Bit).Value = prt.prt_esc_mer;
				cmd.Parameters.Add("esc_gio", OdbcType.Bit).Value = prt.prt_esc_gio;
				cmd.Parameters.Add("esc_ven", OdbcType.Bit).Value = prt.prt_esc_ven;
				cmd.Parameters.Add("esc_sab", OdbcType.Bit).Value = prt.prt_esc_sab;
				cmd.Parameters.Add("livello", OdbcType.SmallInt).Value = prt.prt_livello;
				cmd.Parameters.Add("abilitata", OdbcType.Bit).Value = prt.prt_abilitata;
				cmd.Parameters.Add("tab_deps_00", OdbcType.Int).Value = prt.prt_tab_deps_00;
				cmd.Parameters.Add("tab_deps_01", OdbcType.Int).Value = prt.prt_tab_deps_01;
				cmd.Parameters.Add("tab_deps_02", OdbcType.Int).Value = prt.prt_tab_deps_02;
				cmd.Parameters.Add("tab_deps_03", OdbcType.Int).Value = prt.prt_tab_deps_03;
				cmd.Parameters.Add("tab_deps_04", OdbcType.Int).Value = prt.prt_tab_deps_04;
				cmd.Parameters.Add("tab_deps_05", OdbcType.Int).Value = prt.prt_tab_deps_05;
				cmd.Parameters.Add("tab_deps_06", OdbcType.Int).Value = prt.prt_tab_deps_06;
				cmd.Parameters.Add("tab_deps_07", OdbcType.Int).Value = prt.prt_tab_deps_07;
				cmd.Parameters.Add("tab_deps_08", OdbcType.Int).Value = prt.prt_tab_deps_08;
				cmd.Parameters.Add("tab_deps_09", OdbcType.Int).Value = prt.prt_tab_deps_09;
				cmd.Parameters.Add("tab_deps_10", OdbcType.Int).Value = prt.prt_tab_deps_10;
				cmd.Parameters.Add("tab_deps_11", OdbcType.Int).Value = prt.prt_tab_deps_11;
				cmd.Parameters.Add("tab_deps_12", OdbcType.Int).Value = prt.prt_tab_deps_12;
				cmd.Parameters.Add("tab_deps_13", OdbcType.Int).Value = prt.prt_tab_deps_13;
				cmd.Parameters.Add("tab_deps_14", OdbcType.Int).Value = prt.prt_tab_deps_14;
				cmd.Parameters.Add("tab_deps_15", OdbcType.Int).Value = prt.prt_tab_deps_15;
				cmd.Parameters.Add("tab_deps_16", OdbcType.Int).Value = prt.prt_tab_deps_16;
				cmd.Parameters.Add("tab_deps_17", OdbcType.Int).Value = prt.prt_tab_deps_17;
				cmd.Parameters.Add("tab_deps_18", OdbcType.Int).Value = prt.prt_tab_deps_18;
				cmd.Parameters.Add("tab_deps_19", OdbcType.Int).Value = prt.prt_tab_deps_19;
				cmd.Parameters.Add("tab_deps_20", OdbcType.Int).Value = prt.prt_tab_deps_20;
				cmd.Parameters.Add("tab_deps_21", OdbcType.Int).Value = prt.prt_tab_deps_21;
				cmd.Parameters.Add("tab_deps_22", OdbcType.Int).Value = prt.prt_tab_deps_22;
				cmd.Parameters.Add("tab_deps_23", OdbcType.Int).Value = prt.prt_tab_deps_23;
				cmd.Parameters.Add("tab_deps_24", OdbcType.Int).Value = prt.prt_tab_deps_24;
				cmd.Parameters.Add("tab_deps_25", OdbcType.Int).Value = prt.prt_tab_deps_25;
				cmd.Parameters.Add("tab_deps_26", OdbcType.Int).Value = prt.prt_tab_deps_26;
				cmd.Parameters.Add("tab_deps_27", OdbcType.Int).Value = prt.prt_tab_deps_27;
				cmd.Parameters.Add("tab_deps_28", OdbcType.Int).Value = prt.prt_tab_deps_28;
				cmd.Parameters.Add("tab_deps_29", OdbcType.Int).Value = prt.prt_tab_deps_29;
				cmd.Parameters.Add("tab_deps_30", OdbcType.Int).Value = prt.prt_tab_deps_30;
				cmd.Parameters.Add("tab_deps_31", OdbcType.Int).Value = prt.prt_tab_deps_31;
				cmd.Parameters.Add("tab_deps_32", OdbcType.Int).Value = prt.prt_tab_deps_32;
				cmd.Parameters.Add("tab_deps_33", OdbcType.Int).Value = prt.prt_tab_deps_33;
				cmd.Parameters.Add("tab_deps_34", OdbcType.Int).Value = prt.prt_tab_deps_34;
				cmd.Parameters.Add("tab_deps_35", OdbcType.Int).Value = prt.prt_tab_deps_35;
				cmd.Parameters.Add("tab_deps_36", OdbcType.Int).Value = prt.prt_tab_deps_36;
				cmd.Parameters.Add("tab_deps_37", OdbcType.Int).Value = prt.prt_tab_deps_37;
				cmd.Parameters.Add("tab_deps_38", OdbcType.Int).Value = prt.prt_tab_deps_38;
				cmd.Parameters.Add("tab_deps_39", OdbcType.Int).Value = prt.prt_tab_deps_39;
				cmd.Parameters.Add("tab_deps_40", OdbcType.Int).Value = prt.prt_tab_deps_40;
				cmd.Parameters.Add("tab_deps_41", OdbcType.Int).Value = prt.prt_tab_deps_41;
				cmd.Parameters.Add("tab_deps_42", OdbcType.Int).Value = prt.prt_tab_deps_42;
				cmd.Parameters.Add("tab_deps_43", OdbcType.Int).Value = prt.prt_tab_deps_43;
				cmd.Parameters.Add("tab_deps_44", OdbcType.Int).Value = prt.prt_tab_deps_44;
				cmd.Parameters.Add("tab_deps_45", OdbcType.Int).Value = prt.prt_tab_deps_45;
				cmd.Parameters.Add("tab_deps_46", OdbcType.Int).Value = prt.prt_tab_deps_46;
				cmd.Parameters.Add("tab_deps_47", OdbcType.Int).Value = prt.prt_tab_deps_47;
				cmd.Parameters.Add("tab_deps_48", OdbcType.Int).Value = prt.prt_tab_deps_48;
				cmd.Parameters.Add("tab_deps_49", OdbcType.Int).Value = prt.prt_tab_deps_49;
				cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetStartupOptions().User;
				cmd.Parameters.Add("cod", OdbcType.Int).Value = prt.prt_codice;
				cmd.ExecuteNonQuery();

				// Second step: promoacq rows of the promotion get the header's start, stop and
				// all-depot values.
				query = @"
					UPDATE admin.promoacq SET
					pra_start = ?,
					pra_stop = ?,
					pra_alldep = ?,
					pra_last_update = Now(),
					pra_user = ?
					WHERE pra_prt = ?";

				cmd.CommandText = DbUtils.QueryAdapt(query);
				cmd.Parameters.Clear();
				if(prt.prt_start != null)
					cmd.Parameters.Add("start", OdbcType.DateTime).Value = prt.prt_start;
				else
				{
					OdbcParameter param = new OdbcParameter("start", DBNull.Value);
					param.IsNullable = true;
					param.OdbcType = OdbcType.DateTime;
					param.Direction = System.Data.ParameterDirection.Input;
					cmd.Parameters.Add(param);
				}
				if(prt.prt_stop != null)
					cmd.Parameters.Add("stop", OdbcType.DateTime).Value = prt.prt_stop;
				else
				{
					OdbcParameter param = new OdbcParameter("stop", DBNull.Value);
					param.IsNullable = true;
					param.OdbcType = OdbcType.DateTime;
					param.Direction = System.Data.ParameterDirection.Input;
					cmd.Parameters.Add(param);
				}
				cmd.Parameters.Add("alldep", OdbcType.Bit).Value = prt.prt_alldep;
				cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetStartupOptions().User;
				cmd.Parameters.Add("cod", OdbcType.Int).Value = prt.prt_codice;
				cmd.ExecuteNonQuery();

				// Third step: articles named on the promotion's rows, skipping empty codes and
				// '*', get all four trasf flags set to true and a new update time.
				query = @"
					UPDATE admin.artanag SET
					ana_trasf1 = ?,
					ana_trasf2 = ?,
					ana_trasf3 = ?,
					ana_trasf4 = ?,
					ana_last_update = Now(),
					ana_user = ?
					WHERE ana_codice IN (SELECT prm_art FROM admin.promorow WHERE prm_prt = ? AND prm_art <> '' AND prm_art <> '*')";
				cmd.CommandText = DbUtils.QueryAdapt(query);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("trasf1", OdbcType.Bit).Value = true;
				cmd.Parameters.Add("trasf2", OdbcType.Bit).Value = true;
				cmd.Parameters.Add("trasf3", OdbcType.Bit).Value = true;
				cmd.Parameters.Add("trasf4", OdbcType.Bit).Value = true;
				cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetStartupOptions().User;
				cmd.Parameters.Add("cod", OdbcType.Int).Value = prt.prt_codice;
				cmd.ExecuteNonQuery();
				// Fourth step, only when a list is linked: list rows are marked as changed and
				// lis_last_web_update is cleared.
				if (prt.prt_cod_lis != 0)
				{
					// Counts the '*' rows. With none, only list rows whose article appears in the
					// promotion are touched; with one or more, every row of list prt_cod_lis is.
					int linesWithNoCode = 0;
					query = @"
						SELECT COUNT(*) AS numrec
						FROM admin.promorow
						WHERE prm_prt = ? AND prm_art = '*'";
					cmd.CommandText = DbUtils.QueryAdapt(query);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("cod", OdbcType.Int).Value = prt.prt_codice;
					var rd = cmd.ExecuteReader();
					while (rd.Read())
					{
						linesWithNoCode = rd.GetInt32(rd.GetOrdinal("numrec"));
					}
					rd.Close();
					if (linesWithNoCode == 0)
					{
						query = @"
							UPDATE admin.listini1 SET
							lis_last_update = Now(),
							lis_last_web_update = NULL,
							lis_user = ?
							WHERE lis_codice = ? AND lis_art IN (SELECT prm_art FROM admin.promorow WHERE prm_prt = ? AND prm_art <> '' AND prm_art<> '*')";
					}
					else {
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
					cmd.Parameters.Add("codlis", OdbcType.Int).Value = prt.prt_cod_lis;
					// The narrower query has a third placeholder for the promotion code; the wider
					// one has only two, so the code is added only in the first case.
					if (linesWithNoCode == 0)
					{
						cmd.Parameters.Add("cod", OdbcType.Int).Value = prt.prt_codice;
					}
					cmd.ExecuteNonQuery();
				}
				// The header itself is written last; SqlCommand builds the SET list, and the code
				// for the WHERE placeholder is added after the parameters it created.
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref prt, "admin.promote1", "WHERE prt_codice = ?", ExcludeFields);
				cmd.Parameters.Add("@numero", OdbcType.Int).Value = prt.prt_codice;
				cmd.ExecuteNonQuery();
				// Reload brings back the new prt_last_update, which the next Write on this object
				// compares against.
				Reload(ref cmd, ref prt, joined);
				break;
			// Same header-only update as the end of DB_UPDATE, with no changes to the related
			// tables and no reference checks.
			case DbMessage.DB_REWRITE:
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_REWRITE, ref prt, "admin.promote1", "WHERE prt_codice = ?", ExcludeFields);
				cmd.Parameters.Add("@numero", OdbcType.Int).Value = prt.prt_codice;
				cmd.ExecuteNonQuery();
				Reload(ref cmd, ref prt, joined);
				break;
			case DbMessage.DB_DELETE:
			case DbMessage.DB_CLEAR:
				// Articles are flagged before promorow is emptied, because the subquery finds them
				// through those rows; reversing the order would flag none.
				query = @"
					UPDATE admin.artanag SET
					ana_trasf1		= ?,
					ana_trasf2		= ?,
					ana_trasf3		= ?,
					ana_trasf4		= ?,
					ana_last_update = Now(),
					ana_user		= ?
					WHERE ana_codice IN (SELECT prm_art FROM admin.promorow WHERE prm_prt = ? AND prm_art <> '' AND prm_art <> '*')";
				cmd.CommandText = DbUtils.QueryAdapt(query);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("trasf1", OdbcType.Bit).Value = true;
				cmd.Parameters.Add("trasf2", OdbcType.Bit).Value = true;
				cmd.Parameters.Add("trasf3", OdbcType.Bit).Value = true;
				cmd.Parameters.Add("trasf4", OdbcType.Bit).Value = true;
				cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetStartupOptions().User;
				cmd.Parameters.Add("cod", OdbcType.Int).Value = prt.prt_codice;
				cmd.ExecuteNonQuery();

				// Child rows in promorow and promoacq are removed before the header, and none of
				// these deletes reloads prt.
				query = @"DELETE FROM admin.promorow WHERE prm_prt = ?";
				cmd.CommandText = DbUtils.QueryAdapt(query);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("cod", OdbcType.Int).Value = prt.prt_codice;
				cmd.ExecuteNonQuery();

				query = @"DELETE FROM admin.promoacq WHERE pra_prt = ?";
				cmd.CommandText = DbUtils.QueryAdapt(query);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("cod", OdbcType.Int).Value = prt.prt_codice;
				cmd.ExecuteNonQuery();

				query = "DELETE FROM admin.promote1 WHERE prt_codice = ?";
				cmd.CommandText = DbUtils.QueryAdapt(query);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = prt.prt_codice;
				cmd.ExecuteNonQuery();
				break;
			// These messages pass the existence and timestamp check above but issue no statement.
			case DbMessage.DB_RIMUOVI:
			case DbMessage.DB_RICREA:
				break;
			}
		}
		/// <summary>
		/// Refreshes prt in place from the database by its code, with or without the description
		/// columns, and raises DeletedErr if the row no longer exists.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref PromoTesDb prt, bool joined)
		{
			if (!Search(ref cmd, prt.prt_codice, ref prt, joined))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
		}
	}
}
