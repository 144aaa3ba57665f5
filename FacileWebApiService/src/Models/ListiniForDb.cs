/*
 * Maps a row of admin.listfor and reads one such row over ODBC. The constructor passes each new
 * instance to DbUtils.Initialize. Search does the same to its target before filling it, so a
 * search that finds nothing leaves the object as Initialize set it, not with earlier values.
 * Search runs either on the caller's command or, when none is given, on a temporary connection of
 * its own.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models {
	public class ListiniForDb {
		public short lfo_flag {
            get;
            set;
        }
		public int lfo_forn {
            get;
            set;
        }
		public short lfo_tablis {
            get;
            set;
        }
		public int lfo_codlis {
            get;
            set;
        }
		public string lfo_art {
            get;
            set;
        }
		public string lfo_artexp {
            get;
            set;
        }
		public string lfo_artfor {
            get;
            set;
        }
		public string lfo_desc {
            get;
            set;
        }
		public double lfo_prezzo {
            get;
            set;
        }
		public double lfo_sco1 {
            get;
            set;
        }
		public double lfo_sco2 {
            get;
            set;
        }
		public double lfo_sco3 {
            get;
            set;
        }
		public double lfo_sco4 {
            get;
            set;
        }
		public double lfo_sco5 {
            get;
            set;
        }
		public double lfo_sco6 {
            get;
            set;
        }
		public double lfo_sco7 {
            get;
            set;
        }
		public double lfo_netto {
            get;
            set;
        }
		public string lfo_barcode {
            get;
            set;
        }
		public string lfo_user {
            get;
            set;
        }
		public DateTime? lfo_last_update {
            get;
            set;
        }
		public double lfo_selling_price {
            get;
            set;
        }
		public int lfo_rep {
            get;
            set;
        }
		public int lfo_mer {
            get;
            set;
        }
		public int lfo_mar {
            get;
            set;
        }
		public int lfo_sta {
            get;
            set;
        }
		public int lfo_mis {
            get;
            set;
        }
		public int lfo_iva {
            get;
            set;
        }
		public int lfo_ta1 {
            get;
            set;
        }
		public int lfo_ta2 {
            get;
            set;
        }
		public int lfo_ta3 {
            get;
            set;
        }
		public string lfo_gruppo {
            get;
            set;
        }
		public string lfo_sottog {
            get;
            set;
        }
		public float lfo_pezzi_conf {
            get;
            set;
        }
		public float lfo_old_prezzo {
            get;
            set;
        }
		public float lfo_old_sco1 {
            get;
            set;
        }
		public float lfo_old_sco2 {
            get;
            set;
        }
		public float lfo_old_sco3 {
            get;
            set;
        }
		public float lfo_old_sco4 {
            get;
            set;
        }
		public float lfo_old_sco5 {
            get;
            set;
        }
		public float lfo_old_sco6 {
            get;
            set;
        }
		public float lfo_old_sco7 {
            get;
            set;
        }
		public float lfo_old_netto {
            get;
            set;
        }
		public DateTime? lfo_valido_dal {
            get;
            set;
        }
		public string lfo_unused {
            get;
            set;
        }
		public ListiniForDb() {
            ListiniForDb self = this;
            DbUtils.Initialize(ref self, false);
		}

		public static string GetTableDescription() {
			return "Listini Fornitori";
		}

		/// <summary>
		/// Looks up by supplier code and supplier article code, matching lfo_artfor rather than
		/// lfo_art, and returns whether any row matched. It returns true without querying only when
		/// codfor is 0 and codice is null, empty or blank. A blank code with a non-zero supplier,
		/// or the reverse, still runs the query.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int codfor, string codice, ref ListiniForDb lfo, bool writeLock = false) {
			if (lfo != null) { DbUtils.Initialize(ref lfo, false); }
			if (codfor == 0 && string.IsNullOrWhiteSpace(codice)) { return true; }
			// With no command, it opens a connection from DbUtils.GetConnectionString(0, false),
			// repeats the search on a temporary command, closes the connection and passes the
			// result through.
			if (cmd == null) {
				using (var cn = new OdbcConnection(DbUtils.GetConnectionString(0, false))) {
					cn.Open();
					var localCmd = new OdbcCommand() { Connection = cn };
					var esito = Search(ref localCmd, codfor, codice, ref lfo, writeLock);
					cn.Close();
					return esito;
				}
			} else {
				// Placeholders bind by position, so the article parameter must be added before the
				// supplier one, as in the WHERE clause. With writeLock the lock clause from
				// DbUtils goes at the end.
				var query = "SELECT * FROM admin.listfor WHERE lfo_artfor = ? AND lfo_forn = ?";
				if (writeLock) { query += DbUtils.GetSearchLockString(); }
				cmd.CommandText = DbUtils.QueryAdapt(query, 1L, 0L);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@art", OdbcType.VarChar).Value = codice;
				cmd.Parameters.Add("@forn", OdbcType.Int).Value = codfor;
				var dr = cmd.ExecuteReader();
				// found is read from HasRows before any row, so it is true even with a null lfo.
				// With several matches, each row is read into lfo and the last one remains.
				var found = dr.HasRows;
				while (lfo != null && dr.Read()) {
					DbUtils.SqlRead(ref dr, ref lfo, null, false);
				}
				dr.Close();
				return found;
			}
		}
	}
}
