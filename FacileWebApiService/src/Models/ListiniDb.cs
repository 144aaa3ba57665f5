using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Listini di vendita: the price of one article in one price list, a row of admin.listini1
	/// keyed by lis_codice and lis_art. lis_netto is the price after the cascading discounts; the
	/// quantity bands (lis_qta_from_n .. lis_qta_to_n) give an extra discount lis_qta_sco_n.
	/// </summary>
	public class ListiniDb
	{
		public int lis_codice { get; set; }
		public string lis_art { get; set; }
		public double lis_prezzo { get; set; }
		public float lis_sco1 { get; set; }
		public float lis_sco2 { get; set; }
		public float lis_sco3 { get; set; }
		public float lis_sco4 { get; set; }
		public float lis_sco5 { get; set; }
		public float lis_sco6 { get; set; }
		public float lis_sco7 { get; set; }
		public double lis_netto { get; set; }
		public float lis_pr1 { get; set; }
		public float lis_pr2 { get; set; }
		public float lis_pr3 { get; set; }
		public float lis_pr4 { get; set; }
		public float lis_cpr_pr1 { get; set; }
		public float lis_cpr_pr2 { get; set; }
		public float lis_cpr_pr3 { get; set; }
		public float lis_cpr_pr4 { get; set; }
		public float lis_qta_from_0 { get; set; }
		public float lis_qta_from_1 { get; set; }
		public float lis_qta_from_2 { get; set; }
		public float lis_qta_from_3 { get; set; }
		public float lis_qta_from_4 { get; set; }
		public float lis_qta_from_5 { get; set; }
		public float lis_qta_to_0 { get; set; }
		public float lis_qta_to_1 { get; set; }
		public float lis_qta_to_2 { get; set; }
		public float lis_qta_to_3 { get; set; }
		public float lis_qta_to_4 { get; set; }
		public float lis_qta_to_5 { get; set; }
		public float lis_qta_sco_0 { get; set; }
		public float lis_qta_sco_1 { get; set; }
		public float lis_qta_sco_2 { get; set; }
		public float lis_qta_sco_3 { get; set; }
		public float lis_qta_sco_4 { get; set; }
		public float lis_qta_sco_5 { get; set; }
		public string lis_user { get; set; }
		public DateTime? lis_last_update { get; set; }
		public DateTime? lis_last_web_update { get; set; }

		// Joined fields
		public string lis_desc { get; set; }
		public string ana_desc1 { get; set; }
		public double ana_ult_pr_acquisto { get; set; }

		// Calculated fields
		public double mar { get; set; }
		public double ric { get; set; }
		public double new_price { get; set; }

		public ListiniDb()
		{
			ListiniDb self = this;
			DbUtils.Initialize(ref self);
		}

		/// <summary>
		/// Fields read from the join or calculated, never written to admin.listini1.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>
		{
			"lis_desc", "ana_desc1", "ana_ult_pr_acquisto", "mar", "ric", "new_price"
		};

		private static readonly string JoinQuery = @"
			SELECT listini1.*, tab_desc AS lis_desc, ana_desc1, ana_ult_pr_acquisto
			FROM admin.listini1
			LEFT JOIN admin.artanag ON lis_art = ana_codice
			LEFT JOIN admin.tabelle ON (tab_tipo = 11 AND tab_codice = lis_codice)";

		public static string GetTableDescription() => "Listini";

		public static string GetJoinQuery() => JoinQuery;

		public static List<string> GetJoinExcludeFields() => ExcludeFields;

		/// <summary>
		/// Looks up the price of an article in a list. A blank article with list 0 counts as found;
		/// when lis is null only the existence is tested.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, string codart, int codice, ref ListiniDb lis, bool joined = false, bool writeLock = false)
		{
			if (lis != null)
				DbUtils.Initialize(ref lis);

			if (codice == 0 && string.IsNullOrWhiteSpace(codart))
				return true;

			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand cmd2 = new OdbcCommand { Connection = conn };
					bool result = Search(ref cmd2, codart, codice, ref lis, joined, writeLock);
					conn.Close();
					return result;
				}
			}

			string strCmd;
			if (joined)
				strCmd = JoinQuery + " WHERE lis_codice = ? AND lis_art = ?";
			else
				strCmd = "SELECT * FROM admin.listini1 WHERE lis_codice = ? AND lis_art = ?";
			if (writeLock && !joined)
				strCmd += DbUtils.GetSearchLockString();

			cmd.CommandText = DbUtils.QueryAdapt(strCmd, 1, 0);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
			cmd.Parameters.Add("@art", OdbcType.VarChar).Value = (codart ?? "").Trim();

			OdbcDataReader dr = cmd.ExecuteReader();
			bool found = dr.HasRows;
			while (lis != null && dr.Read())
				DbUtils.SqlRead(ref dr, ref lis, joined ? null : ExcludeFields);
			dr.Close();

			return found;
		}

		/// <summary>
		/// Price of the article in the list for a quantity: the list row with the discount of the
		/// first quantity band holding qta applied to lis_prezzo and lis_netto. An article not in
		/// the list gives an empty row (lis_codice 0).
		/// </summary>
		public static ListiniDb GetPriceForQta(ref OdbcCommand cmd, string codart, int codice, double qta)
		{
			ListiniDb lis = new ListiniDb();
			if (codice == 0 || !Search(ref cmd, codart, codice, ref lis))
			{
				DbUtils.Initialize(ref lis);
				return lis;
			}

			float[] from = { lis.lis_qta_from_0, lis.lis_qta_from_1, lis.lis_qta_from_2, lis.lis_qta_from_3, lis.lis_qta_from_4, lis.lis_qta_from_5 };
			float[] to = { lis.lis_qta_to_0, lis.lis_qta_to_1, lis.lis_qta_to_2, lis.lis_qta_to_3, lis.lis_qta_to_4, lis.lis_qta_to_5 };
			float[] sco = { lis.lis_qta_sco_0, lis.lis_qta_sco_1, lis.lis_qta_sco_2, lis.lis_qta_sco_3, lis.lis_qta_sco_4, lis.lis_qta_sco_5 };
			for (int i = 0; i < sco.Length; i++)
			{
				// A band without discount is unused; a band with no upper bound runs to any quantity.
				if (sco[i] == 0 || qta < from[i] || (to[i] != 0 && qta > to[i]))
					continue;
				lis.lis_prezzo = Math.Round(lis.lis_prezzo - lis.lis_prezzo * (sco[i] / 100d), 5, MidpointRounding.AwayFromZero);
				PrezzoNetto(ref lis);
				break;
			}
			return lis;
		}

		/// <summary>
		/// Net price: each discount applies to what the previous ones left, every step rounded to
		/// 5 decimals. Stored in lis_netto and returned.
		/// </summary>
		public static double PrezzoNetto(ref ListiniDb lis)
		{
			double netto = lis.lis_prezzo;
			foreach (float sco in new[] { lis.lis_sco1, lis.lis_sco2, lis.lis_sco3, lis.lis_sco4, lis.lis_sco5, lis.lis_sco6, lis.lis_sco7 })
				netto -= Math.Round(netto * (sco / 100d), 5, MidpointRounding.AwayFromZero);
			lis.lis_netto = Math.Round(netto, 5, MidpointRounding.AwayFromZero);
			return lis.lis_netto;
		}

		/// <summary>
		/// Inserts, updates or deletes the price on the caller's command. The article and the list
		/// (table 11) must exist; updates and deletes refuse a row changed or deleted meanwhile.
		/// </summary>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ListiniDb lis, ref object obj, bool joined = false)
		{
			DbUtils.Trim(ref lis);
			lis.lis_art = (lis.lis_art ?? "").ToUpper();
			ListiniDb lisOld = new ListiniDb();

			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				if (!Search(ref cmd, lis.lis_art, lis.lis_codice, ref lisOld, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				if (lisOld.lis_last_update != lis.lis_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}

			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{
				ArtAnagDb ana = null;
				if (string.IsNullOrWhiteSpace(lis.lis_art) || !ArtAnagDb.Search(ref cmd, lis.lis_art, ref ana))
					throw new RsaException(RsaException.ArticoloMsg + " (" + lis.lis_art + ")", RsaException.ArticoloErr);
				TabelleDb tab = null;
				if (lis.lis_codice == 0 || !TabelleDb.Search(ref cmd, (short)TabTipo.TAB_LIS, lis.lis_codice, ref tab))
					throw new RsaException(RsaException.ListiniMsg + " (" + lis.lis_codice + ")", RsaException.ListiniErr);
				lis.lis_user = DbUtils.GetUtente() != null ? DbUtils.GetUtente().ute_desc : DbUtils.GetStartupOptions().User;
			}

			PrezzoNetto(ref lis);

			switch (msg)
			{
				case DbMessage.DB_INSERT:
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref lis, "admin.listini1", null, ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException oe)
					{
						if (DbUtils.IsDupKeyErr(oe))
							throw new RsaException(RsaException.DuplicateMsg + " (" + lis.lis_codice + " - " + lis.lis_art + ")", RsaException.DuplicateErr);
						throw;
					}
					Reload(ref cmd, ref lis, joined);
					break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref lis, "admin.listini1", "WHERE lis_codice = ? AND lis_art = ?", ExcludeFields);
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = lisOld.lis_codice;
					cmd.Parameters.Add("@art", OdbcType.VarChar).Value = lisOld.lis_art;
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref lis, joined);
					break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.listini1 WHERE lis_codice = ? AND lis_art = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = lisOld.lis_codice;
					cmd.Parameters.Add("@art", OdbcType.VarChar).Value = lisOld.lis_art;
					cmd.ExecuteNonQuery();
					break;

				// Sync load: inserts the row, or overwrites it when the key is already there; no
				// checks and no reload.
				case DbMessage.DB_BULK_INS:
					ListiniDb exists = null;
					if (Search(ref cmd, lis.lis_art, lis.lis_codice, ref exists, false, true))
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref lis, "admin.listini1", "WHERE lis_codice = ? AND lis_art = ?", ExcludeFields);
						cmd.Parameters.Add("@codice", OdbcType.Int).Value = lis.lis_codice;
						cmd.Parameters.Add("@art", OdbcType.VarChar).Value = lis.lis_art;
					}
					else
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref lis, "admin.listini1", null, ExcludeFields);
					cmd.ExecuteNonQuery();
					break;
			}
		}

		/// <summary>
		/// Rereads the saved row into lis so callers get the stamps set by the database.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref ListiniDb lis, bool joined)
		{
			if (!Search(ref cmd, lis.lis_art, lis.lis_codice, ref lis, joined))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
		}
	}
}
