/*
 * Maps rows of admin.usrlogin and reads or writes them over ODBC. Search loads one row by
 * ulo_codice and opens its own connection when no command is given. Write uses Search to lock and
 * compare the stored row, and on insert checks the license and its web-user limit. It then runs
 * the SQL on the caller's open command, and Reload re-reads the row afterward.
 */
using System;
using FacileWebApiService.Helpers;
using System.Data;
using System.Data.Odbc;
using System.Web;

namespace FacileWebApiService.Models
{
	public class UsrLoginDb
	{
		// PUBLIC FIELDS
			public int ulo_codice { get; set; }
			public int ulo_lic { get; set; }
			public int ulo_ute { get; set; }
			public string ulo_userid { get; set; }
			public DateTime? ulo_login { get; set; }
			public DateTime? ulo_logout { get; set; }
			public DateTime? ulo_expire { get; set; }
			public string ulo_email { get; set; }
			public string ulo_ip_address { get; set; }
			public string ulo_agent { get; set; }
			public string ulo_user { get; set; }
			public DateTime? ulo_created_at { get; set; }
			public DateTime? ulo_last_update { get; set; }
		//

		// NEW
		public UsrLoginDb()
		{
			UsrLoginDb ulo = this;
			DbUtils.Initialize<UsrLoginDb>(ref ulo);
		}
	//

	// BASIC STATIC METHODS
		public static string GetTableName()
		{
			return "admin.usrlogin";
		}
	//

	// SEARCH
		public static bool Search(ref OdbcCommand cmd, int codice, ref UsrLoginDb ulo, bool writeLock = false)
		{
			// The target is initialized before the query, so on a miss it comes back in that state
			// and not with stale values. A null target turns the call into an existence check,
			// because the result comes from HasRows.
			if (ulo != null)
				DbUtils.Initialize<UsrLoginDb>(ref ulo);

			// non connesso: apre la connessione
			if (cmd == null)
			{
				// With no command, a connection from DbUtils.GetConnectionString(0) is opened just
				// for this call, and the method recurses with a local command. The using block
				// disposes the connection even if the query throws.
				using (OdbcConnection dbClient = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					dbClient.Open();
					OdbcCommand cmdlocal = new OdbcCommand { Connection = dbClient };
					bool ret = Search(ref cmdlocal, codice, ref ulo, writeLock);
					dbClient.Close();
					return ret;
				}
			}

			// connesso
			string stm = "SELECT * FROM admin.usrlogin WHERE ulo_codice = ?";
			if (writeLock)
				stm += DbUtils.GetSearchLockString();
			cmd.CommandText = DbUtils.QueryAdapt(stm, 1, 0);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
			OdbcDataReader reader = cmd.ExecuteReader();
			bool result = reader.HasRows;
			while (ulo != null && reader.Read())
			{
				if (ulo != null)
					DbUtils.SqlRead<UsrLoginDb>(ref reader, ref ulo);
			}
			reader.Close();
			return result;
		}
	//

	// WRITE
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref UsrLoginDb ulo, ref object obj, bool joined = false)
		{
			DbUtils.Trim<UsrLoginDb>(ref ulo);
			// Optimistic concurrency: the stored row is re-read with the write lock, and its
			// ulo_last_update must equal the caller's copy. A row deleted or changed since the
			// caller read it is rejected before any write.
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				// get ulo dal db
				UsrLoginDb dbUlo = new UsrLoginDb();
				if (!Search(ref cmd, ulo.ulo_codice, ref dbUlo, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

				// verifica se ulo è stato modificato
				if (dbUlo.ulo_last_update != ulo.ulo_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}

			// controlli sui campi
			if (msg == DbMessage.DB_INSERT)
			{
				// licenza valida
				LicenzeDb lic = new LicenzeDb();
				if (ulo.ulo_lic == 0 || !LicenzeDb.Search(ref cmd, ulo.ulo_lic, ref lic, false, false))
					throw new RsaException(RsaException.LicenzeMsg, RsaException.LicenzeErr);

				// verifica se altri utenti stanno usano la licenza e quanti
				cmd.CommandText = DbUtils.QueryAdapt(@"
				SELECT COUNT(*)
				FROM admin.usrlogin
				WHERE ulo_lic = ? AND ulo_expire > ? AND ulo_logout IS NULL
				", 0, 0);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@codlic", OdbcType.Int).Value = ulo.ulo_lic;
				cmd.Parameters.Add("@expire", OdbcType.DateTime).Value = DateTime.Now;
				long userCount = Convert.ToInt64(cmd.ExecuteScalar());
				// Active sessions are rows on this license that expire after now and have no
				// logout, and the new one must still fit. For example, with lic_web_users 5 and 5
				// active rows, 6 > 5 throws.
				if (userCount + 1 > lic.lic_web_users)
					throw new RsaException(RsaException.MaxUsersMsg, RsaException.MaxUsersErr);

				// ulo_codice
				ulo.ulo_codice = 1;
				cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(ulo_codice),0) AS codice FROM admin.usrlogin", 0, 0);
				OdbcDataReader reader = cmd.ExecuteReader();
				while (reader.Read())
					ulo.ulo_codice += reader.GetInt32(reader.GetOrdinal("codice"));
				reader.Close();
			}

			// esegue
			switch (msg)
			{
				case DbMessage.DB_INSERT:
					// Another insert can take the same key between the MAX read and this insert. A
					// duplicate-key error bumps ulo_codice and retries, while any other ODBC error
					// propagates.
					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand<UsrLoginDb>(ref cmd, DbMessage.DB_INSERT, ref ulo,
								"admin.usrlogin");
							cmd.ExecuteNonQuery();
							Reload(ref cmd, ref ulo);
						}
						catch (OdbcException ex)
						{
							if (DbUtils.IsDupKeyErr(ex))
							{
								ulo.ulo_codice++;
								continue;
							}
							throw;
						}
						break;
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand<UsrLoginDb>(ref cmd, DbMessage.DB_UPDATE, ref ulo,
						"admin.usrlogin", "WHERE ulo_codice = ?");
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = ulo.ulo_codice;
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref ulo);
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.usrlogin WHERE ulo_codice = ?", 0, 0);
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = ulo.ulo_codice;
					cmd.ExecuteNonQuery();
					break;
			}
		}

		// Reload - ricarica ulo dopo insert/update
		public static void Reload(ref OdbcCommand cmd, ref UsrLoginDb ulo)
		{
			// Re-reads the row into ulo after a write so it carries the stored values, including
			// the ulo_last_update that the next update's concurrency check compares. A vanished
			// row throws the deleted error.
			if (!Search(ref cmd, ulo.ulo_codice, ref ulo))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
		}
	//
	}
}
