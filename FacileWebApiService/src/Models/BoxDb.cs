/*
 * Loads and saves rows of admin.box, which tie a box number to a document identified by year, type
 * and number. Search reads one row by box_codice, on the caller's command or on its own
 * connection. Write defaults the year and checks the stored row's bar_last_update-style timestamp
 * under a lock. For inserts and updates it also requires the document to exist in FattureDb.
 * Inserting retries on duplicate codes, and deleting first removes the box's admin.prelebox rows
 * through PrelieviBoxDb.Write.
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
	public class BoxDb
	{
		public int box_codice { get; set; }

		public Int16 box_tipo { get; set; }

		public int box_n_doc { get; set; }

		public int box_box { get; set; }

		public string box_user { get; set; }

		public DateTime? box_created_at { get; set; }

		public DateTime? box_last_update { get; set; }

		public int box_anno { get; set; }

		public BoxDb()
		{
			// `this` cannot be passed by ref inside a class, so a local reference is given to
			// DbUtils.Initialize.
			BoxDb self = this;
			DbUtils.Initialize(ref self, false);
		}

		public static bool Search(ref OdbcCommand cmd, int codice, ref BoxDb box, bool writeLock = false)
		{
			if (box != null)
				DbUtils.Initialize(ref box, false);

			// Code 0 returns true with no query, leaving box initialized.
			if ((codice == 0))
				return (true);

			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand cmd2 = new OdbcCommand { Connection = conn };

					bool result = Search(ref cmd2, codice, ref box, writeLock);

					conn.Close();

					return (result);
				}
			}
			else
			{
				string strCmd = @"SELECT * FROM admin.box WHERE box_codice = ?";
				if (writeLock)
					strCmd += DbUtils.GetSearchLockString();

				cmd.CommandText = DbUtils.QueryAdapt(strCmd, 1, 0);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

				OdbcDataReader dr = cmd.ExecuteReader();
				bool reading = dr.HasRows;
				while (box != null && dr.Read())
				{
					DbUtils.SqlRead(ref dr, ref box, null, false);
				}
				dr.Close();

				return (reading);
			}
		}

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref BoxDb box, ref object obj, bool joined = false)
		{
			DbUtils.Trim(ref box);
			// A zero year is replaced by dit_anno from the impo options before any lookup, so the
			// document check and the delete filter both use it.
			if (box.box_anno == 0)
				box.box_anno = DbUtils.GetImpoOptions().dit_anno;

			// Every message except DB_INSERT reloads the stored row with a write lock and rejects
			// the call if box_last_update differs from the caller's copy.
			if (msg != DbMessage.DB_INSERT)
			{
				BoxDb boxOld = new BoxDb();

				if (!Search(ref cmd, box.box_codice, ref boxOld, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 70, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\BoxDb.cs", "Write");

				if (boxOld.box_last_update != box.box_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr, 71, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\BoxDb.cs", "Write");
			}

			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{
				FattureDb fatt = null;
				if (!FattureDb.Search(ref cmd, box.box_anno, box.box_tipo, box.box_n_doc, ref fatt))
					throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr, 78, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Models\\BoxDb.cs", "Write");
			}

			switch (msg)
			{
				case DbMessage.DB_INSERT:
					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref box, "admin.box");
							cmd.ExecuteNonQuery();
						}
						catch (OdbcException oe)
						{
							// On a duplicate-key SQLState the code is taken as already used and the
							// insert is retried with the next code, until one succeeds or another
							// error occurs.
							if (DbUtils.IsDupKeyErr(oe))
							{
								// For example, if code 10 is taken, the insert is retried with 11,
								// then 12, and so on.
								++box.box_codice;
								continue;
							}

							throw;
						}

						break;
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref box, "admin.box", "WHERE box_codice = ?");
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = box.box_codice;
					cmd.ExecuteNonQuery();
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					List<PrelieviBoxDb> riepCasse = new List<PrelieviBoxDb>();
					// Rows are matched when prl_anno is 0 or the box year. The write-lock clause
					// is appended to the SELECT. All rows are collected first, because the reader
					// has to be closed before cmd can run the per-row deletes.
					cmd.CommandText = @"SELECT * FROM admin.prelebox WHERE prl_anno IN (0, ?) AND prl_tipo = ? AND prl_n_doc = ? AND prl_box = ? " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim();
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@numdoc", OdbcType.Int).Value = box.box_anno;
					cmd.Parameters.Add("@type", OdbcType.SmallInt).Value = box.box_tipo;
					cmd.Parameters.Add("@numdoc", OdbcType.Int).Value = box.box_n_doc;
					cmd.Parameters.Add("@numbox", OdbcType.Int).Value = box.box_box;
					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						var prl = new PrelieviBoxDb();
						DbUtils.SqlRead(ref reader, ref prl, null, false);
						riepCasse.Add(prl);
					}
					reader.Close();

					foreach (PrelieviBoxDb prl in riepCasse)
					{
						object o = null;
						// A foreach iteration variable cannot be passed by ref, so each item is
						// copied to a local first.
						PrelieviBoxDb prl2 = prl;
						PrelieviBoxDb.Write(ref cmd, DbMessage.DB_DELETE, ref prl2, ref o);
					}

					// The box row itself is deleted only after all its prelebox rows have been
					// removed.
					cmd.CommandText = @"DELETE FROM admin.box WHERE box_codice = ?";
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = box.box_codice;
					cmd.ExecuteNonQuery();
					break;
			}
		}
	}
}
