/*
 * Maps rows of admin.marchi, keyed by the integer mar_codice, onto this class, with lookup, write
 * and reload over ODBC. Search and Write follow the same pattern as the other model classes: a
 * null command means a private connection is opened and the call is repeated on it. Write checks
 * the stamp in mar_last_update against the stored row, requires a description, and then dispatches
 * on DbMessage. On a key clash, an insert retries with increasing codes, while a bulk insert falls
 * back to an update. Inserts and updates end with Reload, so the caller's object reflects the
 * stored row.
 */
using Serilog;
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;
using System.Web;

namespace FacileWebApiService.Models
{
	public class MarchiDb
	{
		// --- RECORD DEL DATABASE ---
		public int mar_codice { set; get; }
		public string mar_desc { set; get; }
		public string mar_codgesa { set; get; }

		/// <summary>
		/// Concurrency stamp compared by Write; Reload refreshes it after inserts and updates.
		/// </summary>
		public DateTime? mar_last_update { set; get; }
		public string mar_codidra { set; get; }
		public string mar_user { set; get; }

		public int mar_web_id { set; get; }
		public int mar_web_prd_brand { set; get; }
		public DateTime? mar_last_web_update { set; get; }
		public bool mar_no_web_stock { set; get; }

		// --- COSTRUTTORE ---
		public MarchiDb()
		{
			// this cannot be passed by ref in a class, hence the local copy.
			MarchiDb mar = this;
			DbUtils.Initialize(ref mar);
		}

		// tabella =================================================================================
		
		public static string GetTableDescription()
		{
			return "Marchi";
		}

		// --- SEARCH ---
		public static bool Search(ref OdbcCommand cmd, int codice, ref MarchiDb mar, 
								  bool writeLock = false)
		{
			if (mar is not null)
				DbUtils.Initialize(ref mar);

			// se non ho specificato il codice
			if (codice == 0)
			{
				return true;
			}

			// se ho cmd nel parametro non apro la connessione
			if (cmd is null)
			{
				using (OdbcConnection conn = new(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand cmd1 = new() { Connection = conn };
					bool res1 = Search(ref cmd1, codice, ref mar, writeLock);
					conn.Close();
					return res1;
				}
			}

			// --- query principale 
			string filter = "SELECT * FROM admin.marchi WHERE mar_codice = ?";
			// The lock clause is added only on request; Write's re-read here does not ask for it.
			if (writeLock)
				filter += DbUtils.GetSearchLockString();
			cmd.CommandText = DbUtils.QueryAdapt(filter);
			// Clears parameters left by earlier use of a shared command.
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

			// esecuzione query e test se ci sono risultati
			OdbcDataReader rdr = cmd.ExecuteReader();
			// Taken before reading, so a null mar turns Search into a pure existence test.
			bool res = rdr.HasRows;

			// leggo il record
			while (mar is not null && rdr.Read())
				DbUtils.SqlRead(ref rdr, ref mar);
			rdr.Close();

			return res;
		}

		// write ===================================================================================

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref MarchiDb mar, ref object obj, 
								 bool joined = false)
		{
			// trim
			DbUtils.Trim(ref mar);

			// legge il record
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE  ||
				msg == DbMessage.DB_CLEAR  || msg == DbMessage.DB_REWRITE)
			{
				MarchiDb mar1 = new();
				// The re-read goes into a separate object so the caller's values survive. A
				// missing row gives DeletedErr and a changed stamp gives ModifiedErr.
				if (!Search(ref cmd, mar.mar_codice, ref mar1))
					throw new RsaException(RsaException.DeletedMsg,
										   RsaException.DeletedErr);
				if (mar1.mar_last_update != mar.mar_last_update)
					throw new RsaException(RsaException.ModifiedMsg,
										   RsaException.ModifiedErr);
			}

			// test campi obbligatori
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
			{
				// Bulk inserts are checked too; the code is put in the message to identify the
				// failing row.
				if (String.IsNullOrWhiteSpace(mar.mar_desc))
					throw new RsaException(RsaException.CampoObbligatorioMsg + 
											   $" ({mar.mar_codice}) : desc",
										   RsaException.CampoObbligatorioErr);
			}

			switch (msg)
			{
				// --- INSERT ------------
				case DbMessage.DB_INSERT:
					// Retries until the insert succeeds; for example, if codes 5 and 6 exist, a
					// request for 5 is stored as 7. Any other error leaves the loop by rethrowing.
					while (true)
					{
						try
						{
							// insert
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mar, 
																 "admin.marchi");
							cmd.ExecuteNonQuery();
							// Reload is inside the try, so the loop breaks only after the row is
							// both inserted and read back.
							Reload(ref cmd, ref mar);
						}
						catch (OdbcException exc)
						{
							// codice esistente ----------------------------------------------------
							if (DbUtils.IsDupKeyErr(exc))
							{
								// aumento il codice e riprovo -------------------------------------
								mar.mar_codice++;
								continue;
							}
							else
								throw;
						}
						break;
					}
					break;

				// --- BULK INSERT ------------

				case DbMessage.DB_BULK_INS:
					try
					{
						// insert
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mar, "admin.marchi");
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException exc)
					{
						// A duplicate key in a bulk load means the brand exists, so the record is
						// written as an UPDATE instead.
						if (DbUtils.IsDupKeyErr(exc))
						{
							try
							{
								// update
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mar, "admin.marchi",
																	"WHERE mar_codice = ?");
								// Added after SqlCommand's own parameters because the WHERE
								// placeholder is last in positional order.
								cmd.Parameters.Add("@numero", OdbcType.Int).Value = mar.mar_codice;
								cmd.ExecuteNonQuery();
							}
							catch (OdbcException exc1)
							{
								if (DbUtils.IsDupKeyErr(exc1))
									throw new RsaException(RsaException.DuplicateMsg + $" ({mar.mar_codice})",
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
				case DbMessage.DB_REWRITE:
					// aggiorno
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mar, "admin.marchi",
														"WHERE mar_codice = ?");
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = mar.mar_codice;
					cmd.ExecuteNonQuery();
					// Reloading gives the caller the stored values, including a new stamp, so a
					// later write passes the stamp check.
					Reload(ref cmd, ref mar);
					break;

				// --- DELETE ------------

				case DbMessage.DB_DELETE:
				// CLEAR is treated as DELETE. Four reference tables are checked in turn, and any
				// non-zero count throws CancelErr before the delete.
				case DbMessage.DB_CLEAR:
					// controlla se è usata nell'anagrafica
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artanag WHERE ana_mar = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mar.mar_codice;
					// Convert.ToInt64 copes with whichever numeric type the driver returns for
					// COUNT(*).
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg,
											   RsaException.CancelErr);

					// controlla se è usata nei contratti di vendita
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.contrcli WHERE ccl_mar = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mar.mar_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg,
											   RsaException.CancelErr);

					// controlla se è usata negli scorporo
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.calcscor WHERE scm_mar = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mar.mar_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg,
											   RsaException.CancelErr);

					// controlla se è usata nelle promozioni
					cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.promorow WHERE prm_mar = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mar.mar_codice;
					if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
						throw new RsaException(RsaException.CancelMsg,
											   RsaException.CancelErr);

					// cancella
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.marchi WHERE mar_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mar.mar_codice;
					cmd.ExecuteNonQuery();
					break;
			}
		}

		// --- Reload ---
		public static void Reload(ref OdbcCommand cmd, ref MarchiDb mar)
		{
			// mar.mar_codice is passed by value before Search initializes mar, so the original key
			// is still the one queried. With code 0, mar is only reinitialized and no exception is
			// thrown.
			if (!Search(ref cmd, mar.mar_codice, ref mar))
				throw new RsaException(RsaException.DeletedMsg,
									   RsaException.DeletedErr);
		}
	}
}
