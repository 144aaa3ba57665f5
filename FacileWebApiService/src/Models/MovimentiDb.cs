using System;
using System.Collections.Generic;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System.Data.Odbc;
using System.Diagnostics;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Instances are the record passed by ref to the DbUtils read and write helpers; mov_*
	/// properties correspond to columns, while the names in ExcludeFields come only from the join
	/// query or are filled in code.
	/// </summary>
	public class MovimentiDb
	{
		/// <summary>
		/// Together with mov_anno this is the row key: every lookup, update and delete in this
		/// class filters on mov_anno and mov_serial. Blank proposes MAX+1 within the year, and
		/// Write bumps it on duplicate-key errors.
		/// </summary>
		public int mov_serial { get; set; }

		public int mov_cod_doc { get; set; }

		public double mov_sco1 { get; set; }

		/// <summary>
		/// A null value makes every lifted &gt;= or &lt; comparison against it false, so a movement
		/// without a date never advances a last-purchase or last-sale date in MoveMaga.
		/// </summary>
		public DateTime? mov_data { get; set; }

		public int mov_dep { get; set; }

		public int mov_age { get; set; }

		public int mov_cau { get; set; }

		public int mov_mis { get; set; }

		/// <summary>
		/// Relation of the counterparty in mov_cli_for: the join reads the customer description
		/// when 0 and the supplier description when 1. Blank sets 2 on a first row, and Write
		/// forces a value that the causal's cau_relaz_0/1/2 flags allow.
		/// </summary>
		public int mov_rel { get; set; }

		public int mov_cli_for { get; set; }

		/// <summary>
		/// Write also accepts a barcode here and replaces it with the master ana_codice once the
		/// barcode lookup resolves it.
		/// </summary>
		public string? mov_codice { get; set; } = null;

		public DateTime? mov_d_doc { get; set; }

		public DateTime? mov_d_fat { get; set; }

		/// <summary>
		/// Multiplies the line total in Recalc and, together with the item's own factor, the
		/// associated item's quantity in MoveMaga; Blank resets it to 1 on every new row.
		/// </summary>
		public double mov_coef_mol { get; set; }

		/// <summary>
		/// Gross quantity: Recalc subtracts tare and goods discount from it for the total, while
		/// MoveMaga subtracts only the tare for stock.
		/// </summary>
		public double mov_quantita { get; set; }

		public double mov_prezzo { get; set; }

		public string? mov_note_free { get; set; } = null;

		public short mov_sost { get; set; }

		public short mov_tipo_ven { get; set; }

		public short mov_tab_ope { get; set; }

		/// <summary>
		/// When this is 0, Write also resets mov_tab_ope to 0 before saving, so the operator pair
		/// is either fully set or fully empty.
		/// </summary>
		public int mov_cod_ope { get; set; }

		public int mov_dst { get; set; }

		/// <summary>
		/// Write forces this from the causal: 0 when cau_tipo_0 is 1, otherwise 1. MoveMaga treats
		/// 0 as the purchase side (with mov_rel 1) and any other value as the sales side (with
		/// mov_rel 0); Blank seeds 2 on a first row.
		/// </summary>
		public int mov_tipo { get; set; }

		public int mov_storico { get; set; }

		public double mov_pr_acquisto { get; set; }

		public double mov_spese { get; set; }

		public double mov_pr_base { get; set; }

		public int mov_trasf { get; set; }

		/// <summary>
		/// First step of the discount cascade in Recalc; mov_sco1 to mov_sco7 then apply in order,
		/// each to what remains after the previous ones. Blank carries only this discount over from
		/// the previous row of a document.
		/// </summary>
		public double mov_sco { get; set; }

		public short mov_tip_doc { get; set; }

		public int mov_num_car { get; set; }

		public int mov_row { get; set; }

		public double mov_pimp { get; set; }

		/// <summary>
		/// Package count: multiplies mov_tara_imballo in the tare and is added to or subtracted
		/// from the aco_colli and aco_colli_sca counters.
		/// </summary>
		public int mov_colli { get; set; }

		/// <summary>
		/// When nonzero, MoveMaga still moves quantities but leaves the last purchase date and last
		/// purchase price untouched on both the counter and the item master.
		/// </summary>
		public int mov_apertura { get; set; }

		public double mov_prezfor { get; set; }

		public float mov_sco2 { get; set; }

		public float mov_sco3 { get; set; }

		public short mov_posid { get; set; }

		public bool mov_gest_lotto { get; set; }

		public string? mov_lotto { get; set; } = null;

		public string? mov_sscc { get; set; } = null;

		public string? mov_gtin { get; set; } = null;

		public DateTime? mov_scadenza { get; set; }

		public string? mov_gruppo { get; set; } = null;

		public int mov_partita { get; set; }

		/// <summary>
		/// Line value computed by Recalc and rounded to 2 decimals; MoveMaga and UnMoveMaga add it
		/// to, or subtract it from, every aco_val_* counter.
		/// </summary>
		public double mov_totale { get; set; }

		/// <summary>
		/// Write copies the item's ana_iva here when this is 0.
		/// </summary>
		public int mov_iva { get; set; }

		public int mov_pag { get; set; }

		/// <summary>
		/// Recalc rebuilds this from mov_tara_altre + mov_colli * mov_tara_imballo when forced or
		/// when either component is nonzero; it is subtracted from mov_quantita for both the total
		/// and the stock quantity.
		/// </summary>
		public double mov_tara { get; set; }

		/// <summary>
		/// Time of day only; Blank, and Write when it is zero, fill it from the current clock
		/// truncated to whole seconds.
		/// </summary>
		public TimeSpan mov_time { get; set; }

		public int mov_anno { get; set; }

		/// <summary>
		/// Section, also part of the item counter key; Write turns 0 into 1 and Blank sets 1 on a
		/// first row.
		/// </summary>
		public int mov_sez { get; set; }

		public string? mov_destag { get; set; } = null;

		public string? mov_user { get; set; } = null;

		/// <summary>
		/// Optimistic concurrency token: Write rejects every message that touches an existing row
		/// when this differs from the value currently stored for the same year and serial, so
		/// callers must send back the value they last read.
		/// </summary>
		public DateTime? mov_last_update { get; set; }

		/// <summary>
		/// Flat amount subtracted from the line total after price × quantity; a nonzero value also
		/// makes MoveMaga record the net price instead of list price plus discounts on the counter.
		/// </summary>
		public double mov_sco_val { get; set; }

		/// <summary>
		/// Like mov_conai, mov_raee and mov_contrassegni, this is a per-unit charge that Recalc
		/// adds to the discounted unit price unless netto is requested.
		/// </summary>
		public float mov_accise { get; set; }

		public float mov_contrassegni { get; set; }

		public float mov_raee { get; set; }

		public float mov_conai { get; set; }

		public float mov_sco4 { get; set; }

		public float mov_sco5 { get; set; }

		public float mov_sco6 { get; set; }

		public float mov_sco7 { get; set; }

		/// <summary>
		/// Quantity given as goods discount: Recalc subtracts it from the quantity used for the
		/// total and for the returned unit price, but MoveMaga's stock quantity keeps it.
		/// </summary>
		public double mov_sco_mer { get; set; }

		public string? mov_ubicazione { get; set; } = null;

		public string? mov_riferimento { get; set; } = null;

		/// <summary>
		/// When true, Recalc always rebuilds mov_tara from its components, even when both are zero,
		/// which yields a tare of 0.
		/// </summary>
		public bool mov_tara_recalc { get; set; }

		public float mov_tara_altre { get; set; }

		public float mov_tara_imballo { get; set; }

		public int mov_cms { get; set; }

		public int mov_cco { get; set; }

		public string? mov_n_doc { get; set; } = null;

		public string? mov_n_fat { get; set; } = null;

		/// <summary>
		/// On the secondary movement Write overwrites this with a fixed text naming the originating
		/// deposit.
		/// </summary>
		public string? mov_note { get; set; } = null;

		public short mov_tab_ori { get; set; }

		public int mov_cod_ori { get; set; }

		public short mov_tab_ven { get; set; }

		public int mov_cod_ven { get; set; }

		public float mov_margine { get; set; }

		public short mov_tipo_sconti { get; set; }

		public string? mov_gift_card { get; set; }

		public float mov_umidita { get; set; }

		public float mov_peso_specifico { get; set; }

		public float mov_proteine {  get; set; }

		public string? mov_polymer {  get; set; }

		public float mov_imballaggi { get; set; }

		#region campi del join
		
		public string? ana_desc1 { get; set; } = null;

		/// <summary>
		/// Together with cau_gest_seriali and the company flag dit_gest_seriali, this decides
		/// whether a joined Search also loads the serial codes.
		/// </summary>
		public bool ana_gest_seriali { get; set; }

		public string? age_desc { get; set; }

		public string? mis_desc { get; set; }

		public string? mis_abbr { get; set; }

		public string? dep_desc { get; set; }

		public string? cau_desc { get; set; }

		public short cau_commessa { get; set; }

		public short cau_ccosto { get; set; }

		/// <summary>
		/// Search tests this with &gt; 0, so any positive value enables serial loading for the
		/// causal.
		/// </summary>
		public short cau_gest_seriali { get; set; }

		/// <summary>
		/// Filled by the CASE in the join query: customer description for mov_rel 0, supplier
		/// description for mov_rel 1, null otherwise.
		/// </summary>
		public string? cli_for_desc { get; set; }

		public string? dst_desc { get; set; }

		public string? ori_desc { get; set; }

		public string? ope_desc { get; set; }

		public string? cms_desc { get; set; }

		public string? cco_desc { get; set; }

		public string? ven_desc { get; set; }

		public string? img_data { get; set; } = null; // The image of the item, base64 encoded

		/// <summary>
		/// Stays null unless a joined Search finds at least one serial row, so readers must handle
		/// null.
		/// </summary>
		public List<string> serials { get; set; } = null;

		/// <summary>
		/// Returns the shared static list itself, not a copy, so a caller that modifies it changes
		/// the exclusion set for every later read and write.
		/// </summary>
		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}

		public static string GetJoinQuery()
		{
			return JoinQuery;
		}

		/// <summary>
		/// The default counts over storico1; with storico false the table name is swapped by plain
		/// text replacement, which relies on "storico1" appearing only in the FROM clause. Note
		/// that GetTableName has the opposite default, where false means movimen2.
		/// </summary>
		public static string GetCountQuery(bool storico = true)
		{
			if (!storico)
				return CountQuery.Replace("storico1","movimen2");

			return CountQuery;
		}

		// Field used for secondary cau and dep
		private int _cod_al_cau = 0;
		private int _cod_al_dep = 0;

		/// <summary>
		/// The secondary causal and deposit are plain private fields rather than mov_* properties.
		/// Write reads them only for DB_INSERT, and only when both are nonzero, to create a second
		/// movement; Blank copies them from the previous row.
		/// </summary>
		public void SetSecondaryCau(int val)
		{
			_cod_al_cau = val;
		}

		public void SetSecondaryDep(int val)
		{
			_cod_al_dep = val;
		}

		/// <summary>
		/// Returns 0 until a setter is called, because both the field initializer and the
		/// constructor set 0.
		/// </summary>
		public int GetSecondaryCau()
		{
			return _cod_al_cau;
		}

		public int GetSecondaryDep()
		{
			return _cod_al_dep;
		}

		#endregion

		/// <summary>
		/// Properties that are not columns of movimen2 or storico1. This list is passed as the
		/// exclusion set on every insert or update of a movement and on non-joined reads, so any
		/// new joined or computed property must be added here as well.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string>() {
			"ana_desc1", "ana_gest_seriali",
			"age_desc", "mis_desc", "mis_abbr", "dep_desc", "cau_desc", "cau_commessa", "cau_ccosto", "cau_gest_seriali", "cli_for_desc", "dst_desc", "ori_desc", "ope_desc", "cms_desc", "cco_desc", "ven_desc", 
			"img_data",
			"serials" };

		/// <summary>
		/// Every join is a LEFT JOIN, so the movement row is returned even when a code has no
		/// match, with the description left null. admin.tabelle is joined three times under the
		/// aliases ope, ven and ori, each on a (type, code) pair, and images are limited to
		/// img_formato 1. Search appends its own WHERE on year and serial; if a join still yields
		/// several rows, Search's read loop keeps the last one.
		/// </summary>
		private static readonly string JoinQuery =
			@"
			SELECT movimen2.*, ana_desc1, ana_gest_seriali, age_desc, mis_desc, mis_abbr, dep_desc, cau_desc, cau_commessa, cau_ccosto, cau_gest_seriali, dst_desc, ori.tab_desc AS ori_desc, ope.tab_desc AS ope_desc, cms_desc, cco_desc, ven.tab_desc AS ven_desc, img_data,
			CASE
				WHEN mov_rel = 0 THEN cli_desc
				WHEN mov_rel = 1 THEN for_desc
				ELSE NULL
			END AS cli_for_desc, serials = null
			FROM admin.movimen2
			LEFT JOIN admin.artanag  ON (mov_codice = ana_codice)
			LEFT JOIN admin.agenti1 ON mov_age = age_codice
			LEFT JOIN admin.misure ON mov_mis = mis_codice
			LEFT JOIN admin.depositi ON mov_dep = dep_codice
			LEFT JOIN admin.caumaga1 ON mov_cau = cau_codice
			LEFT JOIN admin.clienti1 ON (mov_cli_for = cli_codice AND mov_rel = 0)
			LEFT JOIN admin.fornito1 ON (mov_cli_for = for_codice AND mov_rel = 1)
			LEFT JOIN admin.destina1 ON (mov_dst = dst_codice)
			LEFT JOIN admin.tabelle ope ON (mov_tab_ope = ope.tab_tipo AND mov_cod_ope = ope.tab_codice)
			LEFT JOIN admin.tabelle ven ON (mov_tab_ven = ven.tab_tipo AND mov_cod_ven = ven.tab_codice)
			LEFT JOIN admin.tabelle ori ON (mov_tab_ori = ori.tab_tipo AND mov_cod_ori = ori.tab_codice)
			LEFT JOIN admin.commesse ON mov_cms = cms_codice
			LEFT JOIN admin.cencosto ON mov_cco = cco_codice
			LEFT JOIN admin.artimag2 ON (mov_codice = img_codice AND img_formato = 1)
		";

		/// <summary>
		/// Joins fewer tables than JoinQuery, with a single unaliased admin.tabelle join on the
		/// operator pair, and has no WHERE of its own.
		/// </summary>
		private static readonly string CountQuery =
			@"
			SELECT COUNT(*)
			FROM admin.storico1
			LEFT JOIN admin.artanag  ON (mov_codice = ana_codice)
			LEFT JOIN admin.agenti1 ON mov_age = age_codice
			LEFT JOIN admin.depositi ON mov_dep = dep_codice
			LEFT JOIN admin.caumaga1 ON mov_cau = cau_codice
			LEFT JOIN admin.clienti1 ON (mov_cli_for = cli_codice AND mov_rel = 0)
			LEFT JOIN admin.fornito1 ON (mov_cli_for = for_codice AND mov_rel = 1)
			LEFT JOIN admin.destina1 ON (mov_dst = dst_codice)
			LEFT JOIN admin.tabelle ON (mov_tab_ope = tab_tipo AND mov_cod_ope = tab_codice)
			LEFT JOIN admin.commesse ON mov_cms = cms_codice
			LEFT JOIN admin.cencosto ON mov_cco = cco_codice
		";

		// Constructor
		public MovimentiDb()
		{
			// In a class, this is read-only and cannot be passed by ref, so a local copy of the
			// reference goes to DbUtils.Initialize; since the copy points at the same object, the
			// initialization applies to this instance, and the secondary fields are then set to 0.
			MovimentiDb self = this;
			DbUtils.Initialize(ref self);

			_cod_al_cau = 0;
			_cod_al_dep = 0;
		}

		#region DB Operations

		/// <summary>
		/// Default false gives the live table; true gives the storico1 mirror used by
		/// AddMovStorico, UpgMovStorico and DelMovStorico.
		/// </summary>
		public static string GetTableName(bool storico = false)
		{
			if (!storico)
				return "admin.movimen2";
			else
				return "admin.storico1";
		}

		/// <summary>
		/// Returns whether a row with this year and serial exists and, when mov is not null, loads
		/// the row into it; pass a null mov for a pure existence check. joined selects the
		/// descriptive join query, and writeLock appends DbUtils' search lock clause, but only to
		/// the plain query.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int anno, int codice, ref MovimentiDb? mov, bool joined = false, bool writeLock = false)
		{
			if (mov != null)
				DbUtils.Initialize(ref mov);

			// Serial 0 counts as a new movement: the method reports it as found without touching
			// the database and leaves mov as initialized above, so Reload does not throw for
			// serial 0.
			if (codice == 0)
				return true;

			// Without a command, a temporary connection is opened and closed here around a
			// recursive call; the caller's cmd stays null, because the new command lives only in
			// cmdn.
			if (cmd == null)
			{
				using (OdbcConnection MyConn = new(DbUtils.GetConnectionString()))
				{
					MyConn.Open();
					OdbcCommand cmdn = new()
					{
						Connection = MyConn
					};
					bool l_found = Search(ref cmdn, anno, codice, ref mov, joined, writeLock);
					MyConn.Close();
					return l_found;
				}
			}
			else
			{
                string l_query;
                // Both query variants bind the same two placeholders, year then serial, in that
                // order, matching the two parameters added below.
                if (!joined)
                    l_query = "SELECT * FROM admin.movimen2 WHERE mov_anno = ? AND mov_serial = ?";
                else
                    l_query = MovimentiDb.GetJoinQuery() + " WHERE mov_anno = ? AND mov_serial = ?";

                if (writeLock && !joined)
                    l_query += DbUtils.GetSearchLockString();

                cmd.CommandText = DbUtils.QueryAdapt(l_query, 1);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
				// HasRows is captured before any Read, so the result is correct even when mov is
				// null and the loop below reads nothing.
				OdbcDataReader l_Reader = cmd.ExecuteReader();
				bool l_found = l_Reader.HasRows;
				// Every row is read into the same object; the year/serial key should give one row,
				// and if there are several the last one wins.
				while (mov != null && l_Reader.Read())
				{
					// The plain SELECT * has none of the join columns, so the excluded names are
					// skipped; the joined query returns them all.
					if (!joined)
						DbUtils.SqlRead(ref l_Reader, ref mov, ExcludeFields);
					else
						DbUtils.SqlRead(ref l_Reader, ref mov);
				}
				l_Reader.Close();

				// check if item is serial managed and read also the codes related
				if (mov != null && l_found && joined && DbUtils.GetImpoOptions().dit_gest_seriali && mov.ana_gest_seriali && mov.cau_gest_seriali > 0)
				{
					// Serial codes are loaded only for a joined read of a found row, and only when
					// serial tracking is on for the company, the item and the causal. The reader
					// above has been closed first because the same command is reused.
					string querySer = "SELECT smv_serial FROM admin.serimov WHERE smv_anno = ? AND smv_cod_mov = ? AND smv_dep = ? AND smv_codice = ?";

					cmd.CommandText = DbUtils.QueryAdapt(querySer, 0);
					cmd.Parameters.Clear();

					cmd.Parameters.Add("@anno", OdbcType.Int).Value = mov.mov_anno;
					cmd.Parameters.Add("@serial", OdbcType.Int).Value = mov.mov_serial;
					cmd.Parameters.Add("@dep", OdbcType.Int).Value = mov.mov_dep;
					// Serial rows are matched on year, movement serial, deposit and item code, all
					// taken from the row just read; a null item code is sent as an empty string.
					cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = mov.mov_codice ?? "";

					l_Reader = cmd.ExecuteReader();
					while (mov != null && l_Reader.Read())
					{
						// A null serial cell is kept as an empty string, so the list gets one
						// entry per serial row.
						string comp = "";
						if (!l_Reader.IsDBNull(l_Reader.GetOrdinal("smv_serial")))
							comp = l_Reader.GetString(l_Reader.GetOrdinal("smv_serial")).Trim();

						if (mov.serials == null)
							mov.serials = new();
						mov.serials.Add(comp);
					}
					l_Reader.Close();
				}

				// The result reflects only the movement lookup; the number of serial rows does not
				// affect it.
				return l_found;
			}
		}

		/// <summary>
		/// Prepares mov for a new row. With first true it starts a document from scratch; otherwise
		/// it keeps the document-level fields the object currently holds and drops the rest. In
		/// both cases it assigns the year and a candidate serial, and an anno of 0 means the
		/// company's current year, dit_anno.
		/// </summary>
		public static void Blank(ref OdbcCommand? cmd, ref MovimentiDb mov, bool first, int anno = 0)
		{
			// Without a command, a connection scoped to this call is opened, and a command on it
			// is stored into the caller's ref parameter before the method recurses.
			if (cmd == null)
			{
				using OdbcConnection MyConn = new(DbUtils.GetConnectionString());
				MyConn.Open();
				cmd = new()
				{
					Connection = MyConn
				};
				Blank(ref cmd, ref mov, first, anno);
			}
			else
			{
				// Clear the fields that don't belong anymore to the current documenti
				if (!first)
				{
					// MemberwiseClone keeps the previous values while mov is re-initialized in
					// place; only the fields copied back below carry over from the previous row.
					MovimentiDb curr_mov = (MovimentiDb)mov.MemberwiseClone();
					DbUtils.Initialize(ref mov);

					mov.mov_data = curr_mov.mov_data;
					mov.mov_time = curr_mov.mov_time;
					mov.mov_dep = curr_mov.mov_dep;
					mov.mov_age = curr_mov.mov_age;
					mov.mov_cau = curr_mov.mov_cau;
					mov.mov_rel = curr_mov.mov_rel;
					mov.mov_cli_for = curr_mov.mov_cli_for;
					mov.SetSecondaryDep(curr_mov.GetSecondaryDep());
					mov.SetSecondaryCau(curr_mov.GetSecondaryCau());
					mov.mov_n_doc = curr_mov.mov_n_doc;
					mov.mov_n_fat = curr_mov.mov_n_fat;
					mov.mov_d_doc = curr_mov.mov_d_doc;
					mov.mov_d_fat = curr_mov.mov_d_fat;
					mov.mov_sco = curr_mov.mov_sco;
					// Conversion factor and quantity restart at 1 for each new row, while the item
					// code, price and row discounts mov_sco1 to mov_sco7 are not copied back; only
					// the document discount mov_sco is.
					mov.mov_coef_mol = 1.0;
					mov.mov_quantita = 1.0;
					mov.mov_tipo = curr_mov.mov_tipo;
					mov.mov_tab_ope = curr_mov.mov_tab_ope;
					mov.mov_cod_ope = curr_mov.mov_cod_ope;
					mov.mov_sez = curr_mov.mov_sez;
				}
				else
				{
					// A first row is stamped with the current date and time (seconds precision),
					// mov_rel 2, mov_tipo 2, quantity and factor 1, and section 1. Write later
					// replaces mov_tipo, and possibly mov_rel, from the causal.
					DateTime now = DateTime.Now;
					mov.mov_data = now;
					mov.mov_time = new TimeSpan(now.Hour, now.Minute, now.Second);
					mov.mov_rel = 2;
					mov.mov_tipo = 2;
					mov.mov_coef_mol = 1.0;
					mov.mov_quantita = 1.0;
					mov.mov_sez = 1;					
				}

				// Fields blanked for every new row
				mov.mov_anno = anno != 0 ? anno : DbUtils.GetImpoOptions().dit_anno;
				// The candidate serial is 1 plus the highest serial already used in movimen2 for
				// the year: a maximum of 41 gives 42, and with no rows COALESCE yields 0, giving
				// 1. A concurrent writer can still take the same value, which Write handles by
				// incrementing on duplicate-key errors.
				mov.mov_serial = 1;

				// Get the max serial of the documenti for setting the current value
				cmd.CommandText = "SELECT COALESCE(MAX(mov_serial),0) FROM admin.movimen2 WHERE mov_anno = ?";
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno != 0 ? anno : DbUtils.GetImpoOptions().dit_anno;

				// ExecuteScalar returns a boxed database number; Convert.ToInt64 accepts any
				// numeric type before the narrowing cast to int.
				mov.mov_serial += (int)Convert.ToInt64(cmd.ExecuteScalar());
			}
		}

		/// <summary>
		/// Ricalcola il totale movimento e se quest'ultimo è a 0 ritorna il valore unitario del prodotto, diversamente ritorna il movimento.
		/// </summary>
		/// <param name="mov">Struttura del movimento</param>
		/// <param name="netto">Se è true, oltre a calcolare il totale movimento, ricalcola anche il prezzo e lo ritorna come risultato della funzione.</param>
		/// <returns></returns>
		public static double Recalc(ref MovimentiDb mov, bool netto = false)
		{
			// Force tare recalc if flag or if tara fields are showed and valorized
			if (mov.mov_tara_recalc || !mov.mov_tara_altre.TestIfZero(3) || !mov.mov_tara_imballo.TestIfZero(3))
				mov.mov_tara = mov.mov_tara_altre + mov.mov_colli * mov.mov_tara_imballo;

			// Above, the tare is recomputed as mov_tara_altre + mov_colli * mov_tara_imballo, e.g.
			// 0.5 + 4 × 0.25 = 1.5, whenever mov_tara_recalc is set or either component is not
			// zero at 3 decimals; otherwise the stored mov_tara is kept. The discount cascade then
			// starts from the list price.
			double prz_un = mov.mov_prezzo;

			// Each discount value is a percentage of what remains after the previous ones, rounded
			// to 5 decimals away from zero; mov_sco and mov_sco1 are doubles, while mov_sco2 to
			// mov_sco7 are floats widened to double.
			double val_sco = Math.Round(prz_un * (mov.mov_sco / 100), 5, MidpointRounding.AwayFromZero);
			double val_sco1 = Math.Round((prz_un - val_sco) * (mov.mov_sco1 / 100), 5, MidpointRounding.AwayFromZero);
			// Example: price 100 with mov_sco 10 and mov_sco1 5 gives val_sco 10 and val_sco1 = 90
			// × 0.05 = 4.5, so the net price is 85.5; applied separately, the two percentages
			// would give 85.
			double val_sco2 = Math.Round((prz_un - val_sco - val_sco1) * (mov.mov_sco2 / 100.0), 5, MidpointRounding.AwayFromZero);
			double val_sco3 = Math.Round((prz_un - val_sco - val_sco1 - val_sco2) * (mov.mov_sco3 / 100.0), 5, MidpointRounding.AwayFromZero);
			double val_sco4 = Math.Round((prz_un - val_sco - val_sco1 - val_sco2 - val_sco3) * (mov.mov_sco4 / 100.0), 5, MidpointRounding.AwayFromZero);
			double val_sco5 = Math.Round((prz_un - val_sco - val_sco1 - val_sco2 - val_sco3 - val_sco4) * (mov.mov_sco5 / 100.0), 5, MidpointRounding.AwayFromZero);
			double val_sco6 = Math.Round((prz_un - val_sco - val_sco1 - val_sco2 - val_sco3 - val_sco4 - val_sco5) * (mov.mov_sco6 / 100.0), 5, MidpointRounding.AwayFromZero);
			double val_sco7 = Math.Round((prz_un - val_sco - val_sco1 - val_sco2 - val_sco3 - val_sco4 - val_sco5 - val_sco6) * (mov.mov_sco7 / 100.0), 5, MidpointRounding.AwayFromZero);

			// With netto the purely discounted price is kept; otherwise the four per-unit charges
			// are added after discounting, so they are never discounted themselves.
			if (netto)
				prz_un = Math.Round(prz_un - val_sco - val_sco1 - val_sco2 - val_sco3 - val_sco4 - val_sco5 - val_sco6 - val_sco7, 5, MidpointRounding.AwayFromZero);
			else
				prz_un = Math.Round(prz_un - val_sco - val_sco1 - val_sco2 - val_sco3 - val_sco4 - val_sco5 - val_sco6 - val_sco7 + mov.mov_conai + mov.mov_raee + mov.mov_accise + mov.mov_contrassegni, 5, MidpointRounding.AwayFromZero);

			// Total = unit price × (quantity − tare − goods discount) × conversion factor − flat
			// discount, rounded to 2 decimals with the default to-even midpoint rule. Example:
			// 85.5 × (10 − 1.5 − 0) × 1 − 0 = 726.75.
			mov.mov_totale = Math.Round(prz_un * (mov.mov_quantita - mov.mov_tara - mov.mov_sco_mer) * mov.mov_coef_mol - mov.mov_sco_val, 2);

			// Ricalculate prezzo
			double qtaMov = mov.mov_quantita - mov.mov_tara - mov.mov_sco_mer;
			// The returned price spreads the total back over the effective quantity, so the flat
			// discount and the factor are folded in: 726.75 / 8.5 = 85.5, but with mov_sco_val 5
			// it is 721.75 / 8.5 = 84.91176. With an effective quantity of zero, or with netto,
			// the unit price itself is returned; mov_totale is set in every case.
			if (!qtaMov.TestIfZero(3) && !netto)
				return Math.Round(mov.mov_totale / qtaMov, 5);
			else
				return prz_un;
		}

		/// <summary>
		/// Applies a movement's stock and history effects; Write calls it after writing the row.
		/// cau supplies the flag pairs that decide which counters move and in which direction, and
		/// a missing item throws. It can write up to two counter rows and two item master rows: one
		/// set for the item and one for its associated item.
		/// </summary>
		public static void MoveMaga(ref OdbcCommand cmd, ref CauMagaDb cau, ref MovimentiDb mov)
		{
			// Recalc also refreshes mov_totale, and possibly mov_tara, on the caller's object; its
			// return value is the effective unit price recorded below as the last purchase price.
			double prz_un = Recalc(ref mov);
			double val_mov = mov.mov_totale;
			// The stock quantity subtracts the tare but not mov_sco_mer and ignores mov_coef_mol:
			// quantity 10 with tare 1.5 moves 8.5.
			double qta_mov = mov.mov_quantita - mov.mov_tara;

			// Retrieve the item data, test if it is present
			ArtAnagDb ana_arti = new ArtAnagDb();
			// A missing item aborts the call before any counter is changed.
			if (!ArtAnagDb.Search(ref cmd, mov.mov_codice, ref ana_arti))
				throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

			// Get the coefMol from artanag
			double coefMol = ana_arti.ana_coef_mol;
			// The item's own conversion factor is used only for the associated item's quantity
			// further down; a value that is zero at 6 decimals counts as 1.
			if (coefMol.TestIfZero(6))
				coefMol = 1.0;

			// Get the counter of the item, insert it if not found.
			DbMessage wr_msg = DbMessage.DB_REWRITE;
			ArtCounterDb aco_main = new ArtCounterDb();
			if (!ArtCounterDb.Search(ref cmd, mov.mov_codice, mov.mov_dep, mov.mov_anno, mov.mov_sez, 0, 0, ref aco_main))
			{
				wr_msg = DbMessage.DB_INSERT;
				aco_main.aco_codice = mov.mov_codice;
				aco_main.aco_dep = mov.mov_dep;
				aco_main.aco_anno = mov.mov_anno;
				aco_main.aco_sez = mov.mov_sez;
				aco_main.aco_col = 0;
				aco_main.aco_idxtag = 0;
			}

			// Tracks whether the counter row needs writing: the date and price sections set it
			// only when they change something, while the stock section always sets it.
			bool l_changed = false;
			#region updates to ARTICOMA

			// Updates dated greater or equal (>=) have to be executed last, so that it's the last update date is kept.
			if (mov.mov_tipo == 0)
			{
				// Purchase tracking applies only to purchase-side movements (mov_tipo 0) against a
				// supplier (mov_rel 1), and only when the causal moves purchased quantity or value
				// or is the causal configured as dit_cau_carpro.
				if (mov.mov_rel == 1)
				{
					if (cau.cau_qacquistata_1 != 0 || cau.cau_vacquistato_1 != 0 || cau.cau_codice == DbUtils.GetImpoOptions().dit_cau_carpro)
					{
						// The previous last purchase date shifts into aco_pen_acquisto only when
						// this movement is not older, so a back-dated movement does not overwrite
						// newer history.
						if (mov.mov_data >= aco_main.aco_ult_acquisto && mov.mov_apertura == 0)
						{
							l_changed = true;
							aco_main.aco_pen_acquisto = aco_main.aco_ult_acquisto;
							aco_main.aco_ult_acquisto = mov.mov_data;
						}

						// A unit price that is not zero at 5 decimals moves the last price and its
						// iva code into the penultimate slots and stores the new ones.
						if (!prz_un.TestIfZero(5) && mov.mov_apertura == 0)
						{
							bool testIfNotZero = false;

							l_changed = true;
							aco_main.aco_iva_pen_pr_acquisto = aco_main.aco_iva_ult_pr_acquisto;
							aco_main.aco_pen_pr_acquisto = aco_main.aco_ult_pr_acquisto;
							aco_main.aco_ult_pr_acquisto = prz_un;

							// Any extra charge, tare, goods discount or flat discount means the
							// net price cannot be rebuilt from list price and discounts; in that
							// case the net price itself is stored as the undiscounted price, with
							// all eight discounts zeroed.
							if (!mov.mov_conai.TestIfZero(5))
								testIfNotZero = true;

							if (!mov.mov_raee.TestIfZero(5))
								testIfNotZero = true;

							if (!mov.mov_accise.TestIfZero(5))
								testIfNotZero = true;

							if (!mov.mov_contrassegni.TestIfZero(5))
								testIfNotZero = true;

							if (!mov.mov_tara.TestIfZero(5))
								testIfNotZero = true;

							if (!mov.mov_sco_mer.TestIfZero(5))
								testIfNotZero = true;

							if (!mov.mov_sco_val.TestIfZero(5))
								testIfNotZero = true;

							// The discount names shift by one: aco_sco_acq1 takes mov_sco,
							// aco_sco_acq2 takes mov_sco1, and so on up to aco_sco_acq8, which
							// takes mov_sco7.
							if (testIfNotZero == false)
							{
								aco_main.aco_ult_pr_acq_non_sco = mov.mov_prezzo;

								aco_main.aco_sco_acq1 = mov.mov_sco;
								aco_main.aco_sco_acq2 = mov.mov_sco1;
								aco_main.aco_sco_acq3 = mov.mov_sco2;
								aco_main.aco_sco_acq4 = mov.mov_sco3;
								aco_main.aco_sco_acq5 = mov.mov_sco4;
								aco_main.aco_sco_acq6 = mov.mov_sco5;
								aco_main.aco_sco_acq7 = mov.mov_sco6;
								aco_main.aco_sco_acq8 = mov.mov_sco7;
							}
							else
							{
								aco_main.aco_ult_pr_acq_non_sco = prz_un;

								aco_main.aco_sco_acq1 = 0.0;
								aco_main.aco_sco_acq2 = 0.0;
								aco_main.aco_sco_acq3 = 0.0;
								aco_main.aco_sco_acq4 = 0.0;
								aco_main.aco_sco_acq5 = 0.0;
								aco_main.aco_sco_acq6 = 0.0;
								aco_main.aco_sco_acq7 = 0.0;
								aco_main.aco_sco_acq8 = 0.0;
							}

							aco_main.aco_iva_ult_pr_acquisto = mov.mov_iva;
						}
					}
				}
			}
			else
			{
				// Any mov_tipo other than 0 is the sales side; only customer movements (mov_rel 0)
				// whose causal moves sold quantity or value advance the last sale date, and only
				// forwards.
				if (mov.mov_rel == 0)
				{
					if (cau.cau_qvenduta_1 != 0 || cau.cau_vvenduto_1 != 0)
					{
						if (mov.mov_data >= aco_main.aco_ult_vendita)
						{
							l_changed = true;
							aco_main.aco_ult_vendita = mov.mov_data;
						}
					}
				}
			}

			// Update the item only if it is not a service
			if (ana_arti.ana_test != 0)
			{
				// Stock counters move only for items with ana_test not 0, and only when
				// dit_disableass is set or the item has no associated code in ana_cod_ean_ass; in
				// the opposite case the associated item is moved further down.
				if (DbUtils.GetImpoOptions().dit_disableass != 0 || string.IsNullOrWhiteSpace(ana_arti.ana_cod_ean_ass))
				{
					// Set unconditionally, so the counter is written even when every flag pair
					// below leaves it unchanged.
					l_changed = true;
					if (cau.cau_relaz_1 != 0)
						aco_main.aco_spese += mov.mov_spese;

					// aco_giacenza depends only on cau_tipo_0: 1 adds the quantity, and any other
					// value subtracts it.
					if (cau.cau_tipo_0 == 1)
						aco_main.aco_giacenza += qta_mov;
					else
						aco_main.aco_giacenza -= qta_mov;

					// Every remaining counter follows the same flag-pair rule: when cau_X_0 is 1
					// the counter is left alone; otherwise a cau_X_1 of 1 adds and any other value
					// subtracts. Example: cau_esistenza_0 0 and cau_esistenza_1 1 with 8.5 moved
					// turn aco_esist_attuale 100 into 108.5, after 100 is saved in aco_esist_prec.
					if (cau.cau_esistenza_0 != 1)
					{
						aco_main.aco_esist_prec = aco_main.aco_esist_attuale;
						if (cau.cau_esistenza_1 == 1)
						{
							aco_main.aco_esist_attuale += qta_mov;
							aco_main.aco_colli += mov.mov_colli;
						}
						else
						{
							aco_main.aco_esist_attuale -= qta_mov;
							aco_main.aco_colli -= mov.mov_colli;
						}
					}

					if (cau.cau_qimpegnata_0 != 1)
					{
						if (cau.cau_qimpegnata_1 == 1)
						{
							aco_main.aco_qta_impegnata += qta_mov;
						}
						else
						{
							aco_main.aco_qta_impegnata -= qta_mov;
						}
					}
					// The aco_val_* counters, like this one, use mov_totale rather than the
					// quantity.
					if (cau.cau_vimpegnato_0 != 1)
					{
						if (cau.cau_vimpegnato_1 == 1)
						{
							aco_main.aco_val_impegnato += val_mov;
						}
						else
						{
							aco_main.aco_val_impegnato -= val_mov;
						}
					}

					if (cau.cau_lavorazione_0 != 1)
					{
						if (cau.cau_lavorazione_1 == 1)
						{
							aco_main.aco_qta_lavorazione += qta_mov;
						}
						else
						{
							aco_main.aco_qta_lavorazione -= qta_mov;
						}
					}

					if (cau.cau_qacquistata_0 != 1)
					{
						if (cau.cau_qacquistata_1 == 1)
						{
							aco_main.aco_qta_caricata += qta_mov;
						}
						else
						{
							aco_main.aco_qta_caricata -= qta_mov;
						}
					}
					if (cau.cau_vacquistato_0 != 1)
					{
						if (cau.cau_vacquistato_1 == 1)
						{
							aco_main.aco_val_caricato += val_mov;
						}
						else
						{
							aco_main.aco_val_caricato -= val_mov;
						}
					}

					if (cau.cau_cali_0 != 1)
					{
						if (cau.cau_cali_1 == 1)
						{
							aco_main.aco_cali_scarti += qta_mov;
						}
						else
						{
							aco_main.aco_cali_scarti -= qta_mov;
						}
					}

					// Packages follow two flag pairs: aco_colli follows the esistenza pair above,
					// and aco_colli_sca follows this sold-quantity pair.
					if (cau.cau_qvenduta_0 != 1)
					{
						if (cau.cau_qvenduta_1 == 1)
						{
							aco_main.aco_qta_venduta += qta_mov;
							aco_main.aco_colli_sca += mov.mov_colli;
						}
						else
						{
							aco_main.aco_qta_venduta -= qta_mov;
							aco_main.aco_colli_sca -= mov.mov_colli;
						}
					}
					if (cau.cau_vvenduto_0 != 1)
					{
						if (cau.cau_vvenduto_1 == 1)
						{
							aco_main.aco_val_venduto += val_mov;
						}
						else
						{
							aco_main.aco_val_venduto -= val_mov;
						}
					}

					if (cau.cau_car_cli_0 != 1)
					{
						if (cau.cau_car_cli_1 == 1)
						{
							aco_main.aco_car_nv_cli += qta_mov;
						}
						else
						{
							aco_main.aco_car_nv_cli -= qta_mov;
						}
					}
					if (cau.cau_qresa_cli_0 != 1)
					{
						if (cau.cau_qresa_cli_1 == 1)
						{
							aco_main.aco_qta_resa_cli += qta_mov;
						}
						else
						{
							aco_main.aco_qta_resa_cli -= qta_mov;
						}
					}
					if (cau.cau_vreso_cli_0 != 1)
					{
						if (cau.cau_vreso_cli_1 == 1)
						{
							aco_main.aco_val_reso_cli += val_mov;
						}
						else
						{
							aco_main.aco_val_reso_cli -= val_mov;
						}
					}

					if (cau.cau_car_for_0 != 1)
					{
						if (cau.cau_car_for_1 == 1)
						{
							aco_main.aco_car_nv_for += qta_mov;
						}
						else
						{
							aco_main.aco_car_nv_for -= qta_mov;
						}
					}
					if (cau.cau_qresa_for_0 != 1)
					{
						if (cau.cau_qresa_for_1 == 1)
						{
							aco_main.aco_qta_resa_for += qta_mov;
						}
						else
						{
							aco_main.aco_qta_resa_for -= qta_mov;
						}
					}
					if (cau.cau_vreso_for_0 != 1)
					{
						if (cau.cau_vreso_for_1 == 1)
						{
							aco_main.aco_val_reso_for += val_mov;
						}
						else
						{
							aco_main.aco_val_reso_for -= val_mov;
						}
					}

					if (cau.cau_scar_cli_0 != 1)
					{
						if (cau.cau_scar_cli_1 == 1)
						{
							aco_main.aco_scar_nv_cli += qta_mov;
						}
						else
						{
							aco_main.aco_scar_nv_cli -= qta_mov;
						}
					}

					if (cau.cau_qrimanenza_0 != 1)
					{
						if (cau.cau_qrimanenza_1 == 1)
						{
							aco_main.aco_qta_rim_iniziale += qta_mov;
						}
						else
						{
							aco_main.aco_qta_rim_iniziale -= qta_mov;
						}
					}
					if (cau.cau_vrimanenza_0 != 1)
					{
						if (cau.cau_vrimanenza_1 == 1)
						{
							aco_main.aco_val_rim_iniziale += val_mov;
						}
						else
						{
							aco_main.aco_val_rim_iniziale -= val_mov;
						}
					}

					if (cau.cau_scar_for_0 != 1)
					{
						if (cau.cau_scar_for_1 == 1)
						{
							aco_main.aco_scar_nv_for += qta_mov;
						}
						else
						{
							aco_main.aco_scar_nv_for -= qta_mov;
						}
					}

					if (cau.cau_qvenduta_p_0 != 1)
					{
						if (cau.cau_qvenduta_p_1 == 1)
						{
							aco_main.aco_venduto_periodo += qta_mov;
						}
						else
						{
							aco_main.aco_venduto_periodo -= qta_mov;
						}
					}
				}
			}
			#endregion

			// Write the item counter
			if (l_changed)
			{
				// A counter row that does not exist yet is inserted with its key and whatever was
				// accumulated; an existing one is rewritten through the DB_REWRITE message, with a
				// WHERE on all six key columns.
				if (wr_msg == DbMessage.DB_INSERT)
				{
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref aco_main, ArtCounterDb.GetTableName());
					cmd.ExecuteNonQuery();
				}
				else
				{
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, wr_msg, ref aco_main, ArtCounterDb.GetTableName(), "WHERE aco_codice = ? AND aco_dep = ? AND aco_anno = ? AND aco_sez = ? AND aco_idxtag = ? AND aco_col = ?");
					// The six parameters are added after the SqlCommand call and must follow the
					// order of the placeholders in the WHERE clause: code, deposit, year, section,
					// idxtag, col.
					cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = aco_main.aco_codice;
					cmd.Parameters.Add("@dep", OdbcType.Int).Value = aco_main.aco_dep;
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = aco_main.aco_anno;
					cmd.Parameters.Add("@sez", OdbcType.Int).Value = aco_main.aco_sez;
					cmd.Parameters.Add("@idxtag", OdbcType.Int).Value = aco_main.aco_idxtag;
					cmd.Parameters.Add("@col", OdbcType.Int).Value = aco_main.aco_col;
					cmd.ExecuteNonQuery();
				}
			}

			#region updates to ARTICOLI
			// Updates dated greater or equal (>=) have to be executed last, so that it's the last update date is kept.
			l_changed = false;
			// The item master uses stricter tests than the counter: the purchased quantity or
			// value flags must equal 1 here, whereas the counter block above accepts any nonzero
			// value.
			if (mov.mov_tipo == 0)
			{
				if (mov.mov_rel == 1)
				{
					if (cau.cau_qacquistata_1 == 1 || cau.cau_vacquistato_1 == 1 || cau.cau_codice == DbUtils.GetImpoOptions().dit_cau_carpro)
					{
						// Besides shifting the last purchase date, this clears ana_conto.
						if (mov.mov_data >= ana_arti.ana_ult_acquisto && mov.mov_apertura == 0)
						{
							l_changed = true;
							ana_arti.ana_pen_acquisto = ana_arti.ana_ult_acquisto;
							ana_arti.ana_ult_acquisto = mov.mov_data;
							ana_arti.ana_conto = false;
						}
						// The first purchase date only moves backwards: it is set when empty or
						// when this movement is older.
						if (ana_arti.ana_d_primo_acq == null || (mov.mov_data < ana_arti.ana_d_primo_acq))
						{
							l_changed = true;
							ana_arti.ana_d_primo_acq = mov.mov_data;
						}
						// Here only the four per-unit charges decide whether list price and
						// discounts are stored, tested as a sum at 4 decimals; tare and the goods
						// and flat discounts are not considered, unlike on the counter.
						if (!prz_un.TestIfZero(4) && mov.mov_apertura == 0)
						{
							l_changed = true;
							ana_arti.ana_iva_pen_pr_acquisto = ana_arti.ana_iva_ult_pr_acquisto;
							ana_arti.ana_pen_pr_acquisto = ana_arti.ana_ult_pr_acquisto;
							ana_arti.ana_ult_pr_acquisto = prz_un;

							if ((mov.mov_conai + mov.mov_raee + mov.mov_accise + mov.mov_contrassegni).TestIfZero(4))
							{
								ana_arti.ana_ult_pr_acq_non_sco = mov.mov_prezzo;

								ana_arti.ana_sco_acq1 = mov.mov_sco;
								ana_arti.ana_sco_acq2 = mov.mov_sco1;
								ana_arti.ana_sco_acq3 = mov.mov_sco2;
								ana_arti.ana_sco_acq4 = mov.mov_sco3;
								ana_arti.ana_sco_acq5 = mov.mov_sco4;
								ana_arti.ana_sco_acq6 = mov.mov_sco5;
								ana_arti.ana_sco_acq7 = mov.mov_sco6;
								ana_arti.ana_sco_acq8 = mov.mov_sco7;
							}
							else
							{
								ana_arti.ana_ult_pr_acq_non_sco = prz_un;

								ana_arti.ana_sco_acq1 = 0.0;
								ana_arti.ana_sco_acq2 = 0.0;
								ana_arti.ana_sco_acq3 = 0.0;
								ana_arti.ana_sco_acq4 = 0.0;
								ana_arti.ana_sco_acq5 = 0.0;
								ana_arti.ana_sco_acq6 = 0.0;
								ana_arti.ana_sco_acq7 = 0.0;
								ana_arti.ana_sco_acq8 = 0.0;
							}

							ana_arti.ana_iva_ult_pr_acquisto = mov.mov_iva;
						}
						// For the causals dit_mag_acquisti and dit_mag_acq_no, the counterparty
						// becomes the alternative supplier when it is nonzero and fills the
						// habitual supplier when that is still 0.
						if (cau.cau_codice == DbUtils.GetImpoOptions().dit_mag_acquisti || cau.cau_codice == DbUtils.GetImpoOptions().dit_mag_acq_no)
						{
							l_changed = true;
							if (mov.mov_cli_for != 0)
							{
								ana_arti.ana_for_alternativo = mov.mov_cli_for;
							}
							if (ana_arti.ana_for_abituale == 0)
							{
								ana_arti.ana_for_abituale = mov.mov_cli_for;
							}
						}
					}
				}
			}
			else
			{
				if (mov.mov_rel == 0)
				{
					if (cau.cau_qvenduta_1 == 1 || cau.cau_vvenduto_1 == 1)
					{
						// On the sales side, the last sale date only moves forwards and the first
						// sale date only backwards, mirroring the purchase dates.
						if (mov.mov_data >= ana_arti.ana_ult_vendita)
						{
							l_changed = true;
							ana_arti.ana_ult_vendita = mov.mov_data;
						}
						if (ana_arti.ana_d_prima_ven == null || (mov.mov_data < ana_arti.ana_d_prima_ven))
						{
							l_changed = true;
							ana_arti.ana_d_prima_ven = mov.mov_data;
						}
					}
				}
			}
			// Causals with cau_datainv raise ana_datainv to the movement date and never lower it.
			if (cau.cau_datainv)
			{
				if (ana_arti.ana_datainv == null || (ana_arti.ana_datainv < mov.mov_data))
				{
					l_changed = true;
					ana_arti.ana_datainv = mov.mov_data;
				}
			}

			// Write the item
			if (l_changed || !ana_arti.ana_moved)
			{
				// The master row is also written the first time an item is moved at all, to set
				// ana_moved even when nothing else changed; ArtAnagDb's join-only properties are
				// left out of the update.
				ana_arti.ana_moved = true;
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ana_arti, "admin.artanag", "WHERE ana_codice = ?", ArtAnagDb.GetJoinExcludeFields());
				cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = ana_arti.ana_codice;
				cmd.ExecuteNonQuery();
			}
			#endregion

			// Necessario primo movimento di magazzino, se passato sul servizio ne movimenta anche il complementare
			if (DbUtils.GetImpoOptions().dit_disableass != 0 || string.IsNullOrWhiteSpace(ana_arti.ana_cod_ean_ass))
				return;

			#region movimenti per anagrafico complementare di articolo di tipo servizio (ASSOCIATO)
			// From here the same updates are repeated for the associated item; ana_arti and
			// aco_main are reused, so after this point they no longer describe the item in
			// mov_codice.
			l_changed = false;
			wr_msg = DbMessage.DB_REWRITE;

			// A missing associated item raises ArticoloErr after the first item's rows may already
			// have been written. Its quantity is mov_quantita × mov_coef_mol × the first item's
			// factor, captured earlier, with no tare: 3 × 1 × 6 moves 18 units.
			if (!ArtAnagDb.Search(ref cmd, ana_arti.ana_cod_ean_ass, ref ana_arti))
				throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);

			// Calculate the quantity to move
			qta_mov = mov.mov_quantita * mov.mov_coef_mol * coefMol;

			// Get the counter of the item, insert it if not found.
			if (!ArtCounterDb.Search(ref cmd, ana_arti.ana_codice, mov.mov_dep, mov.mov_anno, mov.mov_sez, 0, 0, ref aco_main))
			{
				wr_msg = DbMessage.DB_INSERT;
				// A new counter for the associated item is initialized first, since aco_main may
				// still hold the previous item's values.
				DbUtils.Initialize(ref aco_main);
				aco_main.aco_codice = ana_arti.ana_codice;
				aco_main.aco_dep = mov.mov_dep;
				aco_main.aco_anno = mov.mov_anno;
				aco_main.aco_sez = mov.mov_sez;
				aco_main.aco_col = 0;
				aco_main.aco_idxtag = 0;
			}

			#region updates to ARTICOMA
			// Updates dated greater or equal (>=) have to be executed last, so that it's the last update date is kept.
			if (mov.mov_tipo == 0)
			{
				// Dates and prices on the associated counter follow the same rules, and use the
				// same unit price, as for the first item.
				if (mov.mov_rel == 1)
				{
					if (cau.cau_qacquistata_1 != 0 || cau.cau_vacquistato_1 != 0 || cau.cau_codice == DbUtils.GetImpoOptions().dit_cau_carpro)
					{
						if (mov.mov_data >= aco_main.aco_ult_acquisto && mov.mov_apertura == 0)
						{
							l_changed = true;
							aco_main.aco_pen_acquisto = aco_main.aco_ult_acquisto;
							aco_main.aco_ult_acquisto = mov.mov_data;
						}

						if (!prz_un.TestIfZero(5) && mov.mov_apertura == 0)
						{
							bool testIfNotZero = false;

							l_changed = true;
							aco_main.aco_iva_pen_pr_acquisto = aco_main.aco_iva_ult_pr_acquisto;
							aco_main.aco_pen_pr_acquisto = aco_main.aco_ult_pr_acquisto;
							aco_main.aco_ult_pr_acquisto = prz_un;

							if (!mov.mov_conai.TestIfZero(5))
								testIfNotZero = true;

							if (!mov.mov_raee.TestIfZero(5))
								testIfNotZero = true;

							if (!mov.mov_accise.TestIfZero(5))
								testIfNotZero = true;

							if (!mov.mov_contrassegni.TestIfZero(5))
								testIfNotZero = true;

							if (!mov.mov_tara.TestIfZero(5))
								testIfNotZero = true;

							if (!mov.mov_sco_mer.TestIfZero(5))
								testIfNotZero = true;

							if (!mov.mov_sco_val.TestIfZero(5))
								testIfNotZero = true;

							if (testIfNotZero == false)
							{
								aco_main.aco_ult_pr_acq_non_sco = mov.mov_prezzo;

								aco_main.aco_sco_acq1 = mov.mov_sco;
								aco_main.aco_sco_acq2 = mov.mov_sco1;
								aco_main.aco_sco_acq3 = mov.mov_sco2;
								aco_main.aco_sco_acq4 = mov.mov_sco3;
								aco_main.aco_sco_acq5 = mov.mov_sco4;
								aco_main.aco_sco_acq6 = mov.mov_sco5;
								aco_main.aco_sco_acq7 = mov.mov_sco6;
								aco_main.aco_sco_acq8 = mov.mov_sco7;
							}
							else
							{
								aco_main.aco_ult_pr_acq_non_sco = prz_un;

								aco_main.aco_sco_acq1 = 0.0;
								aco_main.aco_sco_acq2 = 0.0;
								aco_main.aco_sco_acq3 = 0.0;
								aco_main.aco_sco_acq4 = 0.0;
								aco_main.aco_sco_acq5 = 0.0;
								aco_main.aco_sco_acq6 = 0.0;
								aco_main.aco_sco_acq7 = 0.0;
								aco_main.aco_sco_acq8 = 0.0;
							}

							aco_main.aco_iva_ult_pr_acquisto = mov.mov_iva;
						}
					}
				}
			}
			else
			{
				if (mov.mov_rel == 0)
				{
					if (cau.cau_qvenduta_1 != 0 || cau.cau_vvenduto_1 != 0)
					{
						if (mov.mov_data >= aco_main.aco_ult_vendita)
						{
							l_changed = true;
							aco_main.aco_ult_vendita = mov.mov_data;
						}
					}
				}
			}

			// Update only if it is not a service
			if (ana_arti.ana_test != 0)
			{
				// Update the item only if it is not a service
				l_changed = true;
				// Only the associated item's ana_test is checked here, since reaching this code
				// already implies that associated handling is enabled. The flag pairs are applied
				// with the recomputed quantity and the unchanged mov_totale.
				if (cau.cau_relaz_1 != 0)
					aco_main.aco_spese += mov.mov_spese;

				if (cau.cau_tipo_0 == 1)
					aco_main.aco_giacenza += qta_mov;
				else
					aco_main.aco_giacenza -= qta_mov;

				if (cau.cau_esistenza_0 != 1)
				{
					aco_main.aco_esist_prec = aco_main.aco_esist_attuale;
					if (cau.cau_esistenza_1 == 1)
					{
						aco_main.aco_esist_attuale += qta_mov;
						aco_main.aco_colli += mov.mov_colli;
					}
					else
					{
						aco_main.aco_esist_attuale -= qta_mov;
						aco_main.aco_colli -= mov.mov_colli;
					}
				}

				if (cau.cau_qimpegnata_0 != 1)
				{
					if (cau.cau_qimpegnata_1 == 1)
					{
						aco_main.aco_qta_impegnata += qta_mov;
					}
					else
					{
						aco_main.aco_qta_impegnata -= qta_mov;
					}
				}
				if (cau.cau_vimpegnato_0 != 1)
				{
					if (cau.cau_vimpegnato_1 == 1)
					{
						aco_main.aco_val_impegnato += val_mov;
					}
					else
					{
						aco_main.aco_val_impegnato -= val_mov;
					}
				}

				if (cau.cau_lavorazione_0 != 1)
				{
					if (cau.cau_lavorazione_1 == 1)
					{
						aco_main.aco_qta_lavorazione += qta_mov;
					}
					else
					{
						aco_main.aco_qta_lavorazione -= qta_mov;
					}
				}

				if (cau.cau_qacquistata_0 != 1)
				{
					if (cau.cau_qacquistata_1 == 1)
					{
						aco_main.aco_qta_caricata += qta_mov;
					}
					else
					{
						aco_main.aco_qta_caricata -= qta_mov;
					}
				}
				if (cau.cau_vacquistato_0 != 1)
				{
					if (cau.cau_vacquistato_1 == 1)
					{
						aco_main.aco_val_caricato += val_mov;
					}
					else
					{
						aco_main.aco_val_caricato -= val_mov;
					}
				}

				if (cau.cau_cali_0 != 1)
				{
					if (cau.cau_cali_1 == 1)
					{
						aco_main.aco_cali_scarti += qta_mov;
					}
					else
					{
						aco_main.aco_cali_scarti -= qta_mov;
					}
				}

				if (cau.cau_qvenduta_0 != 1)
				{
					if (cau.cau_qvenduta_1 == 1)
					{
						aco_main.aco_qta_venduta += qta_mov;
						aco_main.aco_colli_sca += mov.mov_colli;
					}
					else
					{
						aco_main.aco_qta_venduta -= qta_mov;
						aco_main.aco_colli_sca -= mov.mov_colli;
					}
				}
				if (cau.cau_vvenduto_0 != 1)
				{
					if (cau.cau_vvenduto_1 == 1)
					{
						aco_main.aco_val_venduto += val_mov;
					}
					else
					{
						aco_main.aco_val_venduto -= val_mov;
					}
				}

				if (cau.cau_car_cli_0 != 1)
				{
					if (cau.cau_car_cli_1 == 1)
					{
						aco_main.aco_car_nv_cli += qta_mov;
					}
					else
					{
						aco_main.aco_car_nv_cli -= qta_mov;
					}
				}
				if (cau.cau_qresa_cli_0 != 1)
				{
					if (cau.cau_qresa_cli_1 == 1)
					{
						aco_main.aco_qta_resa_cli += qta_mov;
					}
					else
					{
						aco_main.aco_qta_resa_cli -= qta_mov;
					}
				}
				if (cau.cau_vreso_cli_0 != 1)
				{
					if (cau.cau_vreso_cli_1 == 1)
					{
						aco_main.aco_val_reso_cli += val_mov;
					}
					else
					{
						aco_main.aco_val_reso_cli -= val_mov;
					}
				}

				if (cau.cau_car_for_0 != 1)
				{
					if (cau.cau_car_for_1 == 1)
					{
						aco_main.aco_car_nv_for += qta_mov;
					}
					else
					{
						aco_main.aco_car_nv_for -= qta_mov;
					}
				}
				if (cau.cau_qresa_for_0 != 1)
				{
					if (cau.cau_qresa_for_1 == 1)
					{
						aco_main.aco_qta_resa_for += qta_mov;
					}
					else
					{
						aco_main.aco_qta_resa_for -= qta_mov;
					}
				}
				if (cau.cau_vreso_for_0 != 1)
				{
					if (cau.cau_vreso_for_1 == 1)
					{
						aco_main.aco_val_reso_for += val_mov;
					}
					else
					{
						aco_main.aco_val_reso_for -= val_mov;
					}
				}

				if (cau.cau_scar_cli_0 != 1)
				{
					if (cau.cau_scar_cli_1 == 1)
					{
						aco_main.aco_scar_nv_cli += qta_mov;
					}
					else
					{
						aco_main.aco_scar_nv_cli -= qta_mov;
					}
				}

				if (cau.cau_qrimanenza_0 != 1)
				{
					if (cau.cau_qrimanenza_1 == 1)
					{
						aco_main.aco_qta_rim_iniziale += qta_mov;
					}
					else
					{
						aco_main.aco_qta_rim_iniziale -= qta_mov;
					}
				}
				if (cau.cau_vrimanenza_0 != 1)
				{
					if (cau.cau_vrimanenza_1 == 1)
					{
						aco_main.aco_val_rim_iniziale += val_mov;
					}
					else
					{
						aco_main.aco_val_rim_iniziale -= val_mov;
					}
				}

				if (cau.cau_scar_for_0 != 1)
				{
					if (cau.cau_scar_for_1 == 1)
					{
						aco_main.aco_scar_nv_for += qta_mov;
					}
					else
					{
						aco_main.aco_scar_nv_for -= qta_mov;
					}
				}

				if (cau.cau_qvenduta_p_0 != 1)
				{
					if (cau.cau_qvenduta_p_1 == 1)
					{
						aco_main.aco_venduto_periodo += qta_mov;
					}
					else
					{
						aco_main.aco_venduto_periodo -= qta_mov;
					}
				}
			}
			#endregion

			// Write the item counter
			if (l_changed)
			{
				// As for the first item, the counter is written only when a date, price or stock
				// counter changed.
				if (wr_msg == DbMessage.DB_INSERT)
				{
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref aco_main, ArtCounterDb.GetTableName());
					cmd.ExecuteNonQuery();
				}
				else
				{
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, wr_msg, ref aco_main, ArtCounterDb.GetTableName(), "WHERE aco_codice = ? AND aco_dep = ? AND aco_anno = ? AND aco_sez = ? AND aco_idxtag = ? AND aco_col = ?");
					cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = aco_main.aco_codice;
					cmd.Parameters.Add("@dep", OdbcType.Int).Value = aco_main.aco_dep;
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = aco_main.aco_anno;
					cmd.Parameters.Add("@sez", OdbcType.Int).Value = aco_main.aco_sez;
					cmd.Parameters.Add("@idxtag", OdbcType.Int).Value = aco_main.aco_idxtag;
					cmd.Parameters.Add("@col", OdbcType.Int).Value = aco_main.aco_col;
					cmd.ExecuteNonQuery();
				}
			}

			#region updates to ARTICOLI
			// Updates dated greater or equal (>=) have to be executed last, so that it's the last update date is kept.
			l_changed = false;
			// The associated item's master row gets the same date, price and supplier updates as
			// the first item.
			if (mov.mov_tipo == 0)
			{
				if (mov.mov_rel == 1)
				{
					if (cau.cau_qacquistata_1 == 1 || cau.cau_vacquistato_1 == 1 || cau.cau_codice == DbUtils.GetImpoOptions().dit_cau_carpro)
					{
						if (mov.mov_data >= ana_arti.ana_ult_acquisto && mov.mov_apertura == 0)
						{
							l_changed = true;
							ana_arti.ana_pen_acquisto = ana_arti.ana_ult_acquisto;
							ana_arti.ana_ult_acquisto = mov.mov_data;
							ana_arti.ana_conto = false;
						}
						if (ana_arti.ana_d_primo_acq == null || (mov.mov_data < ana_arti.ana_d_primo_acq))
						{
							l_changed = true;
							ana_arti.ana_d_primo_acq = mov.mov_data;
						}
						if (!prz_un.TestIfZero(4) && mov.mov_apertura == 0)
						{
							l_changed = true;
							ana_arti.ana_iva_pen_pr_acquisto = ana_arti.ana_iva_ult_pr_acquisto;
							ana_arti.ana_pen_pr_acquisto = ana_arti.ana_ult_pr_acquisto;
							ana_arti.ana_ult_pr_acquisto = prz_un;

							if ((mov.mov_conai + mov.mov_raee + mov.mov_accise + mov.mov_contrassegni).TestIfZero(4))
							{
								ana_arti.ana_ult_pr_acq_non_sco = mov.mov_prezzo;

								ana_arti.ana_sco_acq1 = mov.mov_sco;
								ana_arti.ana_sco_acq2 = mov.mov_sco1;
								ana_arti.ana_sco_acq3 = mov.mov_sco2;
								ana_arti.ana_sco_acq4 = mov.mov_sco3;
								ana_arti.ana_sco_acq5 = mov.mov_sco4;
								ana_arti.ana_sco_acq6 = mov.mov_sco5;
								ana_arti.ana_sco_acq7 = mov.mov_sco6;
								ana_arti.ana_sco_acq8 = mov.mov_sco7;
							}
							else
							{
								ana_arti.ana_ult_pr_acq_non_sco = prz_un;

								ana_arti.ana_sco_acq1 = 0.0;
								ana_arti.ana_sco_acq2 = 0.0;
								ana_arti.ana_sco_acq3 = 0.0;
								ana_arti.ana_sco_acq4 = 0.0;
								ana_arti.ana_sco_acq5 = 0.0;
								ana_arti.ana_sco_acq6 = 0.0;
								ana_arti.ana_sco_acq7 = 0.0;
								ana_arti.ana_sco_acq8 = 0.0;
							}

							ana_arti.ana_iva_ult_pr_acquisto = mov.mov_iva;
						}
						if (cau.cau_codice == DbUtils.GetImpoOptions().dit_mag_acquisti || cau.cau_codice == DbUtils.GetImpoOptions().dit_mag_acq_no)
						{
							l_changed = true;
							if (mov.mov_cli_for != 0)
							{
								ana_arti.ana_for_alternativo = mov.mov_cli_for;
							}
							if (ana_arti.ana_for_abituale == 0)
							{
								ana_arti.ana_for_abituale = mov.mov_cli_for;
							}
						}
					}
				}
			}
			else
			{
				if (mov.mov_rel == 0)
				{
					if (cau.cau_qvenduta_1 == 1 || cau.cau_vvenduto_1 == 1)
					{
						if (mov.mov_data >= ana_arti.ana_ult_vendita)
						{
							l_changed = true;
							ana_arti.ana_ult_vendita = mov.mov_data;
						}
						if (ana_arti.ana_d_prima_ven == null || (mov.mov_data < ana_arti.ana_d_prima_ven))
						{
							l_changed = true;
							ana_arti.ana_d_prima_ven = mov.mov_data;
						}
					}
				}
			}
			if (cau.cau_datainv)
			{
				if (ana_arti.ana_datainv == null || (ana_arti.ana_datainv < mov.mov_data))
				{
					l_changed = true;
					ana_arti.ana_datainv = mov.mov_data;
				}
			}

			// Write the item
			if (l_changed || !ana_arti.ana_moved)
			{
				// ana_arti is now the associated item, so this writes its master row; the first
				// item's row was written earlier.
				ana_arti.ana_moved = true;
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ana_arti, "admin.artanag", "WHERE ana_codice = ?", ArtAnagDb.GetJoinExcludeFields());
				cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = ana_arti.ana_codice;
				cmd.ExecuteNonQuery();
			}
			#endregion

			#endregion
		}

		/// <summary>
		/// Reverses only the stock side of MoveMaga for the same causal: each counter moves the
		/// opposite way, while dates, prices, discounts and suppliers are not restored. Write calls
		/// it with the stored copy of the row, so the old quantities are removed before the new
		/// ones are applied.
		/// </summary>
		public static void UnMoveMaga(ref OdbcCommand cmd, ref CauMagaDb cau, ref MovimentiDb mov)
		{
			// Only mov_totale, and possibly mov_tara, matter here, so the returned price is
			// discarded.
			Recalc(ref mov);
			double val_mov = mov.mov_totale;
			// Uses the same quantity rule as MoveMaga, so reversing a row with unchanged fields
			// cancels the quantity and value changes made when it was applied.
			double qta_mov = mov.mov_quantita - mov.mov_tara;

			// Retrieve the item data, test if it is present
			ArtAnagDb ana_arti = new ArtAnagDb();
			// A missing item throws before anything is changed.
			if (!ArtAnagDb.Search(ref cmd, mov.mov_codice, ref ana_arti))
				throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

			// Get the coefMol from artanag
			double coefMol = ana_arti.ana_coef_mol;
			if (coefMol.TestIfZero(6))
				coefMol = 1.0;

			// Get the counter of the item, insert it if not found.
			DbMessage wr_msg = DbMessage.DB_REWRITE;
			ArtCounterDb aco_main = new ArtCounterDb();
			// As in MoveMaga, a missing counter is prepared for insertion, but it is written only
			// inside the stock branch below, so nothing is written for items with ana_test 0.
			if (!ArtCounterDb.Search(ref cmd, mov.mov_codice, mov.mov_dep, mov.mov_anno, mov.mov_sez, 0, 0, ref aco_main))
			{
				wr_msg = DbMessage.DB_INSERT;
				aco_main.aco_codice = mov.mov_codice;
				aco_main.aco_dep = mov.mov_dep;
				aco_main.aco_anno = mov.mov_anno;
				aco_main.aco_sez = mov.mov_sez;
				aco_main.aco_col = 0;
				aco_main.aco_idxtag = 0;
			}

			#region updates to ARTICOMA

			// Update the item only if it is not a service
			if (ana_arti.ana_test != 0)
			{
				// Uses the same condition as MoveMaga for moving the first item's own counters.
				if (DbUtils.GetImpoOptions().dit_disableass != 0 || string.IsNullOrWhiteSpace(ana_arti.ana_cod_ean_ass))
				{
					if (cau.cau_relaz_1 != 0)
						aco_main.aco_spese -= mov.mov_spese;

					// Every sign is the opposite of MoveMaga's; here a cau_tipo_0 of 1 subtracts
					// from aco_giacenza.
					if (cau.cau_tipo_0 == 1)
						aco_main.aco_giacenza -= qta_mov;
					else
						aco_main.aco_giacenza += qta_mov;

					if (cau.cau_esistenza_0 != 1)
					{
						// aco_esist_prec again takes the current value before the change, so after
						// a reversal it holds the value from just before the reversal, not the one
						// MoveMaga saved.
						aco_main.aco_esist_prec = aco_main.aco_esist_attuale;
						if (cau.cau_esistenza_1 == 1)
						{
							aco_main.aco_esist_attuale -= qta_mov;
							aco_main.aco_colli -= mov.mov_colli;
						}
						else
						{
							aco_main.aco_esist_attuale += qta_mov;
							aco_main.aco_colli += mov.mov_colli;
						}
					}

					if (cau.cau_qimpegnata_0 != 1)
					{
						if (cau.cau_qimpegnata_1 == 1)
						{
							aco_main.aco_qta_impegnata -= qta_mov;
						}
						else
						{
							aco_main.aco_qta_impegnata += qta_mov;
						}
					}
					if (cau.cau_vimpegnato_0 != 1)
					{
						if (cau.cau_vimpegnato_1 == 1)
						{
							aco_main.aco_val_impegnato -= val_mov;
						}
						else
						{
							aco_main.aco_val_impegnato += val_mov;
						}
					}

					if (cau.cau_lavorazione_0 != 1)
					{
						if (cau.cau_lavorazione_1 == 1)
						{
							aco_main.aco_qta_lavorazione -= qta_mov;
						}
						else
						{
							aco_main.aco_qta_lavorazione += qta_mov;
						}
					}

					if (cau.cau_qacquistata_0 != 1)
					{
						if (cau.cau_qacquistata_1 == 1)
						{
							aco_main.aco_qta_caricata -= qta_mov;
						}
						else
						{
							aco_main.aco_qta_caricata += qta_mov;
						}
					}
					if (cau.cau_vacquistato_0 != 1)
					{
						if (cau.cau_vacquistato_1 == 1)
						{
							aco_main.aco_val_caricato -= val_mov;
						}
						else
						{
							aco_main.aco_val_caricato += val_mov;
						}
					}

					if (cau.cau_cali_0 != 1)
					{
						if (cau.cau_cali_1 == 1)
						{
							aco_main.aco_cali_scarti -= qta_mov;
						}
						else
						{
							aco_main.aco_cali_scarti += qta_mov;
						}
					}

					if (cau.cau_qvenduta_0 != 1)
					{
						if (cau.cau_qvenduta_1 == 1)
						{
							aco_main.aco_qta_venduta -= qta_mov;
							aco_main.aco_colli_sca -= mov.mov_colli;
						}
						else
						{
							aco_main.aco_qta_venduta += qta_mov;
							aco_main.aco_colli_sca += mov.mov_colli;
						}
					}
					if (cau.cau_vvenduto_0 != 1)
					{
						if (cau.cau_vvenduto_1 == 1)
						{
							aco_main.aco_val_venduto -= val_mov;
						}
						else
						{
							aco_main.aco_val_venduto += val_mov;
						}
					}

					if (cau.cau_car_cli_0 != 1)
					{
						if (cau.cau_car_cli_1 == 1)
						{
							aco_main.aco_car_nv_cli -= qta_mov;
						}
						else
						{
							aco_main.aco_car_nv_cli += qta_mov;
						}
					}
					if (cau.cau_qresa_cli_0 != 1)
					{
						if (cau.cau_qresa_cli_1 == 1)
						{
							aco_main.aco_qta_resa_cli -= qta_mov;
						}
						else
						{
							aco_main.aco_qta_resa_cli += qta_mov;
						}
					}
					if (cau.cau_vreso_cli_0 != 1)
					{
						if (cau.cau_vreso_cli_1 == 1)
						{
							aco_main.aco_val_reso_cli -= val_mov;
						}
						else
						{
							aco_main.aco_val_reso_cli += val_mov;
						}
					}

					if (cau.cau_car_for_0 != 1)
					{
						if (cau.cau_car_for_1 == 1)
						{
							aco_main.aco_car_nv_for -= qta_mov;
						}
						else
						{
							aco_main.aco_car_nv_for += qta_mov;
						}
					}
					if (cau.cau_qresa_for_0 != 1)
					{
						if (cau.cau_qresa_for_1 == 1)
						{
							aco_main.aco_qta_resa_for -= qta_mov;
						}
						else
						{
							aco_main.aco_qta_resa_for += qta_mov;
						}
					}
					if (cau.cau_vreso_for_0 != 1)
					{
						if (cau.cau_vreso_for_1 == 1)
						{
							aco_main.aco_val_reso_for -= val_mov;
						}
						else
						{
							aco_main.aco_val_reso_for += val_mov;
						}
					}

					if (cau.cau_scar_cli_0 != 1)
					{
						if (cau.cau_scar_cli_1 == 1)
						{
							aco_main.aco_scar_nv_cli -= qta_mov;
						}
						else
						{
							aco_main.aco_scar_nv_cli += qta_mov;
						}
					}

					if (cau.cau_qrimanenza_0 != 1)
					{
						if (cau.cau_qrimanenza_1 == 1)
						{
							aco_main.aco_qta_rim_iniziale -= qta_mov;
						}
						else
						{
							aco_main.aco_qta_rim_iniziale += qta_mov;
						}
					}
					if (cau.cau_vrimanenza_0 != 1)
					{
						if (cau.cau_vrimanenza_1 == 1)
						{
							aco_main.aco_val_rim_iniziale -= val_mov;
						}
						else
						{
							aco_main.aco_val_rim_iniziale += val_mov;
						}
					}

					if (cau.cau_scar_for_0 != 1)
					{
						if (cau.cau_scar_for_1 == 1)
						{
							aco_main.aco_scar_nv_for -= qta_mov;
						}
						else
						{
							aco_main.aco_scar_nv_for += qta_mov;
						}
					}

					if (cau.cau_qvenduta_p_0 != 1)
					{
						if (cau.cau_qvenduta_p_1 == 1)
						{
							aco_main.aco_venduto_periodo -= qta_mov;
						}
						else
						{
							aco_main.aco_venduto_periodo += qta_mov;
						}
					}

					// Write the item counter
					if (wr_msg == DbMessage.DB_INSERT)
					{
						// Unlike MoveMaga there is no change flag: reaching this point always
						// writes the counter row.
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref aco_main, ArtCounterDb.GetTableName());
						cmd.ExecuteNonQuery();
					}
					else
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, wr_msg, ref aco_main, ArtCounterDb.GetTableName(), "WHERE aco_codice = ? AND aco_dep = ? AND aco_anno = ? AND aco_sez = ? AND aco_idxtag = ? AND aco_col = ?");
						cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = aco_main.aco_codice;
						cmd.Parameters.Add("@dep", OdbcType.Int).Value = aco_main.aco_dep;
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = aco_main.aco_anno;
						cmd.Parameters.Add("@sez", OdbcType.Int).Value = aco_main.aco_sez;
						cmd.Parameters.Add("@idxtag", OdbcType.Int).Value = aco_main.aco_idxtag;
						cmd.Parameters.Add("@col", OdbcType.Int).Value = aco_main.aco_col;
						cmd.ExecuteNonQuery();
					}
				}
			}
			#endregion

			// The master row is touched only to set ana_moved; no date is rolled back.
			if (!ana_arti.ana_moved)
			{
				ana_arti.ana_moved = true;
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ana_arti, "admin.artanag", "WHERE ana_codice = ?", ArtAnagDb.GetJoinExcludeFields());
				cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = ana_arti.ana_codice;
				cmd.ExecuteNonQuery();
			}


			// Necessario primo movimento di magazzino, se passato sul servizio ne movimenta anche il complementare
			if (DbUtils.GetImpoOptions().dit_disableass != 0 || string.IsNullOrWhiteSpace(ana_arti.ana_cod_ean_ass))
				return;

			#region movimenti per anagrafico complementare di articolo di tipo servizio (ASSOCIATO)

			// ana_arti is replaced by the associated item here; a missing one raises NotFoundErr,
			// where MoveMaga raises ArticoloErr.
			if (!ArtAnagDb.Search(ref cmd, ana_arti.ana_cod_ean_ass, ref ana_arti))
				throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

			// Calculate the quantity to move
			qta_mov = mov.mov_quantita * mov.mov_coef_mol * coefMol;

			// Get the counter of the item, insert it if not found.
			wr_msg = DbMessage.DB_REWRITE;
			// The associated quantity is computed as in MoveMaga, and a counter that has to be
			// inserted is re-initialized first.
			if (!ArtCounterDb.Search(ref cmd, ana_arti.ana_codice, mov.mov_dep, mov.mov_anno, mov.mov_sez, 0, 0, ref aco_main))
			{
				DbUtils.Initialize(ref aco_main);
				wr_msg = DbMessage.DB_INSERT;
				aco_main.aco_codice = ana_arti.ana_codice;
				aco_main.aco_dep = mov.mov_dep;
				aco_main.aco_anno = mov.mov_anno;
				aco_main.aco_sez = mov.mov_sez;
				aco_main.aco_col = 0;
				aco_main.aco_idxtag = 0;
			}

			// Update only if it is not a service
			if (ana_arti.ana_test != 0)
			{
				// Update the item only if it is not a service
				if (cau.cau_relaz_1 != 0)
					aco_main.aco_spese -= mov.mov_spese;

				// Reverses the associated counters with opposite signs; the counter row is written
				// only when the associated item's ana_test is not 0.
				if (cau.cau_tipo_0 == 1)
					aco_main.aco_giacenza -= qta_mov;
				else
					aco_main.aco_giacenza += qta_mov;

				if (cau.cau_esistenza_0 != 1)
				{
					aco_main.aco_esist_prec = aco_main.aco_esist_attuale;
					if (cau.cau_esistenza_1 == 1)
					{
						aco_main.aco_esist_attuale -= qta_mov;
						aco_main.aco_colli -= mov.mov_colli;
					}
					else
					{
						aco_main.aco_esist_attuale += qta_mov;
						aco_main.aco_colli += mov.mov_colli;
					}
				}

				if (cau.cau_qimpegnata_0 != 1)
				{
					if (cau.cau_qimpegnata_1 == 1)
					{
						aco_main.aco_qta_impegnata -= qta_mov;
					}
					else
					{
						aco_main.aco_qta_impegnata += qta_mov;
					}
				}
				if (cau.cau_vimpegnato_0 != 1)
				{
					if (cau.cau_vimpegnato_1 == 1)
					{
						aco_main.aco_val_impegnato -= val_mov;
					}
					else
					{
						aco_main.aco_val_impegnato += val_mov;
					}
				}

				if (cau.cau_lavorazione_0 != 1)
				{
					if (cau.cau_lavorazione_1 == 1)
					{
						aco_main.aco_qta_lavorazione -= qta_mov;
					}
					else
					{
						aco_main.aco_qta_lavorazione += qta_mov;
					}
				}

				if (cau.cau_qacquistata_0 != 1)
				{
					if (cau.cau_qacquistata_1 == 1)
					{
						aco_main.aco_qta_caricata -= qta_mov;
					}
					else
					{
						aco_main.aco_qta_caricata += qta_mov;
					}
				}
				if (cau.cau_vacquistato_0 != 1)
				{
					if (cau.cau_vacquistato_1 == 1)
					{
						aco_main.aco_val_caricato -= val_mov;
					}
					else
					{
						aco_main.aco_val_caricato += val_mov;
					}
				}

				if (cau.cau_cali_0 != 1)
				{
					if (cau.cau_cali_1 == 1)
					{
						aco_main.aco_cali_scarti -= qta_mov;
					}
					else
					{
						aco_main.aco_cali_scarti += qta_mov;
					}
				}

				if (cau.cau_qvenduta_0 != 1)
				{
					if (cau.cau_qvenduta_1 == 1)
					{
						aco_main.aco_qta_venduta -= qta_mov;
						aco_main.aco_colli_sca -= mov.mov_colli;
					}
					else
					{
						aco_main.aco_qta_venduta += qta_mov;
						aco_main.aco_colli_sca += mov.mov_colli;
					}
				}
				if (cau.cau_vvenduto_0 != 1)
				{
					if (cau.cau_vvenduto_1 == 1)
					{
						aco_main.aco_val_venduto -= val_mov;
					}
					else
					{
						aco_main.aco_val_venduto += val_mov;
					}
				}

				if (cau.cau_car_cli_0 != 1)
				{
					if (cau.cau_car_cli_1 == 1)
					{
						aco_main.aco_car_nv_cli -= qta_mov;
					}
					else
					{
						aco_main.aco_car_nv_cli += qta_mov;
					}
				}
				if (cau.cau_qresa_cli_0 != 1)
				{
					if (cau.cau_qresa_cli_1 == 1)
					{
						aco_main.aco_qta_resa_cli -= qta_mov;
					}
					else
					{
						aco_main.aco_qta_resa_cli += qta_mov;
					}
				}
				if (cau.cau_vreso_cli_0 != 1)
				{
					if (cau.cau_vreso_cli_1 == 1)
					{
						aco_main.aco_val_reso_cli -= val_mov;
					}
					else
					{
						aco_main.aco_val_reso_cli += val_mov;
					}
				}

				if (cau.cau_car_for_0 != 1)
				{
					if (cau.cau_car_for_1 == 1)
					{
						aco_main.aco_car_nv_for -= qta_mov;
					}
					else
					{
						aco_main.aco_car_nv_for += qta_mov;
					}
				}
				if (cau.cau_qresa_for_0 != 1)
				{
					if (cau.cau_qresa_for_1 == 1)
					{
						aco_main.aco_qta_resa_for -= qta_mov;
					}
					else
					{
						aco_main.aco_qta_resa_for += qta_mov;
					}
				}
				if (cau.cau_vreso_for_0 != 1)
				{
					if (cau.cau_vreso_for_1 == 1)
					{
						aco_main.aco_val_reso_for -= val_mov;
					}
					else
					{
						aco_main.aco_val_reso_for += val_mov;
					}
				}

				if (cau.cau_scar_cli_0 != 1)
				{
					if (cau.cau_scar_cli_1 == 1)
					{
						aco_main.aco_scar_nv_cli -= qta_mov;
					}
					else
					{
						aco_main.aco_scar_nv_cli += qta_mov;
					}
				}

				if (cau.cau_qrimanenza_0 != 1)
				{
					if (cau.cau_qrimanenza_1 == 1)
					{
						aco_main.aco_qta_rim_iniziale -= qta_mov;
					}
					else
					{
						aco_main.aco_qta_rim_iniziale += qta_mov;
					}
				}
				if (cau.cau_vrimanenza_0 != 1)
				{
					if (cau.cau_vrimanenza_1 == 1)
					{
						aco_main.aco_val_rim_iniziale -= val_mov;
					}
					else
					{
						aco_main.aco_val_rim_iniziale += val_mov;
					}
				}

				if (cau.cau_scar_for_0 != 1)
				{
					if (cau.cau_scar_for_1 == 1)
					{
						aco_main.aco_scar_nv_for -= qta_mov;
					}
					else
					{
						aco_main.aco_scar_nv_for += qta_mov;
					}
				}

				if (cau.cau_qvenduta_p_0 != 1)
				{
					if (cau.cau_qvenduta_p_1 == 1)
					{
						aco_main.aco_venduto_periodo -= qta_mov;
					}
					else
					{
						aco_main.aco_venduto_periodo += qta_mov;
					}
				}

				// Write the item counter
				if (wr_msg == DbMessage.DB_INSERT)
				{
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref aco_main, ArtCounterDb.GetTableName());
					cmd.ExecuteNonQuery();
				}
				else
				{
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, wr_msg, ref aco_main, ArtCounterDb.GetTableName(), "WHERE aco_codice = ? AND aco_dep = ? AND aco_anno = ? AND aco_sez = ? AND aco_idxtag = ? AND aco_col = ?");
					cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = aco_main.aco_codice;
					cmd.Parameters.Add("@dep", OdbcType.Int).Value = aco_main.aco_dep;
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = aco_main.aco_anno;
					cmd.Parameters.Add("@sez", OdbcType.Int).Value = aco_main.aco_sez;
					cmd.Parameters.Add("@idxtag", OdbcType.Int).Value = aco_main.aco_idxtag;
					cmd.Parameters.Add("@col", OdbcType.Int).Value = aco_main.aco_col;
					cmd.ExecuteNonQuery();
				}
			}

			#region updates to ARTICOLI

			// As for the first item, the associated master row is written only to set ana_moved.
			if (!ana_arti.ana_moved)
			{
				ana_arti.ana_moved = true;
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ana_arti, "admin.artanag", "WHERE ana_codice = ?", ArtAnagDb.GetJoinExcludeFields());
				cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = ana_arti.ana_codice;
				cmd.ExecuteNonQuery();
			}
			#endregion

			#endregion
		}

		#region storico functions

		/// <summary>
		/// Inserts mov as a new storico1 row without the join-only properties; Write calls it after
		/// a fresh insert, while updates go through UpgMovStorico, which can insert as well.
		/// </summary>
		public static void AddMovStorico(ref OdbcCommand cmd, MovimentiDb mov)
		{
			cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mov, MovimentiDb.GetTableName(true), null, MovimentiDb.ExcludeFields);
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Brings storico1 in line with mov: the row is first read under a write lock, then
		/// inserted when absent or updated by year and serial.
		/// </summary>
		public static void UpgMovStorico(ref OdbcCommand cmd, MovimentiDb mov)
		{
			bool foundStor = false;

			cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.storico1 WHERE mov_anno = ? AND mov_serial = ?", 1);
			cmd.CommandText += DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = mov.mov_anno;
			cmd.Parameters.Add("@serial", OdbcType.Int).Value = mov.mov_serial;
			OdbcDataReader ReadStor = cmd.ExecuteReader();
			// Any returned row means the mirror exists; the reader is drained and closed before
			// the command is reused for the write.
			while (ReadStor.Read())
				foundStor = true;
			ReadStor.Close();

			if (!foundStor)
			{
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mov, MovimentiDb.GetTableName(true), null, MovimentiDb.ExcludeFields);
				cmd.ExecuteNonQuery();
			}
			else
			{
				// The two WHERE parameters are added after the SqlCommand call and follow the
				// placeholder order: year, then serial.
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mov, MovimentiDb.GetTableName(true), "WHERE mov_anno = ? AND mov_serial = ?", MovimentiDb.ExcludeFields);
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = mov.mov_anno;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = mov.mov_serial;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Deletes the mirror row by year and serial; the affected-row count is ignored, so a
		/// missing row raises no error here.
		/// </summary>
		public static void DelMovStorico(ref OdbcCommand cmd, MovimentiDb mov)
		{
			cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.storico1 WHERE mov_anno = ? AND mov_serial = ?", 0);
			cmd.Parameters.Clear();
			cmd.Parameters.Add("@anno", OdbcType.Int).Value = mov.mov_anno;
			cmd.Parameters.Add("@codice", OdbcType.Int).Value = mov.mov_serial;
			cmd.ExecuteNonQuery();
		}

		#endregion

		/// <summary>
		/// Single entry point for persisting a movement, with msg selecting the operation. ADD
		/// writes the row, serials and mirror without touching stock; INSERT also moves stock and
		/// may write a secondary movement; UPDATE and RICREA update the row and reapply stock;
		/// REWRITE updates and reapplies stock only; DELETE, CLEAR and RIMUOVI remove the row, its
		/// serials and its mirror. Any other message throws ArgumentOutOfRangeException.
		/// </summary>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref MovimentiDb mov, ref SerialParam? sep, bool joined = false)
		{
			Stopwatch sw = Stopwatch.StartNew();

			// Set when a secondary movement to another deposit is to be written after the main one
			// during DB_INSERT.
			bool doppmovrel = false;

			// A missing year defaults to the company's current year before any lookup by key.
			if (mov.mov_anno == 0)
				mov.mov_anno = DbUtils.GetImpoOptions().dit_anno;

			// Inizializzazione stringa errore documento
			string l_errdoc = "";
			// l_errdoc is appended to exception messages and carries a document label with the
			// number and register that DbUtils derives from mov_num_car; it stays empty when
			// mov_num_car is 0.
			if (mov.mov_num_car != 0 && mov.mov_tipo == 1)
			{
				l_errdoc = string.Format(" Scontrino {0}/{1}", DbUtils.GetShowedNumDoc(mov.mov_num_car), DbUtils.GetRegistroFromStoredNumDoc(mov.mov_num_car));
			}
			if (mov.mov_num_car != 0 && mov.mov_tipo == 0)
			{
				l_errdoc = string.Format(" Carico Merci {0}/{1}", DbUtils.GetShowedNumDoc(mov.mov_num_car), DbUtils.GetRegistroFromStoredNumDoc(mov.mov_num_car));
			}

			// DbUtils.Trim runs on the caller's object before validation, so both the lookups and
			// the stored row see its result.
			DbUtils.Trim(ref mov);

			// Cursori
			ArtAnagDb ana_arti = new ArtAnagDb();
			// mov_uno plays two roles: for messages that touch an existing row it receives the row
			// as currently stored, and for DB_INSERT with a secondary causal it becomes the clone
			// written as the second movement.
			MovimentiDb mov_uno = new MovimentiDb();
			CauMagaDb cma_doc = new CauMagaDb();
			CauMagaDb cma_doc_next = new CauMagaDb();

			// Every message that touches an existing row first reads it under a write lock; a
			// missing row raises DeletedErr.
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_RICREA || msg == DbMessage.DB_REWRITE || msg == DbMessage.DB_RIMUOVI)
			{
				if (!Search(ref cmd, mov.mov_anno, mov.mov_serial, ref mov_uno, false, true))
					throw new RsaException(RsaException.DeletedMsg + l_errdoc, RsaException.DeletedErr);
				// Uses nullable DateTime equality: the call fails with ModifiedErr unless the
				// caller's mov_last_update equals the stored one exactly, with both null counting
				// as equal.
				if (mov_uno.mov_last_update != mov.mov_last_update)
					throw new RsaException(RsaException.ModifiedMsg + l_errdoc, RsaException.ModifiedErr);
			}

			// Check su movimenti permessi
			if (msg == DbMessage.DB_ADD || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_INSERT || msg == DbMessage.DB_RICREA)
			{
				// Recupero causale movimento
				if (!CauMagaDb.Search(ref cmd, mov.mov_cau, ref cma_doc, false))
					throw new RsaException(RsaException.CaumagaMsg + l_errdoc, RsaException.CaumagaErr);

				// Forzatura tipo movimentazione custom
				if (mov.mov_rel == 0 && cma_doc.cau_relaz_0 == 0 || mov.mov_rel == 1 && cma_doc.cau_relaz_1 == 0 || mov.mov_rel == 2 && cma_doc.cau_relaz_2 == 0)
				{
					// The causal does not allow the movement's relation. For DB_RICREA without a
					// counterparty, the relation is switched to an allowed one, the last set flag
					// among relaz_0, relaz_1 and relaz_2 winning. In every other case,
					// counterparty, agent and relation are changed on the caller's object before
					// RelazErr is thrown.
					if (msg == DbMessage.DB_RICREA && mov.mov_cli_for == 0)
					{
						if (cma_doc.cau_relaz_0 == 1)
							mov.mov_rel = 0;
						if (cma_doc.cau_relaz_1 == 1)
							mov.mov_rel = 1;
						if (cma_doc.cau_relaz_2 == 1)
							mov.mov_rel = 2;
					}
					else
					{
						mov.mov_cli_for = 0;
						mov.mov_age = 0;

						if (cma_doc.cau_relaz_0 == 1)
							mov.mov_rel = 0;
						if (cma_doc.cau_relaz_1 == 1)
							mov.mov_rel = 1;
						if (cma_doc.cau_relaz_2 == 1)
							mov.mov_rel = 2;

						throw new RsaException(RsaException.RelazMsg + l_errdoc, RsaException.RelazErr);
					}
				}

				// Forzatura tipo
				mov.mov_tipo = (cma_doc.cau_tipo_0 == 1) ? (0) : (1);

				// Supplier or customer existence is checked only when a counterparty is set, and
				// the relation decides which table is checked.
				if (mov.mov_rel == 1 && mov.mov_cli_for != 0)																// Fornitore
				{
					if (!FornitoriDb.Check(ref cmd, mov.mov_cli_for, LockType.LOCK_TYPE_SHARE))
						throw new RsaException(RsaException.FornitoriMsg + l_errdoc, RsaException.FornitoriErr);
				}
				if (mov.mov_rel == 0 && mov.mov_cli_for != 0)															// Cliente
				{
					if (!ClientiDb.Check(ref cmd, mov.mov_cli_for, LockType.LOCK_TYPE_SHARE))
						throw new RsaException(RsaException.ClientiMsg + l_errdoc, RsaException.ClientiErr);
				}
				// Destination, agent and both operator pairs are checked even when they are zero;
				// the deposit must be nonzero and must exist.
				if (!DestinatariDb.Check(ref cmd, mov.mov_dst, LockType.LOCK_TYPE_SHARE))									// Destinazione
					throw new RsaException(RsaException.DestinMsg + l_errdoc, RsaException.DestinErr);
				if (!AgentiDb.Check(ref cmd, mov.mov_age, LockType.LOCK_TYPE_SHARE))										// Agente
					throw new RsaException(RsaException.AgentiMsg + l_errdoc, RsaException.AgentiErr);
				if (!TabelleDb.Check(ref cmd, mov.mov_tab_ope, mov.mov_cod_ope, LockType.LOCK_TYPE_SHARE))                  // Operatore (acquisto)
					throw new RsaException(RsaException.OperatoreMsg + l_errdoc, RsaException.OperatoreErr);
				if (!TabelleDb.Check(ref cmd, mov.mov_tab_ven, mov.mov_cod_ven, LockType.LOCK_TYPE_SHARE))                  // Operatore (vendita)
					throw new RsaException(RsaException.OperatoreMsg + l_errdoc, RsaException.OperatoreErr);
				if (mov.mov_dep == 0 || !DepositiDb.Check(ref cmd, mov.mov_dep, LockType.LOCK_TYPE_SHARE))					// Deposito
					throw new RsaException(RsaException.DepositoMsg + l_errdoc, RsaException.DepositoErr);

				// Check anagrafica prima cercando il codice, se non presente cerca codice barre
				// In particolare effettua il controllo per gestire la vendita a peso (2 prima di 2,5). 
                // Differenzia anagrafica da movimento ritornando codice giusto
                bool found_art = false;
                // The item is looked up first by master code and then through admin.barcode; each
                // lookup reads only code, iva, lot flag and tag into ana_arti.
                cmd.Parameters.Clear();
                cmd.CommandText = DbUtils.QueryAdapt("SELECT ana_codice, ana_iva, ana_gest_lotti, ana_tag FROM admin.artanag WHERE ana_codice = ?", 1);
                cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = mov.mov_codice ?? "";
                OdbcDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    found_art = true;
                    ana_arti.ana_codice = (!dr.IsDBNull(dr.GetOrdinal("ana_codice"))) ? dr.GetString(dr.GetOrdinal("ana_codice")).Trim() : "";
                    ana_arti.ana_iva = dr.GetInt32(dr.GetOrdinal("ana_iva"));
                    ana_arti.ana_gest_lotti = dr.GetInt16(dr.GetOrdinal("ana_gest_lotti")) != 0;
                    ana_arti.ana_tag = dr.GetInt32(dr.GetOrdinal("ana_tag"));
                }
                dr.Close();

                // The barcode join can return several rows, and the loop keeps the last one.
                if (!found_art)
                {
                    cmd.Parameters.Clear();
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT ana_codice, ana_iva, ana_gest_lotti, ana_tag FROM admin.barcode INNER JOIN admin.artanag ON bar_codart = ana_codice WHERE bar_barcode = ?", 1);
                    cmd.Parameters.Add("@barcode", OdbcType.VarChar).Value = mov.mov_codice ?? "";
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        found_art = true;
                        ana_arti.ana_codice = (!dr.IsDBNull(dr.GetOrdinal("ana_codice"))) ? dr.GetString(dr.GetOrdinal("ana_codice")).Trim() : "";
                        ana_arti.ana_iva = dr.GetInt32(dr.GetOrdinal("ana_iva"));
                        ana_arti.ana_gest_lotti = dr.GetInt16(dr.GetOrdinal("ana_gest_lotti")) != 0;
                        ana_arti.ana_tag = dr.GetInt32(dr.GetOrdinal("ana_tag"));
                    }
                    dr.Close();
                }

				if (!found_art)
					throw new RsaException(RsaException.ArticoloMsg + " " + mov.mov_codice + l_errdoc, RsaException.ArticoloErr);

				// When the item is found through a barcode, the movement is rewritten to carry the
				// master code, so counters and serials are keyed by the item code.
				if (string.Compare(mov.mov_codice, ana_arti.ana_codice) != 0)
					mov.mov_codice = ana_arti.ana_codice;

				if (!SezioniDb.Check(ref cmd, mov.mov_sez, LockType.LOCK_TYPE_SHARE))
					throw new RsaException(RsaException.SezioneMsg + l_errdoc, RsaException.SezioneErr);

				// Lots are checked only for lot-managed items and only when a lot is given; an
				// empty lot passes.
				if (ana_arti.ana_gest_lotti && !string.IsNullOrWhiteSpace(mov.mov_lotto) && !LottiDb.Check(ref cmd, mov.mov_codice, mov.mov_lotto, LockType.LOCK_TYPE_SHARE))	// Lotto
					throw new RsaException(RsaException.LottoMsg + l_errdoc, RsaException.LottoErr);

				// Inizializzazioni particolari
				if (mov.mov_iva == 0)                      // Iva forzata dell'articolo
					mov.mov_iva = ana_arti.ana_iva;

				if (mov.mov_sez == 0)                      // Inserimento codice sezione
					mov.mov_sez = 1;

				if (!MisureDb.Check(ref cmd, mov.mov_mis, LockType.LOCK_TYPE_SHARE))
					throw new RsaException(RsaException.MisuraMsg, RsaException.MisuraErr);

				// Controllo e inserimento secondario
				if (msg == DbMessage.DB_INSERT && mov.GetSecondaryCau() != 0 && mov.GetSecondaryDep() != 0)
				{
					// The secondary movement is a shallow copy: reference-typed fields such as
					// serials and the strings are shared with mov, while causal, deposit and note
					// are replaced.
					mov_uno = (MovimentiDb)mov.MemberwiseClone();
					doppmovrel = true;
					mov_uno.mov_cau = mov.GetSecondaryCau();
					mov_uno.mov_dep = mov.GetSecondaryDep();
					mov_uno.mov_note = string.Format("PROVIENE DAL DEPOSITO {0}", mov.mov_dep);

					// If the secondary causal or deposit is invalid, doppmovrel is cleared and
					// only the main movement is written, with no error raised.
					if (!CauMagaDb.Search(ref cmd, mov_uno.mov_cau, ref cma_doc_next, false))
						doppmovrel = false;

					// Unlike on the main movement, a relation the secondary causal does not allow
					// is corrected without an error: counterparty and agent are cleared and the
					// relation is reassigned.
					if (mov_uno.mov_rel == 0 && cma_doc_next.cau_relaz_0 == 0 || mov_uno.mov_rel == 1 && cma_doc_next.cau_relaz_1 == 0 || mov_uno.mov_rel == 2 && cma_doc_next.cau_relaz_2 == 0)
					{
						mov_uno.mov_cli_for = 0;
						mov_uno.mov_age = 0;

						if (cma_doc_next.cau_relaz_0 == 1)
							mov_uno.mov_rel = 0;
						if (cma_doc_next.cau_relaz_1 == 1)
							mov_uno.mov_rel = 1;
						if (cma_doc_next.cau_relaz_2 == 1)
							mov_uno.mov_rel = 2;
					}

					mov_uno.mov_tipo = (cma_doc_next.cau_tipo_0 == 1) ? (0) : (1);		// Forzatura tipo

					if (mov_uno.mov_dep == 0 || !DepositiDb.Check(ref cmd, mov_uno.mov_dep, LockType.LOCK_TYPE_SHARE))		// Deposito
						doppmovrel = false;
				}
			}
			#region LEVATA MOVIMENTI MAGA
			// For UPDATE, DELETE and CLEAR, the stock effect of the stored row is removed first,
			// using the stored causal and values in mov_uno, so that MoveMaga can apply the new
			// values without double counting. This step is skipped when DbUtils.FlagNoSync is set;
			// REWRITE and RIMUOVI never take it.
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR)	//-	levata movimenti a magazzino per update e delete
			{
				if (!DbUtils.FlagNoSync())
				{
					ArtAnagDb ana_arti_uno = null;
					if (!CauMagaDb.Search(ref cmd, mov_uno.mov_cau, ref cma_doc_next, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

					if (!ArtAnagDb.Search(ref cmd, mov_uno.mov_codice, ref ana_arti_uno))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

					// The stored row's serial movements are undone only when serial parameters
					// were passed.
					UnMoveMaga(ref cmd, ref cma_doc_next, ref mov_uno);

					if (sep != null)
						SerialsMovDb.UnMoveSerial(ref cmd, ref mov_uno);
				}
			}
			#endregion

			// For RICREA, serials are undone but stock is not reversed before the row is
			// rewritten.
			if (msg == DbMessage.DB_RICREA && sep != null)
				SerialsMovDb.UnMoveSerial(ref cmd, ref mov_uno);

			// Stabilizza il campi dell'operatore
			if (mov.mov_cod_ope == 0)
				mov.mov_tab_ope = 0;

			// Aggiorna i totali movimenti
			MovimentiDb.Recalc(ref mov);

			// Aggiornamento ultima modifica
			if (Math.Abs(mov.mov_time.TotalSeconds) < 0.000001)
			{
				// Before this point, an empty operator code clears the operator table and Recalc
				// refreshes mov_totale, so the stored row carries the current total. An empty time
				// is replaced by the current time truncated to seconds.
				DateTime now = DateTime.Now;
				mov.mov_time = new TimeSpan(now.Hour, now.Minute, now.Second);
			}

			// The secondary movement gets the same time default.
			if (doppmovrel)
			{
				if (Math.Abs(mov_uno.mov_time.TotalSeconds) < 0.000001)
				{
					DateTime now = DateTime.Now;
					mov_uno.mov_time = new TimeSpan(now.Hour, now.Minute, now.Second);
				}
			}

			// --------------- SCRITTURA DEL MOVIMENTO ----------------
			switch (msg)
			{
				#region INSERISCI MOVIMENTO

				// A plain add applies no causal stock effect: it writes only the row, its serials
				// and the storico1 mirror.
				case DbMessage.DB_ADD:
					// A duplicate key bumps the serial and retries, while any other ODBC error
					// propagates. Example: Blank proposed 42 but another writer already saved 42,
					// so the row is stored as 43 and mov holds 43 afterwards.
					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mov, MovimentiDb.GetTableName(), null, MovimentiDb.ExcludeFields);
							cmd.ExecuteNonQuery();
							break;
						}
						catch (OdbcException ex)
						{
							if (!DbUtils.IsDupKeyErr(ex))
								throw;

							// provo a incrementare seriale e ripetere
							mov.mov_serial++;
						}
					}

					// Serials and the mirror are written with the final serial the loop arrived
					// at.
					SerialsMovDb.MoveSerial(ref cmd, ref mov, ref sep);
					AddMovStorico(ref cmd, mov);

					break;

				#endregion

				#region INSERISCI MOVIMENTI DI MAGAZZINO
				// Uses the same insert loop as DB_ADD, followed by the stock update for the causal
				// validated above.
				case DbMessage.DB_INSERT:
					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mov, MovimentiDb.GetTableName(), null, MovimentiDb.ExcludeFields);
							cmd.ExecuteNonQuery();
							break;
						}
						catch (OdbcException ex)
						{
							if (!DbUtils.IsDupKeyErr(ex))
								throw;

							// provo a incrementare seriale e ripetere
							mov.mov_serial++;
						}
					}

					// Committa i cambiamenti ai magazzini
					MoveMaga(ref cmd, ref cma_doc, ref mov);

					// se la casuale si attestasse anche al movimento di doppia registrazione
					SerialsMovDb.MoveSerial(ref cmd, ref mov, ref sep);
					AddMovStorico(ref cmd, mov);

					// The secondary movement is written only after the main row, its stock, its
					// serials and its mirror.
					if (doppmovrel)
					{
						// Its serial starts at the main serial + 1 and goes through the same
						// duplicate-key retry, and Recalc runs again on the copy.
						mov_uno.mov_serial = mov.mov_serial + 1;
						MovimentiDb.Recalc(ref mov_uno);

						// Scrive prima il movimento del doc di partenza
						while (true)
						{
							try
							{
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref mov_uno, MovimentiDb.GetTableName(), null, MovimentiDb.ExcludeFields);
								cmd.ExecuteNonQuery();
								break;
							}
							catch (OdbcException ex)
							{
								if (!DbUtils.IsDupKeyErr(ex))
									throw;

								// provo a incrementare seriale e ripetere
								mov_uno.mov_serial++;
							}
						}

						// Committa i cambiamenti ai magazzini
						MoveMaga(ref cmd, ref cma_doc_next, ref mov_uno);

						// se la casuale si attestasse anche al movimento successivo
						SerialsMovDb.MoveSerial(ref cmd, ref mov_uno, ref sep);
						// The same sep is passed for both movements.
						AddMovStorico(ref cmd, mov_uno);
					}

					break;
				#endregion


				#region AGGIORNA MOVIMENTI - RIGENERA MOVIMENTI AUTOMATICI
				// The row is updated by key, then stock is reapplied: for UPDATE the old effect
				// was removed above, while for RICREA stock is only reapplied. The mirror is
				// inserted or updated as needed.
				case DbMessage.DB_UPDATE:
				case DbMessage.DB_RICREA:
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mov, MovimentiDb.GetTableName(), "WHERE mov_anno = ? AND mov_serial = ?", MovimentiDb.ExcludeFields);
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = mov.mov_anno;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mov.mov_serial;
					cmd.ExecuteNonQuery();

					// Committa i cambiamenti ai magazzini
					MoveMaga(ref cmd, ref cma_doc, ref mov);

					// se la causale si attestasse anche al movimento successivo            
					SerialsMovDb.MoveSerial(ref cmd, ref mov, ref sep);
					UpgMovStorico(ref cmd, mov);

					break;
				#endregion

				#region AGGIORNA MOVIMENTI DI MAGAZZINO - NON CANCELLA E RICREA
				// The causal lookup is repeated here because the validation block does not run for
				// REWRITE; the old stock effect is not removed, and serials and mirror are left as
				// they are.
				case DbMessage.DB_REWRITE:
					if (!CauMagaDb.Search(ref cmd, mov.mov_cau, ref cma_doc, false))
						throw new RsaException(RsaException.CaumagaMsg + l_errdoc, RsaException.CaumagaErr);

					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref mov, MovimentiDb.GetTableName(), "WHERE mov_anno = ? AND mov_serial = ?", MovimentiDb.ExcludeFields);
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = mov.mov_anno;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mov.mov_serial;
					cmd.ExecuteNonQuery();

					// Committa i cambiamenti ai magazzini
					MoveMaga(ref cmd, ref cma_doc, ref mov);

					break;
				#endregion

				#region CANCELLA MOVIMENTO

				// Serials are reversed first, using the incoming object, then the row is deleted
				// from movimen2 and storico1; stock was reversed above only for DELETE and CLEAR,
				// and only when sync is on.
				case DbMessage.DB_DELETE:
				case DbMessage.DB_CLEAR:
				case DbMessage.DB_RIMUOVI:

					// Cancella eventuali serial (prima di cancellare il movimento)
					SerialsMovDb.UnMoveSerial(ref cmd, ref mov);

					// Cancella il movimento di magazzino principale
					cmd.CommandText = "DELETE FROM " + MovimentiDb.GetTableName() + " WHERE mov_anno = ? AND mov_serial = ?";
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = mov.mov_anno;
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = mov.mov_serial;
					cmd.ExecuteNonQuery();

					// Memorizzazione storico
					DelMovStorico(ref cmd, mov);

					break;
				#endregion
				default:
					throw new ArgumentOutOfRangeException(nameof(msg), msg, null);
			}

			sw.Stop();
		}

		/// <summary>
		/// Re-reads mov in place by its year and serial, with or without the join fields and
		/// without a lock. A missing row raises DeletedErr, while serial 0 passes because Search
		/// reports it as found.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref MovimentiDb mov, bool joined)
		{
			// Ricarica le informazioni del movimento
			if (!Search(ref cmd, mov.mov_anno, mov.mov_serial, ref mov, joined, false))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
		}
		#endregion
	}
}
