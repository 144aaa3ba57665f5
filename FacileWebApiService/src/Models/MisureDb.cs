/*
 * Reads, checks and writes rows of admin.misure through ODBC, with each MisureDb instance holding
 * one row's columns. Search loads a row and Check only tests existence, and each opens its own
 * connection when no command is passed. Write validates with a locked Search and a comparison of
 * mis_last_update before inserting, updating or deleting. After an insert or update it calls
 * Reload, so the instance holds the row as stored. Deletion is refused while admin.artanag,
 * admin.fatrow2, admin.movimen2 or admin.storico1 refer to the code.
 */
using System;
using FacileWebApiService.Helpers;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Web.UI.WebControls;


namespace FacileWebApiService.Models
{
	public class MisureDb
	{
		public int mis_codice { get; set; }
		public string mis_desc { get; set; }
		public string mis_abbr { get; set; }
		public double mis_coef_mol { get; set; }
		public string mis_cod_gesa { get; set; }
		public int mis_ripcolli { get; set; }
		public string mis_user { get; set; }
		/// <summary>
		/// Used by Write to detect a row changed since it was loaded.
		/// </summary>
		public DateTime? mis_last_update { get; set; }

		// constructor
		public MisureDb()
		{
			// A local is needed because this cannot be passed by ref in a class.
			MisureDb mis = this;
			DbUtils.Initialize(ref mis);
		}

		// metodi
		public static string GetTableDescription()
		{
			return "Misure";
		}

		/// <summary>
		/// Returns whether the code exists and fills mis only when mis is not null; code 0 counts
		/// as found without a query.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int codice, ref MisureDb mis, bool writeLock = false)
		{
			// se assente azzera la struttura
			if (mis != null)
			{
				DbUtils.Initialize(ref mis);
			}

			if (codice == 0)
			{
				return true;
			}
			else if (cmd == null)
			{
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();

					OdbcCommand command = new OdbcCommand
					{
						Connection = connection
					};

					bool found = Search(ref command, codice, ref mis, writeLock);

					connection.Close();
					return found;
				}
			}
			else
			{
				string sql = "SELECT * FROM admin.misure WHERE mis_codice = ?";
				if (writeLock)
				{
					sql += DbUtils.GetSearchLockString();
				}

				cmd.CommandText = DbUtils.QueryAdapt(sql, 1);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

				OdbcDataReader rdr = cmd.ExecuteReader();
				bool found = rdr.HasRows;
				// If several rows matched, the last one read remains in mis.
				while (mis != null && rdr.Read())
				{
					DbUtils.SqlRead(ref rdr, ref mis);
				}
				rdr.Close();
				return found;
			}
		}

		/// <summary>
		/// Reports only existence: it selects just the key, with the lock clause chosen by type,
		/// and loads no data. Code 0 counts as found, and a null cmd gets a connection of its own.
		/// </summary>
		public static bool Check(ref OdbcCommand cmd, int codice, LockType type)
		{
			// verifica condizioni iniziali
			if (codice == 0)
			{
				return true;
			}
			else if (cmd == null)
			{
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					connection.Open();

					OdbcCommand command = new OdbcCommand
					{
						Connection = connection
					};

					bool found = Check(ref command, codice, type);

					connection.Close();
					return found;
				}
			}
			else
			{
				string sql = "SELECT mis_codice FROM admin.misure WHERE mis_codice = ?" + DbUtils.GetLockString(type);
				cmd.CommandText = DbUtils.QueryAdapt(sql, 1);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

				OdbcDataReader rdr = cmd.ExecuteReader();
				bool found = rdr.HasRows;
				// The reader is closed before returning so the caller can reuse the command.
				rdr.Close();
				return found;
			}
		}

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref MisureDb mis, ref object obj, bool joined = false)
		{
			// trim campo
			DbUtils.Trim(ref mis);

			// verifica esistenza
			if ((msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_DELETE) || (msg == DbMessage.DB_CLEAR) || (msg == DbMessage.DB_REWRITE))
			{
				MisureDb db = new MisureDb();
				// The stored row is re-read with a lock. A missing row throws the deleted error
				// and a different mis_last_update throws the modified error.
				if (!Search(ref cmd, mis.mis_codice, ref db, true))
				{
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				}
				else if (db.mis_last_update != mis.mis_last_update)
				{
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
				}
			}

			// test campi obbligatori
			if ((msg == DbMessage.DB_INSERT) || (msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_BULK_INS))
			{
				// Only insert, update and bulk insert require a non-blank description.
				if (string.IsNullOrWhiteSpace(mis.mis_desc)) throw new RsaException(RsaException.CampoObbligatorioMsg + string.Format(" ({0}) : desc", mis.mis_codice), RsaException.CampoObbligatorioErr);
			}

			// update dei dati
			switch (msg)
			{
				// Bulk insert acts as an upsert: on a duplicate key it updates the same code, and
				// a duplicate on that update becomes a duplicate error.
				case DbMessage.DB_BULK_INS:
					// aggiorna record
					try
					{
						// prepara comando
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mis, "admin.misure");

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
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mis, "admin.misure", "WHERE mis_codice = ?");
								// The key value fills the trailing WHERE placeholder after the SET
								// parameters, since ODBC binds by position.
								cmd.Parameters.Add("@numero", OdbcType.Int).Value = mis.mis_codice;

								// esegue comando
								cmd.ExecuteNonQuery();
							}
							catch (OdbcException e)
							{
								// duplicare chiave primaria
								if (DbUtils.IsDupKeyErr(e))
								{
									throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", mis.mis_codice), RsaException.DuplicateErr);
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

				// Each duplicate key raises the code by one and retries, e.g. 3 taken becomes 4;
				// the loop ends only on success or a non-duplicate error.
				case DbMessage.DB_INSERT:
					// aggiorna record
					do
					{
						try
						{
							// prepara comando
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mis, "admin.misure");

							// esegue comando
							cmd.ExecuteNonQuery();

							// legge valore in tabella
							Reload(ref cmd, ref mis);

							// ok
							break;
						}
						catch (OdbcException ex)
						{
							// duplicare chiave primaria 
							if (DbUtils.IsDupKeyErr(ex))
							{
								mis.mis_codice += 1;
							}
							else
							{
								throw;
							}
						}
					} while (true);
					break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					// prepara comando
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mis, "admin.misure", "WHERE mis_codice = ?");
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = mis.mis_codice;

					// esegue comando
					cmd.ExecuteNonQuery();

					// legge valore in tabella
					Reload(ref cmd, ref mis);
					break;

				// Both artanag columns, document rows, movements and history are each counted, and
				// any count above zero throws the cancel error before the delete.
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// prima verifica se sono in uso nella mol
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artanag WHERE ana_mis_mol = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mis.mis_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}

					// prima verifica se sono in uso nella giacenza
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artanag WHERE ana_mis = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mis.mis_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}

					// prima verifica se sono in uso nei documenti
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatrow2 WHERE rig_mis = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mis.mis_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}

					// prima verifica se sono in uso nel magazzino
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.movimen2 WHERE mov_mis = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mis.mis_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}

					// prima verifica se sono in uso nello storico
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.storico1 WHERE mov_mis = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mis.mis_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
					{
						throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
					}

					// cancella record
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.misure WHERE mis_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mis.mis_codice;
					cmd.ExecuteNonQuery();

					// ok
					break;

				default:
					break;
			}
		}

		/// <summary>
		/// mis.mis_codice is read before Search resets mis, so the query still uses the original
		/// code, and a missing row throws the deleted error. With code 0, Search returns true
		/// without reading, leaving mis as Initialize left it.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref MisureDb mis)
		{
			if (!MisureDb.Search(ref cmd, mis.mis_codice, ref mis))
			{
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
			}
		}
	}
}
