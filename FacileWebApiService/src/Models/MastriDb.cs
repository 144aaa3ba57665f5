/*
 * Reads, validates and writes rows of admin.mastri through ODBC, with each MastriDb instance
 * holding one row's columns. Search loads one row by code and opens its own connection when no
 * command is given. Write calls Search with a lock to check that the row still exists and that its
 * mas_last_update is unchanged. It then dispatches on the DbMessage: inserts retry with the next
 * code on a duplicate key, bulk inserts fall back to an update, and deletes run only when no
 * related table refers to the code. Callers pass one OdbcCommand, and each step overwrites its
 * text and parameters.
 */
using System;
using FacileWebApiService.Helpers;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Web.UI.WebControls;


namespace FacileWebApiService.Models
{
	public class MastriDb
	{
		/// <summary>
		/// Key matched by every query here; Write's INSERT path may raise it until a free code is
		/// found.
		/// </summary>
		public int mas_codice { get; set; }
		public string mas_desc { get; set; }
		public double mas_dare_per_unused { get; set; }
		public double mas_avere_per_unused { get; set; }
		public double mas_saldo_per_unused { get; set; }
		public double mas_dare_ann_unused { get; set; }
		public double mas_avere_ann_unused { get; set; }
		public double mas_saldo_ann_unused { get; set; }
		public double mas_saldo_piu_0 { get; set; }
		public double mas_saldo_piu_1 { get; set; }
		public double mas_saldo_men_0 { get; set; }
		public double mas_saldo_men_1 { get; set; }
		public int mas_moved_0 { get; set; }
		public int mas_moved_1 { get; set; }
		public int mas_moved_2 { get; set; }
		public int mas_moved_3 { get; set; }
		public int mas_esenteiva { get; set; }
		public string mas_user { get; set; }
		/// <summary>
		/// Write compares this against the stored row's value, and a mismatch throws the modified
		/// error.
		/// </summary>
		public DateTime? mas_last_update { get; set; }

		// constructor
		public MastriDb()
		{
			// In a class, this cannot be passed by ref, so a local holding the same reference is
			// passed to Initialize.
			MastriDb mas = this;
			DbUtils.Initialize(ref mas);
		}

		// metodi
		public static string GetTableDescription()
		{
			// Fixed label for the table, independent of any instance.
			return "Mastri";
		}

		/// <summary>
		/// Returns whether a row with the code exists, and copies its columns into mas only when
		/// mas is not null. writeLock appends the clause from GetSearchLockString to the query.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int codice, ref MastriDb mas, bool writeLock = false)
		{
			// se assente azzera la struttura
			if (mas != null)
			{
				DbUtils.Initialize(ref mas);
			}

			// Code 0 is reported as found without any query, leaving mas as Initialize left it.
			if (codice == 0)
			{
				return true;
			}
			else if (cmd == null)
			{
				// With no command, a connection is opened just for this lookup and the method
				// calls itself with a command bound to it; the using block disposes the connection
				// even if the query throws.
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();

					OdbcCommand command = new OdbcCommand
					{
						Connection = connection
					};

					bool found = Search(ref command, codice, ref mas, writeLock);

					connection.Close();
					return found;
				}
			}
			else
			{
				string sql = "SELECT * FROM admin.mastri WHERE mas_codice = ?";
				if (writeLock)
				{
					sql += DbUtils.GetSearchLockString();
				}

				cmd.CommandText = DbUtils.QueryAdapt(sql, 1);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

				OdbcDataReader rdr = cmd.ExecuteReader();
				// HasRows is taken before reading, so the result does not depend on mas being
				// given; if several rows matched, each Read overwrites mas and the last one
				// remains.
				bool found = rdr.HasRows;
				while (mas != null && rdr.Read())
				{
					DbUtils.SqlRead(ref rdr, ref mas);
				}
				// Closing the reader lets the shared command run its next statement on the same
				// connection.
				rdr.Close();
				return found;
			}
		}

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref MastriDb mas, ref object obj, bool joined = false)
		{
			// trim campo
			DbUtils.Trim(ref mas);

			// verifica esistenza
			if ((msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_DELETE) || (msg == DbMessage.DB_CLEAR) || (msg == DbMessage.DB_REWRITE))
			{
				// Update, delete, clear and rewrite first re-read the stored row with a lock. A
				// missing row throws the deleted error, and a different mas_last_update throws the
				// modified error, so a record changed since it was loaded is not overwritten.
				MastriDb db = new MastriDb();
				if (!Search(ref cmd, mas.mas_codice, ref db, true))
				{
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				}
				else if (db.mas_last_update != mas.mas_last_update)
				{
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
				}
			}

			// test campi obbligatori
			if ((msg == DbMessage.DB_INSERT) || (msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_BULK_INS))
			{
				// Only insert, update and bulk insert require a non-blank description; rewrite,
				// delete and clear skip this check.
				if (string.IsNullOrWhiteSpace(mas.mas_desc)) throw new RsaException(RsaException.CampoObbligatorioMsg + string.Format(" ({0}) : desc", mas.mas_codice), RsaException.CampoObbligatorioErr);
			}

			// update dei dati
			switch (msg)
			{
				// Bulk insert acts as an upsert: it tries INSERT and, on a duplicate key, runs
				// UPDATE for the same code; any other ODBC error is rethrown unchanged.
				case DbMessage.DB_BULK_INS:
					// aggiorna record
					try
					{
						// prepara comando
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mas, "admin.mastri");

						// esegue comando
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException ex)
					{
						// duplicare chiave primaria
						if (DbUtils.IsDupKeyErr(ex))
						{
							try
							{
								// prepara comando
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mas, "admin.mastri", "WHERE mas_codice = ?");
								// The WHERE placeholder is the last "?" in the text, so its value
								// is appended after the parameters SqlCommand prepared; ODBC binds
								// by position, not by name.
								cmd.Parameters.Add("@numero", OdbcType.Int).Value = mas.mas_codice;

								// esegue comando
								cmd.ExecuteNonQuery();
							}
							catch (OdbcException e)
							{
								// duplicare chiave primaria
								if (DbUtils.IsDupKeyErr(e))
								{
									// A duplicate key raised by the update itself becomes a
									// duplicate error carrying the code.
									throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", mas.mas_codice), RsaException.DuplicateErr);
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

				// INSERT retries with the code raised by one after each duplicate key. For
				// example, code 5 with 5 and 6 taken is stored as 7, and mas keeps the new code
				// for the caller. The loop ends only on success or on a non-duplicate error.
				case DbMessage.DB_INSERT:
					// aggiorna record
					do
					{
						try
						{
							// prepara comando
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mas, "admin.mastri");

							// esegue comando
							cmd.ExecuteNonQuery();

							// ok
							break;
						}
						catch (OdbcException ex)
						{
							// duplicare chiave primaria 
							if (DbUtils.IsDupKeyErr(ex))
							{
								mas.mas_codice += 1;
							}
							else
							{
								throw;
							}
						}
					} while (true);
					break;

				// Rewrite shares the update path, with the key filling the WHERE placeholder after
				// the SET parameters.
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					// prepara comando
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mas, "admin.mastri", "WHERE mas_codice = ?");
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = mas.mas_codice;

					// esegue comando
					cmd.ExecuteNonQuery();
					break;

				// Deletion is refused with the cancel error if the code appears in admin.conti,
				// admin.sotcon, admin.caucont1, admin.pnotaro2 or admin.artanag; every count is
				// checked before anything is deleted.
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// prima verifica se sono presenti dei conti
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.conti WHERE con_mas = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mas.mas_codice;
					// ExecuteScalar returns object, and Convert.ToInt64 accepts whichever integer
					// type the driver returns for COUNT(*).
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}

					// prima verifica se sono presenti dei sottoconti
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.sotcon WHERE sot_mas = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mas.mas_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}

					// prima verifica se sono in uso nella causali contabilli
					cmd.CommandText = DbUtils.QueryAdapt(
@"
						SELECT COUNT(*) FROM admin.caucont1 
						WHERE cac_mas_00 = ? 
						OR cac_mas_01 = ? 
						OR cac_mas_02 = ? 
						OR cac_mas_03 = ? 
						OR cac_mas_04 = ? 
						OR cac_mas_05 = ? 
						OR cac_mas_06 = ? 
						OR cac_mas_07 = ? 
						OR cac_mas_08 = ? 
						OR cac_mas_09 = ? 
						OR cac_mas_10 = ? 
						OR cac_mas_11 = ? 
						OR cac_mas_12 = ? 
						OR cac_mas_13 = ? 
						OR cac_mas_14 = ? 
						OR cac_mas_15 = ? 
						OR cac_mas_16 = ? 
						OR cac_mas_17 = ? 
						OR cac_mas_18 = ? 
						OR cac_mas_19 = ?");
					// The statement has twenty placeholders, one per cac_mas column, so the same
					// code is added twenty times in that order; the parameter names play no part
					// in binding.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice00", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice01", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice02", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice03", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice04", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice05", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice06", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice07", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice08", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice09", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice10", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice11", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice12", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice13", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice14", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice15", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice16", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice17", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice18", OdbcType.Int).Value = mas.mas_codice;
					cmd.Parameters.Add("@codice19", OdbcType.Int).Value = mas.mas_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}

					// prima verifica se sono in uso nella righe pn per totalizzatori
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.pnotaro2 WHERE row_mas = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mas.mas_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}

					//controllo se sono in uso negli articoli
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artanag WHERE ana_mas = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mas.mas_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}

					// cancella totali del mastro
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.totconti WHERE tco_mas = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mas.mas_codice;
					cmd.ExecuteNonQuery();

					// cancella mastro
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.mastri WHERE mas_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mas.mas_codice;
					cmd.ExecuteNonQuery();

					// ok
					break;

				// Any other message has no database effect here beyond the trim and checks above.
				default:
					break;
			}
		}
	}
}
