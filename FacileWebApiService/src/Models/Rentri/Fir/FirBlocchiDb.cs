/*
 * Maps rows of admin.firblocchi, keyed by the string blo_blocco, to objects and back through ODBC.
 * Search reads a row into an instance, opening its own connection when the caller passes no
 * command. Write first rereads the stored row under a lock and compares blo_last_update for
 * update, delete, clear and rewrite, then runs the insert, update or delete on the caller's
 * command. Reload refreshes the instance through Search after inserts and updates.
 */
using System;
using System.Data.Odbc;
using System.Collections.Generic;

using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;

namespace FacileWebApiService.Models.Rentri.Fir
{
	public class FirBlocchiDb
	{
		// Variabili private per join
		private static readonly List<string> ExcludeFields = new();

		/// <summary>
		/// The joined form selects only firblocchi's own columns, and Search appends the WHERE
		/// clause to it.
		/// </summary>
		private static readonly string JoinQuery = @"
		SELECT firblocchi.*
		FROM admin.firblocchi";


		public string blo_blocco { get; set; }
		public string blo_descrizione { get; set; }
		public bool blo_disattivato { get; set; }
		public string blo_identificativo_soggetto { get; set; }
		public string blo_denominazione_soggetto { get; set; }
		public string blo_codice_fiscale_utente { get; set; }

		public DateTime? blo_data_creazione { get; set; }
		public int blo_numero_fir_vidimati { get; set; }
		public DateTime? blo_data_ultimo_utilizzo { get; set; }
		public string blo_num_iscrizione_sito { get; set; }
		public string blo_indirizzo { get; set; }
		public string blo_civico { get; set; }
		public string blo_comune_id { get; set; }

		public string blo_user { get; set; }
		public DateTime? blo_created_at { get; set; }
		public DateTime? blo_last_update { get; set; }

		public FirBlocchiDb()
		{
			// The reference is copied into a local because DbUtils.Initialize takes a ref argument
			// and this cannot be passed by ref.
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
		public static bool Search(ref OdbcCommand cmd, string codice, ref FirBlocchiDb blo, bool joined = false, bool writeLock = false)
		{
			bool result;

			// The object is reset before the key check. A blank key therefore returns true with no
			// query run, and a missing row leaves blo initialized rather than holding old values.
			if (blo != null)
				DbUtils.Initialize(ref blo);

			// Verifica Parametri
			if (String.IsNullOrWhiteSpace(codice))
				return true;

			// With no command given, a connection is opened just for this lookup and closed again;
			// the caller's cmd stays null.
			if (cmd == null)
			{
				// Allocazione cmd, connessione, comando db, scrittura e rilascio
				using (var dbConn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					dbConn.Open();
					var localCmd = new OdbcCommand { Connection = dbConn };
					// The recursive call takes the cmd != null branch below on the short-lived
					// connection.
					result = Search(ref localCmd, codice, ref blo, joined, writeLock);
					dbConn.Close();
				}
				return result;
			}

			string query;
			if (joined)
				query = JoinQuery + " WHERE blo_blocco = ?";
			else
				query = "SELECT * FROM admin.firblocchi WHERE blo_blocco = ?";
			// The lock suffix goes only on the plain query, so a joined search never asks for it.
			if (writeLock && !joined)
				query += DbUtils.GetSearchLockString();

			// Ricerca record
			cmd.Parameters.Clear();
			cmd.CommandText = DbUtils.QueryAdapt(query, 1);
			// The key is trimmed before binding, so " B01 " and "B01" find the same row.
			cmd.Parameters.Add("@codice", OdbcType.Char).Value = codice.Trim();
			OdbcDataReader dbRead = cmd.ExecuteReader();
			// HasRows is taken before reading, so the result reports existence even when blo is
			// null and nothing is read.
			result = dbRead.HasRows;
			// If more than one row matched, each read overwrites blo and the last one wins.
			while (blo != null && dbRead.Read())
			{
				if (joined)
					DbUtils.SqlRead(ref dbRead, ref blo);
				else
					DbUtils.SqlRead(ref dbRead, ref blo, ExcludeFields);
			}
			dbRead.Close();

			return result;
		}

		/***************************************************************
		 * Write - Controlli e chiamata istruzioni sql
		 ***************************************************************/
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref FirBlocchiDb blo, ref object obj, bool joined = false)
		{
			// Values are trimmed first, so the key used by the checks below matches what Search
			// binds.
			DbUtils.Trim(ref blo);

			// Controlli di ultimo aggiornamento
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				// The stored row is read with a write lock into a separate object, and its
				// blo_last_update must equal the caller's. For example, the caller loaded the row,
				// then another writer saved it: the stored value differs and ModifiedErr is thrown
				// instead of overwriting.
				var control = new FirBlocchiDb();
				if (!Search(ref cmd, blo.blo_blocco, ref control, false, true))
					throw new RsaException(RsaException.DeletedMsg,
										   RsaException.DeletedErr);
				if (control.blo_last_update != blo.blo_last_update)
					throw new RsaException(RsaException.ModifiedMsg,
										   RsaException.ModifiedErr);
			}

			switch (msg)
			{
				// An insert that fails only on a duplicate key is retried as an update of that
				// key, and any other error propagates. No reload follows, so blo keeps the values
				// sent.
				case DbMessage.DB_BULK_INS:
					// INSERT, se la chiave esiste già fa un update
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref blo, "admin.firblocchi", exclude: ExcludeFields);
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
																 ref blo,
																 "admin.firblocchi",
																 "WHERE blo_blocco = ?",
																 exclude: ExcludeFields);
							// ODBC binds ? placeholders by position, so the key is added after the
							// parameters built by SqlCommand to match the trailing WHERE.
							cmd.Parameters.Add("@numero", OdbcType.Char).Value = blo.blo_blocco;
							cmd.ExecuteNonQuery();
						}
						catch (OdbcException e)
						{
							// A duplicate-key error on the retry becomes a DuplicateErr that names
							// the key.
							if (DbUtils.IsDupKeyErr(e))
								throw new RsaException(RsaException.DuplicateMsg + " (" + blo.blo_blocco + ")",
													   RsaException.DuplicateErr);
							throw;
						}
					}
					break;

				case DbMessage.DB_INSERT:
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd,
															 DbMessage.DB_INSERT,
															 ref blo,
															 "admin.firblocchi",
															 exclude: ExcludeFields);
						cmd.ExecuteNonQuery();
						// The stored row is read back, so blo reflects what the database holds.
						Reload(ref cmd, ref blo, joined);
					}
					catch (OdbcException e)
					{
						if (DbUtils.IsDupKeyErr(e))
							throw new RsaException(RsaException.DuplicateMsg + " (" + blo.blo_blocco + ")",
												   RsaException.DuplicateErr);
						throw;
					}
					break;

				case DbMessage.DB_UPDATE:
				// REWRITE shares the UPDATE statement and differs only in that the check above
				// applies to both.
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd,
														 DbMessage.DB_UPDATE,
														 ref blo,
														 "admin.firblocchi",
														 "WHERE blo_blocco = ?",
														 exclude: ExcludeFields);
					cmd.Parameters.Add("@numero", OdbcType.Char).Value = blo.blo_blocco;
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref blo, joined);
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// Parameters left from the lock check are cleared before the single key is
					// bound.
					cmd.Parameters.Clear();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.firblocchi " +
															 "WHERE blo_blocco = ?", 0);
					cmd.Parameters.Add("@codice", OdbcType.Char).Value = blo.blo_blocco;
					cmd.ExecuteNonQuery();
					break;
			}
		}

		/***************************************************************
		 * Reload - Ricarica record
		 ***************************************************************/
		public static void Reload(ref OdbcCommand cmd, ref FirBlocchiDb blo, bool joined)
		{
			// Search gets blo_blocco by value before it initializes blo, so resetting blo does not
			// affect the lookup.
			if (!Search(ref cmd, blo.blo_blocco, ref blo, joined))
				throw new RsaException(RsaException.DeletedMsg,
										   RsaException.DeletedErr);
		}
	}
}
