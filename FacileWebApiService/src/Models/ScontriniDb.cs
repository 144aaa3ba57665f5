/*
 * Reads and writes one sales receipt row of admin.scontri1 and keeps the records that hang off it
 * in step: stock movement rows, loyalty points on the customer, payment instalments, a first-note
 * accounting entry and agent commissions. Search and the Gen/UnGen helpers each accept a null
 * command; they then open their own connection and call themselves again with a fresh command, so
 * a caller can chain every step on one command. Write branches on a DbMessage. For update-like
 * messages it first checks sco_last_update against the stored row. On delete, update and clear it
 * reverses derived records through the UnGen methods, and on insert, update and bulk insert it
 * builds them again through the Gen methods before writing the receipt. Each Gen and UnGen pair
 * must stay symmetric, because both adjust running totals held on customer and agent rows.
 */
namespace FacileWebApiService.Models
{
	using System;
	using System.Data;
	using System.Data.Odbc;
	using System.Collections.Generic;
	using FacileWebApiService.Helpers;
	using FacileWebApiService.Extensions;

	/// <summary>
	/// One instance holds one receipt row. The *_desc fields and rows are not columns of scontri1:
	/// the descriptions come from the join query and rows is supplied by the caller for inserts.
	/// </summary>
	public class ScontriniDb
	{
		/// <summary>
		/// Together with sco_anno this is the key used in every WHERE clause here. Inserts raise it
		/// on a duplicate key, so after Write it can differ from the value the caller passed.
		/// </summary>
		public int sco_num { get; set; }
		public DateTime sco_data { get; set; }
		public int sco_cli { get; set; }
		public string sco_tessera { get; set; }
		public int sco_bollini_car { get; set; }
		public int sco_bollini_sca { get; set; }
		public short sco_tab_ope { get; set; }
		public int sco_cod_ope { get; set; }
		public int sco_cau { get; set; }
		/// <summary>
		/// Copied into each new movement row only when it has a value.
		/// </summary>
		public TimeSpan? sco_time { get; set; }
		public bool sco_trasf { get; set; }
		public string sco_registro_free { get; set; }
		public short sco_posid { get; set; }
		public short sco_numecr { get; set; }
		public short sco_numsf { get; set; }
		public string sco_matricola_free { get; set; }
		public float sco_contanti { get; set; }
		public float sco_assegni { get; set; }
		public float sco_carte_credito { get; set; }
		public float sco_bancomat { get; set; }
		public float sco_buoni_pasto { get; set; }
		/// <summary>
		/// Amount left on credit. GenScadenze and GenPNota do nothing when it is zero, and
		/// GenProvvigione marks a commission pro_buon_fine = 1 only when it is below 0.001 in
		/// absolute value.
		/// </summary>
		public float sco_credito { get; set; }
		public float sco_totale_fisc { get; set; }
		public float sco_totale_nonfisc { get; set; }
		public float sco_resto { get; set; }
		/// <summary>
		/// Concurrency token: Write refuses update-like messages when this differs from the stored
		/// row's value.
		/// </summary>
		public DateTime? sco_last_update { get; set; }
		public short sco_tipocard { get; set; }
		/// <summary>
		/// Number of the first-note entry made by GenPNota. UnGenPNota uses it to find that entry
		/// again, and 0 means there is none.
		/// </summary>
		public int sco_num_pnota { get; set; }
		public int sco_num_comanda { get; set; }
		public int sco_sez { get; set; }
		public string sco_user { get; set; }
		public string sco_note { get; set; }
		public int sco_bollini_sca_pre { get; set; }
		public int sco_age { get; set; }
		public string sco_id_ethos { get; set; }
		public int sco_bollini_confer { get; set; }
		public bool sco_parlante { get; set; }
		public bool sco_escludi_730 { get; set; }
		public short sco_invio_730 { get; set; }
		public bool sco_emessa_fat { get; set; }
		public string sco_registro { get; set; }
		public string sco_matricola { get; set; }
		public short sco_numazz { get; set; }
		public short sco_azzeramento { get; set; }
		/// <summary>
		/// Write fills this from dit_anno when it is 0.
		/// </summary>
		public int sco_anno { get; set; }
		public string sco_lotteria { get; set; }
		/// <summary>
		/// Each of the five ticket slots sco_tck_0..4 must be found by TicketsRestaurantDb.Search
		/// on insert, update and bulk insert, or Write throws.
		/// </summary>
		public int sco_tck_0 { get; set; }
		public int sco_tck_1 { get; set; }
		public int sco_tck_2 { get; set; }
		public int sco_tck_3 { get; set; }
		public int sco_tck_4 { get; set; }
		public int sco_tck_numero_0 { get; set; }
		public int sco_tck_numero_1 { get; set; }
		public int sco_tck_numero_2 { get; set; }
		public int sco_tck_numero_3 { get; set; }
		public int sco_tck_numero_4 { get; set; }
		public float sco_tck_importo_0 { get; set; }
		public float sco_tck_importo_1 { get; set; }
		public float sco_tck_importo_2 { get; set; }
		public float sco_tck_importo_3 { get; set; }
		public float sco_tck_importo_4 { get; set; }
		public float sco_tot_sconto_a_pagare { get; set; }
		public float sco_tot_buoni_multiuso { get; set; }
		public string sco_codfisc { get; set; }
		/// <summary>
		/// Bulk insert carries this value over from the replaced row, and DB_CHIUDI sets it to the
		/// database's Now().
		/// </summary>
		public DateTime? sco_sync_time { get; set; }
		public bool sco_not_full_stored { get; set; }
		public bool sco_bollini_inviati { get; set; }
		public bool sco_transazione_inviata { get; set; }
		public bool sco_vendita_gift_card { get; set; }
		public short sco_sconti_mup { get; set; }
		public short sco_sconti_fra { get; set; }
		public short sco_sconti_ski { get; set; }
		public float sco_valore_mup { get; set; }
		public float sco_valore_fra { get; set; }
		public float sco_valore_ski { get; set; }
		public string sco_transaction_id { get; set; }
		public short sco_sync_num { get; set; }
		public string cli_desc { get; set; }
		public string ope_desc { get; set; }
		public string cau_desc { get; set; }
		public string age_desc { get; set; }
		/// <summary>
		/// Movement rows that Write inserts for DB_INSERT and DB_BULK_INS. Search does not fill it
		/// from movimen2.
		/// </summary>
		public IList<MovimentiDb> rows { get; set; }

		/// <summary>
		/// A class instance's this cannot be passed by ref, so a local copy of the reference goes
		/// to Initialize. rows is set to null afterwards, so a new receipt carries no movement rows
		/// unless the caller adds them.
		/// </summary>
		public ScontriniDb()
		{
			ScontriniDb self = this;
			DbUtils.Initialize(ref self);
			rows = null;
		}

		/// <summary>
		/// Property names with no column in scontri1. They are passed to the plain read and to
		/// inserts and updates of the receipt. The same list is also reused for the commission
		/// reads and inserts.
		/// </summary>
		private static readonly List<string> ExcludeFields = new List<string> {
			"cli_desc",
			"ope_desc",
			"cau_desc",
			"age_desc",
			"rows" };

		/// <summary>
		/// LEFT JOINs keep a receipt in the result even when its customer, operator, cause or agent
		/// is missing, in which case that description is NULL. The operator is looked up in
		/// admin.tabelle by the pair sco_tab_ope/sco_cod_ope. The literal rows = NULL column fills
		/// the rows name in the result set.
		/// </summary>
		private static readonly string JoinQuery =
@"
		SELECT scontri1.*, cli_desc, tab_desc AS ope_desc, cau_desc, age_desc, rows = NULL
		FROM admin.scontri1
		LEFT JOIN admin.clienti1 ON sco_cli = cli_codice
		LEFT JOIN admin.tabelle ON (sco_tab_ope = tab_tipo AND sco_cod_ope = tab_codice)
		LEFT JOIN admin.caumaga1 ON sco_cau = cau_codice
		LEFT JOIN admin.agenti1 ON sco_age = age_codice";

		/// <summary>
		/// Lets callers append their own WHERE and ORDER BY clauses to the joined select.
		/// </summary>
		public static string GetJoinQuery()
		{
			return JoinQuery;
		}

		/// <summary>
		/// Uses the same FROM and JOINs as JoinQuery, so a WHERE clause written for the joined
		/// select can be appended here to count the same rows.
		/// </summary>
		private static readonly string CountQuery =
@"
		SELECT COUNT(*)
		FROM admin.scontri1
		LEFT JOIN admin.clienti1 ON sco_cli = cli_codice
		LEFT JOIN admin.tabelle ON (sco_tab_ope = tab_tipo AND sco_cod_ope = tab_codice)
		LEFT JOIN admin.caumaga1 ON sco_cau = cau_codice
		LEFT JOIN admin.agenti1 ON sco_age = age_codice";

		public static string GetCountQuery()
		{
			return CountQuery;
		}

		/// <summary>
		/// Returns the shared static list itself, not a copy, so anything a caller adds changes the
		/// exclusions for every later read and write.
		/// </summary>
		public static List<string> GetJoinExcludeFields()
		{
			return ExcludeFields;
		}

		/// <summary>
		/// Looks a receipt up by year and number and fills sco from the single row. It returns
		/// whether a row matched. When sco is null only existence is tested, because the read loop
		/// never runs.
		/// </summary>
		public static bool Search(ref OdbcCommand cmd, int anno, int codice, ref ScontriniDb sco, bool joined = false, bool writeLock = false)
		{
			// sco is reset before the lookup, so on a miss the caller gets initialised defaults
			// rather than stale values.
			if (sco != null)
				DbUtils.Initialize(ref sco);

			// Number 0 means "no receipt" and counts as found, without any query; sco is left in
			// its reset state.
			if (codice == 0) return true;

			// Without a command, a private connection is opened for this one lookup and closed
			// before returning.
			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand onlycmd = new OdbcCommand() { Connection = conn };
					bool aret = Search(ref onlycmd, anno, codice, ref sco, joined, writeLock);
					conn.Close();
					return aret;
				}
			}
			else
			{
				string SqlQry;
				if (!joined)
				{
					SqlQry = "SELECT * FROM admin.scontri1 WHERE sco_anno = ? AND sco_num = ?";
				}
				else
				{
					SqlQry = JoinQuery + " WHERE sco_anno = ? AND sco_num = ?";
				}

				// The lock clause is only appended to the plain select; a joined search ignores
				// writeLock.
				if (writeLock && !joined)
					SqlQry += DbUtils.GetSearchLockString();

				cmd.CommandText = DbUtils.QueryAdapt(SqlQry);
				// ODBC parameters are positional, so they are cleared and then added in the order
				// of the ? marks: year first, then number.
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
				OdbcDataReader rs = cmd.ExecuteReader();
				// HasRows is read before the loop, so the result also holds when sco is null and
				// no row is consumed.
				bool hasrows = rs.HasRows;
				// With the year/number key a single row is expected; if several came back, the
				// last one read would win.
				while (sco != null && rs.Read())
				{
					if (joined)
						DbUtils.SqlRead(ref rs, ref sco);
					else
						DbUtils.SqlRead(ref rs, ref sco, ExcludeFields);
				}
				rs.Close();
				return hasrows;
			}
		}

		/// <summary>
		/// Books a commission for the receipt's agent and adds it to that agent's yearly totals.
		/// Nothing happens when commissions on receipts are switched off in the options or when the
		/// receipt has no agent. An unknown agent throws.
		/// </summary>
		public static void GenProvvigione(ref OdbcCommand cmd, ref ScontriniDb sco)
		{
			if (!DbUtils.GetImpoOptions().dit_provvigione_scontrini) return;
			if (sco.sco_age == 0) return;

			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand onlycmd = new OdbcCommand() { Connection = conn };
					GenProvvigione(ref onlycmd, ref sco);
					conn.Close();
				}
			}
			else
			{
				AgentiDb age = new AgentiDb();
				if (!AgentiDb.Search(ref cmd, sco.sco_age, ref age))
					throw new RsaException(RsaException.AgentiMsg, RsaException.AgentiErr);

				// An agent whose first rate age_pro_0 is effectively zero (for example 0.0005)
				// gets no commission row and no totals change.
				if (Math.Abs(age.age_pro_0) < 0.001) return;

				TotAgentiDb toa = new TotAgentiDb();
				// A missing totals row for this year and agent is inserted first, so the UPDATE
				// further down has a row to change.
				if (!TotAgentiDb.Search(ref cmd, sco.sco_anno, sco.sco_age, ref toa))
				{
					DbUtils.Initialize(ref toa);
					toa.toa_anno = sco.sco_anno;
					toa.toa_codice = sco.sco_age;
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref toa, "admin.totage");
					cmd.ExecuteNonQuery();
				}

				ProvvigioniDb pro = new ProvvigioniDb();
				DbUtils.Initialize(ref pro);
				// The commission base is the whole receipt, fiscal plus non-fiscal. For example 80
				// + 20 = 100 at a 5 rate gives 100 * 5 / 100 = 5.00; 33.33 at 3 gives 0.9999,
				// rounded to 1.00.
				pro.pro_tot_fattura = sco.sco_totale_fisc + sco.sco_totale_nonfisc;
				pro.pro_tot_merce = pro.pro_tot_fattura;
				pro.pro_provvig = Math.Round((pro.pro_tot_fattura * (age.age_pro_0 / 100)), 2, MidpointRounding.AwayFromZero);
				pro.pro_anno = sco.sco_anno;
				pro.pro_tipo = 100;
				pro.pro_n_fattura = sco.sco_num;
				pro.pro_fattura = DbUtils.GetShowedNumDoc(sco.sco_num);
				pro.pro_cli = sco.sco_cli;
				pro.pro_age = sco.sco_age;
				pro.pro_data = sco.sco_data;
				pro.pro_colli = 0;
				// 1 only when no part of the receipt was left on credit.
				pro.pro_buon_fine = (Math.Abs(sco.sco_credito) < 0.001) ? 1 : 0;

				pro.pro_registro = sco.sco_registro;

				// The period and annual totals are raised in memory and then written back by year
				// and agent. The two WHERE values are added after SqlCommand has built the
				// statement, matching the two ? marks of the WHERE clause.
				toa.toa_pro_per += pro.pro_provvig;
				toa.toa_pro_annua += pro.pro_provvig;
				toa.toa_fat_per += pro.pro_tot_fattura;
				toa.toa_fat_annuo += pro.pro_tot_fattura;
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref toa, "admin.totage", "WHERE toa_anno = ? AND toa_codice = ?");
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = toa.toa_anno;
				cmd.Parameters.Add("@codage", OdbcType.Int).Value = toa.toa_codice;
				cmd.ExecuteNonQuery();

				// This retry loop raises pro_serial until the insert goes through. It only retries
				// on a duplicate key. Any other error is rethrown.
				while (true)
				{
					try
					{
						// The first attempt uses whatever pro_serial Initialize left; each
						// duplicate raises it by one until a free serial is found.
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref pro, "admin.provvig1", null, ExcludeFields);
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException ex)
					{
						if (DbUtils.IsDupKeyErr(ex))
						{
							pro.pro_serial++;
						}
						else
						{
							throw;
						}
						continue;
					}
					break;
				}
			}
		}

		/// <summary>
		/// Removes the commissions of type 100 booked for this receipt and subtracts them from the
		/// agent totals. It searches by receipt year and number, not by agent, so it also runs when
		/// sco_age is 0; only the options flag stops it.
		/// </summary>
		public static void UnGenProvvigione(ref OdbcCommand cmd, ref ScontriniDb sco)
		{
			if (!DbUtils.GetImpoOptions().dit_provvigione_scontrini) return;

			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand onlycmd = new OdbcCommand() { Connection = conn };
					UnGenProvvigione(ref onlycmd, ref sco);
					conn.Close();
				}
			}
			else
			{
				// All matching commission rows are read into a list and the reader is closed
				// first, because the same command then runs the totals updates and deletes.
				List<ProvvigioniDb> arr = new List<ProvvigioniDb>();

				string sql =
				@"
			SELECT *
			FROM admin.provvig1
			WHERE pro_anno = ? AND pro_tipo = ? AND pro_n_fattura = ?";

				sql = DbUtils.QueryAdapt(sql);
				cmd.CommandText = sql;
				cmd.Parameters.Clear();
				cmd.Parameters.Add("anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = 100;
				cmd.Parameters.Add("n_doc", OdbcType.Int).Value = sco.sco_num;
				OdbcDataReader rs = cmd.ExecuteReader();
				while (rs.Read())
				{
					ProvvigioniDb pro = new ProvvigioniDb();
					DbUtils.SqlRead(ref rs, ref pro, ExcludeFields);
					arr.Add(pro);
				}
				rs.Close();

				foreach (var pro in arr)
				{
					TotAgentiDb toa = new TotAgentiDb();
					// If the totals row is missing, it is created with zero totals so the
					// subtraction below has a row to update. The totals can then go negative.
					if (!TotAgentiDb.Search(ref cmd, pro.pro_anno, pro.pro_age, ref toa))
					{
						DbUtils.Initialize(ref toa);
						toa.toa_anno = pro.pro_anno;
						toa.toa_codice = pro.pro_age;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref toa, "admin.totage");
						cmd.ExecuteNonQuery();
					}

					// The agent and amounts come from each stored commission row, not from the
					// receipt, so a receipt whose agent has since changed is still reversed
					// against the agent that was credited.
					toa.toa_pro_per -= pro.pro_provvig;
					toa.toa_pro_annua -= pro.pro_provvig;
					toa.toa_fat_per -= pro.pro_tot_fattura;
					toa.toa_fat_annuo -= pro.pro_tot_fattura;
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref toa, "admin.totage", "WHERE toa_anno = ? AND toa_codice = ?");
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = toa.toa_anno;
					cmd.Parameters.Add("@codage", OdbcType.Int).Value = toa.toa_codice;
					cmd.ExecuteNonQuery();

					sql =
				@"
				DELETE
				FROM admin.provvig1
				WHERE pro_anno = ? AND pro_tipo = ? AND pro_n_fattura = ? AND pro_serial = ?";
					cmd.CommandText = DbUtils.QueryAdapt(sql);
					// The parameters added for the totals UPDATE are cleared before the four
					// DELETE values are bound.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("anno", OdbcType.Int).Value = pro.pro_anno;
					cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = pro.pro_tipo;
					cmd.Parameters.Add("n_doc", OdbcType.Int).Value = pro.pro_n_fattura;
					cmd.Parameters.Add("seria", OdbcType.Int).Value = pro.pro_serial;
					cmd.ExecuteNonQuery();

				}
				arr.Clear();
			}
		}


		/// <summary>
		/// Turns the receipt's credit into instalment rows in admin.scadenze, using the customer's
		/// payment terms. Nothing is written when there is no customer, the credit is zero, the
		/// customer has no payment code, the payment type is 7 or the terms have no instalments.
		/// Instalments already paid for this receipt are deducted from the new ones in order.
		/// </summary>
		public static void GenScadenze(ref OdbcCommand cmd, ref ScontriniDb sco)
		{
			if (sco.sco_cli == 0) return;
			if (sco.sco_credito.TestIfZero()) return;

			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand onlycmd = new OdbcCommand() { Connection = conn };
					GenScadenze(ref onlycmd, ref sco);
					conn.Close();
				}
			}
			else
			{
				// -1 marks a month slot as unused. An unmatched name also stays -1, which never
				// equals a DateTime.Month value (1 to 12).
				int[] nummese = { -1, -1, -1 };
				string[] mese = { "", "", "" };

				ClientiDb cli = new ClientiDb();
				if (!ClientiDb.Search(ref cmd, sco.sco_cli, ref cli))
					throw new RsaException(RsaException.ClientiMsg, RsaException.ClientiErr);

				if (cli.cli_pag == 0) return;

				// acc starts as the sum of instalments already paid for this receipt (SUM is NULL
				// when none is paid).
				double acc = 0.0;
				cmd.CommandText = DbUtils.QueryAdapt
				(
				@"
			SELECT SUM(sca_importo) AS importo
			FROM admin.scadenze
			WHERE sca_relaz = ? AND sca_anno = ? AND sca_tipo_fat = ? AND sca_cod_fat = ? AND sca_pagato = 1"
				);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("rel", OdbcType.SmallInt).Value = 0;
				cmd.Parameters.Add("anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = 100;
				cmd.Parameters.Add("num", OdbcType.Int).Value = sco.sco_num;
				OdbcDataReader rs = cmd.ExecuteReader();
				// The SUM query returns one row. Only paid instalments (sca_pagato = 1) count, and
				// UnGenScadenze leaves exactly those in place.
				while (rs.Read())
				{
					if (!rs.IsDBNull(rs.GetOrdinal("importo")))
						acc += rs.GetDouble(rs.GetOrdinal("importo"));
				}
				rs.Close();

				PagamentiDb pag = new PagamentiDb();
				if (!PagamentiDb.Search(ref cmd, cli.cli_pag, ref pag))
					throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

				if (pag.pag_tipo_pag == 7) return;
				if (pag.pag_rate == 0) return;
				int num_rate = pag.pag_rate;

				ScadenzeDb sca = new ScadenzeDb();
				DbUtils.Initialize(ref sca);
				ScadenzeDb.Blank(ref cmd, ref sca, 0);
				sca.sca_tipo_pag = pag.pag_tipo_pag;
				sca.sca_anno = sco.sco_anno;
				sca.sca_tipo_fat = 100;
				sca.sca_cod_fat = sco.sco_num;
				sca.sca_cli_for = sco.sco_cli;
				sca.sca_data_fattura = sco.sco_data;
				sca.sca_pag = pag.pag_codice;
				sca.sca_ban = cli.cli_ban;
				sca.sca_sez = 1;
				sca.sca_pagato = 0;
				sca.sca_rate_tot = (short)pag.pag_rate;
				sca.sca_data_pag = null;
				sca.sca_tot_fat = sco.sco_totale_fisc + sco.sco_totale_nonfisc;
				// Document reference as shown number/register, the same format GenPNota writes
				// into pno_doc.
				sca.sca_fattura = string.Format("{0}/{1}", DbUtils.GetShowedNumDoc(sco.sco_num), sco.sco_registro);
				sca.sca_desc = "SCONTRINO";

				pag.pag_tipo = pag.pag_tipo.ToUpper().Trim();
				pag.pag_mese1 = pag.pag_mese1.ToUpper().Trim();
				pag.pag_mese2 = pag.pag_mese2.ToUpper().Trim();
				pag.pag_mese3 = pag.pag_mese3.ToUpper().Trim();
				mese[0] = pag.pag_mese1;
				mese[1] = pag.pag_mese2;
				mese[2] = pag.pag_mese3;
				// Month names are compared ordinally after ToUpper and Trim, so only the exact
				// Italian names listed are recognised. For example "marzo " becomes "MARZO" and
				// maps to 3.
				for (int c = 0; c < 3; c++)
				{
					if (string.CompareOrdinal(mese[c], "GENNAIO") == 0)
						nummese[c] = 1;
					else if (string.CompareOrdinal(mese[c], "FEBBRAIO") == 0)
						nummese[c] = 2;
					else if (string.CompareOrdinal(mese[c], "MARZO") == 0)
						nummese[c] = 3;
					else if (string.CompareOrdinal(mese[c], "APRILE") == 0)
						nummese[c] = 4;
					else if (string.CompareOrdinal(mese[c], "MAGGIO") == 0)
						nummese[c] = 5;
					else if (string.CompareOrdinal(mese[c], "GIUGNO") == 0)
						nummese[c] = 6;
					else if (string.CompareOrdinal(mese[c], "LUGLIO") == 0)
						nummese[c] = 7;
					else if (string.CompareOrdinal(mese[c], "AGOSTO") == 0)
						nummese[c] = 8;
					else if (string.CompareOrdinal(mese[c], "SETTEMBRE") == 0)
						nummese[c] = 9;
					else if (string.CompareOrdinal(mese[c], "OTTOBRE") == 0)
						nummese[c] = 10;
					else if (string.CompareOrdinal(mese[c], "NOVEMBRE") == 0)
						nummese[c] = 11;
					else if (string.CompareOrdinal(mese[c], "DICEMBRE") == 0)
						nummese[c] = 12;
				}

				// The receipt date is the default start, kept when pag_tipo_scadenza matches none
				// of the three names below.
				sca.sca_data = sco.sco_data;

				pag.pag_tipo_scadenza = pag.pag_tipo_scadenza.ToUpper().Trim();
				// DATA FATTURA and DATA DIVERSA are handled alike: receipt date plus pag_inizio
				// days. For example 10 March + 30 = 9 April.
				if (string.CompareOrdinal(pag.pag_tipo_scadenza, "DATA FATTURA") == 0)
				{
					sca.sca_data = sco.sco_data;
					sca.sca_data = sca.sca_data?.AddDays(pag.pag_inizio);
				}
				else if (string.CompareOrdinal(pag.pag_tipo_scadenza, "DATA DIVERSA") == 0)
				{
					sca.sca_data = sco.sco_data;
					sca.sca_data = sca.sca_data?.AddDays(pag.pag_inizio);
				}
				else if (string.CompareOrdinal(pag.pag_tipo_scadenza, "FINE MESE") == 0)
				{
					// FINE MESE starts from the first day of the month after the receipt, built
					// with the configured year dit_anno rather than the receipt's year; December
					// rolls over to 1 January of dit_anno + 1. Then pag_inizio - 1 days are added.
					// For example, with a March receipt and pag_inizio 30: 1 April + 29 = 30
					// April, before AdaptData adjusts it.
					DateTime tmp = (sco.sco_data.Month < 12) ? new DateTime(DbUtils.GetImpoOptions().dit_anno, sco.sco_data.Month + 1, 1) : new DateTime(DbUtils.GetImpoOptions().dit_anno + 1, 1, 1);

					sca.sca_data = tmp;
					sca.sca_data = sca.sca_data?.AddDays(pag.pag_inizio - 1);
					sca.sca_data = ScadenzeDb.AdaptData(pag, sca.sca_data.Value);
				}

				// Only a positive credit goes on to produce instalments.
				var imponibile = sco.sco_credito;
				if (imponibile <= 0 || num_rate <= 0) return;

				// With pag_tratta_1 one extra instalment is added on top of pag_rate.
				if (pag.pag_tratta_1 == 1) num_rate++;

				double riva, ult;

				// riva is the ordinary instalment and ult the one given to instalment 1. For
				// example, credit 100 with 3 instalments gives riva = ult = 33.33.
				if (pag.pag_tratta_0 == 1)
				{
					riva = Math.Round((double)(imponibile / num_rate), 2, MidpointRounding.AwayFromZero);
					ult = riva;
				}
				else if (pag.pag_tratta_1 == 1)
				{
					// With the extra instalment the first one is 0 and the credit is spread over
					// the rest. For example pag_rate 2 gives num_rate 3; credit 100 gives riva 50,
					// ult 0 and prim 50, so instalment 1 is skipped as zero and instalments 2 and
					// 3 carry 50 each.
					if (num_rate > 1)
					{
						ult = 0;
						riva = Math.Round((double)((imponibile - 0) / (num_rate - 1)), 2, MidpointRounding.AwayFromZero);
					}
					else
					{
						riva = Math.Round((double)(imponibile / num_rate), 2, MidpointRounding.AwayFromZero);
						ult = riva;
					}
				}
				else
				{
					riva = Math.Round((double)((imponibile - 0) / num_rate), 2, MidpointRounding.AwayFromZero);
					ult = riva + 0;
				}

				// prim takes the rounding remainder so that the amounts add up to the credit. For
				// example 100 - 33.33 - 33.33 * 1 = 33.34. With a single instalment, instalment 1
				// takes ult, because the c == 1 test comes first.
				double prim;
				if (num_rate == 1)
					prim = imponibile;
				else if (num_rate == 2)
					prim = imponibile - ult;
				else
					prim = imponibile - ult - (riva * (num_rate - 2));

				// Instalment 1 gets ult, the last one gets prim and the others get riva. The last
				// is flagged sca_tipo_1 and all others sca_tipo_0.
				for (int c = 1; c <= num_rate; c++)
				{
					sca.sca_tipo_0 = 0;
					sca.sca_tipo_1 = 0;

					sca.sca_importo = riva;
					if (c == 1)
						sca.sca_importo = ult;
					else if (c == num_rate)
						sca.sca_importo = prim;

					if (c == num_rate)
						sca.sca_tipo_1 = 1;
					else
						sca.sca_tipo_0 = 1;

					if (sca.sca_data != null)
					{
						sca.sca_data = ScadenzeDb.AdaptData(pag, sca.sca_data.Value);
						// Excluded months are skipped by stepping ahead one period, or one day
						// when the periodicity is 0, until the date leaves them. At most three
						// months can be excluded, so the loop always ends.
						while (sca.sca_data.Value.Month == nummese[0] || sca.sca_data.Value.Month == nummese[1] || sca.sca_data.Value.Month == nummese[2])
						{
							if (pag.pag_periodicita != 0)
							{
								sca.sca_data = sca.sca_data.Value.AddDays(pag.pag_periodicita);
								sca.sca_data = ScadenzeDb.AdaptData(pag, sca.sca_data.Value);
							}
							else
							{
								sca.sca_data = sca.sca_data.Value.AddDays(1.0);   // Passo a quello di dopo se stiamo saltando mesi
							}
						}
					}

					sca.sca_importo = sca.sca_importo * 1;

					// Money already paid is consumed from the earliest instalments first. For
					// example acc 40 against 33.33, 33.33 and 33.34 turns them into 0, 26.66 and
					// 33.34: 40 - 33.33 leaves 6.67, and 33.33 - 6.67 = 26.66.
					if (!acc.TestIfZero())
					{
						if (acc > 0 && sca.sca_importo > 0)
						{
							if (sca.sca_importo >= acc)
							{
								sca.sca_importo -= acc;
								acc = 0;
							}
							else
							{
								acc -= sca.sca_importo;
								sca.sca_importo = 0;
							}
						}

						// The same consumption applied to negative amounts, matching signs by
						// absolute value.
						if (acc < 0 && sca.sca_importo < 0)
						{
							if (Math.Abs(sca.sca_importo) >= Math.Abs(acc))
							{
								sca.sca_importo -= acc;
								acc = 0;
							}
							else
							{
								acc -= sca.sca_importo;
								sca.sca_importo = 0;
							}
						}
					}

					sca.sca_rata_num = (short)c;

					// Instalments reduced to zero are not inserted, but they keep their
					// sca_rata_num slot. After each insert sca_num is raised, so the next row
					// starts from the following number.
					if (!sca.sca_importo.TestIfZero())
					{
						while (true)
						{
							try
							{
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref sca, "admin.scadenze", null, ScadenzeDb.GetJoinExcludeFields());
								cmd.ExecuteNonQuery();
							}
							catch (OdbcException ex)
							{
								// On a duplicate key sca_num is raised and the insert is retried.
								if (DbUtils.IsDupKeyErr(ex))
								{
									sca.sca_num++;
								}
								else
								{
									throw;
								}
								continue;
							}
							break;
						}
						sca.sca_num++;
					}

					// The next instalment starts one period after this one's adjusted date, so a
					// shift caused by skipped months carries forward.
					sca.sca_data = sca.sca_data?.AddDays(pag.pag_periodicita);
				}

				// Any paid amount left after all instalments is written as one negative row dated
				// at the receipt. It reuses the last instalment's other fields. For example, 120
				// paid against a credit of 100 leaves acc 20 and a row of -20.
				if (!acc.TestIfZero())
				{
					sca.sca_data = sco.sco_data;
					sca.sca_importo = -acc;

					while (true)
					{
						try
						{
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref sca, "admin.scadenze", null, ScadenzeDb.GetJoinExcludeFields());
							cmd.ExecuteNonQuery();
						}
						catch (OdbcException ex)
						{
							if (DbUtils.IsDupKeyErr(ex))
							{
								sca.sca_num++;
							}
							else
							{
								throw;
							}
							continue;
						}
						break;
					}
				}
			}
		}

		/// <summary>
		/// Deletes only the unpaid instalments of this receipt. Paid ones stay and are counted back
		/// as acc by the next GenScadenze. It runs with no check on customer or credit.
		/// </summary>
		public static void UnGenScadenze(ref OdbcCommand cmd, ref ScontriniDb sco)
		{
			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand onlycmd = new OdbcCommand() { Connection = conn };
					UnGenScadenze(ref onlycmd, ref sco);
					conn.Close();
				}
			}
			else
			{
				cmd.CommandText = DbUtils.QueryAdapt
				(
				@"
			DELETE FROM admin.scadenze
			WHERE sca_relaz = ? AND sca_anno = ? AND sca_tipo_fat = ? AND sca_cod_fat = ? AND sca_pagato = 0"
				);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("rel", OdbcType.SmallInt).Value = 0;
				cmd.Parameters.Add("anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = 100;
				cmd.Parameters.Add("num", OdbcType.Int).Value = sco.sco_num;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Prepares a first-note entry for a credit sale. The chosen accounting cause must exist,
		/// use register 1, refer to customers and have no VAT, or an exception is thrown. The
		/// stored receipt number is reused only when no entry with that number exists. The entry is
		/// written with the credit on the customer and on the counterpart of the cause, and its
		/// number is stored in sco_num_pnota.
		/// </summary>
		public static void GenPNota(ref OdbcCommand cmd, ref ScontriniDb sco)
		{
			// No customer or no credit means no first-note entry.
			if (sco.sco_cli == 0) return;
			if (sco.sco_credito.TestIfZero()) return;

			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand onlycmd = new OdbcCommand() { Connection = conn };
					GenPNota(ref onlycmd, ref sco);
					conn.Close();
				}
			}
			else
			{
				ClientiDb cli = new ClientiDb();
				if (!ClientiDb.Search(ref cmd, sco.sco_cli, ref cli))
					throw new RsaException(RsaException.ClientiMsg, RsaException.ClientiErr);

				PNotaDb pno = new PNotaDb();
				PNotaDb.Blank(ref cmd, ref pno);
				pno.pno_tipo = 100;
				if (sco.sco_num_pnota != 0)
				{
					PNotaDb temp = null;
					if (!PNotaDb.Search(ref cmd, sco.sco_num_pnota, ref temp))
					{
						pno.pno_codice = sco.sco_num_pnota;
					}
				}
				pno.pno_data = sco.sco_data;
				pno.pno_data_doc = sco.sco_data;
				pno.pno_doc = string.Format("{0}/{1}", DbUtils.GetShowedNumDoc(sco.sco_num), sco.sco_registro);
				pno.pno_sez = 1;

				CauContDb cac = new CauContDb();
				if (!CauContDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_con_cre, ref cac))
					throw new RsaException(RsaException.CauContMsg, RsaException.CauContErr);
				if (cac.cac_codice == 0)
					throw new RsaException(RsaException.CauContMsg, RsaException.CauContErr);

				if (cac.cac_reg != 1)
					throw new RsaException(RsaException.Registro_1Msg, RsaException.Registro_1Err);
				if (cac.cac_cli_for != 0)
					throw new RsaException(RsaException.RelCliMsg, RsaException.RelCliErr);
				if (cac.cac_iva == 1)
					throw new RsaException(RsaException.NoIvaMsg, RsaException.NoIvaErr);

				pno.pno_cau = cac.cac_codice;
				pno.pno_des_cau = cac.cac_desc;
				pno.pno_reg = cac.cac_reg;
				pno.pno_cau_iva = cac.cac_iva;
				pno.pno_cau_riv = cac.cac_riv;
				// The protocol number depends on section, the year of the entry date and register,
				// so it is taken only after those three are set.
				pno.pno_prot = PNotaDb.GetProt(ref cmd, pno.pno_sez, pno.pno_data.Year, pno.pno_reg);
				pno.pno_rel = 0;
				pno.pno_cli_for = sco.sco_cli;

				// Imposta le righe della causale
				var rows = pno.row_list;
				PNotaRowDb.Map(cac, ref rows);
				// Math.Round with only digits uses banker's rounding (to even), unlike the
				// AwayFromZero rounding of the commission and instalment amounts.
				double credito = Math.Round(sco.sco_credito, 2);
				foreach (PNotaRowDb row in pno.row_list)
				{
					// Rows whose row_mas is 0 get no amount. The row matching the customer ledger
					// dit_mas_cli is pointed at this customer's account and sub-account. Every
					// other filled row gets the same credit and adds it to dare (D) or avere (A).
					if (row.row_mas == 0) continue;
					if (row.row_mas == DbUtils.GetImpoOptions().dit_mas_cli)
					{
						row.row_con = ClientiDb.GetConto(cli);
						row.row_sot = pno.pno_cli_for;
					}
					row.row_importo = credito;
					if (row.row_tipo == "D") pno.pno_dare += credito;
					if (row.row_tipo == "A") pno.pno_avere += credito;
				}
				// Difference between debit and credit sides. For example one D row and one A row
				// of 50 give 0.
				pno.pno_tot_squ = pno.pno_dare - pno.pno_avere;

				object obj = null;
				PNotaDb.Write(ref cmd, DbMessage.DB_INSERT, ref pno, ref obj);
				// The entry number is stored on the receipt; Write saves it with the UPDATE that
				// follows the Gen calls.
				sco.sco_num_pnota = pno.pno_codice;
			}
		}

		/// <summary>
		/// Deletes the receipt's first-note entry only while it still matches the receipt: type
		/// 100, same customer, same document date and same number/register string. An entry under
		/// that number that belongs to something else is left alone. sco_num_pnota itself is not
		/// cleared here.
		/// </summary>
		public static void UnGenPNota(ref OdbcCommand cmd, ref ScontriniDb sco)
		{
			if (sco.sco_num_pnota == 0) return;

			if (cmd == null)
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					conn.Open();
					OdbcCommand onlycmd = new OdbcCommand() { Connection = conn };
					UnGenPNota(ref onlycmd, ref sco);
					conn.Close();
				}
			}
			else
			{
				PNotaDb pno = new PNotaDb();
				if (PNotaDb.Search(ref cmd, sco.sco_num_pnota, ref pno, true))
				{
					bool del = true;
					string numdoc = $"{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro}";
					// The stored document string is trimmed before the comparison, while the
					// rebuilt one is compared as it is.
					string pnodoc = pno.pno_doc.Trim();
					if (pno.pno_tipo != 100) del = false;
					if (pno.pno_cli_for != sco.sco_cli) del = false;
					if (pno.pno_data_doc != sco.sco_data) del = false;
					if (string.Compare(numdoc, pnodoc, StringComparison.CurrentCulture) != 0) del = false;
					if (del)
					{
						object obj = null;
						PNotaDb.Write(ref cmd, DbMessage.DB_DELETE, ref pno, ref obj);
					}
				}
			}
		}

		/// <summary>
		/// Central writer. It trims strings, defaults the year and then runs the steps for msg.
		/// Read-back steps use the same command, so the caller's connection and any transaction
		/// cover every statement.
		/// </summary>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ScontriniDb sco, ref object obj, bool joined = false)
		{
			DbUtils.Trim(ref sco);

			if (sco.sco_anno == 0)
			{
				sco.sco_anno = DbUtils.GetImpoOptions().dit_anno;
			}

			// DB_STORNA only deletes the receipt row. It matches no later branch, so movements,
			// points, instalments, entry and commissions are all left as they are.
			if (msg == DbMessage.DB_STORNA)
			{
				cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.scontri1 WHERE sco_anno = ? AND sco_num = ?");
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("@numero", OdbcType.Int).Value = sco.sco_num;
				cmd.ExecuteNonQuery();
			}

			// corr receives the stored version of the receipt for update-like messages. For
			// insert, bulk insert and storno it stays a blank instance.
			ScontriniDb corr = new ScontriniDb();

			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE || msg == DbMessage.DB_RICREA || msg == DbMessage.DB_RETTIFICA || msg == DbMessage.DB_CHIUDI)
			{
				// The stored row is read with the write lock. A missing row throws Deleted, and a
				// different sco_last_update throws Modified, because the caller's copy is then out
				// of date.
				if (!Search(ref cmd, sco.sco_anno, sco.sco_num, ref corr, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

				DateTime? s1 = corr.sco_last_update;
				DateTime? s2 = sco.sco_last_update;
				if (s1 != s2)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
			}

			// DB_RICREA swaps the stored points and commission for the new ones and rewrites the
			// receipt. It does not touch movements, instalments or the first-note entry.
			if (msg == DbMessage.DB_RICREA)
			{
				if (corr.sco_cli != 0)
				{
					/* Tolgo i bollini precedenti */
					if (corr.sco_bollini_car != 0 || corr.sco_bollini_sca != 0)
					{
						ClientiDb cli = new ClientiDb();
						if (!ClientiDb.Search(ref cmd, corr.sco_cli, ref cli))
							throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

						// Takes away the stored car minus sca difference. For example car 10 and
						// sca 4 lower cli_bollini_att by 6.
						cli.cli_bollini_att -= corr.sco_bollini_car - corr.sco_bollini_sca;

						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cli, "admin.clienti1", "WHERE cli_codice = ?", ClientiDb.GetJoinExcludeFields());
						cmd.Parameters.Add("@numero", OdbcType.Int).Value = cli.cli_codice;
						cmd.ExecuteNonQuery();
					}
				}

				// sco1 refers to the stored version, so the old commissions are reversed by the
				// stored year and number.
				ScontriniDb sco1 = corr;
				UnGenProvvigione(ref cmd, ref sco1);

				if (sco.sco_cli != 0)
				{
					/* Aggiungo i nuovi bollini */
					if (sco.sco_bollini_car != 0 || sco.sco_bollini_sca != 0 || sco.sco_bollini_sca_pre != 0)
					{
						ClientiDb cli = new ClientiDb();
						if (!ClientiDb.Search(ref cmd, sco.sco_cli, ref cli))
							throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

						// Adds the new net points and lowers cli_bollini_pre by the prepaid points
						// used. For example car 10, sca 4 and sca_pre 2 give att + 6 and pre - 2.
						cli.cli_bollini_att += sco.sco_bollini_car - sco.sco_bollini_sca;
						cli.cli_bollini_pre -= sco.sco_bollini_sca_pre;

						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cli, "admin.clienti1", "WHERE cli_codice = ?", ClientiDb.GetJoinExcludeFields());
						cmd.Parameters.Add("@numero", OdbcType.Int).Value = cli.cli_codice;
						cmd.ExecuteNonQuery();
					}
				}

				GenProvvigione(ref cmd, ref sco);

				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref sco, "admin.scontri1", "WHERE sco_anno = ? ANd sco_num = ?");
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("@numero", OdbcType.Int).Value = sco.sco_num;
				cmd.ExecuteNonQuery();

				Reload(ref cmd, ref sco, joined);

				return;
			}

			// Before an insert or update every referenced record must exist: customer, agent,
			// section, operator, cause and all five ticket slots. Each message carries year, shown
			// number and register so the failing receipt can be identified.
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
			{
				ClientiDb cli = null;
				if (!ClientiDb.Search(ref cmd, sco.sco_cli, ref cli))
					throw new RsaException(RsaException.ClientiMsg + $" Cod. {sco.sco_cli} ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.ClientiErr);

				AgentiDb age = null;
				if (!AgentiDb.Search(ref cmd, sco.sco_age, ref age))
					throw new RsaException(RsaException.AgentiMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.AgentiErr);

				SezioniDb sez = null;
				if (!SezioniDb.Search(ref cmd, sco.sco_sez, ref sez))
					throw new RsaException(RsaException.SezioneMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.SezioneErr);

				TabelleDb tab = null;
				if (!TabelleDb.Search(ref cmd, (short)TabTipo.TAB_OPE, sco.sco_cod_ope, ref tab))
					throw new RsaException(RsaException.OperatoreMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.OperatoreErr);

				CauMagaDb cau = new CauMagaDb();
				if (!CauMagaDb.Search(ref cmd, sco.sco_cau, ref cau))
					throw new RsaException(RsaException.CaumagaMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.CaumagaErr);

				// The cause must have both cau_relaz_0 and cau_tipo_1 set, or it is rejected for
				// receipts.
				if (cau.cau_relaz_0 == 0)
					throw new RsaException(RsaException.CauMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.CauErr);

				if (cau.cau_tipo_1 == 0)
					throw new RsaException(RsaException.CauMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.CauErr);

				TicketsRestaurantDb tck = null;
				if (!TicketsRestaurantDb.Search(ref cmd, sco.sco_tck_0, ref tck))
					throw new RsaException(RsaException.TicketsRestaurantMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.TicketsRestaurantErr);
				if (!TicketsRestaurantDb.Search(ref cmd, sco.sco_tck_1, ref tck))
					throw new RsaException(RsaException.TicketsRestaurantMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.TicketsRestaurantErr);
				if (!TicketsRestaurantDb.Search(ref cmd, sco.sco_tck_2, ref tck))
					throw new RsaException(RsaException.TicketsRestaurantMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.TicketsRestaurantErr);
				if (!TicketsRestaurantDb.Search(ref cmd, sco.sco_tck_3, ref tck))
					throw new RsaException(RsaException.TicketsRestaurantMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.TicketsRestaurantErr);
				if (!TicketsRestaurantDb.Search(ref cmd, sco.sco_tck_4, ref tck))
					throw new RsaException(RsaException.TicketsRestaurantMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.TicketsRestaurantErr);
			}

			if (msg == DbMessage.DB_RETTIFICA)
			{
				ClientiDb cli = null;
				if (!ClientiDb.Search(ref cmd, sco.sco_cli, ref cli))
					throw new RsaException(RsaException.ClientiMsg, RsaException.ClientiErr);
			}

			// These selects run through ExecuteNonQuery and their rows are never read; they carry
			// the write lock clause over the receipt's movements, serials, rejects and instalments
			// before those are changed.
			if (msg == DbMessage.DB_DELETE || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_CLEAR)
			{
				string sql =
			@"
				SELECT * FROM admin.movimen2
				WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 1 " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim() + @"
				";
				cmd.CommandText = DbUtils.QueryAdapt(sql);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("num", OdbcType.Int).Value = sco.sco_num;
				cmd.ExecuteNonQuery();

				sql =
			@"
				SELECT * FROM admin.serimov
				WHERE smv_anno = ? AND smv_cod_mov IN (SELECT mov_serial FROM admin.movimen2 WHERE mov_anno = ? AND  mov_num_car = ? AND mov_tipo = 1)
				" + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim() + @"
				";
				cmd.CommandText = DbUtils.QueryAdapt(sql);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("year", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("num", OdbcType.Int).Value = sco.sco_num;
				cmd.ExecuteNonQuery();

				sql =
			@"
				SELECT * FROM admin.scarti1
				WHERE scr_anno = ? AND scr_num_sca = ?
				" + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim() + @"
				";
				cmd.CommandText = DbUtils.QueryAdapt(sql);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("num", OdbcType.Int).Value = sco.sco_num;
				cmd.ExecuteNonQuery();

				sql =
			@"
				SELECT * FROM admin.scadenze
				WHERE sca_relaz = ? AND sca_anno = ? AND sca_tipo_fat = ? AND sca_cod_fat = ?
				 " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim() + @"
				";
				cmd.CommandText = DbUtils.QueryAdapt(sql);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("rel", OdbcType.SmallInt).Value = 0;
				cmd.Parameters.Add("anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = 100;
				cmd.Parameters.Add("num", OdbcType.Int).Value = sco.sco_num;
				cmd.ExecuteNonQuery();

				PNotaDb pno = null;
				PNotaDb.Search(ref cmd, sco.sco_num_pnota, ref pno);

				if (corr.sco_cli != 0)
				{
					/* Tolgo i bollini precedenti */
					if (corr.sco_bollini_car != 0 || corr.sco_bollini_sca != 0 || corr.sco_bollini_sca_pre != 0)
					{
						ClientiDb cli = new ClientiDb();
						if (!ClientiDb.Search(ref cmd, corr.sco_cli, ref cli))
							throw new RsaException(RsaException.NotFoundMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.NotFoundErr);

						cli.cli_bollini_att -= corr.sco_bollini_car - corr.sco_bollini_sca;
						cli.cli_bollini_pre += corr.sco_bollini_sca_pre;

						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cli, "admin.clienti1", "WHERE cli_codice = ?", ClientiDb.GetJoinExcludeFields());
						cmd.Parameters.Add("@numero", OdbcType.Int).Value = cli.cli_codice;
						cmd.ExecuteNonQuery();
					}
				}

				// Derived records are reversed using the caller's copy: its year, number, and the
				// sco_num_pnota it carries. On update they are rebuilt further down; on delete and
				// clear they stay removed.
				UnGenScadenze(ref cmd, ref sco);
				UnGenPNota(ref cmd, ref sco);
				UnGenProvvigione(ref cmd, ref sco);
			}

			// Without an operator code the operator table type is also cleared, so the stored pair
			// is (0, 0).
			if (sco.sco_cod_ope == 0)
			{
				sco.sco_tab_ope = 0;
			}

			if (msg == DbMessage.DB_INSERT)
			{
				// On a duplicate key the receipt number is raised and the insert tried again.
				// Every later step uses the final number.
				while (true)
				{
					try
					{
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref sco, "admin.scontri1", null, GetJoinExcludeFields());
						cmd.ExecuteNonQuery();
					}
					catch (OdbcException ex)
					{
						if (DbUtils.IsDupKeyErr(ex))
						{
							sco.sco_num++;
						}
						else
						{
							throw;
						}
						continue;
					}
					break;
				}

				if (sco.rows != null)
				{
					// New movement serials continue from the year's highest one. For example, a
					// max of 500 gives the rows 501, 502 and so on.
					cmd.CommandText = "SELECT COALESCE(MAX(mov_serial),0) FROM admin.movimen2 WHERE mov_anno = ?";
					cmd.Parameters.Clear();
					cmd.Parameters.Add("anno", OdbcType.Int).Value = sco.sco_anno;
					long lm = Convert.ToInt64(cmd.ExecuteScalar());

					foreach (var mov in sco.rows)
					{
						SerialParam alg = null;
						MovimentiDb cur = mov;
						// Each row takes its header fields from the receipt. A zero mov_coef_mol
						// becomes 1, and the row is marked as history and as a fiscal receipt
						// line.
						cur.mov_anno = sco.sco_anno;
						cur.mov_num_car = sco.sco_num;
						cur.mov_data = sco.sco_data;
						cur.mov_rel = 0;
						cur.mov_tipo = 1;
						cur.mov_cli_for = sco.sco_cli;
						cur.mov_cau = sco.sco_cau;
						cur.mov_age = sco.sco_age;
						cur.mov_tab_ope = sco.sco_tab_ope;
						cur.mov_cod_ope = sco.sco_cod_ope;
						cur.mov_storico = 1;
						if (cur.mov_coef_mol == 0)
							cur.mov_coef_mol = 1;
						if (sco.sco_time.HasValue)
							cur.mov_time = sco.sco_time.Value;
						cur.mov_sez = sco.sco_sez;
						cur.mov_tara_recalc = true;
						cur.mov_note = "SCONTRINO FISCALE";

						// When the row has serial numbers, each one is wrapped as a SerialEdit
						// with the row's warehouse and article code. Serial handling follows the
						// receipt cause's cau_gest_seriali.
						if (cur.serials != null)
						{
							CauMagaDb cm = new CauMagaDb();
							if (!CauMagaDb.Search(ref cmd, sco.sco_cau, ref cm))
								throw new RsaException(RsaException.CaumagaMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.CaumagaErr);

							alg = new SerialParam();
							alg.sheet = 0;
							alg.row = 0;
							alg.gest = cm.cau_gest_seriali;
							alg.qta = cur.mov_quantita;
							alg.arr_ser = new List<SerialEdit>();
							foreach (var str in cur.serials)
							{
								SerialEdit ser = new SerialEdit();
								ser.row = 0;
								ser.dep = cur.mov_dep;
								ser.cod_art = cur.mov_codice;
								ser.cod_ser = str;
								alg.arr_ser.Add(ser);
							}
						}

						cur.mov_serial = (int)lm + 1;
						// The row is recalculated before MovimentiDb.Write inserts it, and lm is
						// raised only after the write.
						MovimentiDb.Recalc(ref cur, false);
						MovimentiDb.Write(ref cmd, DbMessage.DB_INSERT, ref cur, ref alg);
						lm++;
					}
				}

				// Adds the new points the same way as DB_RICREA: att += car - sca, pre -= sca_pre.
				if (sco.sco_cli != 0)
				{
					if (sco.sco_bollini_car != 0 || sco.sco_bollini_sca != 0 || sco.sco_bollini_sca_pre != 0)
					{
						ClientiDb cli = new ClientiDb();
						if (!ClientiDb.Search(ref cmd, sco.sco_cli, ref cli))
							throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

						cli.cli_bollini_att += sco.sco_bollini_car - sco.sco_bollini_sca;
						cli.cli_bollini_pre -= sco.sco_bollini_sca_pre;

						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cli, "admin.clienti1", "WHERE cli_codice = ?", ClientiDb.GetJoinExcludeFields());
						cmd.Parameters.Add("@numero", OdbcType.Int).Value = cli.cli_codice;
						cmd.ExecuteNonQuery();
					}
				}


				// The Gen calls run after the receipt and its rows exist. The final UPDATE then
				// saves the fields they set, such as sco_num_pnota, and Reload returns the stored
				// state.
				GenScadenze(ref cmd, ref sco);
				GenPNota(ref cmd, ref sco);
				GenProvvigione(ref cmd, ref sco);

				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref sco, "admin.scontri1", "WHERE sco_anno = ? ANd sco_num = ?", GetJoinExcludeFields());
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("@numero", OdbcType.Int).Value = sco.sco_num;
				cmd.ExecuteNonQuery();

				Reload(ref cmd, ref sco, joined);
			}
			else if (msg == DbMessage.DB_UPDATE)
			{
				List<MovimentiDb> arr = new List<MovimentiDb>();
				string sql =
			@"
						SELECT * FROM admin.movimen2
						WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 1
						";
				cmd.CommandText = DbUtils.QueryAdapt(sql);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("num", OdbcType.Int).Value = sco.sco_num;
				OdbcDataReader rs = cmd.ExecuteReader();
				while (rs.Read())
				{
					MovimentiDb mov = new MovimentiDb();
					DbUtils.SqlRead(ref rs, ref mov, MovimentiDb.GetJoinExcludeFields());
					arr.Add(mov);
				}
				rs.Close();

				foreach (var mov in arr)
				{
					List<SerialEdit> arrser = new List<SerialEdit>();
					MovimentiDb cur = mov;

					// The row's serial numbers are read first, so the same serials can be moved
					// again after the reversal.
					SerialsMovDb.ReadSerialMov(ref cmd, ref cur, ref arrser);

					bool update = false;
					if (sco.sco_data != cur.mov_data) update = true;
					if (sco.sco_cli != cur.mov_cli_for) update = true;
					if (sco.sco_cod_ope != cur.mov_cod_ope) update = true;
					if (sco.sco_cau != cur.mov_cau) update = true;

					// Only rows whose date, customer, operator or cause differ from the header are
					// re-booked. The cause record read from the row's current cause is used for
					// both the reversal and the new move.
					if (update)
					{
						SerialParam alg = new SerialParam();

						CauMagaDb cau = new CauMagaDb();
						if (!CauMagaDb.Search(ref cmd, cur.mov_cau, ref cau))
							throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

						MovimentiDb.UnMoveMaga(ref cmd, ref cau, ref cur);
						SerialsMovDb.UnMoveSerial(ref cmd, ref cur);

						cur.mov_data = sco.sco_data;
						cur.mov_rel = 0;
						cur.mov_tipo = 1;
						cur.mov_cli_for = sco.sco_cli;
						cur.mov_cau = sco.sco_cau;
						cur.mov_tab_ope = sco.sco_tab_ope;
						cur.mov_cod_ope = sco.sco_cod_ope;

						alg.sheet = 0;
						alg.row = 0;
						alg.gest = cau.cau_gest_seriali;
						alg.arr_ser = arrser;

						MovimentiDb.MoveMaga(ref cmd, ref cau, ref cur);
						SerialsMovDb.MoveSerial(ref cmd, ref cur, ref alg);

						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cur, "admin.movimen2", "WHERE mov_anno = ? AND mov_serial = ?", MovimentiDb.GetJoinExcludeFields());
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = cur.mov_anno;
						cmd.Parameters.Add("@codice", OdbcType.Int).Value = cur.mov_serial;
						cmd.ExecuteNonQuery();

						// The history record is brought in line with the updated movement row.
						MovimentiDb.UpgMovStorico(ref cmd, cur);
					}
				}

				GenScadenze(ref cmd, ref sco);
				GenPNota(ref cmd, ref sco);
				GenProvvigione(ref cmd, ref sco);

				// The points reversed earlier from corr are added back with the receipt's current
				// values.
				if (sco.sco_cli != 0)
				{
					if (sco.sco_bollini_car != 0 || sco.sco_bollini_sca != 0 || sco.sco_bollini_sca_pre != 0)
					{
						ClientiDb cli = new ClientiDb();
						if (!ClientiDb.Search(ref cmd, sco.sco_cli, ref cli))
							throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

						cli.cli_bollini_att += sco.sco_bollini_car - sco.sco_bollini_sca;
						cli.cli_bollini_pre -= sco.sco_bollini_sca_pre;

						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cli, "admin.clienti1", "WHERE cli_codice = ?", ClientiDb.GetJoinExcludeFields());
						cmd.Parameters.Add("@numero", OdbcType.Int).Value = cli.cli_codice;
						cmd.ExecuteNonQuery();
					}
				}

				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref sco, "admin.scontri1", "WHERE sco_anno = ? ANd sco_num = ?", GetJoinExcludeFields());
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("@numero", OdbcType.Int).Value = sco.sco_num;
				cmd.ExecuteNonQuery();

				Reload(ref cmd, ref sco, joined);
			}
			else if (msg == DbMessage.DB_CHIUDI)
			{
				cmd.CommandText = DbUtils.QueryAdapt("UPDATE admin.scontri1 SET sco_sync_time = Now(), sco_last_update = Now() WHERE sco_anno = ? ANd sco_num = ?");
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("@numero", OdbcType.Int).Value = sco.sco_num;
				cmd.ExecuteNonQuery();
			}
			else if (msg == DbMessage.DB_RETTIFICA)
			{
				if (sco.sco_cli != 0 && (sco.sco_bollini_car != 0 || sco.sco_bollini_sca != 0 || sco.sco_bollini_sca_pre != 0))
				{
					ClientiDb cli = new ClientiDb();
					if (!ClientiDb.Search(ref cmd, sco.sco_cli, ref cli))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

					cli.cli_bollini_att += sco.sco_bollini_car - sco.sco_bollini_sca;
					cli.cli_bollini_pre -= sco.sco_bollini_sca_pre;

					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cli, "admin.clienti1", "WHERE cli_codice = ?", ClientiDb.GetJoinExcludeFields());
					cmd.Parameters.Add("@numero", OdbcType.Int).Value = cli.cli_codice;
					cmd.ExecuteNonQuery();
				}
			}
			else if (msg == DbMessage.DB_REWRITE)
			{
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref sco, "admin.scontri1", "WHERE sco_anno = ? ANd sco_num = ?", GetJoinExcludeFields());
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("@numero", OdbcType.Int).Value = sco.sco_num;
				cmd.ExecuteNonQuery();

				Reload(ref cmd, ref sco, joined);
			}
			else if (msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR)
			{
				List<MovimentiDb> arr = new List<MovimentiDb>();
				string sql =
			@"
					SELECT* FROM admin.movimen2
					WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 1
					";
				cmd.CommandText = DbUtils.QueryAdapt(sql);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("num", OdbcType.Int).Value = sco.sco_num;
				OdbcDataReader rs = cmd.ExecuteReader();
				while (rs.Read())
				{
					MovimentiDb mov = new MovimentiDb();
					DbUtils.SqlRead(ref rs, ref mov, MovimentiDb.GetJoinExcludeFields());
					arr.Add(mov);
				}
				rs.Close();

				foreach (var mov in arr)
				{
					MovimentiDb tmp = mov;

					CauMagaDb cau = new CauMagaDb();
					if (!CauMagaDb.Search(ref cmd, tmp.mov_cau, ref cau))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

					MovimentiDb.UnMoveMaga(ref cmd, ref cau, ref tmp);
					SerialsMovDb.UnMoveSerial(ref cmd, ref tmp);
					MovimentiDb.DelMovStorico(ref cmd, tmp);

					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.movimen2 WHERE mov_anno = ? AND mov_serial = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("anno", OdbcType.Int).Value = tmp.mov_anno;
					cmd.Parameters.Add("num", OdbcType.Int).Value = tmp.mov_serial;
					cmd.ExecuteNonQuery();
				}
				arr.Clear();

				sql =
			@"
					DELETE FROM admin.scarti1
					WHERE scr_anno = ? AND scr_num_sca = ?
					";
				cmd.CommandText = DbUtils.QueryAdapt(sql);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("num", OdbcType.Int).Value = sco.sco_num;
				cmd.ExecuteNonQuery();

				cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.scontri1 WHERE sco_anno = ? AND sco_num = ?");
				cmd.Parameters.Clear();
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("@codice", OdbcType.Int).Value = sco.sco_num;
				cmd.ExecuteNonQuery();
			}
			else if (msg == DbMessage.DB_BULK_INS)
			{
				List<int> arr_serials = new List<int>();
				ScontriniDb old = new ScontriniDb();
				sco.sco_sync_time = null;
				sco.sco_sync_num = 0;
				if (Search(ref cmd, sco.sco_anno, sco.sco_num, ref old))
				{
					sco.sco_sync_time = old.sco_sync_time;
					sco.sco_sync_num = old.sco_sync_num;
					if (sco.sco_sync_num > 2) sco.sco_sync_num = 2;
					cmd.CommandText = DbUtils.QueryAdapt(
					@"
						SELECT mov_serial FROM admin.movimen2
						WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 1
						ORDER BY mov_anno, mov_num_car, mov_tipo, mov_row, mov_serial
						");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("anno", OdbcType.Int).Value = sco.sco_anno;
					cmd.Parameters.Add("num", OdbcType.Int).Value = sco.sco_num;
					OdbcDataReader rs = cmd.ExecuteReader();
					while (rs.Read())
					{
						int mov_serial = rs.GetInt32(rs.GetOrdinal("mov_serial"));
						arr_serials.Add(mov_serial);
					}
					rs.Close();
					// The old row was just read, so its sco_last_update matches and the recursive
					// DB_DELETE passes the concurrency check. That delete reverses points,
					// instalments, entry, commissions and movements of the old version.
					Write(ref cmd, DbMessage.DB_DELETE, ref old, ref obj);
				}

				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref sco, "admin.scontri1", null, GetJoinExcludeFields());
				cmd.ExecuteNonQuery();

				if (sco.rows != null)
				{
					cmd.CommandText = "SELECT COALESCE(MAX(mov_serial),0) FROM admin.movimen2 WHERE mov_anno = ?";
					cmd.Parameters.Clear();
					cmd.Parameters.Add("anno", OdbcType.Int).Value = sco.sco_anno;
					long lm = Convert.ToInt64(cmd.ExecuteScalar());

					foreach (var mov in sco.rows)
					{
						SerialParam alg = null;
						MovimentiDb cur = mov;
						if (cur.serials != null)
						{
							CauMagaDb cm = new CauMagaDb();
							if (!CauMagaDb.Search(ref cmd, sco.sco_cau, ref cm))
								throw new RsaException(RsaException.CaumagaMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.CaumagaErr);

							alg = new SerialParam();
							alg.sheet = 0;
							alg.row = 0;
							alg.gest = cm.cau_gest_seriali;
							alg.qta = cur.mov_quantita;
							alg.arr_ser = new List<SerialEdit>();
							foreach (var str in cur.serials)
							{
								SerialEdit ser = new SerialEdit();
								ser.row = 0;
								ser.dep = cur.mov_dep;
								ser.cod_art = cur.mov_codice;
								ser.cod_ser = str;
								alg.arr_ser.Add(ser);
							}
						}

						// Old serials are handed out first, in their stored order; only rows
						// beyond that count take new serials from lm + 1.
						if (arr_serials.Count > 0)
						{
							cur.mov_serial = arr_serials[0];
							MovimentiDb.Write(ref cmd, DbMessage.DB_INSERT, ref cur, ref alg);
							arr_serials.RemoveAt(0);
						}
						else
						{
							cur.mov_serial = (int)lm + 1;
							MovimentiDb.Write(ref cmd, DbMessage.DB_INSERT, ref cur, ref alg);
							lm++;
						}
					}
				}

				if (sco.sco_cli != 0)
				{
					if (sco.sco_bollini_car != 0 || sco.sco_bollini_sca != 0 || sco.sco_bollini_sca_pre != 0)
					{
						ClientiDb cli = new ClientiDb();
						if (!ClientiDb.Search(ref cmd, sco.sco_cli, ref cli))
							throw new RsaException(RsaException.NotFoundMsg + $" ({sco.sco_anno}-{DbUtils.GetShowedNumDoc(sco.sco_num)}/{sco.sco_registro})", RsaException.NotFoundErr);

						cli.cli_bollini_att += sco.sco_bollini_car - sco.sco_bollini_sca;
						cli.cli_bollini_pre -= sco.sco_bollini_sca_pre;

						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cli, "admin.clienti1", "WHERE cli_codice = ?", ClientiDb.GetJoinExcludeFields());
						cmd.Parameters.Add("@numero", OdbcType.Int).Value = cli.cli_codice;
						cmd.ExecuteNonQuery();
					}
				}


				GenScadenze(ref cmd, ref sco);
				GenPNota(ref cmd, ref sco);
				GenProvvigione(ref cmd, ref sco);

				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref sco, "admin.scontri1", "WHERE sco_anno = ? ANd sco_num = ?", GetJoinExcludeFields());
				cmd.Parameters.Add("@anno", OdbcType.Int).Value = sco.sco_anno;
				cmd.Parameters.Add("@numero", OdbcType.Int).Value = sco.sco_num;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Re-reads the receipt into the same instance, replacing every field, including the
		/// last-update token the next Write must match. It throws Deleted if the row is gone.
		/// </summary>
		public static void Reload(ref OdbcCommand cmd, ref ScontriniDb sco, bool joined)
		{
			if (!Search(ref cmd, sco.sco_anno, sco.sco_num, ref sco, joined))
				throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
		}
	}
}
