/*
 * Reads and writes rows of admin.respingimenti through ODBC. Search loads one row by crs_id,
 * either on the caller's command or on a connection it opens for itself. Write validates the
 * request and runs the insert, update or delete on the caller's command. After inserts and updates
 * it calls Reload, which goes back through Search. Before an update or delete it re-reads the row
 * with a lock and compares crs_last_update, so a row changed or removed since it was loaded is
 * refused.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models.Rentri
{
	public class CausaliRespingimentiDb
	{
		public int crs_id { get; set; }

		public string crs_code { get; set; }

		public string crs_name { get; set; }

		public string crs_user { get; set; }
		public DateTime? crs_created_at { get; set; }
		/// <summary>
		/// Concurrency token: Write rejects an update or delete when the stored value differs from
		/// this one, so it must be kept exactly as loaded.
		/// </summary>
		public DateTime? crs_last_update { get; set; }

		public CausaliRespingimentiDb()
        {
			// this cannot be passed by ref inside a class, so a local reference to the same object
			// is handed to Initialize instead.
			CausaliRespingimentiDb crs = this;
			DbUtils.Initialize(ref crs, false);
        }

		public static bool Search(ref OdbcCommand cmd, int codice, ref CausaliRespingimentiDb crs, bool writeLock = false)
		{
			if (crs != null) DbUtils.Initialize(ref crs, false);
			// An id of 0 skips the query and reports success, leaving crs in its just-initialized
			// state; for that reason Reload on crs_id 0 does not throw.
			if (codice == 0) return true;

			// With no command, a connection is opened just for this lookup, and the method calls
			// itself with a command bound to it.
			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();

					OdbcCommand newCmd = new OdbcCommand();
					newCmd.Connection = conn;
					bool bRet = Search(ref newCmd, codice, ref crs, writeLock);

					conn.Close();
					return bRet;
				}
			}
			else
			{
				string sqlQuery = "SELECT * FROM admin.respingimenti WHERE crs_id = ?";
				if (writeLock) sqlQuery += DbUtils.GetSearchLockString();
				cmd.CommandText = DbUtils.QueryAdapt(sqlQuery, 1);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

				OdbcDataReader odbcReader = cmd.ExecuteReader();

				// HasRows is read first, so the result is true whenever a row exists, even when
				// crs is null and nothing is copied.
				bool bHasRow = odbcReader.HasRows;

				while (crs != null && odbcReader.Read())
					DbUtils.SqlRead(ref odbcReader, ref crs);

				odbcReader.Close();
				return bHasRow;
			}
		}

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref CausaliRespingimentiDb crs, ref object obj, bool joined = false)
		{
			// Values are trimmed and upper-cased before any check, so the required-field tests and
			// the SQL both see the normalised fields.
			DbUtils.Trim(ref crs);
			DbUtils.ToUpper(ref crs);
			//-----------------------------------------------------
			// Controllo che il record sia presente in tabella
			//-----------------------------------------------------
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				CausaliRespingimentiDb crsLock = new CausaliRespingimentiDb();

				// The locked read fills a separate object, so crs keeps the caller's
				// crs_last_update for the comparison below.
				if (!CausaliRespingimentiDb.Search(ref cmd, crs.crs_id, ref crsLock, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				if (crsLock.crs_last_update != crs.crs_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}
			//-----------------------------------------------------
			// Controllo sui campi obbligatori
			//-----------------------------------------------------
			if ((msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS))
			{
				if (string.IsNullOrWhiteSpace(crs.crs_code))
					throw new RsaException(RsaException.CampoObbligatorioMsg, RsaException.CampoObbligatorioErr);

				if (string.IsNullOrWhiteSpace(crs.crs_name))
					throw new RsaException(RsaException.CampoObbligatorioMsg + " (" + crs.crs_code + ") : desc", RsaException.CampoObbligatorioErr);
			}

			switch (msg)
			{
				case DbMessage.DB_BULK_INS:
					try
					{
						// A bulk insert tries an INSERT first. Only a duplicate-key error falls
						// through to an UPDATE of the same crs_id, and neither path calls Reload.
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref crs, "admin.respingimenti");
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
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref crs, "admin.respingimenti",
								"WHERE crs_id = ?");
							// ODBC binds ? markers by position, so this parameter, added last,
							// binds the final marker in the WHERE clause.
							cmd.Parameters.Add("@numero", OdbcType.Int).Value = crs.crs_id;
							cmd.ExecuteNonQuery();
						}
						catch (OdbcException exc2)
						{
							if (DbUtils.IsDupKeyErr(exc2))
								throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", crs.crs_id), RsaException.DuplicateErr);
							else
								throw;
						}
					}
					break;
				case DbMessage.DB_INSERT:
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref crs, "admin.respingimenti");
						cmd.ExecuteNonQuery();
						//----------------------------------------------------------
						//EXIT
						//----------------------------------------------------------
						CausaliRespingimentiDb.Reload(ref cmd, ref crs);
					}
					catch (OdbcException exc)
					{
						if (DbUtils.IsDupKeyErr(exc))
							throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", crs.crs_id), RsaException.DuplicateErr);
						else
							throw;
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					// REWRITE runs the same UPDATE but skipped the required-field checks above.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref crs, "admin.respingimenti",
						"WHERE crs_id = ?");
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = crs.crs_id;
					cmd.ExecuteNonQuery();
					//----------------------------------------------------------
					//EXIT
					//----------------------------------------------------------
					CausaliRespingimentiDb.Reload(ref cmd, ref crs);
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// Definizione Tabelle da controllare in eliminazione
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fircartaceo WHERE fir_crs = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@cod1", OdbcType.Int).Value = crs.crs_id;
					// Deletion is refused while any row in admin.fircartaceo still points to this
					// id, and the table name is put in the message.
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg + " (FIRCARTACEO) ", RsaException.CancelErr);

					// Definizione Tabelle da controllare in eliminazione
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.regcarsca WHERE rcs_crs = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@cod1", OdbcType.Int).Value = crs.crs_id;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg + " (REGCARSCA) ", RsaException.CancelErr);

					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.respingimenti WHERE crs_id = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = crs.crs_id;
					cmd.ExecuteNonQuery();

					break;
			}
		}

		//------------------------------------
		// RELOAD
		//------------------------------------
		public static void Reload(ref OdbcCommand cmd, ref CausaliRespingimentiDb crs)
		{
			// Search re-initialises crs first, so a vanished row throws the deleted error instead
			// of leaving stale values behind.
			if (!CausaliRespingimentiDb.Search(ref cmd, crs.crs_id, ref crs))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
		}
	}
}
