/*
 * Maps a row of admin.licenze to an object and reads and writes it over ODBC. Search loads one
 * licence by lic_codice, either from the plain table or through a join that adds client, reseller,
 * agent and zone descriptions. Reload reruns Search and turns "not found" into a deleted-record
 * error. Write handles insert, update, rewrite, delete and clear, checking lic_last_update against
 * a locked read and the referenced rows before changing anything. After Search, each step reuses
 * the caller's OdbcCommand and overwrites its text and parameters.
 */
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace FacileWebApiService.Models {
	public class LicenzeDb {
		/// <summary>
		/// Used as the WHERE key by Search and Write; an insert that hits a duplicate key raises it
		/// by one and tries again.
		/// </summary>
		public int lic_codice {
            get;
            set;
        }
		public string lic_licenza {
            get;
            set;
        }
		public int lic_software {
            get;
            set;
        }
		public int lic_start_year {
            get;
            set;
        }
		public float lic_start_build {
            get;
            set;
        }
		public int lic_stop_year {
            get;
            set;
        }
		public float lic_stop_build {
            get;
            set;
        }
		public int lic_cli {
            get;
            set;
        }
		public int lic_riv {
            get;
            set;
        }
		public int lic_age {
            get;
            set;
        }
		public int lic_zon {
            get;
            set;
        }
		public DateTime? lic_data {
            get;
            set;
        }
		public int lic_lic_acq_pro {
            get;
            set;
        }
		public int lic_lic_agg_pro {
            get;
            set;
        }
		public int lic_lic_con_pro {
            get;
            set;
        }
		public int lic_lic_att_pro {
            get;
            set;
        }
		public DateTime? lic_data_off {
            get;
            set;
        }
		public string lic_versione {
            get;
            set;
        }
		public int lic_rinnovo_ass {
            get;
            set;
        }
		public string lic_config_0 {
            get;
            set;
        }
		public string lic_config_1 {
            get;
            set;
        }
		public string lic_config_2 {
            get;
            set;
        }
		public string lic_luogo {
            get;
            set;
        }
		public string lic_respons {
            get;
            set;
        }
		public bool lic_locked {
            get;
            set;
        }
		public int lic_lic_acq_lite {
            get;
            set;
        }
		public int lic_lic_agg_lite {
            get;
            set;
        }
		public int lic_lic_con_lite {
            get;
            set;
        }
		public int lic_lic_att_lite {
            get;
            set;
        }
		public int lic_lic_acq_small {
            get;
            set;
        }
		public int lic_lic_agg_small {
            get;
            set;
        }
		public int lic_lic_con_small {
            get;
            set;
        }
		public int lic_lic_att_small {
            get;
            set;
        }
		public int lic_lic_acq_evo {
            get;
            set;
        }
		public int lic_lic_agg_evo {
            get;
            set;
        }
		public int lic_lic_con_evo {
            get;
            set;
        }
		public int lic_lic_att_evo {
            get;
            set;
        }
		public string lic_user {
            get;
            set;
        }
		/// <summary>
		/// Serves as the concurrency token: Write refuses update, rewrite, delete and clear when
		/// the stored value differs from this one.
		/// </summary>
		public DateTime? lic_last_update {
            get;
            set;
        }
		public short lic_check_status {
            get;
            set;
        }
		public int lic_lic_acq_mob {
            get;
            set;
        }
		public short lic_tipo_fat {
            get;
            set;
        }
		public short lic_periodo_fat {
            get;
            set;
        }
		public string lic_web_nome {
            get;
            set;
        }
		public string lic_web_api_path {
            get;
            set;
        }
		public bool lic_web_locked {
            get;
            set;
        }
		public short lic_web_users {
            get;
            set;
        }
		public string cli_desc {
            get;
            set;
        }
		public string riv_desc {
            get;
            set;
        }
		public string age_desc {
            get;
            set;
        }
		public string zon_desc {
            get;
            set;
        }
		/// <summary>
		/// These columns come only from the join, so they are left out of INSERT and UPDATE
		/// statements and out of reads from the plain table query.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string> { "cli_desc", "riv_desc", "age_desc", "zon_desc" };
		/// <summary>
		/// Clienti1 is joined twice, as c1 on lic_cli and c2 on lic_riv, so one table supplies both
		/// cli_desc and riv_desc. The LEFT JOINs keep the licence row, with null descriptions, when
		/// a reference has no match.
		/// </summary>
		private static readonly string JoinQuery = "\r\n\t\tSELECT licenze.*, c1.cli_desc AS cli_desc, c2.cli_desc AS riv_desc, age_desc, zon_desc\r\n\t\tFROM admin.licenze\r\n\t\tLEFT JOIN admin.clienti1 AS c1 ON (lic_cli = c1.cli_codice)\r\n\t\tLEFT JOIN admin.clienti1 AS c2 ON (lic_riv = c2.cli_codice)\r\n\t\tLEFT JOIN admin.agenti1 ON lic_age = age_codice\r\n\t\tLEFT JOIN admin.zone ON lic_zon = zon_codice";
		/// <summary>
		/// The instance goes through a local because this cannot be passed by ref in a class.
		/// </summary>
		public LicenzeDb() {
            LicenzeDb self = this;
            DbUtils.Initialize(ref self, false);
		}

		public static string GetTableDescription() {
			return "Licenze";
		}

		public static string GetJoinQuery() {
			return JoinQuery;
		}

		public static List<string> GetJoinExcludeFields() {
			return ExcludeFields;
		}

		/// <summary>
		/// Returns whether a row with codice exists, and fills lic from it when lic is not null. A
		/// codice of 0 returns true without a query, leaving lic only reset. With a null cmd it
		/// opens its own connection, runs the search on a temporary command and closes it. The lock
		/// clause is added only to the plain query, never to the join.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int codice, ref LicenzeDb lic, bool joined = false, bool writeLock = false) {
			if (lic != null) { DbUtils.Initialize(ref lic, false); }
			if (codice == 0) { return true; }
			if (cmd == null) {
				using (var cn = new OdbcConnection(DbUtils.GetConnectionString(0, false))) {
					cn.Open();
					var localCmd = new OdbcCommand() { Connection = cn };
					var esito = Search(ref localCmd, codice, ref lic, joined, writeLock);
					cn.Close();
					return esito;
				}
			} else {
				string query;
				if (joined) { query = JoinQuery + " WHERE lic_codice = ?"; } else { query = "SELECT * FROM admin.licenze WHERE lic_codice = ?"; }
				if (writeLock && !joined) { query += DbUtils.GetSearchLockString(); }
				cmd.CommandText = DbUtils.QueryAdapt(query, 1L, 0L);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
				var dr = cmd.ExecuteReader();
				// found comes from HasRows before any read, so it is true even when lic is null.
				// If several rows matched, each is read into lic in turn and the last one remains.
				var found = dr.HasRows;
				while (lic != null && dr.Read()) {
					if (joined) {
						DbUtils.SqlRead(ref dr, ref lic, null, false);
					} else {
						DbUtils.SqlRead(ref dr, ref lic, ExcludeFields, false);
					}
				}
				dr.Close();
				return found;
			}
		}

		/// <summary>
		/// Refreshes lic by its own key, without a write lock; a missing row raises the
		/// deleted-record error.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref LicenzeDb lic, bool joined) {
			if (!Search(ref cmd, lic.lic_codice, ref lic, joined)) {
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
			}
		}

		/// <summary>
		/// Checks run in this order. First the record is trimmed. For update, rewrite, delete and
		/// clear, a locked read of the stored row follows: a missing row gives the deleted error,
		/// and a different lic_last_update gives the modified error. Only insert and update then
		/// require the client, reseller, agent and zone to be found, all before anything is
		/// written.
		/// </summary>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref LicenzeDb lic, ref object obj, bool joined = false) {
			DbUtils.Trim(ref lic);
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE) {
				LicenzeDb licread = new LicenzeDb();
				if (!Search(ref cmd, lic.lic_codice, ref licread, false, true)) {
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				}
				if (licread.lic_last_update != lic.lic_last_update) {
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
				}
			}
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE) {
				ClientiDb cliread = null, rivread = null;
				AgentiDb ageread = null;
				ZoneDb zonread = null;
				if (!ClientiDb.Search(ref cmd, lic.lic_cli, ref cliread)) {
					throw new RsaException(RsaException.ClientiMsg, RsaException.ClientiErr);
				}
				if (!ClientiDb.Search(ref cmd, lic.lic_riv, ref rivread)) {
					throw new RsaException(RsaException.RivenditoriMsg, RsaException.RivenditoriErr);
				}
				if (!AgentiDb.Search(ref cmd, lic.lic_age, ref ageread)) {
					throw new RsaException(RsaException.AgentiMsg, RsaException.AgentiErr);
				}
				if (!ZoneDb.Search(ref cmd, lic.lic_zon, ref zonread)) {
					throw new RsaException(RsaException.ZoneMsg, RsaException.ZoneErr);
				}
			}
			switch (msg) {
				case DbMessage.DB_INSERT:
					// The insert is retried until it succeeds. On a duplicate-key error lic_codice
					// goes up by one and the statement is rebuilt, so a licence sent as 100 while
					// 100 and 101 exist is stored as 102. Any other ODBC error is rethrown.
					while (true) {
						try {
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref lic, "admin.licenze", null, ExcludeFields);
							cmd.ExecuteNonQuery();
							Reload(ref cmd, ref lic, joined);
							break;
						} catch (OdbcException e) {
							if (DbUtils.IsDupKeyErr(e)) {
								lic.lic_codice++;
							} else {
								throw;
							}
						}
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					// Rewrite uses the same UPDATE as update. ODBC binds ? placeholders by
					// position, so the key, added last, binds to the final placeholder in the
					// WHERE clause.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref lic, "admin.licenze", "WHERE lic_codice = ?", ExcludeFields);
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = lic.lic_codice;
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref lic, joined);
					// se per caso fosse stato modificato il cliente come intestatario regolo i riferimenti sulla manutenzione
					cmd.CommandText = DbUtils.QueryAdapt("UPDATE admin.manutenz SET man_cli = ?, man_last_update = Now() WHERE man_lic = ? AND man_cli <> ?", 0L, 0L);
					// Reload has reused the command, so the parameters are set again in
					// placeholder order: new client, licence key, new client.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codcli", OdbcType.Int).Value = lic.lic_cli;
					cmd.Parameters.Add("codice", OdbcType.Int).Value = lic.lic_codice;
					cmd.Parameters.Add("newcli", OdbcType.Int).Value = lic.lic_cli;
					cmd.ExecuteNonQuery();
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					{
						// A licence that any admin.manutenz row still references cannot be
						// removed. The count check throws the cancel error before the DELETE runs.
						cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.manutenz WHERE man_lic = :codice", 0L, 0L);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@codice", OdbcType.Int).Value = lic.lic_codice;
						long count = Convert.ToInt64(cmd.ExecuteScalar());
						if (count > 0) {
							throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
						}
						cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.licenze WHERE lic_codice = :codice", 0L, 0L);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@codice", OdbcType.Int).Value = lic.lic_codice;
						cmd.ExecuteNonQuery();
						break;
					}
			}
		}
	}
}
