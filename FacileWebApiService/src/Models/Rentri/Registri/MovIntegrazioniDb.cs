/*
 * Reads and writes rows of admin.movintegrazioni over ODBC. Each row is keyed by mif_id and tied
 * to a registry entry (registro, anno, codice) and, through mif_ttt, to an admin.trasp_transf row.
 * Search loads one row into an instance, either plain or joined with trasp_transf to fill ttt_name
 * and ttt_code, and opens its own connection when it is given no command. Write runs every change
 * on the caller's command: it checks the stored last-update stamp for changes to existing rows,
 * checks the referenced rows, issues the SQL and, after single inserts and updates, calls Reload
 * so the instance mirrors the stored row.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;
using System.Collections.Generic;

namespace FacileWebApiService.Models.Rentri.Registri
{
	public class MovIntegrazioniDb
	{
		public int mif_id { get; set; }

		public string mif_registro { get; set; }

		public int mif_anno { get; set; }

		public int mif_codice { get; set; }

		public string mif_numero_fir { get; set; }

		public bool mif_trasporto_transfrontaliero { get; set; }

		/// <summary>
		/// Matched against ttt_id of admin.trasp_transf by the join; on insert, update and bulk
		/// insert Write throws unless TrasportiTransfrontalieriDb.Search finds this value.
		/// </summary>
		public int mif_ttt { get; set; }

		public DateTime? mif_data_inizio_ttr { get; set; }

		public string mif_user { get; set; }

		public DateTime? mif_created_at { get; set; }

		/// <summary>
		/// Write compares this stamp with the stored one before an update, rewrite, delete or
		/// clear, so callers must send back the value they last read.
		/// </summary>
		public DateTime? mif_last_update { get; set; }

		/// <summary>
		/// Filled by the joined read from trasp_transf; left out of the plain read and of every
		/// write.
		/// </summary>
		public string ttt_name { get; set; }

		public string ttt_code { get; set; }

		public MovIntegrazioniDb()
		{
			// A class instance's this cannot be passed by ref, so a local copy of the reference
			// goes to DbUtils.Initialize; both point at the same object.
			MovIntegrazioniDb self = this;
			DbUtils.Initialize(ref self, false);
		}

		/// <summary>
		/// These columns exist only in the joined query, so the plain read and every generated
		/// INSERT or UPDATE skip them.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>() {
			"ttt_name",
			"ttt_code"
		};

		/// <summary>
		/// LEFT JOIN keeps movements whose mif_ttt has no trasp_transf match; for those rows
		/// ttt_name and ttt_code come back as SQL NULL.
		/// </summary>
		private static readonly string JoinQuery = @"
		SELECT movintegrazioni.*, ttt_name, ttt_code
		FROM admin.movintegrazioni
		LEFT JOIN admin.trasp_transf ON mif_ttt = ttt_id";

		public static string GetJoinQuery()
		{
			return MovIntegrazioniDb.JoinQuery;
		}

		/// <summary>
		/// Returns the shared list itself, so a change made by a caller also changes what Search
		/// and Write skip.
		/// </summary>
		public static List<string> GetJoinExcludeFields()
		{
			return MovIntegrazioniDb.ExcludeFields;
		}

		public static bool Search(ref OdbcCommand cmd, int codice, ref MovIntegrazioniDb mif, bool joined = false, bool writeLock = false)
		{
			// The instance is reset first, so after a miss it holds initialized defaults rather
			// than stale data.
			if (mif != null)
				DbUtils.Initialize(ref mif, false);
			// Id 0 counts as found without any query; mif keeps only the defaults set above.
			if (codice == 0)
				return true;
			string str;
			if (joined)
			{
				str = MovIntegrazioniDb.JoinQuery + " WHERE mif_id = ?";
			}
			else
			{
				str = "SELECT * FROM admin.movintegrazioni WHERE mif_id = ?";
			}
			// The lock suffix goes only on the plain query, so a joined read never locks, even
			// when writeLock is set.
			if (writeLock && !joined)
				str = str + DbUtils.GetSearchLockString();
			if (cmd == null)
			{
				// With no command, a connection is opened for this call alone and the search is
				// rerun on a new command over it; the caller's cmd stays null.
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
				{
					connection.Open();
					OdbcCommand cmd1 = new OdbcCommand()
					{
						Connection = connection
					};
					bool flag = MovIntegrazioniDb.Search(ref cmd1, codice, ref mif, joined, writeLock);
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
				// HasRows is taken before reading, so a null mif turns the call into an existence
				// test that still returns the right answer.
				bool hasRows = odbcDataReader.HasRows;
				// Every returned row is read into the same object, so if several rows matched, the
				// last one would win.
				while (mif != null && odbcDataReader.Read())
				{
					if (joined)
						DbUtils.SqlRead(ref odbcDataReader, ref mif, null, false);
					else
						DbUtils.SqlRead(ref odbcDataReader, ref mif, MovIntegrazioniDb.ExcludeFields, false);
				}
				odbcDataReader.Close();
				return hasRows;
			}
		}

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref MovIntegrazioniDb mif, ref object obj, bool joined = false)
		{
			DbUtils.Trim(ref mif);
			// For changes to an existing row, the stored row is re-read under the write lock; if
			// it is missing, Deleted is thrown.
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE) {
				MovIntegrazioniDb mra = new MovIntegrazioniDb();
				if (!MovIntegrazioniDb.Search(ref cmd, mif.mif_id, ref mra, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 96, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovIntegrazioniDb.cs", "Write");
				DateTime? mraLastUpdate = mra.mif_last_update;
				DateTime? minLastUpdate = mif.mif_last_update;
				// Throws Modified when exactly one stamp is null or when both are set and differ;
				// two nulls pass. For example, stored 10:00 against sent 09:59 throws.
				if (mraLastUpdate.HasValue == minLastUpdate.HasValue ? (mraLastUpdate.HasValue ? mraLastUpdate.GetValueOrDefault() != minLastUpdate.GetValueOrDefault() : false) : true)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr, 97, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovIntegrazioniDb.cs", "Write");
			}
			// Inserts and updates need the registry entry named by registro, anno and codice and
			// the trasp_transf row named by mif_ttt; both lookups are existence checks, and either
			// miss throws.
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS) {
				RegistroCarScaDb mra = new RegistroCarScaDb();
				if (!RegistroCarScaDb.Search(ref cmd, mif.mif_registro, mif.mif_anno, mif.mif_codice, ref mra, false, false))
					throw new RsaException(RsaException.TrasportiTransfontalieriMsg + string.Format(" ({0})", (object)mif.mif_ttt), RsaException.TrasportiTransfontalieriErr, 103, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovIntegrazioniDb.cs", "Write");
				TrasportiTransfrontalieriDb foreignRow = null;
				if (!TrasportiTransfrontalieriDb.Search(ref cmd, mif.mif_ttt, ref foreignRow, false))
					throw new RsaException(RsaException.TrasportiTransfontalieriMsg + string.Format(" ({0})", (object)mif.mif_ttt), RsaException.TrasportiTransfontalieriErr, 108, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovIntegrazioniDb.cs", "Write");
			}
			switch (msg)
			{
				case DbMessage.DB_INSERT:
					// On a duplicate key the id is bumped and the insert retried. For example, if
					// 41 and 42 are taken and 41 is sent, the row lands at 43. Any other ODBC
					// error propagates.
					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mif, "admin.movintegrazioni", null, MovIntegrazioniDb.ExcludeFields);
							cmd.ExecuteNonQuery();
							// Reload makes the caller see the row as stored, including the id that
							// finally succeeded.
							MovIntegrazioniDb.Reload(ref cmd, ref mif, joined);
							break;
						}
						catch (OdbcException ex)
						{
							if (DbUtils.IsDupKeyErr(ex))
							{
								++mif.mif_id;
								continue;
							}
							else
								throw;
						}
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mif, "admin.movintegrazioni", "WHERE mif_id = ?", MovIntegrazioniDb.ExcludeFields);
					// ODBC binds ? markers by position, so the id goes after whatever SqlCommand
					// placed on cmd, matching the trailing WHERE marker.
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = mif.mif_id;
					cmd.ExecuteNonQuery();
					MovIntegrazioniDb.Reload(ref cmd, ref mif, joined);
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// cmd still carries the parameter from the locking Search above; clearing it
					// leaves only the id for the single marker.
					cmd.Parameters.Clear();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.movintegrazioni WHERE mif_id =  ?", 0L, 0L);
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mif.mif_id;
					cmd.ExecuteNonQuery();
					break;
				default:
					// Bulk insert acts as an upsert: it inserts first and, on a duplicate key,
					// updates the row with the same mif_id. No Reload follows, and messages not
					// handled above do nothing.
					if (msg == DbMessage.DB_BULK_INS)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mif, "admin.movintegrazioni", null, MovIntegrazioniDb.ExcludeFields);
							cmd.ExecuteNonQuery();
							break;
						}
						catch (OdbcException ex)
						{
							if (DbUtils.IsDupKeyErr(ex))
							{
								try
								{
									cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mif, "admin.movintegrazioni", "WHERE mif_id = ?", MovIntegrazioniDb.ExcludeFields);
									cmd.Parameters.Add("@numero", OdbcType.Int).Value = mif.mif_id;
									cmd.ExecuteNonQuery();
									break;
								}
								catch (OdbcException ex_1)
								{
									// A duplicate key on the fallback update too becomes a
									// Duplicate error naming mif_codice.
									if (DbUtils.IsDupKeyErr(ex_1))
										throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", mif.mif_codice), RsaException.DuplicateErr, 130, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovIntegrazioniDb.cs", "Write");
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

		/// <summary>
		/// mra is refreshed from the stored row, with the joined trasp_transf columns when joined
		/// is set, or Deleted is thrown.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref MovIntegrazioniDb mra, bool joined)
		{
			// Runs on the caller's command without the lock suffix.
			if (!MovIntegrazioniDb.Search(ref cmd, mra.mif_id, ref mra, joined, false))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 182, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\Rentri\\Registri\\MovIntegrazioniDb.cs", "Reload");
		}
	}
}
