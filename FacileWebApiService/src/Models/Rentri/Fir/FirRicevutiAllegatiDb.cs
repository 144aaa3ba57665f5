/*
 * Maps one row of admin.rfiallegati, optionally joined with client name, tax code and register
 * data from admin.clienti1, and reads and writes it through a caller's OdbcCommand. Search fills
 * an instance by ral_id, Write validates and runs the requested change, and Reload refreshes the
 * instance afterwards so values set by the database, such as ral_last_update, come back to the
 * caller. Changes to an existing row are guarded by comparing ral_last_update with a locked
 * re-read of the stored row.
 */
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace FacileWebApiService.Models.Rentri.Fir
{
    public class FirRicevutiAllegatiDb
    {
		public int ral_id { get; set; }

		public int ral_codice { get; set; }

		public int ral_cli { get; set; }

		public Int16 ral_tipo { get; set; }

		public string ral_tratta { get; set; }

		public string ral_identificativo { get; set; }

		public bool ral_merci_pericolose { get; set; }

		public bool ral_presa_in_carico { get; set; }

		public string ral_cognome_nome { get; set; }

		public string ral_targa_automezzo { get; set; }

		public string ral_targa_rimorchio { get; set; }

		public DateTime? ral_data { get; set; }

		public string ral_user { get; set; }

		public DateTime? ral_created_at { get; set; }

		public DateTime? ral_last_update { get; set; }

		/// <summary>
		/// Client fields come only from the joined query and have no column in rfiallegati.
		/// </summary>
		public string cli_desc { set; get; }

		public string cli_codfis { set; get; }

		public string cli_albo_gest_amb { set; get; }

		//------------------------------------------------------------------------------------
		// Invocazione : FirRicevutiAllegatiDb ral = new FirRicevutiAllegatiDb()
		//------------------------------------------------------------------------------------
		public FirRicevutiAllegatiDb()
		{
			// this is not assignable in a class and cannot go by ref, so a local copy is passed to
			// DbUtils.Initialize.
			FirRicevutiAllegatiDb ral = this;
			DbUtils.Initialize(ref ral);
		}

		/// <summary>
		/// These names are skipped when reading the plain query and when building insert and update
		/// statements.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>() {
			"cli_desc", "cli_codfis", "cli_albo_gest_amb"
		};
		private static readonly string JoinQuery = @"
		SELECT rfiallegati.*, cli_desc, cli_codfis, cli_albo_gest_amb
		FROM admin.rfiallegati
		LEFT JOIN admin.clienti1 ON ral_cli = cli_codice";

		public static string GetJoinQuery()
		{
			return JoinQuery;
		}

		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}
		//-------------------------------------------------------------------------------------
		// Invocazione : FirRicevutiAllegatiDb.Search(ref cmd, codice, ref ral);
		//-------------------------------------------------------------------------------------
		public static bool Search(ref OdbcCommand cmd, int codice, ref FirRicevutiAllegatiDb ral, bool joined = false, bool writeLock = false)
		{
			// A null ral turns the call into an existence check that copies nothing.
			if (ral != null)
			{
				DbUtils.Initialize(ref ral);
			}

			// ral_id 0 short-circuits to true with no database access, leaving ral initialized.
			if (codice == 0)
			{
				return true;
			}

			string sql;
			OdbcDataReader reader;
			bool rc;

			// Without a command, a connection built from connection string 0 is opened and closed
			// around a recursive call on a local command.
			if (cmd == null)
			{
				using (var con = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{

					con.Open();

					var cm = new OdbcCommand()
					{
						Connection = con
					};

					rc = FirRicevutiAllegatiDb.Search(ref cm, codice, ref ral, joined, writeLock);
					con.Close();
					return rc;
				}
			}
			else
			{
				if (joined)
				{
					sql = JoinQuery + @" WHERE ral_id = ?";
				}
				else
				{
					sql = @"SELECT * FROM admin.rfiallegati WHERE ral_id = ?";
				}
				// Locking is appended only for the non-joined query; a joined search ignores
				// writeLock.
				if (writeLock && !joined)
				{
					sql += DbUtils.GetSearchLockString();
				}
				// Parameters from a previous statement on a shared command would otherwise shift
				// the positional binding.
				cmd.Parameters.Clear();
				cmd.CommandText = DbUtils.QueryAdapt(sql, 1, 0);
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
				reader = cmd.ExecuteReader();
				// Existence is read before the loop, so it holds whether or not ral is null.
				rc = reader.HasRows;

				// Every row is copied into ral in turn; with more than one match the last one
				// remains.
				while (ral != null && reader.Read())
				{
					if (joined)
					{
						DbUtils.SqlRead(ref reader, ref ral);
					}
					else
					{
						DbUtils.SqlRead(ref reader, ref ral, ExcludeFields);
					}
				}
				reader.Close();
				return rc;
			}

		}

		//------------------------------------------------------------------------------------
		// Invocazione : FirRicevutiAllegatiDb.Write(ref cmd, DB_INSERT, ref ral, ref obj)
		//------------------------------------------------------------------------------------
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref FirRicevutiAllegatiDb ral, ref dynamic obj, bool joined = false)
		{
			// Trims the fields before the concurrency comparison and the generated statements use
			// them.
			DbUtils.Trim(ref ral);
			//----------------------------------------------------
			// In caso di UPDATE, DELETE o CLEAR
			// controlla la data ultimo aggiornamento
			//----------------------------------------------------
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				FirRicevutiAllegatiDb dbCur = new FirRicevutiAllegatiDb();
				// A locked read into a separate instance; no row means it was deleted after the
				// caller loaded it.
				if (!FirRicevutiAllegatiDb.Search(ref cmd, ral.ral_id, ref dbCur, false, true))
				{
					throw new RsaException(
						RsaException.DeletedMsg,
						RsaException.DeletedErr,
						102,
						"FirRicevutiAllegatiDb.cs",
						"Write"
					);
				}

				// Example: loaded with ral_last_update T1, changed elsewhere to T2, so the values
				// differ and the write stops; both null counts as equal.
				if (dbCur.ral_last_update != ral.ral_last_update)
				{
					throw new RsaException(
						RsaException.ModifiedMsg,
						RsaException.ModifiedErr,
						103,
						"FirRicevutiAllegatiDb.cs",
						"Write"
					);
				}
			}
			//----------------------------------------------------
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
			{
				ClientiDb cli = null;
				// A false result from ClientiDb.Search for ral_cli stops insert, update and bulk
				// insert before any statement runs.
				if (!ClientiDb.Search(ref cmd, ral.ral_cli, ref cli))
				{
					throw new RsaException(
						RsaException.ClientiMsg,
						RsaException.ClientiErr,
						109,
						"FirRicevutiAllegatiDb.cs",
						"Write"
					);
				}
			}
			switch (msg)
			{
				case DbMessage.DB_INSERT:
					// Each duplicate key bumps ral_id and retries: ids 5 and 6 taken means a
					// record sent with 5 ends up as 7.
					while (true)
					{

						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ral, "admin.rfiallegati", null, ExcludeFields);
							cmd.ExecuteNonQuery();
							// Reload runs inside the try, so the object returned to the caller
							// carries the id actually stored.
							FirRicevutiAllegatiDb.Reload(ref cmd, ref ral, joined);
						}
						catch (OdbcException e)
						{
							if (DbUtils.IsDupKeyErr(e))
							{
								ral.ral_id += 1;
								continue;
							}
							throw;
						}
						break;
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ral, "admin.rfiallegati", "WHERE ral_id = ?", ExcludeFields);
					// The id binds to the WHERE marker, which comes after the marker of every
					// field the builder set, so it is added last.
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = ral.ral_id;
					cmd.ExecuteNonQuery();
					FirRicevutiAllegatiDb.Reload(ref cmd, ref ral, joined);
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// Drops the @codice parameter left on the command by the concurrency-check
					// search.
					cmd.Parameters.Clear();
					cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.rfiallegati WHERE ral_id =  ?", 0, 0);
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = ral.ral_id;
					cmd.ExecuteNonQuery();
					break;
				case DbMessage.DB_BULK_INS:
					// Acts as an upsert: a duplicate key on insert becomes an update of the row
					// with the same ral_id, and ral is not reloaded.
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ral, "admin.rfiallegati", null, ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException e)
					{
						if (DbUtils.IsDupKeyErr(e))
						{
							try
							{
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ral, "admin.rfiallegati", "WHERE ral_id = ?", ExcludeFields);
								cmd.Parameters.Add("@numero", OdbcType.Int).Value = ral.ral_id;
								cmd.ExecuteNonQuery();
							}
							catch (OdbcException e2)
							{
								// A second duplicate-key error raises the duplicate message with
								// the id appended, such as " (42)".
								if (DbUtils.IsDupKeyErr(e2))
								{
									throw new RsaException(
										RsaException.DuplicateMsg + string.Format(" ({0})", ral.ral_id),
										RsaException.DuplicateErr,
										131,
										"FirRicevutiAllegatiDb.cs",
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
		/// Refreshes fal in place from the stored row; an id with no row raises the deleted error.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref FirRicevutiAllegatiDb fal, bool joined)
		{
			if (!Search(ref cmd, fal.ral_id, ref fal, joined))
			{
				throw new RsaException(
						RsaException.DeletedMsg,
						RsaException.DeletedErr,
						183,
						"FirRicevutiAllegatiDb.cs",
						"Reload"
					);
			}
		}
	}
}
