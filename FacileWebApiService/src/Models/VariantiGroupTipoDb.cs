/*
 * Maps admin.vargrty rows, which pair a variant group with a variant type, and looks one up by
 * that pair. The lookup always joins admin.vartype so that vat_desc is filled.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;
using System.Web;

namespace FacileWebApiService.Models
{
	public class VariantiGroupTipoDb
	{
	
		// PUBLIC FIELDS
		public short vgt_flag { get; set; }
		public int vgt_gruppo { get; set; }
		public int vgt_tipo { get; set; }
		public string vgt_user { get; set; }
		public DateTime? vgt_created_at { get; set; }
		public DateTime? vgt_last_update { get; set; }
		public string vgt_unused { get; set; }
		//

		// QUERY CAMPI JOINED
		public string vat_desc { get; set; }
		//

		// NEW
		public VariantiGroupTipoDb()
		{
			VariantiGroupTipoDb vgt = this;
			DbUtils.Initialize<VariantiGroupTipoDb>(ref vgt);
		}
		//

		// BASIC STATIC METHODS
		public static string GetTableDescription()
		{
			return "Associazione varianti gruppo-tipo";
		}
		//

		// SEARCH
		public static bool Search(ref OdbcCommand cmd, int codGruppo, int codTipo, ref VariantiGroupTipoDb vgt, bool writeLock = false)
		{
			if (vgt != null)
				DbUtils.Initialize<VariantiGroupTipoDb>(ref vgt);
			// Both codes zero counts as found without any query, leaving the target initialized. A
			// single zero code still runs the query.
			if (codGruppo == 0 && codTipo == 0)
				return true;

			// non connesso: apre la connessione
			if (cmd == null)
			{
				using (OdbcConnection dbClient = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					dbClient.Open();
					OdbcCommand cmdlocal = new OdbcCommand { Connection = dbClient };
					bool ret = Search(ref cmdlocal, codGruppo, codTipo, ref vgt, writeLock);
					dbClient.Close();
					return ret;
				}
			}

			// connesso
			string stm = @"
			SELECT vargrty.*, vat_desc
			FROM admin.vargrty
			LEFT JOIN admin.vartype ON vgt_tipo = vat_codice
			WHERE vgt_gruppo = ? AND vgt_tipo = ?";
			// The lock clause follows the LEFT JOIN and WHERE, so unlike UtentiGrDb.Search it
			// applies to the joined query.
			if (writeLock)
				stm += DbUtils.GetSearchLockString();
			cmd.CommandText = DbUtils.QueryAdapt(stm, 1, 0);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@gruppo", OdbcType.Int).Value = codGruppo;
			cmd.Parameters.Add("@tipo", OdbcType.Int).Value = codTipo;
			OdbcDataReader reader = cmd.ExecuteReader();
			bool result = reader.HasRows;
			// A null target makes this an existence check, since the result comes from HasRows and
			// not from reading.
			while (vgt != null && reader.Read())
			{
				DbUtils.SqlRead<VariantiGroupTipoDb>(ref reader, ref vgt);
			}
			reader.Close();
			return result;
		}
		//
	}
}
