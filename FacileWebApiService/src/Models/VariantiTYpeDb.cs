/*
 * Maps admin.vartype rows, variant types keyed by vat_codice, and reads or writes them over ODBC.
 * Write normalizes the fields, checks for update and delete that the stored row is unchanged, and
 * requires a description before running SQL on the caller's open command. VariantiTerminiDb also
 * calls Search to confirm that a type exists.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;
using System.Web;

namespace FacileWebApiService.Models
{
	public class VariantiTYpeDb
	{
	
		// PUBLIC FIELDS
		public short vat_flag { get; set; }
		public int vat_codice { get; set; }
		public string vat_desc { get; set; }
		public string vat_user { get; set; }
		public DateTime? vat_created_at { get; set; }
		public DateTime? vat_last_update { get; set; }
		public string vat_unused { get; set; }
		//

		// NEW
		public VariantiTYpeDb()
		{
			VariantiTYpeDb vat = this;
			DbUtils.Initialize<VariantiTYpeDb>(ref vat);
		}
		//


		// BASIC STATIC METHODS
		public static string GetTableDescription()
		{
			return "Tipi Varianti";
		}
		//

		// SEARCH
		public static bool Search(ref OdbcCommand cmd, int codice, ref VariantiTYpeDb vat, bool writeLock = false)
		{
			if (vat != null)
				DbUtils.Initialize<VariantiTYpeDb>(ref vat);
			// Code 0 is treated as found without a query, so existence checks on a type reference
			// accept 0.
			if (codice == 0)
				return true;

			// non connesso: apre la connessione
			if (cmd == null)
			{
				using (OdbcConnection dbClient = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					dbClient.Open();
					OdbcCommand cmdlocal = new OdbcCommand { Connection = dbClient };
					bool ret = Search(ref cmdlocal, codice, ref vat, writeLock);
					dbClient.Close();
					return ret;
				}
			}

			// connesso
			string stm = "SELECT * FROM admin.vartype WHERE vat_codice = ?";
			if (writeLock)
				stm += DbUtils.GetSearchLockString();
			cmd.CommandText = DbUtils.QueryAdapt(stm, 1, 0);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
			OdbcDataReader reader = cmd.ExecuteReader();
			bool result = reader.HasRows;
			while (vat != null && reader.Read())
			{
				DbUtils.SqlRead<VariantiTYpeDb>(ref reader, ref vat);
			}
			reader.Close();
			return result;
		}
		//

		// WRITE
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref VariantiTYpeDb vat, ref object obj, bool joined = false)
		{
			// filtri sui campi
			vat.vat_flag = 0;
			vat.vat_unused = "";
			// Normalization runs before any check, so a written row gets vat_flag 0, an empty
			// vat_unused, and the trimmed, upper-cased values from DbUtils.
			DbUtils.Trim<VariantiTYpeDb>(ref vat);
			DbUtils.ToUpper<VariantiTYpeDb>(ref vat);
			vat.vat_desc = vat.vat_desc.Trim();

			// controlli
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				// legge vat dal database
				VariantiTYpeDb dbVat = new VariantiTYpeDb();
				// The stored row is re-read with the write lock. If it is gone, or its
				// vat_last_update differs from the caller's copy, the write is refused, so the
				// caller must pass the timestamp it read.
				if (!Search(ref cmd, vat.vat_codice, ref dbVat, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

				// verifica se vat è stata modificata
				if (dbVat.vat_last_update != vat.vat_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}
			// The description is required only for insert and update; rewrite shares the update
			// SQL but skips this check.
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{
				// controlli obbligatorio
				if (String.IsNullOrWhiteSpace(vat.vat_desc))
					throw new RsaException(RsaException.CampoObbligatorioMsg + " : desc", RsaException.CampoObbligatorioErr);
			}

			// inserimento, modifica o cancellazione
			switch (msg)
			{
				case DbMessage.DB_INSERT:
					// The insert keeps the caller's vat_codice and, on a duplicate key, tries the
					// next number (7 taken becomes 8). vat_created_at is set again on each
					// attempt, and other ODBC errors propagate.
					while (true)
					{
						try
						{
							vat.vat_created_at = DateTime.Now;
							cmd.CommandText = DbUtils.SqlCommand<VariantiTYpeDb>(ref cmd, DbMessage.DB_INSERT, ref vat,
								"admin.vartype");
							cmd.ExecuteNonQuery();
						}
						catch (OdbcException e)
						{
							if (DbUtils.IsDupKeyErr(e))
							{
								vat.vat_codice++;
								continue;
							}
							throw;
						}
						break;
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand<VariantiTYpeDb>(ref cmd, DbMessage.DB_UPDATE, ref vat,
						"admin.vartype", "WHERE vat_codice = ?");
					// ODBC binds ? by position, so this parameter is added after the SET values
					// from SqlCommand to fill the WHERE clause.
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = vat.vat_codice;
					cmd.ExecuteNonQuery();
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.vartype WHERE vat_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = vat.vat_codice;
					cmd.ExecuteNonQuery();
					break;
			}
		}
		//
	}
}
