/*
 * Maps admin.varterm rows, variant terms keyed by type and code, and reads or writes them over
 * ODBC. Write follows the same flow as VariantiTYpeDb.Write: normalize the fields, check for
 * update and delete that the stored row is unchanged, require a description, then run the SQL. On
 * insert and update it also confirms through VariantiTYpeDb.Search that the referenced type
 * exists.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;
using System.Web;

namespace FacileWebApiService.Models
{
	public class VariantiTerminiDb
	{
	
		// PUBLIC FIELDS
		public short vte_flag { get; set; }
		public int vte_tipo { get; set; }
		public int vte_codice { get; set; }
		public string vte_desc { get; set; }
		public string vte_user { get; set; }
		public DateTime? vte_created_at { get; set; }
		public DateTime? vte_last_update { get; set; }
		public string vte_unused { get; set; }
		//

		// NEW
		public VariantiTerminiDb()
		{
			VariantiTerminiDb vte = this;
			DbUtils.Initialize<VariantiTerminiDb>(ref vte);
		}
		//


		// BASIC STATIC METHODS
		public static string GetTableDescription()
		{
			return "Termini Varianti";
		}
		//

		// SEARCH
		public static bool Search(ref OdbcCommand cmd, int tipo, int codice, ref VariantiTerminiDb vte, bool writeLock = false)
		{
			if (vte != null)
				DbUtils.Initialize<VariantiTerminiDb>(ref vte);
			// Either key at zero counts as found without a query, leaving the target initialized.
			// With tipo 5 and codice 0, for example, the method returns true and the target is
			// untouched.
			if (tipo == 0)
				return true;
			if (codice == 0)
				return true;

			// non connesso: apre la connessione
			if (cmd == null)
			{
				using (OdbcConnection dbClient = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					dbClient.Open();
					OdbcCommand cmdlocal = new OdbcCommand { Connection = dbClient };
					bool ret = Search(ref cmdlocal, tipo, codice, ref vte, writeLock);
					dbClient.Close();
					return ret;
				}
			}

			// connesso
			string stm = "SELECT * FROM admin.varterm WHERE vte_tipo = ? AND vte_codice = ?";
			if (writeLock)
				stm += DbUtils.GetSearchLockString();
			cmd.CommandText = DbUtils.QueryAdapt(stm, 1, 0);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@tipo", OdbcType.Int).Value = tipo;
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
			OdbcDataReader reader = cmd.ExecuteReader();
			bool result = reader.HasRows;
			while (vte != null && reader.Read())
			{
				DbUtils.SqlRead<VariantiTerminiDb>(ref reader, ref vte);
			}
			reader.Close();
			return result;
		}
		//

		// WRITE
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref VariantiTerminiDb vte, ref object obj, bool joined = false)
		{
			// filtri sui campi
			vte.vte_flag = 0;
			vte.vte_unused = "";
			DbUtils.Trim<VariantiTerminiDb>(ref vte);
			DbUtils.ToUpper<VariantiTerminiDb>(ref vte);
			vte.vte_desc = vte.vte_desc.Trim();

			// vars
			VariantiTYpeDb dbVat;

			// controlli
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				// legge vte dal database
				VariantiTerminiDb dbVte = new VariantiTerminiDb();
				// For update and delete, a zero tipo or codice passes this existence check without
				// a query. dbVte then stays initialized, and its vte_last_update is what the
				// caller's copy is compared with.
				if (!Search(ref cmd, vte.vte_tipo, vte.vte_codice, ref dbVte, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

				// verifica se vte è stata modificato
				if (dbVte.vte_last_update != vte.vte_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{
				// controlli obbligatorio
				if (String.IsNullOrWhiteSpace(vte.vte_desc))
					throw new RsaException(RsaException.CampoObbligatorioMsg + " : desc", RsaException.CampoObbligatorioErr);

				// legge type dal database
				dbVat = null;
				// A null target makes the type lookup an existence check only. Because
				// VariantiTYpeDb.Search treats code 0 as found, a term with vte_tipo 0 passes.
				if (!VariantiTYpeDb.Search(ref cmd, vte.vte_tipo, ref dbVat))
					throw new RsaException(RsaException.VariantiTypeMsg, RsaException.VariantiTypeErr);
			}

			// inserimento, modifica o cancellazione
			switch (msg)
			{
				case DbMessage.DB_INSERT:
					// The insert keeps the caller's vte_codice and, on a duplicate key, retries
					// with the next code under the same vte_tipo. Other ODBC errors propagate.
					while (true)
					{
						try
						{
							vte.vte_created_at = DateTime.Now;
							cmd.CommandText = DbUtils.SqlCommand<VariantiTerminiDb>(ref cmd, DbMessage.DB_INSERT, ref vte,
								"admin.varterm");
							cmd.ExecuteNonQuery();
						}
						catch (OdbcException e)
						{
							if (DbUtils.IsDupKeyErr(e))
							{
								vte.vte_codice++;
								continue;
							}
							throw;
						}
						break;
					}
					break;
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand<VariantiTerminiDb>(ref cmd, DbMessage.DB_UPDATE, ref vte,
						"admin.varterm", "WHERE vte_tipo = ? AND vte_codice = ?");
					// These parameters follow the SET values from SqlCommand in the order of the
					// WHERE placeholders, vte_tipo then vte_codice, since ODBC binds by position.
					cmd.Parameters.Add("@tipo", OdbcType.Int).Value = vte.vte_tipo;
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = vte.vte_codice;
					cmd.ExecuteNonQuery();
					break;
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					cmd.CommandText = "DELETE FROM admin.varterm WHERE vte_tipo = ? AND vte_codice = ?";
					// Clearing is needed because cmd still holds parameters from the earlier
					// locked search.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@tipo", OdbcType.Int).Value = vte.vte_tipo;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = vte.vte_codice;
					cmd.ExecuteNonQuery();
					break;
			}
		}
		//
	}
}
