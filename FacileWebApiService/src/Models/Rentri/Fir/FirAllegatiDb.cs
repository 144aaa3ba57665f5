/*
 * Maps one row of admin.firallegati, optionally joined with client columns from admin.clienti1,
 * and moves it between the database and this object over an OdbcCommand supplied by the caller.
 * Search loads a row by fal_id, Write checks and applies an insert, update, rewrite, delete, clear
 * or bulk-insert request, and Reload re-reads the row after a write so the object holds what the
 * database stored. Update, rewrite, delete and clear first re-read the stored row with the lock
 * suffix and compare fal_last_update, refusing the write if the row changed after the caller
 * loaded it.
 */
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace FacileWebApiService.Models.Rentri.Fir
{
    public class FirAllegatiDb
    {
		public int fal_id { get; set; }

		public Int16 fal_tipo_fir { get; set; }

		public int fal_codice { get; set; }

		public int fal_cli { get; set; }

		public Int16 fal_tipo { get; set; }

		public string fal_tratta { get; set; }

		public string fal_identificativo { get; set; }

		public bool fal_merci_pericolose { get; set; }

		public bool fal_presa_in_carico { get; set; }

		public string fal_cognome_nome { get; set; }

		public string fal_targa_automezzo { get; set; }

		public string fal_targa_rimorchio { get; set; }

		public DateTime? fal_data { get; set; }

		public string fal_user { get; set; }

		public DateTime? fal_created_at { get; set; }

		public DateTime? fal_last_update { get; set; }

		/// <summary>
		/// The three cli_ fields are filled only by the joined query; they are not columns of
		/// firallegati.
		/// </summary>
		public string cli_desc { set; get; }

		public string cli_codfis { set; get; }

		public string cli_albo_gest_amb { set; get; }

		//------------------------------------------------------------------------------------
		// Invocazione : FirAllegatiDb fal = new FirAllegatiDb()
		//------------------------------------------------------------------------------------
		public FirAllegatiDb()
		{
			// A class cannot pass this by ref, so it is copied to a local before
			// DbUtils.Initialize.
			FirAllegatiDb fal = this;
			DbUtils.Initialize(ref fal);
		}

		/// <summary>
		/// Passed to the plain read and to the statement builder so the client columns are kept out
		/// of firallegati reads and writes.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>() {
			"cli_desc", "cli_codfis", "cli_albo_gest_amb"
		};
		private static readonly string JoinQuery = @"
		SELECT firallegati.*, cli_desc, cli_codfis, cli_albo_gest_amb
		FROM admin.firallegati
		LEFT JOIN admin.clienti1 ON fal_cli = cli_codice";

		public static string GetJoinQuery()
		{
			return JoinQuery;
		}

		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}
		//-------------------------------------------------------------------------------------
		// Invocazione : FirAllegatiDb.Search(ref cmd, codice, ref fal);
		//-------------------------------------------------------------------------------------
		public static bool Search(ref OdbcCommand cmd, int codice, ref FirAllegatiDb fal, bool joined = false, bool writeLock = false)
		{
			// fal may be null when the caller only wants to know whether the row exists.
			if (fal != null)
			{
				DbUtils.Initialize(ref fal);
			}

			// An id of 0 returns true without any query, leaving fal in its initialized state.
			if (codice == 0)
			{
				return true;
			}

			string sql;
			OdbcDataReader reader;
			bool rc;

			// With no command, a connection is opened and the search recurses on a local command,
			// so the caller's cmd stays null.
			if (cmd == null)
			{
				using (var con = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{

					con.Open();

					var cm = new OdbcCommand()
					{
						Connection = con
					};

					rc = FirAllegatiDb.Search(ref cm, codice, ref fal, joined, writeLock);
					con.Close();
					return rc;
				}
			}
			else
			{
				if (joined)
				{
					sql = JoinQuery + @" WHERE fal_id = ?";
				}
				else
				{
					sql = @"SELECT * FROM admin.firallegati WHERE fal_id = ?";
				}
				// The lock suffix is added only to the plain query; writeLock has no effect on a
				// joined search.
				if (writeLock && !joined)
				{
					sql += DbUtils.GetSearchLockString();
				}
				// The command can be shared across calls, so parameters left by an earlier
				// statement are cleared first.
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt(sql, 1, 0);
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
				reader = cmd.ExecuteReader();
				// HasRows is taken before reading, so the result reports existence even when fal
				// is null.
				rc = reader.HasRows;

				// Each returned row is copied into fal; if several came back, the last one would
				// win.
				while (fal != null && reader.Read())
				{
					if (joined)
					{
						DbUtils.SqlRead(ref reader, ref fal);
					}
					else
					{
						DbUtils.SqlRead(ref reader, ref fal, ExcludeFields);
					}
				}
				reader.Close();
				return rc;
			}

		}

		//------------------------------------------------------------------------------------
		// Invocazione : FirAllegatiDb.Write(ref cmd, DB_INSERT, ref fal, ref obj)
		//------------------------------------------------------------------------------------
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref FirAllegatiDb fal, ref dynamic obj, bool joined = false)
		{
			DbUtils.Trim(ref fal);
			//----------------------------------------------------
			// In caso di UPDATE, DELETE o CLEAR
			// controlla la data ultimo aggiornamento
			//----------------------------------------------------
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				FirAllegatiDb dbCur = new FirAllegatiDb();
				// The check reads into a fresh instance with a lock; a missing row means the
				// record was deleted meanwhile.
				if (!FirAllegatiDb.Search(ref cmd, fal.fal_id, ref dbCur, false, true))
				{
					throw new RsaException(
						RsaException.DeletedMsg,
						RsaException.DeletedErr,
						103,
						"FirAllegatiDb.cs",
						"Write"
					);
				}

				// Example: the caller loaded the row when fal_last_update was T1, another write
				// set it to T2, so T1 != T2 and the write is refused.
				if (dbCur.fal_last_update != fal.fal_last_update)
				{
					throw new RsaException(
						RsaException.ModifiedMsg,
						RsaException.ModifiedErr,
						104,
						"FirAllegatiDb.cs",
						"Write"
					);
				}
			}
			//----------------------------------------------------
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
			{
				ClientiDb cli = null;
				if (!ClientiDb.Search(ref cmd, fal.fal_cli, ref cli))
				{
					throw new RsaException(
						RsaException.ClientiMsg,
						RsaException.ClientiErr,
						110,
						"FirAllegatiDb.cs",
						"Write"
					);
				}
			}
			// The insert, update and delete branches use cmd directly, so they need a non-null
			// command.
			switch (msg)
			{
				case DbMessage.DB_INSERT:
					// On a duplicate key the id is raised and the insert retried: if ids 10 and 11
					// exist, a record sent with 10 is stored as 12 and then reloaded.
					while (true)
					{

						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref fal, "admin.firallegati", null, ExcludeFields);
							cmd.ExecuteNonQuery();
							FirAllegatiDb.Reload(ref cmd, ref fal, joined);
						}
						catch (OdbcException e)
						{
							if (DbUtils.IsDupKeyErr(e))
							{
								fal.fal_id += 1;
								continue;
							}
							throw;
						}
						break;
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref fal, "admin.firallegati", "WHERE fal_id = ?", ExcludeFields);
					// ODBC binds ? markers by position, so the id is added last to match the
					// marker in the WHERE clause.
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = fal.fal_id;
					cmd.ExecuteNonQuery();
					FirAllegatiDb.Reload(ref cmd, ref fal, joined);
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// Clears the @codice parameter that the concurrency-check search left on the
					// command.
					cmd.Parameters.Clear();
					cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.firallegati WHERE fal_id =  ?", 0, 0);
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = fal.fal_id;
					cmd.ExecuteNonQuery();
					break;
				case DbMessage.DB_BULK_INS:
					// Bulk insert falls back to an update of the same fal_id when the insert hits
					// a duplicate key, with no reload afterwards.
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref fal, "admin.firallegati", null, ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException e)
					{
						if (DbUtils.IsDupKeyErr(e))
						{
							try
							{
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref fal, "admin.firallegati", "WHERE fal_id = ?", ExcludeFields);
								cmd.Parameters.Add("@numero", OdbcType.Int).Value = fal.fal_id;
								cmd.ExecuteNonQuery();
							}
							catch (OdbcException e2)
							{
								// A duplicate key on the update too is reported with the id
								// appended, for example " (42)".
								if (DbUtils.IsDupKeyErr(e2))
								{
									throw new RsaException(
										RsaException.DuplicateMsg + string.Format(" ({0})", fal.fal_id),
										RsaException.DuplicateErr,
										132,
										"FirAllegatiDb.cs",
										"Write"
									);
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
				default:
					break;
			}
		}

		/// <summary>
		/// Overwrites fal with the stored row and throws if Search finds nothing for fal_id.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref FirAllegatiDb fal, bool joined)
		{
			if (!Search(ref cmd, fal.fal_id, ref fal, joined))
			{
				throw new RsaException(
						RsaException.DeletedMsg,
						RsaException.DeletedErr,
						184,
						"FirAllegatiDb.cs",
						"Reload"
					);
			}
		}
	}
}
