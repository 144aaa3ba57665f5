/*
 * Stores and loads rows of admin.movintermediari over ODBC. Each row is keyed by min_id and ties a
 * registry entry (registro, anno, codice) to a client code held in min_cli. Search reads one row,
 * either plain or joined with admin.clienti1 to fill cli_desc, cli_codfis and cli_albo_gest_amb,
 * and opens its own connection when it has no command. Write guards changes to existing rows with
 * a last-update comparison and needs the client to exist for inserts and updates. It then runs the
 * SQL on the caller's command and reloads the instance after single inserts and updates.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;
using System.Collections.Generic;

namespace FacileWebApiService.Models.Rentri.Registri
{
	public class MovIntermediariDb
	{
		public int min_id { get; set; }

		public string min_registro { get; set; }

		public int min_anno { get; set; }

		public int min_codice { get; set; }

		/// <summary>
		/// Matched against cli_codice of admin.clienti1 by the join; Write throws the Clienti error
		/// when ClientiDb.Search does not find it.
		/// </summary>
		public int min_cli { get; set; }

		public string min_user { get; set; }

		public DateTime? min_created_at { get; set; }

		/// <summary>
		/// This stamp must equal the stored one, or both must be null, for an update, rewrite,
		/// delete or clear to go ahead.
		/// </summary>
		public DateTime? min_last_update { get; set; }

		public string cli_desc { get; set; }

		public string cli_codfis { get; set; }

		public string cli_albo_gest_amb { get; set; }

	    public MovIntermediariDb()
		{
			// this cannot be passed by ref in a class, so a local reference to the same object is
			// handed to DbUtils.Initialize.
			MovIntermediariDb self = this;
			DbUtils.Initialize(ref self, false);
		}

		/// <summary>
		/// These client columns come only from the join, so the plain read and all generated INSERT
		/// and UPDATE statements leave them out.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>() {
			"cli_desc",
			"cli_codfis",
			"cli_albo_gest_amb"
		};

		/// <summary>
		/// LEFT JOIN still returns movements whose min_cli matches no client, with the cli_ columns
		/// as SQL NULL.
		/// </summary>
		private static readonly string JoinQuery = @"
		SELECT movintermediari.*, cli_desc, cli_codfis, cli_albo_gest_amb
		FROM admin.movintermediari
		LEFT JOIN admin.clienti1 ON min_cli = cli_codice";

		public static string GetJoinQuery()
		{
			return MovIntermediariDb.JoinQuery;
		}

		/// <summary>
		/// Hands out the live list; editing it alters every later Search and Write.
		/// </summary>
		public static List<string> GetJoinExcludeFields()
		{
			return MovIntermediariDb.ExcludeFields;
		}

		public static bool Search(ref OdbcCommand cmd, int codice, ref MovIntermediariDb mra, bool joined = false, bool writeLock = false)
		{
			if (mra != null)
				DbUtils.Initialize(ref mra, false);
			// A zero id returns true without querying, leaving mra at its initialized defaults.
			if (codice == 0)
				return true;
			string str;
			if (joined)
			{
				str = MovIntermediariDb.JoinQuery + " WHERE min_id = ?";
			}
			else
			{
				str = "SELECT * FROM admin.movintermediari WHERE min_id = ?";
			}
			// Locking applies only to the plain read; joined reads ignore writeLock.
			if (writeLock && !joined)
				str = str + DbUtils.GetSearchLockString();
			if (cmd == null)
			{
				// Without a command, a private connection is opened and the search is repeated on
				// a fresh command; the caller's cmd is left null.
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
				{
					connection.Open();
					OdbcCommand cmd1 = new OdbcCommand()
					{
						Connection = connection
					};
					bool flag = MovIntermediariDb.Search(ref cmd1, codice, ref mra, joined, writeLock);
					connection.Close();
					return flag;
				}
			}
			else
			{
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt(str, 1L, 0L);
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
				OdbcDataReader odbcDataReader = cmd.ExecuteReader();
				// Read before the loop, so a null mra still gets a correct found or not-found
				// answer.
				bool hasRows = odbcDataReader.HasRows;
				while (mra != null && odbcDataReader.Read())
				{
					if (joined)
						DbUtils.SqlRead(ref odbcDataReader, ref mra, null, false);
					else
						DbUtils.SqlRead(ref odbcDataReader, ref mra, MovIntermediariDb.ExcludeFields, false);
				}
				odbcDataReader.Close();
				return hasRows;
			}
		}

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref MovIntermediariDb min, ref object obj, bool joined = false)
		{
			DbUtils.Trim(ref min);
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE) {
				MovIntermediariDb mra = new MovIntermediariDb();
				// The stored row is fetched under the write lock; if it is absent, Deleted is
				// thrown.
				if (!MovIntermediariDb.Search(ref cmd, min.min_id, ref mra, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 91, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovIntermediariDb.cs", "Write");
				DateTime? mraLastUpdate = mra.min_last_update;
				DateTime? minLastUpdate = min.min_last_update;
				// Exactly one null stamp, or two set stamps that differ, raises Modified. For
				// example, null sent against a stored 08:15 fails, while equal stamps pass.
				if (mraLastUpdate.HasValue == minLastUpdate.HasValue ? (mraLastUpdate.HasValue ? mraLastUpdate.GetValueOrDefault() != minLastUpdate.GetValueOrDefault() : false) : true)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr, 92, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovIntermediariDb.cs", "Write");
			}
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS) {
				ClientiDb foreignRow = null;
				// Only the client's existence matters here, so no row object is filled.
				if (!ClientiDb.Search(ref cmd, min.min_cli, ref foreignRow, false, true))
					throw new RsaException(RsaException.ClientiMsg, RsaException.ClientiErr, 98, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovIntermediariDb.cs", "Write");
			}
			switch (msg)
			{
				case DbMessage.DB_INSERT:
					// Each duplicate-key failure adds one to min_id and retries. For example, if
					// ids 7 and 8 exist and 7 is sent, the insert ends at 9. Other ODBC errors
					// rethrow.
					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref min, "admin.movintermediari", null, MovIntermediariDb.ExcludeFields);
							cmd.ExecuteNonQuery();
							MovIntermediariDb.Reload(ref cmd, ref min, joined);
							break;
						}
						catch (OdbcException ex)
						{
							if (DbUtils.IsDupKeyErr(ex))
							{
								++min.min_id;
								continue;
							}
							else
								throw;
						}
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref min, "admin.movintermediari", "WHERE min_id = ?", MovIntermediariDb.ExcludeFields);
					// The id is appended last because ODBC matches ? markers by position, and the
					// WHERE marker follows the column markers.
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = min.min_id;
					cmd.ExecuteNonQuery();
					MovIntermediariDb.Reload(ref cmd, ref min, joined);
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// Drops the parameter left by the locking Search so the DELETE binds only the
					// id.
					cmd.Parameters.Clear();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.movintermediari WHERE min_id =  ?", 0L, 0L);
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = min.min_id;
					cmd.ExecuteNonQuery();
					break;
				default:
					// Bulk insert falls back to updating the row with the same min_id on a
					// duplicate key and does not reload min; other messages do nothing.
					if (msg == DbMessage.DB_BULK_INS)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref min, "admin.movintermediari", null, MovIntermediariDb.ExcludeFields);
							cmd.ExecuteNonQuery();
							break;
						}
						catch (OdbcException ex)
						{
							if (DbUtils.IsDupKeyErr(ex))
							{
								try
								{
									cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref min, "admin.movintermediari", "WHERE min_id = ?", MovIntermediariDb.ExcludeFields);
									cmd.Parameters.Add("@numero", OdbcType.Int).Value = min.min_id;
									cmd.ExecuteNonQuery();
									break;
								}
								catch (OdbcException ex_1)
								{
									// A second duplicate key, on the update, is reported as
									// Duplicate with min_codice.
									if (DbUtils.IsDupKeyErr(ex_1))
										throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", min.min_codice), RsaException.DuplicateErr, 120, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovIntermediariDb.cs", "Write");
									else
										throw;
								}
							}
							else
								throw;
						}
					}
					break;
			}
		}

		public static void Reload(ref OdbcCommand cmd, ref MovIntermediariDb min, bool joined)
		{
			// Reloads joined or plain as asked, with no lock; if the row is gone, it throws
			// Deleted.
			if (!MovIntermediariDb.Search(ref cmd, min.min_id, ref min, joined, false))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 172, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovIntermediariDb.cs", "Reload");
		}
	}
}
