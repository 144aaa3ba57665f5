/*
 * Loads and saves rows of admin.barcode, each linking a barcode to an article code, with an
 * optional join to admin.tabelle for a description. Search reads one row into a BarcodeDb, either
 * on the caller's command or on its own connection. Write validates the record and then, depending
 * on the DbMessage, inserts, updates, rewrites, deletes or upserts it. Write depends on Search to
 * lock and reload the stored row for its optimistic-concurrency check, and on Reload to refresh
 * the caller's object afterwards. Inserts and updates also set the four ana_trasf flags on the
 * affected articles in admin.artanag, and article changes are logged in admin.varbar.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Resources;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using Newtonsoft.Json;

namespace FacileWebApiService.Models
{
	public class BarcodeDb 
	{
		public string bar_barcode { get; set; }

		public string bar_codart { get; set; }

		public string bar_codartexp { get; set; }

		public double bar_qta { get; set; }

		public int bar_idxtag { get; set; }

		public Int16 bar_tab_col { get; set; }

		public int bar_cod_col { get; set; }

		public string bar_user { get; set; }

		public DateTime? bar_last_update { get; set; }

		public byte bar_tipo { get; set; }

		public string col_desc { get; set; }

		public BarcodeDb()
		{
			// `this` cannot be passed by ref inside a class, so a local copy of the reference is
			// handed to DbUtils.Initialize.
			BarcodeDb self = this;
			DbUtils.Initialize(ref self, false);
		}

		/// <summary>
		/// col_desc comes only from the join and has no column in admin.barcode, so it is kept out
		/// of generated INSERT/UPDATE statements and out of plain (non-joined) reads.
		/// </summary>
		private static readonly List<string> ExcludeFields =
			new List<string>
			{
				// NON-DB/CALCULATED-FIELDS
				"col_desc"
			};

		/// <summary>
		/// The LEFT JOIN keeps barcodes that have no matching tabelle row; for those, col_desc
		/// comes back NULL.
		/// </summary>
		static private readonly string JoinQuery = @"
		SELECT barcode.*, tab_desc AS col_desc
		FROM admin.barcode
		LEFT JOIN admin.tabelle ON (bar_tab_col = tab_tipo AND bar_cod_col = tab_codice)";

		public static string GetTableDescription()
			=> "Codici a Barre";

		public static string GetJoinQuery()
			=> JoinQuery;

		public static List<string> GetJoinExcludeFields()
			=> ExcludeFields;

		public static bool Search(ref OdbcCommand cmd, string codice, ref BarcodeDb bar, bool joined = false, bool writeLock = false)
		{
			// The caller's object is reset before anything else, so an early return still leaves
			// it in its initialized state.
			if (bar != null)
				DbUtils.Initialize(ref bar, false);

			// A blank code returns true without touching the database, so callers get "found" with
			// only the initialized object.
			if ((string.IsNullOrWhiteSpace(codice)))
				return (true);

			if (cmd == null)
			{
				// With no command supplied, the method opens its own connection and calls itself
				// with a fresh command bound to it, so the lookup runs outside any caller
				// transaction.
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand cmd2 = new OdbcCommand { Connection = conn };

					bool result = Search(ref cmd2, codice, ref bar, joined, writeLock);

					conn.Close();

					return (result);
				}
			}
			else
			{
				codice = codice.Trim();
				// Keys are compared trimmed and capped at 25 characters; for example, a
				// 30-character input is searched by its first 25.
				codice = (codice.Length > 25 ? codice.Substring(0, 25) : codice);

				string strCmd;
				if (joined)
					strCmd = JoinQuery + " WHERE bar_barcode = ?";
				else
					strCmd = @"SELECT * FROM admin.barcode WHERE bar_barcode = ?";
				// The lock suffix is appended only to the plain select, never to the joined one.
				if (writeLock && !joined)
					strCmd += DbUtils.GetSearchLockString();

				cmd.CommandText = DbUtils.QueryAdapt(strCmd, 1, 0);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = codice;

				OdbcDataReader dr = cmd.ExecuteReader();
				bool reading = dr.HasRows;
				// A null bar turns the call into a pure existence check. If several rows match,
				// each one overwrites bar, so the last row read wins.
				while (bar != null && dr.Read())
				{
					if (bar != null)
						DbUtils.SqlRead(ref dr, ref bar, joined ? null : ExcludeFields, false);
				}
				dr.Close();

				// The result is HasRows, taken before reading, so it reports existence even when
				// bar is null.
				return (reading);
			}
		}

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref BarcodeDb bar, ref string obj, bool joined = false)
		{
			// Trimming and upper-casing happen before the lookups and validation below, so all
			// comparisons and the stored key use the normalized values.
			DbUtils.Trim(ref bar);
			DbUtils.ToUpper(ref bar);
			BarcodeDb barOld = new BarcodeDb();

			// For every message that touches an existing row, the current row is loaded with a
			// write lock. The key used is obj when it is given, otherwise the record's own
			// barcode, which lets an update change the barcode. DB_INSERT and DB_BULK_INS skip
			// this check, so barOld stays empty for them.
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				if (!Search(ref cmd, ((string.IsNullOrWhiteSpace(obj) ? bar.bar_barcode : obj)), ref barOld, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 102, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\BarcodeDb.cs", "Write");

				// This is an optimistic-concurrency check: the caller must send back the
				// bar_last_update it read, and any difference means someone else saved the row in
				// between.
				if (barOld.bar_last_update != bar.bar_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr, 103, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\BarcodeDb.cs", "Write");
			}

			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{
				if (string.IsNullOrWhiteSpace(bar.bar_barcode))
					throw new RsaException(RsaException.CampoObbligatorioMsg + " : barcode", RsaException.CampoObbligatorioErr, 108, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\BarcodeDb.cs", "Write");
				if (string.IsNullOrWhiteSpace(bar.bar_codart))
					throw new RsaException(RsaException.CampoObbligatorioMsg + " (" + bar.bar_barcode + "): codart", RsaException.CampoObbligatorioErr, 109, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\BarcodeDb.cs", "Write");

				ArtAnagDb anag = null;
				if (!ArtAnagDb.Search(ref cmd, bar.bar_codart, ref anag))
					throw new RsaException(RsaException.ArticoloMsg + " (" + bar.bar_barcode + ")", RsaException.ArticoloErr, 112, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\BarcodeDb.cs", "Write");
				// On insert, a barcode of 15 characters or fewer is rejected if it matches an
				// existing article code. This second lookup reuses anag, which was already filled
				// by the article check above.
				if ((bar.bar_barcode.Length <= 15) && (msg == DbMessage.DB_INSERT) && ArtAnagDb.Search(ref cmd, bar.bar_barcode, ref anag))
					throw new RsaException(RsaException.DuplicateMsg + " (" + bar.bar_barcode + ")", RsaException.DuplicateErr, 116, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\BarcodeDb.cs", "Write");
			}

			// Traccia articolo precedente per cambio codice su codice a barre
			if ((msg == DbMessage.DB_UPDATE) && string.Compare(bar.bar_barcode, barOld.bar_barcode) == 0 && string.Compare(bar.bar_codart, barOld.bar_codart) != 0)
			{
				// Runs only when an update keeps the same barcode but moves it to another article.
				object o = null;
				VarBarDb varBar = new VarBarDb();

				varBar.vba_serial = 1;
				// The next serial is MAX+1, starting from the 1 set above. For example, a max of
				// 41 gives 42, and an empty table gives COALESCE 0, so the serial is 1.
				cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(vba_serial),0) AS codice FROM admin.varbar", 0, 0);
				OdbcDataReader reader = cmd.ExecuteReader();

				while (reader.Read())
					varBar.vba_serial += reader.GetInt32(reader.GetOrdinal("codice"));
				reader.Close();

				varBar.vba_data = DateTime.Now;
				varBar.vba_barcode = bar.bar_barcode;
				varBar.vba_newart = bar.bar_codart;
				varBar.vba_oldart = barOld.bar_codart;
				varBar.vba_tab_col = bar.bar_tab_col;
				varBar.vba_cod_col = bar.bar_cod_col;
				varBar.vba_idxtag = bar.bar_idxtag;
				varBar.vba_tipo = bar.bar_tipo;

				VarBarDb.Write(ref cmd, DbMessage.DB_INSERT, ref varBar, ref o);
			}

			switch (msg)
			{
				case DbMessage.DB_INSERT:
					try
					{
						// Once the row is inserted, its article gets all four ana_trasf flags set,
						// plus a last-update stamp and user. The user is the current user's
						// ute_desc, or the startup-options user when no user is set.
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref bar, "admin.barcode", null, ExcludeFields);
						cmd.ExecuteNonQuery();

						cmd.CommandText = @"UPDATE admin.artanag SET ana_trasf1 = ?, ana_trasf2 = ?, ana_trasf3 = ?, ana_trasf4 = ?, ana_last_update = Now(), ana_user = ? WHERE ana_codice = ?";
						cmd.CommandText = DbUtils.QueryAdapt(cmd.CommandText, 0, 0);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@trasf1", OdbcType.Bit).Value = true;
						cmd.Parameters.Add("@trasf1", OdbcType.Bit).Value = true;
						cmd.Parameters.Add("@trasf1", OdbcType.Bit).Value = true;
						cmd.Parameters.Add("@trasf1", OdbcType.Bit).Value = true;
						cmd.Parameters.Add("@user", OdbcType.VarChar).Value = DbUtils.GetUtente() != null ? DbUtils.GetUtente().ute_desc : DbUtils.GetStartupOptions().User;
						cmd.Parameters.Add("@codart", OdbcType.VarChar).Value = bar.bar_codart;
						cmd.ExecuteNonQuery();

						// Reload re-reads the saved row into bar, so the caller gets database-side
						// values such as bar_last_update.
						Reload(ref cmd, ref bar, joined);
					}
					catch (OdbcException oe)
					{
						if (DbUtils.IsDupKeyErr(oe))
							throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr, 204, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\BarcodeDb.cs", "Write");
						else
							throw;
					}
					break;

				case DbMessage.DB_REWRITE:
					try
					{
						// The key parameter is added after SqlCommand has built the statement on
						// cmd. ODBC binds parameters by position, so it lines up with the trailing
						// WHERE placeholder. It is matched against the old barcode, so the key
						// itself can be changed. Unlike DB_UPDATE, no artanag flags are set.
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref bar, "admin.barcode", @"WHERE bar_barcode = ?", ExcludeFields);
						cmd.Parameters.Add("@barcode", OdbcType.VarChar).Value = barOld.bar_barcode;
						cmd.ExecuteNonQuery();

						Reload(ref cmd, ref bar, joined);
					}
					catch (OdbcException oe)
					{
						if (DbUtils.IsDupKeyErr(oe))
							throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr, 219, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\BarcodeDb.cs", "Write");
						else
							throw;
					}
					break;

				case DbMessage.DB_UPDATE:
					// bar_tipo and bar_user are not compared, so changing only those saves the row
					// without flagging any article.
					bool barChanged = false;

					if (string.Compare(barOld.bar_barcode, bar.bar_barcode) != 0)
						barChanged = true;
					if (string.Compare(barOld.bar_codart, bar.bar_codart) != 0)
						barChanged = true;
					// Quantities are compared with a 0.001 tolerance; for example, 1.0 against
					// 1.0005 counts as unchanged.
					if (Math.Abs(barOld.bar_qta - bar.bar_qta) > 0.001)
						barChanged = true;
					if (barOld.bar_idxtag != bar.bar_idxtag)
						barChanged = true;
					if (barOld.bar_tab_col != bar.bar_tab_col)
						barChanged = true;
					if (barOld.bar_cod_col != bar.bar_cod_col)
						barChanged = true;

					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref bar, "admin.barcode", "WHERE bar_barcode = ?", ExcludeFields);
						cmd.Parameters.Add("@barcode", OdbcType.VarChar).Value = barOld.bar_barcode;
						cmd.ExecuteNonQuery();

						if (barChanged)
						{
							cmd.CommandText = @"UPDATE admin.artanag SET ana_trasf1 = ?, ana_trasf2 = ?, ana_trasf3 = ?, ana_trasf4 = ?, ana_last_update = Now(), ana_user = ? WHERE ana_codice = ?";
							cmd.CommandText = DbUtils.QueryAdapt(cmd.CommandText, 0, 0);
							cmd.Parameters.Clear();
							cmd.Parameters.Add("@trasf1", OdbcType.Bit).Value = true;
							cmd.Parameters.Add("@trasf1", OdbcType.Bit).Value = true;
							cmd.Parameters.Add("@trasf1", OdbcType.Bit).Value = true;
							cmd.Parameters.Add("@trasf1", OdbcType.Bit).Value = true;
							cmd.Parameters.Add("@user", OdbcType.VarChar).Value = DbUtils.GetUtente() != null ? DbUtils.GetUtente().ute_desc : DbUtils.GetStartupOptions().User;
							// The flags go on the article the barcode belonged to before the
							// update, and on its new article when it moved.
							cmd.Parameters.Add("@codart", OdbcType.VarChar).Value = barOld.bar_codart;
							cmd.ExecuteNonQuery();
							if (string.Compare(barOld.bar_codart, bar.bar_codart) != 0)
							{
								// Only the article code is swapped; the flag and user parameters
								// from the first execution are reused unchanged.
								cmd.Parameters["@codart"].Value = bar.bar_codart;
								cmd.ExecuteNonQuery();
							}
						}

						Reload(ref cmd, ref bar, joined);
					}
					catch (OdbcException oe)
					{
						if (DbUtils.IsDupKeyErr(oe))
							throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr, 253, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\BarcodeDb.cs", "Write");
						else
							throw;
					}
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					// The varbar history rows for the barcode are removed before the barcode row
					// itself. Both deletes use the key of the locked old row, and there is no
					// Reload afterwards.
					cmd.CommandText = @"DELETE FROM admin.varbar WHERE vba_barcode = ?";
					cmd.CommandText = DbUtils.QueryAdapt(cmd.CommandText, 0, 0);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@barcode", OdbcType.VarChar).Value = barOld.bar_barcode;
					cmd.ExecuteNonQuery();
					cmd.CommandText = @"DELETE FROM admin.barcode WHERE bar_barcode = ?";
					cmd.CommandText = DbUtils.QueryAdapt(cmd.CommandText, 0, 0);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@barcode", OdbcType.VarChar).Value = barOld.bar_barcode;
					cmd.ExecuteNonQuery();
					break;

				// Bulk insert is an upsert: it tries an INSERT first and, on a duplicate key,
				// updates the row that has the same barcode. It skips the concurrency check, the
				// artanag flags and the Reload.
				case DbMessage.DB_BULK_INS:
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref bar, "admin.barcode", null, ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException oe)
					{
						if (DbUtils.IsDupKeyErr(oe))
						{
							try
							{
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref bar, "admin.barcode", @"WHERE bar_barcode = ?", ExcludeFields);
								cmd.Parameters.Add("@barcode", OdbcType.VarChar).Value = bar.bar_barcode;
								cmd.ExecuteNonQuery();
							}
							catch (OdbcException ex)
							{
								if (DbUtils.IsDupKeyErr(ex))
									throw new RsaException(RsaException.DuplicateMsg + " (" + bar.bar_barcode + ")", RsaException.DuplicateErr, 175, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\BarcodeDb.cs", "Write");
								else
									throw;
							}
						}
						else
							throw;
					}
					break;
			}
		}

		/// <summary>
		/// Search re-initializes bar and fills it again from the database by its current barcode.
		/// If no row is found, this throws as "deleted".
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref BarcodeDb bar, bool joined)
		{
			if (!Search(ref cmd, bar.bar_barcode, ref bar, joined))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 274, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\BarcodeDb.cs", "Reload");
		}
	}
}
