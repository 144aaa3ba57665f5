/*
 * Persists rows of admin.movriferimenti over ODBC. Each row is keyed by mri_id and links a
 * registry entry (registro, anno, codice) to the pair mri_riferimento_anno and
 * mri_riferimento_codice. Search loads one row and opens its own connection when it is given no
 * command. Write checks the last-update stamp on changes to existing rows, then inserts, updates,
 * deletes or upserts on the caller's command, reloading after single inserts and updates. Unlike
 * the other movement types here, no referenced row is looked up before writing.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;
using System.Collections.Generic;

namespace FacileWebApiService.Models.Rentri.Registri
{
	public class MovRiferimentiDb
	{
		public int mri_id { get; set; }

		public string mri_registro { get; set; }

		public int mri_anno { get; set; }

		public int mri_codice { get; set; }

		public int mri_riferimento_anno { get; set; }

		public int mri_riferimento_codice { get; set; }

		public string mri_user { get; set; }

		public DateTime? mri_created_at { get; set; }

		/// <summary>
		/// Carried back by callers so Write can refuse an update, rewrite, delete or clear when the
		/// stored stamp differs.
		/// </summary>
		public DateTime? mri_last_update { get; set; }

	    public MovRiferimentiDb()
		{
			MovRiferimentiDb self = this;
			// A local reference stands in for this, which a class cannot pass by ref, so
			// DbUtils.Initialize can fill the object.
			DbUtils.Initialize(ref self, false);
		}

		/// <summary>
		/// Left empty, so every column is both read and written and plain and joined reads fill the
		/// same fields.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>();

		/// <summary>
		/// Selects the table alone, so a joined read differs from a plain one only in never taking
		/// the lock suffix.
		/// </summary>
		private static readonly string JoinQuery = @"
		SELECT *
		FROM admin.movriferimenti";

		public static string GetJoinQuery()
		{
			return MovRiferimentiDb.JoinQuery;
		}

		public static List<string> GetJoinExcludeFields()
		{
			return MovRiferimentiDb.ExcludeFields;
		}

		public static bool Search(ref OdbcCommand cmd, int codice, ref MovRiferimentiDb mri, bool joined = false, bool writeLock = false)
		{
			if (mri != null)
				DbUtils.Initialize(ref mri, false);
			// Id 0 returns true with no query, leaving mri at its defaults.
			if (codice == 0)
				return true;
			string str;
			if (joined)
			{
				str = MovRiferimentiDb.JoinQuery + " WHERE mri_id = ?";
			}
			else
			{
				str = "SELECT * FROM admin.movriferimenti WHERE mri_id = ?";
			}
			// writeLock is honoured only on the plain query.
			if (writeLock && !joined)
				str = str + DbUtils.GetSearchLockString();
			if (cmd == null)
			{
				// With no command, a throwaway connection and command are made and the search
				// recurses; the caller's cmd remains null.
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
				{
					connection.Open();
					OdbcCommand cmd1 = new OdbcCommand()
					{
						Connection = connection
					};
					bool flag = MovRiferimentiDb.Search(ref cmd1, codice, ref mri, joined, writeLock);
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
				// Captured before reading, so the result stays right when mri is null and no row
				// is read.
				bool hasRows = odbcDataReader.HasRows;
				while (mri != null && odbcDataReader.Read())
				{
					if (joined)
						DbUtils.SqlRead(ref odbcDataReader, ref mri, null, false);
					else
						DbUtils.SqlRead(ref odbcDataReader, ref mri, MovRiferimentiDb.ExcludeFields, false);
				}
				odbcDataReader.Close();
				return hasRows;
			}
		}

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref MovRiferimentiDb mri, ref object obj, bool joined = false)
		{
			DbUtils.Trim(ref mri);
			// Existing rows are re-read under the write lock before they change; if the row is
			// missing, Deleted is thrown.
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE) {
				MovRiferimentiDb mra = new MovRiferimentiDb();
				if (!MovRiferimentiDb.Search(ref cmd, mri.mri_id, ref mra, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 89, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovRiferimentiDb.cs", "Write");
				DateTime? mraLastUpdate = mra.mri_last_update;
				DateTime? minLastUpdate = mri.mri_last_update;
				// Modified is thrown when one stamp is null and the other is not, or when both
				// differ. For example, stored 14:30 against sent 14:30 passes, and against 14:29
				// it fails.
				if (mraLastUpdate.HasValue == minLastUpdate.HasValue ? (mraLastUpdate.HasValue ? mraLastUpdate.GetValueOrDefault() != minLastUpdate.GetValueOrDefault() : false) : true)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr, 90, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovRiferimentiDb.cs", "Write");
			}
			switch (msg)
			{
				case DbMessage.DB_INSERT:
					// A duplicate key bumps mri_id and retries. For example, 3 sent with 3 and 4
					// taken ends at 5. Any other error is rethrown.
					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mri, "admin.movriferimenti", null, MovRiferimentiDb.ExcludeFields);
							cmd.ExecuteNonQuery();
							MovRiferimentiDb.Reload(ref cmd, ref mri, joined);
							break;
						}
						catch (OdbcException ex)
						{
							if (DbUtils.IsDupKeyErr(ex))
							{
								++mri.mri_id;
								continue;
							}
							else
								throw;
						}
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mri, "admin.movriferimenti", "WHERE mri_id = ?", MovRiferimentiDb.ExcludeFields);
					// Added after SqlCommand builds the statement, since ODBC binds the trailing
					// WHERE marker by position.
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = mri.mri_id;
					cmd.ExecuteNonQuery();
					MovRiferimentiDb.Reload(ref cmd, ref mri, joined);
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// Removes the leftover parameter from the locking Search before binding the
					// id.
					cmd.Parameters.Clear();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.movriferimenti WHERE mri_id =  ?", 0L, 0L);
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mri.mri_id;
					cmd.ExecuteNonQuery();
					break;
				default:
					// Bulk insert updates the row with the same mri_id on a duplicate key and does
					// not reload mri; other messages fall through untouched.
					if (msg == DbMessage.DB_BULK_INS)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mri, "admin.movriferimenti", null, MovRiferimentiDb.ExcludeFields);
							cmd.ExecuteNonQuery();
							break;
						}
						catch (OdbcException ex)
						{
							if (DbUtils.IsDupKeyErr(ex))
							{
								try
								{
									cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mri, "admin.movriferimenti", "WHERE mri_id = ?", MovRiferimentiDb.ExcludeFields);
									cmd.Parameters.Add("@numero", OdbcType.Int).Value = mri.mri_id;
									cmd.ExecuteNonQuery();
									break;
								}
								catch (OdbcException ex_1)
								{
									// A duplicate key on that update is raised as Duplicate with
									// mri_codice.
									if (DbUtils.IsDupKeyErr(ex_1))
										throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", mri.mri_codice), RsaException.DuplicateErr, 113, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovRiferimentiDb.cs", "Write");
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

		public static void Reload(ref OdbcCommand cmd, ref MovRiferimentiDb mra, bool joined)
		{
			// Always reads the plain query whatever joined says; for this table both queries
			// return the same columns.
			if (!MovRiferimentiDb.Search(ref cmd, mra.mri_id, ref mra, false, false))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 165, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovRiferimentiDb.cs", "Reload");
		}
	}
}
