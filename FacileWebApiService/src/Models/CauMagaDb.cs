/*
 * Maps rows of the admin.caumaga1 table to objects and reads, validates, writes and deletes them
 * through ODBC commands. Search loads one row by code, optionally joined to admin.depositi for
 * dep_desc, and opens its own connection when no command is passed. Write validates the record
 * and, for update, delete, clear and rewrite, re-reads the stored row with a lock to compare
 * cau_last_update before changing anything. It then inserts, bulk-upserts, updates or deletes, and
 * calls Reload so the caller's object matches the stored row. Every statement reuses the caller's
 * command, so its connection is shared across the calls.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// One row of admin.caumaga1. The numbered _0/_1/_2 fields are stored columns; dep_desc exists
	/// only in the joined query.
	/// </summary>
	public class CauMagaDb
	{
		public int cau_codice { get; set; }
		public int cau_dep { get; set; }
		public string cau_desc { get; set; }
		public int cau_relaz_0 { get; set; }
		public int cau_relaz_1 { get; set; }
		public int cau_relaz_2 { get; set; }
		public int cau_tipo_0 { get; set; }
		public int cau_tipo_1 { get; set; }
		public int cau_mov { get; set; }
		public int cau_esistenza_0 { get; set; }
		public int cau_esistenza_1 { get; set; }
		public int cau_esistenza_2 { get; set; }
		public int cau_qimpegnata_0 { get; set; }
		public int cau_qimpegnata_1 { get; set; }
		public int cau_qimpegnata_2 { get; set; }
		public int cau_vimpegnato_0 { get; set; }
		public int cau_vimpegnato_1 { get; set; }
		public int cau_vimpegnato_2 { get; set; }
		public int cau_lavorazione_0 { get; set; }
		public int cau_lavorazione_1 { get; set; }
		public int cau_lavorazione_2 { get; set; }
		public int cau_qacquistata_0 { get; set; }
		public int cau_qacquistata_1 { get; set; }
		public int cau_qacquistata_2 { get; set; }
		public int cau_vacquistato_0 { get; set; }
		public int cau_vacquistato_1 { get; set; }
		public int cau_vacquistato_2 { get; set; }
		public int cau_cali_0 { get; set; }
		public int cau_cali_1 { get; set; }
		public int cau_cali_2 { get; set; }
		public int cau_qvenduta_0 { get; set; }
		public int cau_qvenduta_1 { get; set; }
		public int cau_qvenduta_2 { get; set; }
		public int cau_vvenduto_0 { get; set; }
		public int cau_vvenduto_1 { get; set; }
		public int cau_vvenduto_2 { get; set; }
		public int cau_car_cli_0 { get; set; }
		public int cau_car_cli_1 { get; set; }
		public int cau_car_cli_2 { get; set; }
		public int cau_qresa_cli_0 { get; set; }
		public int cau_qresa_cli_1 { get; set; }
		public int cau_qresa_cli_2 { get; set; }
		public int cau_vreso_cli_0 { get; set; }
		public int cau_vreso_cli_1 { get; set; }
		public int cau_vreso_cli_2 { get; set; }
		public int cau_car_for_0 { get; set; }
		public int cau_car_for_1 { get; set; }
		public int cau_car_for_2 { get; set; }
		public int cau_qresa_for_0 { get; set; }
		public int cau_qresa_for_1 { get; set; }
		public int cau_qresa_for_2 { get; set; }
		public int cau_vreso_for_0 { get; set; }
		public int cau_vreso_for_1 { get; set; }
		public int cau_vreso_for_2 { get; set; }
		public int cau_scar_cli_0 { get; set; }
		public int cau_scar_cli_1 { get; set; }
		public int cau_scar_cli_2 { get; set; }
		public int cau_qrimanenza_0 { get; set; }
		public int cau_qrimanenza_1 { get; set; }
		public int cau_qrimanenza_2 { get; set; }
		public int cau_vrimanenza_0 { get; set; }
		public int cau_vrimanenza_1 { get; set; }
		public int cau_vrimanenza_2 { get; set; }
		public int cau_scar_for_0 { get; set; }
		public int cau_scar_for_1 { get; set; }
		public int cau_scar_for_2 { get; set; }
		public int cau_qvenduta_p_0 { get; set; }
		public int cau_qvenduta_p_1 { get; set; }
		public int cau_qvenduta_p_2 { get; set; }
		public bool cau_datainv { get; set; }
		public bool cau_mov_interno { get; set; }
		public short cau_ccosto { get; set; }
		public short cau_commessa { get; set; }
		public short cau_dettaglio { get; set; }
		public short cau_gest_seriali { get; set; }
		/// <summary>
		/// Write compares this value with the locked stored row before any update, delete, clear or
		/// rewrite, and throws the modified error when they differ.
		/// </summary>
		public DateTime? cau_last_update { get; set; }
		public string cau_user { get; set; }
		public bool cau_in_transito { get; set; }
		/// <summary>
		/// Write recomputes both flags from the _0 purchase and sale fields on every call, so
		/// values set by callers are overwritten.
		/// </summary>
		public short cau_acq_flag { get; set; }
		public short cau_ven_flag { get; set; }
		public bool cau_esc_web { get; set; }

		/// <summary>
		/// Filled only by the joined query and kept out of INSERT and UPDATE statements through
		/// ExcludeFields.
		/// </summary>
		public string dep_desc { get; set; }

		public CauMagaDb()
		{
			// Initialize takes its argument by ref, and `this` cannot be passed by ref in a class,
			// so it goes through a local.
			CauMagaDb self = this;
			DbUtils.Initialize(ref self);
		}

		/// <summary>
		/// Columns that are not in admin.caumaga1; non-joined reads and all writes skip them.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string> { "dep_desc" };

		/// <summary>
		/// The LEFT JOIN still returns a causale whose cau_dep matches no deposit.
		/// </summary>
		private static readonly string JoinQuery = @"
		SELECT caumaga1.*, dep_desc 
		FROM admin.caumaga1 
		LEFT JOIN admin.depositi ON (cau_dep = dep_codice)";

		public static string GetJoinQuery()
		{
			return CauMagaDb.JoinQuery;
		}

		public static List<string> GetJoinExcludeFields()
		{
			return CauMagaDb.ExcludeFields;
		}


		public static string GetTableDescription()
		{
			return "Causali Magazzino";
		}

		/// <summary>
		/// Returns whether a row with this code exists. The target is reset first, and a null
		/// target turns the call into an existence check that reads no row.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int codice, ref CauMagaDb cau, bool joined = false, bool writeLock = false)
		{
			if (cau != null)
			{
				DbUtils.Initialize(ref cau);
			}

			// Code 0 counts as found without any query, so Search(ref cmd, 0, ref cau) returns
			// true with cau just reset.
			if (codice == 0)
			{
				return true;
			}

			// file table 
			string query;
			// With no command, a new connection is opened and the search recurses with a command
			// bound to it; the using block closes the connection even when the search throws.
			if (cmd == null)
			{
				bool state;
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
				{
					conn.Open();

					OdbcCommand cmdNew = new OdbcCommand() { Connection = conn };
					state = Search(ref cmdNew, codice, ref cau, joined, writeLock);

					conn.Close();
				}

				return state;
			}
			else
			{
				// normal search
				if (!joined)
				{
					query = "SELECT * FROM admin.caumaga1 WHERE cau_codice = ?";
				}
				else
				{
					query = CauMagaDb.JoinQuery + " WHERE cau_codice = ?";
				}

				// modify for write lock
				if (writeLock && !joined)
				{
					query += DbUtils.GetSearchLockString();
				}

				// adapt to provider
				cmd.CommandText = DbUtils.QueryAdapt(query, 1);

				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
				OdbcDataReader reader = cmd.ExecuteReader();
				// HasRows is read before the loop, so the result stays correct when cau is null
				// and no row is read.
				bool hasRows = reader.HasRows;
				// Each row read overwrites cau, so if several rows came back the last one would
				// win.
				while (cau != null && reader.Read())
				{
					if (joined)
					{
						// The joined query has a dep_desc column, so nothing is excluded; the
						// plain query lacks it, so it is skipped.
						DbUtils.SqlRead(ref reader, ref cau, null, false);
					}
					else
					{
						DbUtils.SqlRead(ref reader, ref cau, CauMagaDb.ExcludeFields, false);
					}
				}
				reader.Close();

				return hasRows;
			}
		}

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref CauMagaDb cau, ref object obj, bool joined = false)
		{
			// trim strings
			DbUtils.Trim(ref cau);

			// set acquisto/vendita flags
			cau.cau_acq_flag = 0;
			cau.cau_ven_flag = 0;
			if (cau.cau_vacquistato_0 == 0 && cau.cau_qacquistata_0 == 0)
			{
				cau.cau_acq_flag = 1;
			}
			if (cau.cau_vvenduto_0 == 0 && cau.cau_qvenduta_0 == 0)
			{
				cau.cau_ven_flag = 1;
			}

			// write lock and modify check
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				CauMagaDb cau_lock = new CauMagaDb();
				// Re-reads the stored row into a fresh object with a write lock. A missing row
				// means it was deleted; a different cau_last_update means another writer changed
				// it.
				if (!Search(ref cmd, cau.cau_codice, ref cau_lock, false, true))
				{
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				}
				if (cau_lock.cau_last_update != cau.cau_last_update)
				{
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
				}
			}

			// other control
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{
				// descrizione obbligatoria
				if (string.IsNullOrWhiteSpace(cau.cau_desc))
				{
					throw new RsaException(RsaException.CampoObbligatorioMsg + string.Format(" ({0}) : desc", cau.cau_codice), RsaException.CampoObbligatorioErr);
				}

				// check deposito esistente
				DepositiDb dep = null;
				// A null target makes this an existence check on the deposit code.
				if (!DepositiDb.Search(ref cmd, cau.cau_dep, ref dep))
				{
					throw new RsaException(RsaException.DepositoMsg + string.Format(" ({0})", cau.cau_codice), RsaException.DepositoErr);
				}

				// check valore movimento diverso da se stessa e causale esistente
				if (cau.cau_mov != 0 && cau.cau_mov != cau.cau_codice)
				{
					CauMagaDb cau_mov = null;
					if (!CauMagaDb.Search(ref cmd, cau.cau_mov, ref cau_mov))
					{
						throw new RsaException(RsaException.CaumagaMsg + string.Format(" ({0})", cau.cau_codice), RsaException.CaumagaErr);
					}
				}
			}

			// command text insert or update
			switch (msg)
			{
				// Bulk mode tries an insert and, on a duplicate key, updates the existing row with
				// the same code; a duplicate key on that update becomes the duplicate error. No
				// reload follows.
				case DbMessage.DB_BULK_INS:
					{
						// bulk mode special case
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref cau, "admin.caumaga1", null, CauMagaDb.ExcludeFields);
							// execute command
							cmd.ExecuteNonQuery();
						}
						catch (OdbcException e)
						{
							// bulk tables dup key : update when exists
							if (DbUtils.IsDupKeyErr(e))
							{
								try
								{
									cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cau, "admin.caumaga1", "WHERE cau_codice = ?", CauMagaDb.ExcludeFields);
									// Added after SqlCommand has built the statement, so this
									// positional ODBC parameter binds to the trailing WHERE
									// placeholder.
									cmd.Parameters.Add("@numero", OdbcType.Int).Value = cau.cau_codice;
									cmd.ExecuteNonQuery();
								}
								catch (OdbcException ex)
								{
									if (DbUtils.IsDupKeyErr(ex))
									{
										throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", cau.cau_codice), RsaException.DuplicateErr);
									}
									else
									{
										throw;
									}
								}
							}
							else
							{
								throw;
							}
						}
					}
					break;
				case DbMessage.DB_INSERT:
					// On a duplicate key the code is raised by one and the insert retried. For
					// example, with 5 and 6 taken, a request for 5 is stored as 7, and because cau
					// is passed by ref the caller sees 7. Any other error ends the loop.
					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref cau, "admin.caumaga1", null, CauMagaDb.ExcludeFields);
							// execute command
							cmd.ExecuteNonQuery();
							// reload
							CauMagaDb.Reload(ref cmd, ref cau, joined);
							break;
						}
						catch (OdbcException e)
						{
							// on duplicate key try the next code
							if (DbUtils.IsDupKeyErr(e))
							{
								cau.cau_codice++;
							}
							else
							{
								throw;
							}
						}
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					// Update and rewrite run the same statement; rewrite differs only in having
					// passed the lock and modify check above.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cau, "admin.caumaga1", "WHERE cau_codice = ?", CauMagaDb.ExcludeFields);
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = cau.cau_codice;
					// execute command
					cmd.ExecuteNonQuery();
					// reload
					CauMagaDb.Reload(ref cmd, ref cau, joined);
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// check fatture
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatture2 WHERE fat_mag = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = cau.cau_codice;
					// Convert.ToInt64 accepts the count whether the provider returns it as a
					// 32-bit or a 64-bit integer.
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}
					// check movimen
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.movimen2 WHERE mov_cau = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = cau.cau_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}
					// check scontri
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.scontri1 WHERE sco_cau = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = cau.cau_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}
					// check clienti
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.clienti1 WHERE cli_cau = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = cau.cau_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}
					// check testate
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.testate1 WHERE tes_cau = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = cau.cau_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}
					// check valore movimento
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.caumaga1 WHERE cau_mov = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = cau.cau_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}
					// check storico
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.storico1 WHERE mov_cau = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = cau.cau_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}
					// delete main table
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.caumaga1 WHERE cau_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = cau.cau_codice;
					// execute command
					cmd.ExecuteNonQuery();
					break;
				// Other messages do nothing here beyond the flag update and any checks above.
				default:
					break;
			}
		}

		/// <summary>
		/// Re-reads the row by its current code into the same object, and throws the deleted error
		/// if the row is gone.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref CauMagaDb cau, bool joined)
		{
			if (!CauMagaDb.Search(ref cmd, cau.cau_codice, ref cau, joined))
			{
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
			}
		}

	}
}
