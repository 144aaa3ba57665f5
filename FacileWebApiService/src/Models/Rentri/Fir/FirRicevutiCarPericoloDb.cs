/*
 * Maps admin.rficarpericolo rows, keyed by the integer rcp_id and linked to admin.caratter through
 * rcp_cap, to objects through ODBC. Search loads one row, optionally with cap_name and cap_code
 * from a left join, and opens its own connection when no command is passed. Write checks
 * rcp_last_update under a lock for update, delete, clear and rewrite. For insert, update and bulk
 * insert it requires rcp_cap to find a CaratteristicheDb row, then runs the SQL on the caller's
 * command. Reload refreshes the object through Search after inserts and updates.
 */
using System;
using System.Data.Odbc;
using System.Collections.Generic;

using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;

namespace FacileWebApiService.Models.Rentri.Fir
{
	public class FirRicevutiCarPericoloDb
	{
		// Variabili private per join
		private static readonly List<string> ExcludeFields = new() { "cap_name", "cap_code" };

		/// <summary>
		/// The LEFT JOIN keeps rows whose rcp_cap matches no caratter entry, and their cap fields
		/// then come back empty.
		/// </summary>
		private static readonly string JoinQuery = @"
		SELECT rficarpericolo.*, cap_name, cap_code
		FROM admin.rficarpericolo
		LEFT JOIN admin.caratter ON rcp_cap = cap_id";

		public int rcp_id { get; set; }
		public int rcp_codice { get; set; }
		public int rcp_cap { get; set; }

		public string rcp_user { get; set; }
		public DateTime? rcp_created_at { get; set; }
		public DateTime? rcp_last_update { get; set; }

		/// <summary>
		/// Filled only by joined searches.
		/// </summary>
		public string cap_name { get; set; }
		public string cap_code { get; set; }

		public FirRicevutiCarPericoloDb()
		{
			var self = this;
			DbUtils.Initialize(ref self);
		}

		public static string GetJoinQuery()
		{
			return JoinQuery;
		}

		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}

		/***************************************************************
		 * Search - Cerca riga tramite chiave
		 ***************************************************************/
		public static bool Search(ref OdbcCommand cmd, int codice, ref FirRicevutiCarPericoloDb rcp, bool joined = false, bool writeLock = false)
		{
			bool result;

			// The reset happens before the key check, so a zero id returns true with rcp
			// initialized and no query run.
			if (rcp != null)
				DbUtils.Initialize(ref rcp);

			// Verifica Parametri
			if (codice == default)
				return true;

			if (cmd == null)
			{
				// Allocazione cmd, connessione, comando db, scrittura e rilascio
				using (var dbConn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					dbConn.Open();
					var localCmd = new OdbcCommand { Connection = dbConn };
					result = Search(ref localCmd, codice, ref rcp, joined, writeLock);
					dbConn.Close();
				}
				return result;
			}

			string query;
			if (joined)
				query = JoinQuery + " WHERE rcp_id = ?";
			else
				query = "SELECT * FROM admin.rficarpericolo WHERE rcp_id = ?";
			// The lock suffix is added only to the plain query and never to the joined one.
			if (writeLock && !joined)
				query += DbUtils.GetSearchLockString();

			// Ricerca record
			cmd.Parameters.Clear();
			cmd.CommandText = DbUtils.QueryAdapt(query, 1);
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
			OdbcDataReader dbRead = cmd.ExecuteReader();
			// Existence is taken from HasRows, so a null rcp still gets a correct true or false
			// answer.
			result = dbRead.HasRows;
			while (rcp != null && dbRead.Read())
			{
				if (joined)
					DbUtils.SqlRead(ref dbRead, ref rcp);
				else
					DbUtils.SqlRead(ref dbRead, ref rcp, ExcludeFields);
			}
			dbRead.Close();

			return result;
		}

		/***************************************************************
		 * Write - Controlli e chiamata istruzioni sql
		 ***************************************************************/
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref FirRicevutiCarPericoloDb rcp, ref object obj, bool joined = false)
		{
			DbUtils.Trim(ref rcp);

			// Controlli di ultimo aggiornamento
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				var control = new FirRicevutiCarPericoloDb();
				// The row is read with a write lock. If it has vanished since loading, DeletedErr
				// is thrown. If rcp_last_update has changed, ModifiedErr follows.
				if (!Search(ref cmd, rcp.rcp_id, ref control, false, true))
					throw new RsaException(RsaException.DeletedMsg,
										   RsaException.DeletedErr);
				if (control.rcp_last_update != rcp.rcp_last_update)
					throw new RsaException(RsaException.ModifiedMsg,
										   RsaException.ModifiedErr);
			}

			// REWRITE, DELETE and CLEAR skip this check, so only inserts and updates must point at
			// an existing characteristic.
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
			{
				// car is passed as a null reference, and only the yes/no answer on rcp_cap is
				// used.
				CaratteristicheDb car = null;
				if (!CaratteristicheDb.Search(ref cmd, rcp.rcp_cap, ref car))
					throw new RsaException(RsaException.CaratteristichePericoloMsg,
										   RsaException.CaratteristichePericoloErr);
			}

			switch (msg)
			{
				// A duplicate-key failure turns the insert into an update of rcp_id, while other
				// errors propagate. No reload follows.
				case DbMessage.DB_BULK_INS:
					// INSERT, se la chiave esiste già fa un update
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd,
															 DbMessage.DB_INSERT,
															 ref rcp,
															 "admin.rficarpericolo",
															 exclude: ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException ex)
					{
						if (!DbUtils.IsDupKeyErr(ex))
							throw;
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd,
																 DbMessage.DB_UPDATE,
																 ref rcp,
																 "admin.rficarpericolo",
																 "WHERE rcp_id = ?",
																 ExcludeFields);
							cmd.Parameters.Add("@numero", OdbcType.Int).Value = rcp.rcp_id;
							cmd.ExecuteNonQuery();
						}
						catch (OdbcException e)
						{
							// The message names rcp_codice, not the rcp_id used in the WHERE.
							if (DbUtils.IsDupKeyErr(e))
								throw new RsaException(RsaException.DuplicateMsg + $" ({rcp.rcp_codice})",
													   RsaException.DuplicateErr);
							throw;
						}
					}
					break;

				case DbMessage.DB_INSERT:
					// Each duplicate key bumps the id and retries. If rcp_id 7 is taken, the row
					// is tried as 8, then 9, until one insert succeeds, and rcp ends up holding
					// the id actually stored. Any other error leaves the loop.
					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd,
																 DbMessage.DB_INSERT,
																 ref rcp,
																 "admin.rficarpericolo",
																 exclude: ExcludeFields);
							cmd.ExecuteNonQuery();
							Reload(ref cmd, ref rcp, joined);
							break;
						}
						catch (OdbcException e)
						{
							if (DbUtils.IsDupKeyErr(e))
								rcp.rcp_id++;
							else
								throw;
						}
					}
					break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd,
														 DbMessage.DB_UPDATE,
														 ref rcp,
														 "admin.rficarpericolo",
														 "WHERE rcp_id = ?",
														 ExcludeFields);
					// The id is added after SqlCommand's parameters because ODBC binds ? by
					// position and the WHERE placeholder comes last.
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = rcp.rcp_id;
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref rcp, joined);
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// Parameters left from the lock check are cleared before the id is bound.
					cmd.Parameters.Clear();
					cmd.CommandText =
						DbUtils.QueryAdapt("DELETE FROM admin.rficarpericolo " +
											   "WHERE rcp_id =  ?", 0);
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = rcp.rcp_id;
					cmd.ExecuteNonQuery();
					break;
			}
		}

		/***************************************************************
		 * Reload - Ricarica record
		 ***************************************************************/
		public static void Reload(ref OdbcCommand cmd, ref FirRicevutiCarPericoloDb fcp, bool joined)
		{
			// The id is read before Search initializes fcp, so the reset does not change which row
			// is reloaded.
			if (!Search(ref cmd, fcp.rcp_id, ref fcp, joined))
				throw new RsaException(RsaException.DeletedMsg,
									   RsaException.DeletedErr);
		}
	}
}
