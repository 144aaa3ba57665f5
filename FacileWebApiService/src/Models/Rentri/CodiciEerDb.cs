/*
 * Does the same work as the rejection-cause mapper, but for admin.codici_eer rows keyed by eer_id.
 * Search fetches a row on a given command or on its own short-lived connection. Write checks the
 * request and runs the SQL on the caller's command, then reloads after inserts and updates. It
 * also compares eer_last_update under a lock before updating or deleting. Unlike that mapper,
 * fields here are only trimmed, not upper-cased, and delete refusals do not name the referencing
 * table.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using System.Net.Http;
using RestSharp;
using System.Security.Policy;

namespace FacileWebApiService.Models.Rentri
{
	public class CodiciEerDb
	{
		public int eer_id { get; set; }

		public string eer_code { get; set; }

		public string eer_name { get; set; }

		public bool eer_pericoloso { get; set; }

		public string eer_user { get; set; }

		public DateTime? eer_created_at { get; set; }

		/// <summary>
		/// Compared in Write against the locked copy; any difference means another writer changed
		/// the row, and the write is rejected.
		/// </summary>
		public DateTime? eer_last_update { get; set; }

		public CodiciEerDb()
        {
			// A class instance's this is read-only, so it is copied to a local in order to pass it
			// by ref.
			CodiciEerDb eer = this;
			DbUtils.Initialize(ref eer, false);
        }

		public static bool Search(ref OdbcCommand cmd, int codice, ref CodiciEerDb eer, bool writeLock = false)
		{
			if (eer != null) DbUtils.Initialize(ref eer, false);
			// Passing 0 returns true with eer freshly initialized and no query run.
			if (codice == 0) return true;

			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();

					OdbcCommand newCmd = new OdbcCommand();
					newCmd.Connection = conn;
					// The recursive call takes the else branch, because newCmd is not null.
					bool bRet = Search(ref newCmd, codice, ref eer, writeLock);

					conn.Close();
					return bRet;
				}
			}
			else
			{
				string sqlQuery = "SELECT * FROM admin.codici_eer WHERE eer_id = ?";

				// Appended only when Write asks for a locked read of the row it is about to
				// modify.
				if (writeLock) sqlQuery += DbUtils.GetSearchLockString();

				cmd.CommandText = DbUtils.QueryAdapt(sqlQuery, 1);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

				OdbcDataReader odbcReader = cmd.ExecuteReader();

				bool bHasRow = odbcReader.HasRows;

				// Copying stops when eer is null, but the return value still reports whether a row
				// exists.
				while (eer != null && odbcReader.Read())
					DbUtils.SqlRead(ref odbcReader, ref eer);

				odbcReader.Close();
				return bHasRow;
			}
		}


		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref CodiciEerDb eer, ref object obj, bool joined = false)
		{
			// Only trimming is applied, so eer_code and eer_name keep the case the caller sent.
			DbUtils.Trim(ref eer);
			//-----------------------------------------------------
			// Controllo che il record sia presente in tabella
			//-----------------------------------------------------
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				CodiciEerDb eerLock = new CodiciEerDb();

				if (!CodiciEerDb.Search(ref cmd, eer.eer_id, ref eerLock, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				// For example, loaded at one time and changed by someone else later: the
				// timestamps differ, and the write fails with the modified error.
				if (eerLock.eer_last_update != eer.eer_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}
			//-----------------------------------------------------
			// Controllo sui campi obbligatori
			//-----------------------------------------------------
			if ((msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS))
			{
				if (string.IsNullOrWhiteSpace(eer.eer_code))
					throw new RsaException(RsaException.CampoObbligatorioMsg, RsaException.CampoObbligatorioErr);

				if (string.IsNullOrWhiteSpace(eer.eer_name))
					throw new RsaException(RsaException.CampoObbligatorioMsg + string.Format(" ({0}) : desc", eer.eer_id), RsaException.CampoObbligatorioErr);
			}

			switch (msg)
			{
				case DbMessage.DB_BULK_INS:
					try
					{
						// A duplicate key on the bulk INSERT turns into an UPDATE by eer_id. A
						// duplicate key raised by that UPDATE becomes the duplicate error.
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref eer, "admin.codici_eer");
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException exc)
                    {
						// EXIT IN CASO DI ERRORE DIVERSO DA KEY DUPLICATA
                        if (!DbUtils.IsDupKeyErr(exc))
							throw;

						// ESCE IN CASO DI ERRORE DURANTE L'UPDATE
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref eer, "admin.codici_eer",
								"WHERE eer_id = ?");
							// Added after SqlCommand built the statement, so it binds the last ?
							// marker, the one in the WHERE clause, by position.
							cmd.Parameters.Add("@numero", OdbcType.Int).Value = eer.eer_id;
							cmd.ExecuteNonQuery();
						}
						catch (OdbcException exc2)
						{
							if (DbUtils.IsDupKeyErr(exc2))
								throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", eer.eer_id), RsaException.DuplicateErr);
							else
								throw;
						}
					}
					break;
				case DbMessage.DB_INSERT:
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref eer, "admin.codici_eer");
						cmd.ExecuteNonQuery();
						//----------------------------------------------------------
						//EXIT
						//----------------------------------------------------------
						CodiciEerDb.Reload(ref cmd, ref eer);
					}
					catch (OdbcException exc)
					{
						if (DbUtils.IsDupKeyErr(exc))
							throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", eer.eer_id), RsaException.DuplicateErr);
						else
							throw;
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					// UPDATE and REWRITE share this path, and both rely on the concurrency check
					// done above.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref eer, "admin.codici_eer",
						"WHERE eer_id = ?");
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = eer.eer_id;
					cmd.ExecuteNonQuery();
					//----------------------------------------------------------
					//EXIT
					//----------------------------------------------------------
					CodiciEerDb.Reload(ref cmd, ref eer);
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// Definizione Tabelle da controllare in eliminazione
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fircartaceo WHERE fir_eer = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@cod1", OdbcType.Int).Value = eer.eer_id;
					// Any reference from admin.fircartaceo or admin.regcarsca blocks the delete
					// with the same generic cancel error.
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					// Definizione Tabelle da controllare in eliminazione
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.regcarsca WHERE rcs_eer = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@cod1", OdbcType.Int).Value = eer.eer_id;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

					// Runs only when both reference counts are zero.
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.codici_eer WHERE eer_id = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = eer.eer_id;
					cmd.ExecuteNonQuery();

					break;
			}
		}

		//------------------------------------
		// RELOAD
		//------------------------------------
		public static void Reload(ref OdbcCommand cmd, ref CodiciEerDb stf)
		{
			// A missing row raises the deleted error, while eer_id 0 returns with eer reset.
			if (!CodiciEerDb.Search(ref cmd, stf.eer_id, ref stf))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
		}
	}
}
