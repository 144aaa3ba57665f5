using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;

using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
	public class PNotaCcoDb
	{
		public int pco_codice { get; set; } // int(32) UNSIGNED
		public int pco_row { get; set; } // int(32) UNSIGNED
		public int pco_idx { get; set; } // int(32) UNSIGNED
		public int pco_cco { get; set; } // int(32) UNSIGNED
		public int pco_cms { get; set; } // int(32)
		public string pco_desc { get; set; } // varchar(255)
		public double pco_importo { get; set; } // decimal(15,2)
		public DateTime? pco_data { get; set; } // datetime
		public string pco_tipo { get; set; } // varchar(8)
		public string pco_user { get; set; } // varchar(255)
		public DateTime? pco_last_update { get; set; } // timestamp

		// extensions
		public string cco_desc { get; set; }
		public string cms_desc { get; set; }

		public PNotaCcoDb() { PNotaCcoDb self = this; DbUtils.Initialize(ref self); }

		// Database get routines --------------------------------------------------------
		
		public static string GetJoinQuery()
		{
			return JoinQuery;
		}

		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}

		public static string GetTableDescription()
		{
			return "Movimenti Contabilità analitica";
		}

		public static bool Search(ref OdbcCommand cmd, int codice, int row, int idx, ref PNotaCcoDb pco, bool joined = false, bool writeLock = false)
		{
			if (pco != null)
				DbUtils.Initialize(ref pco);

			// if dummy search return immediately
			if (codice == 0)
				return true;

			// Without a command, a private connection is opened for this lookup only and closed
			// before returning.
			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand prepCmd = new OdbcCommand{ Connection = conn };
					bool found = Search(ref prepCmd, codice, row, idx, ref pco, joined, writeLock);
					conn.Close();
					return found;
				}
			}

			string q = string.Empty;
			if (!joined)
				q = "SELECT * FROM admin.pnotacco WHERE pco_codice = ? AND pco_row = ? AND pco_idx = ?";
			else
				q = GetJoinQuery() + "  WHERE pco_codice = ? AND pco_row = ? AND pco_idx = ?";

			// wrta is used to read and lock the resultset for update
			if (writeLock && !joined)
				q = q + DbUtils.GetSearchLockString();

			cmd.CommandText = DbUtils.QueryAdapt(q);
			cmd.Parameters.Clear();

			cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
			cmd.Parameters.Add("@row", OdbcType.Int).Value = row;
			cmd.Parameters.Add("@idx", OdbcType.Int).Value = idx;
			OdbcDataReader readRec = cmd.ExecuteReader();
			bool hasRows = readRec.HasRows;

			// With pco null the query only tests existence: rows are never read, but hasRows is
			// still returned.
			while (pco != null && readRec.Read())
			{
				if (joined)
					DbUtils.SqlRead(ref readRec, ref pco);
				else
					DbUtils.SqlRead(ref readRec, ref pco, ExcludeFields);
			}
			readRec.Close();
			// HasRows is captured before reading, so the result reflects existence even when no
			// record object was supplied.
			return hasRows;
		}

		// Database write routines ------------------------------------------------------

		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref PNotaCcoDb pco, ref object obj, bool joined = false)
		{
			// in automatic mode, settings date and time is responsibility of the caller
			DbUtils.Trim(ref pco);

			// do checks
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
			{
				// check if record has been modified (exception is thrown)
				PNotaCcoDb dbSts = new PNotaCcoDb();
				if (!Search(ref cmd, pco.pco_codice, pco.pco_row, pco.pco_idx, ref dbSts, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				// Optimistic concurrency: the caller must send back the pco_last_update it read,
				// otherwise any difference is treated as a concurrent modification.
				if (dbSts.pco_last_update != pco.pco_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}
			// Cost center, project and journal line must all exist before an insert or update;
			// deletes skip these checks.
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
			{
				CenCostoDb cco = null;
				// A zero pco_cco or pco_cms reaches the lookup too, so whether it passes depends
				// on those searches.
				if (!CenCostoDb.Search(ref cmd, pco.pco_cco, ref cco))
					throw new RsaException(RsaException.CenCostoMsg, RsaException.CenCostoErr);

				CommesseDb cms = null;
            	if (!CommesseDb.Search(ref cmd, pco.pco_cms, ref cms))
                	throw new RsaException(RsaException.CommessaMsg, RsaException.CommessaErr);
	
				PNotaRowDb pnr = null;
				if (!PNotaRowDb.Search(ref cmd, pco.pco_codice, pco.pco_row, ref pnr))
					throw new RsaException(RsaException.PNotaMsg, RsaException.CommessaErr);
			}

			// do the job
			switch (msg)
			{
				case DbMessage.DB_INSERT:
					// no primary key in REPLACE INTO, must write SQL insert explicitly
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref pco, "admin.pnotacco", null, ExcludeFields);
						cmd.ExecuteNonQuery();

						// reload record (to get database changes)
						Reload(ref cmd, ref pco, joined);
					}
					catch (OdbcException oe)
					{
						// raise rsa exception for duplicate key error
						if (DbUtils.IsDupKeyErr(oe))
							throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
						throw;
					}
				break;

				case DbMessage.DB_UPDATE:
				case DbMessage.DB_REWRITE:
					// The update keys on the three key fields, which are appended as parameters
					// after those built for the SET clause.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref pco, "admin.pnotacco", "WHERE pco_codice = ? AND pco_row = ? AND pco_idx = ?", ExcludeFields);
					cmd.Parameters.Add("@cod"	, OdbcType.Int).Value = pco.pco_codice;
					cmd.Parameters.Add("@row"	, OdbcType.Int).Value = pco.pco_row;
					cmd.Parameters.Add("@idx"	, OdbcType.Int).Value = pco.pco_idx;
					cmd.ExecuteNonQuery();

					// reload record (to get database changes)
					Reload(ref cmd, ref pco, joined);
				break;

				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.pnotacco WHERE pco_codice = ? AND pco_row = ? AND pco_idx = ?");
					// Parameters are cleared here because the delete builds its command by hand
					// instead of through SqlCommand.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@cod"	, OdbcType.Int).Value = pco.pco_codice;
					cmd.Parameters.Add("@row"	, OdbcType.Int).Value = pco.pco_row;
					cmd.Parameters.Add("@idx"	, OdbcType.Int).Value = pco.pco_idx;
					cmd.ExecuteNonQuery();
				break;
			}
		}

		// Extensions -------------------------------------------------------------------

		public static void Reload(ref OdbcCommand cmd, ref PNotaCcoDb pco, bool joined)
		{
			// reload record from database (to get changes)
			if (!Search(ref cmd, pco.pco_codice, pco.pco_row, pco.pco_idx, ref pco, joined))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
		}

		// fields to exlude from join query (elements of join that must be excluded explicitly, and not read from the table -----------

		private static readonly List<string> ExcludeFields = new List<string>()
		{"cco_desc", "cms_desc"
		};

		// Joined query returns all the fields in the select plus other joined tables joined in the select

		private static readonly string JoinQuery = @"
			SELECT pnotacco.*, cco_desc, cms_desc
			FROM admin.pnotacco
			LEFT JOIN admin.commesse ON (pco_cms = cms_codice) 
			LEFT JOIN admin.cencosto ON (pco_cco = cco_codice)";
	}
}
