/*
 * Stores one row of admin.fatinteg over ODBC, keyed by itg_anno and itg_codice. Search fills an
 * instance from that row, and when given no command it opens and disposes its own connection.
 * Write first blanks the fields that the row's itg_tipo_itg does not keep and then trims the
 * values. For changes other than insert, Write re-reads the row with a lock and stops if the row
 * was deleted or if itg_last_update no longer matches. After an insert or update, Reload reads the
 * stored row back into the caller's object.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;


namespace FacileWebApiService.Models
{
	public class FatIntegrazioniDb
	{
		public int		itg_codice			{ get; set; } = 0;
		public short	itg_tipo			{ get; set; } = 0;
		public int		itg_n_doc			{ get; set; } = 0;
		public DateTime?	itg_d_ins		{ get; set; } = null;
		public TimeSpan? itg_t_ins {get; set; } = null;
		public short	itg_tipo_itg		{ get; set; } = 0;
		public string	itg_iddocumento		{ get; set; }
		public DateTime?	itg_data		{ get; set; } = null;
		public string	itg_numitem			{ get; set; }
		public string	itg_commessa		{ get; set; }
		public string	itg_cup				{ get; set; }
		public string	itg_cig				{ get; set; }
		public string	itg_user			{ get; set; }
		public DateTime?	itg_created_at  { get; set; } = null;
		public DateTime? itg_last_update    { get; set; } = null;
		public short	itg_line_start		{ get; set; } = 0;
		public short	itg_line_stop		{ get; set; } = 0;
		public short	itg_fase_sal		{ get; set; } = 0;
		public int		itg_totale_percorso	{ get; set; } = 0;

		public DateTime?	itg_immatricolazione { get; set; } = null;

		public int		itg_anno			{ get; set; } = 0;

		public FatIntegrazioniDb()
		{
			var doc = this; DbUtils.Initialize(ref doc);
		}

		static public string GetTableDescription()
		{
			return "Integrazioni Documenti";
		}

		/// <summary>
		/// Returns whether the key exists. A non-null itg is reset first and filled from the row,
		/// and a codice of 0 returns true with no query.
		/// </summary>
		static public bool Search(ref OdbcCommand cmd, int anno, int codice, ref FatIntegrazioniDb itg, bool writeLock = false)
		{
			if (itg != null)
			{
				DbUtils.Initialize(ref itg);
			}

			if (codice == 0)
			{
				return true;
			}

			if (cmd == null)
			{
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					var cmd1 = new OdbcCommand()
					{
						Connection = conn
					};
					bool res1 = Search(ref cmd1, anno, codice, ref itg, writeLock);
					conn.Close();
					return res1;
				}
			}

#pragma warning disable S3457
			string queryS = "SELECT * FROM admin.fatinteg WHERE itg_anno = ? AND itg_codice = ?";
			if (writeLock)
			{
				queryS += DbUtils.GetSearchLockString();
			}
			cmd.CommandText = DbUtils.QueryAdapt(queryS, 1);

			cmd.Parameters.Clear();
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

			// Found depends on HasRows; if several rows matched, the last one read is what remains
			// in itg.
			var rdr = cmd.ExecuteReader();
			bool trovato = rdr.HasRows;
			while (itg != null && rdr.Read())
			{
				DbUtils.SqlRead(ref rdr, ref itg);
			}
			rdr.Close();

			return trovato;
		}

		/// <summary>
		/// Changes itg in place: fields are blanked by type before anything is saved, and after an
		/// insert or update itg holds the row as stored.
		/// </summary>
		static public void Write(ref OdbcCommand cmd, DbMessage msg, ref FatIntegrazioniDb itg, ref object obj, bool joined = false)
		{
			// Each type keeps only some optional fields and blanks the rest, for every message
			// including delete. Type 6 keeps itg_fase_sal, and type 9 keeps itg_immatricolazione
			// and itg_totale_percorso. Types 7 and 10 keep itg_commessa, type 8 keeps
			// itg_iddocumento and itg_data, and type 5 keeps those two plus the line range.
			// Strings become empty, dates null and numbers 0.
			if (itg.itg_tipo_itg == 6)
			{
				itg.itg_iddocumento = "";
				itg.itg_data = null;
				itg.itg_numitem = "";
				itg.itg_commessa = "";
				itg.itg_cup = "";
				itg.itg_cig = "";
				itg.itg_line_start = 0;
				itg.itg_line_stop = 0;
				itg.itg_immatricolazione = null;
				itg.itg_totale_percorso = 0;
			}
			else if (itg.itg_tipo_itg == 9)
			{
				itg.itg_iddocumento = "";
				itg.itg_data = null;
				itg.itg_numitem = "";
				itg.itg_commessa = "";
				itg.itg_cup = "";
				itg.itg_cig = "";
				itg.itg_line_start = 0;
				itg.itg_line_stop = 0;
				itg.itg_fase_sal = 0;
			}
			else if (itg.itg_tipo_itg == 7)
			{
				itg.itg_iddocumento = "";
				itg.itg_data = null;
				itg.itg_numitem = "";
				itg.itg_cup = "";
				itg.itg_cig = "";
				itg.itg_line_start = 0;
				itg.itg_line_stop = 0;
				itg.itg_fase_sal = 0;
				itg.itg_immatricolazione = null;
				itg.itg_totale_percorso = 0;
			}
			else if (itg.itg_tipo_itg == 8)
			{
				itg.itg_numitem = "";
				itg.itg_commessa = "";
				itg.itg_cup = "";
				itg.itg_cig = "";
				itg.itg_line_start = 0;
				itg.itg_line_stop = 0;
				itg.itg_fase_sal = 0;
				itg.itg_immatricolazione = null;
				itg.itg_totale_percorso = 0;
			}
			else if (itg.itg_tipo_itg == 5)
			{
				itg.itg_numitem = "";
				itg.itg_commessa = "";
				itg.itg_cup = "";
				itg.itg_cig = "";
				itg.itg_fase_sal = 0;
				itg.itg_immatricolazione = null;
				itg.itg_totale_percorso = 0;
			}
			else if (itg.itg_tipo_itg == 10)
			{
				itg.itg_iddocumento = "";
				itg.itg_data = null;
				itg.itg_numitem = "";
				itg.itg_cup = "";
				itg.itg_cig = "";
				itg.itg_line_start = 0;
				itg.itg_line_stop = 0;
				itg.itg_fase_sal = 0;
				itg.itg_immatricolazione = null;
				itg.itg_totale_percorso = 0;
			}
			else
            {
				// Any other type keeps every document field and clears only the fields kept by
				// types 6 and 9.
				itg.itg_fase_sal = 0;
				itg.itg_immatricolazione = null;
				itg.itg_totale_percorso = 0;
			}
			DbUtils.Trim(ref itg);

			if ((msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_DELETE) ||
				(msg == DbMessage.DB_CLEAR) || msg == DbMessage.DB_REWRITE)
			{
				var itg1 = new FatIntegrazioniDb();
				if (!Search(ref cmd, itg.itg_anno, itg.itg_codice, ref itg1, true))
				{
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				}
				// Different timestamps, including null on one side and a value on the other, mean
				// the row was changed after the caller read it.
				if (itg1.itg_last_update != itg.itg_last_update)
				{
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
				}
			}

			switch (msg)
			{
				case DbMessage.DB_INSERT:
					// On a duplicate key the insert is retried with the next code. If code 12
					// already exists for that year, the statement is rebuilt with 13, then 14,
					// until one succeeds. Any other ODBC error leaves the loop by propagating.
					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref itg, "admin.fatinteg");
							cmd.ExecuteNonQuery();
							// Reload runs only after a successful insert, so itg ends up holding
							// the stored row with the code that was actually used.
							Reload(ref cmd, ref itg, joined);
							break;
						}
                        catch(OdbcException ex)
                        {
							if (DbUtils.IsDupKeyErr(ex))
                            {
								itg.itg_codice++;
								continue;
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
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref itg, "admin.fatinteg", "WHERE itg_anno = ? AND itg_codice = ?");

					// The key values are appended after the statement is built, so they bind by
					// position to the WHERE markers, year first.
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = itg.itg_anno;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = itg.itg_codice;
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref itg, joined);
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
#pragma warning disable S3457
					string queryS = "DELETE FROM admin.fatinteg WHERE itg_anno = ? AND itg_codice = ?";
					cmd.CommandText = DbUtils.QueryAdapt(queryS);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = itg.itg_anno;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = itg.itg_codice;
					cmd.ExecuteNonQuery();
					break;
			}
		}

		/// <summary>
		/// Re-reads the row by itg's own key into itg itself. The year and code are passed by value
		/// before Search resets the object, so that reset does not lose the key. A missing row
		/// raises the deleted error.
		/// </summary>
		static public void Reload(ref OdbcCommand cmd, ref FatIntegrazioniDb itg, bool joined)
        {
            if(!Search(ref cmd, itg.itg_anno, itg.itg_codice, ref itg, false))
            {
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }
		}
	}
}
