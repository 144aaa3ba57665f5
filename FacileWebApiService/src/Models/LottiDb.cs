/*
 * Maps rows of admin.lotti1, keyed by lot_codice plus lot_lotto, onto this class and reads, checks
 * and writes them over ODBC. Each entry point takes an OdbcCommand that may be null; when it is
 * null, the method opens its own connection and calls itself with a fresh command on it. Write
 * re-reads the stored row under a lock and compares lot_last_update before it changes anything. It
 * then dispatches on DbMessage to insert, insert-or-update, update or guarded delete. All SQL uses
 * positional '?' placeholders, so the order in which parameters are added must match the query.
 */
using Serilog;
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;
using System.Web;

namespace FacileWebApiService.Models
{
	public class LottiDb
	{
		public string lot_codice { set; get; }
		public string lot_lotto { set; get; }
		public string lot_sscc_unused { set; get; }
		public DateTime? lot_scadenza { set; get; }
		public DateTime? lot_start { set; get; }
		public DateTime? lot_stop { set; get; }
		public int lot_numero { set; get; }
		public string lot_user { set; get; }
		/// <summary>
		/// Used by Write as a concurrency stamp: the caller's value must equal the stored one
		/// before an update, rewrite, delete or clear goes ahead.
		/// </summary>
		public DateTime? lot_last_update { set; get; }
		public DateTime? lot_produzione { set; get; }

		// costruttore =============================================================================
		public LottiDb()
		{
			// In a class, this cannot be passed by ref, so it is copied to a local first.
			LottiDb lot = this;
			DbUtils.Initialize(ref lot);
		}

		// tabella =================================================================================

		public static string GetTableDescription()
		{
			return "Lotti";
		}

		// search ==================================================================================

		public static bool Search(ref OdbcCommand cmd, string codice, string lotto, 
								  ref LottiDb lot, bool writeLock = false)
		{
			// Initialize runs before the query, so when no row matches, lot is left in its
			// initialized state and keeps no earlier values.
			if (lot is not null)
				DbUtils.Initialize(ref lot);

			// se ho cmd nel parametro non apro la connessione
			if (cmd is null)
			{
				// The private connection is disposed by using; the caller's cmd stays null because
				// only the local cmd1 is passed on.
				using (OdbcConnection conn = new(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand cmd1 = new() { Connection = conn };
					bool res1 = Search(ref cmd1, codice, lotto, ref lot, writeLock);
					conn.Close();
					return res1;
				}
			}

			// --- query principale 
			string filter = "SELECT * FROM admin.lotti1 WHERE lot_codice = ?" +
															 " AND lot_lotto = ?";
			// Write sets writeLock when it re-reads a row, which adds DbUtils' search lock clause
			// to the SELECT.
			if (writeLock)
				filter += DbUtils.GetSearchLockString();
			// The command may be reused from earlier calls, and leftover parameters would shift
			// the positional placeholders.
			cmd.Parameters.Clear();
			cmd.CommandText = DbUtils.QueryAdapt(filter);
			// A null key is sent as DBNull; compared with '=', SQL NULL matches no row, so Search
			// returns false.
			cmd.Parameters.Add("@cod", OdbcType.VarChar).Value = (object)codice ?? DBNull.Value;
			cmd.Parameters.Add("@lot", OdbcType.VarChar).Value = (object)lotto ?? DBNull.Value;

			// esecuzione query e test se ci sono risultati
			OdbcDataReader rdr = cmd.ExecuteReader();
			// The result is taken from HasRows before reading, so with lot null Search is only an
			// existence test.
			bool res = rdr.HasRows;

			// leggo il record
			while (lot is not null && rdr.Read())
				DbUtils.SqlRead(ref rdr, ref lot);
			rdr.Close();

			return res;
		}

		// check ===================================================================================

		public static bool Check(ref OdbcCommand cmd, string codice, string lotto, 
								 LockType type)
		{
			// se ho cmd nel parametro non apro la connessione
			if (cmd is null)
			{
				using (OdbcConnection conn = new(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand cmd1 = new() { Connection = conn };
					bool res1 = Check(ref cmd1, codice, lotto, type);
					conn.Close();
					return res1;
				}
			}

			// --- query principale 
			string filter = "SELECT lot_lotto FROM admin.lotti1 WHERE lot_codice = ?" +
															  " AND lot_lotto = ?" + 
																 DbUtils.GetLockString(type);
			cmd.Parameters.Clear();
			cmd.CommandText = DbUtils.QueryAdapt(filter);
			cmd.Parameters.Add("@cod", OdbcType.VarChar).Value = (object)codice ?? DBNull.Value;
			cmd.Parameters.Add("@lot", OdbcType.VarChar).Value = (object)lotto ?? DBNull.Value;

			// esecuzione query e test se ci sono risultati
			OdbcDataReader rdr = cmd.ExecuteReader();
			bool res = rdr.HasRows;
			rdr.Close();

			return res;
		}

		// write ===================================================================================

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref LottiDb lot, ref object obj,
								 bool joined = false)
		{
			// trim
			DbUtils.Trim(ref lot);
			// Trim and ToUpper run first, so the re-read, the checks and the SQL all see the
			// adjusted values.
			DbUtils.ToUpper(ref lot);

			// rileggo il record
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE  ||
				msg == DbMessage.DB_CLEAR  || msg == DbMessage.DB_REWRITE)
			{
				// A fresh object is read so the caller's lot is not overwritten. A missing row
				// gives DeletedErr. Differing stamps, meaning someone saved after the caller read
				// the row, give ModifiedErr.
				LottiDb lot1 = new();
				if (!Search(ref cmd, lot.lot_codice, lot.lot_lotto, ref lot1, true))
					throw new RsaException(RsaException.DeletedMsg, 
										   RsaException.DeletedErr);
				if (lot1.lot_last_update != lot.lot_last_update)
					throw new RsaException(RsaException.ModifiedMsg,
										   RsaException.ModifiedErr);
			}

			// test campi obbligatori
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{ 
				// These checks and the article lookup run only for INSERT and UPDATE; BULK_INS and
				// REWRITE skip them.
				if (String.IsNullOrWhiteSpace(lot.lot_lotto))
					throw new RsaException(RsaException.CampoObbligatorioMsg + " : lotto",
										   RsaException.CampoObbligatorioErr);
				if (String.IsNullOrWhiteSpace(lot.lot_codice))
					throw new RsaException(RsaException.CampoObbligatorioMsg + " : codice",
										   RsaException.CampoObbligatorioErr);
				ArtAnagDb art = null;
				// art is passed as null, and only the boolean result is used to reject a lot whose
				// article code is not found.
				if (!ArtAnagDb.Search(ref cmd, lot.lot_codice, ref art, false, false))
					throw new RsaException(RsaException.ArticoloMsg + " (" + lot.lot_codice + 
										   " - " + lot.lot_lotto + ")", 
										   RsaException.ArticoloErr);
			}

			switch (msg)
			{
				// --- INSERT ------------

				case DbMessage.DB_INSERT:
					try
					{
						// insert
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref lot, "admin.lotti1");
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException exc)
					{
						// Only duplicate-key errors become DuplicateErr; any other ODBC error is
						// rethrown unchanged.
						if (DbUtils.IsDupKeyErr(exc))
							throw new RsaException(RsaException.DuplicateMsg,
												   RsaException.DuplicateErr);
						else
							throw;
					}
					break;

				// --- BULK INSERT ------------

				case DbMessage.DB_BULK_INS:
					try
					{
						// insert
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref lot, "admin.lotti1");
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException exc)
					{
						// For bulk loads, a duplicate key means the lot exists, so the same record
						// is applied as an UPDATE instead.
						if (DbUtils.IsDupKeyErr(exc))
						{
							try
							{
								// update
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref lot, "admin.lotti1",
																	"WHERE lot_codice = ?" +
																	" AND lot_lotto = ?");
								// The key parameters are added after those SqlCommand builds, in
								// codice-then-lotto order, because the WHERE placeholders come
								// last.
								cmd.Parameters.Add("@cod", OdbcType.VarChar).Value = lot.lot_codice;
								cmd.Parameters.Add("@lot", OdbcType.VarChar).Value = lot.lot_lotto;
								cmd.ExecuteNonQuery();
							}
							catch (OdbcException exc1)
							{
								if (DbUtils.IsDupKeyErr(exc1))
									throw new RsaException(RsaException.DuplicateMsg + " (" + lot.lot_codice + 
														   " - " + lot.lot_lotto + ")",
														   RsaException.DuplicateErr);
								else
									throw;
							}
						}
						else
							throw;
					}
					break;
				
				// --- UPDATE ------------
				
				case DbMessage.DB_UPDATE:
				// REWRITE takes the same UPDATE path; its stamp check was already done above.
				case DbMessage.DB_REWRITE:
					// aggiorno
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref lot, "admin.lotti1",
														"WHERE lot_codice = ?" +
														" AND lot_lotto = ?");
					cmd.Parameters.Add("@cod", OdbcType.VarChar).Value = lot.lot_codice;
					cmd.Parameters.Add("@lot", OdbcType.VarChar).Value = lot.lot_lotto;
					cmd.ExecuteNonQuery();
					break;

				// --- DELETE ------------

				case DbMessage.DB_DELETE:
				// CLEAR behaves like DELETE. Three reference checks run in order, and the first
				// non-zero count throws CancelErr before anything is deleted.
				case DbMessage.DB_CLEAR:
					// controlla se ci sono movimenti in giacenza con il lotto
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.movimen2 " +
														 "WHERE mov_codice = ? AND mov_lotto = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@cod", OdbcType.VarChar).Value = lot.lot_codice;
					cmd.Parameters.Add("@lot", OdbcType.VarChar).Value = lot.lot_lotto;
					// Convert.ToInt64 accepts whichever numeric type the driver returns for
					// COUNT(*).
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg, 
											   RsaException.CancelErr);

					// controlla se ci sono righe ordini clienti e fornitori con il lotto
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatrow2 " +
														 "WHERE rig_art = ? AND rig_lotto = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@cod", OdbcType.VarChar).Value = lot.lot_codice;
					cmd.Parameters.Add("@lot", OdbcType.VarChar).Value = lot.lot_lotto;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg,
											   RsaException.CancelErr);

					// controlla se ci sono movimenti archiviati con il lotto
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.storico1 " +
														 "WHERE mov_codice = ? AND mov_lotto = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@cod", OdbcType.VarChar).Value = lot.lot_codice;
					cmd.Parameters.Add("@lot", OdbcType.VarChar).Value = lot.lot_lotto;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg,
											   RsaException.CancelErr);

					// cancella
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.lotti1 " +
														 "WHERE lot_codice = ? AND lot_lotto = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@cod", OdbcType.VarChar).Value = lot.lot_codice;
					cmd.Parameters.Add("@lot", OdbcType.VarChar).Value = lot.lot_lotto;
					cmd.ExecuteNonQuery();
					break;
			}
		}
	}
}
