/*
 * Reads and writes one row of admin.endpoints over ODBC, keyed by end_tipo and end_codice. Search
 * fills an instance from that row, and when given no command it opens and disposes its own
 * connection. Write inserts, updates or deletes on the caller's command. Before an update,
 * rewrite, delete or clear, Write re-reads the row with a lock through Search. It stops if the row
 * is gone or if its end_last_update no longer matches the caller's copy.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
	public class EndPointsDb
	{
		public short	end_tipo		{ get; set; } = 0;
		public int		end_codice		{ get; set; } = 0;
		public int		end_parent		{ get; set; } = 0;
		public string	end_desc		{ get; set; }
		public string	end_api_min		{ get; set; }
		public string	end_web_min		{ get; set; }
		public string	end_fdb_min		{ get; set; }

		public short  end_versione      { get; set; }
        public string   end_user { get; set; }
        public DateTime? end_created_at {get; set; } = null;
        public DateTime? end_last_update {get; set; } = null;



	public EndPointsDb()
		{
			var doc = this; DbUtils.Initialize(ref doc);
		}

		static public string GetTableDescription()
		{
			return "Endpoints";
		}

		/// <summary>
		/// Returns whether the key exists. A non-null end is reset first and then filled from the
		/// row, while a null end makes this only an existence check. A codice of 0 returns true at
		/// once, without running any query.
		/// </summary>
		static public bool Search(ref OdbcCommand cmd, short tipo, int codice, ref EndPointsDb end, bool writeLock = false)
		{
			if (end != null)
			{
				DbUtils.Initialize(ref end);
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
					bool res1 = Search(ref cmd1, tipo, codice, ref end, writeLock);
					conn.Close();
					return res1;
				}
			}

#pragma warning disable S3457
			string queryS = "SELECT * FROM admin.endpoints WHERE end_tipo = ? AND end_codice = ?";
			if (writeLock)
			{
				queryS += DbUtils.GetSearchLockString();
			}
			cmd.CommandText = DbUtils.QueryAdapt(queryS, 1);

			// The markers bind by position, so tipo must be added before codice; clearing drops
			// parameters left on the shared command by an earlier statement.
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@tipo", OdbcType.Int).Value = tipo;
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

			var rdr = cmd.ExecuteReader();
			// The result comes from HasRows, read before the loop; if several rows matched, the
			// last one read is what remains in end.
			var trovato = rdr.HasRows;
			while (end != null && rdr.Read())
			{
				if (end != null)
				{
					DbUtils.SqlRead(ref rdr, ref end);
				}
			}
			rdr.Close();

			return trovato;
		}

		static public void Write(ref OdbcCommand cmd, DbMessage msg, ref EndPointsDb end, ref object obj, bool joined = false)
		{
			DbUtils.Trim(ref end);

			if ((msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_DELETE) ||
				(msg == DbMessage.DB_CLEAR) || msg == DbMessage.DB_REWRITE)
			{
				var end1 = new EndPointsDb();
				if (!Search(ref cmd, end.end_tipo, end.end_codice, ref end1, true))
				{
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				}
				// Different timestamps, including null on one side and a value on the other, mean
				// the row changed after the caller read it.
				if (!(end1.end_last_update == end.end_last_update))
				{
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
				}
			}
			// Insert and update need a description that is not blank or whitespace; delete and
			// clear skip this check.
			if ((msg == DbMessage.DB_INSERT) || (msg == DbMessage.DB_UPDATE))
			{
				if (string.IsNullOrWhiteSpace(end.end_desc))
				{
					throw new RsaException(RsaException.CampoObbligatorioMsg + " : desc", RsaException.CampoObbligatorioErr);
				}
			}

			switch(msg)
            {
				case DbMessage.DB_INSERT:
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref end, "admin.endpoints");
						cmd.ExecuteNonQuery();
                    }
					catch(OdbcException ex)
                    {
						// A clash with an existing key becomes the duplicate error; any other ODBC
						// error is rethrown unchanged.
						if (DbUtils.IsDupKeyErr(ex))
                        {
							throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
						}
                        else
                        {
							throw;
                        }
                    }
				break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					// The key values are appended after the statement is built, so they bind by
					// position to the WHERE markers, tipo first.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref end, "admin.endpoints", "WHERE end_tipo = ? AND end_codice = ?");

					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = end.end_tipo;
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = end.end_codice;
					cmd.ExecuteNonQuery();
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
#pragma warning disable S3457
					string queryS = "DELETE FROM admin.endpoints WHERE end_tipo = ? AND end_codice = ?";
					cmd.CommandText = DbUtils.QueryAdapt(queryS);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.SmallInt).Value = end.end_tipo;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = end.end_codice;
					cmd.ExecuteNonQuery();
					break;
			}
		}
	}
}
